/*
 * Represents one MAVLink autopilot, identified by the system id of the heartbeat it was built
 * from; it tracks the vehicle's state and sends it commands. Incoming packets enter through
 * process_apm_message, which drops other system ids and routes parameter values, rally points and
 * command acks to handlers. All other payloads are stored as the latest message of their type in
 * message_buffer, which properties such as is_armed, mode and battery_remaining read through
 * get_message. Outgoing commands are built as MAVLink packets and handed to mavnet.SendToAPM,
 * while mission and rally uploads go through alvolia's mission manager. Three timers run
 * alongside: a 1-second home-position tick, a self-restarting 10-second temperature check and a
 * 5-second watchdog that marks the link down when messages stop.
 */
using GeoCoordinatePortable;
using MavnetCore.Mavlink;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using static MavnetCore.Mavlink.MAVLink;

namespace melneMex
{
    /// <summary>
    /// Definitions for MAVLink over TCP
    /// This class is used to interface a MAV with ValdeLio
    /// </summary>
    public abstract class ArcSystem
    {
        private readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        public string platform_name { get; protected set; } = "unknown";
        private DateTime parameterTimestamp;//when params were last sent to the autopilot
        /// <summary>
        /// Link used for every outgoing packet (SendToAPM) and for operator status text
        /// (SendArcMessage); the constructor sends through it, so it must be usable before
        /// construction finishes.
        /// </summary>
        public Mavnet mavnet;
        

        /// <summary>
        /// Holds only the most recent message of each payload type, keyed by the payload's type
        /// name, so a newer HEARTBEAT replaces the older one; timer callbacks read it on
        /// thread-pool threads while incoming messages are written, which the concurrent dictionary
        /// tolerates.
        /// </summary>
        public ConcurrentDictionary<string, MavnetMessage> message_buffer;
        public byte[] paramHash = new byte[16];
        /// <summary>
        /// Slot 0 holds the CPU reading and slot 1 the cellular-modem or GPU reading, in tenths of
        /// a degree Celsius on Linux, and 0 when a reading is missing or update_temperature fails.
        /// </summary>
        public short[] temperature = new short[2];
        /// <summary>
        /// Autopilot parameter names that are requested in MavLinkInitiated and accepted by
        /// process_param_value even though they are not ArduParams keys; UpdateParam maps each onto
        /// an ArduParams entry.
        /// </summary>
        public HashSet<string> CustomParams = new HashSet<string> { "BATT_FS_LOW_ACT", "BATT_LOW_VOLT" };
        /// <summary>
        /// Parameter state keyed by name, with each key repeated as the entry's own name; the
        /// getters below use the indexer, so looking up a name that is not in this table throws
        /// KeyNotFoundException.
        /// </summary>
        public Dictionary<string, ParamValues> ArduParams = new Dictionary<string, ParamValues>
        {
            {"ARMING_CHECK", new ParamValues("ARMING_CHECK", 0, 0, 449, false) },
            {"FS_GCS_ENABLE", new ParamValues("FS_GCS_ENABLE", 1, 0, 0, false) },
            {"SYSID_ENFORCE", new ParamValues("SYSID_ENFORCE", 0, 0, 0, false)  },
            {"SYSID_MYGCS", new ParamValues("SYSID_MYGCS", 255, 0, 0, false)  },
            {"SYSID_THISMAV", new ParamValues("SYSID_THISMAV", 1, 0, 0, false) },
            {"FMU_SYSID", new ParamValues("FMU_SYSID", 1, 0, 0, false) },
            {"FENCE_TYPE", new ParamValues("FENCE_TYPE", 3, 0, 7, false) },
            {"TAKEOFF_ALTITUDE", new ParamValues("TAKEOFF_ALTITUDE", 5, 0, 0, false) },
            {"FS_BATT_ENABLE", new ParamValues("FS_BATT_ENABLE", 0, 0, 0, true) },
            { "FS_BATT_VOLTAGE", new ParamValues("FS_BATT_VOLTAGE", 0, 0, 0,true, 0.1) },
            { "BATT_NUM_CELLS", new ParamValues("BATT_NUM_CELLS", 0, 0, 0, true) },
            { "FENCE_ENABLE", new ParamValues("FENCE_ENABLE", 0, 0, 0, true) },
            { "FENCE_ALT_MAX", new ParamValues("FENCE_ALT_MAX", 1000, 0, 0, true, 1) },
            { "FENCE_RADIUS", new ParamValues("FENCE_RADIUS", 1000, 0, 0, true, 1) },
            { "RTL_ALT", new ParamValues("RTL_ALT", 2000, 0, 0, true, 1) },
            { "FS_THR_ENABLE", new ParamValues("FS_THR_ENABLE", 0, 0, 0, true) },
            { "WPNAV_SPEED", new ParamValues("WPNAV_SPEED", 1500, 0, 0, true) },
            { "WP_RADIUS", new ParamValues("WP_RADIUS", 75, 0, 0, true, 1) },
            { "RTL_RADIUS", new ParamValues("RTL_RADIUS", 9000, 0, 0, false, 1) },
            { "FS_EKF_ACTION", new ParamValues("FS_EKF_ACTION", 1, 0, 0, true) },
            { "FS_RANGEFINDER", new ParamValues("FS_RANGEFINDER", 0, 0, 0, true) },
            { "FS_RANGEFINDER_ALT", new ParamValues("FS_RANGEFINDER_ALT", 10, 0, 0, true) },
            { "MAVLINK_ENABLE", new ParamValues("MAVLINK_ENABLE", 1, 0, 0, true) },
            { "TETHER_LENGTH_MAX", new ParamValues("TETHER_LENGTH_MAX", 0, 0, 0, true) },
            { "RALLY_POINT_1_LATITUDE", new ParamValues("RALLY_POINT_1_LATITUDE", 0, 0, 0, true) },
            { "RALLY_POINT_1_LONGITUDE", new ParamValues("RALLY_POINT_1_LONGITUDE", 0, 0, 0, true) },
            { "RALLY_POINT_1_AHL", new ParamValues("RALLY_POINT_1_AHL", 0, 0, 0, true) },
            { "RALLY_POINT_2_LATITUDE", new ParamValues("RALLY_POINT_2_LATITUDE", 0, 0, 0, true) },
            { "RALLY_POINT_2_LONGITUDE", new ParamValues("RALLY_POINT_2_LONGITUDE", 0, 0, 0, true) },
            { "RALLY_POINT_2_AHL", new ParamValues("RALLY_POINT_2_AHL", 0, 0, 0, true) },
        };

        /// <summary>
        /// Fires every second with AutoReset left at its default, driving run_periodic_processing.
        /// </summary>
        System.Timers.Timer MavlinkHeartbeatTimer = new System.Timers.Timer();
        /// <summary>
        /// Single-shot timer; update_temperature restarts it in its finally block, so checks never
        /// overlap and are spaced about 10 seconds after each one ends.
        /// </summary>
        System.Timers.Timer TemperatureTimer = new System.Timers.Timer();
        /// <summary>
        /// Link watchdog; it is not started in the constructor but by the first message from this
        /// system in process_apm_message.
        /// </summary>
        System.Timers.Timer APMMonitorTimer = new System.Timers.Timer();

        /// <summary>
        /// Selects the voltage-to-percent table from GetBatteryProfile that battery_remaining
        /// interpolates against.
        /// </summary>
        public Batteries Battery { get; protected set; } = Batteries.LipoCell;//generic lipo
        /// <summary>
        /// Sets the length of RallyPoint; process_rally_point rejects any index at or above this
        /// count.
        /// </summary>
        public int NumberofRallyPoints = 2;
        /// <summary>
        /// Starts at 10 so the first 1-second tick already satisfies the modulo-10 check and
        /// requests the home position right away.
        /// </summary>
        private int serviceCount = 10;
        /// <summary>
        /// The 500 here is always replaced in the constructor by the ParamTimeout configuration
        /// value, which defaults to 5000.
        /// </summary>
        private int parameterTimeout = 500;
        /// <summary>
        /// Translates the heartbeat's custom_mode number into a mode name; built for this vehicle's
        /// system_type, and the indexer throws for a number the table lacks.
        /// </summary>
        private Dictionary<uint, string> ModeMapByNumber;
        /// <summary>
        /// Reverse table used by set_mode_ and by the mode getter's RTL exemption; a name not in it
        /// throws KeyNotFoundException.
        /// </summary>
        private Dictionary<string, uint> ModeMapByName;
        public bool FirstArmAfterPowerup = true;//used to lock the home position the first time the system arms
        /// <summary>
        /// Builds the vehicle from its first HEARTBEAT, seeds message_buffer with it, applies
        /// configuration overrides, picks the mode tables, starts the timers and asks the autopilot
        /// for its capabilities.
        /// </summary>
        public ArcSystem(Mavnet _mavnet, MavnetMessage _hb_msg, AlvoLia _alvolia)
        {
            alvolia = _alvolia;
            mavnet = _mavnet;
            system_id = _hb_msg.system_id;
            system_name = "none";

            // If the payload is not a heartbeat, system_type stays at its default value and the
            // mode tables are built for that default type.
            MAVLink.mavlink_heartbeat_t hb = _hb_msg.payload as MAVLink.mavlink_heartbeat_t;
            if (hb != null)
            {
                system_type = hb.type;
            }

            message_buffer = new ConcurrentDictionary<string, MavnetMessage>();
            // Storing the first heartbeat now lets is_armed and mode answer at once, and it
            // satisfies the heartbeat-key check in process_apm_message so later heartbeats reach
            // process_heartbeat.
            message_buffer.AddOrUpdate(_hb_msg.payload.GetType().Name, _hb_msg, (key, oldValue) => _hb_msg);
            define_check_parameters();

            // Overrides the field's 500 with the configured ParamTimeout, falling back to 5000.
            this.parameterTimeout = (int)mavnetConfig.GetInstance().GetConfigInteger("ParamTimeout", 5000);

            // system_type must be set before this point, because it selects which mode tables are
            // built.
            ModeMapByNumber = Definitions.Mode_mapping_bynumber((byte)this.system_type);
            ModeMapByName = Definitions.Mode_mapping_byname((byte)this.system_type);

            mav = new MavnetParser(null);
            // The heartbeat timer is enabled here, so its first tick can arrive before the rest of
            // the constructor has run.
            MavlinkHeartbeatTimer.Interval = 1000;
            MavlinkHeartbeatTimer.Elapsed += new ElapsedEventHandler(run_periodic_processing);
            MavlinkHeartbeatTimer.Enabled = true;

            TemperatureTimer.Interval = 10000;
            TemperatureTimer.Elapsed += new ElapsedEventHandler(update_temperature);
            TemperatureTimer.Enabled = true;
            // AutoReset is turned off just after Enabled, so the timer fires once and
            // update_temperature restarts it.
            TemperatureTimer.AutoReset = false;

            //monitors mavlink messages from px4 and sends warning if they have not been received for 5 seconds
            APMMonitorTimer.Interval = 5000;
            // Only wired up here; process_apm_message starts it.
            APMMonitorTimer.Elapsed += new ElapsedEventHandler(monitor_apm_connection);
            APMMonitorTimer.AutoReset = false;


            // Created with NumberofRallyPoints slots, all null until RALLY_POINT replies or other
            // code fill them.
            RallyPoint = new mavnetPosition[NumberofRallyPoints];

            // The AUTOPILOT_VERSION reply to this request is logged as "FMU Detected" in
            // process_apm_message.
            request_autopilot_version();
            FirstArmAfterPowerup = true;
            takeoff_ahl = 0;
            gps_seen_after_arm = false;
            First_GPS = new mavnetPosition(0,0,0);
        }



