/*
 * Steps through a loaded list of mission commands for a GoalEngine. load_mission stores the list,
 * resets the cursor and pushes SET_RALLY_POINT items to the arc system. apply_arc_command handles
 * outside commands, most of which stop the mission, and mission control commands, and then calls
 * run_cycle. run_cycle keeps fetching and dispatching items while the mission is active, the goal
 * engine reports satisfied and no delay is pending, and calls post_mission when the list runs out.
 * sequence holds the index of the item in progress and next_sequence the index to fetch next.
 */
using melneMex;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using MavnetCore.Mavlink;

namespace melneMex
{
    /// <summary>
    /// Holds the mission cursor and delay state; mission_items must be loaded through load_mission
    /// before MISSION_RUN can start anything.
    /// </summary>
    public class MissionExecutor
    {
        public bool active { get; set; }
        private GoalEngine goal_engine;
        /// <summary>
        /// 100 km expressed in meters, compared against the home-to-current distance in
        /// can_mission_start.
        /// </summary>
        private const int MAXIMUM_HOME_DISTANCE_METERS = 100 * 1000;
        /// <summary>
        /// Index of the item most recently fetched; piloting commands copy it into next_sequence so
        /// a later MISSION_CONTINUE re-issues that item.
        /// </summary>
        public int sequence;
        private int next_sequence;
        public bool delay;
        /// <summary>
        /// Seconds left on the current delay, refreshed by is_delayed: -1 for an open-ended delay
        /// and 0 once it has run out.
        /// </summary>
        public int delay_time_remaining;
        public DateTime delay_started;
        /// <summary>
        /// Taken from the DELAY item's param1 as seconds; a negative value waits until
        /// MISSION_CONTINUE clears it.
        /// </summary>
        public int delay_time;
        public List<MavnetCore.Mavlink.MAVLink.mavlink_mavnet_command_t> mission_items;

        /**
         * @brief Determines whether it is save to start the mission.
         * @return if the condition is satisfied.
         */
        public bool can_mission_start
        {
            // Requires a SET_HOME_POINT item, a GPS fix and a home point within
            // MAXIMUM_HOME_DISTANCE_METERS; only the first SET_HOME_POINT in the list is checked.
            get
            {
                MavnetCore.Mavlink.MAVLink.mavlink_mavnet_command_t home_position = null;

                // Check for the home position
                foreach (var m in mission_items)
                {
                    if (m.command == MavnetCore.Mavlink.MAVLink.MAVNET_CMD.SET_HOME_POINT)
                    {
                        home_position = m;
                        break;
                    }
                }
                if (home_position == null)
                {
                    Utils.WriteLog("No Home position specified in the mission");
                    return false;
                }

                // Check valid current gps position
                MavnetCore.Mavlink.MAVLink.mavlink_global_position_int_t current_position;
                current_position = goal_engine.arc_system.get_message(typeof(MavnetCore.Mavlink.MAVLink.mavlink_global_position_int_t)) as MavnetCore.Mavlink.MAVLink.mavlink_global_position_int_t;
                // A latitude or longitude of exactly 0 is treated as no fix.
                if (current_position == null || current_position.lat == 0 || current_position.lon == 0)
                {
                    Utils.WriteLog("Current position unknown");
                    return false;
                }

                // Check proximity between the mission home and the current position
                double delta = new mavnetPosition(current_position).DistanceTo(new mavnetPosition(home_position), UnitOfLength.Kilometers);
                // Example: a distance of 120.5 km becomes 120500 m, which exceeds 100000, so the
                // start is refused and the distance is logged in km.
                if (delta * 1000.0 > MAXIMUM_HOME_DISTANCE_METERS)
                {
                    Utils.WriteLog("Mission home is too far from the current position: " + delta.ToString() + "km");
                    return false;
                }

                return true;
            }
        }

