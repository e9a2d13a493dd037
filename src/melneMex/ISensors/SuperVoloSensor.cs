using System;
using System.Collections.Generic;
using MavnetCore.Mavlink;

namespace melneMex;

public class SuperVoloSensor : ISensor
{
    private NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();


    public SuperVoloSensor(int componentId) : base(componentId, SensorType.SuperVolo)
    {
        ParamPacketType = "MAVNET_PARAM_SENSOR_SUPERVOLO";
        StatusPacketType = "MAVNET_SENSOR_SUPERVOLO";
        StateMsgType = commMsgTypes.sensorSuperVolo_State;
        UpdateParamMsgType = commMsgTypes.sensorSuperVolo_ParamUpdate;
        SerialNumber = mavnetConfig.GetInstance().GetConfigString("Sensor_Serial_Number_SuperVolo", "EMPTY");

        if (SerialNumber.Equals("EMPTY"))
        {
            log.Error("SuperVoloSensor missing serial number!");
            throw new Exception("SuperVoloSensor missing serial number!");
        }

        ParamDictionary.Add("BATTERY_VOLTAGE", new(key: "BATTERY_VOLTAGE", _value: 0, _type: default));
        ParamDictionary.Add("BATTERY_SOC", new(key: "BATTERY_SOC", _value: 0, _type: default));
        ParamDictionary.Add("BATTERY_CONSUMED", new(key: "BATTERY_CONSUMED", _value: 0, _type: default));
        ParamDictionary.Add("FUEL_LEVEL", new(key: "FUEL_LEVEL", _value: 0, _type: default));
    }

    public override Boolean Initialize()
    {
        if (!base.Initialize()) { return false; }

        Initialized = true;
        return Initialized;
    }

    public override List<SensorCommands> SupportedCommands()
    {
        return new List<SensorCommands>() { SensorCommands.Land, SensorCommands.TakeOff };
    }


    public override void ProcessCommand(SensorCommands cmd, object data = null)
    {
        switch (cmd)
        {
            case SensorCommands.TakeOff:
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

    public override Boolean IsShutdown()
    {
        return (!Initialized);
    }

    public override MavnetMessage get_sensor_message()
    {
        SensorManager mgr = SensorManager.GetInstance();
        ArcSystem arcsystem = Mavnet.GetInstance().alvolia.arc_system;

        try
        {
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
    }
}