        /// <summary>
        /// Elapses only when 5 seconds pass with no message from this system, because each message
        /// resets the countdown; after it fires, the next message logs the reconnect and starts the
        /// timer again.
        /// </summary>
        private void monitor_apm_connection(object sender, ElapsedEventArgs e)
        {
            isApmConnected = false;
            log.Info("FMU Connected=false");
        }

        /// <summary>
        /// Copies the listed configuration keys over the ArduParams defaults; a key missing from
        /// configuration leaves the table default in place, and subclasses may override this to add
        /// more.
        /// </summary>
        public virtual void define_check_parameters()
        {
            mavnetConfig config = mavnetConfig.GetInstance();
            if (config.Contains("FS_GCS_ENABLE"))
            {
                this.ArduParams["FS_GCS_ENABLE"].UpdateParam((float)config.GetConfigInteger("FS_GCS_ENABLE", 0), false, false);

            }

            if (config.Contains("SYSID_ENFORCE"))
            {
                this.ArduParams["SYSID_ENFORCE"].UpdateParam((float)config.GetConfigInteger("SYSID_ENFORCE", 0), false, false);
            }

            if (config.Contains("SYSID_MYGCS"))
            {
                this.ArduParams["SYSID_MYGCS"].UpdateParam((float)config.GetConfigInteger("SYSID_MYGCS", 0), false, false);
            }

            if (config.Contains("SYSID_THISMAV"))
            {
                this.ArduParams["SYSID_THISMAV"].UpdateParam((float)config.GetConfigInteger("SYSID_THISMAV", 0), false, false);
            }

            if (config.Contains("BATT_NUM_CELLS"))
            {
                this.ArduParams["BATT_NUM_CELLS"].UpdateParam((float)config.GetConfigInteger("BATT_NUM_CELLS", 0), false, false);
            }
        }

