/*
 * Adapts the generic ArcSystem to an ArduPilot plane, mainly a quadplane. It declares the plane's
 * extra parameters and translates plane parameter names reported by the autopilot into the shared
 * ArduParams keys. It turns high-level requests (hold, go to, speed, takeoff, land) into MAVLink
 * commands, mode changes or short missions handed to the mission manager, reading the latest
 * cached telemetry through get_message and returning early or falling back when a message is
 * missing. get_state_message and process_param_request pack telemetry and ArduParams into MAVNET
 * plane messages, while process_param_message pushes changed ground values to the autopilot.
 * define_check_parameters creates the plane entries that UpdateParam, is_quadplane and
 * close_to_position index by key.
 */
using CoordinateSharp;
using MavnetCore.Mavlink;
using Newtonsoft.Json;
using System.Collections.Concurrent;

using static MavnetCore.Mavlink.MAVLink;

namespace melneMex
{
    /// <summary>
    /// Uses the ArduParams table, CustomParams list, message cache and mode helpers inherited from
    /// ArcSystem, and overrides or adds the behaviour that differs for planes.
    /// </summary>
    public class ArcPlane : ArcSystem
    {
        /// <summary>
        /// Per-class NLog logger. get_state_message and the end of process_param_message report
        /// through Utils.WriteLog instead.
        /// </summary>
        private NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Only forwards to ArcSystem. The base takes the Mavnet before the message, the reverse of
        /// this constructor's order.
        /// </summary>
        public ArcPlane(MavnetMessage msg, Mavnet mavnet, AlvoLia alvolia) :
            base(mavnet, msg, alvolia)
        {
        }


