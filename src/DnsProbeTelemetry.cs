/*
 * Builds timed telemetry records for one DNS probe. An instance captures the probe type,
 * destination, group id and the IP version derived from the destination; ProbeSucceeded or
 * ProbeFailed then formats a "p2" record through the inherited FormatRecord, with elapsed time
 * measured from the inherited Timestamp up to that call. Each call only returns the record string.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Core
{
    class DnsProbeTelemetry : Telemetry
    {
        /// <summary>
        /// These numeric values are written into each record, so changing them changes what record
        /// readers see.
        /// </summary>
        public enum ProbeType
        {
            Unknown = 0,
            Encrypted = 1,
            Protected = 2,
            Network = 3,
            VA = 4
        }

        readonly String _destinationDns;
        readonly int _probeGroupId;
        readonly int _ipVersion;
        readonly ProbeType _probeType;

        public DnsProbeTelemetry(ProbeType probeType, String destinationDnsAddress, int probeGroupId)
        {
            _probeType = probeType;
            _destinationDns = destinationDnsAddress;
            _probeGroupId = probeGroupId;

            // Defaults to 4 and stays 4 when the destination does not parse as an address, such as
            // a host name.
            _ipVersion = 4;

            IPAddress addr;
            if (IPAddress.TryParse(destinationDnsAddress, out addr))
            {
                if (addr.AddressFamily == AddressFamily.InterNetwork)
                {
                    _ipVersion = 4;
                }
                else if (addr.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    _ipVersion = 6;
                }
            }
        }


        public string ProbeSucceeded(String egressIpAddress, bool testSucceeded, String serverId)
        {
            return ProbeSucceeded(egressIpAddress, testSucceeded, serverId, String.Empty);
        }

        public string ProbeSucceeded(String egressIpAddress, bool testSucceeded, String serverId, String comments)
        {
            // Null text fields become empty strings so every record carries all its fields.
            if (serverId == null)
            {
                serverId = string.Empty;
            }

            if (egressIpAddress == null)
            {
                egressIpAddress = string.Empty;
            }

            if (comments == null)
            {
                comments = string.Empty;
            }
            else if (ContainsFieldSeparator(comments))
            {
                comments = "{contains field separator}";
            }

            TimeSpan elapsed = DateTime.UtcNow.Subtract(Timestamp);

            // The outcome field is 1 or 0 here and -1 in ProbeFailed; elapsed time is truncated to
            // whole milliseconds, so 1234.9 ms records 1234.
            return FormatRecord(
                "p2",
                (int)Process.GetCurrentProcess().Id,
                (int)Thread.CurrentThread.ManagedThreadId,
                _ipVersion,
                (int)_probeType,
                (testSucceeded ? 1 : 0),
                (int)(elapsed.TotalMilliseconds),
                egressIpAddress,
                _destinationDns,
                _probeGroupId,
                serverId,
                comments);
        }

        public string ProbeFailed()
        {
            return ProbeFailed(String.Empty);
        }

        public string ProbeFailed(String comments)
        {
            if (comments == null)
            {
                comments = string.Empty;
            }
            else if (ContainsFieldSeparator(comments))
            {
                comments = "{contains field separator}";
            }

            TimeSpan elapsed = DateTime.UtcNow.Subtract(Timestamp);

            // Failure records leave the egress address and server id empty.
            return FormatRecord(
                "p2",
                (int)Process.GetCurrentProcess().Id,
                (int)Thread.CurrentThread.ManagedThreadId,
                _ipVersion,
                (int)_probeType,
                -1,
                (int)(elapsed.TotalMilliseconds),
                String.Empty,
                _destinationDns,
                _probeGroupId,
                String.Empty,
                comments);
        }
    }
}
