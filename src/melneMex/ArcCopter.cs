/*
 * Specializes the shared flight-system base for a multicopter autopilot. It declares which
 * autopilot parameters to track and mirrors incoming parameter values into the local parameter
 * table, the configuration store and the goal engine. It also turns goal, mission and telemetry
 * state into a compact copter state message. Commands such as hold, land, go-to and speed changes
 * become flight modes, parameter writes or mission items sent to the autopilot. Parameter edits
 * from the network arrive through process_param_message, which pushes only changed values, while
 * process_param_request answers with the current table. Most methods read the latest cached
 * telemetry through get_message, so their output depends on what has arrived so far.
 */
using MavnetCore;
using MavnetCore.Mavlink;
using static MavnetCore.Mavlink.MAVLink;
using NLog;
using Sodium;
using System;
using System.Collections.Generic;

namespace melneMex
{
    /// <summary>
    /// Copter flavour of ArcSystem; the base's mavnet connection, cached messages, ArduParams table
    /// and alvolia collaborators are used throughout.
    /// </summary>
    public class ArcCopter : ArcSystem
    {
        /// <summary>
        /// Per-class NLog logger used for copter-specific info, debug and error messages.
        /// </summary>
        NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Passes the arguments to the base in its own order (mavnet, msg, alvolia); no
        /// copter-specific setup happens here.
        /// </summary>
        public ArcCopter(MavnetMessage msg, Mavnet mavnet, AlvoLia alvolia) : base(mavnet, msg, alvolia)
        {
        }

        /// <summary>
        /// Builds the parameter set this copter tracks and picks the battery model from the
        /// configured platform.
        /// </summary>
        public override void define_check_parameters()
        {
            mavnetConfig cfg = mavnetConfig.GetInstance();
            // system_name is assigned before the base call runs, and process_param_message later
            // rejects messages unless it equals "copter".
            system_name = "copter";
            base.define_check_parameters();
            // These two are added on top of whatever the base defined, so they are requested and
            // tracked alongside the common parameters.
            CustomParams.Add("WPNAV_SPEED");  // navgation speed cm/s
            CustomParams.Add("WPNAV_RADIUS");  // waypoint radius cm
            // The platform string is lower-cased, so "Cornelia" and "CORNELIA" both match; an
            // empty or unknown value falls to the default branch.
            switch (cfg.GetConfigString("FlightPlatform", "", false).ToLower())
            {
                case "cornelia":  // for GPIO monitoring
                    platform_name = "cornelia";
                    Battery = Batteries.LipoCell;
                    // The cornelia platform fixes the cell count at 6 locally, without writing it
                    // to the configuration or the autopilot.
                    ArduParams["BATT_NUM_CELLS"].UpdateParam(6, false, false);
                    break;
                case "simulator":
                    platform_name = "simulator";
                    Battery = Batteries.WallPower;
                    break;
                default:
                    platform_name = "unknown";
                    Battery = Batteries.LipoCell;
                    break;
            }

            // Runs after the platform switch, so on Windows the cell count ends at 2 even when the
            // platform is cornelia, and the simulated battery voltage is also tracked.
            if (OperatingSystem.IsWindows())
            {
                CustomParams.Add("SIM_BATT_VOLTAGE");
                ArduParams["BATT_NUM_CELLS"].UpdateParam(2, false, false);
            }
        }

        /// <summary>
        /// Called once the MAVLink link is up; it prepares the goal engine and then asks the
        /// autopilot for the copter navigation parameters.
        /// </summary>
        public override void MavLinkInitiated()
        {
            if (alvolia.goal_engine != null)
            {
                // Wide waypoint acceptance is switched off before the base initialisation runs;
                // when goal_engine is null the base initialisation is skipped entirely and only an
                // error is logged.
                alvolia.goal_engine.WAYPOINT_WIDE_ACCEPT_ENABLE = false;
                base.MavLinkInitiated();
            }
            else
                log.Error("MavLinkInitiated called without goal_engine");

            // These reads are issued even when goal_engine is null; the replies come back through
            // UpdateParam.
            string[] queryparams = { "WPNAV_SPEED", "RTL_ALT", "WPNAV_RADIUS"};
            foreach (string param in queryparams)
                read_param_value(param);
        }

