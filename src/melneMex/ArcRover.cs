/*
 * Adapts the shared ArcSystem behaviour to a ground rover. During setup it adds the rover speed
 * parameters to the checked set, requests them once the link is up, and marks parameters the rover
 * does not use as outside the parameter hash. Reported WP_SPEED values (m/s) are stored as
 * WPNAV_SPEED in cm/s and as the goal speed in 0.1 m/s units. set_speed and process_param_message
 * convert back the other way. get_state_message combines the latest cached telemetry with goal and
 * mission state into a MAVNET_STATE_ROVER message, and process_param_request and
 * process_param_message send and apply a rover parameter backup over the Mavnet link.
 */
using GeoCoordinatePortable;
using MavnetCore.Mavlink;
using static MavnetCore.Mavlink.MAVLink;
using NLog;
using System;
using static melneMex.Mavnet;
using static melneMex.mavnetConfig;
using static melneMex.Program;

namespace melneMex
{
    /// <summary>
    /// This class encapsulates the software specific features of an ArduRover ArcSystem software.
    /// </summary>
    public class ArcRover : ArcSystem
    {
        /// <summary>
        /// Used only to log errors in process_param_request and the wrong-payload case of
        /// process_param_message.
        /// </summary>
        Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Disables specific APM expected messages. Afterwards, proceeds with locating and assembling
        /// the Rover specific message set per the Mission Computer parameter file.
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="mavnet"></param>
        /// <param name="alvolia"></param>
        public ArcRover(MavnetMessage msg, Mavnet mavnet, AlvoLia alvolia) : base(mavnet, msg, alvolia) {}

        /// <summary>
        /// Sets the system name that is used as one component of the system key. Also sets specific APM parameters
        /// interested by this class.
        /// </summary>
        public override void define_check_parameters()
        {
            // process_param_message rejects every backup unless this name is exactly "rover".
            system_name = "rover";
            base.define_check_parameters();
            // Added after the base call, so CustomParams holds the base entries plus these two
            // speed parameters.
            CustomParams.Add("CRUISE_SPEED");
            CustomParams.Add("WP_SPEED");
        }

        /// <summary>
        /// Calls base class and configures the wide waypoint acceptance options in the goal_engine.
        /// </summary>
        public override void MavLinkInitiated()
        {
            // With no goal engine, the acceptance settings and the base MavLinkInitiated call are
            // both skipped. The parameter reads and hash exclusions below still run.
            if (alvolia.goal_engine != null)
            {
                // Wide acceptance is turned off, and the 30 s and 5 m limits are set alongside it.
                alvolia.goal_engine.WAYPOINT_WIDE_ACCEPT_ENABLE = false;
                alvolia.goal_engine.WAYPOINT_WIDE_ACCEPT_SEC = 30;
                alvolia.goal_engine.WAYPOINT_WIDE_ACCEPT_METERS = 5;
                base.MavLinkInitiated();
            }

            // Each name is requested on its own. A WP_SPEED reply goes through the WP_SPEED branch
            // of UpdateParam rather than being stored under its own name.
            string[] _check =
            {
                "CRUISE_SPEED",
                "WP_RADIUS",
                "WP_SPEED"
            };

            foreach (string param_id in _check) { read_param_value(param_id); }

            // Marks these parameters as excluded from the hash. Each key must already exist in
            // ArduParams for the indexer to find it.
            ArduParams["FENCE_ALT_MAX"].inHash = false;
            ArduParams["FS_RANGEFINDER"].inHash = false;
            ArduParams["FS_RANGEFINDER_ALT"].inHash = false;
            ArduParams["RTL_ALT"].inHash = false;
            ArduParams["TETHER_LENGTH_MAX"].inHash = false;
        }

