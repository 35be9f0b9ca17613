/*
 * Runs DNS protection for the IPv4 and IPv6 stacks by building one state machine per supported
 * family, each given its own dnscrypt proxy, and keeps an immutable stats snapshot per family that
 * is updated from the machines' events. The constructor checks any custom resolver addresses from
 * org info against fixed allowed prefixes and picks primary and secondary resolver lists per
 * family. A family's machine stays null if that family isn't supported, no custom address
 * survives, or building the machine throws. Start resets NIC settings and leftover proxies and
 * subscribes to adapter changes; the machines themselves are started or updated when a policy
 * arrives through the asset sync event while this object isn't stopped. Adapter changes, VPN
 * details and disruptions go to whichever machines exist, and Stop or Dispose tears them down and
 * restores NIC defaults. Stats, the latest policy and the SWG JSON each have their own lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
namespace Core
{
    /// <summary>
    /// Immutable snapshot of one address family's protection state: every field is readonly, so
    /// each Update method returns a new instance and anyone holding an older snapshot keeps the
    /// values they were given.
    /// </summary>
    public class DnsProtectionStats
    {
        public readonly string reportedBundleId;
        public readonly string reportedOriginId;
        public readonly DnsRunState runState;
        public readonly string deviceId;
        public readonly string samName;
        public readonly string orgId;
        public readonly string lanIp;
        public readonly bool available;
        public readonly bool enabled;
        public readonly bool dns64Detected;
        public readonly bool blockedARecords;
        public readonly bool blockedAAAARecords;
        public readonly bool hasNetworkStack;
        public readonly bool useReservedForDisabledAndOpen;
        /// <summary>
        /// Values used before any state machine reports: run state Reserved, both ids "0", empty
        /// strings, and every flag false except hasNetworkStack, which starts true.
        /// </summary>
        public DnsProtectionStats()
        {
            this.runState = DnsRunState.Reserved;
            this.reportedBundleId = "0";
            this.reportedOriginId = "0";
            this.deviceId = string.Empty;
            this.samName = string.Empty;
            this.orgId = string.Empty;
            this.lanIp = string.Empty;
            this.available = false;
            this.enabled = false;
            this.dns64Detected = false;
            this.blockedARecords = false;
            this.blockedAAAARecords = false;
            this.hasNetworkStack = true;
            this.useReservedForDisabledAndOpen = false;
        }
        /// <summary>
        /// The parameter order puts reportedOriginId before reportedBundleId, the reverse of the
        /// field declarations; every Update method passes them in this order, and a new caller must
        /// do the same or the two ids end up swapped.
        /// </summary>
        public DnsProtectionStats(
            DnsRunState runState,
            string reportedOriginId,
            string reportedBundleId,
            string deviceId,
            string dnscryptSAMName,
            string dnscryptOrgId,
            string dnscryptLanIp,
            bool isAvailable,
            bool isEnabled,
            bool dns64Detected,
            bool blockedARecords,
            bool blockedAAAARecords,
            bool hasNetworkStack,
            bool useReservedForDisabledAndOpen)
        {
            this.runState = runState;
            this.reportedBundleId = reportedBundleId;
            this.reportedOriginId = reportedOriginId;
            this.deviceId = deviceId;
            this.samName = dnscryptSAMName;
            this.orgId = dnscryptOrgId;
            this.lanIp = dnscryptLanIp;
            this.enabled = isEnabled;
            this.available = isAvailable;
            this.dns64Detected = dns64Detected;
            this.blockedARecords = blockedARecords;
            this.blockedAAAARecords = blockedAAAARecords;
            this.hasNetworkStack = hasNetworkStack;
            this.useReservedForDisabledAndOpen = useReservedForDisabledAndOpen;
        }
        /// <summary>
        /// Field-by-field copy of another snapshot; other is read without a null check, so it must
        /// not be null.
        /// </summary>
        public DnsProtectionStats(DnsProtectionStats other)
        {
            this.runState = other.runState;
            this.reportedBundleId = other.reportedBundleId;
            this.reportedOriginId = other.reportedOriginId;
            this.deviceId = other.deviceId;
            this.samName = other.samName;
            this.orgId = other.orgId;
            this.lanIp = other.lanIp;
            this.enabled = other.enabled;
            this.available = other.available;
            this.dns64Detected = other.dns64Detected;
            this.blockedARecords = other.blockedARecords;
            this.blockedAAAARecords = other.blockedAAAARecords;
            this.hasNetworkStack = other.hasNetworkStack;
            this.useReservedForDisabledAndOpen = other.useReservedForDisabledAndOpen;
        }
        /// <summary>
        /// Returns a copy that differs only in runState and leaves this instance untouched, which
        /// lets the handlers swap the stored reference under the lock and pass the new one to
        /// listeners.
        /// </summary>
        public DnsProtectionStats UpdateRunState(DnsRunState rs)
        {
            return new DnsProtectionStats(rs, this.reportedOriginId, this.reportedBundleId, this.deviceId, this.samName, this.orgId, this.lanIp, this.available, this.enabled, this.dns64Detected, this.blockedARecords, this.blockedAAAARecords, this.hasNetworkStack, this.useReservedForDisabledAndOpen);
        }
        /// <summary>
        /// Same copy pattern, replacing only the protected user's name.
        /// </summary>
        public DnsProtectionStats UpdateSamName(string sn)
        {
            return new DnsProtectionStats(this.runState, this.reportedOriginId, this.reportedBundleId, this.deviceId, sn, this.orgId, this.lanIp, this.available, this.enabled, this.dns64Detected, this.blockedARecords, this.blockedAAAARecords, this.hasNetworkStack, this.useReservedForDisabledAndOpen);
        }
        /// <summary>
        /// Same copy pattern, replacing only useReservedForDisabledAndOpen; the DnsProtection
        /// constructor uses it to seed both families' first snapshots from org info.
        /// </summary>
        public DnsProtectionStats UpdateUseReservedForDisabledAndOpen(bool val)
        {
            return new DnsProtectionStats(this.runState, this.reportedOriginId, this.reportedBundleId, this.deviceId, this.samName, this.orgId, this.lanIp, this.available, this.enabled, this.dns64Detected, this.blockedARecords, this.blockedAAAARecords, this.hasNetworkStack, val);
        }
    }
    /// <summary>
    /// Coordinates the per-family state machines and serves their stats, network discovery results,
    /// SWG status and the NIC list through the interfaces it implements.
    /// </summary>
    public class DnsProtection
        : IDnsProtection
        , IDnsProtectionStatsProvider
        , IDnsProtectionResultsProvider
        , IDisposable
    {
        private readonly NicWatcher _nicWatcher;
        private readonly AssetSync _assetSync;
        /// <summary>
        /// A single probe instance backs both network checkers, so one Reset after a NIC change
        /// reaches both families.
        /// </summary>
        private readonly INetworkProbe _netprobe;
        private readonly IPv4NetworkChecker _ipv4Checker;
        private readonly IPv6NetworkChecker _ipv6Checker;
        private readonly IDnsProbe _dnsProbe;
        /// <summary>
        /// Either machine may be null, so every use below checks for null first.
        /// </summary>
        private readonly DnsProtectionStateMachine _ipv4StateMachine;
        private readonly DnsProtectionStateMachine _ipv6StateMachine;
        private readonly ILogging _logger;
        private readonly INicManager _nicManager;
        private readonly OrgInfoData _orgInfo;
        private readonly ConfigData _config;
        /// <summary>
        /// True only while Stop is running, so a policy that arrives during shutdown skips the
        /// machines instead of starting or updating them.
        /// </summary>
        private bool _stopping;
        /// <summary>
        /// NIC summary from the previous look; the next adapter change is diffed against it to tell
        /// whether anything really changed.
        /// </summary>
        private string _lastKnownNicString;
        /// <summary>
        /// Set while Start runs, so a repeated call that comes in meanwhile returns at once instead
        /// of repeating the reset.
        /// </summary>
        private bool _startBlocked;
        /// <summary>
        /// Guards _v4Stats and _v6Stats; handlers replace the reference under it and raise the
        /// stats event after releasing it.
        /// </summary>
        private readonly object _statslock = new object();
        private DnsProtectionStats _v4Stats = new DnsProtectionStats();
        private DnsProtectionStats _v6Stats = new DnsProtectionStats();

        /// <summary>
        /// Guards the SWG status and metrics JSON so a reader gets both strings from the same
        /// moment.
        /// </summary>
        private readonly object _swgStatusLock = new object();
        private string _swgStatusJson;
        private string _swgMetricsJson;

        private string _dotNetFrameworkVersion = string.Empty;
        private SyncResponseData _latestPolicy;

        /// <summary>
        /// Guards _latestPolicy, which is written by ApplyPolicyAndProfile and read by
        /// GetSwgStatusAndMetrics.
        /// </summary>
        private readonly object _policyLock = new object();

        /// <summary>
        /// Set true at the end of the constructor, false at the end of a successful Start and true
        /// again at the end of Stop; policies reach the state machines only while it is false.
        /// </summary>
        public bool IsStopped { get; private set; }

        /// <summary>
        /// Builds everything but starts nothing. It hooks the policy event, checks the custom
        /// resolvers, builds each family's proxy and state machine, registers as metrics provider
        /// and finally records the current NIC summary as the baseline for later adapter-change
        /// diffs.
        /// </summary>
        public DnsProtection(
            string workingDirectory,
            ILogging logger,
            TelemetryLogging tlogger,
            NicWatcher nicWatcher,
            INicManager nicManager,
            ITransport transport,
            IDnsTimeoutManager dnsTimeoutManager,
            IDnsProbe dnsProbe,
            AssetSync assetSync,
            OrgInfoData orgInfo,
            ConfigData config,
            bool supportIPv4,
            bool supportIPv6)
        {
            this._nicWatcher = nicWatcher;
            this._assetSync = assetSync;
            // Messages from this class go through a prefixing wrapper; the state machines receive
            // the unwrapped logger, and each proxy gets its own prefixed wrapper.
            this._logger = new LogWrapper(logger, "Dns Protection: ");
            this._nicManager = nicManager;
            this._orgInfo = orgInfo;
            this._config = config;
            this._stopping = false;
            this._dnsProbe = dnsProbe;
            // Without org info both snapshots keep the default false for this setting.
            if (this._orgInfo != null)
            {
                this._v4Stats = this._v4Stats.UpdateUseReservedForDisabledAndOpen(this._orgInfo.SuppressWarningsUntilUmbrellaIsAvailable);
                this._v6Stats = this._v6Stats.UpdateUseReservedForDisabledAndOpen(this._orgInfo.SuppressWarningsUntilUmbrellaIsAvailable);
            }
            this._netprobe = new NetworkProbe(this._logger, this._nicManager, false, 300000, 300000);
            this._ipv4Checker = new IPv4NetworkChecker(this._logger, this._netprobe);
            this._ipv6Checker = new IPv6NetworkChecker(this._logger, this._netprobe);

            // From here on every policy or profile event lands in ApplyPolicyAndProfile, which
            // null-checks each machine before using it.
            this._assetSync.NewPolicyOrProfileEvent += ApplyPolicyAndProfile;
            this.IsStopped = true;

            // Directory of the running assembly, handed to each proxy as its tool data folder;
            // CodeBase is a URI, so it is turned into a local path before the directory is taken.
            String currentPath = new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;
            currentPath = System.IO.Path.GetDirectoryName(currentPath);

            // Each list collects the custom addresses of its family that pass the range check
            // below, whichever allowed prefix they match.
            List<string> c_ipv4_useastResults = new List<string>();
            List<string> c_ipv6_useastResults = new List<string>();

            IPAddress c_ipv4_east1 = IPAddress.Parse("208.67.221.0");
            IPAddress c_ipv4_east2 = IPAddress.Parse("208.67.223.0");
            byte c_ipv4_east_netmask = 24;
            IPAddress c_ipv6_east1 = IPAddress.Parse("2620:119:17::");
            IPAddress c_ipv6_east2 = IPAddress.Parse("2620:119:76::");
            byte c_ipv6_east_netmask = 48;

            IPAddress c_ipv4_west1 = IPAddress.Parse("208.67.220.0");
            IPAddress c_ipv4_west2 = IPAddress.Parse("208.67.222.0");
            byte c_ipv4_west_netmask = 24;
            IPAddress c_ipv6_west1 = IPAddress.Parse("2620:119:35::");
            IPAddress c_ipv6_west2 = IPAddress.Parse("2620:119:53::");
            byte c_ipv6_west_netmask = 48;

            // Custom resolvers apply only when org info exists and its list is non-null and
            // non-empty; otherwise both families keep the built-in resolver lists.
            bool useCustomIPs = false;
            if (this._orgInfo != null)
            {
                useCustomIPs = null != this._orgInfo.CustomUSResolvers && 0 < this._orgInfo.CustomUSResolvers.Length;
            }
            if (useCustomIPs)
            {
                foreach (string customIP in this._orgInfo.CustomUSResolvers)
                {
                    IPAddress customIPAddress;
                    // An entry that doesn't parse is logged and skipped without ending the loop,
                    // so the remaining entries are still checked.
                    if (IPAddress.TryParse(customIP, out customIPAddress))
                    {
                        // Parsed addresses of any family other than IPv4 or IPv6 match neither
                        // branch and are dropped with no warning.
                        if (AddressFamily.InterNetwork == customIPAddress.AddressFamily)
                        {
                            if (NicUtils.IPAddressMatchesCidr(customIPAddress, c_ipv4_east1, c_ipv4_east_netmask)
                                || NicUtils.IPAddressMatchesCidr(customIPAddress, c_ipv4_east2, c_ipv4_east_netmask)
                                || NicUtils.IPAddressMatchesCidr(customIPAddress, c_ipv4_west1, c_ipv4_west_netmask)
                                || NicUtils.IPAddressMatchesCidr(customIPAddress, c_ipv4_west2, c_ipv4_west_netmask)
                                || IPAddress.IsLoopback(customIPAddress))
                            {
                                c_ipv4_useastResults.Add(customIPAddress.ToString());
                            }
                            else
                            {
                                this._logger.LogWarn("supplied custom IP address '{0}' is not in an allowable address range; rejecting it", customIPAddress.ToString());
                            }
                        }
                        else if (AddressFamily.InterNetworkV6 == customIPAddress.AddressFamily)
                        {
                            // A custom IPv6 resolver is kept only when it falls inside one of the
                            // four allowed /48 prefixes. For example, 2620:119:35::1 matches
                            // 2620:119:35::/48. This machine's loopback is kept too.
                            if (NicUtils.IPAddressMatchesCidr(customIPAddress, c_ipv6_east1, c_ipv6_east_netmask)
                                || NicUtils.IPAddressMatchesCidr(customIPAddress, c_ipv6_east2, c_ipv6_east_netmask)
                                || NicUtils.IPAddressMatchesCidr(customIPAddress, c_ipv6_west1, c_ipv6_west_netmask)
                                || NicUtils.IPAddressMatchesCidr(customIPAddress, c_ipv6_west2, c_ipv6_west_netmask)
                                || IPAddress.IsLoopback(customIPAddress))
                            {
                                c_ipv6_useastResults.Add(customIPAddress.ToString());
                            }
                            else
                            {
                                this._logger.LogWarn("supplied custom IP address '{0}' is not in an allowable address range; rejecting it", customIPAddress.ToString());
                            }
                        }
                    }
                    else
                    {
                        this._logger.LogWarn("supplied custom IP address '{0}' appears to be invalid; rejecting it", customIP);
                    }
                }
            }

            // Every supplied address was rejected, so the two lines below turn both families off
            // and no state machine is built; DNS is then left unprotected rather than pointed at
            // unchecked resolvers.
            if (useCustomIPs
                && 0 == c_ipv4_useastResults.Count
                && 0 == c_ipv6_useastResults.Count)
            {
                this._logger.LogError("could not validate any supplied custom umbrella resolver addresses; failing open");
            }
            supportIPv4 = supportIPv4 && ((!useCustomIPs) || 0 < c_ipv4_useastResults.Count || 0 < c_ipv6_useastResults.Count);
            supportIPv6 = supportIPv6 && ((!useCustomIPs) || 0 < c_ipv4_useastResults.Count || 0 < c_ipv6_useastResults.Count);

            if (!supportIPv4)
            {
                this._ipv4StateMachine = null;
            }
            else
            {
                // A failure while building the proxy or state machine costs only this family: it
                // is logged, the machine stays null, and IPv6 setup still runs.
                try
                {
                    // Built-in lists: this family's own addresses as primary and the other
                    // family's as secondary.
                    string[] primary_resolvers = { "208.67.222.222", "208.67.220.220" };
                    string[] secondary_resolvers = { "2620:119:35::35", "2620:119:53::53" };
                    // With custom resolvers the secondary list starts null. If any IPv4 entries
                    // survived they become primary and any IPv6 entries become secondary;
                    // otherwise the IPv6 entries become primary with no secondary. Example: custom
                    // list {2620:119:53::5} gives this IPv4 machine primary {2620:119:53::5} and
                    // secondary null.
                    if (useCustomIPs)
                    {
                        secondary_resolvers = null;
                        if (0 < c_ipv4_useastResults.Count)
                        {
                            primary_resolvers = c_ipv4_useastResults.ToArray();
                            if (0 < c_ipv6_useastResults.Count)
                            {
                                secondary_resolvers = c_ipv6_useastResults.ToArray();
                            }
                        }
                        else if (0 < c_ipv6_useastResults.Count)
                        {
                            primary_resolvers = c_ipv6_useastResults.ToArray();
                        }
                        this._logger.LogInfo("using the following custom IP address(es) for primary Umbrella DNS resolver candidates for IPv4: {0}", string.Join(", ", primary_resolvers));
                        if (secondary_resolvers != null)
                        {
                            this._logger.LogInfo("using the following custom IP address(es) for secondary Umbrella DNS resolver candidates for IPv4: {0}", string.Join(", ", secondary_resolvers));
                        }
                    }
                    ILogging protectionLogger = logger;
                    // A null directory becomes an empty string, so the proxy constructors are
                    // given a string in every case.
                    String fixedToolDataFolder = currentPath != null ? currentPath : string.Empty;
                    DnsCryptProxy dnscrypt = null;
                    // The first-generation proxy is chosen when the stored policy or the local
                    // flags ask for it; otherwise the second generation is built.
                    if ((this._latestPolicy != null && this._latestPolicy.UseOriginalDNSCryptProxy)
                        || Flags.GetFlags(this._logger).UseOriginalDNSCryptProxy)
                    {
                        this._logger.LogNotice("Forcing use of original (gen1) dnscrypt-proxy");
                        dnscrypt = new DnsCryptProxyGen1V4(
                                    fixedToolDataFolder,
                                    workingDirectory,
                                    new LogWrapper(protectionLogger, "DnsCryptProxy-gen1 IPv4: "),
                                    primary_resolvers,
                                    secondary_resolvers);
                    }
                    else
                    {
                        dnscrypt = new DnsCryptProxyGen2V4(
                                    fixedToolDataFolder,
                                    workingDirectory,
                                    new LogWrapper(protectionLogger, "DnsCryptProxy IPv4: "),
                                    primary_resolvers,
                                    secondary_resolvers);
                    }
                    this._ipv4StateMachine = new DnsProtectionStateMachine(
                                protectionLogger,
                                tlogger,
                                this._nicManager,
                                dnsTimeoutManager,
                                this._dnsProbe,
                                this._ipv4Checker,
                                this._orgInfo,
                                this._config,
                                "127.0.0.1",
                                AddressFamily.InterNetwork,
                                this,
                                dnscrypt,
                                "Dns Protection IPv4 State Machine",
                                0,
                                0);
                    // Hooked only after the machine was built, so a failed build leaves no
                    // handlers; Dispose removes these same three.
                    this._ipv4StateMachine.ProtectionStateChangedEvent += this.DnsProtectionStateChangedHandler;
                    this._ipv4StateMachine.ProtectedUserChangedEvent += this.DnsProtectedUserChangeHandler;
                    this._ipv4StateMachine.DnsProtectionStatsChangedEvent += this.DnsProtectionStatsChangedHandler;
                }
                catch (Exception ex)
                {
                    this._logger.LogError("Exception while initializing dnscrypt proxy; dns protection for IPv4 is not available: {0}", ex);
                    this._ipv4StateMachine = null;
                }
            }

            if (!supportIPv6)
            {
                this._ipv6StateMachine = null;
            }
            else
            {
                try
                {
                    // Mirror of the IPv4 block with roles swapped: IPv6 addresses are primary,
                    // IPv4 secondary, and the machine is bound to ::1.
                    string[] primary_resolvers = { "2620:119:35::35", "2620:119:53::53" };
                    string[] secondary_resolvers = { "208.67.222.222", "208.67.220.220" };
                    if (useCustomIPs)
                    {
                        secondary_resolvers = null;
                        if (0 < c_ipv6_useastResults.Count)
                        {
                            primary_resolvers = c_ipv6_useastResults.ToArray();
                            if (0 < c_ipv4_useastResults.Count)
                            {
                                secondary_resolvers = c_ipv4_useastResults.ToArray();
                            }
                        }
                        else if (0 < c_ipv4_useastResults.Count)
                        {
                            primary_resolvers = c_ipv4_useastResults.ToArray();
                        }
                        this._logger.LogInfo("using the following custom IP address(es) for primary Umbrella DNS resolver candidates for IPv6: {0}", string.Join(", ", primary_resolvers));
                        if (secondary_resolvers != null)
                        {
                            this._logger.LogInfo("using the following custom IP address(es) for secondary Umbrella DNS resolver candidates for IPv6: {0}", string.Join(", ", secondary_resolvers));
                        }
                    }
                    ILogging protectionLogger = logger;
                    String fixedToolDataFolder = currentPath != null ? currentPath : string.Empty;
                    DnsCryptProxy dnscrypt = null;
                    if ((this._latestPolicy != null && this._latestPolicy.UseOriginalDNSCryptProxy)
                        || Flags.GetFlags(this._logger).UseOriginalDNSCryptProxy)
                    {
                        this._logger.LogNotice("forcing the use of original (gen 1) dnscrypt-proxy for IPv6 stack");
                        dnscrypt = new DnsCryptProxyGen1V6(
                                    fixedToolDataFolder,
                                    workingDirectory,
                                    new LogWrapper(protectionLogger, "DnsCryptProxy-gen1 IPv6: "),
                                    primary_resolvers,
                                    secondary_resolvers);
                    }
                    else
                    {
                        dnscrypt = new DnsCryptProxyGen2V6(
                                    fixedToolDataFolder,
                                    workingDirectory,
                                    new LogWrapper(protectionLogger, "DnsCryptProxy IPv6: "),
                                    primary_resolvers,
                                    secondary_resolvers);
                    }
                    this._ipv6StateMachine = new DnsProtectionStateMachine(
                                protectionLogger,
                                tlogger,
                                this._nicManager,
                                dnsTimeoutManager,
                                this._dnsProbe,
                                this._ipv6Checker,
                                this._orgInfo,
                                this._config,
                                "::1",
                                AddressFamily.InterNetworkV6,
                                this,
                                dnscrypt,
                                "Dns Protection IPv6 State Machine",
                                0,
                                0);
                    this._ipv6StateMachine.ProtectionStateChangedEvent += this.DnsProtectionStateChangedHandler;
                    this._ipv6StateMachine.ProtectedUserChangedEvent += this.DnsProtectedUserChangeHandler;
                    this._ipv6StateMachine.DnsProtectionStatsChangedEvent += this.DnsProtectionStatsChangedHandler;
                }
                catch (Exception ex)
                {
                    this._logger.LogError("Exception while initializing dnscrypt proxy; dns protection for IPv6 is not available: {0}", ex);
                    this._ipv6StateMachine = null;
                }
            }
            // Registered only after both machines are settled, whether built or left null.
            this._assetSync.SetDnsMetricsProvider(this);
            // The NIC summary taken here is the baseline, so the first adapter change after Start
            // is diffed against it instead of being counted whole.
            INetworkInterface[] ignoredNics;
            INetworkInterface[] nics = this._nicWatcher.GetNics(out ignoredNics);
            NetworkConfigTelemetry nct = new NetworkConfigTelemetry(this._logger, nics);
            this._lastKnownNicString = nct.nicString;
        }

        public event DnsProtectionResultsCallback DnsProtectionResultsEvent;
        /// <summary>
        /// Calls each subscriber on its own, so a handler that throws is logged with its method
        /// name and the remaining handlers still receive the results.
        /// </summary>
        public void notifyNetworkDiscoveryResults(AddressFamily af, DnsProtectionStateMachine.NetworkDiscoveryResults results)
        {
            if (this.DnsProtectionResultsEvent != null)
            {
                foreach (Delegate del in this.DnsProtectionResultsEvent.GetInvocationList())
                {
                    try
                    {
                        DnsProtectionResultsCallback handler = del as DnsProtectionResultsCallback;
                        if (handler != null)
                        {
                            handler(af, results);
                        }
                    }
                    catch (Exception exception)
                    {
                        this._logger.LogError("Error in AdapterChangeEvent handler {0}: {1}", del.Method.Name, exception.Message);
                    }
                }
            }
        }
        /// <summary>
        /// Each family's details go to that family's machine only when both the details and the
        /// machine exist; the shared Tnd and VPN flags are passed to both.
        /// </summary>
        public void ApplyAnyConnectVpnStateDetails(AnyConnectVpnStateDetails state)
        {
            if (state.IPv4 != null && this._ipv4StateMachine != null)
            {
                this._ipv4StateMachine.ApplyAnyConnectVpnStateDetails(state.IPv4, state.Tnd, state.ForceRespectTnd, state.DisableOnFullTunnelVpn);
            }
            if (state.IPv6 != null && this._ipv6StateMachine != null)
            {
                this._ipv6StateMachine.ApplyAnyConnectVpnStateDetails(state.IPv6, state.Tnd, state.ForceRespectTnd, state.DisableOnFullTunnelVpn);
            }
        }
        /// <summary>
        /// A null details object counts as not ready, so the asset sync flag is cleared instead of
        /// keeping its old value.
        /// </summary>
        public void ApplyAnyConnectUpgradeStateDetails(AnyConnectUpgradeStateDetails details)
        {
            bool ready = details != null && details.UpgradeIsReady;
            this._assetSync.AnyConnectUpgradeIsReady = ready;
        }
        /// <summary>
        /// Merges a run-state change into the stored snapshot for that family, then raises the
        /// stats event with the new snapshot after the lock is released, so listeners run without
        /// holding the stats lock. For any other family nothing is stored, yet listeners still
        /// receive a default snapshot.
        /// </summary>
        private void DnsProtectionStateChangedHandler(AddressFamily af, DnsRunState state)
        {
            DnsProtectionStats snap = new DnsProtectionStats();
            lock (this._statslock)
            {
                if (AddressFamily.InterNetwork == af)
                {
                    if (this._v4Stats != null)
                    {
                        this._v4Stats = this._v4Stats.UpdateRunState(state);
                        snap = this._v4Stats;
                    }
                }
                else if (AddressFamily.InterNetworkV6 == af)
                {
                    if (this._v6Stats != null)
                    {
                        this._v6Stats = this._v6Stats.UpdateRunState(state);
                        snap = this._v6Stats;
                    }
                }
            }
            if (this.DnsProtectionStatsChangedEvent != null && snap != null)
            {
                this.DnsProtectionStatsChangedEvent.Invoke(af, snap);
            }
        }
        /// <summary>
        /// Same pattern as the run-state handler, replacing the protected user's name in that
        /// family's snapshot.
        /// </summary>
        private void DnsProtectedUserChangeHandler(AddressFamily af, string username)
        {
            DnsProtectionStats snap = new DnsProtectionStats();
            lock (this._statslock)
            {
                if (AddressFamily.InterNetwork == af)
                {
                    if (this._v4Stats != null)
                    {
                        this._v4Stats = this._v4Stats.UpdateSamName(username);
                        snap = this._v4Stats;
                    }
                }
                else if (AddressFamily.InterNetworkV6 == af)
                {
                    if (this._v6Stats != null)
                    {
                        this._v6Stats = this._v6Stats.UpdateSamName(username);
                        snap = this._v6Stats;
                    }
                }
            }
            if (this.DnsProtectionStatsChangedEvent != null && snap != null)
            {
                this.DnsProtectionStatsChangedEvent.Invoke(af, snap);
            }
        }
        /// <summary>
        /// Unhooks the policy and adapter events first so no callback arrives during teardown, then
        /// disposes each machine inside its own try so an IPv4 failure doesn't skip IPv6, and ends
        /// with the final NIC restore and DnsCryptProxy.KillAll.
        /// </summary>
        public void Dispose()
        {
            this._logger.LogInfo("disposing...");
            this._assetSync.NewPolicyOrProfileEvent -= ApplyPolicyAndProfile;
            this._nicWatcher.AdapterChangeEvent -= this.AdapterChangeOccurred_Callback;
            if (this._ipv4StateMachine != null)
            {
                this._ipv4StateMachine.ProtectedUserChangedEvent -= this.DnsProtectedUserChangeHandler;
                this._ipv4StateMachine.ProtectionStateChangedEvent -= this.DnsProtectionStateChangedHandler;
                this._ipv4StateMachine.DnsProtectionStatsChangedEvent -= this.DnsProtectionStatsChangedHandler;
                try
                {
                    this._ipv4StateMachine.Dispose();
                }
                catch (Exception ex)
                {
                    this._logger.LogError("Exception while disposing of IPv4 state machine: {0}", ex);
                }
            }
            if (this._ipv6StateMachine != null)
            {
                this._ipv6StateMachine.ProtectedUserChangedEvent -= this.DnsProtectedUserChangeHandler;
                this._ipv6StateMachine.ProtectionStateChangedEvent -= this.DnsProtectionStateChangedHandler;
                this._ipv6StateMachine.DnsProtectionStatsChangedEvent -= this.DnsProtectionStatsChangedHandler;
                try
                {
                    this._ipv6StateMachine.Dispose();
                }
                catch (Exception ex)
                {
                    this._logger.LogError("Exception while disposing of IPv6 state machine: {0}", ex);
                }
            }
            this._nicManager.FinalRestoreNicDefaults();
            DnsCryptProxy.KillAll();
            this._logger.LogInfo("disposal complete");
        }
        /// <summary>
        /// Returns the stored IPv4 snapshot under the stats lock; snapshots never change, so the
        /// caller may keep using it after the lock is released.
        /// </summary>
        public DnsProtectionStats GetStats4()
        {
            lock (this._statslock)
            {
                if (this._ipv4StateMachine != null)
                {
                    DnsProtectionStats stats = this._ipv4StateMachine.Stats;
                }
                return this._v4Stats;
            }
        }

        /// <summary>
        /// Same as GetStats4 for the IPv6 snapshot.
        /// </summary>
        public DnsProtectionStats GetStats6()
        {
            lock (this._statslock)
            {
                if (this._ipv6StateMachine != null)
                {
                    DnsProtectionStats stats = this._ipv6StateMachine.Stats;
                }
                return this._v6Stats;
            }
        }

        /// <summary>
        /// Called to get the combined status and metrics for all SWGs
        /// </summary>
        /// <param name="statusJson">if return value is true, this will hold the latest SWG status json. Otherwise, it will be null.</param>
        /// <param name="metricsJson">if return value is true, this will hold the latest SWG metrics json. Otherwise, it will be null.</param>
        /// <returns>true if SWG is being actively protected, false otherwise</returns>
        public bool GetSwgStatusAndMetrics(out string statusJson, out string metricsJson)
        {
            bool protectionActive = false;
            statusJson = null;
            metricsJson = null;

            lock (this._policyLock)
            {
                if (this._latestPolicy != null)
                {
                    // Protection counts as active only when the latest policy has both a non-empty
                    // device config and a non-empty org config; with no policy yet it stays
                    // inactive and both outputs stay null.
                    protectionActive = !String.IsNullOrEmpty(this._latestPolicy.SwgDeviceConfig) && !String.IsNullOrEmpty(this._latestPolicy.SwgOrgConfig);
                }
            }

            if (!protectionActive)
            {
                return false;
            }

            // The policy lock is released before this one is taken, never nested, so the JSON read
            // may pair with a policy that changed just after the check.
            lock (this._swgStatusLock)
            {
                statusJson = this._swgStatusJson;
                metricsJson = this._swgMetricsJson;
            }

            return true;
        }

        /// <summary>
        /// Replaces the whole snapshot with the one the machine sent instead of merging, so a run
        /// state or user name set earlier by the other two handlers is overwritten by whatever the
        /// machine reports.
        /// </summary>
        private void DnsProtectionStatsChangedHandler(AddressFamily af, DnsProtectionStats stats)
        {
            lock (this._statslock)
            {
                if (AddressFamily.InterNetwork == af)
                {
                    this._v4Stats = stats;
                }
                else if (AddressFamily.InterNetworkV6 == af)
                {
                    this._v6Stats = stats;
                }
            }
            if (this.DnsProtectionStatsChangedEvent != null)
            {
                this.DnsProtectionStatsChangedEvent.Invoke(af, stats);
            }
        }
        /// <summary>
        /// Empty until a Start call manages to read the framework version.
        /// </summary>
        public string GetDotNetFrameworkVersion()
        {
            return this._dotNetFrameworkVersion;
        }
        public event DnsProtectionStatsChanged DnsProtectionStatsChangedEvent;
        /// <summary>
        /// Resets only the network side: restores NIC defaults for both families, kills leftover
        /// proxies and subscribes to adapter changes. The machines themselves are started by the
        /// next policy that reaches ApplyPolicyAndProfile.
        /// </summary>
        public void Start()
        {
            if (this._startBlocked)
            {
                return;
            }
            try
            {
                // The finally clears the guard even if a step throws, so a later Start can try
                // again; IsStopped stays true in that case because it is set last.
                this._startBlocked = true;
                this._logger.LogInfo("start received; starting...");
                this._logger.LogInfo("checking .Net framework version...");
                String netVer;
                String fwkVer;
                if (DotNetVersionCheck.GetDotNetFrameworkVersion(out netVer, out fwkVer))
                {
                    this._logger.LogInfo("discovered .Net runtime {0}, and framework version {1}", netVer, fwkVer);
                    this._dotNetFrameworkVersion = fwkVer;
                }
                else
                {
                    this._logger.LogWarn("failed to extract .Net framework and runtime info");
                }

                // Done before subscribing, so adapter events only start arriving once NIC settings
                // are back to defaults and no old proxy remains.
                this._nicManager.RestoreNicDefaults(AddressFamily.InterNetwork);
                this._nicManager.RestoreNicDefaults(AddressFamily.InterNetworkV6);
                DnsCryptProxy.KillAll();
                this._nicWatcher.AdapterChangeEvent += this.AdapterChangeOccurred_Callback;
                this.IsStopped = false;
            }
            finally
            {
                this._startBlocked = false;
            }
        }
        /// <summary>
        /// Raises _stopping first so a policy arriving during shutdown skips the machines, stops
        /// each machine inside its own try so one failure doesn't block the other, and restores NIC
        /// defaults even if both throw.
        /// </summary>
        public void Stop()
        {
            this._logger.LogInfo("stop received; stopping...");
            this._stopping = true;
            this._nicWatcher.AdapterChangeEvent -= this.AdapterChangeOccurred_Callback;
            try
            {
                if (this._ipv4StateMachine != null)
                {
                    this._logger.LogDebug("stopping IPv4 dns state machine...");
                    this._ipv4StateMachine.Stop();
                    this._logger.LogDebug("IPv4 dns state machine stopped");
                }
            }
            catch (Exception ex)
            {
                this._logger.LogError("Exception while shutting down IPv4 state machine: {0}", ex);
            }
            try
            {
                if (this._ipv6StateMachine != null)
                {
                    this._logger.LogDebug("stopping IPv6 state machine...");
                    this._ipv6StateMachine.Stop();
                    this._logger.LogDebug("IPv6 dns state machine stopped");
                }
            }
            catch (Exception ex)
            {
                this._logger.LogError("Exception while shutting down IPv6 state machine: {0}", ex);
            }
            this._nicManager.FinalRestoreNicDefaults();
            this.IsStopped = true;
            this._stopping = false;
        }
        /// <summary>
        /// A null policy is ignored. Otherwise the policy is stored even while stopped, so
        /// GetSwgStatusAndMetrics sees it; a stopped machine is started with it and a running one
        /// just receives it. The profile and newlyProvisionnedProfile arguments are not used here.
        /// </summary>
        public void ApplyPolicyAndProfile(SyncResponseData policy, RoamingDeviceProfileResponseData profile, bool newlyProvisionnedProfile)
        {
            if (policy != null)
            {
                this._logger.LogInfo("updating policy...");
                lock (this._policyLock)
                {
                    this._latestPolicy = policy;
                }

                if (!this._stopping && ! this.IsStopped)
                {
                    if (this._ipv4StateMachine != null)
                    {
                        if (this._ipv4StateMachine.IsStopped)
                        {
                            this._ipv4StateMachine.Start(policy);
                        }
                        else
                        {
                            this._ipv4StateMachine.ApplyPolicy(policy);
                        }
                    }
                    if (this._ipv6StateMachine != null)
                    {
                        if (this._ipv6StateMachine.IsStopped)
                        {
                            this._ipv6StateMachine.Start(policy);
                        }
                        else
                        {
                            this._ipv6StateMachine.ApplyPolicy(policy);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Passes straight through to the NIC watcher.
        /// </summary>
        public INetworkInterface[] GetNics(out INetworkInterface[] ignoredNics)
        {
            return this._nicWatcher.GetNics(out ignoredNics);
        }
        /// <summary>
        /// Diffs the new NIC summary against the last one and resets the shared probe when anything
        /// changed, before the machines are told. Each machine then gets the active NICs of its own
        /// family as ingoing and the watcher's ignored NICs, built for that family, as outgoing.
        /// </summary>
        private void AdapterChangeOccurred_Callback()
        {
            INetworkInterface[] ignoredNics;
            INetworkInterface[] nics = this._nicWatcher.GetNics(out ignoredNics);

            NetworkConfigTelemetry nct = new NetworkConfigTelemetry(this._logger, nics);
            string changes = string.Empty;
            // With no earlier summary the whole current summary counts as the change, so the probe
            // is reset whenever that summary is non-empty.
            if (this._lastKnownNicString == null)
            {
                changes = nct.nicString;
            }
            else
            {
                changes = NetworkConfigTelemetry.GenerateVerboseDiff(nct.nicString, this._lastKnownNicString);
            }
            // The baseline is updated before the machines are notified, so the next change event
            // is diffed against this call's summary.
            this._lastKnownNicString = nct.nicString;
            if (0 < changes.Length)
            {
                this._netprobe.Reset();
            }
            if (this._ipv4StateMachine != null)
            {
                INetworkInterface[] activeNics = NicUtils.FilterForActiveNics(nics, AddressFamily.InterNetwork);
                List<NicInfo> ingoing = this._nicManager.BuildNicInfos(activeNics, AddressFamily.InterNetwork);
                List<NicInfo> outgoing = this._nicManager.BuildNicInfos(ignoredNics, AddressFamily.InterNetwork);
                this._ipv4StateMachine.AdapterChangeOccurred(ingoing.ToArray(), outgoing.ToArray());
            }
            if (this._ipv6StateMachine != null)
            {
                INetworkInterface[] activeNics = NicUtils.FilterForActiveNics(nics, AddressFamily.InterNetworkV6);
                List<NicInfo> ingoing = this._nicManager.BuildNicInfos(activeNics, AddressFamily.InterNetworkV6);
                List<NicInfo> outgoing = this._nicManager.BuildNicInfos(ignoredNics, AddressFamily.InterNetworkV6);
                this._ipv6StateMachine.AdapterChangeOccurred(ingoing.ToArray(), outgoing.ToArray());
            }
        }
        /// <summary>
        /// Delegates straight to asset sync.
        /// </summary>
        public void ForcePolicySync()
        {
            this._logger.LogDebug("forcing policy sync...");
            this._assetSync.ForceSynchronize();
        }
        /// <summary>
        /// Tells the IPv4 machine first and then the IPv6 one, skipping any machine that is null.
        /// </summary>
        public void ProtectionDisrupted()
        {
            if (this._ipv4StateMachine != null)
            {
                this._ipv4StateMachine.ProtectionDisrupted();
            }
            if (this._ipv6StateMachine != null)
            {
                this._ipv6StateMachine.ProtectionDisrupted();
            }
        }
    }
}
