// Stands in for the maker's MavnetParams.ArcParameters: which MAV_TYPEs are handled as copter, rover or plane,
// and the parameter hash carried in state messages (param_hash) so the server can tell whether its copy of
// an asset's parameters is current.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace MavnetParams
{
    public static class ArcParameters
    {
        // MAV_TYPE values (common.xml), as in Definitions.typeMapping
        /// <summary>QUADROTOR, COAXIAL, HELICOPTER, HEXAROTOR, OCTOROTOR, TRICOPTER, DODECAROTOR: ArduCopter.</summary>
        public static readonly HashSet<byte> copters = new() { 2, 3, 4, 13, 14, 15, 29 };
        /// <summary>GROUND_ROVER, SURFACE_BOAT: ArduRover.</summary>
        public static readonly HashSet<byte> rovers = new() { 10, 11 };
        /// <summary>FIXED_WING and the VTOL types (19-25): ArduPlane (quadplanes included).</summary>
        public static readonly HashSet<byte> planes = new() { 1, 19, 20, 21, 22, 23, 24, 25 };

        /// <summary>
        /// MD5 (16 bytes) of the parameter set rendered canonically: "key=value" pairs sorted by key (ordinal),
        /// joined with ';', numbers in invariant culture (round-trip format for floating point). Includes the
        /// "mavpackettype" entry, so equal values of different parameter sets hash differently.
        /// </summary>
        public static byte[] hashParameter(Dictionary<string, object> parameters)
        {
            var text = string.Join(";", parameters
                .OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => p.Key + "=" + Render(p.Value)));
            return MD5.HashData(Encoding.UTF8.GetBytes(text));
        }

        static string Render(object v) => v switch
        {
            null => "",
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            IFormattable n => n.ToString(null, CultureInfo.InvariantCulture),
            _ => v.ToString(),
        };
    }
}
