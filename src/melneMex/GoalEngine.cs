/*
 * Steers a vehicle toward a goal state: whether to fly or be landed, an altitude to reach first, a
 * destination, a point to aim the camera at and a target to follow. Commands coming in through
 * apply_arc_command only change the goal and reset the send-once flags, and every call ends with
 * run_cycle. run_cycle works through the goals in a fixed order: manual override, pause, position,
 * mode changes, abort, take off or land, immediate altitude, destination, then follow. Each stage
 * sends its arm, takeoff, land, altitude or go-to command through arc_system once, then waits on
 * the matching is_*_satisfied check. process_target_message feeds follow positions into the same
 * loop.
 */
using MavnetCore.Mavlink;
using CoordinateSharp;

using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using NLog;
using WorkflowCore.Interface;
using WorkflowCore.Models;
using System.Reflection;
using System.ComponentModel.DataAnnotations;
using static System.Net.WebRequestMethods;
using static MavnetCore.Mavlink.MAVLink;


namespace melneMex
{
    /// <summary>
    /// Each instance owns one GoalState and its send-once flags. All instances share the one static
    /// run_cycle lock, so while any GoalEngine is inside run_cycle, calls on another thread return
    /// at once.
    /// </summary>
    public class GoalEngine
    {
        const float LANDING_COMMIT_METERS = 1.0f;
        /// <summary>
        /// A destination counts as reached when the GPS position is closer than this. The
        /// DistanceTo result is multiplied by 1000 before it is compared with this value.
        /// </summary>
        const float WAYPOINT_ACCEPT_METERS = 3.0f;
        public const float WAYPOINT_RADIUS_METERS = 0.75f; // Used by ArcSystem during mapping for smooth turns. So less than 1M approx

        /// <summary>
        /// When on, a vehicle that stays within WAYPOINT_WIDE_ACCEPT_METERS of the destination for
        /// more than WAYPOINT_WIDE_ACCEPT_SEC also counts as arrived. The timer starts on the first
        /// cycle inside the radius. For example, first seen 15 m away at t=0 and checked at t=11 s,
        /// the destination is satisfied.
        /// </summary>
        public bool WAYPOINT_WIDE_ACCEPT_ENABLE { get; set; } = true;
        public float WAYPOINT_WIDE_ACCEPT_METERS { get; set; } = 20.0f;
        public float WAYPOINT_WIDE_ACCEPT_SEC { get; set; } = 10.0f;


        /// <summary>
        /// Altitude acceptance works in two tiers. Within 0.5 m of goal.immediate_alt is accepted
        /// at once. Within 2 m is accepted after more than 10 s, which starts counting the first
        /// time the vehicle gets inside 2 m.
        /// </summary>
        const float ALTITUDE_ACCEPT_METERS = 0.5f;
        const float ALTITUDE_WIDE_ACCEPT_METERS = 2.0f;
        const float ALTITUDE_WIDE_ACCEPT_SEC = 10.0f;
        /// <summary>
        /// For a copter whose VFR_HUD ground speed is above this value, a hold is sent before the
        /// altitude change. The change then waits up to BREAK_MAX_SEC for the vehicle to slow down.
        /// </summary>
        const float BREAK_GROUND_SPEED_THRESHOLD = 0.8f; // m/s
        const float BREAK_MAX_SEC = 10.0f;

        /// <summary>
        /// An arm command is re-sent when more than 15 s have passed since the last one, up to 4
        /// sends. After that, a single warning is sent and arming stops until
        /// clear_inflight_commands resets the count.
        /// </summary>
        const float ARM_RETRY_SEC = 15.0f;
        const float MAX_ARM_ATTEMPTS = 4;

        const float ARM_PRE_ROLL_SEC = 5.0f;


        /// <summary>
        /// Set true only when run_cycle finds nothing left to do, or when pre_mission is given a
        /// zero start altitude. Every other early exit in run_cycle sets it false, except the
        /// follow-target branch, which leaves it as it was.
        /// </summary>
        public bool satisfied;

        public ArcSystem arc_system;
        public GoalState goal = new GoalState();

        /// <summary>
        /// Counts arm commands sent. It goes one past MAX_ARM_ATTEMPTS once the failure warning is
        /// sent, which keeps that warning from repeating.
        /// </summary>
        private int _arm_sent = 0;
        /// <summary>
        /// MinValue makes the first retry-interval check in do_arming_logic pass at once.
        /// </summary>
        private DateTime _arm_sent_time = DateTime.MinValue;
        /// <summary>
        /// _takeoff_sent and _takeoff_complete are not reset by clear_inflight_commands. A vehicle
        /// already airborne therefore keeps passing is_takeoff_satisfied after later commands, as
        /// long as it stays armed.
        /// </summary>
        private bool _takeoff_sent = false;
        private bool _takeoff_complete = false;
        private bool _land_sent = false;
        private bool _rtl_sent = false;
        /// <summary>
        /// Brake state for do_immediate_altitude_logic: whether a hold was sent before an altitude
        /// change, and when, for the BREAK_MAX_SEC wait.
        /// </summary>
        private bool _alt_break_sent = false;
        private bool _alt_sent = false;
        private DateTime _alt_break_time = DateTime.MinValue;
        /// <summary>
        /// These start the ALTITUDE_WIDE_ACCEPT_SEC timer the first time the vehicle is within
        /// ALTITUDE_WIDE_ACCEPT_METERS of the immediate altitude.
        /// </summary>
        private bool _altitude_wide_seen = false;
        private DateTime _altitude_wide_time = DateTime.MinValue;
        /// <summary>
        /// True once a go-to or altitude command has been sent for the current goal. It is cleared
        /// to force a re-send after an altitude stage, after a new follow position, or by
        /// clear_inflight_commands.
        /// </summary>
        private bool _destination_sent = false;
        private DateTime _destination_sent_time = DateTime.MinValue;
        /// <summary>
        /// These start the WAYPOINT_WIDE_ACCEPT_SEC timer the first time the vehicle is inside
        /// WAYPOINT_WIDE_ACCEPT_METERS of the destination.
        /// </summary>
        private bool _waypoint_wide_seen = false;
        private DateTime _waypoint_wide_time = DateTime.MinValue;
        /// <summary>
        /// Holds the flight mode seen on the previous cycle. run_cycle compares it with the current
        /// mode to react only when the mode changes into RTL, LAND or QRTL, not on every cycle
        /// spent in that mode.
        /// </summary>
        private string _last_mode = "";
        Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// A non-zero id keeps run_cycle in the follow state after a destination is reached.
        /// Standoff and bearing are passed to position_offset in process_target_message to place
        /// each new destination relative to the target.
        /// </summary>
        public int follow_target_system_id = 0;
        public float follow_target_standoff = 0;
        public float follow_target_bearing = 0;

        /// <summary>
        /// Status text built during one cycle. It is logged at the start of the next cycle only
        /// when it is non-empty and differs from the last logged text, so an unchanged status is
        /// written once.
        /// </summary>
        private string _message = "";
        private string _last_message = "";

        /// <summary>
        /// Read from the GCS_PASSTHRU config key, default false. When true, unpause and
        /// mission-continue do not switch to AUTO, and destination logic always uses a single go-to
        /// instead of uploading the mission items.
        /// </summary>
        bool GCSPassthru;