        /// <summary>
        /// Calls base class and then processes vehicle specific parameters.
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        protected override bool UpdateParam(MAVLink.mavlink_param_value_t param, bool UpdateConfig = false)
        {
            // Needed only in the WP_SPEED branch, to persist WPNAV_SPEED.
            mavnetConfig configInstance = mavnetConfig.GetInstance();

            ///Update all common parameters
            if (base.UpdateParam(param, UpdateConfig))
                return true;

            // Reached only when the base did not handle the parameter. WP_SPEED arrives in m/s and
            // is stored under WPNAV_SPEED with factor 100, which matches the division by 100 in
            // set_speed and process_param_message.
            if (param.param_id == "WP_SPEED")
            {
                ArduParams["WPNAV_SPEED"].UpdateParam(param, 100, false);
                // The converted value is written to the configuration only when the caller asks
                // for it.
                if (UpdateConfig)
                    configInstance.UpdateConfig("WPNAV_SPEED", (int)ArduParams["WPNAV_SPEED"].value);

                // The goal speed is kept in 0.1 m/s units. For example, 2.54 m/s becomes 25.4,
                // which rounds to 25.
                if (alvolia.goal_engine != null)
                    alvolia.goal_engine.goal.speed = Convert.ToInt32(Math.Round(param.param_value * 10));
            }
            else if (ArduParams.ContainsKey(param.param_id))
            {
                // Other known parameters are stored unscaled, and unknown ids are ignored.
                ArduParams[param.param_id].UpdateParam(param, 1, false);
            }

            // Returns true whether or not the id was recognised.
            return true;
        }

        /// <summary>
        /// Copies nine cached parameter values into the configuration, truncating each to int.
        /// Every key must be present in ArduParams.
        /// </summary>
        public override void WriteParameters()
        {
            mavnetConfig cfg = mavnetConfig.GetInstance();
            cfg.UpdateConfig("WP_RADIUS", (int)ArduParams["WP_RADIUS"].value);
            cfg.UpdateConfig("FS_BATT_ENABLE", (int)ArduParams["FS_BATT_ENABLE"].value);
            cfg.UpdateConfig("FS_BATT_VOLTAGE", (int)ArduParams["FS_BATT_VOLTAGE"].value);
            cfg.UpdateConfig("FENCE_ENABLE", (int)ArduParams["FENCE_ENABLE"].value);
            cfg.UpdateConfig("FENCE_RADIUS", (int)ArduParams["FENCE_RADIUS"].value);
            cfg.UpdateConfig("FS_THR_ENABLE", (int)ArduParams["FS_THR_ENABLE"].value);
            cfg.UpdateConfig("WPNAV_SPEED", (int)ArduParams["WPNAV_SPEED"].value);
            cfg.UpdateConfig("MAVLINK_ENABLE", (int)ArduParams["MAVLINK_ENABLE"].value);
            cfg.UpdateConfig("FS_EKF_ACTION", (int)ArduParams["FS_EKF_ACTION"].value);
        }

        public override void set_hold_mode()
        {
            // HOLD is the rover mode that stops the vehicle in place.
            set_mode_("HOLD");
        }

        /// <summary>
        /// A ground vehicle has no landing step, so this override has no effect.
        /// </summary>
        public override void land(mavnetPosition p)
        {

        }

        public override bool is_ground_system { get { return true; } }

        /// <summary>
        /// The input is in cm/s, and both ArduPilot speeds are written in m/s. For example, 150
        /// cm/s sends 1.5 to each parameter.
        /// </summary>
        public override void set_speed(float speed_cm_sec)
        {
            set_parameter("WP_SPEED", speed_cm_sec / 100f, MAVLink.MAV_PARAM_TYPE.UINT16);
            set_parameter("CRUISE_SPEED", speed_cm_sec / 100f, MAVLink.MAV_PARAM_TYPE.UINT16);

            // The goal speed is updated locally without waiting for the parameter echo. It is
            // truncated to 0.1 m/s units, so 155 cm/s becomes 15.
            alvolia.goal_engine.goal.speed = (int)(speed_cm_sec / 10f);
        }

