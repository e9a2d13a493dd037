/*
 * Exposes a flow sensor to MAVNET, reading an SFM3300 device only when not running on Windows. The
 * constructor requires a configured serial number and registers ACTUAL and SETPOINT parameters.
 * Start, stop and shutdown forward to the device through null-conditional calls, so on Windows
 * they do nothing. get_sensor_message converts the device's flow reading into an integer for the
 * MAVNET_SENSOR_FLOW payload. It wraps the payload with this component id and the SensorManager
 * system id.
 */
using MavnetCore.Mavlink;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Device.I2c;
using System.Text;
using melneMex.Devices;
using NLog;

namespace melneMex
{
    class FlowSensor : ISensor
    {
      
        private NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();



        /// <summary>
        /// Null on Windows; every use below checks for null first.
        /// </summary>
        private SFM3300 flowSensor;

        public FlowSensor(int componentId) : base(componentId, SensorType.Flow)
        {
            ParamPacketType = "MAVNET_PARAM_SENSOR_FLOW";
            StatusPacketType = "MAVNET_SENSOR_FLOW";
            StateMsgType = commMsgTypes.sensorFlow_State;
            UpdateParamMsgType = commMsgTypes.sensorFlow_ParamUpdate;
            SerialNumber = mavnetConfig.GetInstance().GetConfigString("Sensor_Serial_Number_Flow", "EMPTY", false);

            if (SerialNumber.Equals("EMPTY"))
            {
                log.Error("FlowSensor missing serial number!");
                throw new Exception("FlowSensor missing serial number!");
            }

            ParamDictionary.Add("ACTUAL", new ParamValues("ACTUAL", 0, 0, 0, false));
            ParamDictionary.Add("SETPOINT", new ParamValues("SETPOINT", 0, 0, 0, true));

            // On Windows no device object is created, so readings in the status message stay at
            // zero.
            if (!OperatingSystem.IsWindows())
            {
                flowSensor = new SFM3300(64, 1);
                
            }


        }

        /// <summary>
        /// Initialized is set only if the base setup succeeds, and IsShutdown returns its negation.
        /// </summary>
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
                       
        }

        public override void Shutdown()
        {
           // Shutdown and StopSensor both reset the device, so StartSensor must be called again to
           // resume measurements.
           flowSensor?.ResetDevice();
        }

        public override void StartSensor()
        {
            flowSensor?.StartMeasurements();
        }

        public override void StopSensor()
        {
            flowSensor?.ResetDevice();
        }

        public override bool IsShutdown()
        {
            return !Initialized;
        }

     

     
        public override List<SensorCommands> SupportedCommands()
        {
            return new List<SensorCommands>();
        }

    

        public override MavnetMessage get_sensor_message()
        {
            try
            {
                SensorManager s = SensorManager.GetInstance();

                MAVLink.mavlink_mavnet_sensor_flow_t tos = new MAVLink.mavlink_mavnet_sensor_flow_t()
                {
                    flags = MAVLink.MAVNET_SENSOR_FLAG.AUTOGROUP,
                    serial_num = Encoding.ASCII.GetBytes(SerialNumber.PadRight(24, '\0')),
                    state_sequence = GetSensorStateSequence(),
                    command_sequence = s.GetCommandSequence(),
                    time_usec = Utils.epoch_usec(), 
                };
                

                // Without a device, actual keeps its default of zero. The factor 1000 turns a
                // reading of 1.25 into 1250, and the int cast truncates, so 0.0009 becomes 0.
                if (flowSensor != null)
                {
                    // milliliters per minute
                    tos.actual = (int)(flowSensor.GetFlowInSlm() * 1000);

                  
                }

                tos.param_hash = ParameterHash();
                if (tos.param_hash == null)
                {
                    log.Warn("Invalid Param hash for Flow, skipping sensor message");
                }

                
                MavnetMessage msg = new MavnetMessage()
                {
                    component_id = (byte)ComponentId,
                    payload = tos,
                    system_id = s.GetSysID(),
                    message_id = (uint)MAVLink.MAVLINK_MSG_ID.MAVNET_SENSOR_FLOW
                };
                
                return msg;
            }
            catch (Exception e)
            {
                // Any failure, including one from the device read, is logged and yields a null
                // message.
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
    }
}