        /// <summary>
        /// Requests each listed parameter and each CustomParams entry by name; the replies come
        /// back as PARAM_VALUE and are handled in process_param_value, with BRD_SERIAL_NUM used
        /// only for the serial-number string.
        /// </summary>
        public virtual void MavLinkInitiated()
        {
            string[] vehicleparams = { "BATT_LOW_VOLT", "BATT_FS_LOW_ACT", "FS_EKF_ACTION", "FENCE_ENABLE", "FENCE_RADIUS", "FENCE_ALT_MAX", "FS_THR_ENABLE", "WP_RADIUS", "BRD_SERIAL_NUM" };
            foreach (string param_name in vehicleparams)
                read_param_value(param_name);
            foreach (string param_name in CustomParams)
                read_param_value(param_name);
        }
        /// <summary>
        /// Set by the mode getter when an unexpected mode change is seen; while true, arm refuses
        /// to send and later mode changes are not reported again.
        /// </summary>
        public bool is_disengaged { get; set; }
        public bool is_tethered { get; set; }
        public virtual bool is_ground_system => false;
        /// <summary>
        /// Q_ENABLE is looked up only when system_type is FIXED_WING or VTOL_QUADROTOR, thanks to
        /// short-circuit evaluation; for those types the key must already exist in ArduParams or
        /// the indexer throws.
        /// </summary>
        public virtual bool is_quadplane
        {
            get
            {
                if ((this.system_type == MAV_TYPE.FIXED_WING && this.ArduParams["Q_ENABLE"].value > 0) ||
                    (this.system_type == MAV_TYPE.VTOL_QUADROTOR && this.ArduParams["Q_ENABLE"].value > 0))
                { 
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Reads the armed bit from the latest buffered heartbeat; when no heartbeat is buffered,
        /// the null dereference is caught and false is returned.
        /// </summary>
        public virtual bool is_armed
        {
            get
            {
                MAVLink.mavlink_heartbeat_t hb = this.get_message(typeof(MAVLink.mavlink_heartbeat_t)) as MAVLink.mavlink_heartbeat_t;
                try
                {
                    return (hb.base_mode & MAV_MODE_FLAG.SAFETY_ARMED) != 0;
                }
                catch
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Returns the mode name of the latest heartbeat and, as a side effect, flags an
        /// out-of-band mode change by setting is_disengaged.
        /// </summary>
        public virtual string mode
        {
            get
            {
                MAVLink.mavlink_heartbeat_t hb = this.get_message(typeof(MAVLink.mavlink_heartbeat_t)) as MAVLink.mavlink_heartbeat_t;
                // Without a heartbeat there is no mode to report, so the getter throws instead of
                // returning null.
                if (hb == null)
                {
                    log.Error("Failed to retrieve heartbeat message");
                    throw new ArgumentNullException();
                }

                //detect out of band mode change on the AP
                if ((this.lastMode != null) && (this.lastMode.Item1 != hb.custom_mode) && (hb.custom_mode != ModeMapByName["RTL"]))
                {
                    //if it has been greater than 10 seconds since last mode change we have an issue                      
                    if (((DateTime.UtcNow - this.lastMode.Item2).TotalSeconds > 10) && !this.is_disengaged)
                    {
                        // Unless GCS_PASSTHRU is configured as something other than "False", the
                        // unexpected change is logged and sent to the operator; is_disengaged is
                        // set either way. Example: set_mode_("GUIDED") at t and a heartbeat
                        // showing LOITER after t+10s disengages the vehicle, while RTL is never
                        // treated as unexpected.
                        if (mavnetConfig.GetInstance().GetConfigString("GCS_PASSTHRU", "False", false) == "False")
                        {
                            string message = string.Format("melneMex: Unexpected mode change to {1}",
                        ModeMapByNumber[(byte)this.lastMode.Item1], ModeMapByNumber[(byte)hb.custom_mode]);
                            log.Warn(message);
                            mavnet.SendArcMessage(MAV_SEVERITY.WARNING, message);
                        }
                        is_disengaged = true;
                    }
                }

                // The mode number is cast to byte before the lookup, so only its low 8 bits select
                // the name.
                return ModeMapByNumber[(byte)hb.custom_mode];
            }
        }

        /// <summary>
        /// Entry point for every incoming autopilot message; it is also the only place the watchdog
        /// is started or reset and the only place message_buffer is updated.
        /// </summary>
        internal void process_apm_message(MavnetMessage msg)
        {
            //first make sure the message is from this vehicle
            if (msg.system_id != this.system_id)
                return;

            // The first message after construction, or after the watchdog fired, marks the link up
            // and starts the watchdog.
            if (isApmConnected == false)
            {
                //first time we are seeing this message we should start the monitoring process
                log.Info($"FMU Connected=true");
                isApmConnected = true;
                this.APMMonitorTimer.Start();
            }
            //restart the monitoring time since we got a message
            APMMonitorTimer.Interval = 5000;

            // Parameter values, rally points and command acks return early, so they never enter
            // message_buffer and get_message cannot return them.
            if (msg.payload is MAVLink.mavlink_param_value_t)
            {
                process_param_value(msg);
                return;
            }
            
            if (msg.payload is MAVLink.mavlink_rally_point_t)
            {
                process_rally_point(msg);
                return;
            }

            if(msg.payload is MAVLink.mavlink_command_ack_t)
            {
                process_command_ack(msg);
                return;
            }

            // This runs before the new message is stored below, so process_heartbeat's is_armed
            // still reads the previous heartbeat; that is how it detects the disarmed-to-armed
            // edge.
            if (message_buffer.ContainsKey(typeof(MAVLink.mavlink_heartbeat_t).Name))
            {
                if (msg.payload is MAVLink.mavlink_heartbeat_t)
                {
                    process_heartbeat(msg);
                }
            }
            
            // process_sys_status may fill BATT_NUM_CELLS from the measured voltage.
            if (msg.payload is mavlink_sys_status_t)
            {
                process_sys_status(msg);
            }

            if (msg.payload is mavlink_autopilot_version_t)
            {
                log.Info("FMU Detected: " + msg.ToString());
            }
            // Any GLOBAL_POSITION_INT marks GPS as seen; process_heartbeat clears the flag on each
            // new arm.
            if (msg.payload is mavlink_global_position_int_t)
            {
                this.gps_seen_after_arm = true;
            }
            try
            {
                if (msg.payload is mavlink_gps_raw_int_t)
                {
                    mavlink_gps_raw_int_t gps = get_message(typeof(MAVLink.mavlink_gps_raw_int_t)) as mavlink_gps_raw_int_t;
                    if (gps != null)
                    {
                        // First_GPS is captured only once, at the first buffered GPS_RAW_INT with
                        // a 3D or better fix; a latitude of 0 is the sign that nothing has been
                        // captured yet.
                        if (First_GPS.lat == 0 && gps.fix_type >= 3)
                        {
                            First_GPS = new mavnetPosition(gps.lat, gps.lon, gps.alt);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // A failure here is only logged, so the message is still stored below.
                Utils.WriteLog("Error setting first gps point" + ex.Message, true);
            }
            //add/update message in cllection
            message_buffer.AddOrUpdate(msg.payload.GetType().Name, msg, (key, oldValue) => msg);
        }


        /// <summary>
        /// Used to monitor command results from the ArduPilot
        /// </summary>
        /// <param name="msg"></param>
        protected virtual void process_command_ack(MavnetMessage msg)
        {
            // Logs the result of a command; only FAILED and TEMPORARILY_REJECTED produce warnings,
            // and other rejections such as DENIED pass without a log.
            MAVLink.mavlink_command_ack_t cmdack = msg.payload as MAVLink.mavlink_command_ack_t;
            if (cmdack != null)
            {
                if (cmdack.result == MAVLink.MAV_RESULT.ACCEPTED)
                {
                    // Accepted DO_DIGICAM_CONTROL acks are not logged.
                    if (cmdack.command != MAV_CMD.DO_DIGICAM_CONTROL)
                        log.Debug("Command {0} succeeded.", cmdack.command);
                }
                else
                {
                    if (cmdack.result == MAV_RESULT.TEMPORARILY_REJECTED)
                    {
                        log.Warn("Command Temporarily Rejected");
                        return;
                    }

                    // An UNSUPPORTED reply to GET_HOME_POSITION is logged as old firmware; the
                    // periodic request_home_position keeps asking while no HOME_POSITION is
                    // buffered.
                    if (cmdack.command == MAV_CMD.GET_HOME_POSITION && cmdack.result == MAV_RESULT.UNSUPPORTED)
                    {
                        log.Warn("Unsupported version of firmware detected, rejected command to get home position");
                        return;
                    }
                    else if (cmdack.result != MAVLink.MAV_RESULT.UNSUPPORTED && cmdack.result == MAVLink.MAV_RESULT.FAILED)
                    {
                        log.Warn("Command {0} failed.", cmdack.command);
                    }

                }
            }

        }

        /// <summary>
        /// Reacts to the arm edge: compares the incoming heartbeat's armed bit with the buffered
        /// one, which process_apm_message has not yet replaced.
        /// </summary>
        void process_heartbeat(MavnetMessage msg)
        {
            MAVLink.mavlink_heartbeat_t hb = msg.payload as MAVLink.mavlink_heartbeat_t;
            if (hb != null)
            {
                //check if system just got armed
                if (!this.is_armed && ((hb.base_mode & MAV_MODE_FLAG.SAFETY_ARMED) != 0))
                {
                    //lock home position the first time we detect the system is armed
                    if (this.FirstArmAfterPowerup)
                    {
                        this.FirstArmAfterPowerup = false;
                        // Only the first arm since construction locks home to the current
                        // location; FirstArmAfterPowerup is set to false before sending so it
                        // happens once.
                        this.lock_home_position();
                    }

                    // Force re-requests home even if one is already buffered, because arming can
                    // move it; gps_seen_after_arm then waits for a new GLOBAL_POSITION_INT.
                    this.request_home_position(true);
                    this.gps_seen_after_arm = false;
                }
            }
        }

        /// <summary>
        /// Asks for one parameter by name; param_index -1 tells the autopilot to use param_id
        /// instead of an index. The reply arrives as PARAM_VALUE in process_param_value.
        /// </summary>
        public void read_param_value(string param_id)
        {
            MavnetMessage msg = new MavnetMessage();
            var param_request_read = msg.GenerateMAVLinkPacket(MAVLINK_MSG_ID.PARAM_REQUEST_READ,
            new mavlink_param_request_read_t()
            {
                param_id = param_id,
                param_index = -1,
                target_component = 0,
                target_system = (byte)this.system_id
            }, 255, 0);
            this.mavnet.SendToAPM(param_request_read);
        }

        /// <summary>
        /// Maps autopilot parameter names onto ArduParams entries and returns true when param_id
        /// matched one of the mapped names. Example: BATT_LOW_VOLT updates FS_BATT_VOLTAGE and
        /// returns true, while FENCE_ENABLE falls through to default, leaves the table unchanged in
        /// this base version and returns false.
        /// </summary>
        protected virtual bool UpdateParam(mavlink_param_value_t param, bool UpdateConfig = false)
        {
            mavnetConfig config = mavnetConfig.GetInstance();
            bool ret = true;

            switch (param.param_id)
            {
                case "SIM_BATT_VOLTAGE":
                    //need to evenly divide batt voltage to get voltage per cell
                    this.ArduParams["FS_BATT_VOLTAGE"].UpdateParam(param, 1000, UpdateConfig);
                    ret = false;
                    break;
                case "BATT_FS_LOW_ACT":
                    this.ArduParams["FS_BATT_ENABLE"].UpdateParam(param, 1, UpdateConfig);
                    ret= false;
                    break;
                case "BATT_LOW_VOLT":
                    this.ArduParams["FS_BATT_VOLTAGE"].UpdateParam(param, 1000, UpdateConfig);
                    ret = false;
                    break;
                case "WP_RADIUS":
                    this.ArduParams["WP_RADIUS"].UpdateParam(param, 100, UpdateConfig);
                    ret = false;
                    break;
                default:
                    break;
            }
            // ret starts true and each matched case sets it false, so negating it makes the return
            // value true exactly when a case handled the name.
            return !ret;
        }
        /// <summary>
        /// Handles PARAM_VALUE replies: derives the serial-number string from BRD_SERIAL_NUM and
        /// forwards known names to UpdateParam with UpdateConfig set.
        /// </summary>
        private void process_param_value(MavnetMessage msg)
        {
            mavlink_param_value_t param = msg.payload as mavlink_param_value_t;
            if (param == null)
                return;

            if (param.param_id == "BRD_SERIAL_NUM")
            {
                log.Debug("Updated Param {0} -> {1}", param.param_id, param.param_value);
                // Keeps only the low 12 bits of the value. Example: 74565 (0x12345) masks to
                // 0x345, giving 837.
                int _sn = (int)param.param_value & 0xFFF;
                //may be a unique sn but dont have one assigned, just use the number to differentiate from other systems
                Program.atakSerialNumber = string.Format("Talbevel {0}", _sn);
                log.Debug("Detected serial number {0}", _sn);
            }

            // Only names in ArduParams or CustomParams reach UpdateParam, so BRD_SERIAL_NUM and
            // any other name stop here.
            if(this.ArduParams.Keys.Contains(param.param_id) || this.CustomParams.Contains(param.param_id))
            {
                UpdateParam(param, true);
            }

        }

        /// <summary>
        /// Stores a RALLY_POINT reply into RallyPoint at its idx, for example the replies to
        /// request_rally_point.
        /// </summary>
        void process_rally_point(MavnetMessage msg)
        {
            mavlink_rally_point_t rally_point = msg.payload as mavlink_rally_point_t;
            if (rally_point != null)
            {
                // With the default two slots, only idx 0 and 1 are stored; any larger index is
                // logged and dropped.
                if (this.RallyPoint == null || rally_point.idx >= this.RallyPoint.Length)
                {
                    log.Warn("Ignoring rally point with index {0}", rally_point.idx);
                    return;
                }
                this.RallyPoint[rally_point.idx] = new mavnetPosition(rally_point.lat, rally_point.lng, rally_point.alt);
            }
        }
        /// <summary>
        /// Unparsed parameter packet
        /// </summary>
        /// <param name="_param_id"></param>
        /// <param name="value"></param>
        /// <param name="_param_type"></param>
        public void set_parameter(string _param_id, float value, MAVLink.MAV_PARAM_TYPE _param_type)
        {
            // A param_type of 0 is replaced with REAL32, so a caller may pass 0 for a plain float.
            if (_param_type == 0)
            {
                _param_type = MAVLink.MAV_PARAM_TYPE.REAL32;
            }

            MavnetMessage msg = new MavnetMessage();
            var set_param = msg.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.PARAM_SET,
                new MAVLink.mavlink_param_set_t()
                {
                    param_id = _param_id,
                    param_type = _param_type,
                    param_value = value,
                    target_system = (byte)this.system_id,
                    target_component = 0
                }, 255, 0);
            // Records the send time in local time.
            parameterTimestamp = DateTime.Now;
            this.mavnet.SendToAPM(set_param);
        }

        /// <summary>
        /// Parsed parameter packet
        /// </summary>
        /// <param name="_param_id"></param>
        /// <param name="param"></param>
        public void set_parameter(string _param_id, ParamValues param)
        {
            // Takes name-independent type and value from the ParamValues object, so _param_id
            // alone decides which autopilot parameter is written.
            MavnetMessage msg = new MavnetMessage();
            var set_param = msg.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.PARAM_SET,
                new MAVLink.mavlink_param_set_t()
                {
                    param_id = _param_id,
                    param_type = param.type,
                    param_value = param.value,
                    target_system = (byte)this.system_id,
                    target_component = 0
                }, 255, 0);
            parameterTimestamp = DateTime.Now;//when params were last sent to the autopilot
            this.mavnet.SendToAPM(set_param);
        }

        public abstract MavnetMessage get_state_message();

        /// <summary>
        /// Sends SET_MODE for a mode name and records it with a UTC time in lastMode, which the
        /// mode getter uses to tell commanded changes from unexpected ones; an unknown name throws
        /// before anything is sent.
        /// </summary>
        public void set_mode_(string mode_name)
        {
            // Throws KeyNotFoundException for a name absent from this vehicle's mode table, so
            // nothing is sent and lastMode stays as it was.
            uint mode_number = this.ModeMapByName[mode_name];
            MavnetMessage msg = new MavnetMessage();
            var set_mode_msg = msg.GenerateMAVLinkPacket(MAVLINK_MSG_ID.SET_MODE,
                new mavlink_set_mode_t()
                {
                    base_mode = (MAV_MODE)MAV_MODE_FLAG.CUSTOM_MODE_ENABLED,
                    custom_mode = mode_number,
                    target_system = (byte)this.system_id,
                }, 255, 0);

            this.mavnet.SendToAPM(set_mode_msg);
            // lastMode is updated after sending, even though the autopilot has not confirmed the
            // change yet.
            this.lastMode = new Tuple<uint, DateTime>(mode_number, DateTime.UtcNow);
        }
        /// <summary>
        /// Always sends SET_MODE, even if the vehicle already reports GUIDED, and so always
        /// refreshes lastMode.
        /// </summary>
        public void ensure_guided_mode()
        {
            this.set_mode_("GUIDED");
        }

        /// <summary>
        /// Arms the vehicle unless it is disengaged: it first switches to GUIDED, then sends
        /// COMPONENT_ARM_DISARM with param1 = 1.
        /// </summary>
        public void arm()
        {
            //dont arm if we have been disengaged
            if (is_disengaged)
            {
                log.Info("Skipping ARM, system is DISENGAGED");
                return;
            }

            // The mode change and the arm command go out back to back without waiting for an ack
            // in between.
            ensure_guided_mode();
            log.Info("Sending ARM command. system_id:{0}", this.system_id);

            MavnetMessage msg = new MavnetMessage();
            var arm_msg = msg.GenerateMAVLinkPacket(MAVLINK_MSG_ID.COMMAND_LONG,
                new mavlink_command_long_t()
                {
                    command = MAV_CMD.COMPONENT_ARM_DISARM,
                    confirmation = 0,
                    param1 = 1,//param1
                    param2 = 0,//param2
                    param3 = 0,//param3
                    param4 = 0,//param4
                    param5 = 0,//param5
                    param6 = 0,//param6
                    param7 = 0,//param7
                    target_system = (byte)this.system_id,
                    target_component = 0
                }, 255, 0);
            this.mavnet.SendToAPM(arm_msg);
        }

        /// <summary>
        /// Same COMPONENT_ARM_DISARM command as arm but with param1 = 0; unlike arm, it is sent
        /// even when the vehicle is disengaged and does not change mode.
        /// </summary>
        public void disarm()
        {
            log.Info("Sending DISARM command. system_id:{0}", system_id);
            MavnetMessage msg = new MavnetMessage();
            var arm_msg = msg.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.COMMAND_LONG,
                new MAVLink.mavlink_command_long_t()
                {
                    command = MAVLink.MAV_CMD.COMPONENT_ARM_DISARM,
                    confirmation = 0,
                    param1 = 0, //param1
                    param2 = 0,//param2
                    param3 = 0,//param3
                    param4 = 0,//param4
                    param5 = 0,//param5
                    param6 = 0,//param6
                    param7 = 0,//param7
                    target_system = (byte)this.system_id,
                    target_component = 0
                }, 255, 0);
            this.mavnet.SendToAPM(arm_msg);
        }

        /// <summary>
        /// Announces this side as a ground control station with an invalid autopilot type and
        /// zeroed mode fields.
        /// </summary>
        internal void send_heartbeat()
        {
            MavnetMessage msg = new MavnetMessage();
            var hb_msg = msg.GenerateMAVLinkPacket(MAVLINK_MSG_ID.HEARTBEAT,
                             new MAVLink.mavlink_heartbeat_t()
                             {
                                 autopilot = MAVLink.MAV_AUTOPILOT.INVALID,
                                 base_mode = 0,
                                 custom_mode = (uint)0,
                                 mavlink_version = 0,
                                 system_status = MAVLink.MAV_STATE.UNINIT,
                                 type = MAVLink.MAV_TYPE.GCS,
                             }, 255, 0);
            this.mavnet.SendToAPM(hb_msg);
        }

        /// <summary>
        /// Set the Data Flow Rate from ArduPilot
        /// </summary>
        private void set_intervals()
        {
            MavnetMessage msg = new MavnetMessage();
            // param2 is the interval in microseconds, so 10000 asks for GLOBAL_POSITION_INT at 100
            // Hz; the target is fixed at system 1, component 1 rather than system_id.
            var msg_set_interval = msg.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.COMMAND_LONG,
new MavnetCore.Mavlink.MAVLink.mavlink_command_long_t()
{
    command = MAVLink.MAV_CMD.SET_MESSAGE_INTERVAL,
    param1 = (byte)MAVLink.MAVLINK_MSG_ID.GLOBAL_POSITION_INT,
    param2 = 10000,
    param3 = 0,
    param5 = 0,
    param6 = 0,
    param7 = 0,
    target_system = 1,
    target_component = 1,
    confirmation = 0
}, 255, 0);
            this.mavnet.SendToAPM(msg_set_interval);
        }

        /// <summary>
        /// Sends four REQUEST_DATA_STREAM packets, for stream 0 at 2 Hz, streams 6 and 10 at 10 Hz
        /// and stream 11 at 4 Hz, then marks mavnet's MAVLink setup as done.
        /// </summary>
        private void request_data_stream()
        {
            MavnetMessage msg = new MavnetMessage();
            var msg_data_stream = msg.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.REQUEST_DATA_STREAM,
    new MAVLink.mavlink_request_data_stream_t()
    {
        req_message_rate = 2,
        req_stream_id = 0,
        start_stop = 1,
        target_system = (byte)this.system_id,
        target_component = 0
    }, 255, 0);
            this.mavnet.SendToAPM(msg_data_stream);

            // The same MavnetMessage instance builds each packet; each result is sent before the
            // next one is generated.
            msg_data_stream = msg.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.REQUEST_DATA_STREAM,
    new MAVLink.mavlink_request_data_stream_t()
    {
        req_message_rate = 10,
        req_stream_id = 6,
        start_stop = 1,
        target_system = (byte)this.system_id,
        target_component = 0
    }, 255, 0);
            this.mavnet.SendToAPM(msg_data_stream);

            msg_data_stream = msg.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.REQUEST_DATA_STREAM,
                new MAVLink.mavlink_request_data_stream_t()
                {
                    req_message_rate = 10,
                    req_stream_id = 10,
                    start_stop = 1,
                    target_system = (byte)this.system_id,
                    target_component = 0
                }, 255, 0);
            this.mavnet.SendToAPM(msg_data_stream);            

            msg_data_stream = msg.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.REQUEST_DATA_STREAM,
new MAVLink.mavlink_request_data_stream_t()
{
    req_message_rate = 4,
    req_stream_id = 11,
    start_stop = 1,
    target_system = (byte)this.system_id,
    target_component = 0
}, 255, 0);
            this.mavnet.SendToAPM(msg_data_stream);
            
            // The flag is set right after sending, not after the autopilot confirms the streams.
            this.mavnet.isMavlinkSetup = true;
        }

