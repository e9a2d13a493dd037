/*
 * Turns incoming MAVLink-style messages, each tagged with a source string, into vehicle behaviour,
 * mission traffic and ground reports. The first valid autopilot heartbeat from "apm" builds a
 * vehicle-specific ArcSystem and wires a GoalEngine, a MissionExecutor and the MissionManager
 * behind it. Until that happens, packets are dropped. After it, autopilot traffic is relayed, fed
 * to the APM mission manager, and used as the clock for goal and mission cycles. Traffic from
 * other sources carries commands, mission transfers, parameter reads and writes, link
 * configuration and follow-target data. command_sequence is shared state: each accepted command
 * replaces it, and uplink mission transfers must match it.
 */
using MavnetCore;
using MavnetCore.Mavlink;
using static MavnetCore.Mavlink.MAVLink;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using NLog;

namespace melneMex
{
    public class AlvoLia
    {
        /// <summary>
        /// Link used to send status text, register with the server and supply this node's own
        /// system and GCS ids for target checks.
        /// </summary>
        Mavnet mavnet;
        /// <summary>
        /// Copied from the heartbeat that created arc_system; stays 0 until then, as does
        /// system_type.
        /// </summary>
        public int system_id { get; internal set; }
        public byte system_type { get; internal set; }

        /// <summary>
        /// Stays null until a usable autopilot heartbeat arrives; process_packet returns early for
        /// every packet while it is null.
        /// </summary>
        public ArcSystem arc_system;

        /// <summary>
        /// Guards the check-then-create of arc_system, so that concurrent calls to process_packet
        /// cannot build two vehicle objects from two heartbeats.
        /// </summary>
        private object arc_system_padlock = new object();
        private Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// goal_engine and mission_executor are created only together with arc_system, while both
        /// mission managers exist from construction.
        /// </summary>
        public GoalEngine goal_engine;
        public MissionExecutor mission_executor;
        public MissionManager mission_manager;
        public APMMissionManager apm_mission_manager;

        /// <summary>
        /// Sequence of the last accepted MAVNet command. A command is accepted only if it carries
        /// the value nextCommandSequence derives from this one, and mission transfers with
        /// direction 0 must equal it.
        /// </summary>
        public uint command_sequence;
        /// <summary>
        /// System id of the sender of the last accepted command.
        /// </summary>
        private int command_system;
        public AlvoLia(Mavnet _mavnet)
        {
            mavnet = _mavnet;
            goal_engine = null;
            mission_executor = null;
            arc_system = null;
            mission_manager = new MissionManager();
            apm_mission_manager = new APMMissionManager(mavnet);
            // GetInt32(0, int.MaxValue) yields 0 to int.MaxValue - 1, so the uint cast never
            // wraps.
            command_sequence = (uint)RandomNumberGenerator.GetInt32(0, int.MaxValue);
            command_system = 0;
        }

        public MavnetMessage get_state_message()
        {
            // Returns null until arc_system exists.
            return this.arc_system?.get_state_message();
        }

