/*
 * Switches an image-processing payload on, off, paused and unpaused. ProcessCommand maps
 * SensorStateOn and SensorStateOff to EnableMLPayload and DisableMLPayload, which also tell
 * SensorManager to start or stop auto acquisition. It also toggles the pause and internet flags.
 * While the payload is active and not paused, each ProcessPicture command passes an image path and
 * acquisition position to ProcessImage, which starts a workflow run for it. Initialize must
 * succeed before the payload can be enabled; Shutdown disables it and clears Initialized. The
 * MAVNET hooks return null.
 */
using MavnetCore.Mavlink;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using NLog;
using GeoCoordinatePortable;

namespace melneMex
{
    public class PRIVERIOSensor : ISensor
    {
        /// <summary>
        /// Starts true; only the InternetCommOn and InternetCommOff commands change it.
        /// </summary>
        public bool IsInternetConnected { get; private set; } = true;
        public bool PayloadActive { get; private set; }
        public bool PayloadPaused { get; private set; }
        
        private NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        
        public int ImagesProcessed = 0;
        public int ItemsDetected = 0;

        public PRIVERIOSensor(int componentId) : base(componentId, SensorType.PRIVERIO)
        {
            ParamPacketType = "MAVNET_PARAM_SENSOR_PRIVERIO";
            StatusPacketType = "MAVNET_SENSOR_PRIVERIO";
            StateMsgType = commMsgTypes.sensorPRIVERIO_State;
            UpdateParamMsgType = commMsgTypes.sensorPRIVERIO_ParamUpdate;
            SerialNumber = mavnetConfig.GetInstance().GetConfigString("Sensor_Serial_Number_PRIVERIO", "EMPTY", false);

            ParamDictionary.Add("CAMERA_INDEX", new ParamValues("CAMERA_INDEX", 0, 0, 0, true));
        }

        #region ISensor Impl
        public override List<SensorCommands> SupportedCommands()
        {
            return new List<SensorCommands>()
            {
                SensorCommands.ProcessPicture,
                SensorCommands.SensorStateOn,
                SensorCommands.SensorStateOff,
                SensorCommands.Pause,
                SensorCommands.Unpause,
                SensorCommands.InternetCommOff,
                SensorCommands.InternetCommOn
            };
        }

        public override void StartSensor()
        {
            // Initializes on demand. A failure is logged, and the method still returns normally.
            if (!Initialized && !Initialize())
            {
                log.Error("Failed to Initialize");
            }

            log.Info("StartSensor called.");
        }

        public override void StopSensor()
        {

            log.Info("StopSensor called.");

        }

        public void EnableMLPayload()
        {
            // Enabling before Initialize leaves PayloadActive false, so later ProcessPicture
            // commands are ignored.
            if (!Initialized)
            {
                log.Error("Failed to Initialize");
                return;
            }

            log.Info("EnableMLPayload called.");

            // Auto acquisition is requested before the flags change, and enabling also clears a
            // previous pause.
            SensorManager.GetInstance().ProcessCommand(SensorCommands.StartAutoAcquire);
            PayloadActive = true;
            PayloadPaused = false;


        }

        public void DisableMLPayload()
        {
            log.Info("DisableMLPayload called.");

            // StopAutoAcquire is sent on every disable, whether or not the payload was active,
            // including the call from Shutdown.
            SensorManager.GetInstance().ProcessCommand(SensorCommands.StopAutoAcquire);

            PayloadActive = false;
            PayloadPaused = false;
        }



        public override bool Initialize()
        {
            if (!base.Initialize())
            {
                return false;
            }

            Initialized = true;

            // Directory cleanup runs on each successful Initialize, including the on-demand call
            // from StartSensor.
            PRIVERIOWorkflow.CleanupDockerDirectories();

            return true;
        }


        public override void Shutdown()
        {
            log.Info("Shutdown called.");
            // Acquisition is stopped and the payload flags cleared first. Clearing Initialized
            // last makes IsShutdown return true and makes EnableMLPayload refuse until Initialize
            // runs again.
            DisableMLPayload();
            StopSensor();
            Initialized = false;
        }

        public override bool IsShutdown()
        {
            return !Initialized;
        }

        public override void ProcessCommand(SensorCommands cmd, object? data = null)
        {
            switch (cmd)
            {

                case SensorCommands.ProcessPicture: //ProcessPicture 
                    // data must be a Tuple<string, mavnetImagePosition>; it is passed through an
                    // as-cast.
                    if (PayloadActive && !PayloadPaused)
                    {
                        ProcessImage(data as Tuple<string, mavnetImagePosition>);
                    }
                    break;

                case SensorCommands.SensorStateOn:
                    EnableMLPayload();
                    break;
                case SensorCommands.SensorStateOff:
                    DisableMLPayload();
                    break;

                case SensorCommands.Unpause:
                    // Pause and Unpause act only while the payload is active, so a Pause sent
                    // before SensorStateOn is dropped rather than applied later.
                    if (PayloadActive && PayloadPaused)
                    { PayloadPaused = false; }
                    break;
                case SensorCommands.Pause:
                    if (PayloadActive && !PayloadPaused)
                    { PayloadPaused = true; }
                    break;

                case SensorCommands.InternetCommOff:
                    IsInternetConnected = false;
                    break;
                case SensorCommands.InternetCommOn:
                    IsInternetConnected = true;
                    break;
            }
        }
        #endregion

        #region MAVNET Override
        public override MavnetMessage get_sensor_message()
        {
            try
            {
                SensorManager s = SensorManager.GetInstance();
                return null;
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
        #endregion

        #region Payload Ops 

        public void ProcessImage(Tuple<string, mavnetImagePosition> ImageInfo)
        {
            log.Debug("ProcessImage called at {0}", ImageInfo.Item2.ToString());

            try
            {

                string image_file = ImageInfo.Item1;
                // An empty path is skipped without starting a workflow.
                if (image_file.Length > 0)
                {
                    PRIVERIOImage imgObj = new PRIVERIOImage()
                    {
                        ImageFile = ImageInfo.Item1,
                        Position = ImageInfo.Item2,
                        Upload = false
                    };

                    log.Info("ProcessImage starting PRIVERIOWorkflow for image {0}", image_file);

                    // Starts PRIVERIOWorkflow_Id through the WorkflowManager host with the
                    // argument 1 and an image object whose Upload is false.
                    var priverio_id = WorkflowManager.GetInstance().host.StartWorkflow("PRIVERIOWorkflow_Id", 1, imgObj);


                }
            }
            catch (Exception e)
            {
                // Failures while starting the workflow are logged rather than thrown, so
                // ProcessCommand returns normally.
                log.Error("Ignoring Unhandled {0} in ProcessImage. {1}", e.GetType(), e.Message);

            }
        }
        #endregion
    }
}