        /// <summary>
        /// Builds the plane's parameter table. system_name is set before the base call, and the
        /// plane entries are assigned after it, so any entry base made under the same key is
        /// replaced by the definition here.
        /// </summary>
        public override void define_check_parameters()
        {
            mavnetConfig cfg = mavnetConfig.GetInstance();
            // process_param_message refuses plane parameter messages unless system_name is exactly
            // "plane".
            system_name = "plane";

            base.define_check_parameters();

            // Set after the base call, so it overrides whatever base chose; get_state_message
            // turns this into the TETHERED flag.
            this.is_tethered = false;

            // These are the plane-only keys that the UpdateParam switch, is_quadplane and
            // close_to_position read directly.
            ArduParams["Q_ENABLE"] = new("Q_ENABLE", 1, 0, 0, false, 0);
            ArduParams["Q_GUIDED_MODE"] = new("Q_GUIDED_MODE", 0, 0, 0, false, 0);
            ArduParams["Q_OPTIONS"] = new("Q_OPTIONS", 0, 0, 0, false, 0);

            ArduParams["Q_RTL_MODE"] = new("Q_RTL_MODE", 0, 0, 0, false, 0);
            // Every reader divides VTOL_TRANSITION_ALT's value by 100 to get metres, so a value of
            // 5000 reads as 50 m.
            ArduParams["VTOL_TRANSITION_ALT"] = new("VTOL_TRANSITION_ALT", 5000f, 0, 0, true, ParamValues.DefaultEpsilon);
            ArduParams["RTL_RADIUS"] = new("RTL_RADIUS", 0, 0, 0, false, 0);
            ArduParams["WP_LOITER_RAD"] = new("WP_LOITER_RAD", 0, 0, 0, false, 0);


            // Several of these autopilot names (Q_WP_SPEED, ALT_HOLD_RTL, Q_RTL_ALT, THR_FAILSAFE)
            // have no ArduParams key of their own. UpdateParam folds them into WPNAV_SPEED,
            // RTL_ALT, VTOL_TRANSITION_ALT and FS_THR_ENABLE.
            this.CustomParams.Add("Q_ENABLE");
            this.CustomParams.Add("Q_OPTIONS");
            this.CustomParams.Add("Q_GUIDED_MODE");
            this.CustomParams.Add("Q_WP_SPEED");
            this.CustomParams.Add("Q_RTL_ALT");
            this.CustomParams.Add("ALT_HOLD_RTL");
            this.CustomParams.Add("TKOFF_ALT");
            this.CustomParams.Add("Q_WP_RADIUS");
            this.CustomParams.Add("THR_FAILSAFE");
            this.CustomParams.Add("Q_RTL_MODE");
            this.CustomParams.Add("WP_LOITER_RAD");
            this.CustomParams.Add("RTL_RADIUS");

            // The FlightPlatform config entry is compared lower-cased, so its case in the config
            // does not matter. An empty or unrecognised value selects "unknown" with the LipoCell
            // battery model.
            switch (cfg.GetConfigString("FlightPlatform", "", false).ToLower())
            {
                case "supervolo":
                    // platform_name is checked again in get_state_message, where "supervolo"
                    // switches battery reporting to the SuperVolo sensor.
                    platform_name = "supervolo";
                    Battery = Batteries.SuperVolo;
                    //"BATT_NUM_CELLS" param is ignored when using supervolo
                    ArduParams["BATT_NUM_CELLS"].UpdateParam(1, false);
                    break;
                case "vtoltrainer":
                    platform_name = "vtoltrainer";
                    Battery = Batteries.LiHV;
                    // Indexes an existing BATT_NUM_CELLS entry rather than adding one, so it
                    // relies on base.define_check_parameters having created it.
                    ArduParams["BATT_NUM_CELLS"].UpdateParam(1, false);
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

            // SIM_BATT_VOLTAGE is tracked only when running on Windows.
            if (OperatingSystem.IsWindows())
            {
                this.CustomParams.Add("SIM_BATT_VOLTAGE");
            }
        }

        /// <summary>
        /// Runs the plane start-up only when a goal engine exists. Without one, neither the
        /// wide-accept settings nor base.MavLinkInitiated run.
        /// </summary>
        public override void MavLinkInitiated()
        {
            if (alvolia.goal_engine != null)
            {
                // Wide waypoint acceptance is switched on with a fixed 100 m before the base call,
                // so the value is already in place while base start-up runs.
                alvolia.goal_engine.WAYPOINT_WIDE_ACCEPT_ENABLE = true;
                alvolia.goal_engine.WAYPOINT_WIDE_ACCEPT_METERS = 100;  // Plane, Copter uses the value from WP_RADIUS
                base.MavLinkInitiated();
            }
        }


        /// <summary>
        /// Folds one PARAM_VALUE from the autopilot into ArduParams and returns whether its name
        /// was recognised. The base table is tried first, and only names it rejects reach the plane
        /// switch. Most cases pass a factor of 1, and only the global-table cases pass UpdateConfig
        /// through; the plane-specific ones always pass false. A name that is neither matched nor
        /// present in ArduParams returns false.
        /// </summary>
        protected override bool UpdateParam(mavlink_param_value_t param, bool UpdateConfig = true)
        {
            mavnetConfig cfg = mavnetConfig.GetInstance();
            bool resolved = true;

            // A true from base means the name was already handled there, so the plane mapping is
            // skipped entirely.
            if (base.UpdateParam(param, UpdateConfig))
            {
                return true;
            }

            // Several cases mirror process_param_message. It writes THR_FAILSAFE, ALT_HOLD_RTL
            // and, through set_speed, Q_WP_SPEED, and when the autopilot reports those names they
            // land here and update FS_THR_ENABLE, RTL_ALT and WPNAV_SPEED.
            switch (param.param_id)
            {
                //-------------GLOBAL PARAM TABLE-----------------------
                case "Q_WP_SPEED": //  Asset WPNAV_SPEED (CM/SEC)
                    ArduParams["WPNAV_SPEED"].UpdateParam(param, 1, UpdateConfig);
                    break;
                case "ALT_HOLD_RTL":// Asset RTL_ALT (CM) Always in Altitude frame set to zero for loiter altitude frame
                    ArduParams["RTL_ALT"].UpdateParam(param, 1, UpdateConfig);
                    break;
                case "Q_RTL_ALT":
                    // This is the only case passing a factor of 100, matching the divide-by-100
                    // that every reader of VTOL_TRANSITION_ALT applies; for example, a stored 1500
                    // reads as 15 m.
                    ArduParams["VTOL_TRANSITION_ALT"].UpdateParam(param, 100, UpdateConfig);  // This is actually a different parameter in the FP2 than it is on the F9P (useful but takes extra handling)
                    break;
                case "Q_RTL_MODE":
                    ArduParams["Q_RTL_MODE"].UpdateParam(param, 1, UpdateConfig);
                    break;
                //------Specific

                case "Q_ENABLE":
                    // Stored without a config update, then checked. A value of 0 is only logged as
                    // an error, and the name is still reported as resolved.
                    ArduParams["Q_ENABLE"].UpdateParam(param, 1, false);
                    if (ArduParams["Q_ENABLE"].value == 0)
                    {
                        log.Error("Quad Plane mode is not ENABLED. - MAVNet has not been tested in this mode!");
                    }
                    break;

                case "Q_OPTIONS":
                    ArduParams["Q_OPTIONS"].UpdateParam(param, 1, false);
                    break;

                case "Q_GUIDED_MODE":
                    ArduParams["Q_GUIDED_MODE"].UpdateParam(param, 1, false);
                    break;

                case "THR_FAILSAFE": // Asset FS_THR_ENABLE
                    ArduParams["FS_THR_ENABLE"].UpdateParam(param, 1, UpdateConfig);
                    break;
                case "RTL_RADIUS": //QRTL uses radius of QRTL_RADIUS in meters. If set to 0 uses WP_LOITER_RAD to determine loiter circle
                    ArduParams["RTL_RADIUS"].UpdateParam(param, 1, false);
                    break;
                case "WP_LOITER_RAD":
                    ArduParams["WP_LOITER_RAD"].UpdateParam(param, 1, false);
                    break;
                default:
                    // Any other name that already has an ArduParams entry is stored under its own
                    // key with factor 1 and no config update.
                    if (ArduParams.ContainsKey(param.param_id))
                    {
                        ArduParams[param.param_id].UpdateParam(param, 1, false);
                    }
                    else
                    {
                        // Nothing is stored for this name, and the caller gets false.
                        resolved = false;
                    }
                    break;
            }

            return resolved;
        }

        /// <summary>
        /// Holds position by issuing a guided go_to at the current fix and current height above
        /// home. If no GLOBAL_POSITION_INT is cached, nothing is sent.
        /// </summary>
        public override void set_hold_mode()
        {
            float lat, lon;

            mavlink_global_position_int_t gp = get_message(typeof(mavlink_global_position_int_t)) as mavlink_global_position_int_t;

            if (gp == null)
            {
                return;
            }

            // A position of 0,0 is treated as having no fix and is replaced by GPS_RAW_INT. The
            // altitude still comes from GLOBAL_POSITION_INT's relative_alt.
            if (gp.lat == 0 && gp.lon == 0)
            {
                // Look for the first GPS position
                mavlink_gps_raw_int_t gps = get_message(typeof(mavlink_gps_raw_int_t)) as mavlink_gps_raw_int_t;

                if (gps == null)
                {
                    return;
                }

                // Both messages carry degrees times 1e7, so 473977418 becomes 47.3977418 degrees.
                lat = (float)(gps.lat * 1e-7);
                lon = (float)(gps.lon * 1e-7);
            }
            else
            {
                lat = (float)(gp.lat * 1e-7);
                lon = (float)(gp.lon * 1e-7);
            }

            // relative_alt is millimetres above home, so 30500 becomes 30.5 m.
            go_to(lat, lon, (float)(gp.relative_alt * 1e-3));
            // go_to has already recorded last_destination from the float altitude; this overwrites
            // it with the double-precision altitude from relative_alt.
            alvolia.goal_engine.goal.last_destination = new mavnetPosition(lat, lon, gp.relative_alt * 1e-3);
        }


        /// <summary>
        /// Requests guided mode, then sends a single MISSION_ITEM with current set to 2 rather than
        /// uploading a mission. x and y hold plain degrees, and z holds metres relative to home as
        /// the GLOBAL_RELATIVE_ALT frame defines.
        /// </summary>
        public override void go_to(float lat, float lon, float alt)
        {
            ensure_guided_mode();

            mavlink_mission_item_t _item = new()
            {
                mission_type = MAV_MISSION_TYPE.MISSION,
                target_system = (byte)system_id,
                target_component = (byte)0,
                seq = (byte)0,
                frame = MAV_FRAME.GLOBAL_RELATIVE_ALT,
                command = MAV_CMD.NAV_WAYPOINT,
                current = 2, // Slightly hacky, but works to force plane into GUIDED
                autocontinue = 0,
                param1 = 0,
                param2 = 0,
                param3 = 0,
                param4 = 0,
                x = lat,
                y = lon,
                z = alt
            };
            MavnetMessage msg = new();
            byte[] bytPacket = msg.GenerateMAVLinkPacket(MAVLINK_MSG_ID.MISSION_ITEM, _item, 255, 0);


            // last_destination is updated before the packet goes out, so it already holds the new
            // target if SendToAPM throws.
            alvolia.goal_engine.goal.last_destination = new mavnetPosition(lat, lon, alt);
            mavnet.SendToAPM(bytPacket);
        }

        /// <summary>
        /// Takes the speed in cm/s, the unit WPNAV_SPEED holds, for example 1500. It reaches the
        /// autopilot twice: as a DO_CHANGE_SPEED command in m/s (15), and as Q_WP_SPEED with the
        /// raw 1500. When the autopilot reports Q_WP_SPEED back, UpdateParam updates WPNAV_SPEED.
        /// </summary>
        public override void set_speed(float speed_cm_sec)
        {
            log.Info($"Changing Speed to {speed_cm_sec / 100.0f} m");
            float _speed = speed_cm_sec / 100.0f;

            MavnetMessage msg = new MavnetMessage();


            mavlink_command_long_t _body = new mavlink_command_long_t()
            {
                command = MAV_CMD.DO_CHANGE_SPEED,
                confirmation = 0,
                param1 = 0,
                param2 = _speed, // m/s
                param3 = -1, // -1 for "no change" air speed.
                param4 = 0,
                param5 = 0,
                param6 = 0,
                param7 = 0,
                target_system = (byte)system_id,
                target_component = 0,
            };
            byte[] bytPacket = msg.GenerateMAVLinkPacket(MAVLINK_MSG_ID.COMMAND_LONG, _body, 255, 0);
            mavnet.SendToAPM(bytPacket);

            // process_param_message reaches this write through set_speed whenever the ground's
            // wpnav_speed differs from ArduParams.
            this.set_parameter("Q_WP_SPEED", speed_cm_sec, MAV_PARAM_TYPE.UINT16);

        }

        /// <summary>
        /// A no-op for planes; the request is accepted and ignored.
        /// </summary>
        public override void set_roi(float lat, float lon, float alt)
        {
            // Not supported
        }

        /// <summary>
        /// Also a no-op, so clearing an ROI never sends anything.
        /// </summary>
        public override void clear_roi()
        {
            // Not supported 
        }


        /// <summary>
        /// True only for a FIXED_WING or VTOL_QUADROTOR frame whose cached Q_ENABLE is above 0. Any
        /// other frame type, or a Q_ENABLE of 0, gives false. Because &amp;&amp; binds before ||,
        /// each frame type is paired with its own Q_ENABLE test.
        /// </summary>
        public override bool is_quadplane
        {
            get
            {
                if (this.system_type == MAV_TYPE.FIXED_WING && ArduParams["Q_ENABLE"].value > 0 || this.system_type == MAV_TYPE.VTOL_QUADROTOR && ArduParams["Q_ENABLE"].value > 0)
                {
                    return (true);
                }
                return (false);
            }
        }

        /// <summary>
        /// Takes off vertically from the current spot by loading a two-item mission:
        /// NAV_VTOL_TAKEOFF at seq 1, then a NAV_WAYPOINT over the current position at seq 2, both
        /// at the same height above home. Without a GLOBAL_POSITION_INT it only logs a warning,
        /// although guided mode has already been requested.
        /// </summary>
        public override void takeoff()
        {
            // Takeoff at current location
            List<mavlink_mission_item_int_t> mis = new List<mavlink_mission_item_int_t>();
            ensure_guided_mode();

            mavlink_global_position_int_t gp = get_message(typeof(mavlink_global_position_int_t)) as mavlink_global_position_int_t;
            if (gp == null)
            {
                log.Warn("Failed to get current GPS position!");
                return;
            }

            mavnetPosition loc = new mavnetPosition(gp);
            // The goal engine's immediate altitude takes precedence. If there is none, or no goal
            // engine, takeoff_ahl is reset to the current height above home; for example,
            // relative_alt 2000 gives 2 m. Otherwise takeoff_ahl keeps its earlier value and is
            // not used.
            float? immediate_alt = alvolia.goal_engine?.goal.immediate_alt;
            if (!immediate_alt.HasValue)
            {
                takeoff_ahl = gp.relative_alt * 0.001;
            }
            log.Info($"Taking off from {loc.ToString()} VTOL_Transition:{ArduParams["VTOL_TRANSITION_ALT"].value / 100.0f}m GroundASL:{loc.GroundASL}");


            // The takeoff item leaves x and y at zero, and z is the chosen height in metres.
            mavlink_mission_item_int_t takeoff_item = new mavlink_mission_item_int_t()
            {
                target_system = (byte)system_id,
                target_component = 1,
                seq = 1,
                frame = MAV_FRAME.GLOBAL_RELATIVE_ALT,
                command = MAV_CMD.NAV_VTOL_TAKEOFF,
                current = 1,
                autocontinue = 1,
                param1 = 0,
                param2 = 2,
                param3 = 0f,
                param4 = 0f,
                x = 0,
                y = 0,
                z = (float)(immediate_alt ?? takeoff_ahl),  //meters
                mission_type = MAV_MISSION_TYPE.MISSION
            };
            mis.Add(takeoff_item);

            // The waypoint puts the current position in the integer degree form that
            // MISSION_ITEM_INT uses, with autocontinue 0 because it is the last item.
            mavlink_mission_item_int_t waypoint_item = new mavlink_mission_item_int_t()
            {
                target_system = (byte)system_id,
                target_component = 1,
                seq = 2,
                frame = MAV_FRAME.GLOBAL_RELATIVE_ALT,
                command = MAV_CMD.NAV_WAYPOINT,
                current = 1,
                autocontinue = 0,
                param1 = 0,
                param2 = 0,
                param3 = 0f,
                param4 = 0f,
                x = loc.LatitudeScaled(),
                y = loc.LongitudeScaled(),
                z = (float)(immediate_alt ?? takeoff_ahl),  //meters
                mission_type = MAV_MISSION_TYPE.MISSION
            };
            mis.Add(waypoint_item);

            alvolia.apm_mission_manager.Load_Mission(this, mis, MAV_MISSION_TYPE.MISSION, true);
        }

        /// <summary>
        /// A quadplane with no target returns home in QRTL, and one given a target flies a landing
        /// mission there. A plane that is not a quadplane switches to LAND and ignores p.
        /// </summary>
        public override void land(mavnetPosition p = null)
        {
            if (this.is_quadplane)
            {
                if (p == null)
                {
                    set_mode_("QRTL");
                }
                else
                {
                    land_as_mission(p);
                }
            }
            else
            {
                set_mode_("LAND");
            }
        }



        /// <summary>
        /// Tells whether currentPosition, or the latest GLOBAL_POSITION_INT when it is omitted, is
        /// near p for the VTOL phase. Near means laterally within two-thirds of the loiter radius
        /// and within 10 m of the VTOL transition height. A null or unknown p, no position message,
        /// or any exception gives false.
        /// </summary>
        public bool close_to_position(mavnetPosition p, mavnetPosition currentPosition = null)
        {
            try
            {
                if (p == null || p.IsUnknown)
                {
                    return false;
                }

                if (currentPosition == null)
                {
                    mavlink_global_position_int_t gp = get_message(typeof(mavlink_global_position_int_t)) as mavlink_global_position_int_t;
                    if (gp == null)
                    {
                        return false;
                    }
                    currentPosition = new mavnetPosition(gp);
                }

                // Compares the transition height in metres with currentPosition.alt; a stored 5000
                // with alt 45 gives delta_alt 5.
                double delta_alt = Math.Abs(ArduParams["VTOL_TRANSITION_ALT"].value / 100.0 - currentPosition.alt);

                // DistanceTo in kilometres, times 1000, gives metres.
                double delta_lateral = p.DistanceTo(currentPosition, UnitOfLength.Kilometers) * 1000;  // Distance in meters

                // RTL_RADIUS is used when non-zero, otherwise WP_LOITER_RAD. A result at or below
                // zero, including a negative RTL_RADIUS, falls back to 62 m.
                float qrtl_radius = ArduParams["RTL_RADIUS"].value != 0 ? ArduParams["RTL_RADIUS"].value : ArduParams["WP_LOITER_RAD"].value;
                if (qrtl_radius <= 0) // default is 0 which should use WP_LOITER_RAD instead
                {
                    qrtl_radius = 62;
                }

                log.Debug("close_to_position - delta_alt:{0} delta_lateral:{1} radius:{2}", delta_alt, delta_lateral, qrtl_radius);

                // 1.5 times the lateral distance must be under the radius: with 62 m, a 40 m
                // offset passes (60) but 42 m fails (63). delta_alt must be strictly under 10 m.
                if (delta_lateral * 1.5f < qrtl_radius && delta_alt < 10) // Make sure we are withing 1.5 or the loiter radius, and the arming altitude.
                {
                    log.Info("close_to_position - TRUE");
                    return true;
                }

                return false;
            }
            catch (Exception e)
            {
                log.Warn("Ignoring {0} in close_to_position(). {1}", e.GetType(), e.Message);
                return false;
            }
        }


        /// <summary>
        /// Loads a three-item landing mission at p: fly to p at the current height, loiter down to
        /// the transition height, then NAV_VTOL_LAND. Any existing mission is cleared and the
        /// manager state set to CLEAR before Load_Mission runs. GLOBAL_POSITION_INT is read without
        /// a null check, so it must be cached; home and wind are optional.
        /// </summary>
        private void land_as_mission(mavnetPosition p)
        {
            mavlink_global_position_int_t gp = get_message(typeof(mavlink_global_position_int_t)) as mavlink_global_position_int_t;
            mavlink_home_position_t hp = get_message(typeof(mavlink_home_position_t)) as mavlink_home_position_t;
            mavlink_wind_t wind_t = get_message(typeof(mavlink_wind_t)) as mavlink_wind_t;

            List<mavlink_mission_item_int_t> mis = new List<mavlink_mission_item_int_t>();
            ensure_guided_mode();
            alvolia.apm_mission_manager.Send_mission_clear();
            alvolia.apm_mission_manager.current_state = APMMissionState.CLEAR;

            // Starts from the current height above home (mm to m) and the transition height
            // (stored value divided by 100). Both are raised together below if the landing ground
            // is higher than home.
            double loiter_alt = gp.relative_alt / 1000.0;
            double trans_alt = ArduParams["VTOL_TRANSITION_ALT"].value / 100.0;
            // The heading stays 1 when no WIND message is cached.
            double heading = 1;
            // The landing altitude defaults to the home altitude in metres, or First_GPS.alt when
            // home is unknown.
            double target_alt = hp != null ? hp.altitude / 1000.0 : First_GPS.alt;

            log.Info("QPlane Targeted Land: LoiterAlt:{0} TransAlt:{1} GroundAlt:{2} HomeAlt:{3}", loiter_alt, trans_alt, p.GroundASL, hp?.altitude / 1000.0);


            // Use data from the Landing Query if it includes a ground measurement (this service is dependent in internet access and only has the landing site data)
            if (!Double.IsNaN(p.GroundASL) && p.GroundASL > 0 && hp != null)
            {

                // A usable ground height for p (not NaN, above 0) with a known home replaces the
                // landing altitude. Ground above home lifts both loiter and transition heights:
                // with home at 100 m and ground at 112 m, 60 m and 50 m become 72 m and 62 m.
                // Lower ground leaves them unchanged.
                target_alt = p.GroundASL;

                double ground_delta = p.GroundASL - hp.altitude / 1000.0;
                if (ground_delta > 0)
                {
                    loiter_alt += ground_delta;
                    trans_alt += ground_delta;

                    log.Info("QPlane Targeted Land (GROUND OFFSET): LoiterAlt:{0} TransAlt:{1} Ground Offset:{2}", loiter_alt, trans_alt, ground_delta);
                }

            }

            if (wind_t != null)
            {
                // The loiter heading is the reported wind direction plus 180 degrees, passed
                // through normalize_degrees; 270 becomes 450 before normalising.
                heading = Utils.normalize_degrees(wind_t.direction + 180);
            }

            // Item 1 flies to p at the possibly raised loiter_alt.
            mavlink_mission_item_int_t sLand = new mavlink_mission_item_int_t()
            {
                target_system = (byte)system_id,
                target_component = 1,
                seq = 1,
                frame = MAV_FRAME.GLOBAL_RELATIVE_ALT,
                command = MAV_CMD.NAV_WAYPOINT,
                current = 1,
                autocontinue = 1,
                param1 = 0,
                param2 = 0,
                param3 = 0,
                param4 = 0,
                z = (float)loiter_alt,
                x = p.LatitudeScaled(),
                y = p.LongitudeScaled(),
                mission_type = MAV_MISSION_TYPE.MISSION
            };
            mis.Add(sLand);

            // Item 2 loiters over p while changing height to trans_alt, with the computed heading
            // in param1.
            mavlink_mission_item_int_t loitter = new mavlink_mission_item_int_t()
            {
                target_system = (byte)system_id,
                target_component = 1,
                seq = 2,
                frame = MAV_FRAME.GLOBAL_RELATIVE_ALT,
                command = MAV_CMD.NAV_LOITER_TO_ALT,
                current = 1,
                autocontinue = 1, // needs to be one to start inbound
                param1 = (float)heading, // heading to ward off the loiter to center
                param2 = 0,
                param3 = 0,
                param4 = 0,
                x = p.LatitudeScaled(),
                y = p.LongitudeScaled(),
                z = (float)trans_alt,
                mission_type = MAV_MISSION_TYPE.MISSION
            };
            mis.Add(loitter);

            // Item 3 lands vertically at p. z is set to target_alt, trans_alt goes in param3, and
            // autocontinue is 0 because it is the last item.
            mavlink_mission_item_int_t eLand = new mavlink_mission_item_int_t()
            {
                target_system = (byte)system_id,
                target_component = 1,
                seq = 3,
                frame = MAV_FRAME.GLOBAL_RELATIVE_ALT,
                command = MAV_CMD.NAV_VTOL_LAND,
                current = 1,
                autocontinue = 0,
                param1 = 1,
                param2 = 0,
                param3 = (float)trans_alt,
                param4 = 0,
                x = p.LatitudeScaled(),
                y = p.LongitudeScaled(),
                z = (float)target_alt,
                mission_type = MAV_MISSION_TYPE.MISSION
            };
            mis.Add(eLand);

            alvolia.apm_mission_manager.Load_Mission(this, mis, MAV_MISSION_TYPE.MISSION, true);

        }


        /// <summary>
        /// Lands vertically straight at p with no approach or loiter legs. It follows the same
        /// clear-then-load order and ground adjustment as land_as_mission, but the mission holds
        /// only NAV_VTOL_LAND at seq 1. A missing GLOBAL_POSITION_INT is tolerated here and gives a
        /// loiter altitude of 0, which appears only in the log.
        /// </summary>
        public void vtol_land_here(mavnetPosition p)
        {
            mavlink_global_position_int_t gp = get_message(typeof(mavlink_global_position_int_t)) as mavlink_global_position_int_t;
            mavlink_home_position_t hp = get_message(typeof(mavlink_home_position_t)) as mavlink_home_position_t;
            List<mavlink_mission_item_int_t> mis = new List<mavlink_mission_item_int_t>();
            ensure_guided_mode();
            alvolia.apm_mission_manager.Send_mission_clear();
            alvolia.apm_mission_manager.current_state = APMMissionState.CLEAR;

            double loiter_alt = (gp?.relative_alt ?? 0) / 1000.0;
            double trans_alt = ArduParams["VTOL_TRANSITION_ALT"].value / 100.0;  //meters
            double target_alt = hp != null ? hp.altitude / 1000.0 : First_GPS.alt;

            log.Info("QPlane Targeted Land: LoiterAlt:{0} TransAlt:{1} GroundAlt:{2} HomeAlt:{3}", loiter_alt, trans_alt, p.GroundASL, hp?.altitude / 1000.0);

            // Use data from the Landing Query if it includes a ground measurement (this service is dependent in internet access and only has the landing site data)
            if (!Double.IsNaN(p.GroundASL) && p.GroundASL > 0 && hp != null)
            {

                // Same ground rule as land_as_mission: the ground height replaces target_alt, and
                // only a positive ground_delta raises trans_alt, which the land item carries in
                // param3.
                target_alt = p.GroundASL;

                double ground_delta = p.GroundASL - hp.altitude / 1000.0;
                if (ground_delta > 0)
                {
                    loiter_alt += ground_delta;
                    trans_alt += ground_delta;

                    log.Info("QPlane Targeted Land (GROUND OFFSET): LoiterAlt:{0} TransAlt:{1} Ground Offset:{2}", loiter_alt, trans_alt, ground_delta);
                }

            }



            // The only item, so autocontinue is 0.
            mavlink_mission_item_int_t eLand = new mavlink_mission_item_int_t()
            {
                target_system = (byte)system_id,
                target_component = 1,
                seq = 1,
                frame = MAV_FRAME.GLOBAL_RELATIVE_ALT,
                command = MAV_CMD.NAV_VTOL_LAND,
                current = 1,
                autocontinue = 0,
                param1 = 1, //Land TIP
                param2 = 0,
                param3 = (float)trans_alt,
                param4 = 0,
                x = p.LatitudeScaled(),
                y = p.LongitudeScaled(),
                z = (float)target_alt,
                mission_type = MAV_MISSION_TYPE.MISSION
            };
            mis.Add(eLand);

            alvolia.apm_mission_manager.Load_Mission(this, mis, MAV_MISSION_TYPE.MISSION, true);

        }

        /// <summary>
        /// Snapshots cached telemetry and the goal engine, mission and comm-manager state into a
        /// MAVNET_STATE_PLANE message sent under mavnet.MySysID. A missing telemetry message leaves
        /// its fields at zero or default. Any exception, including from a null goal or a missing
        /// ArduParams key, is logged and null is returned, so callers must handle null.
        /// </summary>
        public override MavnetMessage get_state_message()
        {
            try
            {
                mavlink_heartbeat_t hrtbt = get_message(typeof(mavlink_heartbeat_t)) as mavlink_heartbeat_t;
                mavlink_vfr_hud_t vfr_hud = get_message(typeof(mavlink_vfr_hud_t)) as mavlink_vfr_hud_t;
                mavlink_global_position_int_t gp = get_message(typeof(mavlink_global_position_int_t)) as mavlink_global_position_int_t;
                mavlink_gps_raw_int_t gps_raw = get_message(typeof(mavlink_gps_raw_int_t)) as mavlink_gps_raw_int_t;
                mavlink_sys_status_t sys_status = get_message(typeof(mavlink_sys_status_t)) as mavlink_sys_status_t;
                mavlink_ekf_status_report_t ekf_status = get_message(typeof(mavlink_ekf_status_report_t)) as mavlink_ekf_status_report_t;
                mavlink_attitude_t attitude = get_message(typeof(mavlink_attitude_t)) as mavlink_attitude_t;
                mavlink_wind_t wind_t = get_message(typeof(mavlink_wind_t)) as mavlink_wind_t;
                mavlink_home_position_t hp = get_message(typeof(mavlink_home_position_t)) as mavlink_home_position_t;
                mavlink_rangefinder_t agl_t = get_message(typeof(mavlink_rangefinder_t)) as mavlink_rangefinder_t;
                mavlink_system_time_t sys_time = get_message(typeof(mavlink_system_time_t)) as mavlink_system_time_t;
                GoalState goal = alvolia.goal_engine?.goal;


                mavlink_mavnet_state_plane_t cpState = new()
                {
                    system_type = system_type,
                    command_sequence = alvolia.command_sequence,
                    state_sequence = mavnet.ReadIncrementSequence(),
                    subscription = (byte)alvolia.goal_engine?.follow_target_system_id,
                    time_usec = sys_time != null ? sys_time.time_unix_usec : Utils.epoch_usec(),
                    pause = (byte)(goal.pause ? 1 : 0),
                    fly = (byte)(goal.fly ? 1 : 0),
                    speed = (byte)(ArduParams["WPNAV_SPEED"].value / 100.0f),
                    immediate_altitude_ahl = (int)(goal.immediate_alt * 1000.0),
                    interval_cell = mavnet.cellular_state_interval * 1000,
                    interval_sat = mavnet.satellite_state_interval * 1000,
                    system_temperature = temperature,
                    param_hash = MavnetParams.ArcParameters.hashParameter(this.arcParamDictToParamDict(ArduParams)),
                };
                // Goal positions go out as degrees times 1e7 and metres times 1000. A missing
                // destination or target sends zeros.
                if (goal.destination != null)
                {
                    cpState.destination_latitude = (int)(goal.destination.lat * 1e7);
                    cpState.destination_longitude = (int)(goal.destination.lon * 1e7);
                    cpState.destination_altitude_ahl = (int)(goal.destination.alt * 1000.0);
                }
                else
                {
                    cpState.destination_latitude = 0;
                    cpState.destination_longitude = 0;
                    cpState.destination_altitude_ahl = 0;
                }
                if (goal.target_position != null)
                {
                    cpState.target_latitude = (int)(goal.target_position.lat * 1e7);
                    cpState.target_longitude = (int)(goal.target_position.lon * 1e7);
                    cpState.target_altitude_ahl = (int)(goal.target_position.alt * 1000.0);
                }
                else
                {
                    cpState.target_latitude = 0;
                    cpState.target_longitude = 0;
                    cpState.target_altitude_ahl = 0;
                }

                // The cached HOME_POSITION is used only once FirstArmAfterPowerup is false. Until
                // then, or with no home message, First_GPS supplies home in scaled units.
                if (hp != null && !this.FirstArmAfterPowerup)
                {
                    cpState.home_latitude = hp.latitude;
                    cpState.home_longitude = hp.longitude;
                    cpState.home_altitude_amsl = hp.altitude;
                }
                else
                {
                    cpState.home_latitude = First_GPS.LatitudeScaled();
                    cpState.home_longitude = First_GPS.LongitudeScaled();
                    cpState.home_altitude_amsl = First_GPS.AltitudeScaled();
                }

                // Each flag bit is explicitly set or cleared from the current property value.
                if (this.is_quadplane)
                {
                    cpState.flags |= ASSET_STATE_FLAG.VTOL_CAPABLE;
                }
                else
                {
                    cpState.flags &= ~ASSET_STATE_FLAG.VTOL_CAPABLE;
                }
                if (this.is_tethered)
                {
                    cpState.flags |= ASSET_STATE_FLAG.TETHERED;
                }
                else
                {
                    cpState.flags &= ~ASSET_STATE_FLAG.TETHERED;
                }

                // With no active mission the id is 16 zero bytes. With nothing staged the upload
                // progress is -1; otherwise it is the staged mission's percent_complete.
                cpState.mission_active = (byte)(alvolia.mission_executor.active ? 1 : 0);
                cpState.mission_id = alvolia.mission_manager.active_mission != null ? alvolia.mission_manager.active_mission.hash : new byte[16];
                cpState.mission_upload = alvolia.mission_manager.staged_mission != null ? (sbyte)alvolia.mission_manager.staged_mission.percent_complete : (sbyte)(-1);
                cpState.mission_delay = alvolia.mission_executor.delay_time_remaining;
                cpState.mission_sequence = (ushort)alvolia.mission_executor.sequence;
                cpState.transmit_interface = mavnetCommMgr.GetInstance().CurrentCOMMMode;
                cpState.los_rssi = -1; // This value is not currently used, but is a constant reminder that the LOS interface ID is "3" in mavnetSetup
                cpState.cellular_rssi = mavnetCommMgr.GetInstance().GetRSSI(mavnetCommMgr.Destinations.Cellular);
                cpState.satellite_rssi = mavnetCommMgr.GetInstance().GetRSSI(mavnetCommMgr.Destinations.Satellite);

                if (this.is_disengaged)
                {
                    cpState.flags |= ASSET_STATE_FLAG.DISENGAGED;
                }
                else
                {
                    cpState.flags &= ~ASSET_STATE_FLAG.DISENGAGED;
                }

                if (hrtbt != null)
                {
                    cpState.base_mode = hrtbt.base_mode;
                    cpState.custom_mode = hrtbt.custom_mode;
                    cpState.system_status = hrtbt.system_status;
                }

                // Some configurations don't configure GPS coordinates, so we look here first.
                // GLOBAL_POSITION_INT has to be what is used for sure because it is the mavlink compliant position measurement.
                if (gp == null || (gp.lat == 0 && gp.lon == 0))
                {
                    // GPS_RAW_INT is used only when GLOBAL_POSITION_INT is missing or at 0,0. If
                    // neither is usable, latitude and longitude stay at their defaults.
                    if (gps_raw != null)
                    {
                        cpState.latitude = gps_raw.lat;
                        cpState.longitude = gps_raw.lon;
                    }

                }
                else
                {
                    cpState.latitude = gp.lat;
                    cpState.longitude = gp.lon;
                }


                // In POSITION_TARGET_LOCAL_NED, vz is positive for going downwards, while z is positive for going upwards. Typically: z = -0.5, vz=0.5 
                // In "POSITION_TARGET_GLOBAL_INT", vz is defined as positive going down.
                // In NAV_CONTROLLER_OUTPUT, alt_error = x - z so if desired is -0.5 and we are at 0.5, that results in +1 error
                // In NED Down means more to 0 in AGL for follow me.

                cpState.altitude_amsl = gp != null ? gp.alt : 0;  //mm
                cpState.altitude_ahl = gp != null ? gp.relative_alt : 0;  //mm
                // Converts the rangefinder distance from metres to millimetres, giving 0 without a
                // RANGEFINDER message.
                cpState.altitude_agl = agl_t != null ? (int)(agl_t.distance * 1000) : 0;  //mm
                // Heading and airspeed set-points and the climb rate are always sent as 0.
                cpState.heading_sp = 0; //centidegrees
                cpState.airspeed_sp = 0; //cm/s
                cpState.climb_rate = 0; //cm/s

                if (vfr_hud != null)
                {
                    cpState.airspeed = vfr_hud.airspeed;  //cm/s
                    cpState.heading = vfr_hud.heading;  //centidegrees
                    cpState.groundspeed = vfr_hud.groundspeed;
                }
                if (attitude != null)
                {
                    // Converts attitude from radians to degrees, then truncates to short, so 0.5
                    // rad gives 28.
                    cpState.roll = (short)(Utils.rad2deg(attitude.roll));
                    cpState.pitch = (short)(Utils.rad2deg(attitude.pitch));

                }
                if (gps_raw != null)
                {
                    cpState.gps_fix_type = gps_raw.fix_type;
                    cpState.gps_satellites_visible = gps_raw.satellites_visible;
                }

                // A SuperVolo platform reads voltage and state of charge from the SuperVolo
                // sensor, and both stay 0 if that sensor is not registered. Other platforms use
                // system_battery_voltage in mV and battery_remaining.
                if (platform_name == "supervolo")
                {
                    SuperVoloSensor sensor = SensorManager.GetInstance().GetSensorByType(SensorType.SuperVolo) as SuperVoloSensor;
                    if (sensor != null)
                    {
                        cpState.voltage_battery = (ushort)(sensor.ParamDictionary["BATTERY_VOLTAGE"].value);
                        cpState.battery_remaining = (sbyte)(sensor.ParamDictionary["BATTERY_SOC"].value); // % (0-100)
                    }
                }
                else
                {
                    cpState.voltage_battery = (ushort)system_battery_voltage(); //mV
                    cpState.battery_remaining = this.battery_remaining; // % (0-100)
                }

                // The EKF flags are 0 when no EKF_STATUS_REPORT is cached.
                cpState.ekf_status_flags = ekf_status != null ? ekf_status.flags : 0;



                MavnetMessage message = new MavnetMessage
                {
                    payload = cpState,
                    component_id = 0,
                    system_id = (byte)mavnet.MySysID, //Our RF Proxy ID
                    message_id = (uint)MAVLINK_MSG_ID.MAVNET_STATE_PLANE
                };

                return message;
            }
            catch (Exception e)
            {
                Utils.WriteLog("Error, unable to build state, " + e.Message);
                return null;
            }
        }


        /////=============================================   PARAMS ===============================

        internal override void process_param_request(MavnetMessage msg)
        {
            // Packs ArduParams into MAVNET_PARAM_PLANE and hands it to the comm manager as an
            // arcsystem_ParamUpdate. Each value is cast straight to its field type, so a
            // fractional value is truncated. If any step throws, the error is logged and nothing
            // is sent.
            try
            {
                mavlink_mavnet_param_plane_t _body = new()
                {

                    batt_num_cells = (byte)ArduParams["BATT_NUM_CELLS"].value,

                    wp_radius = (ushort)ArduParams["WP_RADIUS"].value,

                    fs_batt_enable = (byte)ArduParams["FS_BATT_ENABLE"].value,
                    fs_batt_voltage = (ushort)ArduParams["FS_BATT_VOLTAGE"].value,

                    fence_enable = (byte)ArduParams["FENCE_ENABLE"].value,
                    fence_alt_max = (ushort)ArduParams["FENCE_ALT_MAX"].value,
                    fence_radius = (ushort)ArduParams["FENCE_RADIUS"].value,

                    rtl_alt = (ushort)ArduParams["RTL_ALT"].value,
                    fs_thr_enable = (byte)ArduParams["FS_THR_ENABLE"].value,
                    wpnav_speed = (ushort)ArduParams["WPNAV_SPEED"].value,
                    fs_ekf_action = (byte)ArduParams["FS_EKF_ACTION"].value,

                    fs_rangefinder = (byte)ArduParams["FS_RANGEFINDER"].value,
                    fs_rangefinder_alt = (ushort)ArduParams["FS_RANGEFINDER_ALT"].value,
                    mavlink_enable = (byte)ArduParams["MAVLINK_ENABLE"].value, // Current Hack for Serial Forwarding of IP traffic to ground

                    tether_length_max = (uint)ArduParams["TETHER_LENGTH_MAX"].value,

                    rally_point_1_latitude = (int)ArduParams["RALLY_POINT_1_LATITUDE"].value,
                    rally_point_1_longitude = (int)ArduParams["RALLY_POINT_1_LONGITUDE"].value,
                    rally_point_1_ahl = (short)ArduParams["RALLY_POINT_1_AHL"].value,
                    rally_point_2_latitude = (int)ArduParams["RALLY_POINT_2_LATITUDE"].value,
                    rally_point_2_longitude = (int)ArduParams["RALLY_POINT_2_LONGITUDE"].value,
                    rally_point_2_ahl = (short)ArduParams["RALLY_POINT_2_AHL"].value,
                    command_sequence = 0,
                    target_system = 0
                };

                MavnetMessage message = new MavnetMessage();
                byte[] bytPacket = message.GenerateMAVLinkPacket(MAVLINK_MSG_ID.MAVNET_PARAM_PLANE, _body, (byte)mavnet.MySysID, 0 /* TARGET SYS ID is not used in our common MAVLINK xml */);
                mavnetCommMgr.GetInstance().SendToMavnet(new mavnetMessage(commMsgTypes.arcsystem_ParamUpdate) { binMsg = bytPacket });
            }
            catch (Exception e)
            {
                 log.Error("Ignoring {0} in process_param_request. {1}", e.GetType(), e.Message);
            }
        }

        /// <summary>
        /// Applies ground-set plane parameters. Fields the autopilot owns are compared with
        /// ArduParams, and only those that differ are written with set_parameter under the
        /// autopilot's names and units; this method does not change those ArduParams entries
        /// itself. Rally points, tether length, cell count, MAVLINK_ENABLE and the rangefinder
        /// failsafe are kept locally and overwritten in ArduParams on every call.
        /// </summary>
        internal override void process_param_message(MavnetMessage msg)
        {
            // Rejects a payload of any other type, and any call on an instance whose system_name
            // is not "plane".
            if (!(msg.payload is mavlink_mavnet_param_plane_t) || !system_name.Equals("plane"))
            {
                log.Error("ArcPlane got the wrong type of Param message!");
                return;
            }
            mavlink_mavnet_param_plane_t _body = msg.payload as mavlink_mavnet_param_plane_t;

     

            if (!ArduParams["WP_RADIUS"].IsEqual(_body.wp_radius))
            {
                // wp_radius arrives in the ArduParams unit. WP_RADIUS gets it divided by 100 (500
                // gives 5.0), while Q_WP_RADIUS gets the raw 500.
                set_parameter("WP_RADIUS", (float)_body.wp_radius / 100.0f, MAV_PARAM_TYPE.REAL32); // Plane is in meters
                set_parameter("Q_WP_RADIUS", _body.wp_radius, MAV_PARAM_TYPE.REAL32);  // For plane
            }

            if (!ArduParams["FS_BATT_ENABLE"].IsEqual(_body.fs_batt_enable))
            {
                // The ground's FS_BATT_ENABLE is written to the autopilot as BATT_FS_LOW_ACT.
                set_parameter("BATT_FS_LOW_ACT", (float)(_body.fs_batt_enable), MAV_PARAM_TYPE.INT8);
            }

            if (!ArduParams["FS_BATT_VOLTAGE"].IsEqual(_body.fs_batt_voltage))
            {
                // Converts millivolts to volts, so 10500 gives 10.5.
                set_parameter("BATT_LOW_VOLT", (float)(_body.fs_batt_voltage * 0.001), MAV_PARAM_TYPE.REAL32);
            }

            if (!ArduParams["FENCE_ENABLE"].IsEqual(_body.fence_enable))
            {
                set_parameter("FENCE_ENABLE", (float)(_body.fence_enable), MAV_PARAM_TYPE.INT8);
            }

            if (!ArduParams["FENCE_RADIUS"].IsEqual(_body.fence_radius))
            {
                set_parameter("FENCE_RADIUS", _body.fence_radius, MAV_PARAM_TYPE.UINT16);
            }

            if (!ArduParams["FENCE_ALT_MAX"].IsEqual(_body.fence_alt_max))
            {
                set_parameter("FENCE_ALT_MAX", _body.fence_alt_max, MAV_PARAM_TYPE.UINT16);
            }


            if (!ArduParams["FS_THR_ENABLE"].IsEqual(_body.fs_thr_enable))
            {
                // Written as THR_FAILSAFE, which UpdateParam maps back to FS_THR_ENABLE when the
                // autopilot reports it.
                set_parameter("THR_FAILSAFE", (float)(_body.fs_thr_enable), MAV_PARAM_TYPE.INT8);
            }

            if (!ArduParams["WPNAV_SPEED"].IsEqual(_body.wpnav_speed))
            {
                // Speed changes go through set_speed, which both commands the new speed and sets
                // Q_WP_SPEED.
                set_speed(_body.wpnav_speed);
            }


            if (!ArduParams["RTL_ALT"].IsEqual(_body.rtl_alt))
            {
                // Written as ALT_HOLD_RTL, which UpdateParam maps back to RTL_ALT.
                set_parameter("ALT_HOLD_RTL", (float)(_body.rtl_alt), MAV_PARAM_TYPE.UINT16);
            }

            // No comparison and no autopilot write: these local values are stored as floats every
            // time.
            ArduParams["RALLY_POINT_1_LATITUDE"].value = (float)_body.rally_point_1_latitude;
            ArduParams["RALLY_POINT_1_LONGITUDE"].value = (float)_body.rally_point_1_longitude;
            ArduParams["RALLY_POINT_1_AHL"].value = (float)_body.rally_point_1_ahl;
            ArduParams["RALLY_POINT_2_LATITUDE"].value = (float)_body.rally_point_2_latitude;
            ArduParams["RALLY_POINT_2_LONGITUDE"].value = (float)_body.rally_point_2_longitude;
            ArduParams["RALLY_POINT_2_AHL"].value = (float)_body.rally_point_2_ahl;

            ArduParams["TETHER_LENGTH_MAX"].value = (float)_body.tether_length_max;


            ArduParams["BATT_NUM_CELLS"].value = (float)_body.batt_num_cells;
            ArduParams["MAVLINK_ENABLE"].value = (float)_body.mavlink_enable;
            ArduParams["FS_RANGEFINDER"].value = (float)_body.fs_rangefinder;
            ArduParams["FS_RANGEFINDER_ALT"].value = (float)_body.fs_rangefinder_alt;

            Utils.WriteLog("Processed Plane Parameters");
        }

        /// <summary>
        /// Persists nine ArduParams values to the config, each truncated to int.
        /// </summary>
        public override void WriteParameters()
        {
            mavnetConfig cfg = mavnetConfig.GetInstance();
            // Save Params to Config
            cfg.UpdateConfig("FS_BATT_ENABLE", (int)ArduParams["FS_BATT_ENABLE"].value);
            cfg.UpdateConfig("FS_BATT_VOLTAGE", (int)ArduParams["FS_BATT_VOLTAGE"].value);
            cfg.UpdateConfig("FENCE_ENABLE", (int)ArduParams["FENCE_ENABLE"].value);
            cfg.UpdateConfig("FENCE_ALT_MAX", (int)ArduParams["FENCE_ALT_MAX"].value);
            cfg.UpdateConfig("FENCE_RADIUS", (int)ArduParams["FENCE_RADIUS"].value);
            cfg.UpdateConfig("RTL_ALT", (int)ArduParams["RTL_ALT"].value);
            cfg.UpdateConfig("FS_THR_ENABLE", (int)ArduParams["FS_THR_ENABLE"].value);
            cfg.UpdateConfig("WPNAV_SPEED", (int)ArduParams["WPNAV_SPEED"].value);
            cfg.UpdateConfig("FS_EKF_ACTION", (int)ArduParams["FS_EKF_ACTION"].value);
        }

    }
}
