/*
 * Records every log line, tagged with its level name, in a list that tests search later; every
 * level check reports true, so nothing is filtered out before it reaches the list.
 */
using System.Collections.Generic;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Core.Tests
{
    /// <summary>
    /// ILogging that keeps every line it is given, at every level.
    /// </summary>
    public class TestLogger : ILogging
    {
        /// <summary>
        /// Guarded by locking the list itself; readers in the tests lock it the same way.
        /// </summary>
        public readonly List<string> Lines = new List<string>();

        private void Add(string level, string formatString, object[] data)
        {
            lock (Lines)
            {
                // Formats only when arguments are given, so a message without arguments is stored
                // as written even if it holds braces. For example, LogInfo("x {0}", 5) stores
                // "INFO x 5".
                Lines.Add(level + " " + (data != null && data.Length > 0 ? string.Format(formatString, data) : formatString));
            }
        }

        public void LogFatal(string formatString, params object[] data) { Add("FATAL", formatString, data); }
        public void LogError(string formatString, params object[] data) { Add("ERROR", formatString, data); }
        public void LogWarn(string formatString, params object[] data) { Add("WARN", formatString, data); }
        public void LogNotice(string formatString, params object[] data) { Add("NOTICE", formatString, data); }
        public void LogInfo(string formatString, params object[] data) { Add("INFO", formatString, data); }
        public void LogDebug(string formatString, params object[] data) { Add("DEBUG", formatString, data); }
        public void LogTrace(string formatString, params object[] data) { Add("TRACE", formatString, data); }
        public void LogVerbose(string formatString, params object[] data) { Add("VERBOSE", formatString, data); }

        public bool LoggingFatal() { return true; }
        public bool LoggingError() { return true; }
        public bool LoggingWarn() { return true; }
        public bool LoggingNotice() { return true; }
        public bool LoggingInfo() { return true; }
        public bool LoggingDebug() { return true; }
        public bool LoggingTrace() { return true; }
        public bool LoggingVerbose() { return true; }

        /// <summary>
        /// Returns itself, since no other logger sits below it.
        /// </summary>
        public ILogging BaseLogger() { return this; }
    }
}
