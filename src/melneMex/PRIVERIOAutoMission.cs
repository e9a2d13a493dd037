/*
 * Holds one shared auto-mission object that builds a fixed command list, registers it with the
 * mission manager and later starts it. InitiateMission builds the list for a known mission name,
 * hashes its serialized form with MD5 and sets Mode to Sent when activation succeeds; StartMission
 * sends a run command and sets Mode to Started. Both read the mission altitude from MissionParams,
 * so a change to it must be made before the call it should affect.
 */
using static MavnetCore.Mavlink.MAVLink;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
namespace melneMex
{
    public class PRIVERIOAutoMission
    {
        private static readonly object _padlock = new object();
        private static PRIVERIOAutoMission? _instance = null;

        public enum AutoMissionModes
        {
            None,
            Sent,
            Started,
            Finished
        }

        /// <summary>
        /// Starts at None, the enum's first value, and is changed only by InitiateMission and
        /// StartMission.
        /// </summary>
        public AutoMissionModes Mode { get; private set; }

        private Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Values are strings and MissionAltitudeMeters is read with int.Parse, so a non-integer
        /// value throws when a mission is built or started.
        /// </summary>
        public Dictionary<string, string> MissionParams = new Dictionary<string, string>();
        private PRIVERIOAutoMission()
        {
            try
            {
                MissionParams.Add("MissionAltitudeMeters", "100");

            }
            catch { }
        }

        /// <summary>
        /// The lock makes concurrent first calls share one instance.
        /// </summary>
        public static PRIVERIOAutoMission GetInstance()
        {
            lock (_padlock)
            {
                if (_instance == null)
                {
                    _instance = new PRIVERIOAutoMission();
                }
            }
            return _instance;
        }
        /// <summary>
        /// Drops the shared reference, so the next GetInstance builds a fresh object with Mode None
        /// and default parameters.
        /// </summary>
        public static void Shutdown()
        {
            if (_instance != null)
            {
                _instance = null;
            }
        }

        //send the mission through Ardupilot
        public void InitiateMission(string MissionName)
        {

            Mavnet mavnet = Mavnet.GetInstance();

            List<mavlink_mavnet_command_t>? enrouteCommands = null;
            // Matching ignores case, so priverio-spiral also matches; any other name leaves the
            // list null and returns without touching Mode.
            if (MissionName.ToUpper().Equals("PRIVERIO-SPIRAL"))
            {
                enrouteCommands = GetSpiralPRIVERIOMission();
            }

            if (enrouteCommands == null)
            {
                return;
            }
            string missionstr = MavnetCore.ArcCommands.missionToString(MissionName, enrouteCommands);

            byte[] data = Encoding.UTF8.GetBytes(missionstr);
            // The hash covers the serialized mission string, so the same name and commands give
            // the same hash.
            byte[] md5hash = MD5.Create().ComputeHash(data);

            var auto_mission = new Mission(mission_name: MissionName, mission_hash: md5hash, _total_items: enrouteCommands.Count, mission_items: enrouteCommands);

            if (mavnet.alvolia.mission_manager.activate_mission(auto_mission))
            {
                Mode = AutoMissionModes.Sent;
            }
        }
        private List<mavlink_mavnet_command_t> GetSpiralPRIVERIOMission()
        {
            var mavnet = Mavnet.GetInstance();
            var curPosition = mavnetPosition.CurrentArdupilotPosition();
            var missionAltitude = int.Parse(MissionParams["MissionAltitudeMeters"]);

            var auto_commands = new List<mavlink_mavnet_command_t>();

            var set_home_position = new mavlink_mavnet_command_t
            {
                command = MAVNET_CMD.SET_HOME_POINT,
                param5 = curPosition.LatitudeScaled(),
                param6 = curPosition.LongitudeScaled(),
                param7 = curPosition.AltitudeScaled()
            };

            auto_commands.Add(set_home_position);

            // Altitudes are passed times 1000, so the default 100 m becomes 100000.
            var takeoff = new mavlink_mavnet_command_t
            {
                command = MAVNET_CMD.TAKEOFF,
                param4 = missionAltitude * 1000,
            };
            auto_commands.Add(takeoff);

            //turn on priverio
            var priverio_on = new mavlink_mavnet_command_t
            {
                command = MAVNET_CMD.SET_PRIVERIO_STATE,
                param1 = 1,
            };
            auto_commands.Add(priverio_on);

            //turn off priverio
            var priverio_off = new mavlink_mavnet_command_t
            {
                command = MAVNET_CMD.SET_PRIVERIO_STATE,
                param1 = 0,
            };
            // The PRIVERIO on and off commands follow each other with no command between them.
            auto_commands.Add(priverio_off);

            var go_home = new mavlink_mavnet_command_t
            {
                command = MAVNET_CMD.GO_HOME,
                param7 = missionAltitude * 1000
            };
            auto_commands.Add(go_home);

            var land = new mavlink_mavnet_command_t
            {
                command = MAVNET_CMD.LAND,
                param7 = missionAltitude * 1000
            };

            // Final order: set home at the current position, take off, PRIVERIO on, PRIVERIO off,
            // go home, land.
            auto_commands.Add(land);

            return auto_commands;
        }

        public void StartMission()
        {
            var mavnet = Mavnet.GetInstance();

            var manager = mavnet.alvolia.mission_manager;
            var executor = mavnet.alvolia.mission_executor;
            var missionAltitude = int.Parse(MissionParams["MissionAltitudeMeters"]);

            mavlink_mavnet_command_t mission_run = new mavlink_mavnet_command_t
            {
                command = MAVNET_CMD.MISSION_RUN,
                param4 = missionAltitude * 1000
            };

            executor.apply_arc_command(mission_run);

            // Mode becomes Started once apply_arc_command returns, whatever Mode was before.
            Mode = AutoMissionModes.Started;
        }
    }
}