        /**
         * @brief Determines is the mission is in delay state
         */
        public bool is_delayed
        {
            // Has side effects: it refreshes delay_time_remaining and clears delay once time runs
            // out. Example: delay_time 30 with 12 seconds elapsed leaves 18 and returns true; at
            // 30 seconds it returns false and ends the delay.
            get
            {
                // refresh the remaining time
                if (!delay)
                {
                    return false;
                }
                if (delay_time < 0)
                {
                    delay_time_remaining = -1;
                    return true;
                }
                // Elapsed time is truncated to whole seconds before subtracting.
                int time_remaining = delay_time - (int)(DateTime.Now - delay_started).TotalSeconds;
                if (time_remaining > 0)
                {
                    delay_time_remaining = time_remaining;
                    return true;
                }

                // Delay over now
                delay_time_remaining = 0;
                delay = false;
                return false;
            }
        }

        private Logger log = LogManager.GetCurrentClassLogger();

        public MissionExecutor(GoalEngine goalEngine)
        {
            goal_engine = goalEngine;
        }

        /*
        Public methodd for assigning a new mission to the executor
        */
        public void load_mission(List<MAVLink.mavlink_mavnet_command_t> _mission_items)
        {
            // The list is kept as given and the executor is left inactive, so nothing runs until a
            // MISSION_RUN command.
            mission_items = _mission_items;
            active = false;
            sequence = 0;
            next_sequence = 0;
            delay = false;
            delay_time_remaining = 0;

            // Rally points are pushed to the arc system at load time, not when their items are
            // reached.
            load_rally_points();
        }
        /**
         * @brief      Tells the executor to run the given command
         * @param      msg  command
         * @param      from_mission  msg is the running mission's item, not a command given from outside
         */
        public void apply_arc_command(MAVLink.mavlink_mavnet_command_t msg, bool from_mission = false)
        {
            /*
             * A "new" command (piloting commands, etc). Stops any mission
             */
            if (msg.command == MAVLink.MAVNET_CMD.TAKEOFF)
            {
                active = false;
                next_sequence = sequence;
            }
            else if (msg.command == MAVLink.MAVNET_CMD.LAND)
            {
                active = false;
                next_sequence = sequence;
            }
            else if (msg.command == MAVLink.MAVNET_CMD.ABORT)
            {
                active = false;
                next_sequence = sequence;
            }
            else if (msg.command == MAVLink.MAVNET_CMD.GO_TO)
            {
                active = false;
                next_sequence = sequence;
            }
            else if (msg.command == MAVLink.MAVNET_CMD.GO_HOME)
            {
                active = false;
                next_sequence = sequence;
            }

            /*
             * Mission Commands
             */
            else if (msg.command == MAVLink.MAVNET_CMD.MISSION_RUN)
            {
                var new_sequence = msg.param1;
                // param1 is the index to start from; an unloaded mission or an index outside
                // 0..Count-1 is rejected before run_cycle is reached.
                if (mission_items == null || new_sequence < 0 || new_sequence >= mission_items.Count)
                {
                    Utils.WriteLog("Invalid sequence number for loaded mission: " + new_sequence.ToString());
                    return;
                }

                // Check the home position against the present location
                if (new_sequence == 0 && !can_mission_start)
                {
                    Utils.WriteLog("Mission Run Denied");
                    return;
                }

                // Clears the sequence mapping before the new run so old item states do not carry
                // over.
                Mavnet.GetInstance().alvolia.apm_mission_manager.mapper.Reset();

                sequence = new_sequence;
                next_sequence = sequence;
                active = true;
                delay = false;
                delay_time_remaining = 0;

                // param4 is scaled by 0.001 before being passed on, so 2500 becomes 2.5.
                goal_engine.pre_mission((float)(msg.param4 * 0.001));
            }
            else if (msg.command == MAVLink.MAVNET_CMD.MISSION_STOP)
            {
                active = false;

                // Leaves sequence and next_sequence unchanged.
                Mavnet.GetInstance().alvolia.apm_mission_manager.Abort_Mission();
            }
            else if (msg.command == MAVLink.MAVNET_CMD.PAUSE)
            {
                // next_sequence is left pointing past the current item, so UNPAUSE carries on with
                // the following item, while MISSION_CONTINUE from an inactive state rewinds to the
                // current one.
                active = false;
            }
            else if (msg.command == MAVLink.MAVNET_CMD.UNPAUSE)
            {

                active = true;
            }
            else if (msg.command == MAVLink.MAVNET_CMD.MISSION_CONTINUE)
            {
                // Handles one case only, checked in order: resume a stopped mission, end a pending
                // delay, leave target following, or do nothing.
                if (mission_items == null || mission_items.Count == 0)
                {
                    Utils.WriteLog("Continue mission given with no loaded mission: ignored");
                    return;
                }

                if (!active)
                {
                    Utils.WriteLog("Continue suspended mission");
                    next_sequence = sequence;
                    active = true;
                }
                else if (delay)
                {
                    Utils.WriteLog("Continuing mission past delay");
                    delay = false;
                    delay_time_remaining = 0;
                }
                else if (goal_engine.follow_target_system_id != 0)
                {
                    Utils.WriteLog("Continue mission past target following mode");
                    goal_engine.stop_target_following();
                }
                else
                {
                    Utils.WriteLog("Continue active mission no-op");
                }

            }

            /*
             * Misc commands
             */
            else if (msg.command == MAVLink.MAVNET_CMD.CAMERA_TRIGGER)
            {
                // Run the camera trigger
                var gpsPosition = goal_engine.arc_system.get_message(typeof(MAVLink.mavlink_global_position_int_t)) as MAVLink.mavlink_global_position_int_t;
                if (gpsPosition == null
                    || gpsPosition.lat == 0
                    || gpsPosition.lon == 0)
                {
                    // With no fix, no picture is taken, but the mission handling below still
                    // applies.
                    log.Warn("Invalid GPS for CAMERA_TRIGGER");
                }
                else
                {
                    var attitude = goal_engine.arc_system.get_message(typeof(MAVLink.mavlink_attitude_t)) as MAVLink.mavlink_attitude_t;

                    var imgPos = new mavnetImagePosition(gpsPosition);
                    imgPos.AddAttitiude(attitude);
                    
                    SensorManager.GetInstance().ProcessCommand(SensorCommands.TakePicture, imgPos, 0);
                }

                // As a mission item the trigger lets the mission go on; sent from outside it stops
                // the mission like a piloting command.
                if (!from_mission)
                {
                    active = false;
                    next_sequence = sequence;
                }
            }
            else if (msg.command == MAVLink.MAVNET_CMD.SET_GRIPPER)
            {
                // Non-zero param1 grabs and zero releases; either way any running mission is
                // stopped.
                if (msg.param1 != 0)
                {
                    SensorManager.GetInstance().ProcessCommand(SensorCommands.GripperGrab, null, 0);
                }
                else
                {
                    SensorManager.GetInstance().ProcessCommand(SensorCommands.GripperRelease, null, 0);
                }
                active = false;
                next_sequence = sequence;
            }

            else if (msg.command == MAVLink.MAVNET_CMD.SET_COMM_MODE)
            {
                // For each link, a parameter of 0 marks it active and any other value inactive;
                // the mission state is not changed.
                bool loSActive = (msg.param1 == 0) ? true : false;
                bool cellActive = (msg.param2 == 0) ? true : false;
                bool satActive = (msg.param3 == 0) ? true : false;
                log.Info("SET_COMM_MODE msg received. LOSActive:{0} CellActive:{1} SatActive:{2}", loSActive, cellActive, satActive);
                mavnetCommMgr.GetInstance().SetCommModes(loSActive, cellActive, satActive);
            }

            // After a command is given see what to do
            run_cycle();
        }

