using System;
using System.Collections.Generic;
using MavnetCore.Mavlink;

namespace melneMex;

class ISSMSSensor : ISensor
{
    private NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

    public ISSMSSensor(int componentId) :base(componentId, SensorType.ISSMS)
    {
        ParamPacketType = "MAVNET_PARAM_SENSOR_ISSMS";
        StatusPacketType = "MAVNET_SENSOR_ISSMS";
        StateMsgType = commMsgTypes.sensorISSMS_State;
        UpdateParamMsgType = commMsgTypes.sensorISSMS_ParamUpdate;

        SerialNumber = mavnetConfig.GetInstance().GetConfigString("Sensor_Serial_Number_ISSMS", "EMPTY");
    }


    public override Boolean Initialize()
    {
        if (!base.Initialize()) { return false; }

        Initialized = true;
        return Initialized;
    }

    public override void ProcessCommand(SensorCommands cmd, object data = null)
    {
        return;
    }

    public override void Shutdown()
    {
        
    }

    public override Boolean IsShutdown()
    {
        return (!Initialized);
    }

    public override void StartSensor()
    {
    }

    public override void StopSensor()
    {
    }

    public override List<SensorCommands> SupportedCommands()
    {
        return new List<SensorCommands>() {  };
    }

    public override MavnetMessage get_sensor_message()
    {
        try
        {
            SensorManager mgr = SensorManager.GetInstance();

            return null;
        }
        catch (Exception ex)
        {
            log.Error("Ignoring Unhandled {0} in get_sensor_message. {1}", ex.GetType(), ex.Message);
            return null;
        }
    }

    public override byte[] get_sensor_param()
    {
        try
        {
            return null;
        }
        catch (Exception ex)
        {
            log.Error("Ignoring Unhandled {0} in get_sensor_param. {1}", ex.GetType(), ex.Message);
            return null;
        }
    }

    public override void process_param_message(object arc_params_msg)
    {
        return;
    }
}