        bool overRideOneShot = true;

        /// <summary>
        /// Seeds the goal from the vehicle's state at construction. Disarmed, LAND or QRTL means
        /// stay down. RTL means abort. Armed in any other mode counts as already flying, with
        /// takeoff marked sent and complete, so run_cycle will not command a takeoff.
        /// </summary>
        public GoalEngine(ArcSystem arc_system)
        {
            this.arc_system = arc_system;

            var mode = arc_system.mode;
            // Setting this to the current mode means the first run_cycle does not read an existing
            // RTL, LAND or QRTL mode as a fresh change into it.
            _last_mode = mode;
            if (!arc_system.is_armed || mode.Equals("LAND") || mode.Equals("QRTL"))
            {
                goal.fly = false;
            }
            else if (mode.Equals("RTL"))
            {
                goal.fly = false;
                goal.abort = true;
            }
            else
            {
                goal.fly = true;
                //goal takeoff sent so we don't resend
                this._takeoff_sent = true;
                this._takeoff_complete = true;
            }
            GCSPassthru = mavnetConfig.GetInstance().GetConfigBool("GCS_PASSTHRU", false, false);
        }

        /// <summary>
        /// Resets every send-once flag and timer except the takeoff ones. The next run_cycle then
        /// re-issues arm, land, abort, altitude and destination commands against the current goal.
        /// Called by nearly every command branch before the goal is re-evaluated.
        /// </summary>
        public void clear_inflight_commands()
        {
            _arm_sent = 0;
            _arm_sent_time = DateTime.MinValue;

            _land_sent = false;

            _alt_break_sent = false;
            _alt_sent = false;

            _rtl_sent = false;

            _destination_sent = false;

            _waypoint_wide_seen = false;
            _waypoint_wide_time = DateTime.MinValue;

            _altitude_wide_seen = false;
            _altitude_wide_time = DateTime.MinValue;
        }

        /// <summary>
        /// Ignored while a pilot has the vehicle. A start altitude of exactly 0 marks the engine
        /// satisfied without flying. Any other value sets fly and an immediate altitude, so the
        /// next cycles take off and climb there before any destination.
        /// </summary>
        public void pre_mission(float start_alt)
        {
            if (is_in_manual_override)
            {
                return;
            }

            goal.abort = false;
            goal.pause = false;
            goal.destination = null;
            if (start_alt == 0)
            {
                goal.immediate_alt = 0;
                satisfied = true;
            }
            else
            {
                goal.fly = true;
                goal.immediate_alt = start_alt;
                satisfied = false;
            }
        }

        /// <summary>
        /// Drops the destination, altitude and camera target and stops following. Because
        /// target_position is null by then, set_target_roi sends clear_roi.
        /// </summary>
        public void post_mission()
        {
            goal.destination = null;
            goal.immediate_alt = 0;
            goal.target_position = null;
            set_target_roi();
            follow_target_system_id = 0;
        }

        /// <summary>
        /// Leaves the same goal fields cleared as post_mission. set_target_roi runs after
        /// target_position is nulled, so the vehicle's region of interest is cleared.
        /// </summary>
        public void stop_target_following()
        {
            follow_target_system_id = 0;
            goal.destination = null;
            goal.immediate_alt = 0;
            goal.target_position = null;
            set_target_roi();
        }

        static object GoalEngine_runcycle_padlock = new object();

        /// <summary>
        /// Evaluates the goal once, in priority order, and sends at most one stage's command. Each
        /// stage that is not yet satisfied returns early, so later stages such as destination are
        /// only reached after fly and altitude pass. Called after every command in
        /// apply_arc_command, from process_target_message, and by whatever drives the periodic
        /// loop.
        /// </summary>
        public void run_cycle()
        {
            // Monitor.TryEnter is re-entrant on the same thread, so a nested call proceeds. A call
            // from another thread while a cycle is running is dropped, not queued.
            if (!System.Threading.Monitor.TryEnter(GoalEngine_runcycle_padlock))
            {
                log.Debug("run_cycle called but already running...");
                return;
            }

            try
            {
                // The previous cycle's status is logged here, before _message is rebuilt for this
                // cycle.
                if (_message.Length > 0 && !_message.Equals(_last_message))
                {
                    Utils.WriteLog(_message, true);
                    _last_message = _message;
                }

                _message = "";

                // Checked before anything else, so no command is sent while the vehicle is armed
                // in a mode outside goal_engine_modes.
                if (is_in_manual_override)
                {
                    _message = "Goal: Manual Override";
                    satisfied = false;
                    return;
                }

                if (goal.pause)
                {
                    _message = "Goal: Pause";
                    satisfied = false;
                    return;
                }

                // get_gps also returns null for a 0/0 position. With no usable fix, the cycle
                // sends nothing.
                mavlink_global_position_int_t gps = get_gps();
                if (gps == null)
                {
                    satisfied = false;
                    return;
                }

                var mode = arc_system.mode;
                _message = $"RunCycle() Armed: {arc_system.is_armed.ToString()}, Mode: {arc_system.mode}";

                // A change into RTL from any mode other than AUTO is adopted as an abort.
                // _rtl_sent is set so goal_abort is not sent on top of it. For example, GUIDED to
                // RTL sets abort, while AUTO to RTL leaves the goal unchanged.
                if (mode.Equals("RTL") && !_last_mode.Equals("RTL") && !_last_mode.Equals("AUTO"))
                {
                    goal.abort = true;
                    _rtl_sent = true;
                }

                // A change into LAND or QRTL is adopted as a land goal. _land_sent is set so
                // do_landing_logic does not send a second land command.
                if ((mode.Equals("LAND") && !_last_mode.Equals("LAND")) || (mode.Equals("QRTL") && !_last_mode.Equals("QRTL")))
                {
                    goal.fly = false;
                    _land_sent = true;
                }

                // Must be updated after both transition checks; otherwise the change would not be
                // seen.
                _last_mode = mode;

                // While abort is set, nothing else is pursued. goal_abort is sent once, and again
                // only after _rtl_sent is cleared, either by clear_inflight_commands or by a cycle
                // without abort.
                if (goal.abort)
                {
                    _message += ", Goal: Abort";
                    satisfied = false;
                    if (!_rtl_sent)
                    {
                        arc_system.goal_abort();
                        _rtl_sent = true;
                    }
                    return;
                }
                // Reached only without abort, so the next abort sends goal_abort again.
                _rtl_sent = false;

                // Takeoff or landing must finish before altitude or destination is considered. The
                // branch chosen follows goal.fly.
                if (!is_fly_satisfied)
                {
                    if (goal.fly)
                    {
                        _message += ", Goal: Takeoff";
                    }
                    else
                    {
                        _message += ", Goal: Land";
                    }
                    satisfied = false;

                    if (goal.fly)
                    {
                        do_takeoff_logic();
                    }
                    else
                    {
                        do_landing_logic(gps);
                    }
                    return;
                }

                // An air vehicle whose land goal is met, meaning it is disarmed, has nothing
                // further to do.
                if (!arc_system.is_ground_system && !goal.fly)
                {
                    _message += ", Goal: Satisfied";
                    satisfied = true;
                    return;
                }

                if (!is_immediate_alt_satisfied)
                {
                    _message += $", Goal: Immediate Altitude ({goal.immediate_alt.ToString()})";
                    satisfied = false;
                    do_immediate_altitude_logic(gps);
                    return;
                }

                // do_immediate_altitude_logic sets _destination_sent when it sends its altitude
                // command. When a destination is pending and the altitude stage just finished,
                // clearing the flag makes do_destination_logic send the go-to.
                if (!is_destination_satisfied)
                {
                    if (goal.immediate_alt != 0)
                    {
                        _destination_sent = false;
                    }
                }

                // Reached only with the altitude goal met, so the altitude goal and its flags are
                // cleared for the next altitude command.
                goal.immediate_alt = 0;
                _alt_break_sent = false;
                _alt_sent = false;
                _altitude_wide_seen = false;

                // When this is false, goal.destination is non-null, since is_destination_satisfied
                // returns true on null. That makes the dereferences in the status text safe to
                // evaluate.
                if (!is_destination_satisfied)
                {
                    _message += $", Goal: Destination ({goal.destination.lat.ToString()}, {goal.destination.lon.ToString()}, {goal.destination.alt.ToString()})";
                    satisfied = false;
                    do_destination_logic();
                    return;
                }

                // Arrival clears the destination and its send flags, so a later destination starts
                // fresh.
                goal.destination = null;
                _destination_sent = false;
                _waypoint_wide_seen = false;
                _destination_sent_time = DateTime.Now;

                // While following, the cycle stops here and leaves satisfied unchanged.
                // process_target_message keeps supplying new destinations.
                if (follow_target_system_id != 0)
                {
                    _message += $", Goal: Follow Target ({follow_target_system_id.ToString()})";
                    return;
                }

                _message += $", Goal: Satisfied";
                satisfied = true;
            }
            finally
            {

                System.Threading.Monitor.Exit(GoalEngine_runcycle_padlock);
            }
        }