        /// <summary>
        /// Handles a PARAM_VALUE reply. The base gets the first chance, and only parameters it does
        /// not claim reach the copter switch; the method reports the parameter as handled in every
        /// case.
        /// </summary>
        protected override bool UpdateParam(mavlink_param_value_t param, bool UpdateConfig = false)
        {
            mavnetConfig cfg = mavnetConfig.GetInstance();
            if (base.UpdateParam(param, UpdateConfig))
                return true;

            switch (param.param_id)
            {
                case "WPNAV_SPEED":  // AC_WPNav.cpp#L206      AC_WPNav::set_speed_xy(float speed_cms)
                    // Besides storing the value, the goal speed is derived as value × 0.1 rounded,
                    // e.g. 500 → 50, so the goal engine and the state message track the
                    // autopilot's navigation speed.
                    this.ArduParams["WPNAV_SPEED"].UpdateParam(param, 1f, UpdateConfig);
                    if (alvolia.goal_engine != null)
                        alvolia.goal_engine.goal.speed = Convert.ToInt32(Math.Round(param.param_value * 0.1));
                    break;
                case "WPNAV_RADIUS":  // radius of waypoints in cm
                    // The autopilot name WPNAV_RADIUS is stored under the local key WP_RADIUS,
                    // which is the key the rest of this class reads and writes.
                    this.ArduParams["WP_RADIUS"].UpdateParam(param, 1f, UpdateConfig);
                    break;
                case "RTL_ALT":
                    this.ArduParams["RTL_ALT"].UpdateParam(param, 1f, UpdateConfig);
                    break;
                default:
                    // Unknown ids that still exist in the table are stored without touching the
                    // configuration, whatever UpdateConfig says; ids not in the table are ignored.
                    if (ArduParams.ContainsKey(param.param_id))
                        ArduParams[param.param_id].UpdateParam(param, 1f, false);
                    break;
            }

            return true;
        }

        /// <summary>
        /// Copies twelve tracked parameter values into the persistent configuration, each converted
        /// to int.
        /// </summary>
        public override void WriteParameters()
        {
            mavnetConfig cfg = mavnetConfig.GetInstance();
            cfg.UpdateConfig("WP_RADIUS", (int)ArduParams["WP_RADIUS"].value);
            cfg.UpdateConfig("FS_BATT_ENABLE", (int)ArduParams["FS_BATT_ENABLE"].value);
            cfg.UpdateConfig("FS_BATT_VOLTAGE", (int)ArduParams["FS_BATT_VOLTAGE"].value);
            cfg.UpdateConfig("FENCE_ENABLE", (int)ArduParams["FENCE_ENABLE"].value);
            cfg.UpdateConfig("FENCE_ALT_MAX", (int)ArduParams["FENCE_ALT_MAX"].value);
            cfg.UpdateConfig("FENCE_RADIUS", (int)ArduParams["FENCE_RADIUS"].value);
            cfg.UpdateConfig("RTL_ALT", (int)ArduParams["RTL_ALT"].value);
            cfg.UpdateConfig("FS_THR_ENABLE", (int)ArduParams["FS_THR_ENABLE"].value);
            cfg.UpdateConfig("WPNAV_SPEED", (int)ArduParams["WPNAV_SPEED"].value);
            cfg.UpdateConfig("MAVLINK_ENABLE", (int)ArduParams["MAVLINK_ENABLE"].value);
            cfg.UpdateConfig("TETHER_LENGTH_MAX", (int)ArduParams["TETHER_LENGTH_MAX"].value);
            cfg.UpdateConfig("FS_EKF_ACTION", (int)ArduParams["FS_EKF_ACTION"].value);
        }

