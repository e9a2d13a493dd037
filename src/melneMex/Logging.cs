/*
 * Extension methods let any string be logged at debug, info, warn or error level through one
 * shared NLog logger named after this class.
 */
using NLog;


namespace melneMex
{
    public static class Logging
    {

        static public Logger log = LogManager.GetCurrentClassLogger();


        static public void WriteDebug(this string text)
        {
            log.Debug(text);
        }

        static public void WriteInfo(this string text)
        {
            log.Info(text);
        }

        static public void WriteWarn(this string text)
        {
            log.Warn(text);
        }

        static public void WriteError(this string text)
        {
            log.Error(text);
        }
    }
}
