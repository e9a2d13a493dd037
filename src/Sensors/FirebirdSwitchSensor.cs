/*
 * Drives a two-state switch through the autopilot's servo 10 and reports its status over MAVNET.
 * SensorStateOn and SensorStateOff are accepted only once Initialized is set, and they call
 * SetSwitchState. That method sends a DO_SET_SERVO COMMAND_LONG with a high or low PWM value and
 * records the commanded state. get_sensor_message first refreshes the status entry in
 * ParamDictionary from the latest servo output report, then packs that entry into a
 * MAVNET_SENSOR_SWITCH payload. Both paths write the status entry, so the message reflects
 * whichever one ran last.
 */
using MavnetCore.Mavlink;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;

namespace melneMex
{
    class FirebirdSwitchSensor : ISensor
    {
        /// <summary>
        /// Holds the last state commanded through SetSwitchState; the servo readback in
        /// get_sensor_message does not update it.
        /// </summary>
        public bool State { get; private set; }
        private NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Serializes SetSwitchState so that concurrent commands check and update State one at a
        /// time.
        /// </summary>
        private object sensor_padlock = new object();
        private string StatusKey = "FirebireSwitchSensorStatus";

        /// <summary>
        /// These are PWM values in microseconds. MIN and MAX are the off and on outputs, and MID is
        /// the threshold used when reading servo 10 back.
        /// </summary>
        int servo_MIN = 1100;
        int servo_MID = 1500;
        int servo_MAX = 1900;

       

        public FirebirdSwitchSensor(int componentId) : base(componentId, SensorType.Switch)
        {
            ParamPacketType = "MAVNET_PARAM_SENSOR_SWITCH";
            StatusPacketType = "MAVNET_SENSOR_SWITCH";
            StateMsgType = commMsgTypes.sensorFirebirdSwitch_State;
            UpdateParamMsgType = commMsgTypes.sensorFirebirdSwitch_ParamUpdate;
            SerialNumber = mavnetConfig.GetInstance().GetConfigString("Sensor_Serial_Number_FirebirdSwitch", "EMPTY", false);

            if (SerialNumber.Equals("EMPTY"))
            {
                log.Error("FirebirdSwitchSensor missing serial number!");
                throw new Exception("FirebirdSwitchSensor missing serial number!");
            }

            // Starting off means the first SensorStateOn sends a servo command, while a first
            // SensorStateOff returns early without sending anything.
            State = false;

            ParamDictionary.Add(StatusKey, new ParamValues(StatusKey, 0, 0, 0, false));
            

        }

       

        public override bool Initialize()
        {
            if (!base.Initialize())
            {
                return false;
            }

            Initialized = true;
            return Initialized;
        }

        public override void ProcessCommand(SensorCommands cmd, object? data = null)
        {
            switch (cmd)
            {

                case SensorCommands.SensorStateOn: 
                    // Commands that arrive before initialization are logged and dropped without
                    // sending anything to the autopilot.
                    if (!Initialized)
                    {
                        log.Warn("SensorStateOn ignored, payload not initialized.");
                        break;
                    }

                    SetSwitchState(true);
                    break;
                case SensorCommands.SensorStateOff: 
                    if (!Initialized)
                    {
                        log.Warn("SensorStateOff ignored, payload not initialized.");
                        break;
                    }
                    SetSwitchState(false);
                    break;
            }

        }

        public override void Shutdown()
        {
           
        }

        public override void StartSensor()
        {
        }

        public override void StopSensor()
        {
        }

        public override bool IsShutdown()
        {
            return !Initialized;
        }

     

     
        public override List<SensorCommands> SupportedCommands()
        {
            return new List<SensorCommands>()
            {
                SensorCommands.SensorStateOn,
                SensorCommands.SensorStateOff
            };
        }

        

