using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using MavnetCore.Mavlink;
using Xunit;

namespace melneMex.Tests;

// The camera component (100) as a ground station sees it on the LOS link; the thermal camera is a Boson driven
// through the stand-ins in stubs/bin, which record their calls in MELNEMEX_STUB_LOG.
public class CameraTests : IDisposable
{
    readonly UdpClient gcs = new(new IPEndPoint(IPAddress.Loopback, 0));
    readonly string stubLog = Path.Combine(TestEnvironment.Folder, "camera-stubs.log");
    readonly Dictionary<string, string> savedSettings = new();
    readonly string savedPath = Environment.GetEnvironmentVariable("PATH");
    readonly string savedStubLog = Environment.GetEnvironmentVariable("MELNEMEX_STUB_LOG");
    readonly MavlinkCameraV2 camera;

    public CameraTests()
    {
        TestEnvironment.LoadConfiguration();
        Environment.SetEnvironmentVariable("PATH", Path.Combine(TestEnvironment.RepoRoot(), "stubs", "bin") + ":" + savedPath);
        Environment.SetEnvironmentVariable("MELNEMEX_STUB_LOG", stubLog);
        File.Delete(stubLog);
        Set("TELEM_LOS", "lo,127.0.0.1:" + ((IPEndPoint)gcs.Client.LocalEndPoint).Port);
        // the cameras are found by the device's detect scripts: an IMX477 and a Boson 640
        TestEnvironment.LinkStandIn("detect-eo.sh", "/usr/local/echopilot/scripts/detect-eo.sh");
        TestEnvironment.LinkStandIn("detect-thermal.sh", "/usr/local/echopilot/scripts/detect-thermal.sh");
        Program.Start_TELEM_Interface();
        camera = new MavlinkCameraV2(IPAddress.Loopback, 1);
    }

    public void Dispose()
    {
        ((System.Timers.Timer)typeof(MavlinkCameraV2).GetField("MAVCameraV2HeartBeatTimer", BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(camera)).Dispose();
        foreach (var (key, value) in savedSettings) mavnetConfig.GetInstance().appConfig[key] = value;
        Environment.SetEnvironmentVariable("PATH", savedPath);
        Environment.SetEnvironmentVariable("MELNEMEX_STUB_LOG", savedStubLog);
        gcs.Dispose();
    }

    void Set(string key, string value)
    {
        savedSettings[key] = mavnetConfig.GetInstance().appConfig[key];
        mavnetConfig.GetInstance().appConfig[key] = value;
    }

    void FromGcs(MAVLink.MAVLINK_MSG_ID id, object payload)
    {
        var msg = new MavnetMessage();
        msg.GenerateMAVLinkPacket(id, payload, 255, 190);
        camera.ProcessMavlink(msg);
    }

    // the next message of this id from the camera component, as the ground station receives it
    T Receive<T>(MAVLink.MAVLINK_MSG_ID id)
    {
        MavnetMessage found = null;
        var parser = new MavnetParser();
        parser.PacketReceived += (_, m) => { if (m.message_id == (uint)id && m.component_id == 100) found ??= m; };
        gcs.Client.ReceiveTimeout = 5000;
        while (found == null)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            parser.ParseBytes(gcs.Receive(ref from));
        }
        return (T)found.payload;
    }

    MAVLink.mavlink_param_ext_ack_t SetParam(string id, uint value)
    {
        FromGcs(MAVLink.MAVLINK_MSG_ID.PARAM_EXT_SET, new MAVLink.mavlink_param_ext_set_t
        {
            target_system = 1, target_component = 100, param_id = id,
            param_value = BitConverter.GetBytes(value), param_type = MAVLink.MAV_PARAM_EXT_TYPE.UINT32
        });
        return Receive<MAVLink.mavlink_param_ext_ack_t>(MAVLink.MAVLINK_MSG_ID.PARAM_EXT_ACK);
    }

    [Fact]
    public void RequestMessageForCameraInformationGetsCameraInformation()
    {
        FromGcs(MAVLink.MAVLINK_MSG_ID.COMMAND_LONG, new MAVLink.mavlink_command_long_t
        {
            target_system = 1, target_component = 100, command = MAVLink.MAV_CMD.REQUEST_MESSAGE, param1 = 259
        });

        var ack = Receive<MAVLink.mavlink_command_ack_t>(MAVLink.MAVLINK_MSG_ID.COMMAND_ACK);
        Assert.Equal(MAVLink.MAV_CMD.REQUEST_MESSAGE, ack.command);
        Assert.Equal(MAVLink.MAV_RESULT.ACCEPTED, ack.result);
        var info = Receive<MAVLink.mavlink_camera_information_t>(MAVLink.MAVLINK_MSG_ID.CAMERA_INFORMATION);
        Assert.Equal("FermionBoson", Encoding.ASCII.GetString(info.model_name).TrimEnd('\0'));
        Assert.Equal("http://127.0.0.1:8080/camera_fermion_boson.xml", Encoding.ASCII.GetString(info.cam_definition_uri).TrimEnd('\0'));
        Assert.True(info.flags.HasFlag(MAVLink.CAMERA_CAP_FLAGS.HAS_VIDEO_STREAM));
    }

    [Fact]
    public void PaletteParamSetRunsTheCameraCommandAndIsAckedAndReadBack()
    {
        var ack = SetParam("CAM_IRMODE", 3);

        Assert.Equal("CAM_IRMODE", ack.param_id);
        Assert.Equal(MAVLink.PARAM_ACK.ACCEPTED, ack.param_result);
        Assert.Contains("rawBoson cB0003 x0 x0 x0 x3", File.ReadAllText(stubLog));

        FromGcs(MAVLink.MAVLINK_MSG_ID.PARAM_EXT_REQUEST_READ, new MAVLink.mavlink_param_ext_request_read_t
        {
            target_system = 1, target_component = 100, param_id = "CAM_IRMODE", param_index = -1
        });
        var value = Receive<MAVLink.mavlink_param_ext_value_t>(MAVLink.MAVLINK_MSG_ID.PARAM_EXT_VALUE);
        Assert.Equal(3u, BitConverter.ToUInt32(value.param_value));
    }

    [Fact]
    public void BitrateParamSetReachesTheEncoderWithoutTheDevicesVideoConf()
    {
        var ack = SetParam("IR_BITRATE", 1500);

        Assert.Equal(MAVLink.PARAM_ACK.ACCEPTED, ack.param_result);
        Assert.Contains("gst-client element_set thermalSrc thermalEncoder video_bitrate 1500000", File.ReadAllText(stubLog));
    }
}
