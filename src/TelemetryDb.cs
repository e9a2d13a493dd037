namespace melneMex
{
    /// <summary>
    /// The telemetry database. Nothing in this program opens it yet, so there is nothing to close:
    /// Shutdown is called by CleanupAndExit and does nothing.
    /// </summary>
    public static class TelemetryDb
    {
        public static void Shutdown()
        {
        }
    }

    /// <summary>
    /// A telemetry sample, as mavnetImagePosition(TelemetryRecord) reads it (degrees, metres, m/s).
    /// </summary>
    public class TelemetryRecord
    {
        public double latitude { get; set; }
        public double longitude { get; set; }
        public double altitude { get; set; }
        public double roll { get; set; }
        public double pitch { get; set; }
        public double img_direction { get; set; }
        public double speed { get; set; }
    }
}
