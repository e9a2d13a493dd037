using System.CommandLine;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using MavnetCore.Mavlink;
using Xunit;

namespace melneMex.Tests;

// `start`: the relay between the FMU and the ground-station links, and the link to the MavNet server
public class StartTests
{
    static byte[] Heartbeat(byte sysid = 1) => new MavnetMessage().GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.HEARTBEAT,
        new MAVLink.mavlink_heartbeat_t { type = MAVLink.MAV_TYPE.QUADROTOR, autopilot = MAVLink.MAV_AUTOPILOT.ARDUPILOTMEGA, mavlink_version = 3 }, sysid, 1);

    static UdpClient Peer()
    {
        var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        peer.Client.ReceiveTimeout = 5000;
        return peer;
    }

    // the next datagram equal to the expected one; other traffic of the program (heartbeats) is passed over
    static IPEndPoint ReceiveThe(UdpClient c, byte[] expected)
    {
        var from = new IPEndPoint(IPAddress.Any, 0);
        while (!c.Receive(ref from).SequenceEqual(expected)) { }
        return from;
    }

    static int Port(UdpClient c) => ((IPEndPoint)c.Client.LocalEndPoint).Port;

    static int FreePort()
    {
        using var c = Peer();
        return Port(c);
    }

    static void SetStreaming(string value)
    {
        var field = typeof(Program).GetField("currentStreaming", BindingFlags.NonPublic | BindingFlags.Static);
        field.SetValue(null, Enum.Parse(field.FieldType, value));
    }

    // with FMU_SERIAL a UDP port, the program listens for the FMU there and relays to TELEM_LOS
    static (UdpClient fmu, UdpClient gcs, int fmuPort) StartRelay()
    {
        TestEnvironment.LoadConfiguration();
        var fmu = Peer();
        var gcs = Peer();
        var config = mavnetConfig.GetInstance().appConfig;
        config["TELEM_LOS"] = ",127.0.0.1:" + Port(gcs);
        int fmuPort = FreePort();
        config["FMU_SERIAL"] = fmuPort.ToString();
        Program.Start_TELEM_Interface();
        Program.Start_FMU_Interface();
        return (fmu, gcs, fmuPort);
    }

    [Fact]
    public void FmuBytesReachTheGroundStationAndItsBytesReachTheFmu()
    {
        var (fmu, gcs, fmuPort) = StartRelay();
        var heartbeat = Heartbeat();
        fmu.Send(heartbeat, new IPEndPoint(IPAddress.Loopback, fmuPort));
        var relay = ReceiveThe(gcs, heartbeat);

        var fromGcs = Heartbeat(255);
        gcs.Send(fromGcs, relay);
        Assert.Equal(fmuPort, ReceiveThe(fmu, fromGcs).Port);
    }

    [Fact]
    public void WithLosOnlySelectedNothingGoesOutOnTheBackupLink()
    {
        var iface = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up &&
            n.GetIPProperties().UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork));
        Assert.True(iface != null, "the backup link needs an interface that is up");
        var (fmu, gcs, fmuPort) = StartRelay();
        using var backup = Peer();
        backup.Client.ReceiveTimeout = 1500;
        mavnetConfig.GetInstance().appConfig["TELEM_BACKUP"] = iface.Name + ",127.0.0.1:" + Port(backup);
        Program.Start_TELEM_BACKUP_Interface();
        try
        {
            var heartbeat = Heartbeat(7);
            fmu.Send(heartbeat, new IPEndPoint(IPAddress.Loopback, fmuPort));
            ReceiveThe(gcs, heartbeat);
            ReceiveThe(backup, heartbeat);   // all links carry it

            SetStreaming("LOS_ONLY");
            fmu.Send(heartbeat, new IPEndPoint(IPAddress.Loopback, fmuPort));
            ReceiveThe(gcs, heartbeat);
            Assert.Throws<SocketException>(() => ReceiveThe(backup, heartbeat));
        }
        finally
        {
            SetStreaming("ALL");
            mavnetConfig.GetInstance().appConfig["TELEM_BACKUP"] = null;
        }
    }

    [Fact]
    public void AtakGetsCoTReportsOfTheFmuPositionUnderItsSerialNumberOnceTheFmuHasBooted()
    {
        var (fmu, gcs, fmuPort) = StartRelay();
        using var atak = Peer();
        var config = mavnetConfig.GetInstance().appConfig;
        (config["ATAK_HOST"], config["ATAK_PORT"]) = ("127.0.0.1", Port(atak).ToString());
        Program.Start_ATAK_Interface();
        // as start joins them: what the FMU link parses goes to the handler that reports to ATAK
        var parser = (MavnetParser)typeof(Program).GetField("mavnetParserSerial", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        var handler = (EventHandler<MavnetMessage>)Delegate.CreateDelegate(typeof(EventHandler<MavnetMessage>),
            typeof(Program).GetMethod("mavnetSerialMsgHandler", BindingFlags.NonPublic | BindingFlags.Static));
        parser.PacketReceived += handler;
        var program = new IPEndPoint(IPAddress.Loopback, fmuPort);
        fmu.Send(Heartbeat(), program);   // the FMU's heartbeat creates the vehicle, which takes the FMU's serial number
        Assert.True(SpinWait.SpinUntil(() => Mavnet.GetInstance().alvolia.arc_system != null, 5000));
        fmu.Send(new MavnetMessage().GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.PARAM_VALUE, new MAVLink.mavlink_param_value_t
            { param_id = "BRD_SERIAL_NUM", param_value = 1234, param_type = MAVLink.MAV_PARAM_TYPE.INT32 }, 1, 1), program);
        var position = new MavnetMessage().GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.GLOBAL_POSITION_INT,
            new MAVLink.mavlink_global_position_int_t { lat = 473977420, lon = 85455940, alt = 488000 }, 1, 1);

        for (int i = 0; i < 600 && atak.Available == 0; i++)   // 500 positions of boot delay, then every 21st
        {
            fmu.Send(position, program);
            Thread.Sleep(2);
        }

        var from = new IPEndPoint(IPAddress.Any, 0);
        var cot = XDocument.Parse(Encoding.UTF8.GetString(atak.Receive(ref from))).Root;
        parser.PacketReceived -= handler;
        Assert.Equal("suas.Talbevel 1234", cot.Attribute("uid").Value);
        var point = cot.Element("point");
        Assert.Equal(47.397742, double.Parse(point.Attribute("lat").Value), 6);
        Assert.Equal(8.545594, double.Parse(point.Attribute("lon").Value), 6);
        Assert.Equal(488.0, double.Parse(point.Attribute("hae").Value), 3);
    }

    [Fact]
    public void IfacesNamesTheInterfacesThatAreUpWithTheirAddresses()
    {
        var rootCmd = (RootCommand)typeof(Program).GetMethod("GetCmdLineHandler", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            Assert.Equal(0, rootCmd.InvokeAsync(new[] { "ifaces" }).Result);   // as Main invokes it
        }
        finally
        {
            Console.SetOut(console);
        }

        var lines = output.ToString().Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        var named = lines.Where(l => l.StartsWith("Name: ")).Select(l => l.Substring(6)).ToList();
        var loopback = NetworkInterface.GetAllNetworkInterfaces().Single(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback);
        Assert.Contains(loopback.Name, named);
        Assert.Contains("127.0.0.1", lines.SkipWhile(l => l != "Name: " + loopback.Name).Skip(1).TakeWhile(l => !l.StartsWith("Name: ")).Single(l => l.Contains("Unicast Addresses")));
        foreach (var down in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus != OperationalStatus.Up))
            Assert.DoesNotContain(down.Name, named);
    }

    [Fact]
    public void RegistrationReachesTheServerAndItsAnswerReachesMavnet()
    {
        var (fmu, gcs, fmuPort) = StartRelay();
        var server = TestEnvironment.StartServer();
        try
        {
            fmu.Send(Heartbeat(), new IPEndPoint(IPAddress.Loopback, fmuPort));   // the FMU's heartbeat creates the vehicle
            var mavnet = Mavnet.GetInstance();
            Assert.True(SpinWait.SpinUntil(() => mavnet.alvolia.arc_system != null, 5000));

            var answers = new List<MavnetMessage>();
            mavnet.MyMavNetMavlink.PacketReceived += (_, m) => { lock (answers) answers.Add(m); };
            var serial = mavnetConfig.GetInstance().appConfig["SERIAL_NUMBER"];
            var queued = new MavnetMessage().GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.HEARTBEAT,
                new MAVLink.mavlink_heartbeat_t { type = MAVLink.MAV_TYPE.GCS, autopilot = MAVLink.MAV_AUTOPILOT.INVALID }, 200, 0);
            server.Queue(serial, queued);

            mavnet.RegisterWithServer();
            Assert.True(SpinWait.SpinUntil(() => server.Frames.Any(f => f.MsgId == (uint)MAVLink.MAVLINK_MSG_ID.MAVNET_COMM_REGISTRATION && f.Serial == serial), 15000));
            Assert.True(SpinWait.SpinUntil(() => { lock (answers) return answers.Any(m => m.system_id == 200); }, 15000));
        }
        finally
        {
            server.Stop();
        }
    }

    [Fact]
    public void ResetSeqZeroesTheBootCounterOnlyWhenTheServerAgrees()
    {
        TestEnvironment.LoadConfiguration();
        var server = TestEnvironment.StartServer();
        var files = new[] { "melneMex.conf", "mavnet.conf", "video.conf" }.Select(f => new FileInfo(f)).ToArray();
        try
        {
            var config = mavnetConfig.GetInstance();
            foreach (var serial in SensorManager.GetSensorSerialNumbers().Append(config.appConfig["SERIAL_NUMBER"]))
                server.RefuseReset.Add(serial);
            config.UpdateConfig("BootCounter", 42);
            Program.ResetSequenceCounter(files[0], files[1], files[2]);
            Assert.Equal("42", config.appConfig["BootCounter"]);
            Assert.Contains(config.appConfig["SERIAL_NUMBER"], server.ResetRequests);

            server.RefuseReset.Clear();
            Program.ResetSequenceCounter(files[0], files[1], files[2]);
            Assert.Equal("0", config.appConfig["BootCounter"]);
        }
        finally
        {
            server.Stop();
        }
    }

    [Fact]
    public void GcsPacketsAreHandledWhenTheFmuSerialPortDidNotOpen()
    {
        var (fmu, gcs, fmuPort) = StartRelay();
        var heartbeat = Heartbeat();
        fmu.Send(heartbeat, new IPEndPoint(IPAddress.Loopback, fmuPort));
        var relay = ReceiveThe(gcs, heartbeat);
        var serialPort = typeof(Program).GetField("mySerialPort", BindingFlags.NonPublic | BindingFlags.Static);
        var parser = (MavnetParser)typeof(Program).GetField("mavnetParserNetwork", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        var handled = new List<MavnetMessage>();
        EventHandler<MavnetMessage> handler = (_, m) => { lock (handled) handled.Add(m); };
        parser.PacketReceived += handler;
        try
        {
            mavnetConfig.GetInstance().appConfig["FMU_SERIAL"] = "/dev/melneMex-no-such-port";
            Program.Start_FMU_Interface();   // the serial port fails to open
            gcs.Send(Heartbeat(255), relay);
            Assert.True(SpinWait.SpinUntil(() => { lock (handled) return handled.Any(m => m.system_id == 255); }, 5000));
        }
        finally
        {
            parser.PacketReceived -= handler;
            serialPort.SetValue(null, null);
        }
    }

    [Fact]
    public void FailedCoTSendsReleaseTheirSockets()
    {
        TestEnvironment.LoadConfiguration();
        using var atak = Peer();
        var config = mavnetConfig.GetInstance().appConfig;
        config["SPARECOT_HOST"] = "127.0.0.1";   // its SPARECOT_PORT missing: the send to it fails
        try
        {
            var cot = new ATAKCoT(new IPEndPoint(IPAddress.Loopback, Port(atak)));
            int before = Directory.GetFiles("/proc/self/fd").Length;
            for (int i = 0; i < 50; i++)
                cot.generateCoT("47.397742", "8.545594", "488", "1234");
            Assert.True(Directory.GetFiles("/proc/self/fd").Length < before + 25);
        }
        finally
        {
            config["SPARECOT_HOST"] = null;
        }
    }

    [Fact]
    public void AnAssetPostTheServerRefusesIsSentAgainAndAnUnauthorizedDeviceIsWarned()
    {
        StartRelay();
        var server = TestEnvironment.StartServer();
        var mavnet = Mavnet.GetInstance();
        var headers = mavnet.webclient.DefaultRequestHeaders;
        var warnings = new NLog.Targets.MemoryTarget("warnings") { Layout = "${message}" };
        NLog.LogManager.Configuration.AddRuleForAllLevels(warnings);
        NLog.LogManager.ReconfigExistingLoggers();
        try
        {
            Assert.True(SpinWait.SpinUntil(() => mavnetCommMgr.GetInstance().isConnectedtoInternet, 15000));
            headers.Remove("Authorization");   // the server answers 401
            mavnet.SendArcMessage(MAVLink.MAV_SEVERITY.INFO, "sent again");
            // two refused posts: the message was in one of them
            Assert.True(SpinWait.SpinUntil(() => server.Requests.Count(r => r.Path == "/api/AssetPost" && r.Status == 401) >= 2, 25000));
            headers.Add("Authorization", "Bearer " + mavnet.MyDeviceToken);
            Assert.True(SpinWait.SpinUntil(() => server.AssetPosts.Any(p => Encoding.ASCII.GetString(p.Payload).Contains("sent again")), 30000));
            Assert.Contains(warnings.Logs, l => l.EndsWith("Device Not Authorized!"));
        }
        finally
        {
            server.Stop();
            if (!headers.Contains("Authorization"))
                headers.Add("Authorization", "Bearer " + mavnet.MyDeviceToken);
            NLog.LogManager.Configuration.RemoveTarget(warnings.Name);
            NLog.LogManager.ReconfigExistingLoggers();
        }
    }
}
