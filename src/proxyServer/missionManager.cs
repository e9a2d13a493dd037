/*
 * Assembles uploaded missions and hands them to the executor. An upload begins with a mission
 * transfer message that stages an empty Mission sized to its part count. Each MAVNET_COMMAND item
 * whose command_sequence equals the staged short hash fills the slot given by its 1-based
 * mission_sequence. When every slot is filled and the recomputed hash matches, the mission is
 * loaded into the MissionExecutor and becomes active. A download request sends a header for the
 * active mission followed by each of its items, and connect_executor must be called before
 * anything can be activated.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MavnetCore.Mavlink;
using melneMex;
using NLog;

namespace melneMex
{
    /// <summary>
    /// One mission being received or already active, identified by its hash and by the first four
    /// hash bytes as short_hash.
    /// </summary>
    public class Mission
    {
        public string name;
        public List<MAVLink.mavlink_mavnet_command_t> items;
        public byte[] hash;
        public int total_items;
        public UInt32 short_hash;
        private Logger log = LogManager.GetCurrentClassLogger();


        public Mission(string mission_name, byte[] mission_hash, int _total_items, List<MAVLink.mavlink_mavnet_command_t> mission_items = null)
        {
            name = mission_name;
            if (mission_items == null)
            {
                // Pre-sized with null slots so items can arrive in any order; filled_items counts
                // the non-null ones.
                items = new List<MAVLink.mavlink_mavnet_command_t>(new MAVLink.mavlink_mavnet_command_t[_total_items]);
            }
            else
            {
                items = mission_items;
            }
            hash = mission_hash;
            total_items = _total_items;
            // The hash must be at least 4 bytes; BitConverter reads them in the machine's byte
            // order, so on a little-endian host 01 02 03 04 gives 0x04030201.
            byte[] shorthash_bytes = new byte[4];
            for (int i = 0; i < 4; i++)
            {
                shorthash_bytes[i] = mission_hash[i];
            }
            short_hash = BitConverter.ToUInt32(shorthash_bytes, 0);
        }
        public int filled_items()
        {
            int retval = 0;

            foreach (var i in items)
            {
                if (i != null)
                {
                    retval++;
                }
            }
            return retval;
        }
        public bool is_complete
        {
            get
            {
                // True once the non-null count equals total_items; a mission with 0 total items
                // and no slots is complete at once.
                return total_items == filled_items();
            }
        }

        /**
         * @brief      Percent complete of the mission items uploaded
         * @return     0-100 percent, or -1 for complete
         */
        public int percent_complete
        {
            get
            {
                var received = filled_items();
                // Example: 3 of 8 items gives 300 / 8 = 37 by integer division; when received
                // equals total, including 0 of 0, -1 is returned before any division.
                if (total_items == received)
                {
                    return -1;
                }
                return ((received * 100) / total_items);
            }
        }

        /**
         * @brief      Verifies if the mission hash is correct
         * @return     match
         */
        public bool verify_hash
        {
            get
            {
                var calculatedMissionHash = MavnetCore.ArcCommands.hashMission(this.name, this.items);
                // The stored hash bytes become lowercase hex without dashes and must equal the
                // string from hashMission exactly.
                var missionHashText = BitConverter.ToString(hash).Replace("-", string.Empty).ToLower();

                if (!calculatedMissionHash.Equals(missionHashText))
                {
                    Utils.WriteLog("Mission hash mismatch!");
                    return false;
                }

                return true;
            }
        }
    }

    /// <summary>
    /// Keeps the staged and active missions and passes a verified mission to the executor.
    /// </summary>
    public class MissionManager
    {
        public Mission active_mission;
        public Mission staged_mission;
        public MissionExecutor _mission_executor;
        private Logger log = LogManager.GetCurrentClassLogger();
        private object padlock = new object();

        public MissionManager()
        {
            active_mission = null;
            staged_mission = null;
            _mission_executor = null;
        }

        /*
         * Public functions
         */

        internal void connect_executor(MissionExecutor mission_executor)
        {
            // Promotes any mission that finished uploading before the executor was connected.
            _mission_executor = mission_executor;
            activate_staged_mission();
        }

        private void activate_staged_mission()
        {
            if (_mission_executor == null)
            {
                return;
            }

            // Only a complete mission whose hash verifies is promoted; otherwise it stays staged.
            if (staged_mission != null && staged_mission.is_complete && staged_mission.verify_hash)
            {
                _mission_executor.load_mission(staged_mission.items);
                active_mission = staged_mission;
                staged_mission = null;
                Utils.WriteLog("Mission Active: " + active_mission.name);
            }

            if (staged_mission != null)
            {
                Utils.WriteLog("Mission Complete");
            }

        }

        /// <summary>
        /// Activates a caller-built mission directly, dropping any staged upload; returns false
        /// without an executor or when the mission is null, incomplete or fails its hash.
        /// </summary>
        public bool activate_mission(Mission mission)
        {
            if (_mission_executor == null)
            {
                return false;
            }

            if (mission != null && mission.is_complete && mission.verify_hash)
            {
                staged_mission = null;
                _mission_executor.load_mission(mission.items);
                active_mission = mission;
                Utils.WriteLog("Mission Active: " + active_mission.name);
                return true;
            }
            else
            {
                return false;
            }

        }

        internal void process_mission_transfer_message(Mavnet mavnet, MavnetCore.Mavlink.MAVLink.mavlink_mavnet_mission_transfer_t msg)
        {
            if (msg.transfer_direction == 0) // Upload
            {
                var mission_id = msg.mission_id;
                var mission_id_text = BitConverter.ToString(msg.mission_id).Replace("-", string.Empty).ToLower();
                Utils.WriteLog("Receiving mission upload: " + mission_id_text);

                // The name field is read as 16 ASCII bytes with trailing NULs removed.
                var mission_name = Encoding.ASCII.GetString(msg.mission_name, 0, 16).TrimEnd('\0');
                staged_mission = new Mission(mission_name, mission_id, msg.mission_parts);
            }
            else if (msg.transfer_direction == 1)    // Download
            {
                Utils.WriteLog("Received mission download request");

                // Transmit our active mission
                // Cache the mission in case it's discarded while we're transfering
                var mission_id = new byte[0];
                var mission_name = "";
                int mission_parts = 0;
                // The active mission is captured once so the header and items come from the same
                // mission even if active_mission changes; with none, a header with empty id, empty
                // name and 0 parts is sent.
                var cachedmission = active_mission;
                if (cachedmission != null)
                {
                    mission_id = cachedmission.hash;
                    mission_name = cachedmission.name;
                    mission_parts = cachedmission.total_items;
                }

              var missionMessage  = new MavnetCore.Mavlink.MavnetMessage();
              var missionBinMsg = missionMessage.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.MAVNET_MISSION_TRANSFER,
                                   new MAVLink.mavlink_mavnet_mission_transfer_t()
                                   {
                            mission_parts = (UInt16)mission_parts,
                            mission_id = mission_id,
                            mission_name = Encoding.ASCII.GetBytes(mission_name.PadRight(16, '\0')),
                            transfer_direction = 0,
                            command_sequence = (UInt32)0,
                            target_system = 0
                        }, (byte)mavnet.MySysID, (byte)0, -1);

                mavnetCommMgr.GetInstance().SendToMavnet(new mavnetMessage(commMsgTypes.mavnet_mission) { binMsg = missionBinMsg });

                if (cachedmission != null)
                {
                    for (int i = 0; i < cachedmission.items.Count; i++)
                    {
                        var mavlink_item = cachedmission.items[i];

                        // Items are stamped with the short hash and renumbered 1-based, the same
                        // form process_mission_item accepts on upload; this writes into the stored
                        // item objects.
                        mavlink_item.command_sequence = cachedmission.short_hash;
                        mavlink_item.mission_sequence = (UInt16)(i + 1);
                        var missionMessageItem = new MavnetCore.Mavlink.MavnetMessage();
                        var missionItembin = missionMessageItem.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.MAVNET_COMMAND,
                                   mavlink_item, (byte)mavnet.MySysID, (byte)0, -1);

                        mavnetCommMgr.GetInstance().SendToMavnet(new mavnetMessage(commMsgTypes.mavnet_missionitem) { binMsg = missionItembin });
                    
                    }

                }
            }
        }

        /// <summary>
        /// Drops items when nothing is staged, when the short hash differs, or when the sequence
        /// falls outside 1..total_items.
        /// </summary>
        internal void process_mission_item(MavnetCore.Mavlink.MAVLink.mavlink_mavnet_command_t msg)
        {
            if (staged_mission == null)
            {
                return; // No mission to add it to
            }
            if (msg.command_sequence != staged_mission.short_hash)
            {
                return; // Mission does not match our hash
            }
            if (msg.mission_sequence < 1 || msg.mission_sequence > staged_mission.total_items)
            {
                return; // Invalid mission sequence
            }

            // Converts the 1-based sequence to a slot index, changing the message object itself
            // before it is stored: sequence 1 goes into slot 0.
            msg.mission_sequence--;

            // A repeated sequence overwrites the earlier item in that slot.
            staged_mission.items[msg.mission_sequence] = msg;

            if (staged_mission.is_complete)
            {
                // Without a connected executor the mission stays staged until connect_executor
                // runs.
                activate_staged_mission();
            }
        }
    }
}
