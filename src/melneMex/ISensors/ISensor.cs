using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MavnetCore.Mavlink;
using static MavnetParams.ArcParameters;

// ReSharper disable InconsistentNaming

namespace melneMex;

public class SensorManager
{
    private static SensorManager _instance = null;
    private static readonly object _padlock = new();
    private NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

    private System.Timers.Timer SensorStateTimer;
    private readonly Dictionary<int, ISensor> sensors = new();
    private int NextCompId = 25; // start at 25 simply as a way to make it apparent that component ID and payload ID are different.
    private bool _initialized;

    private SensorManager()
    {
        SensorStateTimer = new();
        SensorStateTimer.Interval = (mavnetCommMgr.GetInstance().CurrentCOMMMode == MAVLink.COMM_INTERFACE.SATELLITE)
            ? Mavnet.GetInstance().satellite_state_interval
            : Mavnet.GetInstance().cellular_state_interval;
        SensorStateTimer.Elapsed += SensorStatusTimerElapsed;
        SensorStateTimer.Enabled = false;
        SensorStateTimer.AutoReset = false;
        SensorStateTimer.Enabled = true;
    }

    ~SensorManager()
    {
        ShutdownSensors();
    }

    public static SensorManager GetInstance()
    {
        lock (_padlock)
        {
            if (_instance == null)
            {
                _instance = new SensorManager();
                if (!_instance._initialized)
                {
                    _instance.StartSensors();
                    _instance._initialized = true;
                }
            }
        }
        return _instance;
    }

    public void SetStateInterval(int interval_in_msec)
    {
        SensorStateTimer.Interval = interval_in_msec;
        SensorStatusTimerElapsed(null, null);
    }