        /// <summary>
        /// Dispatches items back to back until one blocks progress. A CAMERA_TRIGGER or
        /// SET_COMM_MODE item re-enters apply_arc_command, which calls run_cycle again, so the
        /// nested call may advance the mission before this loop resumes.
        /// </summary>
        internal void run_cycle()
        {
            while (true)
            {
                if (!active)
                {
                    break;
                }

                if (!goal_engine.satisfied)
                {
                    break;
                }

                if (is_delayed)
                {
                    break;
                }

                var next_item = get_next_mission_item();

                // get_next_mission_item has already set active false and reset the cursor, so
                // post_mission runs once and the next cycle breaks at the active check.
                if (next_item == null)
                {
                    // Time to execute the post-mission activities
                    goal_engine.post_mission();
                    break;
                }

                process_mission_item(next_item);
                continue;
            }
        }
        /**
         * @brief      Return the next mission command to execute
         * @return     The next mission item.
         */
        private MAVLink.mavlink_mavnet_command_t get_next_mission_item()
        {
            // Running past the end resets the cursor to 0 and deactivates, so a finished mission
            // would start again from item 0.
            if (mission_items == null
                || next_sequence < 0
                || next_sequence >= mission_items.Count)
            {
                sequence = 0;
                next_sequence = 0;
                active = false;
                return null;
            }

            var retval = mission_items[next_sequence];

            // After this step sequence is the returned item's index and next_sequence points one
            // past it.
            sequence = next_sequence;
            next_sequence++;

            // These never execute as MAVNET_CMDs
            if (retval.command == MAVLink.MAVNET_CMD.BEGIN_LAND_SEQ)
            {
                // Skip to the next item
                log.Debug("Skipping the BEGIN_LAND_SEQ mission item!");
                // The recursion skips consecutive BEGIN_LAND_SEQ items and returns null if they
                // reach the end of the list.
                return get_next_mission_item();
            }

            return retval;
        }

