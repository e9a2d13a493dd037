using System;
using System.IO.Ports;

namespace SatelliteManager
{
    /// <summary>
    /// Turns the serial settings read from the configuration into System.IO.Ports values.
    /// </summary>
    public static class BuildHelpers
    {
        /// <summary>
        /// "N", "E", "O", "M", "S" (or the full names None, Even, Odd, Mark, Space).
        /// </summary>
        public static Parity SetParityHelper(string parity)
        {
            switch (parity?.Trim().ToUpperInvariant().Substring(0, 1))
            {
                case "N": return Parity.None;
                case "E": return Parity.Even;
                case "O": return Parity.Odd;
                case "M": return Parity.Mark;
                case "S": return Parity.Space;
                default: throw new ArgumentException($"Unknown serial parity '{parity}'");
            }
        }

        /// <summary>
        /// "One", "Two", "OnePointFive", "None" (or their numbers).
        /// </summary>
        public static StopBits SetStopBitsHelper(string stopBits)
        {
            return Enum.Parse<StopBits>(stopBits.Trim(), true);
        }
    }
}
