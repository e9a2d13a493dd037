/*
 * Drives a MAVLink camera gimbal over UDP as one sensor: framework commands become COMMAND_LONG
 * messages (DO_DIGICAM_CONTROL, or ROI set and clear), which nearly every send path writes to both
 * a listener socket and an outgoing connection. A one-shot 100 ms timer keeps pushing heartbeat,
 * system time and the vehicle's latest GPS, position, status, attitude and HUD messages to the
 * gimbal. Bytes arriving on either socket, or through the serial handler, pass through one MAVLink
 * parser; its packets update the mount mode and orientation and keep the newest of each report in
 * a buffer that state reporting only logs. Live video is started and stopped through an external
 * pipeline client on Linux, gated by the streaming request, connectivity and a temperature flag.
 * Initialize must run before StartSensor, which enables the timer, and Shutdown stows the gimbal,
 * stops the timer and closes the sockets; packed structs and a marshalling helper decode the
 * gimbal's extension reports from raw packet bytes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.IO.Ports;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using GeoCoordinatePortable;

using static MavnetCore.Mavlink.MAVLink;
using MavnetCore.Mavlink;
using MavnetCore;

using NLog;
using System.Timers;

namespace melneMex
{
    /// <summary>
    /// Holds one gimbal's sockets, parser, timer and the last commanded and reported state. Public
    /// methods are called from command handling while the timer and socket callbacks run on other
    /// threads, and only Initialize and the heartbeat take _padlock.
    /// </summary>
    public class GimbalSensor : ISensor
    {
        private Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Runs as a one-shot: Initialize sets AutoReset false and send_gimbal_heartbeat re-enables
        /// it in its finally block, so a slow tick delays the next one instead of overlapping it.
        /// </summary>
        private System.Timers.Timer MavlinkHeartbeatTimer = new System.Timers.Timer();

        public Dictionary<string, ParamValues> ArduParams = new Dictionary<string, ParamValues>();

        /// <summary>
        /// When its DataReceived handler fires, it feeds the same MAVLink parser as the UDP
        /// sockets.
        /// </summary>
        private SerialPort mySerialPort = null;
        /// <summary>
        /// Bound to the gimbal port. It receives datagrams and also sends, alongside
        /// gimbal_out_udp, every packet the command, heartbeat and forwarding paths produce.
        /// </summary>
        private UDPListener gimbal_in_udp = null;
        /// <summary>
        /// Connected to the configured gimbal address and port on the configured network interface.
        /// sendUDP is the one path that uses only this connection.
        /// </summary>
        private UDP_Connection gimbal_out_udp = null;

        /// <summary>
        /// Written into target_system of each COMMAND_LONG sent to the gimbal.
        /// </summary>
        private int gimbal_component_id = 1;  // 0 is undefined, so use 1

        /// <summary>
        /// One parser is shared by both sockets and the serial handler, and its PacketReceived
        /// event drives gimbal_MavlinkPacketReceived.
        /// </summary>
        MavnetParser GimbalMavlink;

        /// <summary>
        /// Written only from received packets in gimbal_MavlinkPacketReceived, never by commands;
        /// the same holds for orientation.
        /// </summary>
        public MAV_MOUNT_MODE mode { get; private set; }
        public mavlink_mount_orientation_t orientation { get; private set; }

        /// <summary>
        /// Last mode requested through set_gimbal_mode or implied by set_ROI (PTC with a target,
        /// MANUAL when cleared). It reads STOWED before any command is sent.
        /// </summary>
        public SENSOR_CAMERAGIMBAL_MODE_FLAG CurrentMode { get; private set; } = SENSOR_CAMERAGIMBAL_MODE_FLAG.SENSOR_CAMERAGIMBAL_MODE_STOWED;
           public SENSOR_CAMERAGIMBAL_VIDEO_FLAG CurrentVideoMode { get; private set; } = SENSOR_CAMERAGIMBAL_VIDEO_FLAG.SENSOR_CAMERAGIMBAL_VIDEO_EO;
           /// <summary>
           /// Set by set_gimbal_mode for every handled mode except MANUAL, which leaves it as it
           /// was.
           /// </summary>
           public NvSystemModes CurrentCameraMode { get; private set; }
        /// <summary>
        /// Last ROI target, from TrackROI or from the home position in PTC mode. It is null when
        /// the TrackROI data was not a mavnetPosition.
        /// </summary>
        private mavnetPosition lastTargetPosition;
        /// <summary>
        /// Accumulates pan, pitch and zoom steps from manual commands. Every pointing call sends
        /// its full pitch, pan and FOV, so this is what the gimbal is re-aimed to, not a delta.
        /// </summary>
        private CameraGimbalSensor_Position lastManualPosition = new CameraGimbalSensor_Position();

        /// <summary>
        /// Whether the video pipeline was last started (true) or stopped. isStreamingVideo is only
        /// the request, and SetVideoStreamState reconciles the two.
        /// </summary>
        private bool _streamingState = false;
        private bool _recordingState = false;

        /// <summary>
        /// Both gates start true; the pipeline runs only while both hold and streaming is
        /// requested.
        /// </summary>
        private bool _internetConnected = true;
        private bool _cellTempOk = true;

        public bool isStreamingVideo { get; private set; } = false;
        /// <summary>
        /// Changed only by set_gimbal_record, so a repeated start or stop request sends nothing.
        /// </summary>
        public bool isRecording { get; private set; } = false;

        /// <summary>
        /// Keyed by message name, or by the extension report type number as text, and holds only
        /// the newest message per key. The parser callback writes it while get_sensor_message
        /// enumerates it, hence the concurrent dictionary.
        /// </summary>
        public ConcurrentDictionary<string, MavnetMessage> report_buffer = new ConcurrentDictionary<string, MavnetMessage>();
        /// <summary>
        /// Counts timer ticks so heartbeat and system time go out on every fifth one.
        /// </summary>
        uint heartbeat_index = 0;

        /// <summary>
        /// Static, so one lock is shared by all GimbalSensor instances: Initialize and the
        /// heartbeat of every instance serialize on it.
        /// </summary>
        private static readonly object _padlock = new object();

        /// <summary>
        /// Fails fast when the serial number config entry is absent, before any parameter is
        /// registered. A configured value that is literally EMPTY is rejected the same way.
        /// </summary>
        public GimbalSensor(int componentId)
            : base(componentId, SensorType.CameraGimbal)
        {
            ParamPacketType = "MAVNET_PARAM_SENSOR_CAMERAGIMBAL";
            StatusPacketType = "MAVNET_SENSOR_CAMERAGIMBAL";

            StateMsgType = commMsgTypes.sensorCameraGimbal_State;
            UpdateParamMsgType = commMsgTypes.sensorCameraGimbal_ParamUpdate;

            // set sensor serial number
            //
            SerialNumber = mavnetConfig.GetInstance().GetConfigString("Sensor_Serial_Number_CameraGimbal", "EMPTY");
            if (SerialNumber.Equals("EMPTY"))
            {
                log.Error("CameraGimbalSensor missing serial number!");
                throw new Exception("CameraGimbalSensor missing serial number!");
            }

            // add the neutron parameters
            //
            ParamDictionary.Add("AUTO_ACQUIRE", new ParamValues("AUTO_ACQUIRE", 0, default(MAV_PARAM_TYPE)));
            // Like AUTO_ACQUIRE, these parameters are registered with value 0. get_sensor_param
            // and process_param_message in this class neither read nor change them.
            ParamDictionary.Add("AUTO_UPLOAD", new ParamValues("AUTO_UPLOAD", 0, default(MAV_PARAM_TYPE)));
            ParamDictionary.Add("IMAGE_DIST", new ParamValues("IMAGE_DIST", 0, default(MAV_PARAM_TYPE)));
        }

        /// <summary>
        /// Builds the parser, both UDP endpoints and the heartbeat timer under _padlock, leaving
        /// the timer disabled so nothing reaches the gimbal until StartSensor. It returns false
        /// without building anything when the base refuses, and returns false after logging if any
        /// step throws; Initialized is set here only after every step has succeeded.
        /// </summary>
        public override bool Initialize()
        {

            lock (_padlock)
            {
                if (!base.Initialize())
                {

                    log.Warn("Initialize called twice!");
                    return false;
                }

                try
                {
                    var cfg = mavnetConfig.GetInstance();

                    string address = cfg.GetConfigString("CameraGimbal_Address", "172.20.157.68");
                    // IPEndPoint.Parse accepts a bare address or address:port. Only the address is
                    // kept, and the port always comes from GimbalPort.
                    IPAddress ip = IPEndPoint.Parse(address).Address;

                    GimbalMavlink = new MavnetParser();
                    // Subscribed before the sockets exist, so the first datagram already has a
                    // handler waiting.
                    GimbalMavlink.PacketReceived += gimbal_MavlinkPacketReceived;

                    var gimbal_port = (int)mavnetConfig.GetInstance().GetConfigInteger("GimbalPort", 10024);
                    log.Debug("Opening port for GIMBAL data at {0}:{1}", address, gimbal_port);

                    var gimbal_interface = mavnetConfig.GetInstance().GetConfigString("CameraGimbal_Interface", "eth0");

                    // The outgoing connection and the listener use the same port number, and each
                    // forwards received bytes to the same parser.
                    gimbal_out_udp = new UDP_Connection(ip , gimbal_port, gimbal_interface);
                    gimbal_out_udp.PacketReceived += gimbal_UDPMavlinkPacketReceived;

                    gimbal_in_udp = new UDPListener(gimbal_port);
                    gimbal_in_udp.PacketReceived += gimbal_UDPMavlinkPacketReceived;

                    // At 100 ms per tick, vehicle state goes out ten times a second, and heartbeat
                    // plus time every 500 ms.
                    MavlinkHeartbeatTimer.Interval = 100; // ms
                    MavlinkHeartbeatTimer.Elapsed += send_gimbal_heartbeat;      //event handler
                    MavlinkHeartbeatTimer.Enabled = false;   // disable until we connect to the gimbal
                    MavlinkHeartbeatTimer.AutoReset = false;

                    Initialized = true;
                    return Initialized;
                }
                catch (Exception ex)
                {
                    log.Error("Ignoring Unhandled {0} in Initialize. {1}", ex.GetType(), ex.Message);
                    return false;
                }

            }  // lock
        }

        /// <summary>
        /// Lists exactly the twelve commands ProcessCommand acts on. Every other enum value falls
        /// through to its default branch.
        /// </summary>
        public override List<SensorCommands> SupportedCommands()
        {
            return new List<SensorCommands>()
            {
                    SensorCommands.TrackROI,
                    SensorCommands.TakePicture,
                    SensorCommands.PanLeft,
                    SensorCommands.PanRight,
                    SensorCommands.PitchUp,
                    SensorCommands.PitchDown,
                    SensorCommands.ZoomIn,
                    SensorCommands.ZoomOut,
                    SensorCommands.InternetCommOff,
                    SensorCommands.InternetCommOn,
                    SensorCommands.StartLiveVideo,
                    SensorCommands.StopLiveVideo
            };

        }


        /// <summary>
        /// Each branch first updates stored state (manual position, ROI target, streaming flags)
        /// and then sends messages. Send failures are only logged inside the helpers, so the stored
        /// state can move ahead of what the gimbal received.
        /// </summary>
        public override void ProcessCommand(SensorCommands cmd, object data = null)
        {
            if (!Initialized) 
            {
                log.Warn("{0} ignored, payload not initialized.", cmd.ToString());
                return;
            }

            switch (cmd)
            {
                case SensorCommands.TrackROI:
                    // as returns null for any other type, which makes set_ROI clear the ROI
                    // instead of setting one.
                    lastTargetPosition = data as mavnetPosition;
                    set_ROI(data as mavnetPosition);
                    break;
                case SensorCommands.TakePicture:
                    // data is the image position (mavnetImagePosition); the snapshot needs none of it
                    DoCameraCmd(NvCommands.Take_Snapshot);
                    break;
                case SensorCommands.PanLeft:
                    // Each step moves the stored manual position by one unit on one axis.
                    // Switching to MANUAL then sends the whole stored pitch, pan and FOV.
                    lastManualPosition.adjust_gimbal_position(-1, 0, 0);
                    set_gimbal_mode(SENSOR_CAMERAGIMBAL_MODE_FLAG.SENSOR_CAMERAGIMBAL_MODE_MANUAL);
                    break;
                case SensorCommands.PanRight:
                    lastManualPosition.adjust_gimbal_position(1, 0, 0);
                    set_gimbal_mode(SENSOR_CAMERAGIMBAL_MODE_FLAG.SENSOR_CAMERAGIMBAL_MODE_MANUAL);
                    break;
                case SensorCommands.PitchUp:
                    lastManualPosition.adjust_gimbal_position(0, 1, 0);
                    set_gimbal_mode(SENSOR_CAMERAGIMBAL_MODE_FLAG.SENSOR_CAMERAGIMBAL_MODE_MANUAL);
                    break;
                case SensorCommands.PitchDown:
                    lastManualPosition.adjust_gimbal_position(0, -1, 0);
                    set_gimbal_mode(SENSOR_CAMERAGIMBAL_MODE_FLAG.SENSOR_CAMERAGIMBAL_MODE_MANUAL);
                    break;
                case SensorCommands.ZoomIn:
                    // Zoom changes only the FOV and sends Set_FOV by itself, leaving the gimbal
                    // mode and pointing untouched.
                    lastManualPosition.adjust_gimbal_position(0, 0, 1);
                    DoCameraCmd(NvCommands.Set_FOV, lastManualPosition.FOV);
                    break;
                case SensorCommands.ZoomOut:
                    lastManualPosition.adjust_gimbal_position(0, 0, -1);
                    DoCameraCmd(NvCommands.Set_FOV, lastManualPosition.FOV);
                    break;
                case SensorCommands.InternetCommOff:
                    // Connectivity only gates streaming. Because isStreamingVideo stays set, a
                    // requested stream restarts by itself when InternetCommOn arrives.
                    _internetConnected = false; 
                    SetVideoStreamState();
                    break;
                case SensorCommands.InternetCommOn:
                    _internetConnected = true;
                    SetVideoStreamState();
                    break;
                case SensorCommands.StartLiveVideo:
                    // Records the request; the pipeline starts only if the connectivity and
                    // temperature gates also allow it.
                    isStreamingVideo = true;
                    SetVideoStreamState();
                    break;
                case SensorCommands.StopLiveVideo:
                    isStreamingVideo = false;
                    SetVideoStreamState();
                    break;
                default:
                    // All other commands aren't supported.
                    break;
            }
        }


        /// <summary>
        /// StopSensor runs while the sockets are still open, so the stow command can go out. The
        /// finally block clears Initialized before stopping the timer, so a tick already running
        /// sees false in its own finally and does not re-arm; the sockets close last, even if
        /// StopSensor threw.
        /// </summary>
        public override void Shutdown()
        {
            try
            {
                StopSensor();
            }
            catch (Exception ex)
            {
                log.Error("Ignoring Unhandled {0} in Shutdown. {1}", ex.GetType(), ex.Message);
            }
            finally
            {
                Initialized = false;
                MavlinkHeartbeatTimer.Stop();
                gimbal_in_udp?.Close();
                gimbal_out_udp?.Close();
            }
        }

        /// <summary>
        /// Sends forward mode, widest FOV and the EO sensor, then starts the timer only if
        /// Initialize succeeded. Before Initialize the sockets are null, so the null-conditional
        /// sends do nothing.
        /// </summary>
        public override void StartSensor()
        {
            set_gimbal_mode(SENSOR_CAMERAGIMBAL_MODE_FLAG.SENSOR_CAMERAGIMBAL_MODE_FORWARD);
            // FOV_MAX is sent directly while lastManualPosition keeps its own FOV, so a later zoom
            // or manual step sends that stored FOV, not this one.
            DoCameraCmd(NvCommands.Set_FOV, CameraGimbalSensor_Position.FOV_MAX);
            set_gimbal_videomode(SENSOR_CAMERAGIMBAL_VIDEO_FLAG.SENSOR_CAMERAGIMBAL_VIDEO_EO);  //test critical
            MavlinkHeartbeatTimer.Enabled = Initialized;   // the sockets are open: heartbeat, time and FMU state to the gimbal
        }

        /// <summary>
        /// Stows the gimbal and clears the streaming request, which stops the pipeline if it was
        /// running. The timer keeps running until Shutdown.
        /// </summary>
        public override void StopSensor()
        {
            set_gimbal_mode(SENSOR_CAMERAGIMBAL_MODE_FLAG.SENSOR_CAMERAGIMBAL_MODE_STOWED);
            isStreamingVideo = false;
            SetVideoStreamState();

        }

        /// <summary>
        /// Mirrors Initialized, which Shutdown clears.
        /// </summary>
        public override bool IsShutdown()
        {
            return !Initialized;
        }


        /// <summary>
        /// Returns null, so callers get no MavNet state message. Each call writes one Info line per
        /// buffered report, and the buffer holds only the newest message per key.
        /// </summary>
        public override MavnetMessage get_sensor_message()
        {
            SensorManager sensors = SensorManager.GetInstance();

            // no MavNet message for the gimbal: log what it last reported
            foreach (var report in report_buffer)
            {
                log.Info("Gimbal report {0}: {1}", report.Key, report.Value);
            }
            return null;
        }

        /// <summary>
        /// Routes state reporting to get_sensor_message, so periodic SendState calls only produce
        /// log lines.
        /// </summary>
        public override void SendState()
        {
            get_sensor_message();   // no MavNet state message for the gimbal: only log its reports
        }

        public override byte[] get_sensor_param()
        {
            return null;
        }

        public override void process_param_message(Object arc_params_msg)
        {
            
        }

        /// <summary>
        /// Unlike the other send paths, this sends only on the outgoing connection, not on the
        /// listener. Before Initialize it does nothing.
        /// </summary>
        public void sendUDP(byte[] bytes)
        {
            gimbal_out_udp?.Send(bytes);
        }

        /// <summary>
        /// Serializes msg once and sends the same bytes on both sockets. Serialization and socket
        /// errors are logged and swallowed, so callers get no failure signal.
        /// </summary>
        public void ForwardMavnetMessage(MavnetMessage msg)
        {
            try
            {
                log.Debug("Forwarding {0} msg to CameraGimbal system_id:{1} component_id:{2}", msg.message_name, msg.system_id, msg.component_id);
                log.Debug("JSON Msg: {0}", msg.toJson());

                var msg_bytes = msg.toBytes();

                gimbal_in_udp?.Send(msg_bytes);
                gimbal_out_udp?.Send(msg_bytes);
            }
            catch (Exception ex)
            {
                log.Error("Ignoring {0} in ForwardMavnetMessage. {1}", ex.GetType(), ex.Message);
            }
            return;
        }


        /// <summary>
        /// The wanted pipeline state is requested &amp;&amp; temperature ok &amp;&amp; internet
        /// connected, and the setter runs only when that differs from _streamingState. Example:
        /// with streaming requested and running, InternetCommOff gives _streamingState true and
        /// _internetConnected false, so the pipeline stops; InternetCommOn later finds it stopped
        /// with both gates true and starts it.
        /// </summary>
        private void SetVideoStreamState()
        {
            if (isStreamingVideo)
            {
                if (_streamingState && (!_cellTempOk || !_internetConnected))
                {
                    SetVideoStreamState(false);
                }
                else if (!_streamingState && (_cellTempOk && _internetConnected))
                {
                    SetVideoStreamState(true);
                }
            }
            else if (_streamingState)
            {
                SetVideoStreamState(false);
            }
        }

        /// <summary>
        /// Applies a start or stop once per change. _streamingState is updated only after the
        /// command was launched or logged, so a thrown exception leaves it unchanged and the next
        /// call tries again.
        /// </summary>
        private void SetVideoStreamState(bool new_state)
        {
            if (new_state == _streamingState)
            {
                return; // no change
            }

            try
            {
                // the video pipeline is only controlled on Linux
                if (OperatingSystem.IsLinux())
                {
                    // Process.Start does not wait for the client to exit and its exit code is not
                    // read, so _streamingState records only that the command was launched.
                    string cmd = new_state ? "pipeline_play server" : "pipeline_stop server";

                    var video_control_proc = new ProcessStartInfo("/usr/local/bin/gst-client", cmd);
                    log.Debug("SetVideoState Cmd:" + video_control_proc.FileName + " " + string.Join(" ", video_control_proc.ArgumentList));
                    Process.Start(video_control_proc);
                }
                else
                {
                    // On other systems the change is only logged but is still recorded in
                    // _streamingState, so the gating logic behaves the same.
                    log.Info("Turning {0} video streaming.", new_state ? "ON" : "OFF");
                }

                _streamingState = new_state;
            }
            catch (Exception ex)
            {
                log.Error("Ignoring Unhandled {0} in SetVideoStreamState. {1}", ex.GetType(), ex.Message);
            }
        }

        /// <summary>
        /// Timer callback on a thread-pool thread that holds _padlock for the whole tick. Each tick
        /// forwards the vehicle's latest GPS_RAW_INT, GLOBAL_POSITION_INT, SYS_STATUS, ATTITUDE and
        /// VFR_HUD when arc_system has them, and every fifth tick first sends HEARTBEAT and
        /// SYSTEM_TIME; each packet goes to both sockets.
        /// </summary>
        private void send_gimbal_heartbeat(object sender, ElapsedEventArgs e)
        {
            try
            {
                lock (_padlock)
                {
                    MavnetMessage sndMessage = new MavnetMessage();

                    byte[] pkt = null;

                    // Example: ticks 1 to 4 send only vehicle state, and tick 5 (500 ms at 100 ms)
                    // also sends heartbeat and time, as do ticks 10, 15 and so on.
                    heartbeat_index++;
                    if (heartbeat_index % 5 == 0)   // every fifth interval
                    {
                        // Send Gimbal Heartbeat
                        pkt = sndMessage.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.HEARTBEAT,
                        new mavlink_heartbeat_t
                        {
                            type = MAV_TYPE.GENERIC,
                            autopilot = MAV_AUTOPILOT.ARDUPILOTMEGA,
                            base_mode = 0,
                            system_status = MAV_STATE.UNINIT,
                            custom_mode = sndMessage.component_id,
                            mavlink_version = 0
                        }, 1, 1
                        );

                        gimbal_in_udp?.Send(pkt);
                        gimbal_out_udp?.Send(pkt);

                        // Send Gimbal System Time
                        pkt = sndMessage.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.SYSTEM_TIME,
                        new mavlink_system_time_t
                        {
                            // this field is not really used, and doesn't need to be set.
                            //
                            time_boot_ms = 0,   // Timestamp (time since system boot).
                            time_unix_usec = Utils.epoch_usec(), // Timestamp (UNIX epoch time).
                        }, 1, 1
                        );

                        gimbal_in_udp?.Send(pkt);
                        gimbal_out_udp?.Send(pkt);
                    }


                    // send these once per interval to the gimbal...
                    ArcSystem arc_system = Mavnet.GetInstance().alvolia.arc_system;
                    // With no arc_system, only the periodic heartbeat and time go out. Each
                    // message type below is sent only when get_message returned an instance of it.
                    if (arc_system != null)
                    {
                        var gpsq = arc_system.get_message(typeof(MAVLink.mavlink_gps_raw_int_t)) as MAVLink.mavlink_gps_raw_int_t;
                        if (gpsq != null)
                        {
                            pkt = sndMessage.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.GPS_RAW_INT, gpsq, 1, 1);
                            gimbal_in_udp?.Send(pkt);
                            gimbal_out_udp?.Send(pkt);
                        }


                        var globpk = arc_system.get_message(typeof(MavnetCore.Mavlink.MAVLink.mavlink_global_position_int_t)) as MAVLink.mavlink_global_position_int_t;
                        if (globpk != null)
                        {
                            pkt = sndMessage.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.GLOBAL_POSITION_INT, globpk, 1, 1);
                            gimbal_in_udp?.Send(pkt);
                            gimbal_out_udp?.Send(pkt);
                        }


                        var sysStatus = arc_system.get_message(typeof(MavnetCore.Mavlink.MAVLink.mavlink_sys_status_t)) as MAVLink.mavlink_sys_status_t;
                        if (sysStatus != null)
                        {
                            pkt = sndMessage.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.SYS_STATUS, sysStatus, 1, 1);
                            gimbal_in_udp?.Send(pkt);
                            gimbal_out_udp?.Send(pkt);
                        }

                        var attitude = arc_system.get_message(typeof(MavnetCore.Mavlink.MAVLink.mavlink_attitude_t)) as MAVLink.mavlink_attitude_t;
                        if (attitude != null)
                        {
                            pkt = sndMessage.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.ATTITUDE, attitude, 1, 1);
                            gimbal_in_udp?.Send(pkt);
                            gimbal_out_udp?.Send(pkt);
                        }

                        var vfrHud = arc_system.get_message(typeof(MavnetCore.Mavlink.MAVLink.mavlink_vfr_hud_t)) as MAVLink.mavlink_vfr_hud_t;
                        if (vfrHud != null)
                        {
                            pkt = sndMessage.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.VFR_HUD, vfrHud, 1, 0);
                            gimbal_in_udp?.Send(pkt);
                            gimbal_out_udp?.Send(pkt);
                        }
                    }
                }
                return;
            }
            catch (Exception ex)
            {
                log.Error("Ignoring {0} in send_gimbal_heartbeat. {1}", ex.GetType(), ex.Message);
                return;
            }
            finally
            {
                // Runs on success, on return and after an exception, so one failed tick does not
                // stop the heartbeat. Once Shutdown has cleared Initialized, the timer stays off.
                MavlinkHeartbeatTimer.Enabled = Initialized;   // restart the timer for the next interval, unless shut down
            }
        }

        /// <summary>
        /// Same effect as choosing STOWED through set_gimbal_mode.
        /// </summary>
        public void retract_gimbal()
        {
            // start bundling all the different things the E/O & IR systems needs to do to stow 
            set_gimbal_mode(SENSOR_CAMERAGIMBAL_MODE_FLAG.SENSOR_CAMERAGIMBAL_MODE_STOWED);
        }


        /// <summary>
        /// Turns a mode flag into one DIGICAM_CONTROL command with fixed parameters and records the
        /// matching camera mode. Unknown flags return before the assignment at the end, so
        /// CurrentMode changes only for handled modes.
        /// </summary>
        public void set_gimbal_mode(SENSOR_CAMERAGIMBAL_MODE_FLAG new_mode)
        {
            try
            {
                log.Debug("Sending Set_System_Mode: {0}", new_mode.ToString());

                switch (new_mode)
                {
                    case SENSOR_CAMERAGIMBAL_MODE_FLAG.SENSOR_CAMERAGIMBAL_MODE_GRR:
                        SendDigiCamCtrlMsg(0, 6);
                        CurrentCameraMode = NvSystemModes.GRR;
                        break;
                    case SENSOR_CAMERAGIMBAL_MODE_FLAG.SENSOR_CAMERAGIMBAL_MODE_STOWED:
                        SendDigiCamCtrlMsg(0, 0);
                        CurrentCameraMode = NvSystemModes.Stow;
                        break;
                    case SENSOR_CAMERAGIMBAL_MODE_FLAG.SENSOR_CAMERAGIMBAL_MODE_FORWARD:
                        SendDigiCamCtrlMsg(26, -20);
                        CurrentCameraMode = NvSystemModes.Pilot;
                        break;
                    case SENSOR_CAMERAGIMBAL_MODE_FLAG.SENSOR_CAMERAGIMBAL_MODE_NADIR:
                        SendDigiCamCtrlMsg(0, 9);
                        CurrentCameraMode = NvSystemModes.Nadir;
                        break;
                    // MANUAL sends no fixed command. It re-points to the stored manual position,
                    // which is how the pan and pitch commands take effect.
                    case SENSOR_CAMERAGIMBAL_MODE_FLAG.SENSOR_CAMERAGIMBAL_MODE_MANUAL:
                        CurrentMode = SENSOR_CAMERAGIMBAL_MODE_FLAG.SENSOR_CAMERAGIMBAL_MODE_MANUAL;
                        point_gimbal(lastManualPosition);
                        break;
                    // PTC aims at the vehicle's home position when arc_system has one; otherwise
                    // only the camera mode is recorded and no ROI is sent. set_ROI itself also
                    // sets CurrentMode to PTC.
                    case SENSOR_CAMERAGIMBAL_MODE_FLAG.SENSOR_CAMERAGIMBAL_MODE_PTC:
                        CurrentCameraMode = NvSystemModes.PTC;

                        // The ?. chain yields null when alvolia or arc_system is absent, the
                        // is-pattern then fails, and the ROI step is skipped quietly.
                        if (Mavnet.GetInstance().alvolia?.arc_system?.get_message(typeof(MAVLink.mavlink_home_position_t)) is MAVLink.mavlink_home_position_t homePosition)
                        {
                            lastTargetPosition = new mavnetPosition(homePosition);
                            set_ROI(lastTargetPosition);
                        }

                        break;
                     default:
                        return;
                }

                CurrentMode = new_mode;
            }
            catch (Exception ex)
            {
                log.Error("Ignoring {0} in set_gimbal_mode. {1}", ex.GetType(), ex.Message);
            }

           
        }
        /// <summary>
        /// EO and thermal both go through Set_Sensor, with 0 and 1 as its argument. PIP sends the
        /// same raw command value 57 that set_stream_mode uses, with its own three parameters, and
        /// unknown flags leave CurrentVideoMode as it was.
        /// </summary>
        public void set_gimbal_videomode(SENSOR_CAMERAGIMBAL_VIDEO_FLAG new_mode)
        {
            try
            {
                log.Debug("New Video Mode requested: {0}", new_mode.ToString());

                switch (new_mode)
                {
                    case SENSOR_CAMERAGIMBAL_VIDEO_FLAG.SENSOR_CAMERAGIMBAL_VIDEO_EO:
                        SendDigiCamCtrlMsg((float)NvCommands.Set_Sensor, 0);
                        break;
                    case SENSOR_CAMERAGIMBAL_VIDEO_FLAG.SENSOR_CAMERAGIMBAL_VIDEO_PIP:
                        SendDigiCamCtrlMsg(57, 0, 4, 4);
                        break;
                    case SENSOR_CAMERAGIMBAL_VIDEO_FLAG.SENSOR_CAMERAGIMBAL_VIDEO_THERMAL:
                        SendDigiCamCtrlMsg((float)NvCommands.Set_Sensor, 1);
                        break;

                    default:
                        return;
                }

                CurrentVideoMode = new_mode;
            }
            catch (Exception ex)
            {
                log.Error("Ignoring {0} in set_gimbal_videomode. {1}", ex.GetType(), ex.Message);
            }

        }
        /// <summary>
        /// A snapshot request wins: with snapshot_cmd 1 the recording argument is ignored for that
        /// call. Recording commands go out only when isRecording changes, so recording_mode 1 while
        /// already recording sends nothing, and values other than 0 and 1 do nothing.
        /// </summary>
        public void set_gimbal_record(int recording_mode, int snapshot_cmd)
        {
            try
            {
                log.Debug("set_gimbal_record: recording_mode:{0} snapshot_cmd:{1} isRecording:{2}", recording_mode, snapshot_cmd, isRecording.ToString());

                if (snapshot_cmd == 1)
                {
                    DoCameraCmd(NvCommands.Take_Snapshot);
                    return;
                }

                if (recording_mode == 1 && !isRecording)
                {
                    // isRecording is set before sending, and a failed send, logged in the helper,
                    // does not roll it back.
                    isRecording = true;
                    DoCameraCmd(NvCommands.Set_Rec_State, 1);
                }
                else if (recording_mode == 0 && isRecording)
                {
                    isRecording = false;
                    DoCameraCmd(NvCommands.Set_Rec_State, 0);
                }
            }
            catch (Exception ex)
            {
                log.Error("Ignoring {0} in set_gimbal_record. {1}", ex.GetType(), ex.Message);
            }

        }

        /// <summary>
        /// Sends two commands: a DIGICAM_CONTROL with pitch and pan as its third and fourth values,
        /// then Set_FOV with the stored FOV. It changes no mode and catches nothing itself, relying
        /// on its callers' try blocks and the helpers' own.
        /// </summary>
        private void point_gimbal(CameraGimbalSensor_Position newPosition)
        {
            log.Debug("SettingGimbal Position to {0}", newPosition.ToString());

            // Through SendDigiCamCtrlMsg, pitch lands in param3 and pan in param4 of the
            // COMMAND_LONG.
            SendDigiCamCtrlMsg(0, 4, newPosition.Pitch, newPosition.Pan);   

            DoCameraCmd(NvCommands.Set_FOV, newPosition.FOV);
        }

        /// <summary>
        /// Sends command value 57 with op 1, layout 0 and stream 0 in param2, param3 and param4;
        /// the locals only name those slots.
        /// </summary>
        public void set_stream_mode()
        {
            log.Debug("Sending Stream_Control message");

            float stream = 0;
            float op = 1;
            float layout = 0;

            SendDigiCamCtrlMsg(57, op, layout, stream);
        }

        /// <summary>
        /// Each supported command is sent the same way: its enum value, cast to float, goes in
        /// param1 and param0 goes in param2 of a DIGICAM_CONTROL. Example: Set_FOV with 30 becomes
        /// param1 = (float)NvCommands.Set_FOV and param2 = 30. Commands outside the five listed
        /// cases only produce a warning.
        /// </summary>
        public void DoCameraCmd(NvCommands aCmd, float param0 = 0)
        {
            try
            {
                log.Debug("Sending DoCameraCmd message {0} {1}", aCmd.ToString(), param0);

                switch (aCmd)
                {
                    case NvCommands.Take_Snapshot:
                        SendDigiCamCtrlMsg((float)aCmd, param0);
                        return;
                    case NvCommands.Set_Sensor:
                        SendDigiCamCtrlMsg((float)aCmd, param0);
                        return;
                    case NvCommands.Set_FOV:
                        SendDigiCamCtrlMsg((float)aCmd, param0);
                        return;
                    case NvCommands.Set_Laser:
                        SendDigiCamCtrlMsg((float)aCmd, param0);
                        return;
                    case NvCommands.Set_Rec_State:
                        SendDigiCamCtrlMsg((float)aCmd, param0);
                        return;
                    default:
                        log.Warn("Command not supported.");
                        return;
                }
            }
            catch (Exception ex)
            {
                log.Error("Ignoring {0} in DoCameraCmd. {1}", ex.GetType(), ex.Message);
            }

        }

        /// <summary>
        /// Replaces the stored manual position with absolute values instead of stepping it, then
        /// sends it. CurrentMode is not changed here, unlike the MANUAL path of set_gimbal_mode.
        /// </summary>
        public void point_gimbal(float gimbal_roll_value, float gimbal_pitch_value, float fov)
        {
            try
            {
                log.Debug("Sending Set_Gimbal message  to {0},{1},{2}", gimbal_roll_value, gimbal_pitch_value, fov);

                lastManualPosition.set_gimbal_position(gimbal_roll_value, gimbal_pitch_value, fov);
                point_gimbal(lastManualPosition);
            }
            catch (Exception ex)
            {
                log.Error("Ignoring {0} in point_gimbal. {1}", ex.GetType(), ex.Message);
            }
        }

        /// <summary>
        /// A pure zoom step (RollCmd and PitchCmd both 0) sends only Set_FOV. Any roll or pitch
        /// step switches to MANUAL, which sends pitch, pan and FOV together, so a combined pitch
        /// and zoom step still reaches the gimbal in one call.
        /// </summary>
        public void adjust_gimbal_position(int RollCmd, int PitchCmd, int ZoomCmd)
        {
            lastManualPosition.adjust_gimbal_position(RollCmd, PitchCmd, ZoomCmd);
            if (RollCmd == 0 && PitchCmd == 0)
            {
                DoCameraCmd(NvCommands.Set_FOV, lastManualPosition.FOV);
            }
            else
            {
                set_gimbal_mode(SENSOR_CAMERAGIMBAL_MODE_FLAG.SENSOR_CAMERAGIMBAL_MODE_MANUAL);
            }
        }

        /// <summary>
        /// Packs os_cmd and up to six arguments into param1 to param7 of a DO_DIGICAM_CONTROL
        /// COMMAND_LONG addressed to gimbal_component_id, component 0, and sends it on both
        /// sockets. Arguments left out default to 0, and errors are logged and swallowed, so
        /// callers cannot tell whether the gimbal was reached.
        /// </summary>
        private void SendDigiCamCtrlMsg(float os_cmd, float os_p1 = 0, float os_p2 = 0, float os_p3 = 0, float os_p4 = 0, float os_p5 = 0, float os_p6 = 0)
        {
            try
            {
                log.Debug("Sending DIGICAM_CONTROL message. Cmd:{0} p1:{1}", os_cmd, os_p1);

                MavnetMessage sndMessage = new MavnetMessage();
                byte[] pkt = sndMessage.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.COMMAND_LONG,
                    new mavlink_command_long_t()
                    {
                        param1 = os_cmd,
                        param2 = os_p1,
                        param3 = os_p2,
                        param4 = os_p3,
                        param5 = os_p4,
                        param6 = os_p5,
                        param7 = os_p6,
                        command = MAV_CMD.DO_DIGICAM_CONTROL,
                        target_system = (byte)gimbal_component_id,
                        target_component = 0,
                        confirmation = 0
                    }, 1, 0);

                gimbal_in_udp?.Send(pkt);
                gimbal_out_udp?.Send(pkt);
            }
            catch (Exception ex)
            {
                log.Error("Ignoring {0} in SendDigiCamCtrlMsg. {1}", ex.GetType(), ex.Message);
            }
        }

        public void reboot_gimbal()
        {
        }

        /// <summary>
        /// Sends DO_SET_ROI_LOCATION for a position, or DO_SET_ROI_NONE for null, using the GCS
        /// system id read from Mavnet, and sets CurrentMode to PTC or MANUAL to match. CurrentMode
        /// is set before the send, so it changes even if sending then fails.
        /// </summary>
        public void set_ROI(mavnetPosition pos = null)
        {
            // sets ROI to the what's specified, or if the argument is null, sets to none
            try
            {
                // pos may be null here, so the log uses ?. and shows empty values.
                log.Debug("Sending MAV_CMD_DO_SET_ROI_LOCATION. Alt:{0} GroundASL:{1}", pos?.alt, pos?.GroundASL);

                var melneMexGCSId = Mavnet.GetInstance().melneMexGCSId;

                MavnetMessage sndMessage = new MavnetMessage();

                byte[] pkt;

                if (pos != null)
                {
                    // Latitude and longitude are cast to float, which keeps about seven
                    // significant digits. Altitude uses GroundASL and falls back to alt when
                    // GroundASL is NaN; example: GroundASL NaN and alt 120 give param7 = 120.
                    pkt = sndMessage.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.COMMAND_LONG,
                        new mavlink_command_long_t()
                        {
                            command = MAV_CMD.DO_SET_ROI_LOCATION,
                            confirmation = 0,
                            param1 = 0, // NA
                            param2 = 0, // NA
                            param3 = 0, // NA
                            param4 = 0, // NA
                            param5 = (float)pos.lat,
                            param6 = (float)pos.lon,
                            param7 = (float)(double.IsNaN(pos.GroundASL) ? pos.alt : pos.GroundASL), // the ROI target altitude is given in ASL
                            target_system = (byte)gimbal_component_id,
                            target_component = 0
                        }, (byte)melneMexGCSId, 0);

                    CurrentMode = SENSOR_CAMERAGIMBAL_MODE_FLAG.SENSOR_CAMERAGIMBAL_MODE_PTC;
                }
                else
                {
                    // Clearing the ROI makes CurrentMode MANUAL without re-pointing the gimbal.
                    pkt = sndMessage.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.COMMAND_LONG,
                        new mavlink_command_long_t()
                        {
                            command = MAV_CMD.DO_SET_ROI_NONE,
                            confirmation = 0,
                            param1 = 0, // NA
                            param2 = 0, // NA
                            param3 = 0, // NA
                            param4 = 0, // NA
                            param5 = 0, // NA
                            param6 = 0, // NA
                            param7 = 0, // NA
                            target_system = (byte)gimbal_component_id,
                            target_component = 0
                        }, (byte)melneMexGCSId, 0);

                    CurrentMode = SENSOR_CAMERAGIMBAL_MODE_FLAG.SENSOR_CAMERAGIMBAL_MODE_MANUAL;
                }

                gimbal_in_udp?.Send(pkt);
                gimbal_out_udp?.Send(pkt);
            }
            catch (Exception ex)
            {
                log.Error("Ignoring {0} in set_ROI. {1}", ex.GetType(), ex.Message);
            }
        }

        #region Gimbal Mavlink Handlers

        /// <summary>
        /// Both sockets call this, and the sender endpoint is ignored, so datagrams from any source
        /// reach the one parser.
        /// </summary>
        private void gimbal_UDPMavlinkPacketReceived(IPEndPoint sender, byte[] e)
        {
            GimbalMavlink.ParseBytes(e);
        }

        /// <summary>
        /// Reads whatever is buffered when the event fires and hands it to the same parser as the
        /// UDP paths. It returns early if the port was closed before the read.
        /// </summary>
        private void serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (!mySerialPort.IsOpen)
            {
                return;
            }

            int numBytes = mySerialPort.BytesToRead;
            byte[] sBuffer = new byte[numBytes];
            var readBytes = mySerialPort.Read(sBuffer, 0, numBytes);

            GimbalMavlink.ParseBytes(sBuffer);
        }

        /// <summary>
        /// Runs for every parsed packet. It stores each message as the newest for its key in
        /// report_buffer and copies mount mode and orientation payloads into the public properties;
        /// command, ack, time and extension payloads pass silently, and only unexpected payload
        /// types produce a warning.
        /// </summary>
        private void gimbal_MavlinkPacketReceived(Object sender, MavnetMessage msg)
        {
            // GCS adapter should be using an interface based naming scheme for interfaces, but
            // we're using one based on IP address ranges, and names could vary.  Sending
            // ERS messages to the port where it should send its response.
            //
            string to_id = "gimbal";

            // Messages with system id 255 are relayed to the GCS unchanged, in addition to the
            // handling below.
            if (msg.system_id == 255)
            {
                // loopback messages since dst_id is unknown.
                Program.sendUDPtoGCS(msg.toBytes());
            }

            try
            {
                if ((msg == null) || (to_id.Equals("")))
                {
                    return;
                }

                // the latest of each report, by MavReportType for the V2_EXTENSION ones ("0" = SystemReport)
                report_buffer[msg.payload is mavlink_v2_extension_t ext ? ext.message_type.ToString() : msg.message_name] = msg;

                switch (msg.payload)
                {
                    case mavlink_command_long_t _:
                    case mavlink_command_ack_t _:
                    case mavlink_system_time_t _:
                        break;
                    case mavlink_heartbeat_t heartbeat:
                        log.Debug("Gimbal HeartBeat Recv: Type:{0} Status:{1}", heartbeat.type, heartbeat.system_status);
                        break;
                    case mavlink_param_value_t param_value:
                        log.Debug("Gimbal PARAM_VALUE Recv: Id:{0} Value:{1}", param_value.param_id, param_value.param_value);
                        break;
                    case MAV_MOUNT_MODE mnt_mode:
                        mode = mnt_mode;
                        break;
                    case mavlink_mount_orientation_t mnt_orientation:
                        orientation = mnt_orientation;
                        break;
                    // Extension reports are only buffered here; this handler does not decode them.
                    case mavlink_v2_extension_t _:
                        break;
                    default:
                        log.Warn("Unhandled Gimbal Payload of type {0}", msg.payload.GetType());
                        break;
                }
            }
            catch (Exception ex)
            {
                log.Error("Ignoring Unhandled {0} in gimbal_MavlinkPacketReceived. {1}", ex.GetType(), ex.Message);
            }
        }

        #region Structs from Payload's Mavnet_Neutron.cpp

        /// <summary>
        /// Values compared against message_type of V2_EXTENSION payloads. 3 and 4 have no entry, so
        /// such reports only reach the default branch of processExtensionMsg.
        /// </summary>
        private enum MavReportType : int
        {
            SystemReport = 0,
            LosReport = 1,
            GndCrsReport = 2,
            SnapshotReport = 5,
            SDCardReport = 6,
            VideoReport = 7,
            LosRateReport = 8,
            ObjectDetectionReport = 9,
            IMUReport = 10,
            FireDetectionReport = 11,
            TrackingReport = 12,
            LPRReport = 13,
            ARMarkerReport = 14,
            ParameterReport = 15,
            CarCountReport = 16,
            OGLRReport = 17,
            VMDReport = 18
        };

        // from camera docs:
        // struct sgb_sys_report   // 56 bytes
        // {
        // uint32_t              relRoll;          // 1 deg = 2^32/360 = 11930464.71 bits
        // uint32_t              relPitch;         // 1 deg = 2^32/360 = 11930464.71 bits
        // int32_t               fov;              // degree * 65536 
        // 
        // sgb_transport_mode    trackerStatus;    //  1
        // recording_status      recordingStatus;  //  1
        // uint8_t               sensor;           //  1
        // uint8_t               irPolarity;       //  1
        // sgb_camera_mode       systemMode;       //  1
        // uint8_t               laserStatus;      //  1
        // short                 trackerRoiX;      //  2
        // short                 trackerRoiY;      //  2
        // int32_t               singleYawCmd;     //  4
        // uint8_t               snapshotBusy;     // 1 [TRUE if TAKE_SNAPSHOT capture is in progress]
        // uint32_t              CPUt;             // units = deg C * 1000, i.e. 54875 = 54.9 deg C
        // uint32_t              camera_ver;       // 4
        // int32_t               trip2_ver;        // 4
        // uint16_t              bit_status;       // 2
        // uint8_t               status_flags;     // 0x01, CROP on/off
        // uint8_t               gimbal_serialNum[CAM_SERIALNUM_SIZ]; //6
        // int32_t               roll_rate;        // 4
        // int32_t               pitch_rate;       // 4
        // };
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack=1, Size = 64)]
        public struct SysReport
        {
 	        /// <summary>
 	        /// Pack=1 removes padding, so each field sits at the running sum of the sizes before
 	        /// it: the first 56 bytes end with pitch_rate, and cam_temp and roll_derot_angle fill
 	        /// bytes 56 to 63 of the 64. The parse helpers copy 56 bytes into a zeroed buffer, so
 	        /// those two fields come out as 0.
 	        /// </summary>
 	        public uint roll;                  //	uint32_t              relRoll;          // 1 deg = 2^32/360 = 11930464.71 bits            
	        public uint pitch;                 //	uint32_t              relPitch;         // 1 deg = 2^32/360 = 11930464.71 bits
	        public int fov;                    //	int32_t               fov;              // only need for TAKE SNAPSHOT (NOT for Set FOV and Zoom In/Out commands)

            public byte trackerStatus;          //  sgb_transport_mode    trackerStatus;
            public byte recordingStatus;        //  recording_status      recordingStatus;
            public byte activeSensor;           //	uint8_t               sensor;
            public byte irSensorPolarity;       //	uint8_t               irPolarity;
            public byte systemMode;             //	sgb_camera_mode       systemMode;
            public byte laserStatus;            //	uint8_t               laserStatus;

            public short trackerROI_x;	    	//	short                 trackerRoiX;
	        public short trackerROI_y;          //	short                 trackerRoiY;

	        public int single_yaw_cmd;          //	int32_t               singleYawCmd;
            public byte snapshot_busy;			//  uint8_t               snapshotBusy;   [TRUE if TAKE_SNAPSHOT capture is in progress]

	        public uint cpu_temp;               //  uint32_t              CPUt;   		//units = deg C * 1000, i.e. 54875 = 54.9 deg.	
	        public uint camera_ver;		    //	uint32_t              camera_ver;
	        public int trip2_ver;		        //	int32_t               trip2_ver;
	        public ushort bit_status;		    //	uint16_t              bit_status;
	        public byte status_flags;		    //	uint8_t               status_flags;   //0x01, CROP on/off
        
            /// <summary>
            /// ByValArray keeps the 6 serial bytes inline in the layout, and marshalling creates a
            /// 6-element array.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] gimbal_serialNum;     //	uint8_t               gimbal_serialNum[CAM_SERIALNUM_SIZ];

	        public int roll_rate;	            //	int32_t               roll_rate;
	        public int pitch_rate;	            //	int32_t               pitch_rate;
            public float cam_temp;              // new camera version, has a temp sensor.

            public float roll_derot_angle;      // NavVu - derotation angle (degrees) [roll_rate is derotation rate (deg/sec)]
        };
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack=1, Size = 74)]
        public struct IMUReport
        {
            /// <summary>
            /// Fifteen floats (60 bytes) followed by 2 + 4 + 8 bytes of timing give the 74 bytes of
            /// Size.
            /// </summary>
            public float roll;             // float   roll;            	//measurements for transform (tform)	
	        public float pitch;            // float   pitch;	
	        public float x;                // float   x;
	        public float y;                // float   y;
	        public float losRateX;         // float   losRateX;
	        public float losRateY;         // float   losRateY;
	        public float accelX;           // float   accelX;
	        public float accelY;           // float   accelY;
	        public float accelZ;           // float   accelZ;
	        public float gyroX;            // float   gyroX;
	        public float gyroY;            // float   gyroY;
	        public float gyroZ;            // float   gyroZ;
	        public float compassX;         // float   compassX;
	        public float compassY;         // float   compassY;
	        public float compassZ;         // float   compassZ;
	        public ushort timeStamp;       // uint16  timeStamp;                            // (Not reported)   [miliisecond]  
            public uint timeSinceBoot;     // uint32  timeSinceBoot;  // 113 bytes total    // (Not reported)  in msec
            public ulong utcTimeStmap;     // uint64  utcTimeStmap */                       // (Not reported)  [usec]
        };
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1, Size = 24)]
        public struct GndCrsReport
        {
            /// <summary>
            /// Two doubles and two floats make 24 bytes with no padding under Pack=1.
            /// </summary>
            public double gndCrsLat;        //	double                gndCrsLat;       //  8 bytes
            public double gndCrsLon;        //	double                gndCrsLon;       //  8 bytes
            public float gndCrsAlt;         //	float                 gndCrsAlt;       //  4 bytes   the BEST altitude we have according to our sources...
            public float gndCrsSlantRange;  //	float                 slantRange;      //  4 bytes   the slant range computed from laser
        };
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack=1, Size = 52)]
        public struct LosReport
        {
            // 12 + 40 = 52 bytes total
            //
            public float los312_x;       //   float               los312_x;
            public float los312_y;       //   float               los312_y;
            public float los312_z;       //   float               los312_z;
            public float upperLeftLat;   //	float               upperLeftLat;         
            public float upperLeftLon;   //	float               upperLeftLon;         
            public float upperRightLat;  //	float               upperRightLat;        
            public float upperRightLon;  //	float               upperRightLon;        
            public float lowerRightLat;  //	float               lowerRightLat;        
            public float lowerRightLon;  //	float               lowerRightLon;        
            public float lowerLeftLat;   //	float               lowerLeftLat;         
            public float lowerLeftLon;   //	float               lowerLeftLon;         
            public float losElevation;   //	double              losElevation;     
            public float losAzimuth;     //	double              losAzimuth;                
        };
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack=1, Size = 36)]
        public struct LosRateReport
        {
            /// <summary>
            /// Six floats (24 bytes), a uint (4) and a ulong (8) give the 36 bytes of Size.
            /// </summary>
            public float losRateX;      // sgb_los_rate_report    report; 
	        public float losRateY;	    // float			  losRateX;               //measurements by los rate sensor (in microRadian/sec) 
	        public float roll;	        // float              losRateY;
	        public float x;	            // float			  roll;
	        public float pitch;	        // float			  x;
	        public float y;	            // float			  pitch;	
            public uint timeSinceBoot;  // float              y; 	                //(optional) for transform/measurement propagation
            public ulong utcTimeStmap;	// uint32             timeSinceBoot;  // 28 bytes total    // (not reported)  in msec
        };
        #endregion

        #region Methods per docs sgb_cam_v3 Jan 26, 2017

        /// <summary>
        /// Decodes a V2_EXTENSION report, chosen by message_type, into a local struct copied from
        /// the serialized packet at offset 12 (rsrv_msg_offset 10 plus 2). SystemReport takes 56
        /// bytes, GndCrsReport 24 and LosReport 52. All other types, listed or not, are only logged
        /// at Debug level, and exceptions are logged and dropped.
        /// </summary>
        private void processExtensionMsg(MavnetMessage msg)
        {
            int rsrv_msg_offset = 10;
            mavlink_v2_extension_t msg_72001 = msg.payload as mavlink_v2_extension_t;

            // The offsets below index these serialized bytes, header included, not the extension's
            // payload array.
            byte[] pkt = msg.toBytes();
            var pktpayload = msg_72001.payload;

            try
            {
                switch (msg_72001.message_type)
                {
                    case (ushort)MavReportType.SystemReport:
                        object objReport_Sys = (SysReport)Activator.CreateInstance(typeof(SysReport)); // looks ugly, but boxes to object for passing by reference in the function...
                        ByteArrayToStructure(pkt, ref objReport_Sys, rsrv_msg_offset + 2, 56);
                        SysReport sysPkt = (SysReport)objReport_Sys; 

                        break;
                    case (ushort)MavReportType.GndCrsReport:
                        object objReport_GndCrs = (GndCrsReport)Activator.CreateInstance(typeof(GndCrsReport)); // looks ugly, but boxes to object for passing by reference in the function...
                        ByteArrayToStructure(pkt, ref objReport_GndCrs, rsrv_msg_offset + 2, 24);
                        GndCrsReport gndCrsPkt = (GndCrsReport)objReport_GndCrs;

                        // we don't do anything with this report
                        break;
                    case (ushort)MavReportType.LosReport:
                        object objLosReport = (LosReport)Activator.CreateInstance(typeof(LosReport)); // looks ugly, but boxes to object for passing by reference in the function...
                        ByteArrayToStructure(pkt, ref objLosReport, rsrv_msg_offset + 2, 52);
                        LosReport losPkt = (LosReport)objLosReport;

                        break;
                    case (ushort)MavReportType.LosRateReport:
                    case (ushort)MavReportType.IMUReport:
                    case (ushort)MavReportType.SnapshotReport:
                    case (ushort)MavReportType.SDCardReport:
                    case (ushort)MavReportType.VideoReport:
                    case (ushort)MavReportType.ObjectDetectionReport:
                    case (ushort)MavReportType.FireDetectionReport:
                    case (ushort)MavReportType.TrackingReport:
                    case (ushort)MavReportType.LPRReport:
                    case (ushort)MavReportType.ARMarkerReport:
                    case (ushort)MavReportType.ParameterReport:
                    case (ushort)MavReportType.CarCountReport:
                    case (ushort)MavReportType.OGLRReport:
                    case (ushort)MavReportType.VMDReport:
                    default:
                        log.Debug("v2_extension: UnSupported Type:{0}", msg_72001.message_type);
                        break;
                }
            }
            catch (Exception ex)
            {
                log.Error("Ignoring Unhandled {0} in processExtensionMsg. {1}", ex.GetType(), ex.Message);
            }
            return;
        }

        #endregion

        /// <summary>
        /// Copies payloadlength bytes from bytearray at startoffset into a zeroed unmanaged buffer
        /// sized by Marshal.SizeOf, marshals it into a new struct of obj's runtime type and stores
        /// that back in obj. Bytes the copy does not reach stay 0, so the default payloadlength of
        /// 0 yields an all-zero struct.
        /// </summary>
        public static void ByteArrayToStructure(byte[] bytearray, ref object obj, int startoffset, int payloadlength = 0)
        {
            // SizeOf on the boxed struct uses its StructLayout Size, for example 64 for SysReport.
            int rawsize = Marshal.SizeOf(obj);

            IntPtr buffer = Marshal.AllocHGlobal(rawsize);

            // Zeroes whole 8-byte words first, then the remainder byte by byte. Example: rawsize
            // 74 clears offsets 0 to 71 in nine words and bytes 72 and 73 singly, while rawsize 24
            // takes three words and no single bytes.
            for (int i = 0; i + sizeof(Int64) <= rawsize; i += sizeof(Int64))
            {
                Marshal.WriteInt64(buffer, i, 0);
            }

            for (int i = rawsize - (rawsize % sizeof(Int64)); i < rawsize; i++)
            {
                Marshal.WriteByte(buffer, i, 0);
            }

            try
            {
                // Marshal.Copy throws ArgumentOutOfRangeException when startoffset plus
                // payloadlength runs past the end of bytearray, for example a 40-byte packet asked
                // for 56 bytes at offset 12. The finally block still frees the buffer.
                Marshal.Copy(bytearray, startoffset, buffer, payloadlength);

                // PtrToStructure returns a new boxed instance, which is why obj is passed by ref
                // rather than filled in place.
                obj = Marshal.PtrToStructure(buffer, obj.GetType());
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        /// <summary>
        /// Same decode as the SystemReport branch of processExtensionMsg, applied to a raw
        /// serialized packet: 56 bytes from offset 12, written into report.
        /// </summary>
        internal void MavlinkParseSysReport(byte[] packet, ref SysReport report)
        {
            int headerlength = 10; // https://mavlink.io/en/guide/serialization.html
            object objReportSys = Activator.CreateInstance(typeof(SysReport));  // looks ugly, but boxes to object for passing by reference in the function...
            ByteArrayToStructure(packet, ref objReportSys, headerlength + 2, 56);
            report = (SysReport)objReportSys;
        }
        /// <summary>
        /// As above for LosReport, with 52 bytes from offset 12.
        /// </summary>
        internal void MavlinkParseLosReport(byte[] packet, ref LosReport report)
        {
            int headerlength = 10; // https://mavlink.io/en/guide/serialization.html
            object objReportLos = Activator.CreateInstance(typeof(LosReport)); // looks ugly, but boxes to object for passing by reference in the function...
            ByteArrayToStructure(packet, ref objReportLos, headerlength + 2, 52);
            report = (LosReport)objReportLos;
        }
        /// <summary>
        /// As above for GndCrsReport, with 24 bytes from offset 12.
        /// </summary>
        internal void MavlinkParseGndCrsReport(byte[] packet, ref GndCrsReport report)
        {
            int headerlength = 10; // https://mavlink.io/en/guide/serialization.html
            object objReportGndCrs = Activator.CreateInstance(typeof(GndCrsReport)); // looks ugly, but boxes to object for passing by reference in the function...
            ByteArrayToStructure(packet, ref objReportGndCrs, headerlength + 2, 24);
            report = (GndCrsReport)objReportGndCrs;
        }

        #endregion
    }


}
