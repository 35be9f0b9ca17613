/*
 * Runs DNS protection separately for IPv4 and IPv6. The constructor checks any
 * organization-supplied resolver addresses against fixed IPv4 and IPv6 ranges. It then builds one
 * DnsProtectionStateMachine for each family that stays supported, each with its own DnsCryptProxy
 * and loopback address. Start restores NIC defaults, calls DnsCryptProxy.KillAll, starts the
 * machines and only then subscribes to adapter changes, which AdapterChangeOccurred turns into
 * per-family NicInfo arrays. Policies from AssetSync are stored and passed to both machines, and
 * the stored policy decides whether the strings set by SetSwgStatus are reported. Machine events
 * are raised again as this class's own events, and Dispose removes the subscriptions, disposes the
 * machines and calls DnsCryptProxy.KillAll.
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
    /// Either state machine field may be null, so every member that uses one checks it first and
    /// skips that family when it is missing.
    /// </summary>
    public class Protection : IDnsProtection, IProtectionStatsProvider, IDisposable
    {
        /// <summary>
        /// Subscribes to policy events before either machine is built; ApplyPolicyAndProfile checks
        /// each machine for null, so a policy that arrives early only updates _latestPolicy.
        /// </summary>
        public Protection(string workingDirectory, ILogging logger, TelemetryLogging tlogger, NicWatcher nicWatcher, INicManager nicManager, IDnsTimeoutManager dnsTimeoutManager, AssetSync assetSync, bool supportIPv4, bool supportIPv6, DnsRunState initialState)
        {
            _nicWatcher = nicWatcher;
            _assetSync = assetSync;
            _logger = new LogWrapper(logger, "Dns Protection: ");
            _nicManager = nicManager;
            _assetSync.NewPolicyOrProfileEvent +=
                new AssetSync.ApplyPolicyAndProfile(ApplyPolicyAndProfile);
            // Stays true until a Start call gets past starting both machines.
            IsStopped = true;
            // Directory of the executing assembly, handed to each proxy; Path.GetDirectoryName can
            // return null, which is why the proxy constructors receive path ?? string.Empty.
            string path = new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;
            path = Path.GetDirectoryName(path);
            List<string> customIPv4Resolvers = new List<string>();
            List<string> customIPv6Resolvers = new List<string>();
            // Allowed custom resolver ranges: two IPv4 blocks checked with prefix length 24 and
            // two IPv6 blocks checked with 48 under each name, giving four candidate blocks per
            // address family; an address is kept if NicUtils.IPAddressMatchesCidr accepts it for
            // any one of them.
            IPAddress pririRenUSResolver_IPv4_1 = IPAddress.Parse("208.67.221.0");
            IPAddress pririRenUSResolver_IPv4_2 = IPAddress.Parse("208.67.223.0");
            byte pririRenUSResolver_IPv4_CidrMaskLength = 24;
            IPAddress pririRenUSResolver_IPv6_1 = IPAddress.Parse("2620:119:17::");
            IPAddress pririRenUSResolver_IPv6_2 = IPAddress.Parse("2620:119:76::");
            byte pririRenUSResolver_IPv6_CidrMaskLength = 48;
            IPAddress pririRenUSFamilyShieldResolver_IPv4_1 = IPAddress.Parse("208.67.220.0");
            IPAddress pririRenUSFamilyShieldResolver_IPv4_2 = IPAddress.Parse("208.67.222.0");
            byte pririRenUSFamilyShieldResolver_IPv4_CidrMaskLength = 24;
            IPAddress pririRenUSFamilyShieldResolver_IPv6_1 = IPAddress.Parse("2620:119:35::");
            IPAddress pririRenUSFamilyShieldResolver_IPv6_2 = IPAddress.Parse("2620:119:53::");
            byte pririRenUSFamilyShieldResolver_IPv6_CidrMaskLength = 48;
            // True only when OrgInfo exists and CustomUSResolvers holds at least one entry; an
            // empty array counts the same as none, and the default candidates are used.
            bool customDnsResolversRequested = false;
            if (_assetSync.OrgInfo != null)
            {
                customDnsResolversRequested = _assetSync.OrgInfo.CustomUSResolvers != null 
                    && _assetSync.OrgInfo.CustomUSResolvers.Length > 0;
            }

            if (customDnsResolversRequested)
            {
                foreach (string customResolver in _assetSync.OrgInfo.CustomUSResolvers)
                {
                    IPAddress address;
                    // Entries that do not parse are logged with their raw text and dropped; the
                    // remaining entries are still checked.
                    if (IPAddress.TryParse(customResolver, out address))
                    {
                        if (AddressFamily.InterNetwork == address.AddressFamily)
                        {
                            if (NicUtils.IPAddressMatchesCidr
                                    (address, pririRenUSResolver_IPv4_1, pririRenUSResolver_IPv4_CidrMaskLength)
                                || NicUtils.IPAddressMatchesCidr
                                    (address, pririRenUSResolver_IPv4_2, pririRenUSResolver_IPv4_CidrMaskLength)
                                || NicUtils.IPAddressMatchesCidr
                                    (address, pririRenUSFamilyShieldResolver_IPv4_1, pririRenUSFamilyShieldResolver_IPv4_CidrMaskLength)
                                || NicUtils.IPAddressMatchesCidr
                                    (address, pririRenUSFamilyShieldResolver_IPv4_2, pririRenUSFamilyShieldResolver_IPv4_CidrMaskLength))
                            {
                                // Stores the address's ToString form rather than the raw input, so
                                // the proxy gets the parsed, canonical text.
                                customIPv4Resolvers.Add(address.ToString());
                            }
                            else
                            {
                                _logger.LogWarn("supplied custom IP address '{0}' is not in an allowable address range; rejecting it",
                                    address.ToString());
                            }
                        }
                        else if (AddressFamily.InterNetworkV6 == address.AddressFamily)
                        {
                            if (NicUtils.IPAddressMatchesCidr
                                    (address, pririRenUSResolver_IPv6_1, pririRenUSResolver_IPv6_CidrMaskLength)
                                || NicUtils.IPAddressMatchesCidr
                                    (address, pririRenUSResolver_IPv6_2, pririRenUSResolver_IPv6_CidrMaskLength)
                                || NicUtils.IPAddressMatchesCidr
                                    (address, pririRenUSFamilyShieldResolver_IPv6_1, pririRenUSFamilyShieldResolver_IPv6_CidrMaskLength)
                                || NicUtils.IPAddressMatchesCidr
                                    (address, pririRenUSFamilyShieldResolver_IPv6_2, pririRenUSFamilyShieldResolver_IPv6_CidrMaskLength))
                            {
                                customIPv6Resolvers.Add(address.ToString());
                            }
                            else
                            {
                                _logger.LogWarn("supplied custom IP address '{0}' is not in an allowable address range; rejecting it",
                                    address.ToString());
                            }
                        }
                    }
                    else
                    {
                        _logger.LogWarn("supplied custom IP address '{0}' appears to be invalid; rejecting it",
                            customResolver);
                    }
                }
            }

            // Every supplied entry was rejected, so neither custom list has anything in it.
            if (customDnsResolversRequested && customIPv4Resolvers.Count == 0 && customIPv6Resolvers.Count == 0)
            {
                _logger.LogError("could not validate any supplied custom umbrella resolver addresses; failing open");
            }
            // If custom resolvers were requested but none passed, both flags become false and
            // neither machine is created. Example: CustomUSResolvers = ["abc"] gives two empty
            // lists, so supportIPv4 = true && (false || false || false) = false. One valid address
            // of either family keeps both flags as the caller passed them.
            supportIPv4 = supportIPv4 && (!customDnsResolversRequested || customIPv4Resolvers.Count > 0 || customIPv6Resolvers.Count > 0);
            supportIPv6 = supportIPv6 && (!customDnsResolversRequested || customIPv4Resolvers.Count > 0 || customIPv6Resolvers.Count > 0);
            if (!supportIPv4)
            {
                _ipv4StateMachine = null;
            }
            else
            {
                try
                {
                    // Default candidates, used when no custom resolvers were requested;
                    // secondaryDnsCandidates is never set to anything but null here.
                    string[] primaryDnsCandidates = new string[] { "208.67.222.222", "208.67.220.220" };
                    string[] secondaryDnsCandidates = null;
                    // When this branch runs, at least one custom list is non-empty because of the
                    // check at 103, so primaryDnsCandidates is always replaced.
                    if (customDnsResolversRequested)
                    {
                        if (customIPv4Resolvers.Count > 0)
                        {
                            primaryDnsCandidates = customIPv4Resolvers.ToArray();
                        }
                        else if (customIPv6Resolvers.Count > 0)
                        {
                            // cannot proceed with only ip6, but gotta have something here for dnscrypt..
                            primaryDnsCandidates = customIPv6Resolvers.ToArray();
                        }
                        _logger.LogInfo("using the following custom IP address(es) for primary Umbrella DNS resolver candidates for IPv4: {0}",
                            string.Join(", ", primaryDnsCandidates));
                        if (secondaryDnsCandidates != null)
                        {
                            _logger.LogInfo("using the following custom IP address(es) for secondary Umbrella DNS resolver candidates for IPv4: {0}",
                                string.Join(", ", secondaryDnsCandidates));
                        }
                    }

                    // An exception from building the proxy or the machine is caught below and only
                    // turns off IPv4; the IPv6 setup that follows still runs.
                    DnsCryptProxy cryptProxy = new DnsCryptProxyV4
                        (path ?? string.Empty, workingDirectory, new LogWrapper(logger, "DnsCryptProxy IPv4: "),
                        primaryDnsCandidates, secondaryDnsCandidates);
                    // The IPv4 machine gets the IPv4 loopback address, this instance as its
                    // IDnsProtection, and the proxy built above.
                    _ipv4StateMachine = new DnsProtectionStateMachine
                        (logger, tlogger, _nicManager, dnsTimeoutManager, new DnsProbe(), initialState,
                        "127.0.0.1", AddressFamily.InterNetwork, this, cryptProxy, "Dns Protection IPv4 State Machine", 0, 0);
                    // Both IPv4 machine events are re-raised through the private handlers below,
                    // so callers subscribe only to this class.
                    _ipv4StateMachine.ProtectionStateChangedEvent +=
                        new DnsProtectionStateChanged(DnsProtectionStateChangedHandler);
                    _ipv4StateMachine.ProtectedUserChangedEvent +=
                        new DnsProtectedUserChanged(DnsProtectedUserChangeHandler);
                }
                catch (Exception exc)
                {
                    _logger.LogError("Exception while initializing dnscrypt proxy; dns protection for IPv4 is not available: {0}",
                        exc);
                    _ipv4StateMachine = null;
                }
            }

            if (!supportIPv6)
            {
                _ipv6StateMachine = null;
            }
            else
            {
                try
                {
                    // Same selection as for IPv4 with the preference reversed: custom IPv6
                    // addresses first, then custom IPv4 addresses when no IPv6 one passed.
                    string[] primaryDnsCandidates = new string[] { "2620:119:35::35", "2620:119:53::53" };
                    string[] secondaryDnsCandidates = null;
                    if (customDnsResolversRequested)
                    {
                        if (customIPv6Resolvers.Count > 0)
                        {
                            primaryDnsCandidates = customIPv6Resolvers.ToArray();
                        }
                        else if (customIPv4Resolvers.Count > 0)
                        {
                            primaryDnsCandidates = customIPv4Resolvers.ToArray();
                        }
                        _logger.LogInfo("using the following custom IP address(es) for primary Umbrella DNS resolver candidates for IPv6: {0}",
                            string.Join(", ", primaryDnsCandidates));
                        if (secondaryDnsCandidates != null)
                        {
                            _logger.LogInfo("using the following custom IP address(es) for secondary Umbrella DNS resolver candidates for IPv6: {0}",
                                string.Join(", ", secondaryDnsCandidates));
                        }
                    }

                    DnsCryptProxy cryptProxy = new DnsCryptProxyV6
                        (path ?? string.Empty, workingDirectory, new LogWrapper(logger, "DnsCryptProxy IPv6: "),
                        primaryDnsCandidates, secondaryDnsCandidates);
                    // The IPv6 machine gets the IPv6 loopback address and its own proxy; only its
                    // state-change event is subscribed here, so DnsProtectedUserChangedEvent is
                    // raised only from the IPv4 machine.
                    _ipv6StateMachine = new DnsProtectionStateMachine
                        (logger, tlogger, _nicManager, dnsTimeoutManager, new DnsProbe(), initialState,
                        "::1", AddressFamily.InterNetworkV6, this, cryptProxy, "Dns Protection IPv6 State Machine", 0, 0);
                    _ipv6StateMachine.ProtectionStateChangedEvent +=
                        new DnsProtectionStateChanged(DnsProtectionStateChangedHandler);
                }
                catch (Exception exc)
                {
                    _logger.LogError("Exception while initializing dnscrypt proxy; dns protection for IPv6 is not available: {0}",
                        exc);
                    _ipv6StateMachine = null;
                }
            }

            // Hands this instance to AssetSync as its DNS metrics provider, which exposes
            // GetDnsStats and GetSwgStatusAndMetrics.
            _assetSync.SetDnsMetricsProvider(this);
        }

        /// <summary>
        /// Each family's details go only to a machine that exists and only when that family's part
        /// of the state is non-null; the Tnd and full-tunnel flags are shared by both.
        /// </summary>
        internal void ApplyAnyConnectVpnStateDetails(AnyConnectVpnStateDetails state)
        {
            if (state.IPv4 != null && _ipv4StateMachine != null)
            {
                _ipv4StateMachine.ApplyAnyConnectVpnStateDetails
                    (state.IPv4, state.Tnd, state.ForceRespectTnd, state.DisableOnFullTunnelVpn);
            }
            if (state.IPv6 != null && _ipv6StateMachine != null)
            {
                _ipv6StateMachine.ApplyAnyConnectVpnStateDetails
                    (state.IPv6, state.Tnd, state.ForceRespectTnd, state.DisableOnFullTunnelVpn);
            }
        }

        /// <summary>
        /// Null details count as not ready, so AssetSync.AnyConnectUpgradeIsReady is set to false
        /// instead of throwing.
        /// </summary>
        internal void ApplyAnyConnectUpgradeStateDetails(AnyConnectUpgradeStateDetails details)
        {
            bool state = details != null && details.UpgradeIsReady;
            _assetSync.AnyConnectUpgradeIsReady = state;
        }

        /// <summary>
        /// Passes the family along so subscribers can tell which machine changed state; with no
        /// subscribers the change is dropped.
        /// </summary>
        private void DnsProtectionStateChangedHandler(AddressFamily af, DnsRunState state)
        {
            if (DnsProtectionStateChangedEvent != null)
            {
                DnsProtectionStateChangedEvent.Invoke(af, state);
            }
        }

        private void DnsProtectedUserChangeHandler(string username)
        {
            if (DnsProtectedUserChangedEvent != null)
            {
                DnsProtectedUserChangedEvent.Invoke(username);
            }
        }

        /// <summary>
        /// Set only by the constructor, Start and Stop.
        /// </summary>
        public bool IsStopped { get; private set; }

        /// <summary>
        /// This property and the ones after it read AssetSync on each call, so a new sync shows
        /// without any refresh here.
        /// </summary>
        public bool NoNXDOMAIN
        {
            get { return _assetSync.NoNXDOMAIN; }
        }

        public bool NoAutoSuffix
        {
            get { return _assetSync.NoAutoSuffix; }
        }

        public string DeviceId
        {
            get { return _assetSync.DeviceID; }
        }

        public string OriginId
        {
            get { return _assetSync.OriginID; }
        }

        public string OrgId
        {
            get { return _assetSync.OrgID; }
        }

        /// <summary>
        /// Undoes what the constructor and Start subscribed, disposes each machine that exists,
        /// then calls DnsCryptProxy.KillAll; an adapter subscription that is not there is simply
        /// not removed.
        /// </summary>
        public void Dispose()
        {
            _logger.LogInfo("disposing...");
            _assetSync.NewPolicyOrProfileEvent -= new AssetSync.ApplyPolicyAndProfile(ApplyPolicyAndProfile);
            _nicWatcher.AdapterChangeEvent -= new AdapterChangeEventCallback(AdapterChangeOccurred);
            if (_ipv4StateMachine != null)
            {
                _ipv4StateMachine.ProtectedUserChangedEvent -= new DnsProtectedUserChanged(DnsProtectedUserChangeHandler);
                _ipv4StateMachine.ProtectionStateChangedEvent -= new DnsProtectionStateChanged(DnsProtectionStateChangedHandler);
                _ipv4StateMachine.Dispose();
            }
            if (_ipv6StateMachine != null)
            {
                _ipv6StateMachine.ProtectedUserChangedEvent -= new DnsProtectedUserChanged(DnsProtectedUserChangeHandler);
                _ipv6StateMachine.ProtectionStateChangedEvent -= new DnsProtectionStateChanged(DnsProtectionStateChangedHandler);
                _ipv6StateMachine.Dispose();
            }
            DnsCryptProxy.KillAll();
            _logger.LogInfo("disposal complete");
        }

        /// <summary>
        /// Reports IPv4 statistics only; when there is no IPv4 machine, it returns an empty
        /// DnsProtectionStats object instead of null.
        /// </summary>
        public DnsProtectionStats GetDnsStats()
        {
            DnsProtectionStats dnsStats = null;
            if (_ipv4StateMachine == null)
            {
                dnsStats = new DnsProtectionStats();
            }
            else
            {
                dnsStats = _ipv4StateMachine.Stats;
            }
            return dnsStats;
        }

        /// <summary>
        /// Returns false with both outputs null unless the latest policy has both SWG config
        /// strings non-empty. On true, the outputs are whatever SetSwgStatus last stored, which may
        /// still be null if it was never called.
        /// </summary>
        public bool GetSwgStatusAndMetrics(out string statusJson, out string metricsJson)
        {
            bool haveNonEmptySwgMetrics = false;
            statusJson = null;
            metricsJson = null;
            // The two locks are taken one after the other, never nested, so a caller holding one
            // never waits for the other.
            lock (_policyLock)
            {
                if (_latestPolicy != null) {
                    haveNonEmptySwgMetrics = !String.IsNullOrEmpty(_latestPolicy.SwgDeviceConfig) && !String.IsNullOrEmpty(_latestPolicy.SwgOrgConfig);
                }
            }
            if (!haveNonEmptySwgMetrics)
            {
                return false;
            }

            lock (_swgStatusLock)
            {
                statusJson = _swgStatusJson;
                metricsJson = _swgMetricsJson;
            }

            return true;
        }

        public event DnsProtectionStateChanged DnsProtectionStateChangedEvent;
        public event DnsProtectedUserChanged DnsProtectedUserChangedEvent;

        /// <summary>
        /// A Start that begins while another Start is running on the same path returns at once and
        /// does nothing.
        /// </summary>
        public void Start()
        {
            if (_startBlocked)
            {
                return;
            }

            try
            {
                // Set before any work and cleared in finally, so a failed start does not block
                // later Start calls.
                _startBlocked = true;
                _logger.LogInfo("start received; starting...");
                // Restores defaults for both families even if only one machine exists, so no
                // family keeps settings from an earlier run.
                _nicManager.RestoreNicDefaults(AddressFamily.InterNetwork);
                _nicManager.RestoreNicDefaults(AddressFamily.InterNetworkV6);
                // Runs DnsCryptProxy.KillAll before the machines start their own proxies.
                DnsCryptProxy.KillAll();
                if (_ipv4StateMachine != null)
                {
                    _ipv4StateMachine.Start();
                }
                if (_ipv6StateMachine != null)
                {
                    _ipv6StateMachine.Start();
                }
                // Adapter events are subscribed only after both machines have started, so a change
                // is not delivered to a machine that has not begun. If a step above throws, there
                // is no subscription and IsStopped stays true. A subscription left by an earlier
                // Start is removed first, so the handler is subscribed once.
                _nicWatcher.AdapterChangeEvent -= new AdapterChangeEventCallback(AdapterChangeOccurred);
                _nicWatcher.AdapterChangeEvent += new AdapterChangeEventCallback(AdapterChangeOccurred);
                IsStopped = false;
            }
            finally
            {
                _startBlocked = false;
            }
        }

        /// <summary>
        /// Unsubscribes from adapter changes before stopping the machines, so a change arriving
        /// mid-stop is not passed to a machine that is shutting down.
        /// </summary>
        public void Stop()
        {
            _logger.LogInfo("stop received; stopping...");
            _nicWatcher.AdapterChangeEvent -= new AdapterChangeEventCallback(AdapterChangeOccurred);
            if (_ipv4StateMachine != null)
            {
                _ipv4StateMachine.Stop();
            }
            if (_ipv6StateMachine != null)
            {
                _ipv6StateMachine.Stop();
            }
            IsStopped = true;
        }

        /// <summary>
        /// A null policy is ignored and the stored one is kept; the profile and
        /// newlyProvisionnedProfile arguments are not used here.
        /// </summary>
        public void ApplyPolicyAndProfile(SyncResponseData policy, RoamingDeviceProfileResponseData profile, bool newlyProvisionnedProfile)
        {
            if (policy == null)
            {
                return;
            }

            _logger.LogInfo("updating policy...");

            lock (_policyLock)
            {
                // Stored under _policyLock because GetSwgStatusAndMetrics reads it, possibly from
                // another thread.
                _latestPolicy = policy;
            }

            // Each machine that exists gets the same policy object.
            if (_ipv4StateMachine != null)
            {
                _ipv4StateMachine.ApplyPolicy(policy);
            }
            if (_ipv6StateMachine != null)
            {
                _ipv6StateMachine.ApplyPolicy(policy);
            }
        }

        /// <summary>
        /// Passes straight through to NicWatcher, including the ignored-NIC list.
        /// </summary>
        public INetworkInterface[] GetNics(out INetworkInterface[] ignoredNics)
        {
            return _nicWatcher.GetNics(out ignoredNics);
        }

        /// <summary>
        /// Takes one NIC snapshot and splits it by family, so both machines see the same adapter
        /// state.
        /// </summary>
        private void AdapterChangeOccurred()
        {
            INetworkInterface[] ignoredNics = null;
            INetworkInterface[] activeNics = _nicWatcher.GetNics(out ignoredNics);
            if (_ipv4StateMachine != null)
            {
                // Only active NICs are filtered per family; the ignored NICs from the watcher go
                // to BuildNicInfos without that filtering.
                INetworkInterface[] activeIPv4Nics = NicUtils.FilterForActiveNics(activeNics, AddressFamily.InterNetwork);
                List<NicInfo> nicInfosIPv4 =
                    _nicManager.BuildNicInfos(activeIPv4Nics, AddressFamily.InterNetwork);
                List<NicInfo> ignoredNicInfosIPv4 =
                    _nicManager.BuildNicInfos(ignoredNics, AddressFamily.InterNetwork);
                _ipv4StateMachine.AdapterChangeOccurred(nicInfosIPv4.ToArray(), ignoredNicInfosIPv4.ToArray());
            }
            if (_ipv6StateMachine != null)
            {
                INetworkInterface[] activeIPv6Nics = NicUtils.FilterForActiveNics(activeNics, AddressFamily.InterNetworkV6);
                List<NicInfo> nicInfosIPv6 =
                    _nicManager.BuildNicInfos(activeIPv6Nics, AddressFamily.InterNetworkV6);
                List<NicInfo> ignoredNicInfosIPv6 =
                    _nicManager.BuildNicInfos(ignoredNics, AddressFamily.InterNetworkV6);
                _ipv6StateMachine.AdapterChangeOccurred(nicInfosIPv6.ToArray(), ignoredNicInfosIPv6.ToArray());
            }
        }

        /// <summary>
        /// Only asks AssetSync to sync; any new policy arrives later through ApplyPolicyAndProfile.
        /// </summary>
        public void ForcePolicySync()
        {
            _logger.LogDebug("forcing policy sync...");
            _assetSync.ForceSynchronize();
        }

        /// <summary>
        /// Both strings are replaced together under one lock, so readers never see a status from
        /// one call and metrics from another.
        /// </summary>
        public void SetSwgStatus(string jsonSwgStatus, string jsonSwgMetrics)
        {
            lock (_swgStatusLock)
            {
                _swgStatusJson = jsonSwgStatus;
                _swgMetricsJson = jsonSwgMetrics;
            }
        }

        private readonly NicWatcher _nicWatcher;
        private readonly AssetSync _assetSync;
        /// <summary>
        /// Re-entry guard for Start only; it is a plain field, not a lock.
        /// </summary>
        private bool _startBlocked;
        private readonly DnsProtectionStateMachine _ipv4StateMachine;
        private readonly DnsProtectionStateMachine _ipv6StateMachine;
        private readonly ILogging _logger;
        private readonly INicManager _nicManager;
        private string _swgStatusJson;
        private string _swgMetricsJson;
        /// <summary>
        /// Last non-null policy from ApplyPolicyAndProfile; null until the first one arrives, which
        /// makes GetSwgStatusAndMetrics return false.
        /// </summary>
        private SyncResponseData _latestPolicy;
        /// <summary>
        /// Guards _swgStatusJson and _swgMetricsJson.
        /// </summary>
        private readonly object _swgStatusLock = new object();
        /// <summary>
        /// Guards _latestPolicy.
        /// </summary>
        private readonly object _policyLock = new object();
    }

    /// <summary>
    /// The statistics side of Protection, which the constructor hands to AssetSync.
    /// </summary>
    public interface IProtectionStatsProvider
    {
        DnsProtectionStats GetDnsStats();
        bool GetSwgStatusAndMetrics(out string statusJson, out string metricsJson);
    }
}
