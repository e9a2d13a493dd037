using System;
using MavnetCore.Mavlink;
using static MavnetCore.Mavlink.MAVLink;
using System.Collections.Generic;

namespace melneMex;

public class VideoCameraSensor : ISensor
{
    static private object sensor_padlock = new();
    private NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

    public bool IsCameraActive { get; private set; }
    private String StatusKey = "VideoCameraSensorStatus";
    private bool _videostate = false;

    public VideoCameraSensor(int componentId, int camera_index = 0) : base(componentId, SensorType.Camera)
    {
        ParamPacketType = "MAVNET_PARAM_SENSOR_SWITCH";
        StatusPacketType = "MAVNET_SENSOR_SWITCH";
        StateMsgType = commMsgTypes.sensorVideoCamera_State;
        UpdateParamMsgType = commMsgTypes.sensorVideoCamera_ParamUpdate;
        SerialNumber = mavnetConfig.GetInstance().GetConfigString("Sensor_Serial_Number_VideoCamera", "EMPTY");

        if (SerialNumber.Equals("EMPTY"))
        {
            log.Warn("VideoCamera Serial number missing in appsettings.json");
        }

        IsCameraActive = false;
        ParamDictionary.Add(StatusKey, new(key: StatusKey, _value: (byte)0, _type: default, _inHash: false));
    }

    public override Boolean Initialize()
    {
            var os = Environment.OSVersion;
        try
        {
            if (!base.Initialize()) { return false; }

            if (os.Platform == PlatformID.Win32NT)
            { // Only for debugging on windows.
                Initialized = true;
            }
            else
            { // On LINUX, don't need to start a sensor
                Initialized = true;
            }

            return Initialized;
        }
        catch (Exception ex)
        {
            log.Error("Ignoring Unhandled {0} in Initialize. {1}", ex.GetType(), ex.Message);
            return false;
        }
    }

    public override MavnetMessage get_sensor_message()
    {
        try
        {
            SensorManager mgr = SensorManager.GetInstance();

            mavlink_mavnet_sensor_switch_t p = new()
            {
                flags = MAVNET_SENSOR_FLAG.READY | MAVNET_SENSOR_FLAG.ACTIVE,
                serial_num = System.Text.Encoding.ASCII.GetBytes(SerialNumber.PadRight(24, '\0')),
                state_sequence = GetSensorStateSequence(),
                command_sequence = mgr.GetCommandSequence(),
                time_usec = Utils.epoch_usec(),
                status = (byte)ParamDictionary[StatusKey].value
            };
            p.param_hash = ParameterHash();
            if (p.param_hash == null) { log.Warn("Invalid Param hash for VideoCamera, skipping sensor message"); }



            MavnetMessage msg = new()
            {
                component_id = (byte)ComponentId,
                payload = p,
                system_id = mgr.GetSysID(),
                message_id = (uint)MAVLINK_MSG_ID.MAVNET_SENSOR_SWITCH,
            };
            
            return msg;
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

    public void SetSwitchState(bool ShouldBeOn)
    {
        lock (sensor_padlock)
        {
            if (ShouldBeOn == IsCameraActive) { return; }

            try
            {
                if (ShouldBeOn && (!mavnetCommMgr.GetInstance().isConnectedtoInternet))
                {
                    log.Warn("Can not turn on Video, Internet is NOT turned on!");
                }
                else
                {
                    SetVideoState(ShouldBeOn);
                }

                IsCameraActive = ShouldBeOn;
                ParamDictionary[StatusKey].value = (byte)(IsCameraActive ? 1 : 0);
            }
            catch (Exception ex)
            {
                log.Error("Ignoring Unhandled {0} in SetSwitchState. {1}", ex.GetType(), ex.Message);
            }
        }
    }

    private void SetVideoState(bool new_state)
    {
        if (new_state == _videostate)
        {
            return;
        }
        try
        {
            if (OperatingSystem.IsLinux())
            {
                String cmd;
                if (new_state)
                {
                    cmd = "start video";
                }
                else
                {
                    cmd = "stop video";
                }
                var psi = new System.Diagnostics.ProcessStartInfo("systemctl", cmd);
                log.Debug("SetVideoState Cmd:" + psi.FileName + " " + String.Join(" ", psi.ArgumentList));
                System.Diagnostics.Process.Start(psi);
            }
            _videostate = new_state;

        }
        catch (Exception ex)
        {
            log.Error("Ignoring Unhandled {0} in SetVideoState. {1}", ex.GetType(), ex.Message);
        }
    }

    public override List<SensorCommands> SupportedCommands()
    {
        return new List<SensorCommands>() { SensorCommands.SensorStateOn, SensorCommands.SensorStateOff, SensorCommands.InternetCommOff, SensorCommands.InternetCommOn };
    }

    public override void ProcessCommand(SensorCommands cmd, object data = null)
    {
        switch (cmd)
        {
            case SensorCommands.InternetCommOff:
                if (this.IsCameraActive) { SetVideoState(false); }
                break;
            case SensorCommands.InternetCommOn:
                if (this.IsCameraActive) { SetVideoState(true); }
                break;
            case SensorCommands.SensorStateOn:
                if (!Initialized) { log.Warn("SensorStateOn ignored, payload not initialized."); }
                SetSwitchState(true);
                break;
            case SensorCommands.SensorStateOff:
                if (!Initialized) { log.Warn("SensorStateOff ignored, payload not initialized."); }
                SetSwitchState(false);
                break;
        }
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
}
