/*
 * Defines the JSON data contracts that this client serializes or stores: saved network-adapter
 * settings, local-block events, the sync status report and the failure report. SyncData and
 * LogFailData fill themselves in their constructors with the current version, host name and OS
 * version. Each then turns itself into a UTF-8 JSON string through DataContractJsonSerializer in
 * ToJsonString. The DataMember names, not the C# member names, set the JSON keys, so renaming a
 * property is safe but changing a Name value changes the wire format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Diagnostics;
using System.Text;
using System.Net;

using Newtonsoft.Json;

namespace Core
{
    #region StoredNicSettingsData 

    /// <summary>
    /// Holds a string-to-string map persisted under the file name in Filename; the key
    /// "nicSettings" is the only JSON member.
    /// </summary>
    [DataContract]
    public class StoredNicSettingsData
    {
        public const string Filename = "StoredNicSettings.json";

        public StoredNicSettingsData()
        {
            // A new instance starts with an empty map rather than null, so callers can add entries
            // straight away.
            NicSettings = new Dictionary<string, string>();
        }

        [DataMember(Name = "nicSettings")]
        public Dictionary<string, string> NicSettings { get; set; }
    }

    #endregion

    #region IPLELocalBlockData

    /// <summary>
    /// One local-block record; it appears in JSON as "ts-utc", "cnt" and "cidr". TimeStamp has no
    /// DataMember, so only the string form TimestampUTC travels, and the DateTime is left at its
    /// default after reading.
    /// </summary>
    [DataContract]
    public class IPLELocalBlockEvent
    {
        [NonSerialized]
        public DateTime TimeStamp;

        [DataMember(Name = "ts-utc")]
        public string TimestampUTC;

        [DataMember(Name = "cnt")]
        public uint Count;

        [DataMember(Name = "cidr")]
        public string Address;

        /// <summary>
        /// Copies every field one by one; the strings are shared with the source, which is harmless
        /// because strings are immutable.
        /// </summary>
        public IPLELocalBlockEvent(IPLELocalBlockEvent other)
        {
            TimeStamp = other.TimeStamp;
            TimestampUTC = other.TimestampUTC;
            Count = other.Count;
            Address = other.Address;
        }

        /// <summary>
        /// Starts from neutral values: DateTime.MinValue, a zero count and empty strings rather
        /// than nulls.
        /// </summary>
        public IPLELocalBlockEvent()
        {
            TimeStamp = DateTime.MinValue;
            TimestampUTC = string.Empty;
            Count = 0;
            Address = string.Empty;
        }
    };

    /// <summary>
    /// Local-block state sent inside the sync report as "ipleLocalBlockData", with the event list
    /// and the aggregation interval in seconds.
    /// </summary>
    [DataContract]
    public class IPLELocalBlockData
    {
        [DataMember(Name = "localBlockEnabled")]
        public bool LocalBlockEnabled;

        [DataMember(Name = "localBlockEvents")]
        public IPLELocalBlockEvent[] LocalBlockEvents;

        [DataMember(Name = "aggregationIntervalSec")]
        public uint AggregationIntervalSeconds;
    };

    #endregion        

    #region SyncData

    [DataContract]
    public class SyncData
    {
        /// <summary>
        /// Builds a complete report at construction time, so the version, host name, OS version and
        /// uptime are snapshots taken when the object is created, not when it is serialized.
        /// </summary>
        public SyncData()
        {
            Upgrade = new UpgradeStruct
            {
                CurrentVersion = VersionInfo.FullVersion,
                UpgradeReady = false,
                UpgradeError = "none"
            };
            // Both address-family slots start at state 0 with empty ids, and the optional fields
            // start as null, until a caller fills them in.
            Status = new StatusStruct
            {
                UpTime = GetUpTime(),
                Hostname = GetHostname(),
                OsVersion = OSVersionHelper.GetVersion(),
                State = 0, // PROBE_UNSECURED
                State6 = 0, // PROBE_UNSECURED
                VaOriginId = string.Empty,
                VaOriginId6 = string.Empty,
                BundleId = string.Empty,
                BundleId6 = string.Empty,
                Dns64Detected = false,
                ActiveFlags = null,
                DotNetFramework = null,
                AnyConnectDeviceId = null,
            };
            // Local blocking starts disabled with a null event array; AggregationIntervalSeconds
            // keeps its default of 0.
            IpleLocalBlockData = new IPLELocalBlockData
            {
                LocalBlockEnabled = false,
                LocalBlockEvents = null,
            };
        }

        [DataMember(Name = "upgrade")]
        public UpgradeStruct Upgrade { get; set; }

        [DataMember(Name = "status")]
        public StatusStruct Status { get; set; }

        [DataMember(Name = "ipleLocalBlockData")]
        public IPLELocalBlockData IpleLocalBlockData;


        /// <summary>
        /// Serializes the whole object graph, nested Upgrade, Status and IpleLocalBlockData
        /// included, into a memory stream and decodes the bytes as UTF-8, which is the encoding
        /// DataContractJsonSerializer writes.
        /// </summary>
        public string ToJsonString()
        {
            var stream1 = new MemoryStream();
            var ser = new DataContractJsonSerializer(typeof(SyncData));
            ser.WriteObject(stream1, this);
            var json = stream1.ToArray();
            return Encoding.UTF8.GetString(json);
        }

        /// <summary>
        /// Returns the seconds elapsed since this process started, measured against the local
        /// clock.
        /// </summary>
        private uint GetUpTime()
        {
            DateTime now = DateTime.Now;
            DateTime processStart = Process.GetCurrentProcess().StartTime;

            // If the clock reads at or before the start time, the subtraction would be zero or
            // negative and could not become a uint, so 0 is returned instead.
            if (now <= processStart)
            {
                // Independent process time rolled over to 0 for some reason. Just return 0.
                return 0;
            }
            
            // The seconds are rounded to the nearest whole number; for example 90.6 seconds of
            // uptime is reported as 91.
            return Convert.ToUInt32((now - processStart).TotalSeconds);
        }


        private string GetHostname()
        {
            return Dns.GetHostName();
        }

        #region Nested classes
        [DataContract]
        public class UpgradeStruct
        {
            [DataMember(Name = "currentVersion")]
            public string CurrentVersion { get; set; }
            [DataMember(Name = "upgradeReady")]
            public bool UpgradeReady { get; set; }
            [DataMember(Name = "upgradeError")]
            public string UpgradeError { get; set; }
        }

        /// <summary>
        /// Status fields come in pairs: the plain names describe IPv4 and the ones ending in 6
        /// describe IPv6.
        /// </summary>
        [DataContract]
        public class StatusStruct
        {
            [DataMember(Name = "upTime")]
            public uint UpTime { get; set; }
            [DataMember(Name = "hostname")]
            public string Hostname { get; set; }
            [DataMember(Name = "osVersion")]
            public string OsVersion { get; set; }
            [DataMember(Name = "state")]
            public int State { get; set; }
            [DataMember(Name = "vaOriginId")]
            public string VaOriginId { get; set; }
            [DataMember(Name = "bundleId")]
            public string BundleId { get; set; }
            [DataMember(Name = "state6")]
            public int State6 { get; set; }
            [DataMember(Name = "vaOriginId6")]
            public string VaOriginId6 { get; set; }
            [DataMember(Name = "bundleId6")]
            public string BundleId6 { get; set; }
            [DataMember(Name = "anyconnectVersion")]
            public string AnyConnectVersion { get; set; }
            [DataMember(Name = "anyconnectDeviceId")]
            public string AnyConnectDeviceId { get; set; }
            [DataMember(Name = "originTypeName")]
            public string OriginTypeName { get; set; }
            [DataMember(Name = "dns64Detected")]
            public bool Dns64Detected { get; set; }

            [DataMember(Name = "activeFlags")]
            public string[] ActiveFlags { get; set; }

            [DataMember(Name = "dotNetFramework")]
            public string DotNetFramework { get; set; }

            [DataMember(Name = "swgEnabled")]
            public int SwgEnabled { get; set; }

            /// <summary>
            /// Every serialized status carries the fixed platform value "win_generic".
            /// </summary>
            [DataMember(Name = "platform")]
            public string Platform = "win_generic";

            // ShouldSerialize* is called by the .NET serializer to
            // check whether to ignore a given property because it's
            // not interesting in practice.
            //
            // It must same the same name as the element whose serialization
            // we want to control, but prefixed with "ShouldSerialize", and
            // return a boolean.
            //
            // This function checks whether the string represents a valid version string,
            // and we don't serialize it otherwise.
            public bool ShouldSerializeAnyConnectVersion()
            {
                if (string.IsNullOrEmpty(AnyConnectVersion))
                {
                    return false;
                }

                // The version must have exactly three dot-separated integer parts: "4.10.1"
                // passes, while "4.10" (two parts) and "4.x.1" (non-numeric part) are left out of
                // the output.
                string[] parts = AnyConnectVersion.Split(new[] { '.' });
                if (3 != parts.Length)
                {
                    return false;
                }

                for (int i = 0; i < parts.Length; i++)
                {
                    int result;
                    if (!int.TryParse(parts[i], out result))
                    {
                        return false;
                    }
                }

                return true;
            }
        }
        #endregion
    }
    #endregion

    #region LogFailData

    /// <summary>
    /// Builds a short failure report around a message and exposes it as the single JSON member
    /// "fail".
    /// </summary>
    [DataContract]
    public class LogFailData
    {
        LogFailData.FailStruct _fail;

        public LogFailData(string sMsg)
        {
            _fail = new FailStruct
            {
                CurrentVersion = VersionInfo.FullVersion,
                Hostname = GetHostname(),
                OsVersion = Environment.OSVersion.ToString(),
                FailMessage = sMsg
            };

            // Each field is cut to a fixed maximum length: 19 characters for the version, 49 for
            // the host name and the OS text, and 124 for the message. For example, a 60-character
            // host name keeps only its first 49 characters.
            if (_fail.CurrentVersion.Length > 19)
            {
                _fail.CurrentVersion = _fail.CurrentVersion.Substring(0, 19);
            }
            if (_fail.Hostname.Length > 49)
            {
                _fail.Hostname = _fail.Hostname.Substring(0, 49);
            }
            if (_fail.OsVersion.Length > 49)
            {
                _fail.OsVersion = _fail.OsVersion.Substring(0, 49);
            }
            if (_fail.FailMessage.Length > 124)
            {
                _fail.FailMessage = _fail.FailMessage.Substring(0, 124);
            }
        }

        /// <summary>
        /// The report serializes through this property; the setter lets a caller swap in a
        /// different FailStruct after construction.
        /// </summary>
        [DataMember(Name = "fail")]
        public LogFailData.FailStruct Fail
        {
            get { return _fail; }
            set { _fail = value; }
        }

        public string ToJsonString()
        {
            var stream1 = new MemoryStream();
            var ser = new DataContractJsonSerializer(typeof(LogFailData));
            ser.WriteObject(stream1, this);
            var json = stream1.ToArray();
            return Encoding.UTF8.GetString(json);
        }


        private string GetHostname()
        {
            return Dns.GetHostName();
        }

        /// <summary>
        /// Note that the JSON keys differ from the property names: Hostname is sent as "deviceName"
        /// and OsVersion as "os".
        /// </summary>
        [DataContract]
        public class FailStruct
        {
            [DataMember(Name = "currentVersion")]
            public string CurrentVersion { get; set; }

            [DataMember(Name = "deviceName")]
            public string Hostname { get; set; }

            [DataMember(Name = "os")]
            public string OsVersion { get; set; }

            [DataMember(Name = "message")]
            public string FailMessage { get; set; }

            [DataMember(Name = "platform")]
            public string Platform = "win_generic";
        }
    }
    #endregion
}