        public void process_packet(MavnetMessage msg, string source)
        {
            // trap all exceptions from individual components.       
            try
            {
                // A null message or an empty source string is ignored.
                if (msg == null || source.Equals(""))
                    return;

                int msg_system = msg.system_id;

                // create the arc_system on a heartbeat from an APM
                lock (this.arc_system_padlock)
                {
                    // Creation needs all four conditions: no system yet, source "apm", a heartbeat
                    // payload, and an autopilot other than INVALID. Heartbeats from other sources
                    // never create the system.
                    if ((this.arc_system == null) && (source.Equals("apm")) &&
                        (msg.payload is mavlink_heartbeat_t) && ((msg.payload as mavlink_heartbeat_t).autopilot != MAV_AUTOPILOT.INVALID))
                    {
                        // start sending state messages immediately
                        Utils.WriteLog("FMU Heartbeat detected, creating new MAVNet system.", true);
                        // Returns null while the flight controller reports INITIALISING or for an
                        // unlisted vehicle type; arc_system then stays null and the next heartbeat
                        // retries.
                        this.arc_system = Create_arc_system_from_heartbeat(msg);

                        if (this.arc_system != null)
                        {
                            var heartbeat = msg.payload as mavlink_heartbeat_t;
                            if (heartbeat != null)
                            {
                                // Chained assignment gives this object and the vehicle object the
                                // same system id.
                                this.system_id = this.arc_system.system_id = msg.system_id;
                                this.system_type = (byte)heartbeat.type;
                                this.arc_system.system_type = heartbeat.type;
                            }

                            // Order matters: the goal engine wraps the vehicle, the executor wraps
                            // the goal engine, and the mission manager is then connected to that
                            // executor.
                            this.goal_engine = new GoalEngine(this.arc_system);
                            this.mission_executor = new MissionExecutor(this.goal_engine);
                            this.mission_manager.connect_executor(this.mission_executor);

                            // Boot message, server registration and clearing of the autopilot's
                            // stored mission all happen once, right after the vehicle object is
                            // ready.
                            this.arc_system.MavLinkInitiated();

                            // Send boot message and register
                            mavnet.SendArcMessage(MAV_SEVERITY.INFO, "Boot: melneMex 0.01");
                            this.mavnet.RegisterWithServer();
                            apm_mission_manager.Send_mission_clear();
                        }
                        else
                        {
                            this.log.Error("Create_arc_system_from_heartbeat returned a NULL arc_system!");
                        }
                    }

                    // Still inside the lock, so packets from every source are dropped until
                    // creation succeeds.
                    if (this.arc_system == null)
                    {
                        return;
                    }
                }

                // Process APM messages
                if (source.Equals("apm"))
                {
                    // Process packet in Arc_System
                    this.arc_system?.process_apm_message(msg);

                    // Process Status Text to send to valdelio services
                    if (msg.payload is mavlink_statustext_t)
                    {
                        var msgstatus = msg.payload as mavlink_statustext_t;
                        string clean_msg = msgstatus.text;
                        // MAVLink severities are numbered with the most severe lowest, so only
                        // EMERGENCY, ALERT, CRITICAL and ERROR texts are relayed at their own
                        // severity.
                        if (msgstatus.severity < MAV_SEVERITY.WARNING) // error and above
                        {
                            this.mavnet.SendArcMessage(msgstatus.severity, clean_msg);
                        }

                        // Every status text is logged, relayed or not.
                        Utils.WriteLog("StatusText From FMU: " + clean_msg, true);

                        // Matching is case-sensitive substring matching. An ERROR-level "Battery"
                        // text is therefore sent twice: once at ERROR above and once at DEBUG
                        // here.
                        if (clean_msg.Contains("Battery") || clean_msg.Contains("MotorEStop"))
                        {
                            this.mavnet.SendArcMessage(MAV_SEVERITY.DEBUG, clean_msg);
                        }

                        // These tend to happen as the vehicle is moving it's way across a junk-filled soccer field
                        if (clean_msg.Contains("Hit ground"))
                        {
                            // "Hit ground" texts are sent at WARNING whatever severity the
                            // autopilot gave them.
                            this.mavnet.SendArcMessage(MAV_SEVERITY.WARNING, clean_msg);
                        }
                    }

                    // Forward image feedbacks to valdelio
                    //Catch Image feedback here since the new SatelliteManager
                    // no longer access ARC sets
                    if (msg.payload is mavlink_camera_feedback_t)
                    {
                        this.log.Info("ImageCaptured From FMU: " + msg.toJson());

                        // The camera feedback is converted to an image position and handed to the
                        // SensorManager singleton as a TakePicture command.
                        var imagePos = new mavnetImagePosition(msg.payload as mavlink_camera_feedback_t);
                        SensorManager.GetInstance().ProcessCommand(SensorCommands.TakePicture, imagePos);
                        // Image capture message now handled by SensorManager
                    }

                    if (msg.payload is mavlink_mission_ack_t)
                    {
                        // Check to see if this is a message to us.
                        if ((msg.payload as mavlink_mission_ack_t).target_system != this.mavnet.melneMexGCSId)
                        {
                            // Acks for other GCS ids end process_packet here; none of the later
                            // branches would match an ack payload anyway.
                            return;
                        }

                        Utils.WriteLog("MissionAck From FMU: " + msg.toJson(), true);

                        // The ack is judged against the goal engine's current goal.
                        this.process_mission_ack(msg, goal_engine.goal);

                    }

                    if (msg.payload is mavlink_mission_item_reached_t)
                    {
                        Utils.WriteLog("MissionItemReached From FMU: " + (msg.payload as mavlink_mission_item_reached_t).seq, true);
                        var mission_reached = msg.payload as mavlink_mission_item_reached_t;
                        // Reaches the APM mission manager through the Mavnet singleton's alvolia
                        // instance rather than through this object's own field.
                        Mavnet.GetInstance().alvolia.apm_mission_manager.Process_mission_reached(mission_reached);
                    }
                    // Both the plain and the INT form of a mission request go to the same handler.
                    if (msg.payload is mavlink_mission_request_t || msg.payload is mavlink_mission_request_int_t)
                    {
                        this.process_mission_request(msg);
                    }

                    // run goal/mission execution cycle on certain messages
                    if ((msg.payload is mavlink_heartbeat_t) ||
                        (msg.payload is mavlink_global_position_int_t) ||
                        (msg.payload is mavlink_rangefinder_t))
                    {
                        this.goal_engine?.run_cycle();
                        this.mission_executor?.run_cycle();
                    }
                }
                else // messages from the mavnet components
                {
                    // Commands are handled only when addressed to this node's MySysID.
                    if ((msg.payload is mavlink_mavnet_command_t) && (((msg.payload as mavlink_mavnet_command_t).target_system == this.mavnet.MySysID)))
                    {
                        process_arc_command(source, msg);
                    }

                    // Send mavnet_mission_transfer_t messages
                    if ((msg.payload is mavlink_mavnet_mission_transfer_t) && (((msg.payload as mavlink_mavnet_mission_transfer_t).target_system == this.mavnet.MySysID)))
                    {
                        this.process_mission_transfer(this.mavnet, msg);
                    }

                    // Forward param requests to FMU or to a connected sensor as per the type
                    if (msg.payload is mavlink_mavnet_param_request_read_t)
                    {
                        // target_component 0 means an autopilot parameter served by the vehicle
                        // object; any other value selects a connected sensor by component id.
                        byte target = 0;
                        var req = msg.payload as mavlink_mavnet_param_request_read_t;
                        target = req.target_system;

                        //target SysId:sysID target_component:
                        if (target == this.mavnet.MySysID && this.arc_system != null)
                        {
                            // Param for FMU
                            if (req.target_component == 0)
                            {
                                this.log.Debug("Received mavlink_mavnet_param_request_read_t");
                                this.arc_system.process_param_request(msg);
                            }
                            else
                            {
                                // Params for connected sensors
                                var sens = SensorManager.GetInstance().GetSensorByCompId(req.target_component);
                                // A component id with no matching sensor is ignored without a log
                                // entry.
                                if (sens != null)
                                {
                                    this.log.Debug("Received a Sensor Param request for {0}", sens.Type.ToString());
                                    sens.SendParamUpdate();
                                }
                            }
                        }
                        else
                        {
                            // Requests addressed to any system other than MySysID are only logged.
                            this.log.Warn("param_request with unknown target {0}", target);
                        }
                    }

                    if (msg.payload is mavlink_system_time_t)
                    {
                        var systemp = msg.payload as mavlink_system_time_t;
                        // time_unix_usec is in microseconds, so dividing by 1,000,000 gives epoch
                        // seconds. The span is local UTC minus that stamp; for example, a stamp
                        // 2.5 s old logs 2.5.
                        var systemp_timespan = DateTime.UtcNow - Utils.EpochToDateTime((systemp.time_unix_usec / 1000000.0));

                        // time_boot_ms divided by 1000 is logged as seconds.
                        this.log.Info("mavlink_system_time_t: FromServer:{0} ToServer:{1}", systemp_timespan.TotalSeconds, (systemp.time_boot_ms / 1000.0));
                    }

                    if (this.arc_system != null)
                    {
                        // Any copter, rover or plane parameter set addressed to MySysID is applied
                        // to the vehicle object, then WriteParameters runs once for the message.
                        Boolean param_updated = false;
                        switch (msg.payload)
                        {
                            case mavlink_mavnet_param_copter_t:
                                {
                                    if ((msg.payload as mavlink_mavnet_param_copter_t).target_system == this.mavnet.MySysID)
                                    {
                                        this.arc_system.process_param_message(msg);
                                        param_updated = true;
                                    }
                                    break;
                                }
                            case mavlink_mavnet_param_rover_t:
                                {
                                    if ((msg.payload as mavlink_mavnet_param_rover_t).target_system == this.mavnet.MySysID)
                                    {
                                        this.arc_system.process_param_message(msg);
                                        param_updated = true;
                                    }
                                    break;
                                }
                            case mavlink_mavnet_param_plane_t:
                                {
                                    if ((msg.payload as mavlink_mavnet_param_plane_t).target_system == this.mavnet.MySysID)
                                    {
                                        this.arc_system.process_param_message(msg);
                                        param_updated = true;
                                    }
                                    break;
                                }
                        }
                        if (param_updated)
                        {
                            this.arc_system.WriteParameters();
                        }
                    }
                    // Communication Config
                    if (msg.payload is mavlink_mavnet_comm_group_configuration_t)
                    {
                        // Communication group configuration is passed to the link together with
                        // its source.
                        this.mavnet.configuration(source, msg);
                    }

                    // VO, follow me target goal
                    if (msg.system_id == this.goal_engine.follow_target_system_id)
                    {
                        this.goal_engine.process_target_message(msg);
                    }
                }

            }
            catch (Exception ex)
            {
                // Only the exception message is logged; the packet is dropped and later packets
                // are processed normally.
                Utils.WriteLog("Error in process_packet " + ex.Message, false);
            }



        }


