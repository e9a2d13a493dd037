// Stands in for the maker's MavnetCore.Mavlink.MavnetMessage: one MAVLink message (payload object plus
// header fields) and its frame. Frames go out as MAVLink 2.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MavnetCore.Mavlink
{
    public class MavnetMessage
    {
        /// <summary>The message object, e.g. MAVLink.mavlink_heartbeat_t.</summary>
        public object payload;
        public byte system_id;
        public byte component_id;
        public uint message_id;
        /// <summary>Sequence number of the frame (as received, or as generated).</summary>
        public byte sequence;

        // The frame last generated or received; toBytes() returns it as is.
        byte[] frame;

        static int next_sequence = -1;
        static readonly JsonSerializerOptions json_options = new()
        {
            IncludeFields = true,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            Converters = { new JsonStringEnumConverter() },
        };

        public MavnetMessage() { }

        internal MavnetMessage(byte[] frame, uint msgid, byte sysid, byte compid, byte seq, object payload)
        {
            this.frame = frame;
            message_id = msgid;
            system_id = sysid;
            component_id = compid;
            sequence = seq;
            this.payload = payload;
        }

        /// <summary>Name from the MAVLink definitions, e.g. "HEARTBEAT".</summary>
        public string message_name => MAVLink.GetMessageInfo(message_id)?.name ?? "UNKNOWN_" + message_id;

        /// <summary>
        /// Encodes <paramref name="data"/> as a MAVLink 2 frame, keeps it (toBytes() returns it) and returns it.
        /// The fifth argument is the frame's sequence number (0-255); -1 takes the next value of the library's
        /// own counter. <paramref name="extra"/> is accepted for the callers that pass it and is not used.
        /// </summary>
        public byte[] GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID msgid, object data, byte sysid = 255, byte compid = 0,
            int seq = -1, object extra = null)
        {
            message_id = (uint)msgid;
            payload = data;
            system_id = sysid;
            component_id = compid;
            sequence = seq >= 0 ? (byte)seq : (byte)Interlocked.Increment(ref next_sequence);
            frame = Encode();
            return frame;
        }

        /// <summary>The frame: the one generated or received, else one encoded now from the fields.</summary>
        public byte[] toBytes()
        {
            return frame ?? Encode();
        }

        byte[] Encode()
        {
            var info = MAVLink.GetMessageInfo(message_id)
                ?? throw new ArgumentException("unknown MAVLink message id " + message_id);
            if (payload == null || payload.GetType() != info.type)
                throw new ArgumentException($"payload {payload?.GetType().Name ?? "null"} is not a {info.type.Name} ({info.name})");

            byte[] body = MAVLink.Serialize(info, payload);
            int len = body.Length;
            while (len > 1 && body[len - 1] == 0) len--;      // MAVLink 2 trims trailing zeros, keeps one byte

            var buf = new byte[10 + len + 2];
            buf[0] = MAVLink.MAVLINK_STX;
            buf[1] = (byte)len;
            buf[2] = 0;                                        // incompat flags
            buf[3] = 0;                                        // compat flags
            buf[4] = sequence;
            buf[5] = system_id;
            buf[6] = component_id;
            buf[7] = (byte)message_id;
            buf[8] = (byte)(message_id >> 8);
            buf[9] = (byte)(message_id >> 16);
            Array.Copy(body, 0, buf, 10, len);
            ushort crc = MAVLink.x25.Accumulate(buf.AsSpan(1, 9 + len), MAVLink.x25.Init);
            crc = MAVLink.x25.Accumulate(new[] { info.crc }, crc);
            buf[10 + len] = (byte)crc;
            buf[11 + len] = (byte)(crc >> 8);
            return buf;
        }

        public string toJson()
        {
            return JsonSerializer.Serialize(new
            {
                message_name,
                message_id,
                system_id,
                component_id,
                sequence,
                payload,
            }, json_options);
        }

        public override string ToString()
        {
            return $"{message_name}({message_id}) sys:{system_id} comp:{component_id} seq:{sequence} "
                + (payload == null ? "" : JsonSerializer.Serialize(payload, payload.GetType(), json_options));
        }
    }
}