        /// <summary>
        /// BRAKE mode stops the copter and holds position in the air.
        /// </summary>
        public override void set_hold_mode()
        {
            set_mode_("BRAKE");    // pauses in air
        }

        /// <summary>
        /// With no target the copter simply returns to launch; otherwise it replaces the autopilot
        /// mission with a two-item waypoint-then-land plan at the target and starts it.
        /// </summary>
        public override void land(mavnetPosition p)
        {
            if (p == null)
            {
                set_mode_("RTL");
                return;
            }

            // Both come from the latest cached telemetry; the current relative altitude sets the
            // approach height.
            var pos = get_message(typeof(mavlink_global_position_int_t)) as mavlink_global_position_int_t;
            var home = get_message(typeof(mavlink_home_position_t)) as mavlink_home_position_t;

            var mission_items = new List<mavlink_mission_item_int_t>();

            // Guided mode is requested and the old mission is cleared before the new one is
            // loaded, and the mission manager's state is reset to CLEAR to match.
            ensure_guided_mode();
            alvolia.apm_mission_manager.Send_mission_clear();
            alvolia.apm_mission_manager.current_state = APMMissionState.CLEAR;

            // relative_alt is in millimetres, so 40000 becomes a loiter height of 40.0 m.
            double cur_alt = (double)pos.relative_alt / 1000.0;
            log.Info("Copter Targeted Land: LoiterAlt:{0} GroundAlt:{1} HomeAlt:{2}", cur_alt, p.GroundASL, (home?.altitude / 1000.0));

            // Only a valid positive target ground altitude with a known home is used; a NaN or
            // zero ground altitude keeps the current height unchanged.
            if ((!double.IsNaN(p.GroundASL)) && (p.GroundASL > 0) && (home != null))
            {
                // Raises the relative-altitude waypoint when the target ground is above home,
                // keeping the same clearance over the target. Example: GroundASL 120, home 100000
                // mm → offset 20, loiter 40 → 60 m. Ground lower than home leaves the height as
                // is.
                double GroundOffset = p.GroundASL - (double)(home?.altitude / 1000.0);
                if (GroundOffset > 0)
                {
                    cur_alt += GroundOffset;
                    log.Info("QPlane Targeted Land (GROUND OFFSET): LoiterAlt:{0}  Ground Offset:{1}", cur_alt, GroundOffset);
                }
            }

            // First item flies to the target at the computed height and continues automatically to
            // the next item.
            var item1_loiter = new mavlink_mission_item_int_t
            {
                target_system = (byte)system_id,
                target_component = 1,
                seq = 1,
                frame = MAV_FRAME.GLOBAL_RELATIVE_ALT,
                command = MAV_CMD.NAV_WAYPOINT,
                current = 1,
                autocontinue = 1,
                param1 = 0,      // Hold Time
                param2 = 0,
                param3 = 0,
                param4 = 0,
                x = p.LatitudeScaled(),
                y = p.LongitudeScaled(),
                z = (float)cur_alt,
                mission_type = MAV_MISSION_TYPE.MISSION
            };

            mission_items.Add(item1_loiter);
            
            // Second item lands at the same point; autocontinue 0 makes it the end of the plan,
            // and param1 = 1 asks for precision landing.
            var item2_land = new mavlink_mission_item_int_t
            {
                target_system = (byte)system_id,
                target_component = 1,
                seq = 2,
                frame = MAV_FRAME.GLOBAL_RELATIVE_ALT,
                command = MAV_CMD.NAV_LAND,
                current = 1,
                autocontinue = 0,
                param1 = 1,   // Precision (if available)
                param2 = 0,
                param3 = 0,
                param4 = 0,
                x = p.LatitudeScaled(),
                y = p.LongitudeScaled(),
                z = 25,
                mission_type = MAV_MISSION_TYPE.MISSION
            };

            mission_items.Add(item2_land);

            // Uploads the two items as a normal mission and starts it once loaded.
            alvolia.apm_mission_manager.Load_Mission(this, mission_items, MAV_MISSION_TYPE.MISSION, /*start_after = */ true);
        }

