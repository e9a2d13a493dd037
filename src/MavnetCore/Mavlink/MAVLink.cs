// Stands in for the maker's MAVLink library (MavnetCore.Mavlink),
// written from its callers in src/. Standard messages follow the public common.xml / ardupilotmega.xml
// definitions; the "mavnet" dialect is defined here (MAVLink.Messages.cs).
//
// A message class declares its fields in definition (XML) order; the wire order is derived from it the
// MAVLink way: non-extension fields stably sorted by element size (largest first), extension fields
// after them in definition order. [MavArray(n)] gives the length of an array or char[] field, [MavExt]
// marks an extension field.
using System.Buffers.Binary;
using System.Reflection;
using System.Text;

namespace MavnetCore.Mavlink
{
    public partial class MAVLink
    {
        public const byte MAVLINK_STX_MAVLINK1 = 0xFE;
        public const byte MAVLINK_STX = 0xFD;
        public const int MAVLINK_IFLAG_SIGNED = 0x01;
        public const int MAVLINK_SIGNATURE_BLOCK_LEN = 13;

        [AttributeUsage(AttributeTargets.Field)]
        public sealed class MavArrayAttribute : Attribute
        {
            public int Length { get; }
            public MavArrayAttribute(int length) { Length = length; }
        }

        [AttributeUsage(AttributeTargets.Field)]
        public sealed class MavExtAttribute : Attribute { }

        /// <summary>One field of a message, in wire order.</summary>
        public sealed class message_field
        {
            public FieldInfo field;
            public Type element;      // wire element type (enum -> underlying, string -> byte)
            public int element_size;
            public int length;        // 0 = scalar, else array / char[] length
            public bool extension;
            public bool is_string;
            public string type_name;  // "uint8_t", "char", ... as in the XML
            public int offset;
            public int size => element_size * Math.Max(1, length);
        }

        /// <summary>What encoding and decoding a message needs: id, name, class, CRC_EXTRA and wire layout.</summary>
        public sealed class message_info
        {
            public uint msgid;
            public string name;
            public Type type;
            public byte crc;
            public message_field[] fields;
            public int length;        // full payload length, extensions included
            public int min_length;    // payload length without extensions (MAVLink 1 length)

            public message_info(uint msgid, string name, byte? crc, Type type)
            {
                this.msgid = msgid;
                this.name = name;
                this.type = type;
                fields = WireFields(type);
                int offset = 0;
                foreach (var f in fields)
                {
                    f.offset = offset;
                    offset += f.size;
                    if (!f.extension) min_length = offset;
                }
                length = offset;
                this.crc = crc ?? CrcExtra(name, fields);
            }
        }

        // (size, XML type name) of a wire element type; a method, not a static table, so that it does not
        // depend on the order in which the partial class's static fields are initialised.
        static (int size, string name)? WireType(Type t) => Type.GetTypeCode(t) switch
        {
            TypeCode.Byte => (1, "uint8_t"),
            TypeCode.SByte => (1, "int8_t"),
            TypeCode.UInt16 => (2, "uint16_t"),
            TypeCode.Int16 => (2, "int16_t"),
            TypeCode.UInt32 => (4, "uint32_t"),
            TypeCode.Int32 => (4, "int32_t"),
            TypeCode.Single => (4, "float"),
            TypeCode.UInt64 => (8, "uint64_t"),
            TypeCode.Int64 => (8, "int64_t"),
            TypeCode.Double => (8, "double"),
            _ => null,
        };

