using System.Net;
using System.Net.Sockets;
using MavnetCore.Mavlink;
using Xunit;

namespace melneMex.Tests;

// onboard sensors: SensorManager builds those named in OnboardSensors, sends their state, routes commands to them
public class SensorTests
{
    static string onboardBefore;

    // the sensor manager as the program builds it, with OnboardSensors set to the given list
    static SensorManager Sensors(string onboard)
    {
        TestEnvironment.LoadConfiguration();
        Mavnet.GetInstance(Interface_types.UDP);
        onboardBefore = mavnetConfig.GetInstance().appConfig["OnboardSensors"];
        mavnetConfig.GetInstance().appConfig["OnboardSensors"] = onboard;
        SensorManager.Shutdown();
        return SensorManager.GetInstance();
    }

    static void Done()
    {
        SensorManager.Shutdown();
        mavnetConfig.GetInstance().appConfig["OnboardSensors"] = onboardBefore;
    }

    static List<MavnetMessage> Parse(byte[] bytes)
    {
        var parser = new MavnetParser();
        var messages = new List<MavnetMessage>();
        parser.PacketReceived += (_, m) => messages.Add(m);
        parser.ParseBytes(bytes);
        return messages;
    }

    [Fact]
    public void SwitchAndBatteryAreBuiltAndTheirStateReachesTheCommQueue()
    {
        var mgr = Sensors("SWITCH, BATTERY");
        try
        {
            Assert.Equal(SensorType.Switch, mgr.GetSensorByCompId(25)?.Type);
            Assert.Equal(SensorType.Battery, mgr.GetSensorByCompId(26)?.Type);

            // the program's own link to the server also takes messages from the queue: ask again until both are seen
            var seen = new List<MavnetMessage>();
            for (int i = 0; i < 20 && !(seen.Any(m => m.component_id == 25) && seen.Any(m => m.component_id == 26)); i++)
            {
                mgr.SetStateInterval(5000);   // sends every sensor's state now
                while (mavnetCommMgr.GetInstance().GetNextMsg(out var bytes, mavnetCommMgr.Destinations.Any))
                    seen.AddRange(Parse(bytes));
                Thread.Sleep(50);
            }
            var sw = seen.Last(m => m.component_id == 25);
            Assert.Equal((uint)MAVLink.MAVLINK_MSG_ID.MAVNET_SENSOR_SWITCH, sw.message_id);
            Assert.Equal("MMX-SWT-0001", System.Text.Encoding.ASCII.GetString(((MAVLink.mavlink_mavnet_sensor_switch_t)sw.payload).serial_num).TrimEnd('\0'));
            Assert.Equal((uint)MAVLink.MAVLINK_MSG_ID.MAVNET_SENSOR_BATTERY, seen.Last(m => m.component_id == 26).message_id);
        }
        finally { Done(); }
    }

    [Fact]
    public void ACommandWithATargetReachesOnlyThatSensor()
    {
        var mgr = Sensors("SWITCH,SWITCH");
        try
        {
            float Status(int comp) => mgr.GetSensorByCompId(comp).ParamDictionary["STATUS"].value;

            mgr.ProcessCommand(SensorCommands.SensorStateOn, null, 26);
            Assert.Equal(0, Status(25));
            Assert.Equal(1, Status(26));

            mgr.ProcessCommand(SensorCommands.SensorStateOff, null, 40);   // no such sensor: nobody
            Assert.Equal(1, Status(26));

            mgr.ProcessCommand(SensorCommands.SensorStateOn);              // no target: every sensor that takes it
            Assert.Equal(1, Status(25));
        }
        finally { Done(); }
    }