        /// <summary>
        /// borrowed from the ARCCOMPUTER2 code, create_arc_system_from_heartbeat().  returns a arcsystem object from a mavlink message.
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        private ArcSystem Create_arc_system_from_heartbeat(MavnetMessage msg)
        {
            // Returns a copter, rover or plane object chosen by the heartbeat's vehicle type, or
            // null.
            var hb = msg.payload as mavlink_heartbeat_t;
            if (hb != null)
            {
                // first boot of the flight control can lead to a strange mode. wait for goog mode number until forming arc-object.
                if (Definitions.Mode_mapping_bynumber((byte)hb.type)[hb.custom_mode].Equals("INITIALISING"))
                {
                    Utils.WriteLog("FC is still initializing, no ArcSystem created.", true);
                    return null;
                }

                // The type lists are checked in the order copters, rovers, planes, and the first
                // match wins. A type in none of them falls through to null.
                if (MavnetParams.ArcParameters.copters.Contains((byte)hb.type))
                {
                    return new ArcCopter(msg, this.mavnet, this);
                }
                else if (MavnetParams.ArcParameters.rovers.Contains((byte)hb.type))
                {
                    return new ArcRover(msg, this.mavnet, this);
                }
                else if (MavnetParams.ArcParameters.planes.Contains((byte)hb.type))
                {
                    return new ArcPlane(msg, this.mavnet, this);
                }
            }
            return null;
        }