        public override void go_to(float lat, float lon, float alt)
        {
            // Guided mode is ensured first, because a MISSION_ITEM with current = 2 is ArduPilot's
            // guided "fly to" request rather than a stored mission item.
            ensure_guided_mode();

            var msg = new MavnetMessage();
            // With the GLOBAL frame, lat and lon are degrees and z is altitude above mean sea
            // level.
            var _message = new MAVLink.mavlink_mission_item_t()
                {
                    target_system = (byte)system_id,
                    target_component = 0,  // "All Components"
                    seq = 0,
                    frame = MAVLink.MAV_FRAME.GLOBAL,
                    command = MAVLink.MAV_CMD.NAV_WAYPOINT,
                    current = 2,
                    autocontinue = 0,
                    param1 = 0,
                    param2 = 0,
                    param3 = 0,
                    param4 = 0,
                    x = lat,
                    y = lon,
                    z = alt
                };
            // The packet is built with sender system id 255, not mavnet.MySysID as in
            // process_param_request.
            var binMsg = msg.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.MISSION_ITEM, _message, 255);
            mavnet.SendToAPM(binMsg);
        }

        public override MavnetCore.Mavlink.MavnetMessage get_state_message()
        {
            // Any exception while assembling the state is logged below, and null is returned so
            // the caller can try again later.
            try
            {
                // Each lookup is null when no message of that type is cached. The code below then
                // fills zeros or leaves the field at its default.
                var heartbeat = get_message(typeof(MAVLink.mavlink_heartbeat_t)) as MAVLink.mavlink_heartbeat_t;
                var vfr_hud = get_message(typeof(MAVLink.mavlink_vfr_hud_t)) as MAVLink.mavlink_vfr_hud_t;
                var global_position_int = get_message(typeof(MAVLink.mavlink_global_position_int_t)) as MAVLink.mavlink_global_position_int_t;
                var gps_raw = get_message(typeof(MAVLink.mavlink_gps_raw_int_t)) as MAVLink.mavlink_gps_raw_int_t;
                var sys_status = get_message(typeof(MAVLink.mavlink_sys_status_t)) as MAVLink.mavlink_sys_status_t;
                var ekf = get_message(typeof(MAVLink.mavlink_ekf_status_report_t)) as MAVLink.mavlink_ekf_status_report_t;
                var attitude = get_message(typeof(MAVLink.mavlink_attitude_t)) as MAVLink.mavlink_attitude_t;
                var home = get_message(typeof(MAVLink.mavlink_home_position_t)) as MAVLink.mavlink_home_position_t;
                var sonar = get_message(typeof(MAVLink.mavlink_rangefinder_t)) as MAVLink.mavlink_rangefinder_t;
                var system_time = get_message(typeof(MAVLink.mavlink_system_time_t)) as MAVLink.mavlink_system_time_t;

                // With no goal engine, the method returns null without writing a log entry.
                if (alvolia.goal_engine == null)
                    return null;
                var state = alvolia.goal_engine.goal;

                // The interval values are multiplied by 1000, so 30 becomes 30000. time_usec falls
                // back to the local clock when no SYSTEM_TIME message is cached. The speed is cast
                // to a byte, so goal speeds above 255 wrap around.
                var payload = new MAVLink.mavlink_mavnet_state_rover_t()
                {
                    system_temperature = temperature,
                    system_type = system_type,
                    command_sequence = alvolia.command_sequence,
                    state_sequence = mavnet.ReadIncrementSequence(),
                    subscription = (byte)(alvolia.goal_engine?.follow_target_system_id).Value,
                    interval_cell = mavnet.cellular_state_interval * 1000,
                    interval_sat = mavnet.satellite_state_interval * 1000,
                    time_usec = system_time == null ? Utils.epoch_usec() : system_time.time_unix_usec,
                    pause = state.pause ? (byte)1 : (byte)0,
                    speed = (byte)state.speed,
                    param_hash = MavnetParams.ArcParameters.hashParameter(arcParamDictToParamDict(ArduParams)),
                };

                // Degrees are scaled to integer 1e-7 degree units, so 47.1234567 becomes
                // 471234567, and altitude is multiplied by 1000. With no destination, all three
                // fields are zero.
                if (state.destination != null)
                {
                    payload.destination_latitude = (int)(state.destination.lat * 10000000);
                    payload.destination_longitude = (int)(state.destination.lon * 10000000);
                    payload.destination_altitude_ahl = (int)(state.destination.alt * 1000);
                }
                else
                {
                    payload.destination_latitude = 0;
                    payload.destination_longitude = 0;
                    payload.destination_altitude_ahl = 0;
                }

                // The target position uses the same scaling as the destination and is zeroed when
                // absent.
                if (state.target_position != null)
                {
                    payload.target_latitude = (int)(state.target_position.lat * 10000000);
                    payload.target_longitude = (int)(state.target_position.lon * 10000000);
                    payload.target_altitude_ahl = (int)(state.target_position.alt * 1000);
                }
                else
                {
                    payload.target_latitude = 0;
                    payload.target_longitude = 0;
                    payload.target_altitude_ahl = 0;
                }

                // HOME_POSITION fields are already MAVLink integer units, so they are copied
                // unscaled.
                if (home != null)
                {
                    payload.home_latitude = home.latitude;
                    payload.home_longitude = home.longitude;
                    payload.home_altitude_amsl = home.altitude;
                }
                else
                {
                    payload.home_latitude = 0;
                    payload.home_longitude = 0;
                    payload.home_altitude_amsl = 0;
                }

                payload.mission_active = alvolia.mission_executor.active ? (byte)1 : (byte)0;
                // An all-zero 16-byte id means there is no active mission. An upload value of -1
                // means nothing is staged; otherwise it carries the staged mission's percent
                // complete.
                payload.mission_id = (alvolia.mission_manager.active_mission == null) ? new byte[16] : alvolia.mission_manager.active_mission.hash;
                payload.mission_upload = (alvolia.mission_manager.staged_mission == null) ? (sbyte)(-1) : (sbyte)alvolia.mission_manager.staged_mission.percent_complete;
                payload.mission_delay = alvolia.mission_executor.delay_time_remaining;
                payload.mission_sequence = (ushort)alvolia.mission_executor.sequence;
                payload.transmit_interface = mavnetCommMgr.GetInstance().CurrentCOMMMode;
                // Line-of-sight signal strength is always reported as -1.
                payload.los_rssi = -1;
                payload.cellular_rssi = mavnetCommMgr.GetInstance().GetRSSI(mavnetCommMgr.Destinations.Cellular);
                payload.satellite_rssi = mavnetCommMgr.GetInstance().GetRSSI(mavnetCommMgr.Destinations.Satellite);

                // The DISENGAGED bit mirrors is_disengaged on every build.
                if (is_disengaged)
                    payload.flags |= MAVLink.ASSET_STATE_FLAG.DISENGAGED;
                else
                    payload.flags &= ~MAVLink.ASSET_STATE_FLAG.DISENGAGED;

                // Without a heartbeat, the mode and status fields keep their defaults.
                if (heartbeat != null)
                {
                    payload.base_mode = heartbeat.base_mode;
                    payload.custom_mode = heartbeat.custom_mode;
                    payload.system_status = heartbeat.system_status;
                }

                // Fused position is preferred, but a 0,0 value is treated as no fix, and the raw
                // GPS fix is used instead. If neither is available, lat and lon stay at their
                // defaults.
                if (global_position_int != null && !(global_position_int.lat == 0 && global_position_int.lon == 0))
                {
                    payload.latitude = global_position_int.lat;
                    payload.longitude = global_position_int.lon;
                }
                else
                {
                    if (gps_raw != null)
                    {
                        payload.latitude = gps_raw.lat;
                        payload.longitude = gps_raw.lon;
                    }
                }

                // Altitude comes only from GLOBAL_POSITION_INT (millimetres AMSL) and is 0 when
                // that message is missing.
                payload.altitude_amsl = global_position_int != null ? global_position_int.alt : 0;

                if (vfr_hud != null)
                {
                    payload.heading = vfr_hud.heading;
                    payload.groundspeed = vfr_hud.groundspeed;
                }

                if (gps_raw != null)
                {
                    payload.gps_fix_type = gps_raw.fix_type;
                    payload.gps_satellites_visible = gps_raw.satellites_visible;
                }

                payload.voltage_battery = sys_status != null ? sys_status.voltage_battery : (ushort)0;
                // Battery remaining comes from the inherited battery_remaining field, not from
                // SYS_STATUS.
                payload.battery_remaining = battery_remaining; // Yes, overload this value

                // The message is returned rather than sent, and it is addressed from this node's
                // own system id.
                var msg = new MavnetMessage()
                {
                    payload = payload,
                    component_id = 0,
                    system_id = (byte)mavnet.MySysID,
                    message_id = (uint)MAVLink.MAVLINK_MSG_ID.MAVNET_STATE_ROVER
                };
                return msg;
            }
            catch
            {
                Utils.WriteLog("Missing some values needed to build state, will try again later...", true);
            }
            return null;
        }

