using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using MavnetCore.Mavlink;
using Xunit;
using static MavnetCore.Mavlink.MAVLink;

namespace melneMex.Tests;

// Vehicle control: messages go into AlvoLia.process_packet as Mavnet hands them over ("apm" from the FMU,
// "mavnet" from the server); what melneMex sends the FMU is caught by a UDP socket standing in for the FMU
// at the program's own FMU link (Program.Start_FMU_Interface on a free port).
public class VehicleTests : IDisposable
{
    const byte FMU = 1;
    readonly UdpClient fmu = new(new IPEndPoint(IPAddress.Loopback, 0));
    readonly List<MavnetMessage> toFmu = new();
    readonly Mavnet mavnet;
    readonly AlvoLia alvolia;

    public VehicleTests()
    {
        TestEnvironment.LoadConfiguration();
        var config = mavnetConfig.GetInstance().appConfig;
        var saved = config["FMU_SERIAL"];
        int port;
        using (var probe = new UdpClient(0)) port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        config["FMU_SERIAL"] = port.ToString();
        Program.Start_FMU_Interface();
        config["FMU_SERIAL"] = saved;

        mavnet = Mavnet.GetInstance(Interface_types.UDP);
        alvolia = mavnet.alvolia = new AlvoLia(mavnet);

        var parser = new MavnetParser();
        parser.PacketReceived += (_, m) => { lock (toFmu) toFmu.Add(m); };
        _ = Task.Run(async () => { try { while (true) parser.ParseBytes((await fmu.ReceiveAsync()).Buffer); } catch (ObjectDisposedException) { } });
        fmu.Send(new byte[] { 0 }, 1, new IPEndPoint(IPAddress.Loopback, port)); // the link learns the FMU's address
        Thread.Sleep(300);
    }

    public void Dispose() => fmu.Dispose();

    void FromFmu(MAVLINK_MSG_ID id, object payload)
    {
        var m = new MavnetMessage();
        m.GenerateMAVLinkPacket(id, payload, FMU, 1);
        alvolia.process_packet(m, "apm");
    }

    void FromServer(MAVLINK_MSG_ID id, object payload)
    {
        var m = new MavnetMessage();
        m.GenerateMAVLinkPacket(id, payload, 200, 0);
        alvolia.process_packet(m, "mavnet");
    }

    void Heartbeat(uint mode, bool armed = false) => FromFmu(MAVLINK_MSG_ID.HEARTBEAT, new mavlink_heartbeat_t
    {
        type = MAV_TYPE.QUADROTOR, autopilot = MAV_AUTOPILOT.ARDUPILOTMEGA, custom_mode = mode, mavlink_version = 3,
        base_mode = MAV_MODE_FLAG.CUSTOM_MODE_ENABLED | (armed ? MAV_MODE_FLAG.SAFETY_ARMED : 0),
    });

    void Position() => FromFmu(MAVLINK_MSG_ID.GLOBAL_POSITION_INT,
        new mavlink_global_position_int_t { lat = 473977420, lon = 85455940, alt = 488000, relative_alt = 0 });

    mavlink_mavnet_command_t Command(MAVNET_CMD cmd, uint sequence) =>
        new() { target_system = (byte)mavnet.MySysID, command = cmd, command_sequence = sequence };

    List<T> Sent<T>(Func<T, bool> match = null)
    {
        lock (toFmu) return toFmu.Select(m => m.payload).OfType<T>().Where(p => match == null || match(p)).ToList();
    }

    T Await<T>(Func<T, bool> match, int ms = 3000, Action meanwhile = null)
    {
        for (var end = DateTime.Now.AddMilliseconds(ms); DateTime.Now < end; Thread.Sleep(100))
        {
            var found = Sent(match);
            if (found.Count > 0) return found[0];
            meanwhile?.Invoke();
        }
        throw new Xunit.Sdk.XunitException($"the FMU got no matching {typeof(T).Name}");
    }

    [Fact]
    public void Copter_heartbeat_creates_the_copter_and_its_state_carries_the_fmu_position()
    {
        Heartbeat(0);
        Position();

        Assert.IsType<ArcCopter>(alvolia.arc_system);
        Await<mavlink_param_request_read_t>(p => p.param_id == "WPNAV_SPEED" && p.target_system == FMU);
        var state = alvolia.get_state_message();
        Assert.Equal((uint)MAVLINK_MSG_ID.MAVNET_STATE_COPTER, state.message_id);
        MavnetMessage posted = null;
        var parser = new MavnetParser();
        parser.PacketReceived += (_, m) => posted = m;
        parser.ParseBytes(state.toBytes());
        var copter = Assert.IsType<mavlink_mavnet_state_copter_t>(posted.payload);
        Assert.Equal((473977420, 85455940, 488000), (copter.latitude, copter.longitude, copter.altitude_amsl));
    }

    [Fact]
    public void Takeoff_command_sets_guided_arms_and_takes_off()
    {
        Heartbeat(0);   // STABILIZE, disarmed
        Position();

        FromServer(MAVLINK_MSG_ID.MAVNET_COMMAND, Command(MAVNET_CMD.TAKEOFF, alvolia.command_sequence + 1) with { });

        Await<mavlink_command_long_t>(c => c.command == MAV_CMD.COMPONENT_ARM_DISARM && c.param1 == 1, 10000, () => { Heartbeat(0); Position(); });
        Assert.Contains(Sent<mavlink_set_mode_t>(), m => m.custom_mode == 4); // GUIDED

        Heartbeat(4, armed: true);
        Position();
        var takeoff = Await<mavlink_command_long_t>(c => c.command == MAV_CMD.NAV_TAKEOFF);
        Assert.Equal(5f, takeoff.param7);  // TAKEOFF_ALTITUDE above the current height
    }
}