        /// <summary>
        /// Re-engages a disengaged arc_system and clears its lastMode. Returns true only when it
        /// changed something; the callers in this class ignore the result.
        /// </summary>
        internal bool clear_clutch()
        {
            if (arc_system.is_disengaged)
            {
                arc_system.is_disengaged = false;
                arc_system.lastMode = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Maps one incoming command to goal changes and vehicle calls. Every path, including early
        /// returns after a rejection, goes through the finally block and runs run_cycle, so the
        /// change is acted on at once.
        /// </summary>
        internal void apply_arc_command(MavnetCore.Mavlink.MAVLink.mavlink_mavnet_command_t msg)
        {
            // Only ABORT gets through while a pilot has manual control.
            var cmd_whitelist = new List<byte>() { (byte)MAVNET_CMD.ABORT };


            if (is_in_manual_override && !cmd_whitelist.Contains((byte)msg.command))
            {
                log.Warn("Command ignored - system is in manual override due to mode)");
                arc_system.mavnet.SendArcMessage(MAV_SEVERITY.INFO, "Command Ignored because of manual override");
                return;
            }

            try
            {
                var g = arc_system.get_message(typeof(mavlink_global_position_int_t)) as mavlink_global_position_int_t;
                // relative_alt is in millimetres; for example 12500 gives 12.5 m. It is 0 when no
                // position message has been received.
                double current_alt = g is not null ? g.relative_alt * 0.001 : 0;

                 

                // PAUSE holds the vehicle and resets the send flags. Until UNPAUSE, run_cycle
                // returns at its pause check without sending anything.
                if (msg.command == MAVNET_CMD.PAUSE)
                {
                    goal.pause = true;
                    arc_system.set_hold_mode();
                    clear_inflight_commands();
                    SensorManager.GetInstance().ProcessCommand(SensorCommands.Pause);
                }
                else if (msg.command == MAVNET_CMD.UNPAUSE)
                {
                    // The vehicle is put back in AUTO only when the mission executor is active and
                    // GCS passthrough is off. Otherwise the next cycles resend the current goal
                    // through the cleared flags.
                    goal.pause = false;
                    if (!GCSPassthru)
                    {
                        if (Mavnet.GetInstance().alvolia.mission_executor.active)
                        {
                            arc_system.set_auto_mode();
                        }
                    }
                    clear_inflight_commands();
                    SensorManager.GetInstance().ProcessCommand(SensorCommands.Unpause);
                }
                else if (msg.command == MAVNET_CMD.TAKEOFF)
                {
                    // For example, a param4 of 15000 gives a takeoff goal of 15.0 m.
                    float alt = (float)(msg.param4 * 0.001); // convert mm to meters
                    // The geofence check comes before any goal field is touched, so a rejected
                    // takeoff leaves the old goal in place.
                    if (would_geofence_altitude_breach(alt))
                    {
                        arc_system.mavnet.SendArcMessage(MAV_SEVERITY.WARNING, "Takeoff: Geofence Breach Warning");
                        return;
                    }
                    clear_clutch();

                    goal.abort = false;
                    goal.pause = false;
                    goal.fly = true;
                    goal.immediate_alt = alt;
                    goal.destination = null;

                    clear_inflight_commands();
                    // clear_inflight_commands has just set this to MinValue. Moving it to 10 s ago
                    // means that, with ARM_RETRY_SEC at 15, the first arm command is sent about 5
                    // s after the takeoff command rather than on the first cycle.
                    _arm_sent_time = DateTime.Now.AddSeconds(-10);
                    SensorManager.GetInstance().ProcessCommand(SensorCommands.TakeOff);
                }
                else if (msg.command == MAVNET_CMD.LAND)
                {
                    // When params 5, 6 and 7 are all zero, the destination is left null and
                    // arc_system.land receives null.
                    if (msg.param5 == 0 && msg.param6 == 0 && msg.param7 == 0)
                    {
                        log.Debug("MAVLink.MAVNET_CMD.LAND -> Location was ALL zero, landing at HOME.");
                        goal.destination = null;
                    }
                    else
                    {
                        goal.destination = new mavnetPosition(msg);
                        log.Debug("MAVLink.MAVNET_CMD.LAND -> Location non-zero, landing at {0} Terrain Alt {1}.", goal.destination.ToString(), msg.param1);

                        // A non-zero param1 gives the ground height in millimetres for the landing
                        // point; for example 125000 gives 125.0 m.
                        if (msg.param1 != 0)
                        {
                            goal.destination.GroundASL = msg.param1 * 1e-3; // Convert from mm to meters.
                        }
                    }

                    // Any uploaded mission is cleared and the mapper reset, so
                    // is_destination_satisfied and do_destination_logic no longer act on old
                    // mission items.
                    clear_inflight_commands();
                    Mavnet.GetInstance().alvolia.apm_mission_manager.Send_mission_clear();
                    Mavnet.GetInstance().alvolia.apm_mission_manager.mapper.Reset();
                    follow_target_system_id = 0;
                    goal.abort = false;
                    goal.pause = false;
                    goal.fly = false;
                    goal.immediate_alt = 0;
                    SensorManager.GetInstance().ProcessCommand(SensorCommands.Land, goal.destination);
                }
                else if (msg.command == MAVNET_CMD.ABORT)
                {
                    // ABORT clears every other goal. Because clear_inflight_commands resets
                    // _rtl_sent, the following run_cycle sends goal_abort once.
                    follow_target_system_id = 0;
                    goal.abort = true;
                    goal.pause = false;
                    goal.fly = false;
                    goal.destination = null;
                    goal.immediate_alt = 0;
                    clear_inflight_commands();
                    Mavnet.GetInstance().alvolia.apm_mission_manager.Abort_Mission();
                    SensorManager.GetInstance().ProcessCommand(SensorCommands.Abort);
                }
                else if (msg.command == MAVNET_CMD.GO_TO || msg.command == MAVNET_CMD.GO_HOME)
                {
                    // GO_HOME takes its destination from the stored home position. GO_TO takes it
                    // from params 5 to 7, with param1 as an optional ground height, and is checked
                    // against the fence relative to home.
                    follow_target_system_id = 0;
                    var home = arc_system.get_message(typeof(mavlink_home_position_t)) as mavlink_home_position_t;
                    if (home is not null && msg.command == MAVNET_CMD.GO_HOME)
                    {
                        goal.destination = new mavnetPosition(msg, home);
                    }
                    else if (home is not null)
                    {
                        goal.destination = new mavnetPosition(msg);
                        if (msg.param1 != 0)
                        {
                            log.Debug("MAVLink.MAVNET_CMD.GO_TO -> Location non-zero, Going to {0} Terrain Alt {1}.", goal.destination.ToString(), msg.param1);
                            goal.destination.GroundASL = msg.param1 * 1e-3; // Convert from mm to meters.
                        }
                        // On a fence breach, the destination is dropped, the vehicle is paused in
                        // hold and a warning is sent. The run_cycle here and the one in the
                        // finally block both stop at the pause check.
                        if (would_geofence_breach(goal.destination, home))
                        {
                            goal.destination = null;
                            goal.pause = true;
                            arc_system.set_hold_mode();
                            arc_system.mavnet.SendArcMessage(MAV_SEVERITY.WARNING, "Goto: Geofence Breach Warning");
                            if (goal.destination != null)
                            {
                                log.Warn("Ignoring Goto: Geofence Breach Warning moving to {0}", goal.destination.ToString());
                            }
                            else
                            {
                                log.Warn("Ignoring Goto: Geofence Breach Warning.");
                            }
                            run_cycle();
                            return;
                        }
                    }
                    goal.pause = false;
                    goal.abort = false;
                    clear_clutch();
                    clear_inflight_commands();
                    // Chooses an altitude to reach before heading to the destination. A non-zero
                    // param4 is used as given. An air vehicle with a land goal climbs to its
                    // current height plus takeoff_altitude; for example, 2 m plus 10 m gives 12 m.
                    // Otherwise it goes straight there.
                    if (msg.param4 != 0)
                    {
                        goal.immediate_alt = (float)(msg.param4 * 0.001);
                    }
                    else if (!arc_system.is_ground_system && !goal.fly)
                    {
                        Utils.WriteLog("GOTO seen without a start altitude when the aircraft is landing");
                        goal.immediate_alt = (float)(current_alt + arc_system.takeoff_altitude);
                    }
                    else
                    {
                        goal.immediate_alt = 0;
                    }
                    // Set after the altitude choice, because that choice reads the earlier fly
                    // value.
                    goal.fly = true;

                }
                else if (msg.command == MAVNET_CMD.SET_IMMEDIATE_ALT)
                {
                    // param7 is in millimetres; for example 30000 gives 30.0 m. It is
                    // fence-checked before the goal changes.
                    double param7_alt = (msg.param7 * 0.001);
                    if (would_geofence_altitude_breach(param7_alt))
                    {
                        arc_system.mavnet.SendArcMessage(MAV_SEVERITY.WARNING, "Altitude: Geofence Breach Warning");
                        return;
                    }

                    goal.immediate_alt = (float)param7_alt;
                    goal.abort = false;
                    goal.pause = false;
                    goal.fly = true;
                    clear_clutch();
                    clear_inflight_commands();
                }
                else if (msg.command == MAVNET_CMD.SET_TARGET_POSITION)
                {
                    // Setting a fixed target ends any follow. param1, when non-zero, gives the
                    // target's ground height in millimetres.
                    follow_target_system_id = 0;

                    // Zero position clears ROI.
                    if (msg.param5 == 0 && msg.param6 == 0)
                    {
                        goal.target_position = null;
                        SensorManager.GetInstance().ProcessCommand(SensorCommands.TrackROI);
                    }
                    else
                    {
                        goal.target_position = new mavnetPosition(msg);
                        if (msg.param1 != 0)
                        {
                            log.Debug("MAVLink.MAVNET_CMD.SET_TARGET_POSITION -> Targeting {0} Terrain Alt {1}.", goal.target_position.ToString(), msg.param1);
                            goal.target_position.GroundASL = msg.param1 * 1e-3; // Convert from mm to meters.
                        }
                        SensorManager.GetInstance().ProcessCommand(SensorCommands.TrackROI, goal.target_position);
                    }

                    // Sends set_roi for the new target, or clear_roi when it was cleared.
                    set_target_roi();

                }
                else if (msg.command == MAVNET_CMD.SET_SPEED)
                {
                    // A zero speed is rejected before anything is sent. The finally block still
                    // runs a cycle.
                    if (msg.param1 == 0)
                    {
                        log.Warn("Nav speed cannot be set at zero");
                        return;
                    }
                    arc_system.set_speed(msg.param1 * 10); // cms
                    goal.speed = msg.param1; // m/s
                }
                else if (msg.command == MAVNET_CMD.SET_GRIPPER)
                {
                    // A non-zero param1 grabs; zero releases.
                    if (msg.param1 != 0)
                    {
                        SensorManager.GetInstance().ProcessCommand(SensorCommands.GripperGrab);
                    }
                    else
                    {
                        SensorManager.GetInstance().ProcessCommand(SensorCommands.GripperRelease);
                    }
                }
                else if (msg.command == MAVNET_CMD.SET_SENSOR_STATE)
                {
                    // Only a param1 of exactly 1 switches the sensor on; any other value switches
                    // it off. target_component selects which sensor.
                    if (msg.param1 == 1)
                    {
                        SensorManager.GetInstance().ProcessCommand(SensorCommands.SensorStateOn, null, msg.target_component);
                    }
                    else
                    {
                        SensorManager.GetInstance().ProcessCommand(SensorCommands.SensorStateOff, null, msg.target_component);
                    }
                }
                else if (msg.command == MAVNET_CMD.SET_PRIVERIO_STATE)
                {
                    // Looks up the sensor of type PRIVERIO and switches it by its component id. A
                    // non-zero param1 means on.
                    bool state = msg.param1 != 0;
                    SensorManager smg = SensorManager.GetInstance();
                    ISensor priverioSensor = smg.GetSensorByType(SensorType.PRIVERIO);
                    if (priverioSensor is not null) smg.ProcessCommand(state ? SensorCommands.SensorStateOn : SensorCommands.SensorStateOff, null, (byte)priverioSensor.ComponentId);
                    else log.Warn("Attempting to change state of Priverio sensor but no Priverio sensor available");
                }
                else if (msg.command == MAVNET_CMD.MISSION_STOP)
                {
                    // Stops the mission by holding and pausing the vehicle, then clears
                    // destination, altitude, target and follow through post_mission.
                    goal.pause = true;
                    arc_system.set_hold_mode();

                    post_mission();
                    clear_inflight_commands();
                }
                else if (msg.command == MAVNET_CMD.MISSION_CONTINUE)
                {
                    // Unpauses and returns the vehicle to AUTO only when passthrough is off and
                    // the mission manager state is not CLEAR.
                    goal.pause = false;
                    clear_clutch();
                    clear_inflight_commands();
                    if (!GCSPassthru)
                    {
                        if (arc_system.alvolia.apm_mission_manager.current_state != APMMissionState.CLEAR)
                        {
                            arc_system.set_mode_("AUTO");
                        }
                    }
                }
                else if (msg.command == MAVNET_CMD.TARGET_FOLLOW)
                {
                    // param1 is the target system id, param2 the standoff and param3 the bearing.
                    // An id of 0 ends following: the vehicle is held and paused, and the goal is
                    // cleared.
                    follow_target_system_id = msg.param1;
                    follow_target_standoff = msg.param2;
                    follow_target_bearing = msg.param3;

                    if (follow_target_system_id == 0)
                    {
                        goal.pause = true;
                        arc_system.set_hold_mode();
                        clear_inflight_commands();

                        stop_target_following(); // This will clear out target position and destination.
                    }
                    else
                    {
                        goal.abort = false;
                        goal.pause = false;
                    }
                }
                else if (msg.command == MAVNET_CMD.SET_COMPASS_DEC)
                {
                    log.Debug("MAVLink.MAVNET_CMD.SET_COMPASS_DEC -> Declination {0}", msg.param1);
                    // param1 is scaled by 0.01 before being written; for example 150 is written as
                    // 1.5.
                    arc_system.set_parameter("COMPASS_DEC", (float)(msg.param1 * 1e-2), MAV_PARAM_TYPE.REAL32); // m_rad
                }
                else
                {
                    log.Warn("Mavnet Cmd Not Processed. {0}", msg.command.ToString());
                }
            }
            finally
            {
                // Runs on every path through the command handler, including exceptions and early
                // returns.
                run_cycle();
            }
        }

        /// <summary>
        /// Requires the vehicle to be armed and a takeoff to have been sent. Once reached,
        /// completion is latched in _takeoff_complete. The height to reach is takeoff_ahl plus
        /// takeoff_altitude minus ALTITUDE_ACCEPT_METERS; for example 0 + 10 − 0.5 = 9.5 m
        /// relative.
        /// </summary>
        private bool is_takeoff_satisfied
        {
            get
            {
                if (!arc_system.is_armed)
                {
                    return false;
                }
                if (!_takeoff_sent)
                {
                    return false;
                }
                if (_takeoff_complete)
                {
                    return true;
                }
                double ahl = arc_system.takeoff_ahl;
                mavlink_global_position_int_t gps = get_gps();
                if (gps == null)
                {
                    // This error is sent on every evaluation made without a fix.
                    arc_system.mavnet.SendArcMessage(MAV_SEVERITY.ERROR, "No GPS Lock, Takeoff failed");
                    return false;
                }
                double current_alt = gps.relative_alt * .001;
                double altitude_satisfied_altitude = ahl + arc_system.takeoff_altitude - ALTITUDE_ACCEPT_METERS;

                //if the system is in the air, the take off is done.

                if (current_alt >= altitude_satisfied_altitude)
                {
                    _takeoff_complete = true;
                    // An altitude goal already below the height reached at takeoff is dropped, so
                    // is_immediate_alt_satisfied passes instead of sending a descent. For example,
                    // a goal of 5 m with the vehicle at 9.6 m is cleared.
                    if (goal.immediate_alt < current_alt)
                    {
                        goal.immediate_alt = 0;
                    }
                }
                return _takeoff_complete;
            }
        }
        /// <summary>
        /// Landing counts as done when the vehicle is disarmed.
        /// </summary>
        private bool is_landing_satisfied
        {
            get
            {
                return !arc_system.is_armed;
            }
        }
        /// <summary>
        /// A goal of 0 means there is no altitude goal. Otherwise the tiered acceptance applies;
        /// for example, with a goal of 20 m and the vehicle at 18.7 m, the 1.3 m gap starts the
        /// wide timer and passes after more than 10 s. The wide flag is cleared on success so the
        /// next goal starts a fresh timer.
        /// </summary>
        private bool is_immediate_alt_satisfied
        {
            get
            {
                if (goal.immediate_alt == 0)
                {
                    return true;
                }

                if (arc_system.is_ground_system)
                {
                    /* When the drone lands (after landing on destination) the new point has no immediate altitude until the next GOTO */
                    return true;
                }

                mavlink_global_position_int_t current_pos = get_gps();

                if (current_pos == null)
                {
                    return false;
                }
                double current_alt = current_pos.relative_alt * .001;
                double delta = Math.Abs(goal.immediate_alt - current_alt);

                if (delta < ALTITUDE_ACCEPT_METERS)
                {
                    return true;
                }

                if (delta < ALTITUDE_WIDE_ACCEPT_METERS && !_altitude_wide_seen)
                {
                    _altitude_wide_seen = true;
                    _altitude_wide_time = DateTime.Now;
                }

                if (_altitude_wide_seen)
                {
                    //ok we are close enough and have had enough time to come into balance with the set altitude.
                    var span = DateTime.Now - _altitude_wide_time;
                    if (span.TotalSeconds > ALTITUDE_WIDE_ACCEPT_SEC)
                    {
                        _altitude_wide_seen = false;
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Resolves in this order: no destination passes; an active mission whose current item the
        /// mapper reports complete passes; otherwise the distance to the destination decides, using
        /// the same two tiers as altitude. A missing or 0/0 fix never passes.
        /// </summary>
        private bool is_destination_satisfied
        {
            get
            {
                var conf = mavnetConfig.GetInstance();

                if (goal.destination == null)
                {
                    return true;
                }
                if (Mavnet.GetInstance().alvolia.mission_executor.active && arc_system.alvolia.apm_mission_manager.mapper.IsComplete(arc_system.alvolia.mission_executor.sequence))
                {
                    return true;
                }

                mavlink_global_position_int_t pos = get_gps();
                if (pos == null || (pos.lat == 0 && pos.lon == 0))
                {
                    return false;
                }
                var dlat = pos.lat;
                var dlon = pos.lon;
                var d = (new mavnetPosition(pos)).DistanceTo(new mavnetPosition(goal.destination)) * 1000;

                if (d < WAYPOINT_ACCEPT_METERS)
                {
                    return true;
                }

                // The timer is checked only once the flag is set, so the stale _waypoint_wide_time
                // used in the subtraction before that has no effect.
                if (d < WAYPOINT_WIDE_ACCEPT_METERS && _waypoint_wide_seen == false)
                {
                    _waypoint_wide_seen = true;
                    _waypoint_wide_time = System.DateTime.Now;
                }

                var span = DateTime.Now - _waypoint_wide_time;
                if (_waypoint_wide_seen && span.TotalSeconds > WAYPOINT_WIDE_ACCEPT_SEC)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Missing inputs count as a breach. For fence types in fence_with_radius, a destination
        /// farther from home than fence_radius is a breach. The destination's altitude is then
        /// checked against the altitude fence.
        /// </summary>
        private bool would_geofence_breach(mavnetPosition dest, mavlink_home_position_t home)
        {
            if (dest == null || home == null)
            {
                log.Error("would_geofence_breach called with null position");
                return true;
            }
            byte[] fence_with_radius = new byte[] { 2, 3, 6, 7 };
            if (arc_system.fence_enable && fence_with_radius.Contains(arc_system.fence_type) && home != null)
            {
                var r = arc_system.fence_radius;
                // Home latitude and longitude are degrees times 1e7; for example 473977418 becomes
                // 47.3977418. The DistanceTo result is multiplied by 1000 before the compare with
                // fence_radius.
                var d = (new mavnetPosition(home.latitude * (1e-7), home.longitude * (1e-7), 0)).DistanceTo(new mavnetPosition(dest)) * 1000;
                if (d > r)
                {
                    return true;
                }
            }

            return would_geofence_altitude_breach(dest.alt);
        }
        /// <summary>
        /// Applies only when the fence is enabled and its type is in fence_with_alt. An altitude
        /// equal to fence_alt_max is allowed; for example, with a maximum of 100, 100 passes and
        /// 100.1 is a breach.
        /// </summary>
        private bool would_geofence_altitude_breach(double alt)
        {
            byte[] fence_with_alt = new byte[] { 1, 3, 5, 7 };
            if (arc_system.fence_enable && fence_with_alt.Contains(arc_system.fence_type))
            {
                var max_alt = arc_system.fence_alt_max;
                if (alt > max_alt)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// While disarmed, arming is retried and _takeoff_sent kept false, so takeoff is sent after
        /// arming succeeds. It then waits for a position after arming before sending takeoff once.
        /// </summary>
        private void do_takeoff_logic()
        {
            if (!arc_system.is_armed)
            {
                do_arming_logic();
                _takeoff_sent = false;
                return;
            }

            if (!arc_system.gps_seen_after_arm)
            {
                /* Can't takeoff without gps at ekf location! */
                return;
            }

            if (!_takeoff_sent)
            {
                arc_system.takeoff();
                _takeoff_sent = true;
                _takeoff_complete = false;
                arc_system.mavnet.SendArcMessage(MAV_SEVERITY.INFO, "Taking Off");
            }
        }

        /// <summary>
        /// Sends land once, toward goal.destination, which may be null. It is sent again only after
        /// clear_inflight_commands clears _land_sent. The current_pos parameter is not read.
        /// </summary>
        private void do_landing_logic(mavlink_global_position_int_t current_pos = null)
        {
            if (!(_land_sent))
            {
                _land_sent = true;
                arc_system.land(goal.destination);
                arc_system.mavnet.SendArcMessage(MAV_SEVERITY.INFO, "Landing");
            }
        }

        /// <summary>
        /// Worked through from a reset: sends happen when _arm_sent is 0, 1, 2 and 3, each more
        /// than 15 s after the previous one. When _arm_sent reaches 4, the warning reports 4
        /// attempts and the count goes to 5. Every later call returns without sending.
        /// </summary>
        private void do_arming_logic()
        {
            if (_arm_sent == MAX_ARM_ATTEMPTS)
            {
                string not_able_to_arm_msg = string.Format("Unable to arm system in {0} attempts", _arm_sent);
                _arm_sent++;
                arc_system.mavnet.SendArcMessage(MAV_SEVERITY.WARNING, not_able_to_arm_msg);
            }

            if (_arm_sent >= MAX_ARM_ATTEMPTS)
            {
                return;
            }

            if ((DateTime.Now - _arm_sent_time).TotalSeconds > ARM_RETRY_SEC)
            {
                arc_system.arm();
                _arm_sent++;
                _arm_sent_time = DateTime.Now;
            }
        }

        /// <summary>
        /// Sends one altitude command per goal. Once _alt_sent is set, it waits for
        /// is_immediate_alt_satisfied, after which run_cycle clears the flags.
        /// </summary>
        private void do_immediate_altitude_logic(mavlink_global_position_int_t current_gps)
        {
            if (_alt_sent)
            {
                /* Waiting for altitude wide */
                return;
            }

            // The brake applies to copters only. If speed stays above the threshold, the altitude
            // change waits up to BREAK_MAX_SEC after the hold, then proceeds anyway. If speed
            // drops below the threshold, it proceeds on the next cycle.
            if (arc_system.system_name.Equals("copter"))
            {
                /* If speed is excessive pause the aircraft before changing the altitude */
                bool brake_required = false;
                var vfr = arc_system.get_message(typeof(mavlink_vfr_hud_t)) as mavlink_vfr_hud_t;

                if (vfr is not null)
                {
                    brake_required = vfr.groundspeed > BREAK_GROUND_SPEED_THRESHOLD;
                }

                if (brake_required)
                {
                    DateTime now = DateTime.Now;
                    if (!_alt_break_sent)
                    {
                        arc_system.set_hold_mode();
                        _alt_break_sent = true;
                        _alt_break_time = now;
                        return;
                    }

                    var seconds = (now - _alt_break_time).TotalSeconds;
                    if (seconds < BREAK_MAX_SEC)
                    {
                        Utils.WriteLog("Waiting for brake");
                        return;
                    }
                }
            }

            var alt = current_gps.relative_alt / 1000;
            // In AUTO, the altitude is left alone while the vehicle is more than 5 m from the
            // goal; for example at 30 m with a goal of 20 m, it returns and waits.
            if (arc_system.mode.Equals("AUTO"))
            {
                // We are in AUTO and maybe we are still going to the mission waypoint.  Until we are close, don't manipulate the altitude!
                if (Math.Abs(alt - goal.immediate_alt) > 5)
                {
                    return;
                }
            }

            if (!_alt_sent)
            { 
                // With a known last destination, the altitude is sent as a go-to to that point at
                // the goal altitude. Otherwise a change_altitude is sent at the current position.
                if (goal.last_destination != null && !(goal.last_destination.IsUnknown))
                {
                    /* 
                        ArduPilot documentation says: DO_CHANGE_ALTITUDE will not change the altitude to frames other than
                        MAV_FRAME_GLOBAL or MAV_FRAME_GLOBAL_RELATIVE_ALT. The location given in params 5,6 will be used for
                        some altitude frames.

                        MAVLINK doc mentions which frame: MAV_FRAME_GLOBAL_INT - Global (WGS84), altitude in meters expressed as * 1000 (millimeters) above MSL.

                        Sometimes using DO_REPOSITION (MAV_CMD_DO_REPOSITION) will work better:
                        https://ardupilot.org/copter/docs/common-mavlink-mission-command-messages-mav_cmd.html#mav-cmd-do-reposition
                    */
                    log.Info("Sending goto for immediate altitude {0}" + goal.last_destination.ToString());
                    arc_system.go_to((float)(goal.last_destination.Latitude), (float)(goal.last_destination.Longitude), goal.immediate_alt);
                }
                else
                {
                    double lat = current_gps.lat * (1e-7);
                    double lon = current_gps.lon * (1e-7);
                    arc_system.change_altitude((float)(lat), (float)(lon), goal.immediate_alt);
                }
                // Marking the destination sent keeps do_destination_logic quiet during the climb.
                // run_cycle clears it again once the altitude is reached.
                _destination_sent = true;
                _alt_sent = true;
            }
        }
        /// <summary>
        /// Guards against nested entry on the same thread, which the re-entrant run_cycle lock
        /// would allow. It is reset in the finally block on every exit.
        /// </summary>
        private bool do_destination_logic_padlock;

        private void do_destination_logic()
        {
            if (do_destination_logic_padlock)
            {
                return;
            }

            try
            {
                do_destination_logic_padlock = true;

                // A disarmed ground system is armed first, and the destination is sent on a later
                // cycle.
                if (arc_system.is_ground_system && !arc_system.is_armed)
                {
                    arc_system.arm();
                    _destination_sent = false;
                    return;
                }
                if (!_destination_sent)
                {
                    // With no active mission, or while paused, the destination goes out as a
                    // single go-to with the camera target re-applied.
                    if (!Mavnet.GetInstance().alvolia.mission_executor.active || goal.pause)
                    {
                        var dlat = goal.destination.lat;
                        var dlon = goal.destination.lon;
                        var dalt = goal.destination.alt;
                        arc_system.go_to((float)dlat, (float)dlon, dalt);
                        _destination_sent = true;
                        _destination_sent_time = DateTime.Now;
                        set_target_roi();
                        return;
                    }
                    else
                    {
                        var ex = Mavnet.GetInstance().alvolia.mission_executor;

                        //if the mission manager is busy, we wait. We want to do nothing until the FCU has heard us
                        if (Mavnet.GetInstance().alvolia.apm_mission_manager.current_state != APMMissionState.CLEAR)
                        {
                            return;
                        }

                        //the FCU has this item from an earlier push and flies on to it by itself
                        if (Mavnet.GetInstance().alvolia.apm_mission_manager.mapper.IsLoaded(ex.sequence))
                        {
                            _destination_sent = true;
                            return;
                        }

                        //ok cool lets see if we need to push a mission to mavlink, which means we want to clear anything GCS might have sent.
                        if (GCSPassthru || !send_mavnet_items_to_mavlink(Mavnet.GetInstance().alvolia.mission_executor))
                        {
                            if (goal.destination != null)
                            {
                                log.Info("do_destination_logic: using GUIDED to go to single goal destination. Goal:{0}", goal?.destination?.ToString());

                                var dlat = goal.destination.lat;
                                var dlon = goal.destination.lon;
                                var dalt = goal.destination.alt;

                                arc_system.go_to((float)dlat, (float)dlon, dalt);
                                _destination_sent = true;
                            }
                            else
                            {
                                log.Warn("do_destination_logic: send_mavnet_items_to_mavlink() failed, destination null.");
                                _destination_sent = true;
                            }
                            set_target_roi();
                            return;
                        }
                    }
                }
                // Checked on cycles that get past the send logic. A rangefinder failsafe pauses
                // and holds the vehicle.
                if (is_rangefinder_failsafe)
                {
                    goal.pause = true;
                    arc_system.set_hold_mode();
                    arc_system.mavnet.SendArcMessage(MAV_SEVERITY.WARNING, "Paused due to rangefinder failsafe");
                }
            }
            finally
            {
                do_destination_logic_padlock = false;
            }
        }

        /// <summary>
        /// Builds waypoints from the current mission sequence onward. GO_TO and GO_HOME become
        /// waypoints, listed sensor and camera commands are passed over, and the first other
        /// command ends the scan. Returns false when no waypoint was built; otherwise it starts the
        /// upload and returns true.
        /// </summary>
        private bool send_mavnet_items_to_mavlink(MissionExecutor mission_executor)
        {
            List<mavlink_mission_item_int_t> mission = new List<mavlink_mission_item_int_t>();
            log.Debug("send_mavnet_items_to_mavlink called.");
            bool skip_next = false;
            if (mission_executor == null || mission_executor.mission_items == null)
            {
                log.Info("send_mavnet_items_to_mavlink called with no mission");
                return false;
            }
            for (int i = mission_executor.sequence; i < mission_executor.mission_items.Count; i++)
            {
                if (skip_next)
                {
                    skip_next = false;
                    continue;
                }

                var item = mission_executor.mission_items[i];

                if (item.command == MAVNET_CMD.GO_TO || item.command == MAVNET_CMD.GO_HOME)
                {
                    log.Debug("send_mavnet_items_to_mavlink: Found GOTO or GO_HOME, adding item");

                    int dlat;
                    int dlon;
                    float dalt;


                    if (item.command == MAVNET_CMD.GO_TO)
                    { 
                        dlat = item.param5;
                        dlon = item.param6;
                        dalt = (float)(item.param7 * 1e-3); // Convert from mm to meters                         
                    }
                    else
                    {
                        var home = arc_system.get_message(typeof(mavlink_home_position_t)) as mavlink_home_position_t;
                        if (home is not null)
                        {
                            dlat = home.latitude;
                            dlon = home.longitude;
                            dalt = (float)(arc_system.ArduParams["RTL_ALT"].value * 1e-2); // Convert from centimeter to meters
                        }
                        else
                        {
                            // This exception leaves do_destination_logic and run_cycle, whose
                            // finally blocks release the padlock flag and the cycle lock.
                            throw new Exception("HOME position not Available");
                        }

                    }
                    var test_dest = new mavnetPosition(dlat, dlon, dalt);
                    log.Debug("send_mavnet_items_to_mavlink: RAW Lat:{0}  Lon:{1}, Alt:{2}", item.param5, item.param6, item.param7);
                    log.Debug("send_mavnet_items_to_mavlink: Lat:{0}  Lon:{1}, Alt:{2}", dlat, dlon, dalt);


                    // seq keeps the mission executor's own index; for example, starting at
                    // sequence 3, the items get seq 3, 4 and onward. Altitude is relative to home,
                    // in metres.
                    var msg = new mavlink_mission_item_int_t()
                    {
                        target_system = (byte)Mavnet.GetInstance().alvolia.arc_system.system_id,
                        target_component = 1,
                        seq = (ushort)i, //set the sequence number
                        frame = MAV_FRAME.GLOBAL_RELATIVE_ALT,

                        /* If quadrotor we have to use spline for climbs */
                        command = arc_system.system_type == MAV_TYPE.QUADROTOR ? MAV_CMD.NAV_SPLINE_WAYPOINT : MAV_CMD.NAV_WAYPOINT,
                        current = 1, // is the "current" mission item?
                        autocontinue = 1,
                        param1 = 0, // Hold time
                        param2 = 0, // Acceptance time, this is in the FCUs gift, we will subscribe and record our updates on mavlink.
                        param3 = 0, // Pass by radius, this is in the FCUs gift, we will subscribe and record our updates on mavlink.
                        param4 = 0, // Yaw angle - assuming this has some be with the drone as its traveling?  instead we will send double waypoints before turning (doSetRoi)
                        x = dlat,
                        y = dlon,
                        z = dalt,
                        mission_type = MAV_MISSION_TYPE.MISSION,
                    };
                    mission.Add(msg);
                }
                else if (item.command == MAVNET_CMD.SET_PRIVERIO_STATE || item.command == MAVNET_CMD.CAMERA_TRIGGER || item.command == MAVNET_CMD.SENSOR_CMD || item.command == MAVNET_CMD.SET_SENSOR_STATE)
                {
                    log.Debug("send_mavnet_items_to_mavlink() skipping over {0}.", item.command.ToString());
                }
                else
                {
                    log.Debug("send_mavnet_items_to_mavlink() Encountered unknown CMD: {0}.", item.command.ToString());
                    break;
                }
            }

            if (mission.Count == 0)
            {
                return false;
            }
            log.Debug("send_mavnet_items_to_mavlink: Sending mission. Count {0}", mission.Count);
            Mavnet.GetInstance().alvolia.apm_mission_manager.Load_Mission(Mavnet.GetInstance().alvolia.arc_system, mission, MAV_MISSION_TYPE.MISSION, true);

            return true;
        }

        private void do_destination_logic_original()
        {
            if (arc_system.is_ground_system && !arc_system.is_armed)
            {
                arc_system.arm();
                _destination_sent = false;
                return;
            }
            if (!_destination_sent)
            {
                var dlat = goal.destination.lat;
                var dlon = goal.destination.lon;
                var dalt = goal.destination.alt;
                arc_system.go_to((float)dlat, (float)dlon, dalt);
                _destination_sent = true;
                set_target_roi();
                return;
            }
            if (is_rangefinder_failsafe)
            {
                goal.pause = true;
                arc_system.set_hold_mode();
                arc_system.mavnet.SendArcMessage(MAV_SEVERITY.WARNING, "Paused due to rangefinder failsafe");
            }
        }

        /// <summary>
        /// Applies goal.target_position as the vehicle's region of interest, or clears it when
        /// there is no target.
        /// </summary>
        private void set_target_roi()
        {
            if (goal.target_position != null)
            {
                var tlat = goal.target_position.lat;
                var tlon = goal.target_position.lon;
                var talt = goal.target_position.alt;

                arc_system.set_roi((float)tlat, (float)tlon, talt);
            }
            else
            {
                arc_system.clear_roi();
            }
        }

        /// <summary>
        /// Turns a target position report into a follow destination. The message is ignored when
        /// the vehicle has no fix or the target reports 0/0. Otherwise it sets the target and ROI,
        /// places the destination at follow_target_bearing and follow_target_standoff from the
        /// target, forces a re-send, and runs a cycle.
        /// </summary>
        public void process_target_message(MavnetMessage msg)
        {
            if (get_gps() == null)
            {
                return;
            }

            int mavnet_target_lon = GetLon(msg);
            int mavnet_target_lat = GetLat(msg);
            int mavnet_target_alt = GetAlt(msg);


            if (mavnet_target_lon == 0 && mavnet_target_lat == 0)
            {
                return;
            }

            // The lat/lon values are the integers read from the payload; the altitude is passed as
            // a float.
            mavnetPosition target_position = new mavnetPosition(mavnet_target_lat, mavnet_target_lon, (float)mavnet_target_alt);
            goal.target_position = target_position;
            set_target_roi();


            mavnetPosition destination = target_position.position_offset(follow_target_bearing, follow_target_standoff);


            goal.destination = destination;
            _destination_sent = false;
            run_cycle();
        }

        /// <summary>
        /// Finds a public field named latitude on the payload by reflection and returns 0 when
        /// there is none. The unboxing cast needs the field to hold an int.
        /// </summary>
        private static int GetLat(MavnetMessage p)
        {
            FieldInfo[] fields = p.payload.GetType().GetFields();

            for (int i = 0; i < fields.Length; i++)
            {
                if (fields[i].Name.Equals("latitude"))
                {
                    return (int)fields[i].GetValue(p.payload);
                }
            }
            return 0;
        }

        /// <summary>
        /// Same lookup as GetLat, for the longitude field.
        /// </summary>
        private static int GetLon(MavnetMessage p)
        {
            FieldInfo[] fields = p.payload.GetType().GetFields();

            for (int i = 0; i < fields.Length; i++)
            {
                if (fields[i].Name.Equals("longitude"))
                {
                    return (int)fields[i].GetValue(p.payload);
                }
            }
            return 0;
        }

        /// <summary>
        /// Same lookup as GetLat, for altitude_ahl. A missing field gives 0.
        /// </summary>
        private static int GetAlt(MavnetMessage p)
        {
            FieldInfo[] fields = p.payload.GetType().GetFields();

            for (int i = 0; i < fields.Length; i++)
            {
                if (fields[i].Name.Equals("altitude_ahl"))
                {
                    return (int)fields[i].GetValue(p.payload);
                }
            }
            return 0;
        }


        /// <summary>
        /// Ground systems need no takeoff or landing. For other systems, this picks the landing or
        /// takeoff check from goal.fly.
        /// </summary>
        private bool is_fly_satisfied
        {
            get
            {
                if (arc_system.is_ground_system)
                {
                    return true;
                }

                if (!goal.fly)
                {
                    return is_landing_satisfied;
                }
                return is_takeoff_satisfied;
            }
        }
        /// <summary>
        /// Reports a failsafe when the rangefinder failsafe is enabled and the last reading is
        /// below fs_rangefinder_alt. With no rangefinder message, it is false.
        /// </summary>
        private bool is_rangefinder_failsafe
        {
            get
            {
                var rf = arc_system.get_message(typeof(mavlink_rangefinder_t)) as mavlink_rangefinder_t;
                if (rf != null)
                {
                    if (arc_system.fs_rangefinder && rf.distance < arc_system.fs_rangefinder_alt)
                    {
                        return true;
                    }
                }
                return false;
            }
        }


        // modes the goal engine puts the vehicle in (or follows when the FMU takes them itself); armed in any other mode, a pilot has it
        static readonly string[] goal_engine_modes = { "GUIDED", "AUTO", "RTL", "LAND", "QRTL", "BRAKE", "HOLD" };

        /// <summary>
        /// True only while armed in a mode outside goal_engine_modes; for example armed in LOITER
        /// is true and armed in GUIDED is false. A disarmed vehicle is never in override.
        /// </summary>
        public bool is_in_manual_override
        {
            get
            {
                var mode = arc_system.mode;
                return arc_system.is_armed && !goal_engine_modes.Contains(mode);
            }
        }

        /// <summary>
        /// Returns the latest position message, treating exactly 0/0 as no fix, so callers only
        /// need a null check.
        /// </summary>
        private mavlink_global_position_int_t get_gps()
        {
            var gps = arc_system.get_message(typeof(mavlink_global_position_int_t)) as mavlink_global_position_int_t;
            if (gps == null)
            {
                return null;
            }
            if (gps.lat == 0 && gps.lon == 0)
            {
                return null;
            }
            return gps;
        }

        private mavlink_attitude_t get_attitude()
        {
            var att = arc_system.get_message(typeof(mavlink_attitude_t)) as mavlink_attitude_t;
            if (att == null)
            {
                return null;
            }

            return att;
        }

        internal void apply_arc_parameter(MavnetMessage msg)
        {
        }
    }
}
