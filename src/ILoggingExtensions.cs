/*
 * Extension methods on ILogging that choose a log level or a condition at call time and forward
 * the message unchanged to one of the eight per-level methods. The "When" variants write only when
 * their condition is true. Log maps a LogType value to the matching level method.
 */
using System;

namespace Core
{
    internal static class ILoggingExtensions
    {
        // Log-Error-When functions
        public static void LogFatalWhen(this ILogging logger, Boolean condition, String formatString, params Object[] data) { if (condition) { logger.LogFatal(formatString, data); } } 
        /// <summary>
        /// The caller evaluates the condition and builds the params array before this call, so the
        /// arguments are computed even when the condition is false; only the write is skipped.
        /// </summary>
        public static void LogErrorWhen(this ILogging logger, Boolean condition, String formatString, params Object[] data) { if (condition) { logger.LogError(formatString, data); } } 
        public static void LogWarnWhen(this ILogging logger, Boolean condition, String formatString, params Object[] data) { if (condition) { logger.LogWarn(formatString, data); } }
        public static void LogNoticeWhen(this ILogging logger, Boolean condition, String formatString, params Object[] data) { if (condition) { logger.LogNotice(formatString, data); } }
        public static void LogInfoWhen(this ILogging logger, Boolean condition, String formatString, params Object[] data) { if (condition) { logger.LogInfo(formatString, data); } }
        public static void LogDebugWhen(this ILogging logger, Boolean condition, String formatString, params Object[] data) { if (condition) { logger.LogDebug(formatString, data); } }
        public static void LogTraceWhen(this ILogging logger, Boolean condition, String formatString, params Object[] data) { if (condition) { logger.LogTrace(formatString, data); } }
        public static void LogVerboseWhen(this ILogging logger, Boolean condition, String formatString, params Object[] data) { if (condition) { logger.LogVerbose(formatString, data); } }
        /// <summary>
        /// Lets a caller pass the level as a value, for example a level read from settings, instead
        /// of calling a fixed level method.
        /// </summary>
        public static void Log(this ILogging logger, LogType logLevel, String formatString, params Object[] data)
        {
            // A LogType value that none of these eight cases names matches nothing, so the message
            // is dropped without any error.
            switch (logLevel)
            {
                case LogType.VERBOSE: logger.LogVerbose(formatString, data); break;
                case LogType.TRACE: logger.LogTrace(formatString, data); break;
                case LogType.DEBUG: logger.LogDebug(formatString, data); break;
                case LogType.INFO: logger.LogInfo(formatString, data); break;
                case LogType.NOTICE: logger.LogNotice(formatString, data); break;
                case LogType.WARN: logger.LogWarn(formatString, data); break;
                case LogType.ERROR: logger.LogError(formatString, data); break;
                case LogType.FATAL: logger.LogFatal(formatString, data); break;
            }
        }
    }
}