        /// <summary>
        /// The value is in cm/s; it goes to the base first and is then written to the autopilot's
        /// WPNAV_SPEED as a UINT16 parameter.
        /// </summary>
        public override void set_speed(float speed_cm_sec)
        {
            log.Info("Changing Speed to {0}", speed_cm_sec);
            base.set_speed(speed_cm_sec);
            set_parameter("WPNAV_SPEED", speed_cm_sec, MAV_PARAM_TYPE.UINT16);
        }


        /// <summary>
        /// Sends a single guided-mode target straight to the autopilot instead of uploading a
        /// mission.
        /// </summary>
        public override void go_to(float lat, float lon, float alt)
        {
            ensure_guided_mode();
            var msg = new MavnetMessage();
            // With current = 2 the autopilot treats this MISSION_ITEM as a guided go-to target,
            // not a mission entry, so seq 0 does not disturb any stored mission; sysid 255 and
            // compid 0 mark the sender.
            var packet = msg.GenerateMAVLinkPacket(MAVLINK_MSG_ID.MISSION_ITEM, new mavlink_mission_item_t
            {
                target_system = (byte)system_id,
                target_component = 1,
                seq = 0,
                frame = MAV_FRAME.GLOBAL_RELATIVE_ALT,
                command = MAV_CMD.NAV_WAYPOINT,
                current = 2,
                autocontinue = 0,
                param1 = 0,      // Hold Time
                param2 = 0,
                param3 = 0,
                param4 = 0,
                x = lat,
                y = lon,
                z = alt
            }, 255, 0);
            mavnet.SendToAPM(packet);
        }