    private void SensorStatusTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        try
        {
            lock (_padlock)
            {
                foreach (KeyValuePair<int, ISensor> item in sensors)
                {
                    OperatingSystem.IgnoreErrors(
                        () =>
                        {
                            item.Value.SendState();
                        }
                        );
                }
            }
        }
        catch (Exception ex)
        {
            log.Error("Ignoring Unhandled {0} in SensorStatusTimerElapsed. {1}", ex.GetType(), ex.Message);
        }
        finally
        {
            if (_instance == this) { SensorStateTimer.Enabled = true; } // not after ShutdownSensors disposed it
        }
    }


    private void AddSensor(ISensor sensor)
    {
        sensor.Initialize();
        lock (_padlock)
        {
            sensors.Add(sensor.ComponentId, sensor);
        }
    }

    public ISensor GetSensorByType(SensorType t)
    {
        foreach (KeyValuePair<int, ISensor> item in sensors)
        {
            if (item.Value.Type == t)
            {
                return item.Value;
            }
        }
        return null;
    }

    public ISensor GetSensorByCompId(int id)
    {
        foreach (KeyValuePair<int, ISensor> item in sensors)
        {
            if (item.Value.ComponentId == id)
            {
                return item.Value;
            }
        }
        return null;
    }

    public static List<String> GetSensorSerialNumbers()
    {
        String[] propertiestoCheck = new[]
        {
            "Sensor_Serial_Number_Battery",
            "Sensor_Serial_Number_Camera",
            "Sensor_Serial_Number_PRIVERIO",
            "Sensor_Serial_Number_FireBirdSwitch",
            "Sensor_Serial_Number_Flow",
            "Sensor_Serial_Number_Gripper",
            "Sensor_Serial_Number_ISSMS",
            "Sensor_Serial_Number_VideoCamera",
            "Sensor_Serial_Number_Switch",
            "Sensor_Serial_Number_SuperVolo",
            "Sensor_Serial_Number_CameraGimbal"
        };

        List<String> serial_numbers = new();
        mavnetConfig CFG = mavnetConfig.GetInstance();
        foreach (var item in propertiestoCheck)
        {
            String sn = CFG.GetConfigString(item, "");
            if (!String.IsNullOrEmpty(sn))
            {
                serial_numbers.Add(sn);
            }
        }
        return serial_numbers;
    }

    public void ProcessCommand(SensorCommands cmd, object data = null, byte target_comp_id = 0)
    {
        try
        {
            int CommandConsumerCount = 0;
            if (target_comp_id > 0)
            {
                var p = GetSensorByCompId(target_comp_id);
                if (p == null)
                {
                    log.Warn("Sensor not found to process {0} for component {1}.", cmd.ToString(), target_comp_id);
                    return;
                }
                else
                {
                    p.ProcessCommand(cmd, data);
                }
            }
            else
            {
                foreach (KeyValuePair<int, ISensor> item in sensors)
                {
                    try
                    {
                        if (item.Value.SupportedCommands().Contains(cmd))
                        {
                            CommandConsumerCount++;
                            item.Value.ProcessCommand(cmd, data);
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error("Ignoring Unhandled {0} in ProcessCommand from {2}. {1}", ex.GetType(), Utils.Detail(ex), item.Value.Type);
                    }
                }
                if (CommandConsumerCount == 0)
                {
                    log.Info("ProcessCommand found no consumer for the {0} command. NumPayloads:{1}", cmd.ToString(), sensors.Count);
                }
            }
        }
        catch (Exception ex)
        {
            log.Error("Ignoring Unhandled {0} in ProcessCommand. {1}", ex.GetType(), ex.Message);
        }
    }

    private void StartSensors()
    {
        if (sensors.Count > 0)
        {
            throw new Exception("Can not call StartSensors more than once!");
        }
        var sensorString = mavnetConfig.GetInstance().GetConfigString("OnboardSensors", "");
        var strArray = sensorString.Split(",");
        if (strArray[0] == "")
        {
            return;
        }
        try
        {
            foreach (var topic in strArray)
            {
                var compId = NextComponentId();
                {
                    try
                    {
                        switch (topic.Trim().ToUpper())
                        {
                            case "GRIPPER": AddSensor(new GripperPayload(compId)); break;
                            case "SWITCH": AddSensor(new SwitchSensor(compId)); break;
                            case "FIREBIRDSWITCH": AddSensor(new FirebirdSwitchSensor(compId)); break;
                            case "VIDEOCAMERA": AddSensor(new VideoCameraSensor(compId, 0)); break;
                            case "ISSMS": AddSensor(new ISSMSSensor(compId)); break;
                            case "FLOW": AddSensor(new FlowSensor(compId)); break;
                            case "BATTERY": AddSensor(new BatterySensor(compId)); break;
                            case "GIMBAL": AddSensor(new GimbalSensor(compId)); break;
                            case "SUPERVOLO": AddSensor(new SuperVoloSensor(compId)); break;
                            case "PRIVERIO": AddSensor(new PRIVERIOSensor(compId)); break;
                            default:
                                throw new Exception(String.Format("Could not find sensor {0}", topic));
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error("Ignoring Unhandled {0} trying to construct / add senor {1}. {2}", ex.GetType(), topic, ex.Message);
                    }
                    // Some Object constructors will open sockets or subscribe to other processes, so we don't want to perform these operations until we're sure all the major objects are constructed.
                }
            }
            foreach (KeyValuePair<int, ISensor> item in sensors)
            {
                item.Value.StartSensor();
            }
            _initialized = true;
        }
        catch (Exception ex)
        {
            log.Error("Ignoring Unhandled {0} in StartSensors(). {1}", ex.GetType(), ex.Message);
            return;
        }
    }

    // get next component ID
    public int NextComponentId()
    {
        lock (_padlock)
        {
            return NextCompId++;
        }
    }

    public void ShutdownSensors()
    {
        lock (_padlock)
        {
            SensorStateTimer.Stop();
            foreach (var sensor in sensors)
            {
                log.Info("Shutting down {0} sensor.", sensor.Value.GetType().ToString());
                OperatingSystem.IgnoreErrors(
                    () =>
                    {
                        sensor.Value.Shutdown();
                    }
                    );
            }
            sensors.Clear();
            SensorStateTimer.Dispose();
        }
    }

    public static void Shutdown()
    {
        if (_instance != null)
        {
            _instance.ShutdownSensors();
            _instance = null;
        }
    }

    internal uint GetCommandSequence()
    {
        return Mavnet.GetInstance().alvolia.command_sequence;
    }

    public byte GetSysID()
    {
        return (byte)Mavnet.GetInstance().MySysID;
    }

    public Dictionary<string, object> arcParamDictToParamDict(Dictionary<string, ParamValues> arcParams)
    {
        var keys = arcParams.Keys.ToList();
        Dictionary<string, object> new_dict = new();
        foreach (var key in keys)
        {
            if (arcParams[key].inHash)
            {
                new_dict.TryAdd(key, arcParams[key].value);
            }
        }
        new_dict.TryAdd("mavpackettype", "UNKNOWN");
        return new_dict;
    }

    public void process_param_message(byte componentId, object arc_params_msg)
    {
        GetSensorByCompId(componentId)?.process_param_message(arc_params_msg);
    }

}


public abstract class ISensor
{
    public int ComponentId { get; private set; }

    private NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
    public bool Initialized { get; protected set; }
    public SensorType Type { get; private set; } = SensorType.Camera;
    public String SerialNumber { get; protected set; } = "EMPTY";

    public String ParamPacketType { get; protected set; } = "EMPTY";
    public String StatusPacketType { get; protected set; } = "EMPTY";

    public Dictionary<string, ParamValues> ParamDictionary = new ();

    protected commMsgTypes StateMsgType = commMsgTypes.sensorBattery_State;
    protected commMsgTypes UpdateParamMsgType = commMsgTypes.sensorBattery_ParamUpdate;
    protected long SensorSequence;

    public abstract List<SensorCommands> SupportedCommands();
    public abstract void StartSensor();
    public abstract void StopSensor();
    public abstract Boolean IsShutdown();
    public abstract void ProcessCommand(SensorCommands cmd, object data = null);
    public abstract MavnetMessage get_sensor_message();
    public abstract byte[] get_sensor_param();

    public abstract void process_param_message(object arc_params_msg);

    protected ISensor(int componentId, SensorType type)
    {
        ComponentId = componentId;
        Type = type;
        SensorSequence = (long)Utils.epoch_sec() << 16;
    }

    public virtual bool Initialize() { return true; }

    public virtual void Shutdown()
    {
    }

    public virtual void SendState()
    {
        try
        {
            MavnetMessage msg = get_sensor_message();
            if (msg == null)
            {
                log.Warn("Got a null message in Mavnet SendSensorUpdate for {0}", Type.ToString());
                return;
            }
            mavnetCommMgr.GetInstance().SendToMavnet(new mavnetMessage(StateMsgType) { binMsg = msg.toBytes() });
        }
        catch (Exception ex)
        {
            log.Error("Ignoring Unhandled {0} in SendSensorUpdate. {1}", ex.GetType(), ex.Message);
        }
    }

    public virtual void SendParamUpdate()
    {
        var param_data = get_sensor_param();
        if (param_data != null)
        {
            log.Debug("Sending Param update for {0}", Type.ToString());

            mavnetCommMgr.GetInstance().SendToMavnet(new mavnetMessage(UpdateParamMsgType) { binMsg = param_data });
        }
        else
        {
            log.Warn("SendParamUpdate not sending NULL param update");
        }
    }


    /// <summary>
    /// Computes the Hash of the currently defined set of parameters.
    /// </summary>
    protected byte[] ParameterHash()
    {
        try
        {
            var p = SensorManager.GetInstance().arcParamDictToParamDict(ParamDictionary);
            p.Remove("mavpackettype");
            p.Add("mavpackettype", ParamPacketType);

            return hashParameter(p);
        }
        catch (Exception ex)
        {
            log.Error("Ignoring Unhandled {0} in ParameterHash. {1}", ex.GetType(), ex.Message);
            return null;
        }
    }

    protected virtual long GetSensorStateSequence()
    {
        return Interlocked.Increment(ref SensorSequence);
    }
}
