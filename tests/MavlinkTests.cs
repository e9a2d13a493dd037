using MavnetCore.Mavlink;
using Xunit;
using static MavnetCore.Mavlink.MAVLink;

namespace melneMex.Tests;

// data/*.hex: MAVLink 2 frames made by an independent implementation (npm node-mavlink 2.x, sysid 1, compid 1).
public class MavlinkTests
{
    static byte[] Frame(string name) =>
        Convert.FromHexString(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", name)).Trim());

    static List<MavnetMessage> Parse(params byte[][] chunks)
    {
        var parser = new MavnetParser();
        var got = new List<MavnetMessage>();
        parser.PacketReceived += (object sender, MavnetMessage e) => got.Add(e);
        foreach (var c in chunks) parser.ParseBytes(c);
        return got;
    }

    [Fact]
    public void HeartbeatDecodesAndEncodesLikeReference()
    {
        var frame = Frame("heartbeat.hex");
        var msg = Assert.Single(Parse(frame));
        var hb = Assert.IsType<mavlink_heartbeat_t>(msg.payload);
        Assert.Equal((MAVLINK_MSG_ID.HEARTBEAT, 1, 1), ((MAVLINK_MSG_ID)msg.message_id, msg.system_id, msg.component_id));
        Assert.Equal(MAV_TYPE.QUADROTOR, hb.type);
        Assert.Equal(MAV_AUTOPILOT.ARDUPILOTMEGA, hb.autopilot);
        Assert.True(hb.base_mode.HasFlag(MAV_MODE_FLAG.SAFETY_ARMED));
        Assert.Equal((4u, (byte)4, (byte)3), (hb.custom_mode, (byte)hb.system_status, hb.mavlink_version));

        var again = new MavnetMessage().GenerateMAVLinkPacket(MAVLINK_MSG_ID.HEARTBEAT, new mavlink_heartbeat_t
        {
            type = MAV_TYPE.QUADROTOR, autopilot = MAV_AUTOPILOT.ARDUPILOTMEGA, base_mode = (MAV_MODE_FLAG)0xD1,
            custom_mode = 4, system_status = (MAV_STATE)4, mavlink_version = 3,
        }, 1, 1, 7, null);
        Assert.Equal(frame, again);
    }

    [Fact]
    public void SplitFramesWithNoiseRaiseOnePacketEach()
    {
        var stream = new byte[] { 0x00, 0xFD, 0x42, 0xFE }
            .Concat(Frame("heartbeat.hex")).Concat(new byte[] { 0x13, 0xFD, 0x01 }).Concat(Frame("global_position_int.hex")).ToArray();
        var chunks = stream.Chunk(5).ToArray();     // every frame split across calls

        var got = Parse(chunks);

        Assert.Equal(new uint[] { 0, 33 }, got.Select(m => m.message_id));
    }

    [Fact]
    public void FrameWithACorruptedByteRaisesNothing()
    {
        var frame = Frame("global_position_int.hex");
        frame[15] ^= 0x01;
        Assert.Empty(Parse(frame));
    }

    [Fact]
    public void MavnetCopterStateRoundTrips()
    {
        var state = new mavlink_mavnet_state_copter_t
        {
            system_type = MAV_TYPE.QUADROTOR, command_sequence = 42, state_sequence = -5, time_usec = 1700000000,
            system_temperature = new short[] { 45, -3 }, param_hash = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray(),
            mission_id = new byte[16], latitude = 473977418, longitude = -85455939, altitude_ahl = 25000, roll = -12,
            transmit_interface = COMM_INTERFACE.SATELLITE, flags = ASSET_STATE_FLAG.DISENGAGED, cellular_rssi = -71, airspeed = 12.5f,
        };
        var bytes = new MavnetMessage { message_id = 43009u, payload = state, system_id = 3, component_id = 0 }.toBytes();

        var back = Assert.IsType<mavlink_mavnet_state_copter_t>(Assert.Single(Parse(bytes)).payload);

        Assert.Equal(JsonOf(state), JsonOf(back));
        Assert.True(bytes.Length < 10 + 2 + MAVLink.GetMessageInfo(43009).length);     // trailing zeros trimmed
    }

    [Fact]
    public void CrcExtraDerivedFromADefinitionMatchesThePublishedOne()
    {
        // The mavnet dialect's CRC_EXTRA is derived from its definitions; the same derivation gives the
        // published values of standard messages (here with char[], int8 and extension fields).
        foreach (var (id, published) in new (uint, byte)[] { (0, 50), (1, 124), (22, 220), (253, 83), (77, 143) })
            Assert.Equal(published, MAVLink.CrcExtra(MAVLink.GetMessageInfo(id).name, MAVLink.GetMessageInfo(id).fields));
    }

    static string JsonOf(object o) => System.Text.Json.JsonSerializer.Serialize(o, o.GetType(), new System.Text.Json.JsonSerializerOptions { IncludeFields = true });
}
