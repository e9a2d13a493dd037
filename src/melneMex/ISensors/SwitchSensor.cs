using System;
using MavnetCore.Mavlink;
using static MavnetCore.Mavlink.MAVLink;
using System.Collections.Generic;

namespace melneMex;

class SwitchSensor : ISensor
{
    private object sensor_padlock = new();
    private NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

    public bool State { get; private set; }


    public SwitchSensor(int componentId) : base(componentId, SensorType.Switch)
    {
        ParamPacketType = "MAVNET_PARAM_SENSOR_SWITCH";
        StatusPacketType = "MAVNET_SENSOR_SWITCH";
        StateMsgType = commMsgTypes.sensorSwitch_State;
        UpdateParamMsgType = commMsgTypes.sensorSwitch_ParamUpdate;
        SerialNumber = mavnetConfig.GetInstance().GetConfigString("Sensor_Serial_Number_Switch", "EMPTY");

        State = false;
        ParamDictionary.Add("STATUS", new(key: "STATUS", _inHash: false, _value: (byte)0, _type: default));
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
            case SensorCommands.SensorStateOn:
                if (!Initialized) { log.Warn("SensorStateOn ignored, payload not initialized."); }
                SetSwitchState(true);
                break;
            case SensorCommands.SensorStateOff:
                {
                    if (!Initialized) { log.Warn("SensorStateOff ignored, payload not initialized."); }
                    SetSwitchState(false);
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
        return new List<SensorCommands>() { SensorCommands.SensorStateOn, SensorCommands.SensorStateOff };
    }

    public override MavnetMessage get_sensor_message()
    {
        try
        {
            SensorManager mgr = SensorManager.GetInstance();

            MAVLink.mavlink_mavnet_sensor_switch_t p = new()
            {
                flags = MAVNET_SENSOR_FLAG.AUTOGROUP,
                serial_num = System.Text.Encoding.ASCII.GetBytes(SerialNumber.PadRight(24, '\0')),
                state_sequence = GetSensorStateSequence(),
                command_sequence = mgr.GetCommandSequence(),
                time_usec = Utils.epoch_usec(),
                status = (byte)ParamDictionary["STATUS"].value
            };
            p.param_hash = ParameterHash();
            if (p.param_hash == null) { log.Warn("Invalid Parm hash for Switch, skipping sensor message"); }

            MavnetMessage msg = new()
            {
                component_id = (byte)ComponentId,
                payload = p,
                system_id = mgr.GetSysID(),
                message_id = (uint)MAVLINK_MSG_ID.MAVNET_SENSOR_SWITCH,
            };
            
            return msg;
        }

        catch (System.Exception ex)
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

    public void SetSwitchState(bool ShouldBeOn)
    {
        lock (sensor_padlock)
        {
            if (ShouldBeOn == State) { return; }

            State = ShouldBeOn;
            ParamDictionary["STATUS"].value = (byte)(State ? 1 : 0);
        }
    }
}