        /// <summary>
        /// Assembles the copter state message from goal, mission, link and cached telemetry state.
        /// Any exception makes it log and return null, so callers must handle a missing message.
        /// </summary>
        public override MavnetMessage get_state_message()
        {
            try
            {

                // Each cached message may be null if it has not yet arrived; the fields below fall
                // back to zero or to other sources in that case.
                var heartbeat = get_message(typeof(mavlink_heartbeat_t)) as mavlink_heartbeat_t;
                var hud = get_message(typeof(mavlink_vfr_hud_t)) as mavlink_vfr_hud_t;
                var pos = get_message(typeof(mavlink_global_position_int_t)) as mavlink_global_position_int_t;
                var gps = get_message(typeof(mavlink_gps_raw_int_t)) as mavlink_gps_raw_int_t;
                var sys = get_message(typeof(mavlink_sys_status_t)) as mavlink_sys_status_t;
                var ekf = get_message(typeof(mavlink_ekf_status_report_t)) as mavlink_ekf_status_report_t;
                var attitude = get_message(typeof(mavlink_attitude_t)) as mavlink_attitude_t;
                var home_pos = get_message(typeof(mavlink_home_position_t)) as mavlink_home_position_t;
                var range = get_message(typeof(mavlink_rangefinder_t)) as mavlink_rangefinder_t;
                var systime = get_message(typeof(mavlink_system_time_t)) as mavlink_system_time_t;

                GoalState goal = alvolia.goal_engine.goal;
                // The time is sent in whole seconds: either the current epoch seconds or the
                // autopilot's Unix microseconds divided by 1000000. Altitudes are scaled by 1000
                // (30.0 → 30000), and the intervals are also multiplied by 1000.
                var state = new mavlink_mavnet_state_copter_t
                {
                    /* MINIMAL INFORMATION*/
                    // always include
                    system_type = this.system_type,
                    command_sequence = alvolia.command_sequence,
                    state_sequence = this.mavnet.ReadIncrementSequence(),
                    subscription = (byte)alvolia.goal_engine.follow_target_system_id,

                    // times
                    time_usec = (systime == null) ? Utils.epoch_sec() : (systime.time_unix_usec / 1000000),
                    pause = (byte)(goal.pause ? 1 : 0),
                    fly = (byte)(goal.fly ? 1 : 0),
                    speed = (byte)goal.speed,
                    immediate_altitude_ahl = (int)(goal.immediate_alt * 1000.0),
                    interval_cell = mavnet.cellular_state_interval * 1000,
                    interval_sat = mavnet.satellite_state_interval * 1000,
                    system_temperature = this.temperature,
                    param_hash = MavnetParams.ArcParameters.hashParameter(arcParamDictToParamDict(ArduParams))
                };

                // Coordinates are scaled by 1e7 into integers, e.g. 47.5 → 475000000; a missing
                // destination is reported as all zeros.
                if (goal.destination != null)
                {
                    state.destination_latitude = (int)(goal.destination.lat * 1e7);
                    state.destination_longitude = (int)(goal.destination.lon * 1e7);
                    state.destination_altitude_ahl = (int)(goal.destination.alt * 1000.0);
                }
                else
                {
                    state.destination_latitude = 0;
                    state.destination_longitude = 0;
                    state.destination_altitude_ahl = 0;
                }

                // Same scaling for the followed target position, with zeros when there is none.
                if (goal.target_position != null)
                {
                    state.target_latitude = (int)(goal.target_position.lat * 1e7);
                    state.target_longitude = (int)(goal.target_position.lon * 1e7);
                    state.target_altitude_ahl = (int)(goal.target_position.alt * 1000.0);
                }
                else
                {
                    state.target_latitude = 0;
                    state.target_longitude = 0;
                    state.target_altitude_ahl = 0;
                }

                // The autopilot's home packet is used only when present and no
                // first-arm-after-powerup state is pending; otherwise the first recorded GPS fix
                // stands in as home.
                if (home_pos != null && !FirstArmAfterPowerup)
                {    // packet has priority
                    state.home_latitude = home_pos.latitude;
                    state.home_longitude = home_pos.longitude;
                    state.home_altitude_amsl = home_pos.altitude;
                }
                else { // mavlink sometimes sent after arming
                    state.home_latitude = First_GPS.LatitudeScaled();
                    state.home_longitude = First_GPS.LongitudeScaled();
                    state.home_altitude_amsl = First_GPS.AltitudeScaled();
                }

                // When nothing is staged the upload progress is -1, and without an active mission
                // the id is 16 zero bytes.
                state.mission_active = (byte)(alvolia.mission_executor.active ? 1 : 0);
                state.mission_id = (alvolia.mission_manager.active_mission != null) ? alvolia.mission_manager.active_mission.hash : new byte[16];
                state.mission_upload = (alvolia.mission_manager.staged_mission != null) ? (sbyte)alvolia.mission_manager.staged_mission.percent_complete : (sbyte)(-1);
                state.mission_delay = alvolia.mission_executor.delay_time_remaining;
                state.mission_sequence = (ushort)alvolia.mission_executor.sequence;
                state.transmit_interface = mavnetCommMgr.GetInstance().CurrentCOMMMode;
                // No line-of-sight link quality is reported, so a fixed -1 is sent; the cellular
                // and satellite values come from the comm manager.
                state.los_rssi = -1;
                state.cellular_rssi = mavnetCommMgr.GetInstance().GetRSSI(mavnetCommMgr.Destinations.Cellular);
                state.satellite_rssi = mavnetCommMgr.GetInstance().GetRSSI(mavnetCommMgr.Destinations.Satellite);


                // The disengaged bit is explicitly set or cleared each time, so the flag always
                // reflects the current state.
                if (is_disengaged)
                    state.flags |= ASSET_STATE_FLAG.DISENGAGED;  // 1
                else
                    state.flags &= (~ASSET_STATE_FLAG.DISENGAGED);

                // Positions
                if (heartbeat != null)
                {
                    // Mode and status are copied as-is from the latest heartbeat and left at zero
                    // if none has arrived.
                    state.base_mode = heartbeat.base_mode;		                //	uint8_t	  System mode bitmap.
                    state.custom_mode = heartbeat.custom_mode;		            // uint32_t	A bitfield for use for autopilot-specific flags
                    state.system_status = heartbeat.system_status;		        //	uint8_t	System status flag.  Ardupilot:  https://github.com/ArduPilot/ardupilot/blob/3597f657d22ce61f441ffa0261e61ff730e29dfa/libraries/GCS_MAVLink/GCS_Common.cpp#L380
                }

                // A missing fused position or one at exactly 0,0 falls back to raw GPS latitude
                // and longitude; in that case both altitude fields stay at zero.
                if ((pos == null || (pos.lat == 0 && pos.lon == 0)))  // Invalid GPS position, get from raw GPS
                {
                    if (gps != null)
                    {
                        state.latitude = gps.lat;
                        state.longitude = gps.lon;
                    }
                }
                else
                {
                    state.latitude = pos.lat;      // POSITION PACKETS
                    state.longitude = pos.lon;
                    state.altitude_amsl = (pos != null) ? pos.alt : 0;
                    state.altitude_ahl = (pos != null) ? pos.relative_alt : 0;
                }

                // Asset State Required
                state.altitude_agl = (range != null) ? (int)(range.distance * 1000.0) : 0;

                // Airspeed State Required
                if (hud != null)     //  VFR_HUD: (Copter: 74) All airspeed/etc unions are multiplicating speeds directly, so this is speed in Meters/s
                {
                    // Speeds and heading come straight from VFR_HUD without rescaling.
                    state.airspeed = (hud.airspeed); // vfr_hud_t(74)->airspeed : union with .groundspeed
                    state.heading = (hud.heading);   // vfr_hud_t(74)->heading 
                    state.groundspeed = (hud.groundspeed); // vfr_hud_t(74)->airspeed_or_groundspeed.groundspeed
                }

                // Attitude State Required
                if (attitude != null)   // https://github.com/ArduPilot/ardupilot/blob/df8204fdc1b210e3d40dbca6dae40d4c02531a69/libraries/GCS_MAVLink/GCS_Common.cpp#L753
                {
                    // Radians are converted to degrees and truncated to whole degrees, e.g. 0.1
                    // rad → 5.73 → 5.
                    state.roll = (short)Utils.rad2deg(attitude.roll);      // attitude_t(30)->roll
                    state.pitch = (short)Utils.rad2deg(attitude.pitch);     // attitude_t(30)->pitch
                }

                // Platform Health Required
                if (gps != null)
                {
                    state.gps_fix_type = gps.fix_type;
                    state.gps_satellites_visible = gps.satellites_visible;
                }

                // The battery voltage from the base is narrowed to ushort for the message field.
                state.voltage_battery = (ushort)this.system_battery_voltage();   // sys_status_t(1)->voltage_battery  
                state.battery_remaining = this.battery_remaining;      // sys_status_t(1)->battery_remaining


                // Copter Health Required
                state.ekf_status_flags = ekf?.flags ?? 0;    // ekf_status_report_t(193)->flags 


                /* END OF mav_state_copter_t */

                MavnetMessage mavnetMessage = new MavnetMessage()
                {
                    component_id = 0,
                    payload = state,
                    system_id = (byte)mavnet.MySysID,
                    message_id = (uint)MAVLINK_MSG_ID.MAVNET_STATE_COPTER
                };

                return mavnetMessage;
            }
            catch (Exception ex)
            {
                Utils.WriteLog("Error, unable to build state, " + ex.Message, false);
                return null;
            }
        }

