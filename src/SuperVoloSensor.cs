using MavnetCore.Mavlink;
using Microsoft.VisualBasic;
using NLog;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;

namespace melneMex;

public class SuperVoloSensor : ISensor
{
    public override List<SensorCommands> SupportedCommands()
    {
        return new List<SensorCommands>(new SensorCommands[] { SensorCommands.SH_BEARING_HFOV });
    }

    public override void ProcessCommand(SensorCommands e, object? value = null)
    {
    }

    public override void StartSensor()
    {
    }

    public override void StopSensor()
    {
    }
   
    public override MavnetMessage? get_sensor_message()
    {
        return null;
    }
    public override byte[] get_sensor_param()
    {
        return Array.Empty<byte>();
    }
}
