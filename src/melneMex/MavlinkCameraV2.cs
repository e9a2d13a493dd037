/*
 * Acts as a MAVLink camera component: it announces itself with a periodic heartbeat, detects an EO
 * and a thermal camera at construction by running detection scripts, and answers ground-station
 * parameter and command messages for those cameras. The constructor starts the heartbeat timer and
 * then calls InitCameras, which fills the EOCamera and ThermalCamera fields that ProcessMavlink
 * later uses to start, stop, zoom or reconfigure the devices. ProcessMavlink is the entry point
 * for incoming messages. It acknowledges each handled command through Program and then calls one
 * of the private send methods, which build a packet with GenerateMAVLinkPacket and pass it to
 * Program.sendUDPtoGCS. The hasThermal flag is set only by sendCameraInfoMsg, so thermal stream
 * information is offered only after a CAMERA_INFORMATION request has been handled.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using NLog;
using Timer = System.Timers.Timer;

namespace melneMex;

/// <summary>
/// Holds the detected camera objects and the detection strings for the life of the process. Its
/// methods are entered from more than one thread: the heartbeat timer's Elapsed callback runs on a
/// pool thread, ProcessMavlink runs on whichever thread calls it, and the zoom handler starts
/// further pool tasks.
/// </summary>
public class MavlinkCameraV2
{
    /// <summary>
    /// Fires every 700 ms from construction onward; nothing in this class stops or disposes it.
    /// </summary>
    private Timer MAVCameraV2HeartBeatTimer;

    /// <summary>
    /// Trimmed output of the thermal detection script. InitCameras matches it against exact
    /// lowercase names, while sendCameraInfoMsg, sendStreamStatusMsg and
    /// sendStreamThermalInformation compare its ToUpper() form.
    /// </summary>
    private string detectedThermal = "";
    /// <summary>
    /// Read only by InitCameras; any value other than the one case label there leaves EOCamera
    /// null.
    /// </summary>
    private string detectedEO = "";
    private Logger log = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// False until sendCameraInfoMsg runs, which then sets it from detectedThermal. It gates
    /// thermal stream information and raises the stream count in sendStreamEOInformation from 1 to
    /// 2.
    /// </summary>
    private bool hasThermal;
    /// <summary>
    /// Destination passed to each camera's ChangeEndpoint together with the configured port;
    /// InitCameras depends on it being assigned first.
    /// </summary>
    private IPAddress remoteIP;
    /// <summary>
    /// Null when no supported EO sensor was detected. Every use in this class is null-checked or
    /// uses ?., so commands aimed at a missing camera are still acknowledged but change nothing.
    /// </summary>
    private ICamera? EOCamera = null;
    private ICamera? ThermalCamera = null;
    /// <summary>
    /// MAVLink system id written as the sender of every packet built in this class. Convert.ToByte
    /// throws OverflowException for values outside 0 to 255.
    /// </summary>
    private int FMUSystemID = 0;

    /// <summary>
    /// FMUSystemID is assigned before the timer is enabled because the first Elapsed callback can
    /// run on a pool thread as soon as Enabled is set. remoteIP is assigned before InitCameras
    /// because the camera endpoints are built from it.
    /// </summary>
    public MavlinkCameraV2(IPAddress remote_ip, int fMUSystemID)
    {
        log.Info("Starting MavlinkCameraV2...");
        FMUSystemID = fMUSystemID;

        MAVCameraV2HeartBeatTimer = new Timer();
        // 700 ms between heartbeats. AutoReset is already true by default for System.Timers.Timer,
        // so setting it after Enabled does not change how often the timer fires.
        MAVCameraV2HeartBeatTimer.Interval = 700;
        MAVCameraV2HeartBeatTimer.Elapsed += MAVCameraV2HeartBeatTimerElapsed;
        MAVCameraV2HeartBeatTimer.Enabled = true;
        MAVCameraV2HeartBeatTimer.AutoReset = true;
        remoteIP = remote_ip;
        // Detection runs synchronously on the constructing thread, so construction waits for both
        // scripts. An exception thrown by InitCameras outside its Boson try block leaves the
        // constructor while the heartbeat timer is already running.
        InitCameras();
    }

    /// <summary>
    /// Runs both detection scripts, stores their trimmed output and creates at most one EO and one
    /// thermal camera object, pointing each at remoteIP and a port read from configuration. The
    /// port strings are parsed with Convert.ToInt32, so a non-numeric value throws FormatException;
    /// only the Boson branch catches it.
    /// </summary>
    private void InitCameras()
    {
        // Shared configuration singleton; the EO_PORT and THERMAL_PORT entries are read from it
        // below.
        var config = mavnetConfig.GetInstance().appConfig;
        // Trim strips surrounding whitespace such as a trailing newline, so the output can still
        // equal a case label below exactly.
        detectedEO = ShellHelper.Bash("/usr/local/echopilot/scripts/detect-eo.sh").Trim();
        detectedThermal = ShellHelper.Bash("/usr/local/echopilot/scripts/detect-thermal.sh").Trim();
        log.Info("Detected EO Camera: {0}", detectedEO);
        log.Info("Detected Thermal Camera: {0}", detectedThermal);


        // Matching is exact and case-sensitive; any other value leaves EOCamera null and is only
        // logged.
        switch (detectedEO)
        {
            case "imx477":
                log.Info("Found IMX477, Instantiating...");
                EOCamera = new IMX477();
                EOCamera?.ChangeEndpoint(remoteIP, Convert.ToInt32(config["EO_PORT"]));
                break;
            default:
                log.Info("No Camera found...");
                break;
        }

        // Both Boson variants share one class. The Boson is started before its endpoint is
        // changed, and both steps are wrapped so that a failure is only logged, leaving
        // ThermalCamera assigned even if Start threw. The EchoTherm branch changes the endpoint
        // without calling Start. Any other value leaves ThermalCamera null, since there is no
        // default branch.
        switch (detectedThermal)
        {
            case "boson640" or "boson320":
                log.Info("Found Boson, Instantiating...");
                ThermalCamera = new Boson();
                try
                {
                    ThermalCamera.Start();
                    ThermalCamera.ChangeEndpoint(remoteIP, Convert.ToInt32(config["THERMAL_PORT"]));
                }
                catch (Exception e)
                {
                    log.Error("Error starting Boson: " + e.Message);
                }

                break;
            case "echotherm320":
                log.Info("Found EchoTherm, Instantiating...");
                ThermalCamera = new EchoTherm();
                ThermalCamera?.ChangeEndpoint(remoteIP, Convert.ToInt32(config["THERMAL_PORT"]));

                break;
        }
    }

    /// <summary>
    /// Builds a HEARTBEAT with type CAMERA, autopilot INVALID and state UNINIT, which lets a ground
    /// station discover a camera component under the flight controller's system id. Each call
    /// builds a fresh message, so the callback keeps no state between ticks.
    /// </summary>
    private void MAVCameraV2HeartBeatTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        var config = mavnetConfig.GetInstance().appConfig;

        var msg = new MavnetCore.Mavlink.MavnetMessage();
        var msg_id = MavnetCore.Mavlink.MAVLink.MAVLINK_MSG_ID.HEARTBEAT;
        var mav_con = new MavnetCore.Mavlink.MAVLink.mavlink_heartbeat_t()
        {
            custom_mode = 0, type = MavnetCore.Mavlink.MAVLink.MAV_TYPE.CAMERA,
            autopilot = MavnetCore.Mavlink.MAVLink.MAV_AUTOPILOT.INVALID, base_mode = 0,
            system_status = MavnetCore.Mavlink.MAVLink.MAV_STATE.UNINIT, mavlink_version = 0
        };
        // A FMUSystemID outside the byte range makes this conversion throw inside the timer
        // callback on every tick, not at construction.
        var sysID = Convert.ToByte(FMUSystemID);
        // The component id is always the standard camera id, whichever cameras were detected, and
        // it matches the target_component filter in ProcessMavlink.
        var compID = Convert.ToByte(MavnetCore.Mavlink.MAVLink.MAV_COMPONENT.MAV_COMP_ID_CAMERA);
        var packet = msg.GenerateMAVLinkPacket(msg_id, mav_con, sysID, compID, -1, null);
        Program.sendUDPtoGCS(packet);
    }

    /// <summary>
    /// Dispatches by payload type through three independent checks: PARAM_EXT_SET,
    /// PARAM_EXT_REQUEST_READ and COMMAND_LONG. Each path first requires target_component to equal
    /// MAV_COMP_ID_CAMERA, so messages for other components are ignored without any reply. Payloads
    /// of any other type pass all three checks and do nothing.
    /// </summary>
    public void ProcessMavlink(MavnetCore.Mavlink.MavnetMessage msg)
    {
        if (msg.payload is MavnetCore.Mavlink.MAVLink.mavlink_param_ext_set_t)
        {
            var cmd = (MavnetCore.Mavlink.MAVLink.mavlink_param_ext_set_t)msg.payload;
            if (cmd.target_component == (byte)MavnetCore.Mavlink.MAVLink.MAV_COMPONENT.MAV_COMP_ID_CAMERA)
            {
                // param_id is compared by exact string equality against four names. The value
                // bytes are decoded only when param_type matches the type expected for that name;
                // otherwise the change is skipped.
                if (cmd.param_id == "CAM_IRMODE")
                {
                    if (cmd.param_type == MavnetCore.Mavlink.MAVLink.MAV_PARAM_EXT_TYPE.UINT32)
                    {
                        // BitConverter reads the first four bytes of param_value in the machine's
                        // byte order, so on a little-endian host the bytes 03 00 00 00 give
                        // palette 3. Fewer than four bytes would make the conversion throw.
                        var pallete = BitConverter.ToUInt32(cmd.param_value);
                        log.Info("got param change for IR Pallette: {0}", pallete);
                        ThermalCamera?.ChangeColorPalette(pallete);
                    }
                }
                else if (cmd.param_id == "CAM_SHUTTERMODE")
                {
                    if (cmd.param_type == MavnetCore.Mavlink.MAVLink.MAV_PARAM_EXT_TYPE.INT32)
                    {
                        // Decoded as signed because CAM_SHUTTERMODE is expected as INT32; the read
                        // path replies with the same INT32 type.
                        var shutterMode = BitConverter.ToInt32(cmd.param_value);
                        log.Info("got param change for IR Shutter: {0}", shutterMode);
                        ThermalCamera?.ChangeShutterMode(shutterMode);
                    }   
                }
                else if (cmd.param_id == "EO_BITRATE")
                {
                    // EO and IR bitrates use separate ids so that each camera is configured on its
                    // own. Both are decoded as UINT32, so on a little-endian host the bytes 00 08
                    // 00 00 give 2048.
                    if (cmd.param_type == MavnetCore.Mavlink.MAVLink.MAV_PARAM_EXT_TYPE.UINT32)
                    {
                        var bitrate = BitConverter.ToUInt32(cmd.param_value);
                        log.Info("got param change for EO Bitrate: {0}", bitrate);
                        EOCamera?.ChangeBitrate(bitrate);
                    }
                }
                else if (cmd.param_id == "IR_BITRATE")
                {
                    if (cmd.param_type == MavnetCore.Mavlink.MAVLink.MAV_PARAM_EXT_TYPE.UINT32)
                    {
                        var bitrate = BitConverter.ToUInt32(cmd.param_value);
                        log.Info("got param change for Thermal Bitrate: {0}", bitrate);
                        ThermalCamera?.ChangeBitrate(bitrate);
                    }
                }

                // Sent for every PARAM_EXT_SET addressed to the camera, including unknown ids or a
                // mismatched type, and always with ACCEPTED. It echoes the received id, value
                // bytes and type rather than reading the camera's state back.
                Program.sendParamExtAck(cmd.param_id, cmd.param_value, cmd.param_type, MavnetCore.Mavlink.MAVLink.PARAM_ACK.ACCEPTED, MavnetCore.Mavlink.MAVLink.MAV_COMPONENT.MAV_COMP_ID_CAMERA);
            }
        }

        // Replies with PARAM_EXT_VALUE only for the four known ids and only when the owning camera
        // exists; any other id, or a missing camera, gets no reply at all.
        if (msg.payload is MavnetCore.Mavlink.MAVLink.mavlink_param_ext_request_read_t)
        {
            var cmd = (MavnetCore.Mavlink.MAVLink.mavlink_param_ext_request_read_t)msg.payload;
            if (cmd.target_component == (byte)MavnetCore.Mavlink.MAVLink.MAV_COMPONENT.MAV_COMP_ID_CAMERA)
            {
                if (cmd.param_id == "CAM_SHUTTERMODE")
                {
                    if (ThermalCamera != null)
                    {
                        // The value comes from the camera object's currentShutterMode property,
                        // not from the last PARAM_EXT_SET, so the reply reflects the camera
                        // object's own state.
                        var val = BitConverter.GetBytes(ThermalCamera.currentShutterMode);

                        // param_id is padded with NUL characters to the 16-character field width,
                        // so CAM_SHUTTERMODE, which has 15 characters, gains one NUL. PadRight
                        // never shortens a longer id.
                        var id = cmd.param_id.PadRight(16, '\0');
                        Program.sendParamExtValue(id, val, MavnetCore.Mavlink.MAVLink.MAV_PARAM_EXT_TYPE.INT32,
                            MavnetCore.Mavlink.MAVLink.MAV_COMPONENT.MAV_COMP_ID_CAMERA);
                    }
                }
                else if (cmd.param_id == "CAM_IRMODE")
                {
                    if (ThermalCamera != null)
                    {
                        // Sent as UINT32, the same type the set path requires for CAM_IRMODE.
                        var val = BitConverter.GetBytes(ThermalCamera.currentPallete);

                        var id = cmd.param_id.PadRight(16, '\0');
                        Program.sendParamExtValue(id, val, MavnetCore.Mavlink.MAVLink.MAV_PARAM_EXT_TYPE.UINT32,
                            MavnetCore.Mavlink.MAVLink.MAV_COMPONENT.MAV_COMP_ID_CAMERA);
                    }
                }
                else if (cmd.param_id == "EO_BITRATE")
                {
                    if (EOCamera != null)
                    {
                        log.Info("Responding with EO_BITRATE of {0}", EOCamera.currentBitrate);
                        var val = BitConverter.GetBytes(EOCamera.currentBitrate);

                        var id = cmd.param_id.PadRight(16, '\0');
                        Program.sendParamExtValue(id, val, MavnetCore.Mavlink.MAVLink.MAV_PARAM_EXT_TYPE.UINT32,
                            MavnetCore.Mavlink.MAVLink.MAV_COMPONENT.MAV_COMP_ID_CAMERA);
                    }
                }
                else if (cmd.param_id == "IR_BITRATE")
                {
                    if (ThermalCamera != null)
                    {
                        var val = BitConverter.GetBytes(ThermalCamera.currentBitrate);

                        var id = cmd.param_id.PadRight(16, '\0');
                        Program.sendParamExtValue(id, val, MavnetCore.Mavlink.MAVLink.MAV_PARAM_EXT_TYPE.UINT32,
                            MavnetCore.Mavlink.MAVLink.MAV_COMPONENT.MAV_COMP_ID_CAMERA);
                    }
                }
            }
        }

        // COMMAND_LONG handling is a single else-if chain, so at most one branch runs. A
        // REQUEST_MESSAGE whose param1 names a message not listed below, and any command not
        // listed, receives no COMMAND_ACK.
        if (msg.payload is MavnetCore.Mavlink.MAVLink.mavlink_command_long_t)
        {
            var mavCmd = (MavnetCore.Mavlink.MAVLink.mavlink_command_long_t)msg.payload;

            if (mavCmd.target_component == (byte)MavnetCore.Mavlink.MAVLink.MAV_COMPONENT.MAV_COMP_ID_CAMERA)
            {
                // Every REQUEST_MESSAGE is logged with its requested message id before the chain,
                // even when no branch handles it.
                if (mavCmd.command == MavnetCore.Mavlink.MAVLink.MAV_CMD.REQUEST_MESSAGE)
                {
                    log.Info("Recevied Request Message: {0}", mavCmd.param1);
                }

                // param1 is a float, compared here against the message id cast to uint. In each
                // branch below the ACK is sent before the requested message.
                if ((mavCmd.command == MavnetCore.Mavlink.MAVLink.MAV_CMD.REQUEST_MESSAGE) && (mavCmd.param1 == (uint)MavnetCore.Mavlink.MAVLink.MAVLINK_MSG_ID.CAMERA_INFORMATION))
                {
                    // The ACK is sent before CAMERA_INFORMATION is built, so it still goes out if
                    // building the information fails and is caught there.
                    Program.sendCommandAck(MavnetCore.Mavlink.MAVLink.MAV_CMD.REQUEST_MESSAGE,
                        MavnetCore.Mavlink.MAVLink.MAV_RESULT.ACCEPTED,
                        MavnetCore.Mavlink.MAVLink.MAV_COMPONENT.MAV_COMP_ID_CAMERA);
                    // target_component already equals MAV_COMP_ID_CAMERA at this point, so it
                    // becomes the sender component of the reply.
                    sendCameraInfoMsg(mavCmd.target_component);
                }
                else if ((mavCmd.command == MavnetCore.Mavlink.MAVLink.MAV_CMD.REQUEST_MESSAGE) &&
                         (mavCmd.param1 == (uint)MavnetCore.Mavlink.MAVLink.MAVLINK_MSG_ID.VIDEO_STREAM_STATUS)) // stream status
                {
                    Program.sendCommandAck(MavnetCore.Mavlink.MAVLink.MAV_CMD.REQUEST_MESSAGE,
                        MavnetCore.Mavlink.MAVLink.MAV_RESULT.ACCEPTED,
                        MavnetCore.Mavlink.MAVLink.MAV_COMPONENT.MAV_COMP_ID_CAMERA);
                    // param2 selects the stream: 0 for both, 1 for EO, 2 for thermal. The float is
                    // cast to byte, and any other value makes sendStreamStatusMsg send nothing
                    // after the ACK.
                    sendStreamStatusMsg(mavCmd.target_component, (byte)mavCmd.param2);
                }
                else if (mavCmd.command == MavnetCore.Mavlink.MAVLink.MAV_CMD.REQUEST_CAMERA_INFORMATION)
                {
                    // Acknowledged as ACCEPTED, but no CAMERA_INFORMATION is sent on this path, so
                    // hasThermal is not updated by it.
                    log.Info("Got depracated request camera information command");
                    Program.sendCommandAck(MavnetCore.Mavlink.MAVLink.MAV_CMD.REQUEST_CAMERA_INFORMATION,
                        MavnetCore.Mavlink.MAVLink.MAV_RESULT.ACCEPTED,
                        MavnetCore.Mavlink.MAVLink.MAV_COMPONENT.MAV_COMP_ID_CAMERA);
                }
                else if (mavCmd.command == MavnetCore.Mavlink.MAVLink.MAV_CMD.REQUEST_CAMERA_CAPTURE_STATUS)
                {
                    Program.sendCommandAck(MavnetCore.Mavlink.MAVLink.MAV_CMD.REQUEST_CAMERA_CAPTURE_STATUS,
                        MavnetCore.Mavlink.MAVLink.MAV_RESULT.ACCEPTED,
                        MavnetCore.Mavlink.MAVLink.MAV_COMPONENT.MAV_COMP_ID_CAMERA);
                    sendCaptureStatus((byte)MavnetCore.Mavlink.MAVLink.MAV_COMPONENT.MAV_COMP_ID_CAMERA);
                }
                else if ((mavCmd.command == MavnetCore.Mavlink.MAVLink.MAV_CMD.REQUEST_MESSAGE) &&
                         (mavCmd.param1 == (uint)MavnetCore.Mavlink.MAVLink.MAVLINK_MSG_ID.CAMERA_SETTINGS)) // camera settings
                {
                    Program.sendCommandAck(MavnetCore.Mavlink.MAVLink.MAV_CMD.REQUEST_MESSAGE,
                        MavnetCore.Mavlink.MAVLink.MAV_RESULT.ACCEPTED,
                        MavnetCore.Mavlink.MAVLink.MAV_COMPONENT.MAV_COMP_ID_CAMERA);
                    // The ACK is sent even without an EO camera. The CAMERA_SETTINGS reply carries
                    // the EO camera's zoom and is skipped when there is none.
                    if (EOCamera != null)
                        sendCameraSettings((byte)MavnetCore.Mavlink.MAVLink.MAV_COMPONENT.MAV_COMP_ID_CAMERA, (float)EOCamera.currentZoom);
                }
                else if ((mavCmd.command == MavnetCore.Mavlink.MAVLink.MAV_CMD.REQUEST_MESSAGE) &&
                         (mavCmd.param1 == (uint)MavnetCore.Mavlink.MAVLink.MAVLINK_MSG_ID.STORAGE_INFORMATION)) // storage info
                {
                    Program.sendCommandAck(MavnetCore.Mavlink.MAVLink.MAV_CMD.REQUEST_MESSAGE,
                        MavnetCore.Mavlink.MAVLink.MAV_RESULT.ACCEPTED,
                        MavnetCore.Mavlink.MAVLink.MAV_COMPONENT.MAV_COMP_ID_CAMERA);
                    // For REQUEST_MESSAGE the storage id comes from param2, while the
                    // REQUEST_STORAGE_INFORMATION branch below takes it from param1.
                    sendStorageInfo((byte)MavnetCore.Mavlink.MAVLink.MAV_COMPONENT.MAV_COMP_ID_CAMERA, (byte)mavCmd.param2);
                }
                else if (mavCmd.command == MavnetCore.Mavlink.MAVLink.MAV_CMD.STORAGE_FORMAT)
                {
                    Program.sendCommandAck(MavnetCore.Mavlink.MAVLink.MAV_CMD.STORAGE_FORMAT,
                        MavnetCore.Mavlink.MAVLink.MAV_RESULT.ACCEPTED,
                        MavnetCore.Mavlink.MAVLink.MAV_COMPONENT.MAV_COMP_ID_CAMERA);
                }
                else if (mavCmd.command == MavnetCore.Mavlink.MAVLink.MAV_CMD.RESET_CAMERA_SETTINGS)
                {
                    Program.sendCommandAck(MavnetCore.Mavlink.MAVLink.MAV_CMD.RESET_CAMERA_SETTINGS,
                        MavnetCore.Mavlink.MAVLink.MAV_RESULT.ACCEPTED,
                        MavnetCore.Mavlink.MAVLink.MAV_COMPONENT.MAV_COMP_ID_CAMERA);
                    // Resetting settings here only sets the thermal palette to 0 when a thermal
                    // camera exists; the EO camera is not touched.
                    if (ThermalCamera != null)
                    {
                        ThermalCamera.ChangeColorPalette(0);
                    }
                }
                else if ((mavCmd.command == MavnetCore.Mavlink.MAVLink.MAV_CMD.REQUEST_MESSAGE) &&
                         (mavCmd.param1 == (uint)MavnetCore.Mavlink.MAVLink.MAVLINK_MSG_ID.CAMERA_CAPTURE_STATUS))
                {
                    Program.sendCommandAck(MavnetCore.Mavlink.MAVLink.MAV_CMD.REQUEST_MESSAGE,
                        MavnetCore.Mavlink.MAVLink.MAV_RESULT.ACCEPTED,
                        MavnetCore.Mavlink.MAVLink.MAV_COMPONENT.MAV_COMP_ID_CAMERA);
                    sendCaptureStatus((byte)MavnetCore.Mavlink.MAVLink.MAV_COMPONENT.MAV_COMP_ID_CAMERA);
                }
                else if ((mavCmd.command == MavnetCore.Mavlink.MAVLink.MAV_CMD.REQUEST_MESSAGE) &&
                         (mavCmd.param1 == (uint)MavnetCore.Mavlink.MAVLink.MAVLINK_MSG_ID.GIMBAL_MANAGER_INFORMATION))
                {
                    // Answered UNSUPPORTED, so no GIMBAL_MANAGER_INFORMATION message follows the
                    // ACK.
                    Program.sendCommandAck(MavnetCore.Mavlink.MAVLink.MAV_CMD.REQUEST_MESSAGE,
                        MavnetCore.Mavlink.MAVLink.MAV_RESULT.UNSUPPORTED,
                        MavnetCore.Mavlink.MAVLink.MAV_COMPONENT.MAV_COMP_ID_CAMERA);
                    // Gimbal manager info
                }
                else if ((mavCmd.command == MavnetCore.Mavlink.MAVLink.MAV_CMD.REQUEST_MESSAGE) &&
                         (mavCmd.param1 == (uint)MavnetCore.Mavlink.MAVLink.MAVLINK_MSG_ID.VIDEO_STREAM_INFORMATION))
                {
                    Program.sendCommandAck(MavnetCore.Mavlink.MAVLink.MAV_CMD.REQUEST_MESSAGE,
                        MavnetCore.Mavlink.MAVLink.MAV_RESULT.ACCEPTED,
                        MavnetCore.Mavlink.MAVLink.MAV_COMPONENT.MAV_COMP_ID_CAMERA);
                    log.Info("Commanded to send stream information for stream: " + mavCmd.param2.ToString());
                    // param2 selects streams as in VIDEO_STREAM_STATUS. Thermal information needs
                    // both hasThermal, which is set only after a CAMERA_INFORMATION request, and a
                    // ThermalCamera object. When it is sent, a stopped thermal camera is started
                    // so that the advertised stream exists. The EO camera is neither checked nor
                    // started on this path.
                    if (mavCmd.param2 == 0)
                    {
                        sendStreamEOInformation(mavCmd.target_component);
                        if (hasThermal)
                        {
                            if (ThermalCamera != null)
                            {
                                sendStreamThermalInformation(mavCmd.target_component);
                                if (!ThermalCamera.isrunning)
                                {
                                    log.Error("Thermal camera is not running, starting...");
                                    ThermalCamera.Start();
                                }
                            }
                        }
                    }
                    else if (mavCmd.param2 == 1)
                    {
                        sendStreamEOInformation(mavCmd.target_component);
                    }
                    else if (mavCmd.param2 == 2)
                    {
                        if (hasThermal)
                        {
                            if (ThermalCamera != null)
                            {
                                sendStreamThermalInformation(mavCmd.target_component);
                                if (!ThermalCamera.isrunning)
                                {
                                    ThermalCamera.Start();
                                }
                            }
                        }
                    }
                }
                else if (mavCmd.command == MavnetCore.Mavlink.MAVLink.MAV_CMD.REQUEST_VIDEO_STREAM_INFORMATION)
                {
                    Program.sendCommandAck(MavnetCore.Mavlink.MAVLink.MAV_CMD.REQUEST_VIDEO_STREAM_INFORMATION,
                        MavnetCore.Mavlink.MAVLink.MAV_RESULT.ACCEPTED,
                        MavnetCore.Mavlink.MAVLink.MAV_COMPONENT.MAV_COMP_ID_CAMERA);
                    // Unlike the REQUEST_MESSAGE path, this command also starts the EO camera,
                    // calling Start without first checking isrunning.
                    sendStreamEOInformation(mavCmd.target_component);
                    EOCamera?.Start();

                    if (hasThermal)
                    {
                        if (ThermalCamera != null)
                        {
                            sendStreamThermalInformation(mavCmd.target_component);
                            if (!ThermalCamera.isrunning)
                            {
                                ThermalCamera.Start();
                            }
                        }
                    }
                }
                else if (mavCmd.command == MavnetCore.Mavlink.MAVLink.MAV_CMD.VIDEO_START_STREAMING)
                {
                    Program.sendCommandAck(MavnetCore.Mavlink.MAVLink.MAV_CMD.VIDEO_START_STREAMING,
                        MavnetCore.Mavlink.MAVLink.MAV_RESULT.ACCEPTED,
                        MavnetCore.Mavlink.MAVLink.MAV_COMPONENT.MAV_COMP_ID_CAMERA);
                    log.Info("Commanded to START video stream " + mavCmd.param1.ToString());
                    // param1 is the stream id: 0 starts both cameras, 1 only EO, 2 only thermal,
                    // and other values do nothing after the ACK. The isrunning checks keep Start
                    // from being called on a camera that is already streaming. The thermal camera
                    // is started here whether or not hasThermal is set.
                    if (mavCmd.param1 == 0)
                    {
                        if (EOCamera != null)
                            if (!EOCamera.isrunning)
                                EOCamera.Start();

                        if (ThermalCamera != null)
                            if (!ThermalCamera.isrunning)
                                ThermalCamera.Start();
                    }
                    else if (mavCmd.param1 == 1)
                    {
                        if (EOCamera != null)
                            if (!EOCamera.isrunning)
                                EOCamera.Start();
                    }
                    else if (mavCmd.param1 == 2)
                    {
                        if (ThermalCamera != null)
                            if (!ThermalCamera.isrunning)
                                ThermalCamera.Start();
                    }
                }
                else if (mavCmd.command == MavnetCore.Mavlink.MAVLink.MAV_CMD.VIDEO_STOP_STREAMING)
                {
                    Program.sendCommandAck(MavnetCore.Mavlink.MAVLink.MAV_CMD.VIDEO_STOP_STREAMING,
                        MavnetCore.Mavlink.MAVLink.MAV_RESULT.ACCEPTED,
                        MavnetCore.Mavlink.MAVLink.MAV_COMPONENT.MAV_COMP_ID_CAMERA);
                    // Mirrors VIDEO_START_STREAMING: 0 stops both cameras, 1 EO, 2 thermal, and
                    // Stop is called only on a camera that reports isrunning.
                    if (mavCmd.param1 == 0)
                    {
                        if (EOCamera != null)
                            if (EOCamera.isrunning)
                                EOCamera.Stop();

                        if (ThermalCamera != null)
                            if (ThermalCamera.isrunning)
                                ThermalCamera.Stop();
                    }
                    else if (mavCmd.param1 == 1)
                    {
                        if (EOCamera != null)
                            if (EOCamera.isrunning)
                                EOCamera.Stop();
                    }
                    else if (mavCmd.param1 == 2)
                    {
                        if (ThermalCamera != null)
                            if (ThermalCamera.isrunning)
                                ThermalCamera.Stop();
                    }

                    log.Info("Commanded to STOP video stream " + mavCmd.param1.ToString());
                }
                else if (mavCmd.command == MavnetCore.Mavlink.MAVLink.MAV_CMD.SET_CAMERA_ZOOM)
                {
                    Program.sendCommandAck(MavnetCore.Mavlink.MAVLink.MAV_CMD.SET_CAMERA_ZOOM,
                        MavnetCore.Mavlink.MAVLink.MAV_RESULT.ACCEPTED,
                        MavnetCore.Mavlink.MAVLink.MAV_COMPONENT.MAV_COMP_ID_CAMERA);
                    // The ACK has already been sent, so a zoom command without an EO camera is
                    // acknowledged but does nothing, and the thermal zoom is skipped as well.
                    if (EOCamera != null)
                    {
                        log.Info("Commanded to Zoom type {0}, value {1}, camera id {2}", mavCmd.param1, mavCmd.param2,
                            mavCmd.param3);
                        try
                        {
                            // param2 is rounded to an int by Convert.ToInt32, which rounds halves
                            // to even, so 2.5 gives 2 and 3.5 gives 4. Both zoom calls run on pool
                            // tasks that are not awaited, so ProcessMavlink returns at once and
                            // the two cameras zoom concurrently. The try block covers only
                            // starting the tasks; an exception thrown inside a task stays on that
                            // Task and never reaches the catch below. CAMERA_SETTINGS reports
                            // currentZoom as read after the EO Zoom call returns.
                            Task.Run(() => { EOCamera?.Zoom(Convert.ToInt32(mavCmd.param2)); sendCameraSettings((byte)MavnetCore.Mavlink.MAVLink.MAV_COMPONENT.MAV_COMP_ID_CAMERA, (float)EOCamera.currentZoom); });
                            Task.Run(() => { ThermalCamera?.Zoom(Convert.ToInt32(mavCmd.param2)); });
                        }
                        catch (Exception e)
                        {
                            log.Error("Error: In zoom command processing: {0}", e.Message);
                        }
                    }
                }
                else if (mavCmd.command == MavnetCore.Mavlink.MAVLink.MAV_CMD.REQUEST_STORAGE_INFORMATION)
                {
                    Program.sendCommandAck(MavnetCore.Mavlink.MAVLink.MAV_CMD.REQUEST_STORAGE_INFORMATION,
                        MavnetCore.Mavlink.MAVLink.MAV_RESULT.ACCEPTED,
                        MavnetCore.Mavlink.MAVLink.MAV_COMPONENT.MAV_COMP_ID_CAMERA);
                    sendStorageInfo((byte)MavnetCore.Mavlink.MAVLink.MAV_COMPONENT.MAV_COMP_ID_CAMERA, (byte)mavCmd.param1);
                }
            }
        }
    }

    /// <summary>
    /// Builds CAMERA_INFORMATION describing a 1280x720 video camera with basic zoom, and points the
    /// ground station at a camera definition XML served on port 8080 of the first interface listed
    /// in TELEM_LOS. This is the only place hasThermal is set, from detectedThermal, so it must run
    /// before thermal stream information is offered.
    /// </summary>
    private void sendCameraInfoMsg(byte cameraNumber)
    {
        var config = mavnetConfig.GetInstance().appConfig;
        // TELEM_LOS may list several interfaces separated by commas, and only the first is used: a
        // value of "a,b" selects interface a.
        var mainExtIface = config["TELEM_LOS"].Split(",")[0];

        try
        {
            // A fixed resolution advertised for the component as a whole, whichever sensors were
            // detected.
            UInt16 res_h = 1280;
            UInt16 res_v = 720;

            byte[] modelName = { };

            string cameraDefinitionUri = "";
            // Null when the interface is missing, down or has no IPv4 address.
            string definitionHost = GetIPAddressByInterface(mainExtIface);

            switch (detectedThermal.ToUpper())
            {
                case "BOSON640" or "BOSON320":
                    hasThermal = true;
                    modelName = Encoding.ASCII.GetBytes("FermionBoson");
                    cameraDefinitionUri = "http://" + definitionHost +
                                          ":8080/camera_fermion_boson.xml";
                    break;
                case "ECHOTHERM320":
                    hasThermal = true;
                    modelName = Encoding.ASCII.GetBytes("FermionEchoTherm");
                    cameraDefinitionUri = "http://" + definitionHost +
                                          ":8080/camera_fermion_echotherm.xml";
                    break;
                default:
                    hasThermal = false;
                    modelName = Encoding.ASCII.GetBytes("Fermion");
                    cameraDefinitionUri = "http://" + definitionHost +
                                          ":8080/camera_fermion_no_thermal.xml";
                    break;
            }
            // With a null host, the concatenation above yields a URI with an empty host part, so
            // the URI is replaced below.
            if (definitionHost == null)
            {
                cameraDefinitionUri = ""; // no address to serve the definition file from: basic camera functions only
            }

            // Logs the final URI, which is empty when no host address was found.
            log.Info("Using camera definition file hosted at {0}", cameraDefinitionUri);
            var msg = new MavnetCore.Mavlink.MavnetMessage();
            // time_boot_ms is the number of milliseconds since this process started, so 90 seconds
            // of uptime gives 90000. Convert.ToUInt32 rounds the double and throws
            // OverflowException beyond UInt32.MaxValue, about 49.7 days, which the catch below
            // logs. Sensor sizes are sent as NaN.
            var packet = msg.GenerateMAVLinkPacket(MavnetCore.Mavlink.MAVLink.MAVLINK_MSG_ID.CAMERA_INFORMATION,
                new MavnetCore.Mavlink.MAVLink.mavlink_camera_information_t()
                {
                    time_boot_ms =
                        Convert.ToUInt32((DateTime.UtcNow - System.Diagnostics.Process.GetCurrentProcess().StartTime.ToUniversalTime())
                            .TotalMilliseconds),
                    vendor_name = Encoding.ASCII.GetBytes("TalbeVel"),
                    model_name = modelName,
                    firmware_version = 0,
                    focal_length = 4.0f,
                    sensor_size_h = float.NaN,
                    sensor_size_v = float.NaN,
                    resolution_h = res_h,
                    resolution_v = res_v,
                    lens_id = 0,
                    flags = MavnetCore.Mavlink.MAVLink.CAMERA_CAP_FLAGS.HAS_BASIC_ZOOM |
                            MavnetCore.Mavlink.MAVLink.CAMERA_CAP_FLAGS.HAS_VIDEO_STREAM,
                    cam_definition_version = 12,
                    cam_definition_uri = Encoding.ASCII.GetBytes(cameraDefinitionUri)
                },
                Convert.ToByte(FMUSystemID), cameraNumber, -1, null);
            log.Info("Responding to CAMERA_INFORMATION request message");
            Program.sendUDPtoGCS(packet);
        }
        catch (Exception e)
        {
            // Failures are logged through Utils rather than the class logger, and no packet is
            // sent; the ACK has already gone out from ProcessMavlink.
            Utils.WriteLog("Error generating sendCameraInfoMsg response " + e.Message, true);
        }
    }

    /// <summary>
    /// Reports a single microSD storage with status NOT_SUPPORTED and zero capacities, echoing the
    /// requested storage id. A failure while building or sending is logged, and nothing is sent.
    /// </summary>
    private void sendStorageInfo(byte cameraNumber, byte storageid)
    {
        try
        {
            var msg = new MavnetCore.Mavlink.MavnetMessage();
            // Uses the same uptime-based time_boot_ms as sendCameraInfoMsg; an overflow there is
            // caught and logged below.
            var packet = msg.GenerateMAVLinkPacket(MavnetCore.Mavlink.MAVLink.MAVLINK_MSG_ID.STORAGE_INFORMATION,
                new MavnetCore.Mavlink.MAVLink.mavlink_storage_information_t()
                {
                    time_boot_ms =
                        Convert.ToUInt32((DateTime.UtcNow - System.Diagnostics.Process.GetCurrentProcess().StartTime.ToUniversalTime())
                            .TotalMilliseconds),
                    type = MavnetCore.Mavlink.MAVLink.STORAGE_TYPE.MICROSD,
                    name = Encoding.ASCII.GetBytes("microSD1"),
                    storage_id = storageid,
                    storage_count = 1,
                    status = MavnetCore.Mavlink.MAVLink.STORAGE_STATUS.NOT_SUPPORTED,
                    total_capacity = 0.0f,
                    used_capacity = 0.0f,
                    available_capacity = 0.0f,
                    read_speed = 500,
                    write_speed = 500
                },
                Convert.ToByte(FMUSystemID), cameraNumber, -1, null);
            log.Info("Responding with STORAGE_INFORMATION message");
            Program.sendUDPtoGCS(packet);
        }
        catch (Exception e)
        {
            log.Error("Error: in sendStorageInfo: {0}", e.Message);
        }
    }

    /// <summary>
    /// Reports an idle camera: no image or video capture, and zero interval, recording time and
    /// capacity. It has no try block, so a failure while building the packet propagates into
    /// ProcessMavlink.
    /// </summary>
    private void sendCaptureStatus(byte cameraNumber)
    {
        var msg = new MavnetCore.Mavlink.MavnetMessage();
        var packet = msg.GenerateMAVLinkPacket(MavnetCore.Mavlink.MAVLink.MAVLINK_MSG_ID.CAMERA_CAPTURE_STATUS,
            new MavnetCore.Mavlink.MAVLink.mavlink_camera_capture_status_t()
            {
                time_boot_ms =
                    Convert.ToUInt32((DateTime.UtcNow - System.Diagnostics.Process.GetCurrentProcess().StartTime.ToUniversalTime())
                        .TotalMilliseconds),
                image_status = 0,
                video_status = 0,
                image_interval = 0.0f,
                recording_time_ms = 0,
                available_capacity = 0.0f,
            },
            Convert.ToByte(FMUSystemID), cameraNumber, -1, null);
        log.Info("Responding with CAPTURE_STATUS message");
        Program.sendUDPtoGCS(packet);
    }

    /// <summary>
    /// Describes a gimbal manager with no capabilities: zero flags, device id 0 and all angle
    /// limits set to 0.
    /// </summary>
    private void sendGimbalInformaiton(byte cameraNumber)
    {
        // no gimbal present, report no capabilities
        var msg = new MavnetCore.Mavlink.MavnetMessage();
        var packet = msg.GenerateMAVLinkPacket(MavnetCore.Mavlink.MAVLink.MAVLINK_MSG_ID.GIMBAL_MANAGER_INFORMATION,
            new MavnetCore.Mavlink.MAVLink.mavlink_gimbal_manager_information_t()
            {
                time_boot_ms =
                    Convert.ToUInt32((DateTime.UtcNow - System.Diagnostics.Process.GetCurrentProcess().StartTime.ToUniversalTime())
                        .TotalMilliseconds),
                cap_flags = 0,
                gimbal_device_id = 0,
                roll_min = 0.0f,
                roll_max = 0.0f,
                pitch_max = 0.0f,
                pitch_min = 0.0f,
                yaw_max = 0.0f,
                yaw_min = 0.0f,
            },
            Convert.ToByte(FMUSystemID), cameraNumber, -1, null);
        log.Info("Responding with GIMBAL_MANAGER_INFORMATION message");
        Program.sendUDPtoGCS(packet);
    }

    /// <summary>
    /// Reports video mode and the given zoom level, with focus sent as NaN. It is called after a
    /// CAMERA_SETTINGS request and after each EO zoom, where it runs on a pool task. It has no try
    /// block, so exceptions go to the caller or task.
    /// </summary>
    private void sendCameraSettings(byte cameraNumber, float zoomLevel)
    {
        var msg = new MavnetCore.Mavlink.MavnetMessage();
        var packet = msg.GenerateMAVLinkPacket(MavnetCore.Mavlink.MAVLink.MAVLINK_MSG_ID.CAMERA_SETTINGS,
            new MavnetCore.Mavlink.MAVLink.mavlink_camera_settings_t()
            {
                time_boot_ms =
                    Convert.ToUInt32((DateTime.UtcNow - System.Diagnostics.Process.GetCurrentProcess().StartTime.ToUniversalTime())
                        .TotalMilliseconds),
                mode_id = MavnetCore.Mavlink.MAVLink.CAMERA_MODE.VIDEO,
                zoomLevel = zoomLevel,
                focusLevel = float.NaN
            },
            Convert.ToByte(FMUSystemID), cameraNumber, -1, null);
        log.Info("Responding with CAMERA_SETTINGS message indicating zoom {0}", zoomLevel.ToString());
        Program.sendUDPtoGCS(packet);
    }

    /// <summary>
    /// Advertises the EO stream as stream 1, H.264 over RTP/UDP at 1280x720, 30 fps, bitrate 2000
    /// and hfov 56. All of these are fixed values, not read from the camera.
    /// </summary>
    private void sendStreamEOInformation(byte cameraNumber)
    {
        var config = mavnetConfig.GetInstance().appConfig;
        try
        {
            Double frameRate = 30;
            var resH = (UInt16) 1280;
            var resV = (UInt16) 720;
            UInt32 bitRate = 2000;

            // The count reported to the ground station becomes 2 only once sendCameraInfoMsg has
            // set hasThermal.
            byte numStreams = 1; // just EO, will change this to 2 with thermal
            if (hasThermal)
            {
                numStreams = 2;
            }

            var msg = new MavnetCore.Mavlink.MavnetMessage();
            // The uri field carries the EO_PORT configuration value padded with NULs to 128
            // characters, and name is padded to 32; PadRight does not shorten a longer string.
            var packet = msg.GenerateMAVLinkPacket(MavnetCore.Mavlink.MAVLink.MAVLINK_MSG_ID.VIDEO_STREAM_INFORMATION,
                new MavnetCore.Mavlink.MAVLink.mavlink_video_stream_information_t()
                {
                    framerate = (float) frameRate,
                    bitrate = bitRate,
                    flags = MavnetCore.Mavlink.MAVLink.VIDEO_STREAM_STATUS_FLAGS.RUNNING,
                    resolution_h = resH,
                    resolution_v = resV,
                    rotation = 0,
                    hfov = 56,
                    stream_id = 1,
                    count = numStreams,
                    type = MavnetCore.Mavlink.MAVLink.VIDEO_STREAM_TYPE.RTPUDP,
                    name = Encoding.ASCII.GetBytes("EO".PadRight(32, '\0')),
                    uri = Encoding.ASCII.GetBytes(config["EO_PORT"].PadRight(128, '\0')),
                    encoding = MavnetCore.Mavlink.MAVLink.VIDEO_STREAM_ENCODING.H264
                },
                Convert.ToByte(FMUSystemID), cameraNumber, -1, null);
            log.Info("Sending out video URI for EO");
            Program.sendUDPtoGCS(packet);
        }
        catch (Exception e)
        {
            Utils.WriteLog("Error generating sendStreamInformation response " + e.Message, true);
        }
    }

    /// <summary>
    /// Sends VIDEO_STREAM_STATUS for stream 0 (both), 1 (EO) or 2 (thermal); any other value sends
    /// nothing. Thermal resolution comes from detectedThermal: BOSON640 gives 640x512, and every
    /// other value, including BOSON320 and no thermal camera, gives 320x256. All thermal cases use
    /// hfov 56.
    /// </summary>
    private void sendStreamStatusMsg(byte cameraNumber, byte stream)
    {
        UInt16 tResH, tResV;
        UInt16 thermalHFOV;

        if (detectedThermal.ToUpper() == "BOSON640")
        {
            tResH = 640;
            tResV = 512;
            thermalHFOV = 56;
        }
        else if (detectedThermal.ToUpper() == "ECHOTHERM320")
        {
            tResH = 320;
            tResV = 256;
            thermalHFOV = 56;
        }
        else
        {
            tResH = 320;
            tResV = 256;
            thermalHFOV = 56;
        }

        // Stream 0 sends two packets, EO as id 1 and then thermal as id 2. The thermal packet is
        // sent without checking hasThermal or ThermalCamera.
        if (stream == 0)
        {
            log.Info("Requested stream status for all streams");
            var msg = new MavnetCore.Mavlink.MavnetMessage();
            var packet = msg.GenerateMAVLinkPacket(MavnetCore.Mavlink.MAVLink.MAVLINK_MSG_ID.VIDEO_STREAM_STATUS,
                new MavnetCore.Mavlink.MAVLink.mavlink_video_stream_status_t()
                {
                    stream_id = 1,
                    flags = MavnetCore.Mavlink.MAVLink.VIDEO_STREAM_STATUS_FLAGS.RUNNING,
                    framerate = 30,
                    resolution_h = 1280,
                    resolution_v = 720,
                    bitrate = 2000000,
                    rotation = 0,
                    hfov = 56
                },
                Convert.ToByte(FMUSystemID), cameraNumber, -1, null);
            log.Info("Sending out stream status for EO");
            Program.sendUDPtoGCS(packet);


            var msg2 = new MavnetCore.Mavlink.MavnetMessage();
            var packet2 = msg2.GenerateMAVLinkPacket(MavnetCore.Mavlink.MAVLink.MAVLINK_MSG_ID.VIDEO_STREAM_STATUS,
                new MavnetCore.Mavlink.MAVLink.mavlink_video_stream_status_t()
                {
                    stream_id = 2,
                    flags = MavnetCore.Mavlink.MAVLink.VIDEO_STREAM_STATUS_FLAGS.RUNNING |
                            MavnetCore.Mavlink.MAVLink.VIDEO_STREAM_STATUS_FLAGS.THERMAL,
                    framerate = 30,
                    resolution_h = tResH,
                    resolution_v = tResV,
                    bitrate = 1000000,
                    rotation = 0,
                    hfov = thermalHFOV
                },
                Convert.ToByte(FMUSystemID), cameraNumber, -1, null);
            log.Info("Sending out stream status for Thermal");
            Program.sendUDPtoGCS(packet2);
        }
        else if (stream == 1)
        {
            log.Info("Requested stream status for EO stream");
            var msg = new MavnetCore.Mavlink.MavnetMessage();
            var packet = msg.GenerateMAVLinkPacket(MavnetCore.Mavlink.MAVLink.MAVLINK_MSG_ID.VIDEO_STREAM_STATUS,
                new MavnetCore.Mavlink.MAVLink.mavlink_video_stream_status_t()
                {
                    stream_id = stream,
                    flags = MavnetCore.Mavlink.MAVLink.VIDEO_STREAM_STATUS_FLAGS.RUNNING,
                    framerate = 30,
                    resolution_h = 1280,
                    resolution_v = 720,
                    bitrate = 2000000,
                    rotation = 0,
                    hfov = 56
                },
                Convert.ToByte(FMUSystemID), cameraNumber, -1, null);
            log.Info("Sending out stream status for EO");
            Program.sendUDPtoGCS(packet);
        }
        else if (stream == 2)
        {
            // The thermal values tResH, tResV and thermalHFOV chosen above are used only for
            // stream 0 and stream 2.
            log.Info("Requested stream status for thermal stream");
            var msg = new MavnetCore.Mavlink.MavnetMessage();
            var packet = msg.GenerateMAVLinkPacket(MavnetCore.Mavlink.MAVLink.MAVLINK_MSG_ID.VIDEO_STREAM_STATUS,
                new MavnetCore.Mavlink.MAVLink.mavlink_video_stream_status_t()
                {
                    stream_id = stream,
                    flags = MavnetCore.Mavlink.MAVLink.VIDEO_STREAM_STATUS_FLAGS.RUNNING |
                            MavnetCore.Mavlink.MAVLink.VIDEO_STREAM_STATUS_FLAGS.THERMAL,
                    framerate = 30,
                    resolution_h = tResH,
                    resolution_v = tResV,
                    bitrate = 1000000,
                    rotation = 0,
                    hfov = thermalHFOV
                },
                Convert.ToByte(FMUSystemID), cameraNumber, -1, null);
            log.Info("Sending out stream status for Thermal");
            Program.sendUDPtoGCS(packet);
        }
    }

    /// <summary>
    /// Advertises the thermal stream as stream 2 of 2 with the RUNNING and THERMAL flags, using
    /// THERMAL_PORT padded to 128 characters as its uri. Nothing is sent while hasThermal is false.
    /// </summary>
    private void sendStreamThermalInformation(byte cameraNumber)
    {
        var config = mavnetConfig.GetInstance().appConfig;
        // Frame rate and bitrate are fixed; only resolution and hfov vary with the detected model.
        Double frameRate = 30;
        UInt32 bitRate = 1000;

        if (hasThermal)
        {
            try
            {
                var msg = new MavnetCore.Mavlink.MavnetMessage();

                UInt16 resH, resV, hfov;

                // BOSON640 gives 640x512 at hfov 56, ECHOTHERM320 gives 320x256 at 35, and any
                // other value, such as BOSON320, gives 320x256 at 56.
                if (detectedThermal.ToUpper() == "BOSON640")
                {
                    resH = 640;
                    resV = 512;
                    hfov = 56;
                }
                else if (detectedThermal.ToUpper() == "ECHOTHERM320")
                {
                    resH = 320;
                    resV = 256;
                    hfov = 35;
                }
                else
                {
                    resH = 320;
                    resV = 256;
                    hfov = 56;
                }

                var packet = msg.GenerateMAVLinkPacket(MavnetCore.Mavlink.MAVLink.MAVLINK_MSG_ID.VIDEO_STREAM_INFORMATION,
                    new MavnetCore.Mavlink.MAVLink.mavlink_video_stream_information_t()
                    {
                        framerate = (float) frameRate,
                        bitrate = bitRate,
                        flags = MavnetCore.Mavlink.MAVLink.VIDEO_STREAM_STATUS_FLAGS.RUNNING |
                                MavnetCore.Mavlink.MAVLink.VIDEO_STREAM_STATUS_FLAGS.THERMAL,
                        resolution_h = resH,
                        resolution_v = resV,
                        rotation = 0,
                        hfov = hfov,
                        stream_id = 2,
                        count = 2,
                        type = MavnetCore.Mavlink.MAVLink.VIDEO_STREAM_TYPE.RTPUDP,
                        name = Encoding.ASCII.GetBytes("Thermal".PadRight(32, '\0')),
                        uri = Encoding.ASCII.GetBytes(config["THERMAL_PORT"].PadRight(128, '\0')),
                        encoding = MavnetCore.Mavlink.MAVLink.VIDEO_STREAM_ENCODING.H264
                    },
                    Convert.ToByte(FMUSystemID), cameraNumber, -1, null);
                log.Info("Sending out video URI for Thermal");
                Program.sendUDPtoGCS(packet);
            }
            catch (Exception e)
            {
                Utils.WriteLog("Error generating sendStreamInformation response " + e.Message, true);
            }
        }
    }


    /// <summary>
    /// Returns, as a string, the first IPv4 address of the interface whose name matches exactly and
    /// whose status is Up. It logs a warning and returns null when no such interface exists or the
    /// interface has no IPv4 address. IPv6 addresses are skipped by the InterNetwork filter.
    /// </summary>
    public static string GetIPAddressByInterface(string interfaceName)
    {
        // Get the network interface by name
        var networkInterface = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(nic =>
            nic.Name == interfaceName && nic.OperationalStatus == OperationalStatus.Up);

        if (networkInterface == null)
        {
            LogManager.GetCurrentClassLogger().Warn("Interface '" + interfaceName + "' not found or is down.");
            return null;
        }

        // Get the first IPv4 address of the interface
        var ipAddress = networkInterface.GetIPProperties().UnicastAddresses
            .Where(address => address.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            .Select(address => address.Address)
            .FirstOrDefault();

        if (ipAddress == null)
        {
            LogManager.GetCurrentClassLogger().Warn("No IPv4 address found on interface '" + interfaceName + "'.");
            return null;
        }

        // ToString gives the dotted-decimal form, which sendCameraInfoMsg puts directly into the
        // host part of the definition URI.
        return ipAddress.ToString();
    }
}