        private void process_mission_item(MAVLink.mavlink_mavnet_command_t item)
        {
            var cmd = item.command;
            Utils.WriteLog("Processing mission item " + cmd.ToString());

            if (cmd == MAVLink.MAVNET_CMD.SET_RALLY_POINT
                || cmd == MAVLink.MAVNET_CMD.SET_HOME_POINT)
            {
                // No-op. Either preprocessing is done so the mavlink athena gets rallies set
                //   Or the mavlink athena is already set to the home position.
                return;
            }
            else if (cmd == MAVLink.MAVNET_CMD.DELAY)
            {
                // The delay starts counting now; run_cycle stops at is_delayed until it runs out
                // or MISSION_CONTINUE clears it.
                delay = true;
                delay_started = DateTime.Now;
                delay_time = item.param1;
                return;
            }
            else if (cmd == MAVLink.MAVNET_CMD.CAMERA_TRIGGER
                || cmd == MAVLink.MAVNET_CMD.SET_COMM_MODE)
            {
                // from_mission true keeps the mission active after the trigger.
                apply_arc_command(item, true);
                return;
            }
            else
            {
                // All other item types are handed to the goal engine, whose satisfied flag decides
                // when run_cycle may fetch the next item.
                goal_engine.apply_arc_command(item);
                return;
            }
        }

        /// <summary>
        /// Collects SET_RALLY_POINT items in list order and sends at most NumberofRallyPoints of
        /// them to the arc system.
        /// </summary>
        private void load_rally_points()
        {
            // Search the list for rally points
            List<MAVLink.mavlink_mavnet_command_t> rally_points = new List<MAVLink.mavlink_mavnet_command_t>();

            foreach (var p in this.mission_items)
            {
                if (p.command == MAVLink.MAVNET_CMD.SET_RALLY_POINT)
                {
                    rally_points.Add(p);
                }
            }

            if (rally_points.Count > 0)
            {
                // RALLY_TOTAL is set to the full count found, and is left untouched when there are
                // none.
                goal_engine.arc_system.set_parameter("RALLY_TOTAL", (float)rally_points.Count, MAVLink.MAV_PARAM_TYPE.UINT16);
            }

            // apply the rally items
            mavnetPosition[] mavnetRallyPoints = new mavnetPosition[goal_engine.arc_system.NumberofRallyPoints];
            int validRallyPoints = 0;
            for (int r = 0; r < rally_points.Count; r++)
            {
                if (r >= goal_engine.arc_system.NumberofRallyPoints)
                {
                    break;
                }

                mavnetRallyPoints[r] = new mavnetPosition(rally_points[r]);

                validRallyPoints += 1;
            }

            if (validRallyPoints > 0)
            {
                goal_engine.arc_system.send_rally_points(validRallyPoints, mavnetRallyPoints);
            }
        }
    }
}