        static message_field[] WireFields(Type type)
        {
            var declared = type.GetFields(BindingFlags.Public | BindingFlags.Instance)
                .OrderBy(f => f.MetadataToken)
                .Select(f =>
                {
                    var mf = new message_field { field = f };
                    var t = f.FieldType;
                    mf.length = f.GetCustomAttribute<MavArrayAttribute>()?.Length ?? 0;
                    mf.extension = f.GetCustomAttribute<MavExtAttribute>() != null;
                    if (t == typeof(string)) { mf.is_string = true; t = typeof(byte); }
                    else if (t.IsArray) t = t.GetElementType();
                    if (t.IsEnum) t = Enum.GetUnderlyingType(t);
                    var wt = WireType(t);
                    if (wt == null || (mf.length == 0) != !(f.FieldType.IsArray || mf.is_string))
                        throw new InvalidOperationException($"{type.Name}.{f.Name}: unsupported field declaration");
                    mf.element = t;
                    mf.element_size = wt.Value.size;
                    mf.type_name = mf.is_string ? "char" : wt.Value.name;
                    return mf;
                }).ToList();
            // OrderByDescending is a stable sort, as the MAVLink generator's is.
            var core = declared.Where(f => !f.extension).OrderByDescending(f => f.element_size);
            return core.Concat(declared.Where(f => f.extension)).ToArray();
        }

        /// <summary>CRC_EXTRA the MAVLink way: x25 over "NAME " and, per non-extension field in wire order,
        /// "type name " plus the array length byte for arrays; folded to one byte.</summary>
        public static byte CrcExtra(string name, IEnumerable<message_field> fields)
        {
            ushort crc = x25.Accumulate(Encoding.ASCII.GetBytes(name + " "), x25.Init);
            foreach (var f in fields.Where(f => !f.extension))
            {
                crc = x25.Accumulate(Encoding.ASCII.GetBytes(f.type_name + " " + f.field.Name + " "), crc);
                if (f.length > 0) crc = x25.Accumulate(new[] { (byte)f.length }, crc);
            }
            return (byte)((crc & 0xFF) ^ (crc >> 8));
        }

        /// <summary>CRC-16/MCRF4XX (the MAVLink "x25" checksum).</summary>
        public static class x25
        {
            public const ushort Init = 0xFFFF;

            public static ushort Accumulate(ReadOnlySpan<byte> data, ushort crc)
            {
                foreach (byte b in data)
                {
                    byte tmp = (byte)(b ^ (byte)(crc & 0xFF));
                    tmp ^= (byte)(tmp << 4);
                    crc = (ushort)((crc >> 8) ^ (tmp << 8) ^ (tmp << 3) ^ (tmp >> 4));
                }
                return crc;
            }
        }

        static readonly Dictionary<uint, message_info> infos_by_id;
        static readonly Dictionary<Type, message_info> infos_by_type;

        static MAVLink()
        {
            infos_by_id = MAVLINK_MESSAGE_INFOS.ToDictionary(i => i.msgid);
            infos_by_type = MAVLINK_MESSAGE_INFOS.ToDictionary(i => i.type);
        }

        public static message_info GetMessageInfo(uint msgid) => infos_by_id.GetValueOrDefault(msgid);
        public static message_info GetMessageInfo(Type type) => infos_by_type.GetValueOrDefault(type);

        /// <summary>Full-length payload of <paramref name="data"/> (extensions included, nothing trimmed).</summary>
        public static byte[] Serialize(message_info info, object data)
        {
            var buf = new byte[info.length];
            foreach (var f in info.fields)
            {
                object v = f.field.GetValue(data);
                if (v == null) continue;
                var span = buf.AsSpan(f.offset, f.size);
                if (f.is_string)
                {
                    var bytes = Encoding.UTF8.GetBytes((string)v);
                    bytes.AsSpan(0, Math.Min(bytes.Length, f.size)).CopyTo(span);
                }
                else if (f.length > 0)
                {
                    var arr = (Array)v;
                    for (int i = 0; i < Math.Min(arr.Length, f.length); i++)
                        WriteScalar(span.Slice(i * f.element_size, f.element_size), f.element, arr.GetValue(i));
                }
                else
                    WriteScalar(span, f.element, v);
            }
            return buf;
        }