        /// <summary>
        /// Handler for mission_ack msg, passes MAV_MISSION_ACCEPTED to the APM mission manager and reports failures.
        /// </summary>
        /// <param name="msg">MAVLink mavlink_mission_ack_t msg</param>
        /// <param name="goal_state">Arc GoalState goal_state</param>
        private void process_mission_ack(MavnetMessage msg, GoalState goal_state)
        {
            // Turns an autopilot mission ack into mission-manager progress or a WARNING status
            // text.
            var ack = msg.payload as mavlink_mission_ack_t;
            if (ack == null)
            {
                return;
            }

            this.log.Debug("process_mission_ack() - Type:{0} Result:{1} ", ack.mission_type, ack.type);

            string arc_status_clean = null;

            switch (ack.type)
            {
                // Only ACCEPTED advances the APM mission manager; every other result only reports.
                case MAV_MISSION_RESULT.MAV_MISSION_ACCEPTED:
                    this.apm_mission_manager.Process_mission_ack(ack);
                    break;
                case MAV_MISSION_RESULT.MAV_MISSION_DENIED:
                    this.log.Warn("MAV_MISSION_DENIED");
                    arc_status_clean = string.Format("Mission: Denied");
                    break;
                case MAV_MISSION_RESULT.MAV_MISSION_ERROR:
                    this.log.Warn("MAV_MISSION_ERROR");

                    // An ERROR is explained from the goal: flying to a destination means a
                    // geofence position breach. Flying with immediate_alt*1000 truncated above 0
                    // (an altitude of at least 0.001, e.g. 0.0005 gives 0) means take-off or
                    // altitude fence. Anything else gives a generic error.
                    if (goal_state.fly && goal_state.destination != null)
                    {
                        arc_status_clean = "Geofence Position Breach";
                    }
                    else if (goal_state.fly && (int)(goal_state.immediate_alt * 1000) > 0)
                    {
                        arc_status_clean = "Take-off Failure or Geofence Altitude Breach";
                    }
                    else
                    {
                        arc_status_clean = string.Format("Mission: Error");
                    }

                    break;
                default:
                    {
                        // Other results are reported only while a mission is loading, and they
                        // reset the manager to CLEAR; outside LOADING they are silently ignored.
                        if (this.apm_mission_manager.current_state == APMMissionState.LOADING)
                        {
                            arc_status_clean = string.Format("Mission (LOADING): " + ack.type);
                            this.apm_mission_manager.current_state = APMMissionState.CLEAR;
                        }
                        break;
                    }
            }

            // Any produced status text is both sent to the ground at WARNING and logged.
            if (!string.IsNullOrEmpty(arc_status_clean))
            {
                this.mavnet.SendArcMessage(MAV_SEVERITY.WARNING, arc_status_clean);
            }

            if (!string.IsNullOrEmpty(arc_status_clean))
            {
                this.log.Warn(arc_status_clean);
            }

        }

