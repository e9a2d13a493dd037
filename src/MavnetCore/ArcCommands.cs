// Stands in for the maker's MavnetCore.ArcCommands: the command-sequence rule and the mission hash that the
// asset and the MAVNet server share (AlvoLia.process_arc_command, Mission.verify_hash, PRIVERIOAutoMission).
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using static MavnetCore.Mavlink.MAVLink;

namespace MavnetCore
{
    public static class ArcCommands
    {
        /// <summary>
        /// The command_sequence an incoming command must carry to be accepted, given the asset's current one:
        /// current + 1 (0 is skipped on wrap-around, it means "none"). ABORT is accepted at whatever sequence it
        /// carries, so a ground station that lost track of the sequence can still abort; the asset then
        /// continues from that sequence.
        /// </summary>
        public static uint nextCommandSequence(uint current, mavlink_mavnet_command_t cmd)
        {
            if (cmd.command == MAVNET_CMD.ABORT)
                return cmd.command_sequence;
            return current == uint.MaxValue ? 1 : current + 1;
        }

        /// <summary>
        /// Canonical text of a mission: the name, then one line per item with the command number and its seven
        /// parameters. Sequence fields are left out: they are set in transit (mission_sequence, and
        /// command_sequence = short hash), so the text is the same before upload and after reception.
        /// </summary>
        public static string missionToString(string name, List<mavlink_mavnet_command_t> items)
        {
            var sb = new StringBuilder(name);
            foreach (var i in items)
            {
                sb.Append('\n');
                sb.Append(string.Join(",", new[] { (int)i.command, i.param1, i.param2, i.param3, i.param4, i.param5, i.param6, i.param7 }
                    .Select(v => v.ToString(CultureInfo.InvariantCulture))));
            }
            return sb.ToString();
        }

        /// <summary>Lowercase hex MD5 of the UTF-8 missionToString (the 16-byte hash is the mission_id).</summary>
        public static string hashMission(string name, List<mavlink_mavnet_command_t> items)
        {
            byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes(missionToString(name, items)));
            return Convert.ToHexString(hash).ToLowerInvariant();
        }
    }
}
