/*
 * Holds the org, device and bundle ids of a received policy and formats them, with the current
 * process id and an optional comment, as a telemetry record tagged "pr".
 */
using System.Diagnostics;

namespace Core
{
    class PolicyReceivedTelemetry : Telemetry
    {
        public readonly string bundleId;
        public readonly string deviceId;
        public readonly string orgId;

        public PolicyReceivedTelemetry(string orgId, string deviceId, string bundleId)
        {
            this.orgId = orgId;
            this.deviceId = deviceId;
            this.bundleId = bundleId;
        }

        public override string ToString()
        {
            return ToString(string.Empty);
        }

        /// <summary>
        /// A null comment becomes empty, and one containing the field separator is replaced by a
        /// fixed marker, so a comment cannot add or shift record fields.
        /// </summary>
        public string ToString(string comments)
        {
            if (comments == null)
            {
                comments = string.Empty;
            }
            else if (Telemetry.ContainsFieldSeparator(comments))
            {
                comments = "{contains field separator}";
            }

            return FormatRecord("pr", new object[] { Process.GetCurrentProcess().Id, orgId, deviceId, bundleId, comments });
        }
    }
}