        /// <summary>
        /// Transmits the backup copy of the vehicle specific parameters. Locally defined MavnetCore.Mavlink.MAVLink specific Assembly.
        /// </summary>
        internal override void process_param_request(MavnetMessage msg)
        {
            try
            {
                // Each cached value is truncated to the width of its payload field. A missing key
                // throws, which is caught below, and nothing is sent in that case.
                var param = new MAVLink.mavlink_mavnet_param_rover_t()
                {
                    wp_radius = (UInt16)ArduParams["WP_RADIUS"].value,
                    fs_batt_enable = (byte)ArduParams["FS_BATT_ENABLE"].value,
                    fs_batt_voltage = (UInt16)ArduParams["FS_BATT_VOLTAGE"].value,
                    fence_enable = (byte)ArduParams["FENCE_ENABLE"].value,
                    fence_radius = (UInt16)ArduParams["FENCE_RADIUS"].value,
                    fs_thr_enable = (byte)ArduParams["FS_THR_ENABLE"].value,
                    wpnav_speed = (UInt16)ArduParams["WPNAV_SPEED"].value,
                    fs_ekf_action = (byte)ArduParams["FS_EKF_ACTION"].value,
                    batt_num_cells = (byte)ArduParams["BATT_NUM_CELLS"].value,
                    mavlink_enable = (byte)ArduParams["MAVLINK_ENABLE"].value,
                    rally_point_1_latitude = (int)ArduParams["RALLY_POINT_1_LATITUDE"].value,
                    rally_point_1_longitude = (int)ArduParams["RALLY_POINT_1_LONGITUDE"].value,
                    rally_point_1_ahl = (short)ArduParams["RALLY_POINT_1_AHL"].value,
                    rally_point_2_latitude = (int)ArduParams["RALLY_POINT_2_LATITUDE"].value,
                    rally_point_2_longitude = (int)ArduParams["RALLY_POINT_2_LONGITUDE"].value,
                    rally_point_2_ahl = (short)ArduParams["RALLY_POINT_2_AHL"].value,
                    command_sequence = 0,
                    target_system = 0,
                };



                var paramMessage = new MavnetMessage();
                // The packet is signed with this node's system id and wrapped as an
                // arcsystem_ParamUpdate for the Mavnet comm manager.
                var binMsg = paramMessage.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.MAVNET_PARAM_ROVER, param, (byte)mavnet.MySysID);

                var mavnet_msg = new mavnetMessage(commMsgTypes.arcsystem_ParamUpdate) { binMsg = binMsg };
                mavnetCommMgr.GetInstance().SendToMavnet(mavnet_msg);  // Transmit the state...
            }
            catch (Exception e)
            {
                // The failure is logged and no reply is sent.
                log.Error("Ignoring {0} in process_param_request. {1}", e.GetType(), e.Message);
            }
        }
        /// <summary>
        /// Receives a backup copy of the vehicle specific parameters. Locally defined MavnetCore.Mavlink.MAVLink specific Assembly.
        /// Note that <see cref="CruiseSpeed"/> is changed here. However, since there is no local storage, there is extensive
        /// code in the Mission Engine (that is, <see cref="Mavnet.command_handler(object, MavnetMissionEngine.CommandArguments)"/>
        /// that is for this very purpose.
        /// </summary>
        /// <param name="msg"></param>
        internal override void process_param_message(MavnetMessage msg)
        {
            // Payloads that are not the rover parameter type, or any payload when system_name is
            // not "rover", are logged and dropped.
            if (!(msg.payload is MAVLink.mavlink_mavnet_param_rover_t) || !system_name.Equals("rover"))
            {
                log.Error("ArcRover got the wrong type of Param message!");
                return;
            }

            var param = msg.payload as MAVLink.mavlink_mavnet_param_rover_t;
            // Each field is compared with the cached value, and only values that differ are
            // written to the autopilot, so an unchanged backup sends no parameter writes.
            if (!ArduParams["WP_RADIUS"].IsEqual(param.wp_radius))
                set_parameter("WP_RADIUS", param.wp_radius, MAVLink.MAV_PARAM_TYPE.REAL32);

            // The backup field FS_BATT_ENABLE is written to the autopilot as BATT_FS_LOW_ACT.
            if (!ArduParams["FS_BATT_ENABLE"].IsEqual(param.fs_batt_enable))
                set_parameter("BATT_FS_LOW_ACT", param.fs_batt_enable, MAVLink.MAV_PARAM_TYPE.INT8);

            // Millivolts are converted to volts for BATT_LOW_VOLT, so 10500 becomes 10.5.
            if (!ArduParams["FS_BATT_VOLTAGE"].IsEqual(param.fs_batt_voltage)) // mV, as kept
                set_parameter("BATT_LOW_VOLT", (float)(param.fs_batt_voltage * 0.001), MAVLink.MAV_PARAM_TYPE.REAL32);

            if (!ArduParams["FENCE_ENABLE"].IsEqual(param.fence_enable))
                set_parameter("FENCE_ENABLE", param.fence_enable, MAVLink.MAV_PARAM_TYPE.INT8);

            if (!ArduParams["FENCE_RADIUS"].IsEqual(param.fence_radius))
                set_parameter("FENCE_RADIUS", param.fence_radius, MAVLink.MAV_PARAM_TYPE.UINT16);

            if (!ArduParams["FS_THR_ENABLE"].IsEqual(param.fs_thr_enable))
                set_parameter("FS_THR_ENABLE", param.fs_thr_enable, MAVLink.MAV_PARAM_TYPE.INT8);

            if (!ArduParams["WPNAV_SPEED"].IsEqual(param.wpnav_speed))
                ///Convert cm/s to m/s for ArduPilot. CruiseSpeed value (also set in the same method) is native which is cm/s!
            {
                // For example, 250 cm/s writes 2.5 to both WP_SPEED and CRUISE_SPEED and sets the
                // goal speed to 25.
                set_parameter("WP_SPEED", param.wpnav_speed / 100.0f, MAVLink.MAV_PARAM_TYPE.UINT16);
                set_parameter("CRUISE_SPEED", param.wpnav_speed / 100.0f, MAVLink.MAV_PARAM_TYPE.UINT16);
                alvolia.goal_engine.goal.speed = (int)(param.wpnav_speed / 10f);
            }

            if (!ArduParams["FS_EKF_ACTION"].IsEqual(param.fs_ekf_action))
                set_parameter("FS_EKF_ACTION", param.fs_ekf_action, MAVLink.MAV_PARAM_TYPE.INT8);
            // These two values are stored locally without comparison and are never written to the
            // autopilot.
            ArduParams["BATT_NUM_CELLS"].value = param.batt_num_cells;
            ArduParams["MAVLINK_ENABLE"].value = param.mavlink_enable;

            // Logged after every accepted backup, even when no parameter changed.
            Utils.WriteLog("Processed Rover Parameters", true);
        }
    }
}
