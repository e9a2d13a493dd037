/*
 * Holds a gimbal's pan, pitch and field of view in degrees. Step commands move each axis by a
 * constant offset, and set_gimbal_position replaces all three values; both finish with
 * CorrectLimits, which clamps FOV to 1..65 and pan and pitch to -180..180. UpdatePosition copies
 * angles from a device report unless the mode is manual, and it does not clamp them. One static
 * lock is shared by all instances.
 */
using GeoCoordinatePortable;
using MavnetCore.Mavlink;
using System.Security.Cryptography;

namespace melneMex
{
    class CameraGimbalSensor_Position
    {
        public float Pan { get; private set; }
        public float Pitch { get; private set; }
        public float FOV { get; private set; } = FOV_MAX;

        public const float PanOffset = 15.0f;
        public const float PitchOffset = -15.0f;
        public const float ZoomOffset = 8.0f;
        public const float FOV_MAX = 65.0f;
        public const float FOV_MIN = 1.0f;

        /// <summary>
        /// Because this lock is static, every instance serializes on the same object.
        /// </summary>
        private static readonly object _padlock = new object();
        private NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        //NADIR
        public CameraGimbalSensor_Position()
        {
            Pan = 0.0f;
            Pitch = 0.0f;
            FOV = FOV_MAX;
            
        }

        public CameraGimbalSensor_Position(float _Pan, float _Pitch, float _FOV)
        {
            this.Pan = _Pan;
            this.Pitch = _Pitch;
            this.FOV = _FOV;
            CorrectLimits();
        }

        private void CorrectLimits()
        {
            lock (_padlock)
            {
                if (FOV > FOV_MAX) { FOV = FOV_MAX; }
                if (FOV < FOV_MIN) { FOV = FOV_MIN; }

                if (Pan > 180) { Pan = 180; }
                if (Pan < -180) { Pan = -180; }
                if (Pitch > 180) { Pitch = 180; }
                if (Pitch < -180) { Pitch = -180; }
            }
        }

        public override string ToString()
        {
            return string.Format("Pan:{0} Pitch:{1} FOV:{2}", Pan, Pitch, FOV);
        }

        public void adjust_gimbal_position(int PanCmd, int PitchCmd, int ZoomCmd)
        {
            lock (_padlock)
            {
                // Only the sign of each command matters, so a command of 3 and a command of 1 both
                // move one step.
                if (PanCmd > 0)
                {
                    log.Info("Changing Pan from {0} to {1}", Pan, Pan + PanOffset);
                    Pan += PanOffset;
                }
                else if (PanCmd < 0)
                {
                    log.Info("Changing Pan from {0} to {1}", Pan, Pan - PanOffset);
                    Pan -= PanOffset;
                }


                // PitchOffset is negative, so a positive PitchCmd lowers Pitch by 15, for example
                // from 0 to -15.
                if (PitchCmd > 0)
                {
                    Pitch += PitchOffset;
                }
                else if (PitchCmd < 0)
                {
                    Pitch -= PitchOffset;
                }


                // Zooming in narrows the view. FOV 10 with ZoomCmd 1 becomes 2; a second step
                // gives -6, which CorrectLimits raises to 1.
                if (ZoomCmd > 0)
                {
                    FOV -= ZoomOffset;
                }
                else if (ZoomCmd < 0)
                {
                    FOV += ZoomOffset;
                }
            }
        
    
            // This runs after the lock is released, and CorrectLimits takes the same lock itself.
            CorrectLimits();
            log.Info("New Gimbal Position:{0}", ToString());
        }

        public void set_gimbal_position(float PanAngle, float PitchAngle, float FOVValue) {             
            lock (_padlock)
            {
                Pan = PanAngle;
                Pitch = PitchAngle;
                FOV = FOVValue;
            }
                       
            CorrectLimits();

           
        }

        public void UpdatePosition(GimbalSensor.SysReport rpt, MAVLink.SENSOR_CAMERAGIMBAL_MODE_FLAG mode)
        { 
            lock (_padlock)
            {
                if (mode != MAVLink.SENSOR_CAMERAGIMBAL_MODE_FLAG.SENSOR_CAMERAGIMBAL_MODE_MANUAL)
                {
                    // A raw pitch of 1073741824 gives 90 degrees, and a fov of 655360 gives 10.
                    // Pan is taken from the report's roll field.
                    this.Pitch = (int)rpt.pitch * 360.0f / 4294967296.0f;   // 1 deg = 2^32/360 bits
                    this.Pan = (int)rpt.roll * 360.0f / 4294967296.0f;
                    this.FOV = rpt.fov / 65536.0f;                           // degree * 65536
                }
            }
           
        }
    }
}
