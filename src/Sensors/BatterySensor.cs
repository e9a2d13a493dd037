/*
 * Reports a battery sensor over the MAVNET link. The constructor sets the packet and message type
 * names, requires a serial number from configuration, and registers CURRENT, VOLTAGE, SOC and TTG
 * entries in ParamDictionary. Initialize runs the base setup first and only then marks the sensor
 * initialized, which IsShutdown reads back. get_sensor_message builds a MAVNET_SENSOR_BATTERY
 * payload stamped with the state and command sequence numbers. It wraps that payload with this
 * component id and the system id from SensorManager. The command, start, stop and parameter hooks
 * have empty bodies here.
 */
using MavnetCore.Mavlink;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;


namespace melneMex
{
    class BatterySensor : ISensor
    {
        private NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        public BatterySensor(int componentId) : base(componentId, SensorType.Battery)
        {
            ParamPacketType = "MAVNET_PARAM_SENSOR_BATTERY";
            StatusPacketType = "MAVNET_SENSOR_BATTERY";
            StateMsgType = commMsgTypes.sensorBattery_State;
            UpdateParamMsgType = commMsgTypes.sensorBattery_ParamUpdate;
            // "EMPTY" is the sentinel the check below tests for, so a missing key makes the
            // constructor throw and no BatterySensor exists without a serial number.
            SerialNumber = mavnetConfig.GetInstance().GetConfigString("Sensor_Serial_Number_Battery", "EMPTY", false);

            if (SerialNumber.Equals("EMPTY"))
            {
                log.Error("BatterySensor missing serial number!");
                throw new Exception("BatterySensor missing serial number!");
            }

           

            ParamDictionary.Add("CURRENT", new ParamValues("CURRENT", 0, 0, 0, false));
            ParamDictionary.Add("VOLTAGE", new ParamValues("VOLTAGE", 0, 0, 0, false));
            ParamDictionary.Add("SOC", new ParamValues("SOC", 0, 0, 0, false));
            ParamDictionary.Add("TTG", new ParamValues("TTG", 0, 0, 0, false));



        }

       

        public override bool Initialize()
        {
            // If the base setup fails, Initialized stays false, so IsShutdown keeps returning
            // true.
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
            return new List<SensorCommands>();
        }

    

        public override MavnetMessage get_sensor_message()
        {
            try
            {
                SensorManager s = SensorManager.GetInstance();

               
                // The reading fields are fixed constants rather than values taken from
                // ParamDictionary. serial_num is padded with NUL characters to 24 before ASCII
                // encoding, so "B12" gives 3 bytes followed by 21 zero bytes.
                MAVLink.mavlink_mavnet_sensor_battery_t tos = new MAVLink.mavlink_mavnet_sensor_battery_t()
                {
                    flags = MAVLink.MAVNET_SENSOR_FLAG.AUTOGROUP,
                    serial_num = Encoding.ASCII.GetBytes(SerialNumber.PadRight(24, '\0')),
                    state_sequence = GetSensorStateSequence(),
                    command_sequence = s.GetCommandSequence(),
                    time_usec = Utils.epoch_usec(),
                    current = 1200,
                    voltage = 1200,
                    ttg = 60,
                    soc = 98,
                    alarm = 0,
                    alarm_reason =0,
                    current_consumed = 0,
                    error = 0,
                    temp = 0

            };

                

                tos.param_hash = ParameterHash();
                if (tos.param_hash == null)
                {
                    log.Warn("Invalid Param hash for Battery, skipping sensor message");
                }

               
                MavnetMessage msg = new MavnetMessage()
                {
                    component_id = (byte)ComponentId,
                    payload = tos,
                    system_id = s.GetSysID(),
                    message_id = (uint)MAVLink.MAVLINK_MSG_ID.MAVNET_SENSOR_BATTERY
                };
                
                return msg;
            }
            catch (Exception e)
            {
                // Any exception while building is logged and the method returns null, so callers
                // must handle a null message.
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
