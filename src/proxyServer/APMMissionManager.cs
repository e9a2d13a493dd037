using System;
using System.Collections.Generic;
using MavnetCore.Mavlink;
using NLog;
using static MavnetCore.Mavlink.MAVLink;

namespace melneMex
{
    /// <summary>
    /// State of the mission upload to the FMU: CLEAR = no upload in progress, LOADING = waiting for the FMU
    /// to request items / acknowledge the mission.
    /// </summary>
    public enum APMMissionState
    {
        CLEAR,
        LOADING
    }

    /// <summary>
    /// The FMU side of the MAVLink mission protocol: uploads a list of items to the ArduPilot
    /// (MISSION_COUNT, answers the FMU's MISSION_REQUEST(_INT) with MISSION_ITEM_INT, waits for MISSION_ACK),
    /// clears the FMU mission and records which uploaded items the FMU has reached.
    /// </summary>
    public class APMMissionManager
    {
        private Logger log = LogManager.GetCurrentClassLogger();
        private Mavnet mavnet;
        private ArcSystem arc_system;
        private List<mavlink_mission_item_int_t> items = new List<mavlink_mission_item_int_t>();
        private MAV_MISSION_TYPE mission_type;
        private bool start_after;
        private int last_requested = -1;

        /// <summary>mavnet (mission executor) sequence -> mavlink (FMU mission) sequence, and which are complete</summary>
        public MissionMapper mapper = new MissionMapper();
        public APMMissionState current_state { get; set; } = APMMissionState.CLEAR;

        public APMMissionManager(Mavnet _mavnet)
        {
            mavnet = _mavnet;
        }

        private byte fmu_system_id => (byte)(arc_system?.system_id ?? mavnet.alvolia?.arc_system?.system_id ?? 1);

        private void send(MAVLINK_MSG_ID id, object data)
        {
            // sent as the melneMex GCS: the FMU addresses its requests and acks to that system id
            mavnet.SendToAPM(new MavnetMessage().GenerateMAVLinkPacket(id, data, (byte)mavnet.melneMexGCSId, 0));
        }

        /// <summary>
        /// Uploads the items to the FMU. A MISSION upload gets a home item at seq 0 (ArduPilot keeps home there),
        /// the items follow at 1..n; a RALLY upload starts at 0. The caller's item seq is recorded in the mapper
        /// against the FMU seq. When the FMU accepts the mission and start_after is set, the vehicle goes AUTO.
        /// </summary>
        public void Load_Mission(ArcSystem arc, List<mavlink_mission_item_int_t> mission_items, MAV_MISSION_TYPE type, bool _start_after)
        {
            arc_system = arc;
            mission_type = type;
            start_after = _start_after;
            items = new List<mavlink_mission_item_int_t>();

            if (type == MAV_MISSION_TYPE.MISSION && mission_items.Count > 0)
            {
                var home = arc.get_message(typeof(mavlink_home_position_t)) as mavlink_home_position_t;
                var first = mission_items[0];
                items.Add(new mavlink_mission_item_int_t()
                {
                    target_system = first.target_system,
                    target_component = first.target_component,
                    frame = MAV_FRAME.GLOBAL,
                    command = MAV_CMD.NAV_WAYPOINT,
                    autocontinue = 1,
                    x = home?.latitude ?? first.x,
                    y = home?.longitude ?? first.y,
                    z = (float)((home?.altitude ?? 0) * 0.001),
                    mission_type = type
                });
            }

            foreach (var item in mission_items)
            {
                if (type == MAV_MISSION_TYPE.MISSION)
                {
                    mapper.SetStateByMavNetKey(item.seq, items.Count);
                }
                item.seq = (ushort)items.Count;
                item.current = 0;
                item.mission_type = type;
                items.Add(item);
            }

            last_requested = -1;
            current_state = APMMissionState.LOADING;
            log.Info("Loading {0} {1} items into the FMU", items.Count, type);
            send(MAVLINK_MSG_ID.MISSION_COUNT, new mavlink_mission_count_t()
            {
                target_system = fmu_system_id,
                target_component = 1,
                count = (ushort)items.Count,
                mission_type = type
            });
        }

        public void Send_mission_clear()
        {
            send(MAVLINK_MSG_ID.MISSION_CLEAR_ALL, new mavlink_mission_clear_all_t()
            {
                target_system = fmu_system_id,
                target_component = 1,
                mission_type = MAV_MISSION_TYPE.MISSION
            });
        }

        /// <summary>Stops an upload in progress and clears the FMU mission.</summary>
        public void Abort_Mission()
        {
            current_state = APMMissionState.CLEAR;
            items = new List<mavlink_mission_item_int_t>();
            mapper.Reset();
            Send_mission_clear();
        }

        public void Process_mission_request(mavlink_mission_request_t request)
        {
            send_item(request.seq, request.mission_type);
        }

        public void Process_mission_request(mavlink_mission_request_int_t request)
        {
            send_item(request.seq, request.mission_type);
        }

        private void send_item(int seq, MAV_MISSION_TYPE type)
        {
            if (current_state != APMMissionState.LOADING || type != mission_type || seq >= items.Count)
            {
                log.Warn("Ignoring mission request for item {0} ({1})", seq, type);
                return;
            }
            last_requested = Math.Max(last_requested, seq);
            send(MAVLINK_MSG_ID.MISSION_ITEM_INT, items[seq]);
        }

        /// <summary>
        /// MISSION_ACK accepted: ends the upload once every item was requested (the ack of a clear is ignored).
        /// </summary>
        public void Process_mission_ack(mavlink_mission_ack_t ack)
        {
            if (current_state != APMMissionState.LOADING || ack.mission_type != mission_type || last_requested != items.Count - 1)
            {
                return;
            }

            current_state = APMMissionState.CLEAR;
            log.Info("FMU accepted the {0} ({1} items)", mission_type, items.Count);
            if (start_after && mission_type == MAV_MISSION_TYPE.MISSION)
            {
                arc_system.set_auto_mode();
            }
        }

        public void Process_mission_reached(mavlink_mission_item_reached_t reached)
        {
            mapper.SetStateByMavlinkKey(0, reached.seq, true);
        }
    }
}