        /// <summary>
        /// Replies to a parameter request with the copter's current parameter table, packed into
        /// one MAVNET_PARAM_COPTER packet.
        /// </summary>
        internal override void process_param_request(MavnetMessage msg)
        {
            try
            {
                // Every field is narrowed to its message type; any exception raised while filling
                // the fields is caught below, and no reply is sent.
                mavlink_mavnet_param_copter_t param = new mavlink_mavnet_param_copter_t()
                {
                    wp_radius = (ushort)this.ArduParams["WP_RADIUS"].value,
                    fs_batt_enable = (byte)this.ArduParams["FS_BATT_ENABLE"].value,
                    fs_batt_voltage = (ushort)this.ArduParams["FS_BATT_VOLTAGE"].value,
                    fence_enable = (byte)this.ArduParams["FENCE_ENABLE"].value,
                    fence_alt_max = (ushort)this.ArduParams["FENCE_ALT_MAX"].value,
                    fence_radius = (ushort)this.ArduParams["FENCE_RADIUS"].value,
                    rtl_alt = (ushort)this.ArduParams["RTL_ALT"].value,
                    fs_thr_enable = (byte)this.ArduParams["FS_THR_ENABLE"].value,
                    wpnav_speed = (ushort)this.ArduParams["WPNAV_SPEED"].value,
                    fs_ekf_action = (byte)this.ArduParams["FS_EKF_ACTION"].value,
                    fs_rangefinder = (byte)this.ArduParams["FS_RANGEFINDER"].value,
                    fs_rangefinder_alt = (ushort)this.ArduParams["FS_RANGEFINDER_ALT"].value,
                    batt_num_cells = (byte)this.ArduParams["BATT_NUM_CELLS"].value,
                    mavlink_enable = (byte)this.ArduParams["MAVLINK_ENABLE"].value,
                    tether_length_max = (uint)this.ArduParams["TETHER_LENGTH_MAX"].value,
                    rally_point_1_latitude = (int)this.ArduParams["RALLY_POINT_1_LATITUDE"].value,
                    rally_point_1_longitude = (int)this.ArduParams["RALLY_POINT_1_LONGITUDE"].value,
                    rally_point_1_ahl = (short)this.ArduParams["RALLY_POINT_1_AHL"].value,
                    rally_point_2_latitude = (int)this.ArduParams["RALLY_POINT_2_LATITUDE"].value,
                    rally_point_2_longitude = (int)this.ArduParams["RALLY_POINT_2_LONGITUDE"].value,
                    rally_point_2_ahl = (short)this.ArduParams["RALLY_POINT_2_AHL"].value,
                    command_sequence = 0,
                    target_system = 0
                };

                log.Debug("Processing Copter Param Request");
                MavnetMessage paramMessage = new MavnetMessage();
                byte[] msgbytes = paramMessage.GenerateMAVLinkPacket
                (
                    msgid: MAVLink.MAVLINK_MSG_ID.MAVNET_PARAM_COPTER,
                    data: param,
                    sysid: (byte)this.mavnet.MySysID,
                    compid: 0,
                    seq: -1
                );
                // Sent over the comm manager as a parameter-update message, not to the autopilot.
                mavnetCommMgr.GetInstance().SendToMavnet(new mavnetMessage(commMsgTypes.arcsystem_ParamUpdate) { binMsg = msgbytes });
            }
            catch (Exception ex)
            {
                // Errors are logged with their type and then ignored, so the requester simply gets
                // no answer.
                log.Error("Ignoring {0} in process_param_request. {1}", ex.GetType(), ex.Message);
            }
        }

