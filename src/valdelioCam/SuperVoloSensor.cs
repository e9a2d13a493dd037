using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.IO.Ports;
using MavnetCore.Mavlink;
using NLog;
using static melneMex.Common;
using System.Net.Http;

namespace melneMex;

public enum imageState { Idle, CaptureInProgress, IntervalSetButIdle, IntervalSetCaptureInProgress }
public enum videoState { NotRecording, Recording }


public class SuperVoloSensor : ISensor
{
    #region Setup
    public override List<SensorCommands> SupportedCommands()
    {
        var supportedCommands = new List<SensorCommands>
        {
            SensorCommands.TEMPERATURE_FORMAT,
            SensorCommands.VIDEOSTART,
            SensorCommands.VIDEOSTOP,
            SensorCommands.FFCMODE_GET,
            SensorCommands.FFCMODE_SETAUTO,
            SensorCommands.FFCMODE_SETMANUAL,
            SensorCommands.ISOTHERM_GET,
            SensorCommands.ISOTHERM_SET,
            SensorCommands.IMAGE_ASPECT,
            SensorCommands.CAMERA_GPS_TAGGING,
            SensorCommands.VIDEOVIEW,
            SensorCommands.IMAGE_CAPTURETYPE_SET,
            SensorCommands.IMAGE_CAPTURETYPE_GET,
            SensorCommands.IMAGE_CAPTURETRIGGER_GET,
            SensorCommands.IMAGE_CAPTURETRIGGER_SET,
            SensorCommands.CAMERA_ZOOM_SET,
            SensorCommands.CAMERA_ZOOM_GET,
            SensorCommands.CAMERA_OSD_GET,
            SensorCommands.CAMERA_OSD_SET,
            SensorCommands.DAY_VIDEO_RESET_RECORD_FORMAT,
            SensorCommands.STORAGE_STATUS,
        };
        return supportedCommands;
    }

    public override void ProcessCommand(SensorCommands e, object? f = null)
    {
        throw new NotSupportedException("Linked away");
    }

    public override void StartSensor()
    {
    }

    public override void StopSensor()
    {
    }

    #endregion

    #region Mavlink Message Retrieve
    public override MavnetMessage get_sensor_message()
    {
        throw new NotSupportedException("Linked away");
    }

    public override byte[] get_sensor_param()
    {
        throw new NotSupportedException("Linked away");
    }
    #endregion
}