        /// <summary>
        /// Handler function for the mission_request, only answers if the target system is the connected arc drone. 
        /// </summary>
        /// <param name="msg">MAVLink mavlink_mission_request_t msg</param>
        private void process_mission_request(MavnetMessage msg)
        {
            // The INT variant is matched first. Either form is answered only when addressed to
            // this node's GCS id.
            if (msg.payload is mavlink_mission_request_int_t request_int)
            {
                if (request_int.target_system == this.mavnet.melneMexGCSId)
                    apm_mission_manager.Process_mission_request(request_int);
                return;
            }

            var request = msg.payload as mavlink_mission_request_t;
            if (request.target_system != this.mavnet.melneMexGCSId)
            {
                return;
            }

            apm_mission_manager.Process_mission_request(request);
        }


        /// <summary>
        /// Handler function for the MAVNet commands.
        /// </summary>
        /// <param name="source">source addr</param>
        /// <param name="msg">received MAVLink MAVNet command msg (ARC)</param>
        private void process_arc_command(string source, MavnetMessage msg)
        {
            // mission_sequence above 0 marks a mission item, which goes straight to the mission
            // manager without any command-sequence check.
            var arc_command = msg.payload as mavlink_mavnet_command_t;
            if (arc_command.mission_sequence > 0)
            {
                this.mission_manager.process_mission_item(arc_command);
            }
            else
            {
                // nextCommandSequence derives the expected next sequence from the current one and
                // the command. A mismatch rejects the command and leaves all state unchanged.
                var rc = MavnetCore.ArcCommands.nextCommandSequence(this.command_sequence, arc_command);
                if (rc != arc_command.command_sequence)
                {
                    this.log.Warn("MAVNet Command NOT accepted. seq={0},{1} cmd:{2}", this.command_sequence, rc, arc_command.command.ToString());
                    return;
                }

                if (this.arc_system == null)
                {
                    this.log.Warn("Warning, arc_command received before arc_system is defined.");
                }

                // Only accepted commands update command_system and command_sequence, so later
                // commands and direction-0 transfers are checked against the new value.
                this.command_system = msg.system_id;
                // side effect!
                this.command_sequence = rc;


                this.log.Debug("MAVNet Command Accepted: " + arc_command.command.ToString());

                // apply command to appropriate subsystem
                this.mission_executor.apply_arc_command(arc_command);
                this.goal_engine.apply_arc_command(arc_command);

                if (arc_command.command == MAVNET_CMD.SET_INTERVAL)
                {
                    // param1 0 changes nothing; 1 or 255 set both state intervals from param2 and
                    // param3 times 0.001, truncated. For example, 5000 gives 5 and 999 gives 0.
                    switch (arc_command.param1)
                    {
                        case 0:
                            break;
                        case 1:
                        case 255:
                            this.mavnet.cellular_state_interval = (int)(arc_command.param2 * 0.001);
                            this.mavnet.satellite_state_interval = (int)(arc_command.param3 * 0.001);
                            break;
                        default:
                            this.log.Warn("Unknown parameter to SET_INTERVAL Message");
                            break;
                    }
                }

                if (arc_command.command == MAVNET_CMD.IDENTIFY)
                {
                    this.mavnet.RegisterWithServer();
                    this.mavnet.SendArcMessage(MAV_SEVERITY.INFO, Mavnet.version);
                }

                if (arc_command.command == MAVNET_CMD.SET_COMPASS_DEC)
                {
                    // param1 is scaled by 0.01, so 250 sets COMPASS_DEC to 2.5.
                    this.arc_system.set_parameter("COMPASS_DEC", (float)(arc_command.param1 * 0.01), MAV_PARAM_TYPE.REAL32);
                }

                if (arc_command.command == MAVNET_CMD.SET_CAMERAGIMBAL_MODE)
                {
                    this.log.Debug("SET_CAMERAGIMBAL_MODE called for new mode {0}", arc_command.param1);
                    // The gimbal mode and video commands cast param1 to the matching flag enum;
                    // without a gimbal sensor they do nothing.
                    var gimbalS = SensorManager.GetInstance().GetSensorByType(SensorType.CameraGimbal) as GimbalSensor;
                    if (gimbalS != null)
                    {
                        gimbalS.set_gimbal_mode((SENSOR_CAMERAGIMBAL_MODE_FLAG)arc_command.param1);
                    }
                }
                else if (arc_command.command == MAVNET_CMD.SET_CAMERAGIMBAL_VIDEO)
                {
                    this.log.Debug("SET_CAMERAGIMBAL_VIDEO called for new mode {0}", arc_command.param1);
                    var gimbalS = SensorManager.GetInstance().GetSensorByType(SensorType.CameraGimbal) as GimbalSensor;
                    if (gimbalS != null)
                    {
                        gimbalS.set_gimbal_videomode((SENSOR_CAMERAGIMBAL_VIDEO_FLAG)arc_command.param1);
                    }
                }

            }
        }
        /// <summary>
        /// Returns 1 before a vehicle object exists, otherwise the vehicle's system id.
        /// </summary>
        public int autopilot_id
        {
            get
            {
                if (this.arc_system == null)
                {
                    // need to fake it for bootstrap
                    return 1;
                }
                return this.arc_system.system_id;
            }
        }

        /// <summary>
        /// Handler for the MAVNet mission transfer, msg are mostly relayed to the apm connected via USB/UART.
        /// </summary>
        /// <param name="source">source addr</param>
        /// <param name="msg">MAVNet Mission Transfer msg</param>
        private void process_mission_transfer(Mavnet source, MavnetMessage msg)
        {
            var mission_msg = msg.payload as mavlink_mavnet_mission_transfer_t;
            // Transfers with direction 0 must carry the last accepted command sequence; other
            // directions are passed on without that check.
            if ((mission_msg.transfer_direction == 0) && (this.command_sequence != mission_msg.command_sequence))
            {
                Utils.WriteLog("Rejected mission transfer, sequence mismatch", false);
                return;
            }

            // The link object, not the message's source string, is passed to the mission manager
            // as the source.
            this.mission_manager.process_mission_transfer_message(source, mission_msg);
        }
    }
}