        /// <summary>
        /// Applies a parameter set received from the network: changed values are forwarded to the
        /// autopilot, and the rest are stored only locally.
        /// </summary>
        internal override void process_param_message(MavnetMessage msg)
        {
            // Both the payload type and the system name must match; otherwise the message is
            // dropped after an error log.
            if (!(msg.payload is mavlink_mavnet_param_copter_t) || !this.system_name.Equals("copter"))
            {
                log.Error("ArcCopter got the wrong type of Param message!");
                return;
            }

            mavlink_mavnet_param_copter_t param = msg.payload as mavlink_mavnet_param_copter_t;
            // Only values that differ from the local table are written, which avoids needless
            // autopilot parameter traffic. The local WP_RADIUS maps to the autopilot's
            // WPNAV_RADIUS.
            if (this.ArduParams["WP_RADIUS"].IsEqual(param.wp_radius) == false)
            {
                this.set_parameter("WPNAV_RADIUS", param.wp_radius, MAV_PARAM_TYPE.REAL32);
            }

            if (this.ArduParams["FS_BATT_ENABLE"].IsEqual(param.fs_batt_enable) == false)
            {
                // The local FS_BATT_ENABLE value is written to the autopilot as BATT_FS_LOW_ACT.
                this.set_parameter("BATT_FS_LOW_ACT", param.fs_batt_enable, MAV_PARAM_TYPE.INT8);
            }

            if (this.ArduParams["FS_BATT_VOLTAGE"].IsEqual(param.fs_batt_voltage) == false) // mV, as kept
            {
                // Kept locally in millivolts but written in volts, e.g. 21000 → 21.0 for
                // BATT_LOW_VOLT.
                this.set_parameter("BATT_LOW_VOLT", (float)(param.fs_batt_voltage * 0.001), MAV_PARAM_TYPE.REAL32);
            }
            if (this.ArduParams["FENCE_ENABLE"].IsEqual(param.fence_enable) == false)
            {
                this.set_parameter("FENCE_ENABLE", param.fence_enable, MAV_PARAM_TYPE.INT8);
            }
            if (this.ArduParams["FENCE_RADIUS"].IsEqual(param.fence_radius) == false)
            {
                this.set_parameter("FENCE_RADIUS", param.fence_radius, MAV_PARAM_TYPE.UINT16);
            }
            if (this.ArduParams["FENCE_ALT_MAX"].IsEqual(param.fence_alt_max) == false)
            {
                this.set_parameter("FENCE_ALT_MAX", param.fence_alt_max, MAV_PARAM_TYPE.UINT16);
            }
            if (this.ArduParams["FS_THR_ENABLE"].IsEqual(param.fs_thr_enable) == false)
            {
                this.set_parameter("FS_THR_ENABLE", param.fs_thr_enable, MAV_PARAM_TYPE.INT8);
            }
            if (this.ArduParams["WPNAV_SPEED"].IsEqual(param.wpnav_speed) == false)
            {
                // Goes through set_speed rather than set_parameter, so the base speed handling and
                // the WPNAV_SPEED write both happen.
                this.set_speed(param.wpnav_speed);
            }
            if (this.ArduParams["RTL_ALT"].IsEqual(param.rtl_alt) == false)
            {
                this.set_parameter("RTL_ALT", param.rtl_alt, MAV_PARAM_TYPE.UINT16);
            }
            if (this.ArduParams["FS_EKF_ACTION"].IsEqual(param.fs_ekf_action) == false)
            {
                this.set_parameter("FS_EKF_ACTION", param.fs_ekf_action, MAV_PARAM_TYPE.INT8);
            }

            // These five values are written straight into the local table; nothing is sent to the
            // autopilot for them.
            this.ArduParams["TETHER_LENGTH_MAX"].value = param.tether_length_max;
            this.ArduParams["BATT_NUM_CELLS"].value = param.batt_num_cells;
            this.ArduParams["MAVLINK_ENABLE"].value = param.mavlink_enable;
            this.ArduParams["FS_RANGEFINDER"].value = param.fs_rangefinder;
            this.ArduParams["FS_RANGEFINDER_ALT"].value = param.fs_rangefinder_alt;

            Utils.WriteLog(string.Format("Processed Copter Parameters"), true);
        }
    }
}