    // the gimbal's side: a socket on the configured address/port
    static Socket Gimbal()
    {
        var config = mavnetConfig.GetInstance();
        var gimbal = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ReceiveTimeout = 3000 };
        gimbal.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);   // the sensor listens on the same port
        gimbal.Bind(new IPEndPoint(IPAddress.Parse(config.GetConfigString("CameraGimbal_Address")), (int)config.GetConfigInteger("GimbalPort", 0)));
        return gimbal;
    }

    // what the gimbal receives until a COMMAND_LONG with the given command (and first parameter) arrives
    static List<MavnetMessage> ReceiveUntil(Socket gimbal, MAVLink.MAV_CMD cmd, float? param1 = null)
    {
        var got = new List<MavnetMessage>();
        var buffer = new byte[2048];
        while (!got.Any(m => m.payload is MAVLink.mavlink_command_long_t c && c.command == cmd && (param1 == null || c.param1 == param1)))
            got.AddRange(Parse(buffer[..gimbal.Receive(buffer)]));
        return got;
    }

    [Fact]
    public void TheGimbalGetsThePointingItIsCommandedAndAHeartbeat()
    {
        TestEnvironment.LoadConfiguration();
        using var gimbal = Gimbal();
        var mgr = Sensors("GIMBAL");
        try
        {
            Assert.Equal(SensorType.CameraGimbal, mgr.GetSensorByCompId(25)?.Type);

            mgr.ProcessCommand(SensorCommands.PanRight, null, 25);
            var got = ReceiveUntil(gimbal, MAVLink.MAV_CMD.DO_DIGICAM_CONTROL, 0);
            var point = (MAVLink.mavlink_command_long_t)got.Last().payload;
            Assert.Equal(new[] { 0f, 4f, 0f, 15f }, new[] { point.param1, point.param2, point.param3, point.param4 });   // system mode 4: pitch 0, pan +15

            mgr.ProcessCommand(SensorCommands.TrackROI, new mavnetPosition(47.25, 8.5, 30) { GroundASL = 412.5 }, 25);
            var roi = (MAVLink.mavlink_command_long_t)ReceiveUntil(gimbal, MAVLink.MAV_CMD.DO_SET_ROI_LOCATION).Last().payload;
            Assert.Equal(new[] { 47.25f, 8.5f, 412.5f }, new[] { roi.param5, roi.param6, roi.param7 });   // the ground altitude in metres

            var buffer = new byte[2048];
            var heard = new List<MavnetMessage>();
            while (!heard.Any(m => m.payload is MAVLink.mavlink_heartbeat_t))
                heard.AddRange(Parse(buffer[..gimbal.Receive(buffer)]));
        }
        finally { Done(); }
    }

    [Fact]
    public void TakePictureWithTheImagePositionTakesASnapshot()
    {
        TestEnvironment.LoadConfiguration();
        using var gimbal = Gimbal();
        var mgr = Sensors("GIMBAL");
        try
        {
            mgr.ProcessCommand(SensorCommands.TakePicture, new mavnetImagePosition(), 0);
            ReceiveUntil(gimbal, MAVLink.MAV_CMD.DO_DIGICAM_CONTROL, (float)NvCommands.Take_Snapshot);
        }
        finally { Done(); }
    }

    [Fact]
    public void AFirebirdSwitchNotYetInitializedLeavesTheServoAsItIs()
    {
        TestEnvironment.LoadConfiguration();
        Mavnet.GetInstance(Interface_types.UDP);
        var sw = new FirebirdSwitchSensor(25);

        sw.ProcessCommand(SensorCommands.SensorStateOn);
        Assert.False(sw.State);
        sw.SetSwitchState(true);
        sw.ProcessCommand(SensorCommands.SensorStateOff);
        Assert.True(sw.State);
    }

    [Fact]
    public void TheGimbalsSystemAndGroundCrossingReportsAreReadAsTheGimbalLaysThemOut()
    {
        var mgr = Sensors("GIMBAL");
        try
        {
            var gimbal = (GimbalSensor)mgr.GetSensorByCompId(25);
            byte[] Packet(Action<BinaryWriter> report)   // 10-byte MAVLink 2 header and message_type, then the report
            {
                var bytes = new MemoryStream();
                using var w = new BinaryWriter(bytes);
                w.Write(new byte[12]);
                report(w);
                w.Write(new byte[64]);
                return bytes.ToArray();
            }

            var sys = new GimbalSensor.SysReport();
            gimbal.MavlinkParseSysReport(Packet(w =>
            {
                w.Write((uint)(10 * 11930464.71)); w.Write((uint)(-30 * 11930464.71 + 4294967296.0)); w.Write(40 * 65536);
                w.Write(new byte[6]); w.Write((short)0); w.Write((short)0); w.Write(0); w.Write((byte)0);
                w.Write(54875u); w.Write(3u); w.Write(0); w.Write((ushort)0); w.Write((byte)0);
                w.Write("NV0001"u8.ToArray()); w.Write(12); w.Write(-7);
            }), ref sys);
            Assert.Equal((uint)(10 * 11930464.71), sys.roll);
            Assert.Equal(40 * 65536, sys.fov);
            Assert.Equal(54875u, sys.cpu_temp);
            Assert.Equal(12, sys.roll_rate);
            Assert.Equal(-7, sys.pitch_rate);

            var crossing = new GimbalSensor.GndCrsReport();
            gimbal.MavlinkParseGndCrsReport(Packet(w => { w.Write(47.25); w.Write(8.5); w.Write(412.5f); w.Write(120f); }), ref crossing);
            Assert.Equal(47.25, crossing.gndCrsLat);
            Assert.Equal(8.5, crossing.gndCrsLon);
            Assert.Equal(412.5f, crossing.gndCrsAlt);
        }
        finally { Done(); }
    }
}
