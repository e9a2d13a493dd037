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
    MavlinkCameraV2 camera;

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
        StopHeartbeat(camera);
        foreach (var (key, value) in savedSettings) mavnetConfig.GetInstance().appConfig[key] = value;
        Environment.SetEnvironmentVariable("PATH", savedPath);
        Environment.SetEnvironmentVariable("MELNEMEX_STUB_LOG", savedStubLog);
        gcs.Dispose();
    }

    static void StopHeartbeat(MavlinkCameraV2 camera) =>
        ((System.Timers.Timer)typeof(MavlinkCameraV2).GetField("MAVCameraV2HeartBeatTimer", BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(camera)).Dispose();

    // the camera component built again, with the environment variable set for what it runs
    void Rebuild(string variable, string value)
    {
        string saved = Environment.GetEnvironmentVariable(variable);
        StopHeartbeat(camera);
        Environment.SetEnvironmentVariable(variable, value);
        try { camera = new MavlinkCameraV2(IPAddress.Loopback, 1); }
        finally { Environment.SetEnvironmentVariable(variable, saved); }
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

    uint ReadParam(string id)
    {
        FromGcs(MAVLink.MAVLINK_MSG_ID.PARAM_EXT_REQUEST_READ, new MAVLink.mavlink_param_ext_request_read_t
        {
            target_system = 1, target_component = 100, param_id = id, param_index = -1
        });
        return BitConverter.ToUInt32(Receive<MAVLink.mavlink_param_ext_value_t>(MAVLink.MAVLINK_MSG_ID.PARAM_EXT_VALUE).param_value);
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
        Assert.Equal(3u, ReadParam("CAM_IRMODE"));
    }

    [Fact]
    public void BitrateParamSetReachesTheEncoderWithoutTheDevicesVideoConfAndIsReadBack()
    {
        var ack = SetParam("IR_BITRATE", 1500);

        Assert.Equal(MAVLink.PARAM_ACK.ACCEPTED, ack.param_result);
        Assert.Contains("gst-client element_set thermalSrc thermalEncoder video_bitrate 1500000", File.ReadAllText(stubLog));
        Assert.Equal(1500u, ReadParam("IR_BITRATE"));

        SetParam("EO_BITRATE", 2500);
        Assert.Equal(2500u, ReadParam("EO_BITRATE"));
    }

    [Fact]
    public void AnEchoThermsPaletteAndBitrateAreReadBackAsSet()
    {
        Rebuild("MELNEMEX_THERMAL_CAMERA", "echotherm320");

        SetParam("CAM_IRMODE", 2);
        SetParam("IR_BITRATE", 800);
        Assert.Contains("echotherm --colorPalette 2", File.ReadAllText(stubLog));
        Assert.Equal(2u, ReadParam("CAM_IRMODE"));
        Assert.Equal(800u, ReadParam("IR_BITRATE"));
    }

    [Fact]
    public void ZoomIsReportedAfterItIsApplied()
    {
        FromGcs(MAVLink.MAVLINK_MSG_ID.COMMAND_LONG, new MAVLink.mavlink_command_long_t
        {
            target_system = 1, target_component = 100, command = MAVLink.MAV_CMD.SET_CAMERA_ZOOM, param1 = 0, param2 = 1
        });

        Assert.Equal(10f, Receive<MAVLink.mavlink_camera_settings_t>(MAVLink.MAVLINK_MSG_ID.CAMERA_SETTINGS).zoomLevel);
    }

    [Fact]
    public void CameraInformationWithoutTheLinksInterfaceHasNoDefinitionUri()
    {
        Set("TELEM_LOS", "mmx-none0,127.0.0.1:" + ((IPEndPoint)gcs.Client.LocalEndPoint).Port);
        FromGcs(MAVLink.MAVLINK_MSG_ID.COMMAND_LONG, new MAVLink.mavlink_command_long_t
        {
            target_system = 1, target_component = 100, command = MAVLink.MAV_CMD.REQUEST_MESSAGE, param1 = 259
        });

        var info = Receive<MAVLink.mavlink_camera_information_t>(MAVLink.MAVLINK_MSG_ID.CAMERA_INFORMATION);
        Assert.Equal("FermionBoson", Encoding.ASCII.GetString(info.model_name).TrimEnd('\0'));
        Assert.Equal("", Encoding.ASCII.GetString(info.cam_definition_uri).TrimEnd('\0'));
    }

    [Fact]
    public void HeartbeatsCarryTheFmuSystemIdAndNoAutopilotWhileTheCamerasAreDetected()
    {
        string slow = Path.Combine(TestEnvironment.Folder, "slow-bash.sh");   // each shell the camera runs takes 0.2 s more
        File.WriteAllText(slow, "sleep 0.2\n");
        Rebuild("BASH_ENV", slow);

        var heartbeats = new List<MavnetMessage>();
        var parser = new MavnetParser();
        parser.PacketReceived += (_, m) => { if (m.payload is MAVLink.mavlink_heartbeat_t && m.component_id == 100) heartbeats.Add(m); };
        gcs.Client.ReceiveTimeout = 5000;
        for (var until = DateTime.Now.AddSeconds(1.5); DateTime.Now < until;)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            parser.ParseBytes(gcs.Receive(ref from));
        }
        Assert.NotEmpty(heartbeats);
        Assert.All(heartbeats, h => Assert.Equal(((byte)1, MAVLink.MAV_AUTOPILOT.INVALID), (h.system_id, ((MAVLink.mavlink_heartbeat_t)h.payload).autopilot)));
    }

    [Fact]
    public void ShellCommandsLeaveNoDescriptorsOpen()
    {
        static int Open() => Directory.GetFiles("/proc/self/fd").Length;
        ShellHelper.Bash("true");
        int before = Open();
        for (int i = 0; i < 20; i++)
        {
            ShellHelper.Bash("true");
            ShellHelper.IsServiceRunning("video-eo");
        }
        Assert.InRange(Open() - before, -5, 5);
    }
}
