namespace melneMex;

// OperatingSystem.IgnoreErrors: run a piece of work whose failure must not stop the caller
public static class OperatingSystemExtensions
{
    extension(System.OperatingSystem)
    {
        public static void IgnoreErrors(Action action)
        {
            try { action(); }
            catch (Exception e) { Logging.log.Debug("Ignored {0}: {1}", e.GetType(), e.Message); }
        }

        public static T IgnoreErrors<T>(Func<T> func, T defaultValue = default)
        {
            try { return func(); }
            catch (Exception e) { Logging.log.Debug("Ignored {0}: {1}", e.GetType(), e.Message); return defaultValue; }
        }
    }
}
