// Stands in for the maker's MavnetCore.Mavlink.MavnetParser: turns a byte stream (MAVLink 1 and 2 frames,
// possibly split across calls, with noise between them) into MavnetMessage events.
namespace MavnetCore.Mavlink
{
    public class MavnetParser
    {
        /// <summary>Raised once per frame whose checksum is good and whose message id is known.</summary>
        public event EventHandler<MavnetMessage> PacketReceived;

        readonly List<byte> buffer = new();
        readonly object padlock = new();

        public MavnetParser() { }

        /// <param name="owner">accepted for the callers that pass one (they pass null); not used.</param>
        public MavnetParser(object owner) { }

        public void ParseBytes(byte[] data)
        {
            var messages = new List<MavnetMessage>();
            lock (padlock)
            {
                buffer.AddRange(data);
                int pos = 0;
                while (true)
                {
                    // resync on the next start byte
                    while (pos < buffer.Count && buffer[pos] != MAVLink.MAVLINK_STX && buffer[pos] != MAVLink.MAVLINK_STX_MAVLINK1)
                        pos++;
                    int consumed = TryFrame(pos, out var msg);
                    if (consumed == 0)
                        break;                      // incomplete frame: wait for more bytes
                    if (consumed < 0)
                    {
                        pos++;                      // drop the start byte, look again after it
                        continue;
                    }
                    messages.Add(msg);
                    pos += consumed;
                }
                buffer.RemoveRange(0, pos);
            }
            foreach (var m in messages)
                PacketReceived?.Invoke(this, m);
        }

        /// <summary>
        /// Looks at the frame starting at <paramref name="start"/>: 0 = not complete yet (or no start byte),
        /// -1 = not a frame of a known message (unknown id or bad checksum), else the frame length.
        /// </summary>
        int TryFrame(int start, out MavnetMessage msg)
        {
            msg = null;
            int avail = buffer.Count - start;
            if (avail < 2)
                return 0;
            bool v2 = buffer[start] == MAVLink.MAVLINK_STX;
            int len = buffer[start + 1];
            int header = v2 ? 10 : 6;
            if (avail < header)
                return 0;
            uint msgid = v2 ? (uint)(buffer[start + 7] | buffer[start + 8] << 8 | buffer[start + 9] << 16) : buffer[start + 5];
            var info = MAVLink.GetMessageInfo(msgid);
            if (info == null)
                return -1;                          // unknown id (or noise): resync after this start byte

            int total = header + len + 2;
            if (v2 && (buffer[start + 2] & MAVLink.MAVLINK_IFLAG_SIGNED) != 0)
                total += MAVLink.MAVLINK_SIGNATURE_BLOCK_LEN;
            if (avail < total)
                return 0;

            var frame = buffer.GetRange(start, total).ToArray();
            byte seq = frame[v2 ? 4 : 2], sysid = frame[v2 ? 5 : 3], compid = frame[v2 ? 6 : 4];

            ushort crc = MAVLink.x25.Accumulate(frame.AsSpan(1, header - 1 + len), MAVLink.x25.Init);
            crc = MAVLink.x25.Accumulate(new[] { info.crc }, crc);
            if (frame[header + len] != (byte)crc || frame[header + len + 1] != (byte)(crc >> 8))
                return -1;

            var payload = MAVLink.Deserialize(info, frame.AsSpan(header, len));
            msg = new MavnetMessage(frame, msgid, sysid, compid, seq, payload);
            return total;
        }
    }
}
