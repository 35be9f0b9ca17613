/*
 * Reads override settings from a folder of flag files and keeps one shared instance of the result.
 * GetFlags builds that instance under a lock from the folder last given to FlagFolder. Setting
 * FlagFolder drops the instance, so the next GetFlags reads the folder again. The constructor
 * looks for each flag by file name: a yes/no flag only needs the file to exist, a valued flag
 * parses the trimmed text, and a list flag splits it into lines. Absent or unparseable numbers
 * read as 0, and every flag file found is recorded by name, even when its value is rejected.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Core
{
    /// <summary>
    /// Override flags, read from files in FlagFolder: one file a flag, named after it. A yes/no
    /// flag is set by the file's presence; a valued flag reads the file's text (a list, one entry
    /// a line). A value that doesn't parse leaves the flag unset and is logged. The folder is read
    /// once each time FlagFolder is set.
    /// </summary>
    public class Flags
    {
        /// <summary>
        /// An absent or rejected flag reads as Never, because TryRead falls back to default(T),
        /// which is 0.
        /// </summary>
        public enum SiteLocalIncludeMode
        {
            Never = 0,
            Always = 1
        }

        /// <summary>
        /// Matches the TryParse shape, so bool.TryParse, int.TryParse, uint.TryParse and the local
        /// parsers can be passed directly.
        /// </summary>
        private delegate bool Parser<T>(string text, out T value);

        /// <summary>
        /// Guards s_flagFolder and s_flags together, so a folder change and the cached instance
        /// can't get out of step.
        /// </summary>
        private static readonly object s_lock = new object();
        private static string s_flagFolder;
        private static Flags s_flags;

        private readonly string _folder;
        private readonly ILogging _logger;
        private readonly List<string> _foundFlagNames = new List<string>();

        public static string FlagFolder
        {
            set
            {
                lock (s_lock)
                {
                    s_flagFolder = value;
                    // Drops the cached instance so the next GetFlags rereads the new folder;
                    // instances callers already hold keep their old values.
                    s_flags = null;
                }
            }
        }

        /// <summary>
        /// The logger is used only when an instance is built; on later calls it is ignored.
        /// </summary>
        public static Flags GetFlags(ILogging logger)
        {
            lock (s_lock)
            {
                if (s_flags == null)
                {
                    // If FlagFolder was never set, the folder is null and IsSet reports every flag
                    // as absent.
                    s_flags = new Flags(s_flagFolder, logger);
                }

                return s_flags;
            }
        }

        /// <summary>
        /// True only when LogLevelOverride holds a parsed value; otherwise LogLevelOverride is
        /// default(LogType).
        /// </summary>
        public bool LogLevelIsOverridden { get; private set; }
        public LogType LogLevelOverride { get; private set; }
        public bool SkipUpgradesIsSet { get; private set; }
        public bool IgnoreVA { get; private set; }
        public bool ForceIpBlockOnIsSet { get; private set; }
        public bool ForceIpBlockOffIsSet { get; private set; }
        /// <summary>
        /// Tells whether CustomerNetworkProbeRecurses came from a file, since false alone can't
        /// tell an absent flag from a false value.
        /// </summary>
        public bool CustomerNetworkProbeRecursesOverridden { get; private set; }
        public bool CustomerNetworkProbeRecurses { get; private set; }
        public bool DCP_LogLevelIsOverridden { get; private set; }
        public LogType DCP_LogLevelOverride { get; private set; }
        public bool DCP_DeepLoggingOverride { get; private set; }
        public string DCP_LogFile { get; private set; }
        public bool UseOriginalDNSCryptProxy { get; private set; }
        public bool ForceTransparentIsSet { get; private set; }
        public bool Disable4 { get; private set; }
        public bool Enable4 { get; private set; }
        public bool Disable6 { get; private set; }
        public bool Enable6 { get; private set; }
        public bool ForceIdentityIsSet { get; private set; }
        public bool DisableIdentityIsSet { get; private set; }
        public bool UseLegacyBindingOrder { get; private set; }
        public bool DisableServerCertificateFailureOptimization { get; private set; }
        public bool IgnoreNetwork { get; private set; }
        public bool DumpIPFilterLists { get; private set; }
        public bool IncludeLinkLocal4 { get; private set; }
        public bool IncludeLinkLocal6 { get; private set; }
        public bool OverrideQuickReprobe { get; private set; }
        public bool IgnoreTLSComputation { get; private set; }
        public bool SkipDownloadJitter { get; private set; }
        public bool ForceLocalIpBlock { get; private set; }
        public bool UseCustomIpFilterLists { get; private set; }
        public bool EnableTelemetry { get; private set; }
        public bool EnableSingleStackIPV6 { get; private set; }
        /// <summary>
        /// The numeric flags read 0 when their file is absent or doesn't parse, so 0 can't be told
        /// from no override.
        /// </summary>
        public int IPBlockMaxLocalEvents { get; private set; }
        public int SyncIntervalMinutesOverride { get; private set; }
        public int UpgradeDownloadIntervalInMinutesOverride { get; private set; }
        public int DnsTimeoutOverrideValue { get; private set; }
        public int TLSMaximumLevel { get; private set; }
        public uint UmbrellaMTU { get; private set; }
        public string SwgCommonConfig { get; private set; }
        public string SwgOrgConfig { get; private set; }
        public string SwgDeviceConfig { get; private set; }
        /// <summary>
        /// Null when the file is absent, unlike the two HyperV lists, which fall back to empty
        /// lists.
        /// </summary>
        public List<string> CustomerNetworkProbeNameList { get; private set; }
        public string ForceProbeType { get; private set; }
        public string UseTestingARecordsSourceFromFile { get; private set; }
        public string UseTestingAAAARecordsSourceFromFile { get; private set; }
        public SiteLocalIncludeMode IncludeAnyCastSiteLocalResolvers { get; private set; }
        public List<string> HyperVAzureDescriptionList { get; private set; }
        public List<string> HyperVAzureDriverList { get; private set; }
        /// <summary>
        /// Null when the file is absent or its JSON doesn't deserialize to an object.
        /// </summary>
        public OrgInfoData OrgMigrationOverride { get; private set; }
        public string UpgradeTrackOverride { get; private set; }

        private Flags(string folder, ILogging logger)
        {
            _folder = folder;
            _logger = logger;

            LogType logType;
            LogLevelIsOverridden = TryRead("LogLevelOverride", ParseEnum<LogType>, out logType);
            LogLevelOverride = logType;
            // TryRead resets logType to its default before reading, so reusing the variable can't
            // carry the first value over.
            DCP_LogLevelIsOverridden = TryRead("DCP_LogLevelOverride", ParseEnum<LogType>, out logType);
            DCP_LogLevelOverride = logType;

            bool recurses;
            CustomerNetworkProbeRecursesOverridden = TryRead("CustomerNetworkProbeRecurses", bool.TryParse, out recurses);
            CustomerNetworkProbeRecurses = recurses;

            // IsSet checks only that the file exists, so an empty file still sets the flag.
            SkipUpgradesIsSet = IsSet("SkipUpgrades");
            IgnoreVA = IsSet("IgnoreVA");
            ForceIpBlockOnIsSet = IsSet("ForceIpBlockOn");
            ForceIpBlockOffIsSet = IsSet("ForceIpBlockOff");
            DCP_DeepLoggingOverride = IsSet("DCP_DeepLoggingOverride");
            UseOriginalDNSCryptProxy = IsSet("UseOriginalDNSCryptProxy");
            ForceTransparentIsSet = IsSet("ForceTransparent");
            Disable4 = IsSet("Disable4");
            Enable4 = IsSet("Enable4");
            Disable6 = IsSet("Disable6");
            Enable6 = IsSet("Enable6");
            ForceIdentityIsSet = IsSet("ForceIdentity");
            DisableIdentityIsSet = IsSet("DisableIdentity");
            UseLegacyBindingOrder = IsSet("UseLegacyBindingOrder");
            DisableServerCertificateFailureOptimization = IsSet("DisableServerCertificateFailureOptimization");
            IgnoreNetwork = IsSet("IgnoreNetwork");
            DumpIPFilterLists = IsSet("DumpIPFilterLists");
            IncludeLinkLocal4 = IsSet("IncludeLinkLocal4");
            IncludeLinkLocal6 = IsSet("IncludeLinkLocal6");
            OverrideQuickReprobe = IsSet("OverrideQuickReprobe");
            IgnoreTLSComputation = IsSet("IgnoreTLSComputation");
            SkipDownloadJitter = IsSet("SkipDownloadJitter");
            ForceLocalIpBlock = IsSet("ForceLocalIpBlock");
            UseCustomIpFilterLists = IsSet("UseCustomIpFilterLists");
            EnableTelemetry = IsSet("EnableTelemetry");
            EnableSingleStackIPV6 = IsSet("EnableSingleStackIPV6");

            int number;
            // The success result is dropped; on failure TryRead has already reset number to 0 and
            // logged the bad value.
            TryRead("IPBlockMaxLocalEvents", int.TryParse, out number);
            IPBlockMaxLocalEvents = number;
            TryRead("SyncIntervalMinutesOverride", int.TryParse, out number);
            SyncIntervalMinutesOverride = number;
            TryRead("UpgradeDownloadIntervalInMinutesOverride", int.TryParse, out number);
            UpgradeDownloadIntervalInMinutesOverride = number;
            TryRead("DnsTimeoutOverrideValue", int.TryParse, out number);
            DnsTimeoutOverrideValue = number;
            TryRead("TLSMaximumLevel", int.TryParse, out number);
            TLSMaximumLevel = number;
            uint mtu;
            // Text such as "-1" fails uint.TryParse, so the flag stays 0 and a warning is logged.
            TryRead("UmbrellaMTU", uint.TryParse, out mtu);
            UmbrellaMTU = mtu;
            SiteLocalIncludeMode siteLocal;
            TryRead("IncludeAnyCastSiteLocalResolvers", ParseEnum<SiteLocalIncludeMode>, out siteLocal);
            IncludeAnyCastSiteLocalResolvers = siteLocal;
            OrgInfoData orgInfo;
            TryRead("OrgMigrationOverride", ParseOrgInfo, out orgInfo);
            OrgMigrationOverride = orgInfo;

            // ReadText returns trimmed text, so an empty file gives "" rather than null.
            DCP_LogFile = ReadText("DCP_LogFile");
            SwgCommonConfig = ReadText("SwgCommonConfig");
            SwgOrgConfig = ReadText("SwgOrgConfig");
            SwgDeviceConfig = ReadText("SwgDeviceConfig");
            ForceProbeType = ReadText("ForceProbeType");
            UseTestingARecordsSourceFromFile = ReadText("UseTestingARecordsSourceFromFile");
            UseTestingAAAARecordsSourceFromFile = ReadText("UseTestingAAAARecordsSourceFromFile");
            UpgradeTrackOverride = ReadText("UpgradeTrackOverride");

            CustomerNetworkProbeNameList = ReadList("CustomerNetworkProbeNameList");
            // Falling back to empty lists lets callers enumerate these without a null check.
            HyperVAzureDescriptionList = ReadList("HyperVAzureDescriptionList") ?? new List<string>();
            HyperVAzureDriverList = ReadList("HyperVAzureDriverList") ?? new List<string>();
        }

        /// <summary>
        /// The names of the flag files found, for the sync's status.
        /// </summary>
        public string[] GetFoundFlagNames()
        {
            // Returns a copy, with names in the order the constructor checked them.
            return _foundFlagNames.ToArray();
        }

        private bool IsSet(string name)
        {
            if (_folder == null || !File.Exists(Path.Combine(_folder, name)))
            {
                return false;
            }

            // The name is recorded before the file is read, so a flag whose read or parse fails
            // still appears here.
            _foundFlagNames.Add(name);
            return true;
        }

        private string ReadText(string name)
        {
            if (!IsSet(name))
            {
                return null;
            }

            try
            {
                // Trim drops surrounding whitespace, including a trailing newline, before any
                // parsing.
                return File.ReadAllText(Path.Combine(_folder, name)).Trim();
            }
            catch (Exception e)
            {
                // A file that exists but can't be read is treated as absent, with the reason
                // logged.
                LogBadFlag(name, e.Message);
                return null;
            }
        }

        private List<string> ReadList(string name)
        {
            string text = ReadText(name);
            if (text == null)
            {
                return null;
            }

            List<string> list = new List<string>();
            // Splitting on both CR and LF with empty entries removed handles either line ending: "
            // a \r\n\r\n b" gives "a" and "b".
            foreach (string line in text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Lines of spaces alone survive the split, so they are dropped here.
                if (line.Trim().Length > 0)
                {
                    list.Add(line.Trim());
                }
            }

            return list;
        }

        private bool TryRead<T>(string name, Parser<T> parse, out T value)
        {
            // Assigning first keeps the out value defined on every path, including a missing file.
            value = default(T);
            string text = ReadText(name);
            if (text == null)
            {
                return false;
            }

            if (parse(text, out value))
            {
                return true;
            }

            // Resets the value, because a parser can write to it before reporting failure.
            value = default(T);
            LogBadFlag(name, "value \"" + text + "\" does not parse");
            return false;
        }

        private void LogBadFlag(string name, string reason)
        {
            // The logger passed to GetFlags may be null, in which case bad flags are ignored
            // silently.
            if (_logger != null)
            {
                _logger.LogWarn("flag {0} ignored: {1}", name, reason);
            }
        }

        private static bool ParseEnum<T>(string text, out T value) where T : struct
        {
            // Enum.TryParse also accepts any integer text, so IsDefined rejects numbers with no
            // named member: "always" gives Always, while "5" parses but is refused.
            return Enum.TryParse(text, true, out value) && Enum.IsDefined(typeof(T), value);
        }

        private static bool ParseOrgInfo(string text, out OrgInfoData value)
        {
            try
            {
                value = JSONHandler.Deserialize<OrgInfoData>(text);
                // A JSON null deserializes to null and counts as a failure.
                return value != null;
            }
            catch (Exception)
            {
                // Any deserialization exception counts as a failure, which TryRead logs as a value
                // that does not parse.
                value = null;
                return false;
            }
        }
    }
}
