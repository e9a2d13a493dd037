using System;

namespace SatelliteManager
{
    /// <summary>
    /// Raised when the Iridium modem answers ERROR, does not answer in time,
    /// or reports a failed SBD operation (write, read, session).
    /// </summary>
    public class SatelliteServiceError : Exception
    {
        public SatelliteServiceError(string message) : base(message)
        {
        }
    }
}