        /// <summary>
        /// Sends a couple known firmware specific commands to an autopilot to see how it responds
        /// </summary>
        private void request_autopilot_version()
        {
            // param1 = 1 asks for the capabilities report (AUTOPILOT_VERSION); the constructor
            // calls this once.
            MavnetMessage msg = new MavnetMessage();
            var msg_set_interval = msg.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.COMMAND_LONG,
new MAVLink.mavlink_command_long_t()
{
    command = MAVLink.MAV_CMD.REQUEST_AUTOPILOT_CAPABILITIES,
    confirmation = 0,
    param1 = 1,//param1
    param2 = 0,//param2
    param3 = 0,//param3
    param4 = 0,//param4
    param5 = 0,//param5
    param6 = 0,//param6
    param7 = 0,//param7
    target_system = (byte)this.system_id,
    target_component = 0
}, 255, 0);
            this.mavnet.SendToAPM(msg_set_interval);
        }

        /// <summary>
        /// DO_SET_HOME with param1 = 1 sets home to the vehicle's current location; it is called
        /// only from process_heartbeat on the first arm.
        /// </summary>
        private void lock_home_position()
        {
            MavnetMessage msg = new MavnetMessage();
            var lockHome = msg.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.COMMAND_LONG,
new MAVLink.mavlink_command_long_t()
{
    command = MAVLink.MAV_CMD.DO_SET_HOME,
    confirmation = 0,
    param1 = 1,//param1
    param2 = 0,//param2
    param3 = 0,//param3
    param4 = 0,//param4
    param5 = 0,//param5
    param6 = 0,//param6
    param7 = 0,//param7
    target_system = (byte)this.system_id,
    target_component = 0
}, 255, 0);
            this.mavnet.SendToAPM(lockHome);
        }

        /// <summary>
        /// Request this autopilot's home position
        /// </summary>
        /// <param name="force">If force is set, the request happens regardless of if the requested message has already been received.</param>
        private void request_home_position(bool force = false)
        {
            // Without force, nothing is sent once a HOME_POSITION is buffered, so the periodic
            // tick stops asking after the first answer.
            var homePosition = get_message(typeof(mavlink_home_position_t)) as mavlink_home_position_t;
            if (force || homePosition == null)
            {
                log.Debug("Requesting Home Position. Force:{0}", force.ToString());

                MavnetMessage msg = new MavnetMessage();
                var msg_set_interval = msg.GenerateMAVLinkPacket(MAVLINK_MSG_ID.COMMAND_LONG, new MavnetCore.Mavlink.MAVLink.mavlink_command_long_t()
                {
                    command = MAVLink.MAV_CMD.GET_HOME_POSITION,
                    confirmation = 0,
                    param1 = 0,//param1
                    param2 = 0,//param2
                    param3 = 0,//param3
                    param4 = 0,//param4
                    param5 = 0,//param5
                    param6 = 0,//param6
                    param7 = 0,//param7
                    target_system = (byte)this.system_id,
                    target_component = 0
                }, 255, 0);
                this.mavnet.SendToAPM(msg_set_interval);
            }
        }

        /// <summary>
        /// Sends a command to the autopilot requesting it to send a certain message
        /// </summary>
        /// <param name="msg_id"></param>
        public void request_message(MAVLink.MAVLINK_MSG_ID msg_id)
        {
            // Any exception while building or sending is logged and swallowed, so callers never
            // see a failure.
            try
            {
                MavnetMessage msg = new MavnetMessage();
                // REQUEST_MESSAGE asks for a single copy of the message whose id is in param1.
                var msg_request_message = msg.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.COMMAND_LONG, new MavnetCore.Mavlink.MAVLink.mavlink_command_long_t()
                {
                    command = MAVLink.MAV_CMD.REQUEST_MESSAGE,
                    confirmation = 0,
                    param1 = (int)msg_id,
                    param2 = 0,//param2
                    param3 = 0,//param3
                    param4 = 0,//param4
                    param5 = 0,//param5
                    param6 = 0,//param6
                    param7 = 1,//param7  GCS Specific
                    target_system = (byte)this.system_id,
                    target_component = 0
                }, 255, 0);

                this.mavnet.SendToAPM(msg_request_message);
            }
            catch (Exception ex)
            {
                log.Error("Ignoring {0} in request_message. {1}", ex.GetType(), ex.Message);
            }
        }
        /// <summary>
        /// Asks the autopilot to stream msg_id at a rate in Hz, converted to a microsecond
        /// interval; failures are logged and swallowed.
        /// </summary>
        public void request_message_interval(MAVLink.MAVLINK_MSG_ID msg_id, float IntervalInHz = 2)
        {
            try
            {
                // Example: the default 2 Hz gives 1000000 / 2 = 500000 microseconds. An
                // IntervalInHz of 0 does not throw, because float division by zero yields
                // infinity.
                MavnetMessage msg = new MavnetMessage();
                var msg_request_interval = msg.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.COMMAND_LONG, new MavnetCore.Mavlink.MAVLink.mavlink_command_long_t()
                {
                    command = MAVLink.MAV_CMD.SET_MESSAGE_INTERVAL,
                    confirmation = 0,
                    param1 = (int)msg_id,
                    param2 = 1000000 / IntervalInHz,//param2  interval in microseconds
                    param3 = 0,//param3
                    param4 = 0,//param4
                    param5 = 0,//param5
                    param6 = 0,//param6
                    param7 = 0,//param7  GCS Specific
                    target_system = (byte)this.system_id,
                    target_component = 0
                }, 255, 0);

                this.mavnet.SendToAPM(msg_request_interval);
            }
            catch (Exception ex)
            {
                log.Error("Ignoring {0} in request_message_interval. {1}", ex.GetType(), ex.Message);
            }
        }
        /// <summary>
        /// DO_GRIPPER with param2 = 1 grabs using gripper instance param1 = 0; gripper_release is
        /// the same command with param2 = 0.
        /// </summary>
        public void gripper_grab()
        {
            MavnetMessage msg = new MavnetMessage();
            var package = msg.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.COMMAND_LONG, new MavnetCore.Mavlink.MAVLink.mavlink_command_long_t()
            {
                command = MAVLink.MAV_CMD.DO_GRIPPER,
                confirmation = 0,
                param1 = 0,
                param2 = 1,//grab
                param3 = 0,
                param4 = 0,
                param5 = 0,
                param6 = 0,
                param7 = 0,
                target_system = (byte)this.system_id,
                target_component = 0
            }, 255, 0);
            this.mavnet.SendToAPM(package);
        }

        public void gripper_release()
        {
            MavnetMessage msg = new MavnetMessage();
            var package = msg.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.COMMAND_LONG, new MavnetCore.Mavlink.MAVLink.mavlink_command_long_t()
            {
                command = MAVLink.MAV_CMD.DO_GRIPPER,
                confirmation = 0,
                param1 = 0,
                param2 = 0,//release
                param3 = 0,
                param4 = 0,
                param5 = 0,
                param6 = 0,
                param7 = 0,
                target_system = (byte)this.system_id,
                target_component = 0
            }, 255, 0);

            this.mavnet.SendToAPM(package);
        }

        /// <summary>
        /// Switches to GUIDED and sends NAV_TAKEOFF to takeoff_altitude above the current relative
        /// altitude; without a buffered GLOBAL_POSITION_INT, only the mode change is sent.
        /// </summary>
        public virtual void takeoff()
        {
            //make sure system is in GUIDED mode
            this.ensure_guided_mode();

            double target_alt = takeoff_altitude;

            var gpi = get_message(typeof(mavlink_global_position_int_t)) as mavlink_global_position_int_t;
            if (gpi != null)
            {
                //add the AHL to the takeoff altitude
                this.takeoff_ahl = (double)gpi.relative_alt / 1000;
                // relative_alt is in millimetres, so it is divided by 1000 above. Example:
                // takeoff_altitude 5 m and relative_alt 1200 mm give takeoff_ahl 1.2 and a target
                // of 6.2 m, sent in param7.
                target_alt = target_alt + takeoff_ahl;
                MavnetMessage msg = new MavnetMessage();
                var package = msg.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.COMMAND_LONG, new MavnetCore.Mavlink.MAVLink.mavlink_command_long_t()
                {
                    command = MAVLink.MAV_CMD.NAV_TAKEOFF,
                    confirmation = 1,
                    param1 = 0,
                    param2 = 0,
                    param3 = 0,
                    param4 = 0,
                    param5 = 0,
                    param6 = 0,
                    param7 = (float)target_alt,
                    target_system = (byte)this.system_id,
                    target_component = 0
                }, 255, 0);

                this.mavnet.SendToAPM(package);
            }

        }

        /// <summary>
        /// Sends DO_SET_CAM_TRIGG_DIST with the distance in metres in param1; 0 is passed through
        /// unchanged.
        /// </summary>
        public void set_camera_trigger_distance(double distMeters)
        {
            log.Info("set_camera_trigger_distance " + distMeters.ToString());
            MavnetMessage msg = new MavnetMessage();
            var package = msg.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.COMMAND_LONG, new MavnetCore.Mavlink.MAVLink.mavlink_command_long_t()
            {
                command = MAVLink.MAV_CMD.DO_SET_CAM_TRIGG_DIST,
                confirmation = 0,
                param1 = (float)distMeters,
                param2 = 0,
                param3 = 0,
                param4 = 0,
                param5 = 0,
                param6 = 0,
                param7 = 0,
                target_system = (byte)this.system_id,
                target_component = 0
            }, 255, 0);

            this.mavnet.SendToAPM(package);
        }

        /// <summary>
        /// DO_SET_ROI takes the location in param5 to param7; lat and lon are floats here, not
        /// scaled integers.
        /// </summary>
        public virtual void set_roi(float lat, float lon, float alt)
        {
            MavnetMessage msg = new MavnetMessage();
            var package = msg.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.COMMAND_LONG, new MavnetCore.Mavlink.MAVLink.mavlink_command_long_t()
            {
                command = MAVLink.MAV_CMD.DO_SET_ROI,
                confirmation = 0,
                param1 = 0,
                param2 = 0,
                param3 = 0,
                param4 = 0,
                param5 = lat,
                param6 = lon,
                param7 = alt,
                target_system = (byte)this.system_id,
                target_component = 0
            }, 255, 0);

            this.mavnet.SendToAPM(package);

        }

        /// <summary>
        /// Clears the region of interest by sending DO_SET_ROI with an all-zero location.
        /// </summary>
        public virtual void clear_roi()
        {
            float lat = 0;
            float lon = 0;
            float alt = 0;
            MavnetMessage msg = new MavnetMessage();
            var package = msg.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.COMMAND_LONG, new MavnetCore.Mavlink.MAVLink.mavlink_command_long_t()
            {
                command = MAVLink.MAV_CMD.DO_SET_ROI,
                confirmation = 0,
                param1 = 0,
                param2 = 0,
                param3 = 0,
                param4 = 0,
                param5 = lat,
                param6 = lon,
                param7 = alt,
                target_system = (byte)this.system_id,
                target_component = 0
            }, 255, 0);

            this.mavnet.SendToAPM(package);
        }

        /// <summary>
        /// Used to set the array of Rally Points for this vehicle
        /// </summary>
        /// <param name="_numRallyPoints"></param>
        /// <param name="_points"></param>
        public void send_rally_points(int _numRallyPoints, mavnetPosition[] _points)
        {
            // The upload is refused unless the mission manager is in CLEAR state, so it cannot
            // interleave with another mission transfer.
            if (this.alvolia.apm_mission_manager.current_state != APMMissionState.CLEAR)
            {
                log.Warn("Mission State is not CLEAR, ignoring request");
                return;
            }

            // Walks the first _numRallyPoints entries; _numRallyPoints must not exceed
            // _points.Length, or indexing throws.
            List<mavlink_mission_item_int_t> wpl = new List<mavlink_mission_item_int_t>();
            for (int i = 0; i < _numRallyPoints; i++)
            {
                // Null entries are skipped, so the uploaded list can be shorter than
                // _numRallyPoints.
                if (_points[i] != null)
                {
                    // Latitude and longitude use the scaled integer form while z takes alt
                    // directly in metres.
                    mavlink_mission_item_int_t item = new mavlink_mission_item_int_t()
                    {
                        target_system = (byte)this.system_id,
                        target_component = 1,
                        seq = 0,
                        frame = MAV_FRAME.GLOBAL_RELATIVE_ALT,
                        command = MAV_CMD.NAV_RALLY_POINT,
                        current = 1,
                        autocontinue = 0,
                        param1 = 0,//hold
                        param2 = 0,
                        param3 = 0,
                        param4 = 0,
                        x = _points[i].LatitudeScaled(),
                        y = _points[i].LongitudeScaled(),
                        z = _points[i].alt, // m
                        mission_type = MAV_MISSION_TYPE.RALLY
                    };
                    wpl.Add(item);


                }
            }
            // The mission manager does the upload; this method only builds the RALLY-type item
            // list.
            this.alvolia.apm_mission_manager.Load_Mission(this, wpl, MAV_MISSION_TYPE.RALLY, true);


        }

        /// <summary>
        /// Uploads a single rally item whose lat, lon and alt go straight into x, y and z, so the
        /// caller supplies values already in scaled integer form; unlike send_rally_points, it does
        /// not check the mission state.
        /// </summary>
        public void send_rally_point(int idx, int count, int lat, int lon, int alt)
        {
            List<mavlink_mission_item_int_t> wpl = new List<mavlink_mission_item_int_t>();

            mavlink_mission_item_int_t item = new mavlink_mission_item_int_t()
            {
                target_system = (byte)this.system_id,
                target_component = 1,
                seq = 0,
                frame = MAV_FRAME.GLOBAL_RELATIVE_ALT,
                command = MAV_CMD.NAV_RALLY_POINT,
                current = 1,
                autocontinue = 0,
                param1 = 0,//hold
                param2 = 0,
                param3 = 0,
                param4 = 0,
                x = lat,
                y = lon,
                z = alt,
                mission_type = MAV_MISSION_TYPE.RALLY
            };
            wpl.Add(item);

            this.alvolia.apm_mission_manager.Load_Mission(this, wpl, MAV_MISSION_TYPE.RALLY, true);
        }

        /// <summary>
        /// Sends RALLY_FETCH_POINT for one index; the reply reaches process_rally_point. The index
        /// is cast to byte, so only its low 8 bits are sent.
        /// </summary>
        private void request_rally_point(int rally_point)
        {
            MavnetMessage msg = new MavnetMessage();
            var msg_request = msg.GenerateMAVLinkPacket(MAVLINK_MSG_ID.RALLY_FETCH_POINT, new mavlink_rally_fetch_point_t()
            {
                idx = (byte)rally_point,
                target_system = (byte)this.system_id,
                target_component = 0
            }, 255, 0);

            this.mavnet.SendToAPM(msg_request);
        }

        /// <summary>
        /// Uploads a MISSION list made of one camera-trigger item followed by one spline waypoint
        /// per point. Example: 4 points give 5 items.
        /// </summary>
        public void send_mission_points(int _numPoints, mavnetPosition[] _points)
        {
            List<mavlink_mission_item_int_t> wpl = new List<mavlink_mission_item_int_t>();

            // The leading item sets camera triggering every 3 m before the waypoints are flown.
            mavlink_mission_item_int_t wp = new mavlink_mission_item_int_t()
            {
                target_system = (byte)this.system_id,
                target_component = 1,
                seq = 0,
                frame = MAV_FRAME.GLOBAL_RELATIVE_ALT,
                command = MAV_CMD.DO_SET_CAM_TRIGG_DIST,
                current = 1,
                autocontinue = 0,
                param1 = 3,//distance in meters
                param2 = 0,//degrees
                param3 = 0,
                param4 = 0,
                x = 0,
                y = 0,
                z = 0,
                mission_type = MAV_MISSION_TYPE.MISSION
            };
            wpl.Add(wp);

            // Reads the first _numPoints entries without null checks, so every one of them must be
            // non-null and _numPoints must not exceed the array length.
            for (int i = 0; i < _numPoints; i++)
            {
                mavlink_mission_item_int_t item = new mavlink_mission_item_int_t()
                {
                    target_system = (byte)this.system_id,
                    target_component = 1,
                    seq = 0,
                    frame = MAV_FRAME.GLOBAL_RELATIVE_ALT,
                    command = MAV_CMD.NAV_SPLINE_WAYPOINT,
                    current = 1,//TRUE if flightplan
                    autocontinue = 0,
                    param1 = 0,//hold
                    param2 = 0,
                    param3 = 0,
                    param4 = 0,
                    x = _points[i].LatitudeScaled(),
                    y = _points[i].LongitudeScaled(),
                    z = _points[i].AltitudeScaled(),
                    mission_type = MAV_MISSION_TYPE.MISSION
                };
                wpl.Add(item);
            }

            this.alvolia.apm_mission_manager.Load_Mission(this, wpl, MAV_MISSION_TYPE.MISSION, true);

        }

        /// <summary>
        /// Converts the caller's cm/s into the m/s that DO_CHANGE_SPEED expects. Example: 250 cm/s
        /// becomes 2.5 m/s.
        /// </summary>
        public virtual void set_speed(float speed_cm_sec)
        {

            //convert cm/sec to m/sec
            float speed = speed_cm_sec / 100;
            MavnetMessage msg = new MavnetMessage();
            // param3 = -1 asks the autopilot to leave throttle unchanged, per the MAVLink
            // DO_CHANGE_SPEED definition.
            var change_speed = msg.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.COMMAND_LONG, new MavnetCore.Mavlink.MAVLink.mavlink_command_long_t()
            {
                command = MAVLink.MAV_CMD.DO_CHANGE_SPEED,
                confirmation = 0,
                param1 = 0,
                param2 = speed,
                param3 = -1,
                param4 = 0,
                param5 = 0,
                param6 = 0,
                param7 = 0,
                target_system = (byte)this.system_id,
                target_component = 0
            }, 255, 0);

            log.Info("Changing Speed to {0} cm/sec",speed_cm_sec);
            this.mavnet.SendToAPM(change_speed);
        }
        

        /// <summary>
        /// Runs every second; exceptions are logged and swallowed so the timer keeps firing.
        /// </summary>
        private void run_periodic_processing(object sender, ElapsedEventArgs e)
        {
            try
            {
                //ask for home position updates
                if ((this.serviceCount % 10) == 0)
                {
                    // Trace: serviceCount 10 gives 10 % 10 = 0, so it requests and resets to 0,
                    // then the increment makes it 1; ticks 1 to 9 skip, and tick 10 requests
                    // again, so the request goes out about every 10 seconds.
                    this.request_home_position();
                    this.serviceCount = 0;
                }
                this.serviceCount++;
            }
            catch (Exception ex)
            {
                log.Error("Ignoring {0} in run_periodic_processing. {1}", ex.GetType(), ex.Message);
            }
        }

        /// <summary>
        /// Reads CPU, GPU and cellular-modem temperatures, stores them in temperature and sends
        /// warning or critical messages, then always restarts the single-shot timer.
        /// </summary>
        private void update_temperature(object sender, ElapsedEventArgs e)
        {
            string cpu = "";
            string gpu = "";
            bool cpuValid = false;
            bool gpuValid = false;
            bool celValid = false;
            bool isWindows = OperatingSystem.IsWindows();
            mavnetConfig _config = mavnetConfig.GetInstance();
            int cpuTemp = 0;
            int gpuTemp = 0;
            int celTemp = 0;
            DateTime lastTempNotification = new DateTime();
            lastTempNotification = DateTime.MinValue;
            double warnTemp = _config.GetConfigFloat("WARN_TEMP", 63.0f);
            double criticalTemp = _config.GetConfigFloat("CRITICAL_TEMP", 70.0f);
            bool haveThermalNotifications = false;
            // Only these three platform names read the modem temperature, and that reading takes
            // the second slot ahead of the GPU.
            if ((platform_name.Equals("supervolo")) || (platform_name.Equals("vtoltrainer")) || (platform_name.Equals("cornelia")))
            {
                celTemp = (int)ModemManagerStatus.GetInstance().GetModemManagerTemp();
                celValid = true;
            }

            try
            {
                temperature[0] = 0;
                temperature[1] = 0;

                // On Windows, fixed readings of 30 and 35 stand in for sensor values.
                if (isWindows)
                {
                    haveThermalNotifications = true;
                    cpuTemp = 30;
                    gpuTemp = 35;
                    temperature[0] = (short)cpuTemp;
                    temperature[1] = (short)gpuTemp;
                }
                else
                {
                    // ts7180 reads a single thermal zone, so gpu stays empty; every other platform
                    // name reads zones 1 and 2.
                    switch (_config.GetConfigString("FlightPlatform", "").ToLower())
                    {
                        case "ts7180":
                            OperatingSystem.IgnoreErrors(() => cpu = ShellHelper.Bash("cat /sys/class/thermal/thermal_zone0/temp").Trim());
                            break;
                        case "supervolo":
                        case "vtoltrainer":
                        case "cornelia":
                        default:
                            OperatingSystem.IgnoreErrors(() => cpu = ShellHelper.Bash("cat /sys/devices/virtual/thermal/thermal_zone1/temp").Trim());
                            OperatingSystem.IgnoreErrors(() => gpu = ShellHelper.Bash("cat /sys/devices/virtual/thermal/thermal_zone2/temp").Trim());
                            break;
                    }

                    // Sysfs reports millidegrees. Example: "45678" parses to 45678, and 45678 /
                    // 1000.00 rounds to 46. If parsing fails, TryParse leaves cpuTemp at 0 and
                    // cpuValid false.
                    if (!string.IsNullOrEmpty(cpu))
                    {
                        cpuValid = Int32.TryParse(cpu, out cpuTemp);
                        cpuTemp = (int)Math.Round(cpuTemp / 1000.00);
                    }

                    if (!string.IsNullOrEmpty(gpu))
                    {
                        gpuValid = Int32.TryParse(gpu, out gpuTemp);
                        gpuTemp = (int)Math.Round(gpuTemp / 1000.00);
                    }
                    log.Info("System Temps(Celsius): CPU: {0} GPU: {1} Cell: {2}", cpuTemp, gpuTemp, celTemp);

                    // Stored in tenths of a degree, so 46 becomes 460; a failed reading leaves the
                    // slot at 0.
                    if (cpuValid)
                        temperature[0] = (short)(cpuTemp * 10);
                    if (celValid)
                        temperature[1] = (short)(celTemp * 10);
                    else if (gpuValid)
                        temperature[1] = (short)(gpuTemp * 10);
                    haveThermalNotifications = cpuValid || gpuValid || celValid;
                }

                // Each source is compared with its own thresholds (defaults: warn above 63,
                // critical above 70); critical takes precedence over warning for the same source,
                // and several sources can each send in the same tick.
                if (haveThermalNotifications)//have temp monitors, lets check currrent temps and send out messages
                {
                    double timeSinceGC = (DateTime.UtcNow - lastTempNotification).TotalSeconds;
                    if ((cpuTemp > criticalTemp) && timeSinceGC > 20)
                    {
                        mavnet.SendArcMessage(MAV_SEVERITY.CRITICAL, $"Critical CPU Temp {cpuTemp}");
                        lastTempNotification = DateTime.UtcNow;
                    }
                    else if ((cpuTemp > warnTemp) && timeSinceGC > 20)
                    {
                        mavnet.SendArcMessage(MAV_SEVERITY.WARNING, $"Warning CPU Temp {cpuTemp}");
                        lastTempNotification = DateTime.UtcNow;
                    }
                    if ((gpuTemp > criticalTemp) && timeSinceGC > 20)
                    {
                        mavnet.SendArcMessage(MAV_SEVERITY.CRITICAL, $"Critical GPU Temp {gpuTemp}");
                        lastTempNotification = DateTime.UtcNow;
                    }
                    else if ((gpuTemp > warnTemp) && timeSinceGC > 20)
                    {
                        mavnet.SendArcMessage(MAV_SEVERITY.WARNING, $"Warning GPU Temp {gpuTemp}");
                        lastTempNotification = DateTime.UtcNow;
                    }
                    if ((celTemp > criticalTemp) && timeSinceGC > 20)
                    {
                        mavnet.SendArcMessage(MAV_SEVERITY.CRITICAL, $"Critical Cellular Modem Temp {celTemp}");
                        lastTempNotification = DateTime.UtcNow;
                    }
                    else if ((celTemp > warnTemp) && timeSinceGC > 20)
                    {
                        mavnet.SendArcMessage(MAV_SEVERITY.WARNING, $"Warning Cellular Modem Temp {celTemp}");
                        lastTempNotification = DateTime.UtcNow;
                    }
                }
            }
            catch (Exception ex)
            {
                // On any failure, both readings are cleared, so a stale value is not reported.
                temperature[0] = 0;
                temperature[1] = 0;
                this.log.Error("Ignoring {0} in update_temperature. {1}", ex.GetType(), ex.Message);
            }
            finally
            {
                // Restarting in finally keeps the check running after an exception.
                this.TemperatureTimer.Start();
            }
        }

        /// <summary>
        /// Fills BATT_NUM_CELLS from the measured pack voltage when it is still 0, using 3.6 V per
        /// cell.
        /// </summary>
        private void process_sys_status(MavnetMessage msg)
        {
            MAVLink.mavlink_sys_status_t status = msg.payload as mavlink_sys_status_t;
            if (status != null)
            {
                if (status.voltage_battery != 0)
                {
                    //set num cells from current voltage
                    //since we are running on wall power we need to do this so the percentages of battery voltage are right
                    if (this.ArduParams["BATT_NUM_CELLS"].value == 0)
                    {
                        // Voltage is in millivolts. Example: 16800 mV / 3600 = 4.67, floored to 4
                        // cells; below 3600 mV the result is 0 and nothing is stored, so the next
                        // SYS_STATUS tries again.
                        int num_cells = (int)Math.Floor(this.system_battery_voltage() / 3600);
                        if (num_cells != 0)
                            this.ArduParams["BATT_NUM_CELLS"].UpdateParam(num_cells, true, true);
                    }
                }
            }
        }


        /// <summary>
        /// Simple LookUp Table
        /// </summary>
        /// <param name="v"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public double interp(double v, double[] x, double[] y)
        {
            // Piecewise-linear lookup: x must be in ascending order, and values outside the table
            // clamp to the first or last y.
            if (x.Length != y.Length)
            {
                throw new ArgumentException("Arrays must be of equal length.");
            }

            // Finds the first breakpoint greater than v and interpolates between it and the one
            // before. Example with the LipoCell table {3.4, 4.2} to {0, 100}: v = 3.8 gives 0 +
            // 0.4 × 100 / 0.8 = 50.
            for (int i = 0; i < x.Length; i++)
            {
                if (v < x[i])
                {
                    if (i == 0)
                    {
                        return y[0];
                    }
                    else
                    {
                        return linear(v, x[i - 1], x[i], y[i - 1], y[i]);
                    }
                }
            }
            // Reached when v is at or above the last breakpoint; with empty arrays, this index is
            // -1 and throws.
            return y[y.Length - 1];
        }
        /// <summary>
        /// used by interp
        /// </summary>
        /// <param name="x"></param>
        /// <param name="x0"></param>
        /// <param name="x1"></param>
        /// <param name="y0"></param>
        /// <param name="y1"></param>
        /// <returns></returns>
        private double linear(double x, double x0, double x1, double y0, double y1)
        {
            // Equal neighbouring x values would divide by zero, so the midpoint of the two y
            // values is returned instead.
            if ((x1 - x0) == 0)
            {
                return (y0 + y1) / 2;
            }
            return (y0 + (x - x0) * (y1 - y0) / (x1 - x0));
        }

        /// <summary>
        /// Retrieves the voltage from the SYS_STATUS MAVLink Message
        /// </summary>
        /// <returns></returns>
        public virtual double system_battery_voltage()
        {
            // Returns the battery voltage in millivolts from the buffered SYS_STATUS, 0 when none
            // is buffered, and FS_BATT_VOLTAGE in place of a reported zero.
            mavlink_sys_status_t status = this.get_message(typeof(mavlink_sys_status_t)) as mavlink_sys_status_t;
            if (status != null)
            {
                double system_voltage = status.voltage_battery;
                
                //if we got a zero voltage from the autopilot, substitude the FS_BATT_VOLTAGE
                if (system_voltage == 0)
                {
                    // A zero reading is replaced by the FS_BATT_VOLTAGE table value, so
                    // battery_remaining can still produce a number.
                    system_voltage = this.ArduParams["FS_BATT_VOLTAGE"].value;
                }
                return system_voltage;
            }
            log.Info("system_battery_voltage: missing mavlink_sys_status_t msg");
            return 0;            
        }
        /// <summary>
        /// Returns the voltage breakpoints and matching percentages that interp uses for each
        /// battery kind; LipoCell and any unlisted kind share the 3.4 to 4.2 V per-cell table.
        /// </summary>
        public virtual Tuple<double[], double[]> GetBatteryProfile(Batteries batt)
        {
            switch (batt)
            {
                case Batteries.LiHV:
                    return new Tuple<double[], double[]>(new double[] { 18, 25.2 },
                        new double[] { 0, 100 });
                case Batteries.WallPower:
                    // Both percentages are 100, so interp returns 100 for any voltage.
                    return new Tuple<double[], double[]>(new double[] { 0, 100 },//represents volage, doesnt matter with wall power
                    new double[] { 100, 100});//consider 62.5v supply the nominal charge.  the percentage wont matter
                case Batteries.LipoCell:
                default:
                    return new Tuple<double[], double[]>(new double[] { 3.4, 4.2 },
                        new double[] { 0, 100 });
            }
        }
        /// <summary>
        /// Number between 0-100 representing the current battery capacity
        /// </summary>
        public sbyte battery_remaining
        {
            get
            {
                try
                {
                    // -1 signals "unknown" whenever the cell count, the voltage or the calculation
                    // is unavailable.
                    int num_cells = (int)this.ArduParams["BATT_NUM_CELLS"].value;
                    if (num_cells == 0) return -1;

                    double system_voltage = system_battery_voltage();
                    if (system_voltage > 0)
                    {
                        // Converts the pack millivolts to volts per cell. Example: 15200 mV and 4
                        // cells give 3.8 V, which the LipoCell table maps to 50.
                        double batt_volt_per_cell = system_voltage / (1000.0 * num_cells);
                        double fs_batt_voltage = fs_battery_voltage / 1000.0;

                        Tuple<double[], double[]> profile = this.GetBatteryProfile(this.Battery);
                        // The result is cast to sbyte, so it fits the 0 to 100 range of the
                        // shipped tables.
                        return (sbyte)(interp(batt_volt_per_cell, profile.Item1, profile.Item2) * 1);
                    }

                    return -1;
                }
                catch (Exception ex)
                {
                    log.Error("Unhandled {0} in battery_remaining. {1}", ex.GetType(), ex.Message);
                }
                return -1;
            }
        }
        /// <summary>
        /// The table value is cast to ushort, so any fraction is dropped.
        /// </summary>
        public virtual ushort fs_battery_voltage => (ushort)this.ArduParams["FS_BATT_VOLTAGE"].value;
        /// <summary>
        /// True when FENCE_ENABLE, cast to byte, is greater than 0.
        /// </summary>
        public virtual bool fence_enable { 
            get {
                if ((byte)this.ArduParams["FENCE_ENABLE"].value > 0)
                {
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// These fence getters cast the stored values straight from ArduParams.
        /// </summary>
        public virtual byte fence_type => (byte)this.ArduParams["FENCE_TYPE"].value;
        public virtual int fence_radius => (int)this.ArduParams["FENCE_RADIUS"].value;
        public virtual int fence_alt_max => (int)this.ArduParams["FENCE_ALT_MAX"].value;
        /// <summary>
        /// Aborting means switching to RTL, which the mode getter never treats as an unexpected
        /// change.
        /// </summary>
        public virtual void goal_abort() { this.set_mode_("RTL"); }
        public virtual void set_auto_mode() { this.set_mode_("AUTO"); }
        /// <summary>
        /// Changing altitude is a go_to the given position, so subclasses decide how it is flown.
        /// </summary>
        public virtual void change_altitude(float lat, float lon, float alt) { this.go_to(lat, lon, alt); }
        /// <summary>
        /// True only for system_name "copter" or "plane" with FS_RANGEFINDER above 0; system_name
        /// is "none" until something else sets it.
        /// </summary>
        public virtual bool fs_rangefinder
        {
            get
            {
                string type = this.system_name.ToLower();
                if (type == "copter" || type == "plane")
                {
                    if (this.ArduParams["FS_RANGEFINDER"].value > 0)
                    {
                        return true;
                    }
                    return false;
                }
                return false;
            }
        }
        /// <summary>
        /// Reports the rangefinder failsafe altitude for copter or plane, and 0 for any other
        /// system_name.
        /// </summary>
        public float fs_rangefinder_alt
        {
            get
            {
                string type = this.system_name.ToLower();
                if (type == "copter" || type == "plane")
                {
                    return this.ArduParams["FS_RANGEFINDER_ALT"].value;
                }
                return 0;
            }
        }
        /// <summary>
        /// Set by takeoff to the relative altitude in metres at which the takeoff command was sent.
        /// </summary>
        public virtual double takeoff_ahl { get; internal set; }
        /// <summary>
        /// Picks the climb target: 0.5 m above the rangefinder failsafe altitude when that failsafe
        /// is active, otherwise TAKEOFF_ALTITUDE, and never below 1 m. Examples: FS_RANGEFINDER_ALT
        /// 10 gives 10.5, and TAKEOFF_ALTITUDE 0.4 gives 1.0.
        /// </summary>
        public virtual float takeoff_altitude
        {
            get
            {
                float min_takeoff_alt = 1.0f;
                float rng_offset = 0.5f;
                float altitude;
                if (fs_rangefinder)
                {
                    altitude = fs_rangefinder_alt + rng_offset;
                }
                else
                {
                    altitude = this.ArduParams["TAKEOFF_ALTITUDE"].value;
                }

                if (altitude < min_takeoff_alt)
                {
                    altitude = min_takeoff_alt;
                }

                return altitude;
            }
        }

        internal abstract void process_param_request(MavnetMessage msg);

        internal abstract void process_param_message(MavnetMessage msg);

        /// <summary>
        /// True if we have a valid GPS position after arming
        /// </summary>
        public bool gps_seen_after_arm { get; internal set; }
        /// <summary>
        /// Always 0 in this class.
        /// </summary>
        public byte state_message_id => 0;

        /// <summary>
        /// Sets ArduPilot into hold mode
        /// down
        /// </summary>
        public abstract void set_hold_mode();

        /// <summary>
        /// lands ArduPilot at current position regardless of AHL
        /// </summary>
        public abstract void land(mavnetPosition p);

        /// <summary>
        /// Moves ArduPilot to provided lat long at a given altitude
        /// </summary>
        /// <param name="lat"></param>
        /// <param name="lon"></param>
        /// <param name="alt"></param>
        public abstract void go_to(float lat, float lon, float alt);

        /// <summary>
        /// Called each time something changes the configuration of the system
        /// </summary>
        public abstract void WriteParameters();

        /// <summary>
        /// Supplies the mission manager that the rally and mission uploads use and whose state
        /// send_rally_points checks.
        /// </summary>
        public AlvoLia alvolia;

        #region MavLink

        /// <summary>
        /// Chosen from the first heartbeat's type; it selects the mode tables and decides
        /// is_quadplane.
        /// </summary>
        public MAV_TYPE system_type { get; set; }
        /// <summary>
        /// Only messages carrying this id are processed, and every outgoing command targets it
        /// (except set_intervals, which targets 1).
        /// </summary>
        public int system_id { get; set; }
        /// <summary>
        /// Compared with "copter", "plane" and "rover" by the rangefinder getters and
        /// arcParamDictToParamDict; the constructor sets it to "none".
        /// </summary>
        public string system_name { get; set; }
        public MavnetParser mav;
        /// <summary>
        /// Filled by process_rally_point; a slot stays null until that index arrives.
        /// </summary>
        public mavnetPosition[] RallyPoint;

        #endregion MavLink

        /// <summary>
        /// False until the first message and again after the watchdog fires; it decides when
        /// process_apm_message restarts the watchdog.
        /// </summary>
        private bool isApmConnected;

        /// <summary>
        /// Set to (0, 0, 0) in the constructor; a latitude of 0 means no fix has been captured yet.
        /// </summary>
        protected mavnetPosition First_GPS;
        /// <summary>
        /// The last commanded mode number and its UTC send time, written by set_mode_; while null,
        /// the mode getter skips its unexpected-change check.
        /// </summary>
        public Tuple<uint, DateTime> lastMode;

        /// <summary>
        /// Copies the value of every entry whose inHash flag is set into a plain dictionary, then
        /// adds a mavpackettype tag chosen by system_name: copter, rover or plane, else "UNKNOWN".
        /// </summary>
        public Dictionary<string, object> arcParamDictToParamDict(Dictionary<string, ParamValues> arcParams)
        {
            List<String> keys = arcParams.Keys.ToList();
            Dictionary<string, object> fmuParams = new Dictionary<string, object>();

            foreach (string key in keys)
            {
                if (arcParams[key].inHash)
                {
                    // TryAdd keeps the first value for a key, so a parameter literally named
                    // mavpackettype would keep its value over the tag added below.
                    fmuParams.TryAdd(key, arcParams[key].value);
                }
            }

            if (system_name.Equals("copter"))
            {
                fmuParams.TryAdd("mavpackettype", "MAVNET_PARAM_COPTER");
            }
            else if (system_name.Equals("rover"))
            {
                fmuParams.TryAdd("mavpackettype", "MAVNET_PARAM_ROVER");
            }
            else if (system_name.Equals("plane"))
            {
                fmuParams.TryAdd("mavpackettype", "MAVNET_PARAM_PLANE");
            }
            else
            {
                fmuParams.TryAdd("mavpackettype", "UNKNOWN");
            }


            return fmuParams;
        }



        /// <summary>
        /// Generic method to get a mavlink message from the autopilot.  Useful for anything in the memory cache
        /// </summary>
        /// <param name="messageType">Message Type e.g. mavlink_home_position_t</param>
        /// <returns></returns>
        internal object get_message(System.Type messageType)
        {
            // Looks up by the type's simple name, matching how process_apm_message stores payloads
            // by GetType().Name.
            string messageTypeName = messageType.Name;
            MavnetMessage _msg;
            this.message_buffer.TryGetValue(messageTypeName, out _msg);

            // Returns null when that message type has not been stored yet, including the
            // parameter, rally and ack types that are never stored.
            if (_msg == null)
                return null;

            return _msg.payload;
        }
    }
}