        /// <summary>Builds a message object from a payload; a short payload is zero-padded first.</summary>
        public static object Deserialize(message_info info, ReadOnlySpan<byte> payload)
        {
            var buf = new byte[Math.Max(info.length, payload.Length)];
            payload.CopyTo(buf);
            var obj = Activator.CreateInstance(info.type);
            foreach (var f in info.fields)
            {
                var span = new ReadOnlySpan<byte>(buf, f.offset, f.size);
                object v;
                if (f.is_string)
                {
                    int end = span.IndexOf((byte)0);
                    v = Encoding.UTF8.GetString(end < 0 ? span : span.Slice(0, end));
                }
                else if (f.length > 0)
                {
                    var arr = Array.CreateInstance(f.field.FieldType.GetElementType(), f.length);
                    for (int i = 0; i < f.length; i++)
                        arr.SetValue(ReadScalar(span.Slice(i * f.element_size, f.element_size), f.element, arr.GetType().GetElementType()), i);
                    v = arr;
                }
                else
                    v = ReadScalar(span, f.element, f.field.FieldType);
                f.field.SetValue(obj, v);
            }
            return obj;
        }

        static void WriteScalar(Span<byte> dst, Type wire, object v)
        {
            if (v.GetType().IsEnum) v = Convert.ChangeType(v, Enum.GetUnderlyingType(v.GetType()));
            switch (Type.GetTypeCode(wire))
            {
                case TypeCode.Byte: dst[0] = Convert.ToByte(v); break;
                case TypeCode.SByte: dst[0] = unchecked((byte)Convert.ToSByte(v)); break;
                case TypeCode.UInt16: BinaryPrimitives.WriteUInt16LittleEndian(dst, Convert.ToUInt16(v)); break;
                case TypeCode.Int16: BinaryPrimitives.WriteInt16LittleEndian(dst, Convert.ToInt16(v)); break;
                case TypeCode.UInt32: BinaryPrimitives.WriteUInt32LittleEndian(dst, Convert.ToUInt32(v)); break;
                case TypeCode.Int32: BinaryPrimitives.WriteInt32LittleEndian(dst, Convert.ToInt32(v)); break;
                case TypeCode.UInt64: BinaryPrimitives.WriteUInt64LittleEndian(dst, Convert.ToUInt64(v)); break;
                case TypeCode.Int64: BinaryPrimitives.WriteInt64LittleEndian(dst, Convert.ToInt64(v)); break;
                case TypeCode.Single: BinaryPrimitives.WriteSingleLittleEndian(dst, Convert.ToSingle(v)); break;
                case TypeCode.Double: BinaryPrimitives.WriteDoubleLittleEndian(dst, Convert.ToDouble(v)); break;
            }
        }

        static object ReadScalar(ReadOnlySpan<byte> src, Type wire, Type declared)
        {
            object v = Type.GetTypeCode(wire) switch
            {
                TypeCode.Byte => (object)src[0],
                TypeCode.SByte => (object)unchecked((sbyte)src[0]),
                TypeCode.UInt16 => (object)BinaryPrimitives.ReadUInt16LittleEndian(src),
                TypeCode.Int16 => (object)BinaryPrimitives.ReadInt16LittleEndian(src),
                TypeCode.UInt32 => (object)BinaryPrimitives.ReadUInt32LittleEndian(src),
                TypeCode.Int32 => (object)BinaryPrimitives.ReadInt32LittleEndian(src),
                TypeCode.UInt64 => (object)BinaryPrimitives.ReadUInt64LittleEndian(src),
                TypeCode.Int64 => (object)BinaryPrimitives.ReadInt64LittleEndian(src),
                TypeCode.Single => (object)BinaryPrimitives.ReadSingleLittleEndian(src),
                _ => (object)BinaryPrimitives.ReadDoubleLittleEndian(src),
            };
            return declared.IsEnum ? Enum.ToObject(declared, v) : v;
        }
    }
}