        public override MavnetMessage get_sensor_message()
        {
            // These lookups run before either try block, so an exception here reaches the caller
            // instead of being logged.
            SensorManager s = SensorManager.GetInstance();
            AlvoLia arc = Mavnet.GetInstance().alvolia;
            ArcSystem arc_sys = arc.arc_system;




            try
            {
                
                // Reads the most recent SERVO_OUTPUT_RAW held by arc_sys. A servo10_raw of 1600
                // sets the status to 1, and a reading of 1500 or lower sets it to 0.
                MAVLink.mavlink_servo_output_raw_t servo_watch = (MAVLink.mavlink_servo_output_raw_t)arc_sys.get_message(typeof(MAVLink.mavlink_servo_output_raw_t));
                if (servo_watch != null)
                {
                    log.Debug("get_sensor_message: servo10_raw: {0}", servo_watch.servo10_raw);
                    if (servo_watch.servo10_raw > this.servo_MID)
                    {
                        ParamDictionary[StatusKey].value = 1.0f;

                    }
                    else
                    {
                        ParamDictionary[StatusKey].value = 0.0f;

                    }

                }
                else
                {
                    // Without a report, the status keeps its previous value, which may have been
                    // set by SetSwitchState.
                    log.Warn("No mavlink_servo_output_raw_t msg available.");
                }
            }
            catch (Exception e)
            {
                // A readback failure is only logged, so the status message below is still built.
                log.Error("Ignoring  {0} in get_sensor_message. {1}", e.GetType(), e.Message);
            }
                
                try
            {
                
                // status is the float entry cast to byte, so 1.0 becomes 1 and 0.0 becomes 0.
                MAVLink.mavlink_mavnet_sensor_switch_t tos = new MAVLink.mavlink_mavnet_sensor_switch_t()
                {
                    flags = MAVLink.MAVNET_SENSOR_FLAG.AUTOGROUP,
                    serial_num = Encoding.ASCII.GetBytes(SerialNumber.PadRight(24, '\0')),
                    state_sequence = GetSensorStateSequence(),
                    command_sequence = s.GetCommandSequence(),
                    time_usec = Utils.epoch_usec(),
                    status = (byte) ParamDictionary[StatusKey].value, 
                

                };

                tos.param_hash = ParameterHash();
                if (tos.param_hash == null)
                {
                    log.Warn("Invalid Param hash for FirebireSwitchSensor, skipping sensor message");
                }

                
                MavnetMessage msg = new MavnetMessage()
                {
                    component_id = (byte)ComponentId,
                    payload = tos,
                    system_id = s.GetSysID(),
                    message_id = (uint)MAVLink.MAVLINK_MSG_ID.MAVNET_SENSOR_SWITCH
                };
                
                return msg;
            }
            catch (Exception e)
            {
                log.Error("Ignoring Unhandled {0} in get_sensor_message. {1}", e.GetType(), e.Message);
            }
            return null;
        }

        public override byte[] get_sensor_param()
        {
            try
            {
                return null;
            }
            catch (Exception e)
            {
                log.Error("Ignoring Unhandled {0} in get_sensor_param. {1}", e.GetType(), e.Message);
            }
            return null;
        }

        public override void process_param_message(object arc_params_msg)
        {
            
        }

        public void SetSwitchState(bool ShouldBeOn)
        {
            lock (sensor_padlock)
            {

                // Asking for the state already recorded returns without sending a command.
                if (ShouldBeOn == State)
                {
                    return;
                }



                MavnetMessage m = new MavnetMessage();
                // param1 selects servo 10 and param2 carries the PWM value. A target_component of
                // 0 addresses all components of the target system.
                byte[] ardupilot_cmd = m.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.COMMAND_LONG, new MAVLink.mavlink_command_long_t
                {
                    command = MAVLink.MAV_CMD.DO_SET_SERVO,
                    confirmation = 0,
                    param1 = 10,
                    param2 = (ShouldBeOn) ? servo_MAX : this.servo_MIN,
                    param3 = 0,
                    param4 = 0,
                    param5 = 0,
                    param6 = 0,
                    param7 = 0,
                    target_system = (byte)Mavnet.GetInstance().alvolia.system_id,
                    target_component = (byte)0
                });
                Mavnet.GetInstance().SendToAPM(ardupilot_cmd);

                // State and the status entry change only after SendToAPM returns, so an exception
                // while sending leaves both unchanged.
                State = ShouldBeOn;
                ParamDictionary[StatusKey].value = (State) ? 1 : 0;
            }


        }
    }
}
