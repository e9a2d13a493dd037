using System;
using MavnetCore.Mavlink;
using System.Collections.Generic;

namespace melneMex;

class GripperPayload : ISensor
{
    private NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
    public GripperState State { get; private set; }

    public GripperPayload(int componentId) : base(componentId, SensorType.Gripper)
    {
        ParamPacketType = "MAVNET_PARAM_SENSOR_GRIPPER";
        StatusPacketType = "MAVNET_SENSOR_GRIPPER";
        StateMsgType = commMsgTypes.sensorGripper_State;
        UpdateParamMsgType = commMsgTypes.sensorGripper_ParamUpdate;

        SerialNumber = mavnetConfig.GetInstance().GetConfigString("Sensor_Serial_Number_Gripper", "EMPTY");

        State = GripperState.Released;
    }

    public override Boolean Initialize()
    {
        if (!base.Initialize()) { return false; }

        Initialized = true;
        return Initialized;
    }

    public override void ProcessCommand(SensorCommands cmd, object data = null)
    {
        switch (cmd)
        {
            case SensorCommands.GripperGrab:
                if (!Initialized) { log.Warn("GripperGrab ignored, payload not initialized."); }
                Mavnet.GetInstance().alvolia.arc_system.gripper_grab();
                State = GripperState.Grabbed;
                break;
            case SensorCommands.GripperRelease:
                {
                    if (!Initialized) { log.Warn("GripperRelease ignored, payload not initialized."); }
                    Mavnet.GetInstance().alvolia.arc_system.gripper_release();
                    State = GripperState.Released;
                    break;
                }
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

    public override List<SensorCommands> SupportedCommands()
    {
        return new List<SensorCommands>() { SensorCommands.GripperGrab, SensorCommands.GripperRelease };
    }

    public override MavnetMessage get_sensor_message()
    {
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
