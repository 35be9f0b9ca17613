/*
 * Keeps process-wide counters in static fields that share one lock with GetMetrics and
 * ResetMetrics. GetMetrics fills only the log-size entry, in whole KiB, and returns the other
 * three dictionaries empty.
 */
using System;
using System.Collections.Generic;

namespace Core
{
    /// <summary>
    /// Counters gathered between syncs. GetMetrics gives the sync's OrgDns record (MetricsData);
    /// ResetMetrics starts over once a sync has been accepted. Every access goes through
    /// RunLocked.
    /// </summary>
    public static class Metrics
    {
        private static readonly object s_lock = new object();

        /// <summary>
        /// The fields are public and are not locked by themselves; reads and writes should go
        /// through RunLocked so they share s_lock with the snapshot and the reset.
        /// </summary>
        public static ulong logBytesUsed;
        /// <summary>
        /// ResetMetrics leaves these two timestamps as they are.
        /// </summary>
        public static DateTime tunnelConnectedAt = DateTime.MaxValue;
        public static DateTime ipBlockingEnabledAt = DateTime.MaxValue;
        public static int connectionAttempts;
        public static int connectionErrors;

        public static void RunLocked(Action action)
        {
            lock (s_lock)
            {
                action();
            }
        }

        public static MetricsData GetMetrics()
        {
            lock (s_lock)
            {
                return new MetricsData
                {
                    upld = new MetricDictionary(new Dictionary<string, object>()),
                    failup = new MetricDictionary(new Dictionary<string, object>()),
                    upldkbyte = new MetricDictionary(new Dictionary<string, object>()),
                    lgkbyte = new MetricDictionary(new Dictionary<string, object> { { "logs", logBytesUsed / 1024 } }),
                };
            }
        }

        public static void ResetMetrics()
        {
            lock (s_lock)
            {
                logBytesUsed = 0;
                connectionAttempts = 0;
                connectionErrors = 0;
            }
        }
    }
}
