/*
 * Passes debug, info, warning and error messages to the plugin's shared log source, so other code
 * can log through these static methods without holding a logger.
 */
using BepInEx.Logging;
using static ResinCollector.Plugin;


namespace ResinCollector.Functions
{
    public static class Logging
    {
        public static void LogDebug(string debug)
        {
            RCLogger.LogDebug(debug);
        }

        public static void LogInfo(string info)
        {
            RCLogger.LogInfo(info);
        }

        public static void LogWarning(string warning)
        {
            RCLogger.LogWarning(warning);
        }

        public static void LogError(string error)
        {
            RCLogger.LogError(error);
        }
    }
}
