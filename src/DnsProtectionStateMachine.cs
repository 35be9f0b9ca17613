using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.ServiceModel;
using System.Threading;
using System.Timers;

namespace Core
{
    /// <summary>
    /// Decides, for one address family, whether DNS goes through the local proxy (Encrypted or
    /// Protected) or stays on the adapters' default settings. Almost all state changes run on the
    /// single work thread; public entry points only record inputs, raise _networkChanged and queue
    /// a "monitor system" task.
    /// </summary>
    public class DnsProtectionStateMachine
    {

        // Domain to probe to with DNS setting to determine if we are behind a VA, etc.
        private const String ProbeDomain = "debug.pririren.com";
        public const String EncryptedProbeDomain = "encrypted.debug.pririren.com";
        public const String TransparentProbeDomain = "transparent.debug.pririren.com";

        // The number of failures to allow before falling back to localhost
        private const int MaxProbeFailures = 2;

        /// <summary>
        /// Interval in seconds for controlling the rate of probes when performing a state transition or
        /// when misconfiguration is detected.
        /// </summary>
        public const ushort DefaultProxyRetryInterval = 2;

        /// <summary>
        /// Interval in seconds for controlling the rate of probes when not actively seeking to move
        /// to a new state.
        /// </summary>
        public const ushort DefaultProxyOkInterval = 30;

        /// <summary>
        /// Every probe, adapter filter and NIC call in this instance is limited to this family. A
        /// separate instance handles the other stack.
        /// </summary>
        private readonly AddressFamily _addressFamily;
        private readonly String _localhostIpAddress;
        private readonly ILogging _logger;

        /// <summary>Object of class ManagedTimer used for this class's DNS network check loop</summary>
        private readonly ManagedTimer _monitorTimer;
        private readonly IDnsProtection _owner;
        private readonly List<String> _whitelistLines = new List<String>();
        /// <summary>
        /// This reference can be swapped for a proxy of the other generation (BuildGen1/BuildGen2)
        /// inside ScheduledUpdateProxyState. Code that caches it elsewhere would keep the stopped
        /// instance.
        /// </summary>
        public IDnsCryptProxy _proxy;
        private readonly ITelemetryLogging _tlogger;

        /** Random number generator */
        private readonly Random _probeIdGenerator = new Random(DateTime.UtcNow.Millisecond);

        public readonly WorkThread _workThread;

        /// <summary>
        /// Starts as true so the first failed resolver check is logged once at debug level. Later
        /// failures are logged at trace level.
        /// </summary>
        private bool _systemResolversAreResponding = true; // assume they are
        private SyncResponseData _currentPolicy; // current policy
        private DnsRunState _currentState; //  current run state
        private uint _encryptedProbeFailureCount;
        private bool _failedARecordCheck;
        private bool _failedAAAARecordCheck;
        /// <summary>
        /// Any value other than NotForced sends the NICs to default DNS and the target state to
        /// FailOpen. It is cleared only by a state machine reset or by a unicast address change.
        /// </summary>
        private ForceOpenReason _forceOpen;
        
        // Disabling
        private bool _disabledOnCustomerTrustedNetwork;
        private bool _disabledOnCalranexTrustedNetwork;
        private bool _disabledOnAnyConnectFullTunnel;
        
        // Locks for class members that can be accessed in multiple threads
        private readonly object _startlock = new object();
        /// <summary>
        /// Guards _isStopped and _stats, which are read from other threads. Work-thread-only fields
        /// do not take this lock.
        /// </summary>
        private readonly object _lock = new object();
        private bool _isStopped;

        private NetworkDiscoveryResults _lastDiscoveryResults;
        private DateTime _lastProbeTimestamp = DateTime.MinValue;
        private DnsProtectionStats _stats;
        private DateTime _lastCustomerNetworkCheck = DateTime.MinValue;
        // Do custom network probe every 5 minutes (300,000 millliseconds) regardless of probe interval
        private const uint ARecordCheckIntervalSeconds = 600;
        /// <summary>
        /// The comment above says 5 minutes: 1000 * 60 * 5 = 300,000 ms.
        /// ARecordCheckIntervalSeconds is a separate value.
        /// </summary>
        private uint _customerNetworkCheckIntervalMilli = 1000 * 60 * 5;
        private DateTime _lastAAndAAAARecordCheckTime = DateTime.MinValue;
        private DateTime _lastARecordCheck = DateTime.MinValue;
        /// <summary>
        /// Set from other threads to ask the work thread to abandon the current probe or search.
        /// Long probe loops check it after each network call, and ScheduledMonitorSystemHelper
        /// clears it on entry.
        /// </summary>
        private bool _networkChanged;
        /// <summary>
        /// Written by the work thread (ScheduledApplyPolicy) and by Start. It becomes
        /// _currentPolicy only after a full pass through ScheduledUpdateStateMetrics.
        /// </summary>
        private volatile SyncResponseData _pendingPolicy;
        /// <summary>
        /// Null until Start, so the first adapter comparison always sees a change.
        /// </summary>
        private NicInfo[] _previousNics;
        private NicInfo[] _previousIgnored;
        private ushort _probeIntervalSec;
        private uint _protectedProbeFailureCount;
        private readonly List<string> _requiredResolvers = new List<string>();
        private readonly List<string> _excludedResolvers = new List<string>();
        private readonly List<string> _additionalWhitelistEntries = new List<string>();
        private volatile bool _stopping = false;
        /// <summary>
        /// Greater than zero while a monitor pass is running. The timer handler reads it so that it
        /// does not pile extra passes onto the queue.
        /// </summary>
        private volatile int _systemMonitorCount = 0;
        public event DnsProtectionStateChanged ProtectionStateChangedEvent;
        public event DnsProtectedUserChanged ProtectedUserChangedEvent;
        public event DnsProtectionStatsChanged DnsProtectionStatsChangedEvent;
        private DnsRunState _targetState;
        /// <summary>
        /// Encrypted unless the ForceTransparent flag is set. A reset returns _targetState to this
        /// value.
        /// </summary>
        private readonly DnsRunState _initialState;
        /// <summary>
        /// Makes the "no active adapters" warning log only on the first abort in a row. Later
        /// aborts log at trace level.
        /// </summary>
        private bool _lastProbeAbortedDueToNoActiveAdapters = false;
        private readonly INicManager _nicManager;
        private readonly IDnsProbe _dnsProbe;
        private readonly Object _monitorCompleteNotifier = new Object();
        private bool _onCalranexTnd = false;
        private bool _forceRespectCalranexTnd = false;
        private bool _anyConnectFullTunnelVpnIsActive = false;
        private bool _forceDisableOnACFullTunnel = false;
        private bool _initialSyncAfterProbeComplete = false;
        /// <summary>
        /// User identity seen on the previous pass. A change in the GUID or UPN forces network
        /// discovery.
        /// </summary>
        private string _prevUserGuid = string.Empty;
        private string _prevUserUPN = string.Empty;
        private string _username = string.Empty;
        private string _lanIp = string.Empty;
        private string _cachedIdentity = string.Empty;
        private readonly INetworkChecker _networkChecker;
        /// <summary>
        /// Null means no resolver has been chosen yet, so ScheduledSelectOdnsResolver will probe
        /// the candidates. A reset sets it back to null.
        /// </summary>
        private string _odnsResolver = null;
        private string _preferredOdnsResolver;
        /// <summary>
        /// Counts selection rounds where no candidate answered and the round was not interrupted.
        /// At 3 the first primary candidate is pinned until the next reset.
        /// </summary>
        private int _odnsResolverProbeFailureCount = 0;
        private readonly IDnsTimeoutManager _dnsTimeoutManager;
        /// <summary>
        /// Set when a reset was aborted because Pulse was busy or the NIC restore failed. The next
        /// pass then retries the reset even without a new request.
        /// </summary>
        private bool _pendingStateMachineReset = false;
        private readonly OrgInfoData _orgInfo;
        private readonly ConfigData _config;
        private volatile bool _dns64Detected = false;
        /// <summary>
        /// Consecutive A/AAAA verification failures. Protection is suspended only after more than
        /// MaxProbeFailures + 1 of them, which is 4 or more with MaxProbeFailures = 2.
        /// </summary>
        private int _sequentialInterferenceDetections = 0;
        private bool _networkStackIsAvailable = true; // Assume it is
        /// <summary>
        /// Feeds the SuppressWarnings stat. It is true after a customer probe success or an
        /// PririRen probe response, and a reset clears it.
        /// </summary>
        private bool _publicUmbrellaResolversWereSeen = false;

        // One-shot values derived from an AnyConnect config change event.
        private AnyConnectVpnConfig _latestVpnState = null;  // Cached copy of the latest AnyConnect state change event.
        /// <summary>
        /// Kept so a new event can be compared with the last config applied. Only
        /// ScheduledApplyAnyConnectVpnStateDetails replaces it, and it never sets it back to null.
        /// </summary>
        private AnyConnectVpnConfig _appliedVpnState = null; // Most recent configuration change we have applied to work thread processing.
        private object _vpnStateLock = new object();
        private string _previousAnyConnectVpnState = string.Empty;

        #region nested class

        /// <summary>
        /// Result of one discovery round. It is a plain mutable object that is published to
        /// _lastDiscoveryResults and to the owner after the round finishes.
        /// </summary>
        public class NetworkDiscoveryResults
        {

            // is TRUE if one or more probes received a VA redirection
            public bool behindVa;

            public bool gotEncryptedResponse;
            public bool gotLocalResponse;
            public bool gotProtectedResponse;

            /** TRUE if an OrigindId match was found on either localhost or at least two other public resolvers */
            public bool onTrustedNetwork;

            // is TRUE if one or more probes responded from an PririRen server
            public bool pririRenRespondedEncrypted;

            public bool pririRenRespondedProtected;

            /** Telemetry data and identifiers */
            public String bundleId = String.Empty;

            public String originId = String.Empty;
            public int probeGroupId;

            // The organization id for this network we detected in the probe response.  Will be different than the local
            // organzation id when behind VA.
            public String effectiveOrgId;
        }

        /// <summary>
        /// One AnyConnect config event. The fields arrive together even when only one of them
        /// actually changed.
        /// </summary>
        private class AnyConnectVpnConfig
        {
            public AnyConnectVpnState details;
            public string calranexTnd;
            public bool forceRespectCTnd;
            public bool forceDisableOnFullTunnel;
        }

        /// <summary>
        /// Shared state between the work thread and one resolver-probe thread. The volatile flags
        /// are written by the probe thread and polled by the work thread.
        /// </summary>
        private class OdnsResolverSearchInfo
        {
            public readonly String target;
            public readonly ushort targetPort;
            public readonly IDnsProbe probe;
            public readonly ILogging logger;
            public volatile bool isOdnsResolver;
            public volatile bool responded;

            public OdnsResolverSearchInfo(ILogging logger, IDnsProbe probe, String targetAddress, ushort targetPort)
            {
                this.logger = logger;
                target = targetAddress;
                this.targetPort = targetPort;
                this.probe = probe;
                isOdnsResolver = false;
                responded = false;
            }
        }

        #endregion

        #region construct/destruct

        /// <summary>
        /// The work thread is started here, but the monitor timer only starts in Start. The object
        /// begins stopped, with its state Reserved.
        /// </summary>
        public DnsProtectionStateMachine(ILogging logger, ITelemetryLogging tlogger, INicManager nicManager, IDnsTimeoutManager dnsTimeoutManager, IDnsProbe dnsProbe, INetworkChecker networkChecker, OrgInfoData orgInfo, ConfigData config, String localHostIPAddress, AddressFamily af, IDnsProtection owner, IDnsCryptProxy proxyToManage, String name, ushort probeSuccessInterval, ushort probeRetryInterval)
        {
            _logger = new LogWrapper(logger, name + ": ");
            _networkChecker = networkChecker;
            _tlogger = tlogger;
            _orgInfo = orgInfo;
            _config = config;
            _workThread = new WorkThread(_logger, name + " work thread");
            _localhostIpAddress = localHostIPAddress;
            _addressFamily = af;
            _owner = owner;
            _systemMonitorCount = 0;
            _stopping = false;
            _nicManager = nicManager;
            _dnsProbe = dnsProbe;
            _initialSyncAfterProbeComplete = false;
            _prevUserGuid = string.Empty;
            _prevUserUPN = string.Empty;
            _username = string.Empty;
            _proxy = proxyToManage;
            _odnsResolver = null;
            _odnsResolverProbeFailureCount = 0;
            _dnsTimeoutManager = dnsTimeoutManager;
            _pendingStateMachineReset = false;
            _lanIp = string.Empty;
            _networkStackIsAvailable = true;

            // Throws if the proxy has no primary candidates. Index 0 is also the fallback resolver
            // when every probe fails.
            _preferredOdnsResolver = _proxy.OdnsResolverPrimaryCandidates[0];
            _dns64Detected = false;
            _previousNics = null; // to trigger NIC change
            _previousIgnored = null;
            _onCalranexTnd = false;
            _forceRespectCalranexTnd = false;

            _initialState = DnsRunState.Encrypted;
            if (Flags.GetFlags(_logger).ForceTransparentIsSet)
            {
                _initialState = DnsRunState.Protected;
            }

            _targetState = DnsRunState.Encrypted; // assume we're going to become at least encrypted
            _currentState = DnsRunState.Reserved; // but currently we are reserved
            _lastProbeTimestamp = DateTime.MinValue;
            _anyConnectFullTunnelVpnIsActive = false;
            _forceDisableOnACFullTunnel = false;
            _publicUmbrellaResolversWereSeen = false;

            // The thread must be running before anything can be scheduled. Scheduled monitor
            // passes return early while IsStopped is true.
            _workThread.Start();

            // The 5 s tick only queues a pass. The actual probe rate is limited by
            // _probeIntervalSec inside the pass.
            _monitorTimer = new ManagedTimer
            {
                AutoReset = true,
                Interval = 5000
            };
            _monitorTimer.Elapsed += (sender, arguments) => MonitorTimerElapsed(sender, arguments);

            _stats = new DnsProtectionStats(_currentState, String.Empty, String.Empty, String.Empty, String.Empty, String.Empty, String.Empty, 
                true, false, false, false, false, false, 
                _orgInfo.SuppressWarningsUntilUmbrellaIsAvailable
                );

            // Zero means "use the default": 30 s between probes when things are OK, and 2 s while
            // retrying.
            ProxyOkInterval = probeSuccessInterval == 0 ? DefaultProxyOkInterval : probeSuccessInterval;
            ProxyRetryInterval = probeRetryInterval == 0 ? DefaultProxyRetryInterval : probeRetryInterval;

            LogTelemetry(new InitialStateAppliedTelemetry(DnsRunState.Reserved).ToString());
            // Set last, so that any pass queued before Start returns at once.
            IsStopped = true;
        }
        #endregion

        #region properties

        public ushort ProxyRetryInterval { get; private set; }

        public ushort ProxyOkInterval { get; private set;  }

        /// <summary>
        /// Returns the current stats object under the lock. ScheduledUpdateStateMetrics replaces
        /// the object instead of changing it, so callers hold a fixed snapshot.
        /// </summary>
        public DnsProtectionStats Stats
        {
            get
            {
                Monitor.Enter(_lock);
                try
                {
                    return _stats;
                }
                finally
                {
                    Monitor.Exit(_lock);
                }
            }
        }

        public Boolean IsStopped
        {
            get
            {
                Monitor.Enter(_lock);
                try
                {
                    return _isStopped;
                }
                finally
                {
                    Monitor.Exit(_lock);
                }
            }

            private set
            {
                Monitor.Enter(_lock);
                try
                {
                    _isStopped = value;
                }
                finally
                {
                    Monitor.Exit(_lock);
                }
            }
        }
        #endregion

        #region AnyConnect stuff

        /// <summary>
        /// Returns true when both are null. Returns false with a reason as soon as the top-level
        /// flags, VPN state or type, DNS flags, DNS server list, split domain list or split include
        /// list differ.
        /// </summary>
        private Boolean areSame(AnyConnectVpnConfig v1, AnyConnectVpnConfig v2, out string how)
        {
            how = string.Empty;
            if (v1 == null && v2 == null)
                return true; // same

            if (v1 == null || v2 == null)
            {
                how = "either latest or pending config is null";
                return false; // different
            }
                

            // The configuration change may contain only a partial list of state details
            // The Calranex TND setting may be its own config event.
            // The force respect CTND may be its own config change event and it isn't in the 
            // latest details structure.
            // The ForceDisableOnFullTunnel may be its own config event and it isn't in the 
            // latest details structure.

            if (v1.calranexTnd != v2.calranexTnd)
            {
                how = "Calranex trusted network values differ";
                return false;
            }       

            if (v1.forceDisableOnFullTunnel != v2.forceDisableOnFullTunnel)
            {
                how = "force disable on full tunnel values differ";
                return false;
            }

            if (v1.forceRespectCTnd != v2.forceRespectCTnd)
            {
                how = "force respect Calranex trusted network values differ";
                return false;
            }
            
            if (v1.details.State != v2.details.State) 
            {
                how = "vpn state values differ";
                return false;
            }
  
            if (v1.details.VpnType != v2.details.VpnType)
            {
                how = "vpn type values differ";
                return false;
            }

            if (v1.details.TunnelAllDns != v2.details.TunnelAllDns)
            {
                how = "tunnel all dns values differ";
                return false;
            }

            if (v1.details.SplitDns != v2.details.SplitDns)
            {
                how = "split dns values differ";
                return false;
            }

            // Arrays are compared in order, element by element. The same servers in a different
            // order count as a change.
            if (v1.details.Dns != null && v2.details.Dns != null)
            {
                if (v1.details.Dns.Length != v2.details.Dns.Length)
                {
                    how = "number of required dns servers differ";
                    return false; // different
                }
                    

                for (int i = 0; i < v1.details.Dns.Length; i++)
                {
                    if (v1.details.Dns[i] != v2.details.Dns[i])
                    {
                        how = "required dns addresses differ";
                        return false; // different
                    }
                }

            }
            else if (v1.details.Dns != null || v2.details.Dns != null)
            {
                how = "dns lists differ";
                return false; // different
            }


            if (v1.details.SplitDnsDomains != null && v2.details.SplitDnsDomains != null)
            {
                if (v1.details.SplitDnsDomains.Length != v2.details.SplitDnsDomains.Length)
                {
                    how = "number of split dns domains differ";
                    return false;
                }
                    

                for (int i = 0; i < v1.details.SplitDnsDomains.Length; i++)
                {
                    if (v1.details.SplitDnsDomains[i] != v2.details.SplitDnsDomains[i])
                    {
                        how = "split dns domain list values differ";
                        return false;
                    }
                }

            }
            else if (v1.details.SplitDnsDomains != null || v2.details.SplitDnsDomains != null)
            {
                how = "split dns domain lists differ";
                return false;
            }


            if (v1.details.SplitIncludeNetworks != null && v2.details.SplitIncludeNetworks != null)
            {
                if (v1.details.SplitIncludeNetworks.Length != v2.details.SplitIncludeNetworks.Length)
                {
                    how = "number of split include networks differ";
                    return false; // different

                }
                    

                for (int i = 0; i < v1.details.SplitIncludeNetworks.Length; i++)
                {
                    if (v1.details.SplitIncludeNetworks[i] != v2.details.SplitIncludeNetworks[i])
                    {
                        how = "split include network list values differ";
                        return false;
                    }
                }

            }
            else if (v1.details.SplitIncludeNetworks != null || v2.details.SplitIncludeNetworks != null)
            {
                how = "split include network lists differ";
                return false;
            }

            return true;
        }

        /// <summary>
        /// May be called from any thread. It stores the event for the work thread and queues a
        /// monitor pass.
        /// </summary>
        public void ApplyAnyConnectVpnStateDetails(AnyConnectVpnState details, string calranexTnd, bool forceRespectTnd, bool forceDiableOnFullTunnel)
        {
            AnyConnectVpnConfig tmp1 = null;
            AnyConnectVpnConfig tmp2 = null;
            string why = null;
            bool equalContent = false;

            // Only the latest event is kept. If several events arrive before the work thread runs,
            // only the last one is applied.
            lock (_vpnStateLock)
            {
                _latestVpnState = new AnyConnectVpnConfig
                {
                    details = details,
                    calranexTnd = calranexTnd,
                    forceRespectCTnd = forceRespectTnd,
                    forceDisableOnFullTunnel = forceDiableOnFullTunnel
                };

                tmp2 = _latestVpnState;
                tmp1 = _appliedVpnState;
            }

            _workThread.ScheduleTask(() => ScheduledMonitorSystem(false, false, null), "monitor system", false);

            // Compares against the config already applied, not against the previous event. An
            // event equal to the applied one therefore leaves _networkChanged false.
            equalContent = areSame(tmp1, tmp2, out why);
            if (!equalContent)
                _logger.LogDebug("AnyConnect configuration changed: {0}", why);

            // We're very conservative here; if the latest config doesn't match what has already
            // been applied, we assume the content differs and we trigger an adapter change.
            // This will result in WORST-CASE delay defined by the monitor timer, which is
            // currently 5s. Could make that more granular, but that would increase work load
            // and user annoyance.
            
            _networkChanged = !equalContent;
        }

        #region (split-dns) CIDR conversion routines

        /// <summary>
        /// Turns "address/prefix" into reverse-zone whitelist names. Bad input gives an empty list
        /// rather than an exception. With no "/", the whole address is used: 32 bits for IPv4, 128
        /// for IPv6.
        /// </summary>
        private static List<String> ToReverseDnsNotation(ILogging logger, string cidr)
        {
            var notation = new List<string>();

            string[] parts = cidr.Split('/');
            if (parts.Length == 0)
                return notation;
            IPAddress ip;
            if (!IPAddress.TryParse(parts[0], out ip))
                return notation;

            if (ip.AddressFamily != AddressFamily.InterNetwork && (ip.AddressFamily != AddressFamily.InterNetworkV6))
                return notation;

            int prefixLength = 32; // assume all 32 bits for IPv4
            if (ip.AddressFamily == AddressFamily.InterNetworkV6)
                prefixLength = 128;

            // A prefix that does not parse drops the whole entry. A prefix that parses but is out
            // of range is clamped later by the Normalize methods.
            if (parts.Length > 1)
            {
                if (!Int32.TryParse(parts[1], out prefixLength))
                    return notation;
            }

            if (ip.AddressFamily == AddressFamily.InterNetwork)
            {
                notation = ToReverseIPv4DnsNotation(ip, prefixLength);
            }
            else
            {
                notation = ToReverseIPv6DnsNotation(ip, prefixLength);
            }

            return notation;
        }

        /// <summary>
        /// Expands a prefix to nibble-aligned prefixes, because ip6.arpa labels are one hex nibble
        /// each. A prefix of 0 or over 128 is treated as 128.
        /// </summary>
        public static List<KeyValuePair<String, int>> NormalizeIPv6Cidr(IPAddress address, int prefixLength)
        {
            List<KeyValuePair<string, int>> normalized = new List<KeyValuePair<string, int>>();
            if (prefixLength == 0 || prefixLength > 128)
                prefixLength = 128; // full length
            if ((prefixLength % 4) == 0)
            {
                // This has nibble boundary alignment; we just add this one to the list
                normalized.Add(new KeyValuePair<string, int>(address.ToString(), prefixLength));
                return normalized;
            }

            // Zero out the address components that don't fall into the CIDR prefix
            byte[] addressBytes = address.GetAddressBytes();
            byte[] netAddressBytes = new byte[addressBytes.Length];
            for (uint i = 0; i < addressBytes.Length; i++)
            {
                netAddressBytes[i] = addressBytes[i];
            }

            // Clears the host bits in the byte that holds the prefix boundary, then zeroes every
            // byte after it.
            int address_index = prefixLength / 8;
            byte netmask_byte = (byte)(0xff << (8 - (prefixLength % 8)));

            netAddressBytes[address_index] &= netmask_byte;

            for (int c = address_index + 1; c < netAddressBytes.Length; c++)
            {
                netAddressBytes[c] = 0x00;
            }

            // Now we need to convert to a nibble-aligned value
            int wildcardedStringLength = 0;
            int remainingBits = prefixLength;
            do
            {
                wildcardedStringLength = wildcardedStringLength + 4;
            }
            while (wildcardedStringLength < prefixLength);

            // At this point we've calculated the nibble aligned string length
            // and calculated the number of bytes we need
            int incrementOffset = ((wildcardedStringLength - 1) % 8); // minus 1 for 0 based index
            int whichByte = prefixLength / 8;
            int incrementForEachStep = (1 << (8 - (incrementOffset + 1))); // plus 1 because our incrementOffset is 0 based
            int numSteps = (1 << ((wildcardedStringLength - remainingBits)));
            // Generate as many nibble aligned combinations as necessary to reach the end of the
            // range specified by the CIDR
            for (int i = 0; i < numSteps; i++)
            {
                // Builds the full uncompressed 8-group form. It is then passed through TryParse so
                // ToString gives the canonical text.
                StringBuilder currentNibbledString = new StringBuilder();
                for (int k = 0; k < netAddressBytes.Length; k++)
                {
                    if (k > 0 && (k % 2) == 0)
                    {
                        currentNibbledString.Append(':');
                    }

                    // Get the upper 4 bits, turn it into a hex char
                    int upper = (netAddressBytes[k] >> 4) & 0x0F;
                    int lower = (netAddressBytes[k]) & 0x0F;

                    currentNibbledString.Append(upper.ToString("X"))
                        .Append(lower.ToString("X"));
                }

                // The increment happens after the string is built, so the first entry is the
                // masked network address itself.
                netAddressBytes[whichByte] += (byte)incrementForEachStep;

                IPAddress tmp;
                if (IPAddress.TryParse(currentNibbledString.ToString(), out tmp))
                    normalized.Add(new KeyValuePair<string, int>(tmp.ToString(), wildcardedStringLength));
            }

            return normalized;
        }

        /// <summary>
        /// Expands a prefix to whole-octet prefixes, because in-addr.arpa labels are whole octets.
        /// A prefix of 0 or over 32 is treated as 32.
        /// </summary>
        public static List<KeyValuePair<String, int>> NormalizeIPv4Cidr(IPAddress ipaddr, int prefixLength)
        {
            List<KeyValuePair<string, int>> normalized = new List<KeyValuePair<string, int>>();
            if (prefixLength == 0 || prefixLength > 32)
            {
                prefixLength = 32;
            }

            // These prefixes are already aligned and are returned unmasked, exactly as given.
            if (prefixLength == 32 || prefixLength == 24 ||
                prefixLength == 16 || prefixLength == 8)
            {
                // This has octet boundary alignment; we just add this one to the list
                normalized.Add(new KeyValuePair<string, int>(ipaddr.ToString(), prefixLength));
                return normalized;
            }

            // Construct our uint representation of the address components
            uint addressValue = 0x00;
            foreach (byte b in ipaddr.GetAddressBytes())
            {
                addressValue = addressValue << 8;
                addressValue = addressValue | b;
            }

            // Get netmask, mask off the host-bits
            uint netmask = 0xFFFFFFFF;
            // The shift count is 1 to 31 here, because aligned prefixes returned above and 0 was
            // mapped to 32.
            netmask = netmask << (32 - prefixLength);
            addressValue = addressValue & netmask;

            int remainingBits = prefixLength;
            int octetAlignedLength = 0;
            if (prefixLength > 24)
            {
                octetAlignedLength = 32;
            }
            else if (prefixLength > 16)
            {
                octetAlignedLength = 24;
            }
            else if (prefixLength > 8)
            {
                octetAlignedLength = 16;
            }
            else
            {
                // Less than or equal to 8
                octetAlignedLength = 8;
            }

            // Convert our CIDR 2^n where n = the number of bits that have been converted
            // to be an octet aligned adjustment
            uint incrementEveryStep = (uint)(1 << (32 - octetAlignedLength));
            // Because we're using our prefix info
            // shift it to the right by the number of bits up to our next octet boundary
            // Shift our increment value back to the left
            int numSteps = (1 << (octetAlignedLength - remainingBits));
            for (uint i = 0; i < numSteps; i++)
            {
                uint expandedValue = addressValue + ((uint)(incrementEveryStep * i));
                uint p1 = expandedValue & 0xff;
                uint p2 = (expandedValue >> 8) & 0xff;
                uint p3 = (expandedValue >> 16) & 0xff;
                uint p4 = (expandedValue >> 24) & 0xff;

                // Rebuilt by hand in invariant culture, most significant byte first, so digits are
                // never localized.
                string normalString = p4.ToString(CultureInfo.InvariantCulture)
                    + "." + p3.ToString(CultureInfo.InvariantCulture)
                    + "." + p2.ToString(CultureInfo.InvariantCulture)
                    + "." + p1.ToString(CultureInfo.InvariantCulture);
                normalized.Add(new KeyValuePair<string, int>(normalString, octetAlignedLength));
            }
            return normalized;
        }

        public static List<string> ToReverseIPv4DnsNotation(IPAddress addr_in, int prefixLength)
        {
            List<KeyValuePair<String, int>> normalized = NormalizeIPv4Cidr(addr_in, prefixLength);
            List<string> retvals = new List<string>();

            foreach (KeyValuePair<String, int> pair in normalized)
            {
                string[] parts = pair.Key.Split('.');
                int length = pair.Value;

                List<string> octets = new List<String>(parts);
                octets.Reverse();

                // index is the number of reversed leading (host) octets to drop: 0 for /32, 1 for
                // /24, 2 for /16 and 3 for /8.
                int index = 0;

                // We handle the octet-aligned cases as special-cases
                if (length == 32)
                {
                    index = 0;
                }
                else if (length == 24)
                {
                    index = 1;
                }
                else if (length == 16)
                {
                    index = 2;
                }
                else if (length == 8)
                {
                    index = 3;
                }
                else
                {
                    continue;
                }

                StringBuilder notation = new StringBuilder();
                // If this is less than a full range, we must insert a wildcard
                if (length < 32)
                {
                    notation.Append("*.");
                }
                bool first = true;
                for ( int i = index ; i < octets.Count; i++ )
                {
                    if (!first)
                        notation.Append('.');
                    notation.Append(octets[i]);
                    first = false;
                }

                notation.Append(".in-addr.arpa");
                retvals.Add(notation.ToString());
            }

            return retvals;
        }

        /// <summary>
        /// Produces "*.&lt;nibbles&gt;.ip6.arpa" names. The nibbles are the first length/4 nibbles
        /// of the address, in reverse order.
        /// </summary>
        public static List<string> ToReverseIPv6DnsNotation(IPAddress addr, int prefixLength)
        {
            List<KeyValuePair<String, int>> normalized = NormalizeIPv6Cidr(addr, prefixLength);
            List<string> retvals = new List<string>();

            foreach (KeyValuePair<String, int> pair in normalized)
            {
                int length = pair.Value;
                if ((length % 4) == 0)
                {
                    // num is the number of nibbles to keep. Zero is treated as 32, the full
                    // 128-bit address.
                    int num = (length / 4);
                    if (num == 0)
                    {
                        num = 32;
                    }

                    String ip = pair.Key;

                    List<string> nonEmpty = new List<string>();
                    List<string> empty = new List<string>();

                    int nparts = 0;
                    bool encounteredEmpty = false;

                    // The canonical text may contain "::". Groups after the empty part go into
                    // 'empty' so zeros can be put back in the right place. An embedded dotted IPv4
                    // tail counts as two groups.
                    foreach (string part in ip.ToString().Split(':'))
                    {
                        if (string.IsNullOrEmpty(part))
                        {
                            encounteredEmpty = true;
                            continue;
                        }

                        nparts++;
                        if (part.Contains('.'))
                        {
                            nparts++;
                        }

                        if (encounteredEmpty)
                        {
                            empty.Add(part);
                        }
                        else
                        {
                            nonEmpty.Add(part);
                        }
                    }

                    // The number of zero groups "::" stood for. For example, 2001:db8:0:3:: has 4
                    // explicit groups, so 4 zero groups are inserted.
                    int tocompress = 8 - nparts;
                    if (tocompress >= 0)
                    {
                        List<string> newParts = new List<string>();
                        newParts.AddRange(nonEmpty);
                        for (int j = 0; j < tocompress; j++)
                        {
                            newParts.Add("0");
                        }
                        newParts.AddRange(empty);

                        List<string> tmp = new List<string>();
                        foreach (string newpart in newParts)
                        {
                            var vals = newpart.Split('.');
                            if (vals.Length == 1)
                            {
                                try
                                {
                                    // Each 16-bit group becomes four nibbles, most significant
                                    // first.
                                    uint val = System.Convert.ToUInt32(newpart, 16);
                                    string whichNibble = Convert.ToString((byte)((val >> 12) & 0x0000000f), 16);
                                    tmp.Add(whichNibble);
                                    whichNibble = Convert.ToString((byte)((val >> 8) & 0x0000000f), 16);
                                    tmp.Add(whichNibble);

                                    whichNibble = Convert.ToString((byte)((val >> 4) & 0x0000000f), 16);
                                    tmp.Add(whichNibble);
                                    whichNibble = Convert.ToString((byte)((val) & 0x0000000f), 16);
                                    tmp.Add(whichNibble);
                                }
                                catch (Exception)
                                {
                                }
                            }
                            else if (vals.Length == 4)
                            {
                                foreach (string octet in vals)
                                {
                                    UInt16 octeteValue;
                                    if (UInt16.TryParse(octet, out octeteValue))
                                    {
                                        string whichNibble = Convert.ToString((byte)((octeteValue >> 4) & (0x0f)), 16);
                                        tmp.Add(whichNibble);
                                        whichNibble = Convert.ToString((byte)((octeteValue) & (0x0f)), 16);
                                        tmp.Add(whichNibble);
                                    }
                                }
                            }
                        }

                        // Keeps only the prefix nibbles and marks the rest with a wildcard.
                        // Because the list is reversed next, the "*" ends up as the leftmost
                        // label.
                        if (tmp.Count > num)
                        {
                            tmp.RemoveRange(num, tmp.Count - num);
                            tmp.Add("*");
                        }

                        tmp.Reverse();
                        tmp.Add("ip6.arpa");
                        String reverseDns = String.Join(".", tmp.ToArray());
                        retvals.Add(reverseDns);
                    }
                }
            }

            return retvals;
        }

        #endregion

        /// <summary>
        /// Processes the most recent AnyConnect configuration change event.
        /// </summary>
        private void ScheduledApplyAnyConnectVpnStateDetails(ref bool forceDiscovery, ref bool resetStateMachine)
        {
            // Runs only on the work thread. It sets forceDiscovery and resetStateMachine when the
            // AnyConnect state calls for fresh probes.
            AnyConnectVpnConfig tmp;

            lock (_vpnStateLock)
            {
                tmp = _latestVpnState;
                _latestVpnState = null; // handled; zero it out

                if (tmp != null)
                {
                    // Recorded under the same lock as the clear, so areSame never compares against
                    // a config that has been half applied.
                    _appliedVpnState = tmp; // applied; record again after the clear
                }
            }

            if (tmp == null)
            {
                return; // no changes to work with
            }

            bool originalForceRespectCTnd = _forceRespectCalranexTnd;
            bool originalOnCtnd = _onCalranexTnd;
            bool originalOnFullTunnel = _anyConnectFullTunnelVpnIsActive;
            bool originalForceDisAbleOnFullTunnel = _forceDisableOnACFullTunnel;

            _onCalranexTnd = tmp.calranexTnd == "trusted";
            _forceRespectCalranexTnd = tmp.forceRespectCTnd;
            // A "trusted" TND counts only when the VPN is not connected, or when it is a full
            // tunnel.
            _onCalranexTnd = _onCalranexTnd && (tmp.details.State != "connected" || tmp.details.VpnType == "tunnel_all");

            // The lists are rebuilt from scratch on every event. A disconnected VPN therefore
            // leaves them empty.
            _excludedResolvers.Clear();
            _requiredResolvers.Clear();
            _additionalWhitelistEntries.Clear();

            List<string> networks = new List<string>();
            List<string> requiredResolvers = new List<string>();
            List<string> excludedResolvers = new List<string>();
            StringBuilder logString = new StringBuilder("applying AnyConnect vpn state: ");
            logString.Append("vpn state: ").Append(tmp.details.State);
            logString.Append(", split dns: ").Append(tmp.details.SplitDns);
            logString.Append(", tunnel all dns: ").Append(tmp.details.TunnelAllDns);
            // A null SplitDnsDomains or SplitIncludeNetworks is shown as an empty list.
            logString.Append(", split dns domains: [").Append(string.Join(", ", (tmp.details.SplitDnsDomains ?? new string[0]).ToArray())).Append("]");
            logString.Append(", split include networks: [").Append(string.Join(", ", (tmp.details.SplitIncludeNetworks ?? new string[0]).ToArray())).Append("]");

            _logger.LogDebug("AnyConnect vpn is {0}", tmp.details.State);
            bool resetTheStateMachine = false;

            // The old full-tunnel flag is kept so that a change in either direction triggers a
            // reset below.
            bool isFullTunnel = _anyConnectFullTunnelVpnIsActive;
            _anyConnectFullTunnelVpnIsActive = false; //default to this state

            // Is the VPN is connected?  If not we don't make any adjustments.
            _forceDisableOnACFullTunnel = tmp.forceDisableOnFullTunnel;
            if (tmp.details.State == "connected")
            {
                _anyConnectFullTunnelVpnIsActive = tmp.details.VpnType == "tunnel_all";

                resetTheStateMachine = (_previousAnyConnectVpnState != tmp.details.State);  // changing from disconnected to connected?

                // There is a special case where AnyConnect's DNS Routing feature is enabled.
                // In this case, the value of split dns is true and the split dns domains are populated.
                // If we find both of these conditions, we notify AnyConnect NIC Manager
                // that the NIC candidates it would otherwise select (AnyConnect's assigned DNS servers)
                // should not be used.
                if (tmp.details.SplitDns)
                {
                    // Build the whitelist array
                    foreach (String domain in tmp.details.SplitDnsDomains ?? new string[0])
                    {
                        networks.Add(domain);
                        // Both the domain and its wildcard form are whitelisted. For example,
                        // "corp.example" adds "*.corp.example" too.
                        if (!domain.StartsWith("*."))
                            networks.Add("*." + domain);
                    }

                    foreach (String network in tmp.details.SplitIncludeNetworks ?? new string[0])
                    {
                        foreach (String reverseDns in ToReverseDnsNotation(_logger, network))
                        {
                            networks.Add(reverseDns);
                        }
                    }

                    // With split DNS, the VPN's own DNS servers are excluded from the proxy's
                    // upstream list.
                    foreach (String address in tmp.details.Dns)
                    {
                        excludedResolvers.Add(address);
                    }

                    _excludedResolvers.AddRange(excludedResolvers);
                    _additionalWhitelistEntries.AddRange(networks);

                    _logger.LogDebug("{0} will be configured to exclude resolvers [{1}], and use whitelist entries [{2}]",
                            _proxy.ProcName, string.Join(", ", _excludedResolvers.ToArray()), string.Join(", ", _additionalWhitelistEntries.ToArray()));
                    resetTheStateMachine = true;
                }
                else if (tmp.details.VpnType == "split_include" || tmp.details.VpnType == "split_exclude")
                {
                    // Build the required resolver list
                    if (!tmp.details.TunnelAllDns && !tmp.details.SplitDns)
                    {
                        foreach (String address in tmp.details.Dns)
                        {
                            requiredResolvers.Add(address);
                        }
                    }

                    _requiredResolvers.AddRange(requiredResolvers);

                    _logger.LogDebug("{0} will be configured to use resolvers [{1}]",
                            _proxy.ProcName, string.Join(", ", _requiredResolvers.ToArray()));
                    resetTheStateMachine = true;
                }
            }
            else
            {
                // Take note if we are transitioning out of the connected state
                resetTheStateMachine = (_previousAnyConnectVpnState == "connected");
            }

            // Reset the state machine, and force rediscovery if the following conditions apply...
            resetTheStateMachine |=
                !(originalForceRespectCTnd == _forceRespectCalranexTnd)
                || !(originalOnCtnd == _onCalranexTnd)
                || !(_forceDisableOnACFullTunnel == originalForceDisAbleOnFullTunnel)
                || !(isFullTunnel == _anyConnectFullTunnelVpnIsActive);

            if (resetTheStateMachine)
            {
                _logger.LogDebug("AnyConnect vpn state change will require a state machine reset");
                resetStateMachine = true;
                forceDiscovery = true;
            }
        }
        #endregion

        #region master run-as-service/worker startup/stop

        public void Start(SyncResponseData initialPolicy)
        {
            // _startlock serializes Start and Stop. Start is ignored if already running and not
            // stopping.
            lock (_startlock)
            {
                if (IsStopped == false && !_stopping)
                    return;

                _logger.LogInfo("start received; starting...");

                IsStopped = false;
                _stopping = false;
                // Blocks the calling thread in 1 s steps until Pulse settles. There is no upper
                // bound on the wait.
                while (_nicManager.PulseInTransition())
                {
                    _logger.LogDebug("Waiting for Pulse to settle down before starting up");
                    Thread.Sleep(1000);
                }
                _nicManager.RestoreNicDefaults(_addressFamily);

                Boolean unknown;
                // Seeds the adapter baseline, so the first AdapterChangeOccurred compares against
                // the live adapters.
                _previousNics = _nicManager.BuildActiveNicInfos(_addressFamily, out unknown).ToArray();
                if (ProtectionStateChangedEvent != null)
                    ProtectionStateChangedEvent(_addressFamily, DnsRunState.Reserved);
                if (ProtectedUserChangedEvent != null)
                    ProtectedUserChangedEvent(_addressFamily, String.Empty);
                // The policy is set directly instead of queued, so the first monitor pass already
                // sees it.
                _pendingPolicy = initialPolicy;
                _workThread.ScheduleTask(() => ScheduledMonitorSystem(false, false, null), "monitor system", false);
                _monitorTimer.Start();
            }
        }

        /// <summary>
        /// Called when the engine should stop.  This will stop the DnsCryptProxy and restore the NIC defaults, however it will not dispose
        /// the state machine until the Dispose() method is invoked.  This distinction is important when the service is pausing (the service
        /// state machine can be restarted after the service resumes)
        /// </summary>
        public void Stop()
        {
            lock (_startlock)
            {
                _logger.LogInfo("stop received; stopping...");
                if (_stopping || IsStopped)
                    return;
                _stopping = true;

                _monitorTimer.Stop();
                _networkChanged = true;
                // Queues two no-op tasks. The inline comment says the second one cancels the first
                // if it is still waiting.
                _workThread.ScheduleTask(() => { }, "no-op", true); // This could sit a while before it processes
                _workThread.ScheduleTask(() => { }, "no-op", true); // This schedules cancellation of the
                // first no-op task if it is still queued
                
                Monitor.Enter(_monitorCompleteNotifier);
                try
                {
                    Monitor.PulseAll(_monitorCompleteNotifier);
                }
                finally
                {
                    Monitor.Exit(_monitorCompleteNotifier);
                }

                _logger.LogDebug("stopping redirection");
                while (_nicManager.PulseInTransition())
                {
                    _logger.LogDebug("Waiting for Pulse to settle down before stopping");
                    Thread.Sleep(1000);
                }

                // The state becomes Reserved only if the restore succeeded. Otherwise the reported
                // state is left unchanged.
                if (_nicManager.RestoreNicDefaults(_addressFamily))
                {
                    if (_currentState != DnsRunState.Reserved)
                    {
                        _currentState = DnsRunState.Reserved;  // We don't log telemetry for generic "Reserved" transitions.
                        if (ProtectionStateChangedEvent != null)
                            ProtectionStateChangedEvent(_addressFamily, _currentState);
                    }
                }

                IsStopped = true;
                // Cleared after IsStopped is set, so a concurrent check sees one of the two flags
                // for the whole stop.
                _stopping = false;

                _logger.LogDebug("stopping proxy");
                _proxy.Stop();
                _nicManager.SetDnsCryptProxyStopped(_addressFamily);

                _logger.LogInfo("stopped");
            }
        }

        /// <summary>
        /// Unlike Stop, this ends the work thread. ScheduledCleanUp runs as its last task, and the
        /// proxy is disposed, so the object cannot be restarted.
        /// </summary>
        public void Dispose()
        {
            // Only repeated calls are guarded, not concurrent ones.
            if (_disposed)
                return;
            _disposed = true;

            _logger.LogInfo("disposing...");
            Stop();

            _logger.LogDebug("stopping {0}", _workThread.Name);
            _workThread.Stop(ScheduledCleanUp);
            _workThread.Join();
            Monitor.Enter(_monitorCompleteNotifier);
            try
            {
                Monitor.PulseAll(_monitorCompleteNotifier);
            }
            finally
            {
                Monitor.Exit(_monitorCompleteNotifier);
            }

            _logger.LogDebug("restoring nic dns settings to original values");
            while (_nicManager.PulseInTransition())
            {
                _logger.LogDebug("Waiting for Pulse to settle down before disposing");
                Thread.Sleep(1000);
            }
            if (_nicManager.RestoreNicDefaults(_addressFamily))
            {
                if (_currentState != DnsRunState.Reserved)
                {
                    _currentState = DnsRunState.Reserved;

                    // No telemetry needed.  It would be nice to add some better resolution
                    // for Stopped state; however, we want to really immediately push that
                    // out to the cloud so there's no point in logging.
                    if (ProtectionStateChangedEvent != null)
                        ProtectionStateChangedEvent(_addressFamily, _currentState);
                }
            }

            _logger.LogDebug("stopping proxy");
            _proxy.Stop();
            _nicManager.SetDnsCryptProxyStopped(_addressFamily);

            _proxy.Dispose();

            _logger.LogDebug("dispose complete");
        }
        #endregion

        #region receiving policy

        /// <summary>
        /// The policy reaches _pendingPolicy only when the queued task runs. Raising
        /// _networkChanged aborts any probe that is running now.
        /// </summary>
        public void ApplyPolicy(SyncResponseData policy)
        {
            _workThread.ScheduleTask(() => ScheduledApplyPolicy(policy), "apply policy", false);
            _networkChanged = true;
        }

        private void ScheduledApplyPolicy(SyncResponseData policy)
        {
            _pendingPolicy = policy;
        }
        #endregion

        /// <summary>
        /// Reduces each NIC to (id, [unicast addresses, dns addresses]) for this family. NICs with
        /// no unicast address, and the "Umbrella" adapter, are skipped.
        /// </summary>
        private List<KeyValuePair<String, String[]>> ExtractInterestingNicInfo(NicInfo[] nics)
        {
            List<KeyValuePair<String, String[]>> inf = new List<KeyValuePair<string, string[]>>();
            if (nics == null)
                return inf;
            foreach (NicInfo nic in nics)
            {
                if (nic.unicastAddresses.Count == 0 ||
                    "Umbrella" == nic.details.name)
                    continue;

                List<string> unicast = new List<string>();
                List<string> dns = new List<string>();

                foreach (string uc in nic.unicastAddresses)
                {
                    IPAddress tmp;
                    if (IPAddress.TryParse(uc, out tmp))
                    {
                        if (tmp.AddressFamily == _addressFamily)
                            unicast.Add(uc);
                    }
                }

                foreach (string dnssvr in nic.details.dns)
                {
                    IPAddress tmp;
                    if (IPAddress.TryParse(dnssvr, out tmp))
                    {
                        if (tmp.AddressFamily == _addressFamily)
                            dns.Add(dnssvr);
                    }
                }

                List<String> dnsAndMaybeUnicast = new List<String> { string.Join(",", unicast.ToArray()) };
                if (nic.details.dns.Count > 0)
                {
                    // The DNS element is added when the NIC lists any DNS servers at all, even if
                    // none belong to this family. In that case the element is an empty string.
                    dnsAndMaybeUnicast.Add(string.Join(",", dns.ToArray())); // if nothing's there, no point in even including it
                }

                inf.Add(new KeyValuePair<string, String[]>(nic.details.id, dnsAndMaybeUnicast.ToArray()));
            }
            return inf;
        }

        /// <summary>
        /// Compares the new adapter sets with the last ones and queues a pass when something
        /// relevant changed. A reset is requested for membership, order or unicast changes, but not
        /// for DNS-only changes.
        /// </summary>
        internal void AdapterChangeOccurred(NicInfo[] nics, NicInfo[] ignoredNics)
        {
            // Cleared first, because the probe interruption signal is set again below only when a
            // change is found.
            _networkChanged = false;

            bool monitorSystem = false;

            List<KeyValuePair<String, String[]>> ignoredInfoPrevious = ExtractInterestingNicInfo(_previousIgnored);
            List<KeyValuePair<String, String[]>> ignoredInfoCurrent = ExtractInterestingNicInfo(ignoredNics);
            List<KeyValuePair<String, String[]>> activeInfoPrevious = ExtractInterestingNicInfo(_previousNics);
            List<KeyValuePair<String, String[]>> activeInfoCurrent = ExtractInterestingNicInfo(nics);
            bool resetStateMachine = false;

            // First, check the ignored NICs: if the types don't match, then
            // we know that NIC configuration and/or connection state has been
            // affected.
            // This is important because our active adapter state is tied to some
            // behavior the ignored NICs.

            // If the number of ignored NICs is different between the two
            // measurements, set the flag and force a reset of the state machine.
            if (ignoredInfoCurrent.Count != ignoredInfoPrevious.Count)
            {
                _logger.LogDebug("the set of ignored nics has changed in size; vpn configuration or connection state may have changed");
                monitorSystem = true;
                resetStateMachine = true;
            }
            else // perform a full comparison
            {
                bool ignoredNicsDiffer = false;

                // Holds the ids of the current ignored NICs. Ids that were ignored before and are
                // missing now count as a difference.
                HashSet<string> ignoredNicIndexPrevious = new HashSet<string>();
                foreach (KeyValuePair<String, String[]> pair in ignoredInfoCurrent)
                    ignoredNicIndexPrevious.Add(pair.Key);

                foreach (KeyValuePair<String, String[]> pair in ignoredInfoPrevious)
                {
                    if (!ignoredNicIndexPrevious.Contains(pair.Key))
                        ignoredNicsDiffer = true;
                }

                if (ignoredNicsDiffer)
                {
                    _logger.LogDebug("the set of ignored nics has changed; vpn configuration or connection state may have changed");
                    monitorSystem = true;
                    resetStateMachine = true;
                }
            }

            // Next, check active NICs and their associated IP address info.
            // First, build a set of indices based on the count of the smaller
            // list.  Compare all NICs in that range for the same index and id field.
            // Additionally compare the dns and unicast address arrays for differences.
            // While that is OK for the actual values of the lists (i.e.,
            // the actual NIC interface IP addresses and active DNS servers), at
            // this point we must consider them distinct so that we can
            // re-evaluate and perhaps clear the set of ignored NICs.
            // We just check the whole joined string of each set.

            HashSet<String> missingNicIds = new HashSet<String>();

            // When the adapter count grows, nothing more is compared. Any growth means a reset.
            if (activeInfoPrevious.Count < activeInfoCurrent.Count)
            {
                _logger.LogDebug("network adapter list has grown");
                monitorSystem = true;
                resetStateMachine = true;
            }
            else if (activeInfoPrevious.Count > activeInfoCurrent.Count)
            {
                _logger.LogDebug("network adapter list shrank");
                monitorSystem = true;
                resetStateMachine = true;

                // Collects the ids that disappeared. The set is only filled here and is not read
                // later in this method.
                foreach (KeyValuePair<String, String[]> pair in activeInfoPrevious)
                {
                    missingNicIds.Add(pair.Key);
                }

                foreach (KeyValuePair<String, String[]> pair in activeInfoCurrent)
                {
                    missingNicIds.Remove(pair.Key);
                }
            }
            else
            {
                // Compare
                for (int i = 0; i < activeInfoPrevious.Count; i++)
                {
                    // The comparison is by position. The same adapters reported in a new order
                    // also count as a change.
                    if (activeInfoPrevious[i].Key != activeInfoCurrent[i].Key)
                    {
                        monitorSystem = true;
                        resetStateMachine = true;
                        _logger.LogDebug("network adapter list order has changed");
                        break;
                    }

                    if (!activeInfoPrevious[i].Value.SequenceEqual(activeInfoCurrent[i].Value))
                    {
                        if (activeInfoPrevious[i].Value.Length > 0 &&
                            activeInfoCurrent[i].Value.Length > 0)
                        {
                            // Element 0 is the joined unicast list, so an address change here
                            // means a reset. A DNS-only change just re-applies the settings.
                            if (activeInfoPrevious[i].Value[0] != activeInfoCurrent[i].Value[0])//check unicast address only
                            {
                                // If the unicast address no longer matches, it is likely that NIC suspend / hibernate suffered a glitch
                                // and we must re-initialize, probe and reset because our perception of the network environment is potentially broken.
                                _disabledOnCustomerTrustedNetwork = false;
                                _disabledOnCalranexTrustedNetwork = false;
                                _disabledOnAnyConnectFullTunnel = false;
                                _forceOpen = ForceOpenReason.NotForced;
                                _logger.LogDebug("unicast address(es) changed: {0} => {1}", activeInfoPrevious[i].Value[0], activeInfoCurrent[i].Value[0]);
                                resetStateMachine = true;
                            }
                        }

                        // Regardless of whether we determine that we need to reset the state machine,
                        // if the adapter settings have changed, we will want to re-apply DNS settings.
                        _logger.LogDebug("network adapter settings have changed");
                        monitorSystem = true;
                        break;
                    }
                }
            }

            // Saved whether or not a change was found, so the next comparison is against this
            // snapshot.
            _previousNics = nics;
            _previousIgnored = ignoredNics;

            if (monitorSystem)
            {
                // There is a situation where the adapter settings, on certain platforms, change temporarily as an artifact of the act of
                // making changes to the settings!
                _networkChanged = true;
                _workThread.ScheduleTask(() => ScheduledMonitorSystem(false, resetStateMachine, null), "monitor system", false);

                _logger.LogDebug("scheduling monitor system due to network change");

                if (resetStateMachine)
                {
                    _logger.LogInfo("state machine will reset due to IP address change or addition/removal of network adapter");
                }
            }
        }
        #region periodic system state update

        private void MonitorTimerElapsed(Object sender, ElapsedEventArgs e)
        {
            // Skips queuing while a pass is running, so ticks do not stack up when a pass takes
            // longer than 5 s.
            if (_systemMonitorCount <= 0)
            {
                _workThread.ScheduleTask(() => ScheduledMonitorSystem(false, false, null), "monitor system", false);
            }
        }

        /// <summary>
        /// This method is used exclusively by the unit testing infrastructure.
        /// It exists because several unit tests invoke the DnsCryptEngine's methods
        /// indirectly and those methods generate tasks on the work queue.  Since
        /// we are generally unable to directly await the execution of those tasks it
        /// would require modifying the production code to make them all public or
        /// adding a queue to do things like measure the work task queue.
        /// 
        /// Instead what we do is to have the work thread pulse this object when a
        /// ScheduledMonitorSystem is processed (and completes).  Then we can use
        /// this in conjunction with the queue length to determine if we can proceed
        /// with the unit test.
        /// </summary>
        public void WaitForMonitorSystemToComplete()
        {
            if (!_workThread.IsAlive)
            {
                _logger.LogInfo("attempting to wait for monitor system to complete, however, the work thread isn't running; returning without waiting.");
                return;
            }

            Monitor.Enter(_monitorCompleteNotifier);
            try
            {
                // Note that Wait implicitly releases the monitor and then gets it back 
                // before returning
                Monitor.Wait(_monitorCompleteNotifier);
            }
            finally
            {
                Monitor.Exit(_monitorCompleteNotifier);
            }
        }

        /// <summary>
        /// Probes every candidate at once, one thread each, for up to 5 s. If the preferred address
        /// is among the candidates, only it can win during the wait. Otherwise the first validated
        /// candidate wins.
        /// </summary>
        private string ScheduledTestOdnsResolverCandidates(string preferredResolver, String[] candidateResolverAddresses, UInt16 targetPort, out bool interrupted)
        {
            interrupted = false;
            // The function polls _networkChanged and blocks for up to 5 s, so it is only allowed
            // on the work thread.
            if (_workThread.WorkThreadId != Thread.CurrentThread.ManagedThreadId)
            {
                _logger.LogError("ScheduledTestOdnsResolverCandidates must execute on the work thread");
                return null;
            }

            if (candidateResolverAddresses == null || candidateResolverAddresses.Length == 0)
                return null;

            int index = -1;
            if (!string.IsNullOrEmpty(preferredResolver))
            {
                for (int i = 0; i < candidateResolverAddresses.Length; i++)
                {
                    if (preferredResolver == candidateResolverAddresses[i])
                    {
                        index = i;
                    }
                }
            }

            List<OdnsResolverSearchInfo> searches = new List<OdnsResolverSearchInfo>();
            List<Thread> locateThreads = new List<Thread>();

            _logger.LogDebug("probing for PririRen resolvers at addresses {0}, port {1}", 
                string.Join(", ", candidateResolverAddresses), targetPort);
            bool abortLookup = false;
            foreach (string candidate in candidateResolverAddresses)
            {
                searches.Add(new OdnsResolverSearchInfo(_logger, _dnsProbe, candidate, targetPort));
                locateThreads.Add(new Thread((arg) =>
                {
                    OdnsResolverSearchInfo info = (OdnsResolverSearchInfo)arg;
                    info.isOdnsResolver = info.probe.IsPririRenResolver(info.logger, info.target, info.targetPort);
                    // Set by the polling loop once a winner is found or the search ends. Late
                    // probe threads then exit without marking a response.
                    if (abortLookup)
                        return;
                    if (info.isOdnsResolver)
                    {
                        info.logger.LogTrace("<async> validated PririRen resolver candidate at [{0}]:{1}", info.target, info.targetPort);
                    }
                    else
                    {
                        info.logger.LogTrace("<async> rejected PririRen resolver candidate at [{0}]:{1}", info.target, info.targetPort);
                    }

                    info.responded = true;
                }));
                locateThreads[locateThreads.Count - 1].Start(searches[searches.Count - 1]);
            }

            bool done = false;
            DateTime futureDate = DateTime.Now.AddSeconds(5);
            double diff = 0;
            while (!done 
                && (diff = futureDate.Subtract(DateTime.Now).TotalMilliseconds) > 0)
            {
                Thread.Sleep(50);
                // An interruption sets abortLookup but does not end the loop on its own. The loop
                // still ends when all candidates respond or the 5 s run out, and then a validated
                // candidate can still be returned.
                if (_networkChanged)
                {
                    _logger.LogDebug("network change detected during search for PririRen resolver; aborting search");
                    interrupted = true;
                    abortLookup = true;
                }

                done = true;
                for (int i = 0; i < searches.Count; i++)
                {
                    OdnsResolverSearchInfo info = searches[i];
                    if (!info.responded)
                        done = false;
                    if (info.isOdnsResolver)
                    {
                        if (-1 == index)
                        {
                            _logger.LogDebug("PririRen resolver [{0}]:{1} responded", info.target, info.targetPort);
                            abortLookup = true;
                            return info.target;
                        }
                        else if (i == index)
                        {
                            _logger.LogDebug("PririRen resolver [{0}]:{1} responded", info.target, info.targetPort);
                            abortLookup = true;
                            return info.target;
                        }
                    }
                }
            }

            // After the wait, any validated candidate is accepted, even if the preferred one never
            // answered.
            if (index >= 0)
            {
                for (int i = 0; i < searches.Count; i++)
                {
                    OdnsResolverSearchInfo info = searches[i];
                    if (info.responded && info.isOdnsResolver)
                    {
                        _logger.LogDebug("PririRen resolver [{0}]:{1} responded", info.target, info.targetPort);
                        abortLookup = true;
                        return info.target;
                    }
                }
            }


            abortLookup = true;
            _logger.LogDebug("rejected all candidate resolvers for port {0}", targetPort);
            return null;
        }

        /// <summary>
        /// Wrapper that notifies the caller when ScheduledMonitorSystem completes.  Used to facilitate non-timing
        /// dependent unit testing.
        /// </summary>
        public void ScheduledMonitorSystem(bool forceDiscovery, bool resetStateMachine, IEnumerable<String> downNics)
        {
            try
            {
                _systemMonitorCount++;
                ScheduledMonitorSystemHelper(forceDiscovery, resetStateMachine, downNics);
            }
            finally
            {
                _systemMonitorCount--;
                Monitor.Enter(_monitorCompleteNotifier);
                try
                {
                    Monitor.PulseAll(_monitorCompleteNotifier);
                }
                finally
                {
                    Monitor.Exit(_monitorCompleteNotifier);
                }
            }
        }

        /// <summary>
        /// One full evaluation, in this order: stack enablement, resolver check, AnyConnect state,
        /// reset, identity, resolver selection, proxy update, discovery, state calculation,
        /// verification, NIC update, metrics. A step that is aborted sets a short retry interval
        /// and returns.
        /// </summary>
        private void ScheduledMonitorSystemHelper(bool forceDiscovery, bool resetStateMachine, IEnumerable<String> downNics)
        {
            if (_workThread.WorkThreadId != Thread.CurrentThread.ManagedThreadId)
            {
                _logger.LogError("ScheduledMonitorSystem must execute on the work thread");
                return;
            }

            if (_stopping || IsStopped)
            {
                return;
            }

            // Cleared at the start. Any change signalled after this point makes a later step abort
            // and retry.
            _networkChanged = false;
            
            bool stackEnabled = true;
            // For each family, a Disable flag beats an Enable flag, which beats policy. Without a
            // policy, the stack counts as disabled.
            if (_addressFamily == AddressFamily.InterNetwork)
            {
                if (Flags.GetFlags(_logger).Disable4)
                {
                    stackEnabled = false;
                }
                else if (Flags.GetFlags(_logger).Enable4)
                {
                    stackEnabled = true;
                }
                else if (_pendingPolicy != null && _pendingPolicy.EnabledDns4)
                {
                    stackEnabled = true;
                }
                else
                {
                    stackEnabled = false;
                }
            }
            
            if (_addressFamily == AddressFamily.InterNetworkV6)
            {
                if (Flags.GetFlags(_logger).Disable6)
                {
                    stackEnabled = false;
                }
                else if (Flags.GetFlags(_logger).Enable6)
                {
                    stackEnabled = true;
                }
                else if (_pendingPolicy != null && _pendingPolicy.EnabledDns6)
                {
                    stackEnabled = true;
                }
                else
                {
                    stackEnabled = false;
                }
            }

            if (_workThread.WorkThreadId != Thread.CurrentThread.ManagedThreadId)
            {
                _logger.LogError("ScheduledMonitorSystem must execute on the work thread");
                return;
            }

            // Check to see if this network stack is enabled, because if it isn't, we won't run any adapters
            if (!stackEnabled)
            {
                if (_forceOpen == ForceOpenReason.NotForced) // only log it once
                    _logger.LogInfo("DNS protection is not enabled for {0}", 
                        (AddressFamily.InterNetworkV6 == _addressFamily ? "IPv6" : "IPv4"));

                // Reset only by a state machine reset. Until then, later passes keep seeing
                // NotEnabledByPolicy.
                _forceOpen = ForceOpenReason.NotEnabledByPolicy;

                // If the network stack is disabled, make sure the proxy aren't running and no adapters are impacted
                if (_nicManager.PulseInTransition())
                {
                    // Pulse may be momentarily out of commission because it is recalculating account, device, or application policy and configuration.
                    // To avoid switching wildly or ignoring settings, we ago across this apparent upset in connectivity and just probe again
                    // after a couple of seconds.
                    _logger.LogDebug("Pulse is in transition; delaying system monitor for a few seconds...");
                    _probeIntervalSec = DefaultProxyRetryInterval;
                    return;
                }
                else
                {
                    if (!_nicManager.RestoreNicDefaults(_addressFamily))
                    {
                        _logger.LogError("failed to restore nic defaults");
                    }

                    if (_proxy.IsRunning)
                    {
                        _logger.LogInfo("{0} should not be used for this network stack; shutting it down...",
                            _proxy.ProcName);
                        _proxy.Stop();
                        _nicManager.SetDnsCryptProxyStopped(_addressFamily);
                    }
                }

                return;
            }

            IPAddress addr = null;

            bool resolversAreAvailable = false;

            // We only engage this override if it is not already tripped.
            if (_forceOpen != ForceOpenReason.NotEnabledByPolicy)
            {
                // We always use TXT to check for resolver connectivity now.  This was causing some connectivity problems in customer environments that were allowing arbitrary dns queries
                // through captive portals.
                // The concern here is that if we do not receive an answer to an A record, we will nevertheless move to a protected state 
                SystemResolverProbeQType probeType = SystemResolverProbeQType.TXT;
                // TXT is the default. Policy can switch to A, and the local flag overrides policy
                // in either direction.
                if (_pendingPolicy != null)
                {
                    if ( !string.IsNullOrEmpty(_pendingPolicy.ForceProbeType) &&
                        _pendingPolicy.ForceProbeType.ToUpperInvariant() == "A" )
                    {
                        probeType = SystemResolverProbeQType.A;
                    }
                }

                if (!string.IsNullOrEmpty(Flags.GetFlags(_logger).ForceProbeType))
                {
                    string forceProbeType = Flags.GetFlags(_logger).ForceProbeType.ToUpperInvariant();
                    if (forceProbeType == "A")
                    {
                        probeType = SystemResolverProbeQType.A;
                    }
                    else if ( forceProbeType == "TXT" )
                    {
                        probeType = SystemResolverProbeQType.TXT;
                    }
                }

                Boolean hasV4Resolver;
                Boolean hasV6Resolver;
                resolversAreAvailable = _networkChecker.SystemResolversAreResponding(probeType, out _networkStackIsAvailable, out hasV4Resolver, out hasV6Resolver, out addr);
                _logger.LogTrace("network check results: resolvers are {0}responding, the network stack is {1}active, our private LAN address is {2}",
                    resolversAreAvailable ? string.Empty : "not ",
                    _networkStackIsAvailable ? string.Empty : "not ",
                    addr == null ? "not available" : addr.ToString());

                if (!_networkStackIsAvailable)
                {
                    _logger.LogTrace("network stack is not active; forcing fail open");
                }
                else if (hasV6Resolver && !hasV4Resolver)
                {
                    // IPv6 resolvers without IPv4 resolvers; the IPv4 stack is required as well
                    _logger.LogTrace("dual stack is required but not available; forcing fail open");
                    _networkStackIsAvailable = false;
                }

                if (!resolversAreAvailable)
                {
                    _lanIp = string.Empty;
                    if (_systemResolversAreResponding)
                    {
                        _logger.LogDebug("Usable system resolvers are not available for this network stack; forcing fail open");
                    }
                    else
                    {
                        _logger.LogTrace("Usable system resolvers are still not available for this network stack");
                    }
                    _systemResolversAreResponding = false;
                }
                else if (string.IsNullOrEmpty(_lanIp) && addr != null)
                {
                    _lanIp = addr.ToString();
                    _logger.LogTrace("local IP address for reporting purposes is {0}", _lanIp);
                    _systemResolversAreResponding = true;
                }

                // An adapter change arrived during the resolver check. The rest is skipped and
                // retried in 2 s by default.
                if (_networkChanged)
                {
                    _probeIntervalSec = ProxyRetryInterval;
                    return;
                }
            }

            if (downNics != null)
            {
                if (_nicManager.PulseInTransition())
                {
                    // Pulse may be momentarily out of commission because it is recalculating account, device, or application policy and configuration.
                    // To avoid switching wildly or ignoring settings, we ago across this apparent upset in connectivity and just probe again
                    // after a couple of seconds.
                    _logger.LogDebug("Pulse is in transition; delaying system monitor for a few seconds...");
                    _probeIntervalSec = DefaultProxyRetryInterval;
                    return;
                }

                foreach (String nic in downNics)
                {
                    _logger.LogInfo("nic {0} went down; restoring its dns settings", nic);
                    _nicManager.RestoreNicDefaults(nic, true, _addressFamily);
                }
            }

            if (resetStateMachine)
            {
                // A reset cancels any DNS timeout override until the proxy update sets a new one.
                _dnsTimeoutManager.SetGlobalDnsTimeout(0); // don't honor timeout settings past this point
            }

            // This call will (1) potentially set the resetStateMachine and forceDiscovery, and (2) potentially adjust
            // DNS protection availability based on AnyConnect activity status.
            ScheduledApplyAnyConnectVpnStateDetails(ref forceDiscovery, ref resetStateMachine);

            // Nothing is evaluated until the device is registered. AnyConnect state is still
            // consumed above, so it is not lost.
            if (String.IsNullOrEmpty(_config.DeviceId))
            {
                _logger.LogDebug("registration incomplete; protection state evaluation is blocked");
                return;
            }

            if (IsStopped)
            {
                _logger.LogDebug("state machine not yet started; recording system settings to be applied later");
                return;
            }

            // Only do the stuff below if AnyConnect will tolerate us
            bool resetAborted = false;
            if (resetStateMachine || _pendingStateMachineReset)
            {
                ScheduledResetStateMachine(out resetAborted);
                // A failed reset is remembered and retried on the next pass, even if no new reset
                // is requested.
                _pendingStateMachineReset = resetAborted;
                if (resetAborted)
                {
                    _probeIntervalSec = ProxyRetryInterval;
                    return;
                }
            }
            else if (forceDiscovery)
                _lastCustomerNetworkCheck = DateTime.MinValue; // force a customer check

            if (String.IsNullOrEmpty(_config.DeviceId))
            {
                _logger.LogDebug("registration incomplete; protection state evaluation is blocked");
                return;
            }

            //////////////////////////////////////////////////
            // Identity discovery
            string userAdGuid = String.Empty;
            string userUPN = String.Empty;
            string userSAMName = String.Empty;

            if ((_pendingPolicy != null && _pendingPolicy.EnableIdentity) || Flags.GetFlags(_logger).ForceIdentityIsSet)
            {
                // Identity measurement details are buried in the Pulse.Identity module and the LDAP stuff it calls
                if (Identity.GetADUserInfo(_logger, out userAdGuid, out userUPN, out userSAMName, ref _cachedIdentity))
                {
                    _logger.LogTrace("Retrieved AD User params. Guid: {0}, UPN: {1}, SAMName: {2}", userAdGuid, userUPN, userSAMName);
                }
                else
                {
                    _logger.LogTrace("Attempted to retrieve AD User params, but wasn't able to");
                }

            }
            if (_prevUserGuid != userAdGuid || _prevUserUPN != userUPN)
            {
                var loggingUser = userSAMName ?? "<no user; using device identity only>";
                _logger.LogInfo("user identity changed to [{0}]", loggingUser);
            }

            // If user changed at this point force a discovery because that user could be on a trusted network or not
            forceDiscovery = forceDiscovery || _prevUserGuid != userAdGuid || _prevUserUPN != userUPN;
            _prevUserGuid = userAdGuid;
            _prevUserUPN = userUPN;

            _username = userSAMName == null ? string.Empty : userSAMName;  // Record the user for use in DNS queries

            bool probeAborted = false;
            string targetResolver = ScheduledSelectOdnsResolver(out probeAborted);

            if (probeAborted)
            {
                _probeIntervalSec = ProxyRetryInterval;
                return;
            }

            bool checkForAdapterChanges = false;
            // Probe timing: with _probeIntervalSec at 30 and the last probe 31 s ago, this pass
            // refreshes the NIC cache and probes. At 10 s it only updates the proxy.
            TimeSpan passed = DateTime.Now.Subtract(_lastProbeTimestamp);
            if (passed.TotalSeconds >= _probeIntervalSec)
            {
                checkForAdapterChanges = true;
                // Update the NIC cache so adapter changes can be detected as quickly as possible.
                if (_nicManager.UpdateNicCache())
                {
                    _logger.LogDebug("network was detected as changed during cache refresh; invalidating network checker cache and rescheduling system monitor");
                    _networkChecker.InvalidateCache();
                    _probeIntervalSec = ProxyRetryInterval;
                    return;
                }
            }

            bool redirectionFailed = false;
            bool restartAborted = false;
            bool restartedProxy = false;

            /////////////////////////////////////////////////
            // proxy updates

            // Go ahead and update the proxy, because the user won't impact whether we
            ScheduledUpdateProxyState(targetResolver,  _config.DeviceId, _orgInfo.NoAutoSuffix == "1", _orgInfo.NoNXDOMAIN == "1",
                userAdGuid, userUPN, userSAMName, out restartedProxy, out restartAborted, out redirectionFailed);

            //////////////////////////
            if (redirectionFailed || restartAborted)
            {
                _probeIntervalSec = ProxyRetryInterval;
                return;
            }

            /////////////////////////////////////////////////
            // DNS network probe (only do this according to probe interval, or per user request, or when customer network check/verify
            // logic dictates), or when a change has occurred.
            if (!checkForAdapterChanges && !forceDiscovery && !resetStateMachine
                 && !restartedProxy)
            {
                return;
            }

            ScheduledDiscoverNetwork(resolversAreAvailable, out probeAborted);

            if (probeAborted)
            {
                _probeIntervalSec = ProxyRetryInterval;
                return;
            }

            /////////////////////////////////////////////////
            // state selection

            ScheduledCalculateNextState();

            /////////////////////////////////////////////////
            // state update validation

            bool checkAgainSoon = false;
            ScheduledVerifyNextState(out probeAborted, out checkAgainSoon);

            if (probeAborted)
            {
                _probeIntervalSec = ProxyRetryInterval;
                return;
            }

            // A retry request shortens only the next interval. The NIC update below still goes
            // ahead.
            if (checkAgainSoon)
            {
                _probeIntervalSec = ProxyRetryInterval;
            }

            bool updateAborted_1 = false;
            ScheduledUpdateNicState(out updateAborted_1);

            if (updateAborted_1)
            {
                _probeIntervalSec = ProxyRetryInterval;
                return;
            }

            /////////////////////////////////////////////////
            // state update metrics
            ScheduledUpdateStateMetrics(resolversAreAvailable);
            
            _lastProbeTimestamp = DateTime.Now;

            // The owner is asked to sync policy once after the first complete probe, and again
            // whenever discovery was forced.
            if (forceDiscovery || !_initialSyncAfterProbeComplete)
            {
                _initialSyncAfterProbeComplete = true;
                _owner.ForcePolicySync();
            }
        }

        #endregion

        #region core systems management

        /// <summary>
        /// Reuses the chosen resolver until a reset. Otherwise it tries primary on 443, primary on
        /// 53, secondary on 443, then secondary on 53. The first responding candidate becomes the
        /// preferred one.
        /// </summary>
        private string ScheduledSelectOdnsResolver(out bool interrupted)
        {
            interrupted = false;
            if (_workThread.WorkThreadId != Thread.CurrentThread.ManagedThreadId)
            {
                _logger.LogError("ScheduledSelectOdnsResolver must execute on the work thread");
                return _proxy.OdnsResolverPrimaryCandidates[0];
            }

            // If we already have an PririRen Resolver selected, just use it!
            String resolver = _odnsResolver;
            if (!String.IsNullOrEmpty(resolver))
            {
                return resolver;
            }

            _logger.LogDebug("checking reachability of primary PririRen resolver candidates using port 443 (candidates are {0})", string.Join(", ", _proxy.OdnsResolverPrimaryCandidates));
            resolver = ScheduledTestOdnsResolverCandidates(_preferredOdnsResolver, _proxy.OdnsResolverPrimaryCandidates, 443, out interrupted);
            if (!string.IsNullOrEmpty(resolver))
            {
                _logger.LogDebug("PririRen primary resolver {0} responded on port 443", resolver);
            }

            if (!interrupted && string.IsNullOrEmpty(resolver))
            {
                _logger.LogDebug("checking reachability of primary PririRen resolver candidates using port 53 (candidates are {0})", string.Join(", ", _proxy.OdnsResolverPrimaryCandidates));
                resolver = ScheduledTestOdnsResolverCandidates(_preferredOdnsResolver, _proxy.OdnsResolverPrimaryCandidates, 53, out interrupted);
                if (!string.IsNullOrEmpty(resolver))
                {
                    _logger.LogDebug("PririRen primary resolver {0} responded on port 53", resolver);
                }
            }

            if (!interrupted && string.IsNullOrEmpty(resolver))
            {
                _logger.LogDebug("checking reachability of secondary PririRen resolver candidates using port 443 (candidates are {0})", string.Join(", ", _proxy.OdnsResolverSecondaryCandidates));
                resolver = ScheduledTestOdnsResolverCandidates(_preferredOdnsResolver, _proxy.OdnsResolverSecondaryCandidates, 443, out interrupted);
                if (!string.IsNullOrEmpty(resolver))
                {
                    _logger.LogDebug("PririRen secondary resolver {0} responded on port 443", resolver);
                }
            }

            if (!interrupted && string.IsNullOrEmpty(resolver))
            {
                _logger.LogDebug("checking reachability of secondary PririRen resolver candidates using port 53 (candidates are {0})", string.Join(", ", _proxy.OdnsResolverSecondaryCandidates));
                resolver = ScheduledTestOdnsResolverCandidates(_preferredOdnsResolver, _proxy.OdnsResolverSecondaryCandidates, 53, out interrupted);
                if (!string.IsNullOrEmpty(resolver))
                {
                    _logger.LogDebug("PririRen secondary resolver {0} responded on port 53", resolver);
                }
            }

            if (!string.IsNullOrEmpty(resolver))
            {
                _logger.LogDebug("selected PririRen resolver {0} for use", resolver);
                _odnsResolver = resolver;
                _preferredOdnsResolver = resolver;
                _odnsResolverProbeFailureCount = 0;
            }
            else
            {
                // When nothing answers, the first primary candidate is returned but not saved.
                // After three uninterrupted failures it is pinned until the next reset.
                resolver = _proxy.OdnsResolverPrimaryCandidates[0];
                if (!interrupted)
                {
                    _odnsResolverProbeFailureCount++;
                    if (_odnsResolverProbeFailureCount == 3)
                    {
                        _logger.LogDebug("PririRen resolvers are not reachable; we will use resolver address {0} until the network resets", resolver);
                        _odnsResolver = resolver;
                        _odnsResolverProbeFailureCount = 0;
                    }
                    else
                    {
                        _logger.LogDebug("Assuming PririRen resolver {0} for now", resolver);
                    }
                }
            }
            return resolver;
        }

        /// <summary>
        /// Reset the state machine to state reserved, without affecting the DNS settings of the NICs
        /// </summary>
        private void ScheduledResetStateMachine(out bool resetAborted)
        {
            resetAborted = false;
            if (_workThread.WorkThreadId != Thread.CurrentThread.ManagedThreadId)
            {
                _logger.LogError("ScheduledResetStateMachine must execute on the work thread");
                return;
            }

            var formerState = _currentState;
            if (_nicManager.PulseInTransition())
            {
                // Pulse may be momentarily out of commission because it is recalculating account, device, or application policy and configuration.
                // To avoid switching wildly or ignoring settings, we ago across this apparent upset in connectivity and just probe again
                // after a couple of seconds.
                _logger.LogDebug("Pulse is in transition; delaying system monitor for a few seconds...");
                resetAborted = true;
                return;
            }
            else if (!_nicManager.RestoreNicDefaults(_addressFamily))
            {
                _logger.LogError("failed to restore nic defaults");
                resetAborted = true;
                return;
            }

            _nicManager.InvalidatedDNSSuffixListCache();
            _logger.LogDebug("resetting state machine; changed state: [{0}] => [{1}]", _currentState, DnsRunState.Reserved);
            _targetState = _initialState;
            // The CalranexTrustedNetwork state is kept across a reset while still on the trusted
            // network and policy respects it. This avoids reporting a Reserved flicker.
            if (formerState != DnsRunState.CalranexTrustedNetwork || !_onCalranexTnd || !(_pendingPolicy != null && _pendingPolicy.RespectCalranexTnd))
            {
                _logger.LogDebug("resetting state machine; changed state: [{0}] => [{1}]", _currentState, DnsRunState.Reserved);
                _currentState = DnsRunState.Reserved;
            }
            _lastDiscoveryResults = null;
            _lastProbeTimestamp = DateTime.MinValue;
            _lastCustomerNetworkCheck = DateTime.MinValue;
            _lastARecordCheck = DateTime.MinValue;
            _forceOpen = ForceOpenReason.NotForced;

            _disabledOnCustomerTrustedNetwork = false;
            _disabledOnCalranexTrustedNetwork = false;
            _disabledOnAnyConnectFullTunnel = false;

            _dns64Detected = false;

            _odnsResolver = null;
            // Set to null here, unlike the empty string used elsewhere. The resolver check fills
            // it again when it is empty.
            _lanIp = null;
            _failedARecordCheck = false;
            _failedAAAARecordCheck = false;
            _systemResolversAreResponding = true; // assume true

            _networkStackIsAvailable = true; // assume available

            _lastAAndAAAARecordCheckTime = DateTime.MinValue;

            _publicUmbrellaResolversWereSeen = false; // on a state machine reset, we no longer have seen public Umbrella resolvers

            _networkChecker.InvalidateCache();

            if (formerState != _currentState && ProtectionStateChangedEvent != null)
                ProtectionStateChangedEvent(_addressFamily, _currentState);


            // Without this, a launch blocker from before the reset could keep the proxy from
            // starting again.
            _proxy.ClearLaunchBlocker(); // Do not keep this from reastablishing connectivity across a state machine reset

            // This telemetry data captures the state machine reset
            LogTelemetry(new StateAppliedTelemetry(_currentState, formerState, false, false, false, false, 0).ToString("state machine reset"));
        }

        /// <summary>
        /// Maps the flags and target state to a redirection choice. If neither branch applies, the
        /// current choice is kept.
        /// </summary>
        private void ScheduledUpdateNicState(out bool stateChangeAborted)
        {
            stateChangeAborted = false;
            if (_workThread.WorkThreadId != Thread.CurrentThread.ManagedThreadId)
            {
                _logger.LogError("ScheduledUpdateNicState must execute on the work thread");
                return;
            }

            DnsRedirectionChoice redirection = _nicManager.GetCurrentRedirectionChoice(_addressFamily);
            // Any fail-open, trusted-network, VPN or interference condition sends DNS to the
            // adapter defaults.
            if ((ForceOpenReason.NotForced != _forceOpen) ||
                _disabledOnCustomerTrustedNetwork ||
                _disabledOnCalranexTrustedNetwork ||
                _disabledOnAnyConnectFullTunnel ||
                _targetState == DnsRunState.FailOpen
                || _targetState == DnsRunState.Reserved
                || _targetState == DnsRunState.BehindNetwork
                || _targetState == DnsRunState.BehindVA
                || !_systemResolversAreResponding || _failedAAAARecordCheck || _failedARecordCheck
                )
            {
                if (_currentState != _targetState)
                    _logger.LogDebug("state machine indicates that nics should use their default dns settings");
                else
                    _logger.LogTrace("state machine indicates that nics should continue to use their default dns settings");
                redirection = DnsRedirectionChoice.UseDefault;
            }
            else if ((_lastDiscoveryResults.pririRenRespondedEncrypted && ProxyState.Encrypted == _proxy.State)
                // We no longer check whether we've received an Encrypted response if we're in transparent state
                // This will cause us to enter transparent state without an encrypted probe test.
                || (_lastDiscoveryResults.pririRenRespondedProtected && _proxy.State == ProxyState.Transparent))
            {
                if (_currentState != _targetState)
                    _logger.LogDebug("state machine indicates that nics should use localhost for dns");
                else
                    _logger.LogTrace("state machine indicates that nics should continue to use localhost for dns");
                redirection = DnsRedirectionChoice.UseLocalhost;
            }

            // If the pulse is in transition and our next move is to switch over to DHCP, wait.
            // Chances are we have flipped to other redirection and this is causing problems for the DNS configuration but that
            // should be momentary and resolve when the transition completes.
            if (redirection == DnsRedirectionChoice.UseDefault && _nicManager.PulseInTransition())
            {
                _logger.LogDebug("Pulse is currently in transition; we not reset the DNS redirection choice at this time.");
                stateChangeAborted = true;
                return;
            }

            bool reverting = false;
            _nicManager.EnsureNicState(_addressFamily, redirection, out reverting);
            // Settings that revert back are treated as a fail-open cause. The defaults are applied
            // again, and this stays in force until a reset.
            if (reverting && _forceOpen == ForceOpenReason.NotForced)
            {
                _logger.LogDebug("found a network interface whose dns settings are reverting; dns protection will be suspended until there is a network change");
                _forceOpen = ForceOpenReason.DnsSettingsAreReverting;
                redirection = DnsRedirectionChoice.UseDefault;
                _nicManager.EnsureNicState(_addressFamily, redirection, out reverting);
            }
        }

        /// <summary>
        /// Builds proxy options from policy, flags and identity. It restarts or swaps the proxy
        /// only when ShouldRestart says so, and always pushes the details to the NIC manager.
        /// </summary>
        private void ScheduledUpdateProxyState(string targetResolver, string deviceId, bool noAutoSuffix, bool noNXDOMAIN, string userADGuid, string userUPN, string userSAMName,
               out bool restartedProxy, out bool restartAborted, out bool redirectionFailed)
        {
            restartedProxy = false;
            restartAborted = false;
            redirectionFailed = false;

            if (_workThread.WorkThreadId != Thread.CurrentThread.ManagedThreadId)
            {
                _logger.LogError("ScheduledUpdateProxyState must execute on the work thread");
                return;
            }

            if (_proxy == null)
            {
                if (_nicManager.PulseInTransition())
                {
                    // Pulse may be momentarily out of commission because it is recalculating account, device, or application policy and configuration.
                    // To avoid switching wildly or ignoring settings, we ago across this apparent upset in connectivity and just probe again
                    // after a couple of seconds.
                    _logger.LogDebug("Pulse is in transition; delaying system monitor for a few seconds...");
                    restartAborted = true;
                    return;
                }
                else
                {
                    if (_nicManager.RestoreNicDefaults(_addressFamily))
                    {
                        if (_currentState != DnsRunState.FailOpen)
                        {
                            _logger.LogWarn("proxy is null; changed state: [{0}] => [{1}]", _currentState, DnsRunState.FailOpen);
                            _currentState = DnsRunState.FailOpen;
                            if (ProtectionStateChangedEvent != null)
                                ProtectionStateChangedEvent(_addressFamily, _currentState);
                        }
                    }
                }

                return;
            }


            // The whitelist is rebuilt for the first policy, or when a new policy object has a
            // different list. Empty lines are dropped.
            bool updatedWhitelist = _currentPolicy == null && _pendingPolicy != null;

            if (_currentPolicy != null && _pendingPolicy != null && (object)_currentPolicy != (object)_pendingPolicy)
            {
                if (_pendingPolicy.Whitelist != null && _currentPolicy.Whitelist != null)
                    updatedWhitelist = !_pendingPolicy.Whitelist.SequenceEqual(_currentPolicy.Whitelist);
                else
                    updatedWhitelist = _pendingPolicy.Whitelist != _currentPolicy.Whitelist;
            }

            if (updatedWhitelist)
            {
                _whitelistLines.Clear();
                if (_pendingPolicy.Whitelist != null)
                {
                    _whitelistLines.AddRange(_pendingPolicy.Whitelist);
                    _whitelistLines.RemoveAll(String.IsNullOrEmpty);
                }
            }

            DnsRunState targetState = _targetState;
            if (targetState == DnsRunState.Reserved)
                targetState = _initialState;

            // The proxy mode follows the disabling reasons in priority order: Calranex TND,
            // AnyConnect full tunnel, customer network, then forced open.
            if (_disabledOnCalranexTrustedNetwork)
                targetState = DnsRunState.CalranexTrustedNetwork;
            else if (_disabledOnAnyConnectFullTunnel)
                targetState = DnsRunState.DisabledDueToACVpn;
            else if (_disabledOnCustomerTrustedNetwork)
                targetState = DnsRunState.TrustedCustomerNetwork;
            else if (_forceOpen != ForceOpenReason.NotForced)
                targetState = DnsRunState.FailOpen;

            ProxyState proxyState = ProxyState.Encrypted;
            if (targetState == DnsRunState.Protected)
            {
                proxyState = ProxyState.Transparent;
            }

            // The proxy is stopped only once the reported state already matches the disabling
            // reason, so the first pass after detection still runs it.
            if ((_disabledOnCustomerTrustedNetwork && _currentState == DnsRunState.TrustedCustomerNetwork && targetState == DnsRunState.TrustedCustomerNetwork) ||
                (_disabledOnAnyConnectFullTunnel && _currentState == DnsRunState.DisabledDueToACVpn && targetState == DnsRunState.DisabledDueToACVpn) ||
                (_disabledOnCalranexTrustedNetwork && _currentState == DnsRunState.CalranexTrustedNetwork && targetState == DnsRunState.CalranexTrustedNetwork))
            {
                if (_proxy.IsRunning)
                {
                    _logger.LogInfo("run state is {0}; shutting down {1}...", _currentState, _proxy.ProcName);
                    _proxy.Stop();
                    _nicManager.SetDnsCryptProxyStopped(_addressFamily);
                }
                return; // ignore networks we are told to ignore
            }

            bool enable6 = true;
            if (Flags.GetFlags(_logger).Disable6)
            {
                enable6 = false;
            }
            else if (Flags.GetFlags(_logger).Enable6)
            {
                enable6 = true;
            }
            else if (_pendingPolicy != null && _pendingPolicy.EnabledDns6)
            {
                enable6 = true;
            }
            else
            {
                enable6 = false;
            }
            bool enableDns6 = enable6;

            bool enable4 = true;
            if (Flags.GetFlags(_logger).Disable4)
            {
                enable4 = false;
            }
            else if (Flags.GetFlags(_logger).Enable4)
            {
                enable4 = true;
            }
            else if (_pendingPolicy != null && _pendingPolicy.EnabledDns4)
            {
                enable4 = true;
            }
            else
            {
                enable4 = false;
            }
            bool enableDns4 = enable4;

            if ((_addressFamily == AddressFamily.InterNetworkV6 && !enableDns6) || (_addressFamily == AddressFamily.InterNetwork && !enableDns4))
            {
                // Must reset other things if we're not enabled to do an update!
                if (_proxy.IsRunning)
                {
                    _logger.LogInfo("{0} should not be enabled for this network stack; shutting it down...", _proxy.ProcName);
                    _proxy.Stop();
                    _nicManager.SetDnsCryptProxyStopped(_addressFamily);
                }

                return;
            }

            // When identity is off, user fields and the LAN address are blanked so they are not
            // passed to the proxy.
            if (Flags.GetFlags(_logger).DisableIdentityIsSet || ((!Flags.GetFlags(_logger).ForceIdentityIsSet) && (_pendingPolicy == null || !_pendingPolicy.EnableIdentity)))
            {
                userADGuid = string.Empty;
                userUPN = string.Empty;
                userSAMName = string.Empty;
                _username = string.Empty;
                _lanIp = string.Empty;
            }

            // Flush the cache to address issues like VPN connectivity dropping because of
            // a Strict offline domain policy.
            int timeout = 0;
            if (_pendingPolicy != null)
            {
                if (Flags.GetFlags(_logger).DnsTimeoutOverrideValue != 0)
                {
                    timeout = Flags.GetFlags(_logger).DnsTimeoutOverrideValue;
                }
                else
                {
                    timeout = _pendingPolicy.DnsTimeoutOverrideSeconds;
                }

                _dnsTimeoutManager.SpecifiedDnsTimeout = timeout;
            }


            string[] cNetProbe = null;

            if (_pendingPolicy != null && !string.IsNullOrEmpty(_pendingPolicy.CustomerNetworkProbeName))
            {
                cNetProbe = _pendingPolicy.CustomerNetworkProbeName.Split(',');
            }

            // The local flag list replaces the policy probe names completely.
            if (Flags.GetFlags(_logger).CustomerNetworkProbeNameList != null)
            {
                cNetProbe = Flags.GetFlags(_logger).CustomerNetworkProbeNameList.ToArray();
            }

            // Check for proxy generation change - by default we don't use
            // gen1, but if we're told to, we'll switch to gen1 over and over
            // until the name resolves, but it will fail always and never go past
            // gen1 checks
            IDnsCryptProxy proxyToUse = null;
            // Switches generation when policy or a flag differs from the running one. The old
            // proxy is stopped before the reference is replaced.
            if ((_pendingPolicy != null && _pendingPolicy.UseOriginalDNSCryptProxy) || Flags.GetFlags(_logger).UseOriginalDNSCryptProxy)
            {
                if (1 != _proxy.DCPVersion)
                {
                    proxyToUse = _proxy.BuildGen1();
                }
            }
            else
            {
                if (1 == _proxy.DCPVersion)
                {
                    proxyToUse = _proxy.BuildGen2();
                }
            }

            if (proxyToUse != null)
            {
                _logger.LogNotice("switch from using {0} (gen {1}) to {2} (gen {3})...",
                    _proxy.ProcName, _proxy.DCPVersion,
                    proxyToUse.ProcName, proxyToUse.DCPVersion);
                if (_proxy.IsRunning)
                {
                    _logger.LogInfo("run state is {0}; shutting down {1}...", _currentState, _proxy.ProcName);
                    _proxy.Stop();
                    _nicManager.SetDnsCryptProxyStopped(_addressFamily);
                }

                _proxy = proxyToUse;
            }


            // Construct execution parameters to pass to the proxied DNS server process using the policy contents
            DnsCryptProxy.ExecutionParameters opts = DnsCryptProxy.BuildExecutionParameters(
                                                            _logger, _nicManager, _dnsTimeoutManager,
                                                            _addressFamily, targetResolver, deviceId, _orgInfo.OrganizationId, userADGuid, userUPN, userSAMName, _lanIp,
                                                            proxyState, _whitelistLines, noAutoSuffix, noNXDOMAIN,
                                                            (_pendingPolicy != null && _pendingPolicy.UseLegacyBindingOrder) || Flags.GetFlags(_logger).UseLegacyBindingOrder,
                                                            _requiredResolvers,
                                                            _excludedResolvers,
                                                            _additionalWhitelistEntries,
                                                            cNetProbe,
                                                            _proxy
                                                        );

            UInt32 proxyPid = 0;
            if (_proxy.IsRunning)
                proxyPid = (UInt32)_proxy.PID;

            Boolean resolversFoundForV4, resolversFoundForV6;
            _networkChecker.GetResolversForActiveNics(out resolversFoundForV4, out resolversFoundForV6);

            // Do not start up the proxy on the assumption that the network comes up on
            // consecutive runs.
            bool createProxy = false;
            // The proxy is started only if the active NICs have resolvers of this family.
            if (_addressFamily == AddressFamily.InterNetworkV6 & resolversFoundForV6)
                createProxy = true;
            else if (_addressFamily == AddressFamily.InterNetwork && resolversFoundForV4)
                createProxy = true;

            // This value of opts will be sufficient for an immediate test that it has changed
            // and can be used by Task Scheduler
            // Not doing this causes it to freak out when it sees a parameterless "in"
            if (createProxy && opts.resolvConfContent.Count == 0)
            {
                createProxy = false;
            }

            if (!createProxy)
            {
                _logger.LogVerbose("{0} will not be started - no network or no resolvers found for this network stack", _proxy.ProcName);
            }

            // opts = results of parsing application policy
            // Check for initial launch condition
            // User has changed SE?
            // Upstream DNS for user or application has changed?
            // Client local DNS settings change?
            string restartReason;
            if (_proxy.ShouldRestart(opts, out restartReason))
            {
                if (createProxy)
                    _logger.LogDebug("{0} will restart; {1}", _proxy.ProcName, restartReason);

                if (_proxy.IsRunning)
                {
                    // If the NIC manager cannot take the running proxy out of use, the restart is
                    // abandoned for this pass.
                    if (!_nicManager.SetDnsCryptProxyStopped(_addressFamily))
                    {
                        // If the pulse is in transition and our next move is to switch over to DHCP, wait.
                        // Chances are we have flipped to other redirection and this is causing problems for the DNS configuration but that
                        // should be momentary and resolve when the transition completes.
                        restartAborted = true;
                        return;
                    }
                }

                if (_nicManager.PulseInTransition())
                {
                    // Pulse may be momentarily out of commission because it is recalculating account, device, or application policy and configuration.
                    // To avoid switching wildly or ignoring settings, we ago across this apparent upset in connectivity and just probe again
                    // after a couple of seconds.
                    _logger.LogDebug("Pulse is in transition; delaying system monitor for a few seconds...");
                    restartAborted = true;
                    return;
                }
                else if (!_nicManager.RestoreNicDefaults(_addressFamily))
                {
                    restartAborted = true;
                    return;
                }
                else if (createProxy)
                {
                    // Reserved is announced around a restart, except in states where the proxy is
                    // meant to be off anyway.
                    if (_currentState != DnsRunState.Reserved && _currentState != DnsRunState.DisabledDueToACVpn && _currentState != DnsRunState.CalranexTrustedNetwork)
                    {
                        _logger.LogDebug("restarting {0}; changed state: [{1}] => [{2}]", _proxy.ProcName, _currentState, DnsRunState.Reserved);
                        _currentState = DnsRunState.Reserved;
                        if (ProtectionStateChangedEvent != null)
                        {
                            ProtectionStateChangedEvent(_addressFamily, _currentState);
                        }
                    }
                }

                if (_proxy.IsRunning)
                {
                    _proxy.Stop();
                    _nicManager.SetDnsCryptProxyStopped(_addressFamily);

                    // Hack to fix issue when Pulse/PririRen state machine wouldn't heal the system. Probably a DCP binding issue that can be healed by deleting this file
                    // At this point if windows firewall service gets completely broken from the proxied start/stop,
                    // we might be wedged. So nuke the persisted nic defaults
                    NicDefaultsStore nicDefaultsStore = _nicManager.GetNicDefaultsStore();
                    if (nicDefaultsStore != null)
                    {
                        _logger.LogDebug("Recreating PersistedNicDefaults.json");
                        nicDefaultsStore.UpdateNicDefaultsOnDisk();
                    }
                }

                restartedProxy = false;
                if (createProxy)
                {
                    // Generate the resolv.conf content
                    HashSet<string> resolversWithNoIdentity;
                    List<INetworkInterface> ignoredNics;
                    // The content is built again right before launch, so the proxy gets the latest
                    // resolver list, including required and excluded entries.
                    opts.resolvConfContent = DnsCryptProxy.GenerateResolvConfContent(_logger, _nicManager, _addressFamily, _requiredResolvers, _excludedResolvers, out resolversWithNoIdentity, out ignoredNics);


                    // Run the proxied DNS sevice process
                    restartedProxy = _proxy.Start(opts);

                    if (!restartedProxy)
                    {
                        // A failed launch sends the target state to FailOpen, so NICs go back to
                        // their defaults on this pass.
                        _targetState = DnsRunState.FailOpen;
                        if (createProxy)
                            _logger.LogDebug("failed to launch {0}", _proxy.ProcName);
                        else
                            _logger.LogTrace("failed to restart {0}", _proxy.ProcName);
                    }
                    else
                    {
                        _logger.LogTrace("{0} launched", _proxy.ProcName);
                        proxyPid = (UInt32)_proxy.PID;

                        if (targetState != DnsRunState.Protected)
                        {
                            // In encrypted mode there is a 1 s pause after launch, so the probes
                            // that follow reach a listening proxy.
                            Thread.Sleep(1000);
                        }
                    }
                }
            }

            // Apply profile or pulse user parameters
            redirectionFailed = !_nicManager.SetDnsCryptProxyDetails(_addressFamily, proxyPid, opts);
            if (redirectionFailed)
            {
                _logger.LogDebug("redirection failed after updating proxy settings");
            }
        }

        /// <summary>
        /// Interrupted results are thrown away and the customer check time is cleared, so the next
        /// round probes again from a clean start.
        /// </summary>
        private void ScheduledDiscoverNetwork(bool systemResolversAreResponding, out bool interrupted)
        {
            NetworkDiscoveryResults results = null;
            ScheduledDiscoverNetworkHelper(systemResolversAreResponding, out interrupted, out results);

            if (interrupted)
            {
                _lastCustomerNetworkCheck = DateTime.MinValue;
                return;
            }

            _lastDiscoveryResults = results;
            _owner.notifyNetworkDiscoveryResults(_addressFamily, _lastDiscoveryResults);
        }

        /// <summary>
        /// One discovery round. It works out the VPN and TND disable flags, runs the customer
        /// probe, runs VA probes against each NIC's default resolvers, and then runs encrypted and
        /// transparent probes through the local proxy.
        /// </summary>
        private void ScheduledDiscoverNetworkHelper(bool systemResolversAreResponding, out bool interrupted,
            out NetworkDiscoveryResults discoveryResults)
        {
            interrupted = false;

            // Set up the global probe identifier
            int globalProbeId = _probeIdGenerator.Next(65563);
            discoveryResults = new NetworkDiscoveryResults
            {
                originId = _config.OriginId,
                probeGroupId = globalProbeId
            };

            if (_workThread.WorkThreadId != Thread.CurrentThread.ManagedThreadId)
            {
                _logger.LogError("ScheduledDiscoverNetworkHelper must execute on the work thread");
                return;
            }

            bool disableOnAnyConnect = _anyConnectFullTunnelVpnIsActive && (_forceDisableOnACFullTunnel || ((_pendingPolicy != null) && _pendingPolicy.DisableOnACVpn));
            bool anyConnectStateChanged = disableOnAnyConnect != _disabledOnAnyConnectFullTunnel;
            if (anyConnectStateChanged)
            {
                _logger.LogDebug("AnyConnect full tunnel VPN status changed from {0} to {1}", _disabledOnAnyConnectFullTunnel, disableOnAnyConnect);
            }

            bool respectCalranexTnd = _onCalranexTnd && (_forceRespectCalranexTnd || ((_pendingPolicy != null) && _pendingPolicy.RespectCalranexTnd));
            bool calranexStatusHasChanged = _disabledOnCalranexTrustedNetwork != respectCalranexTnd;
            if (calranexStatusHasChanged)
            {
                _logger.LogDebug("Network Calranex Trusted Network status changed from {0} to {1}", _disabledOnCalranexTrustedNetwork, respectCalranexTnd);
            }

            _disabledOnAnyConnectFullTunnel = disableOnAnyConnect;
            // These flags are updated before any probing, so they take effect even if the rest of
            // the round is skipped.
            _disabledOnCalranexTrustedNetwork = respectCalranexTnd;

            // Calranex TND: If enabled and network is deemed to be in the trusted state, disable protection; log status
            if (_disabledOnAnyConnectFullTunnel || _disabledOnCalranexTrustedNetwork)
            {
                if (calranexStatusHasChanged)
                {
                    _logger.LogDebug("This network is trusted by Calranex; DNS protection will be disabled");
                }
                if (anyConnectStateChanged)
                {
                    _logger.LogDebug("AnyConnect full tunnel came up; DNS protection will be disabled");
                }
                return;
            }

            // Check per-stack configuration settings; no need to do other stuff if this check jumps the pond early
            bool enable6 = true;
            if (Flags.GetFlags(_logger).Disable6)
            {
                enable6 = false;
            }
            else if (Flags.GetFlags(_logger).Enable6)
            {
                enable6 = true;
            }
            else if (_pendingPolicy != null && !_pendingPolicy.EnabledDns6)
            {
                enable6 = false;
            }
            bool enableDns6 = enable6;

            bool enable4 = true;
            if (Flags.GetFlags(_logger).Disable4)
            {
                enable4 = false;
            }
            else if (Flags.GetFlags(_logger).Enable4)
            {
                enable4 = true;
            }
            else if (_pendingPolicy != null && !_pendingPolicy.EnabledDns4)
            {
                enable4 = false;
            }
            bool enableDns4 = enable4;

            if ((_addressFamily == AddressFamily.InterNetworkV6 && !enableDns6)
                || (_addressFamily == AddressFamily.InterNetwork && !enableDns4))
            {
                _logger.LogTrace("DNS protection for {0} is not enabled; network discovery will not occur", _addressFamily);
                return;
            }

            try
            {
                // The uncertain value is thrown away right now
                List<string> uncertain;
                List<string> allActiveNicIds = _nicManager.GetActiveNicIds(_addressFamily, out uncertain);

                if (allActiveNicIds.Count == 0
                    || !systemResolversAreResponding)
                {
                    _logger.LogTrace("dns protection should not be active for this network stack; there are no active network adapters", _addressFamily);
                    if (!_lastProbeAbortedDueToNoActiveAdapters)
                    {
                        _logger.LogWarn("no active adapters; aborting network discovery");
                    }
                    else
                    {
                        _logger.LogTrace("no active adapters; aborting network discovery");
                    }

                    _lastProbeAbortedDueToNoActiveAdapters = true;

                    // We need to fail open -- just zero out the values and keep going
                    _encryptedProbeFailureCount = MaxProbeFailures;
                    _protectedProbeFailureCount = MaxProbeFailures;

                    if (DnsRunState.FailOpen != _currentState)
                    {
                        _logger.LogDebug(
                              "protection for dns queries sent using this network stack will be suspended to lack of active network adapters");
                    }

                    return;
                }
                else
                {
                    _lastProbeAbortedDueToNoActiveAdapters = false;
                }

                List<string> resolvers = new List<string>();

                // Get the active NICs ids and, from that, load their configured DNS servers.
                // We'll send network probes to these resolvers as the "backups" to localhost.
                // Now cut the localhost out of that list to avoid transparent mode "proxies the proxy" because
                // we've replaced Windows' DNS cache with the local one, so using all of the resolvers would be using the proxy
                // to see if the proxy is confused.
                foreach (string nicId in allActiveNicIds)
                {
                    NicDetails nicDetails = _nicManager.GetNicDefaults(_addressFamily, nicId);
                    if (nicDetails != null)
                    {
                        resolvers.AddRange(nicDetails.dns);
                        resolvers.AddRange(nicDetails.dnsReg);
                        // Removes the proxy's own address. Otherwise a probe "through the
                        // resolvers" would just reach the proxy again.
                        resolvers.RemoveAll(x => _proxy.Localhost == x);
                        // Unless we're configured to include them, we remove any adlocal resolvers from the probe list
                        if (Flags.GetFlags(_logger).IncludeAnyCastSiteLocalResolvers == 0)
                        {
                            resolvers.RemoveAll(x => NicUtils.IsSiteLocalAnyCast(x));
                        }
                    }
                }

                List<string> customProbes = new List<string>();

                // Parse customer network probe parameters, if they are specified in policy.
                if (_pendingPolicy != null && !string.IsNullOrEmpty(_pendingPolicy.CustomerNetworkProbeName))
                {
                    customProbes.AddRange(_pendingPolicy.CustomerNetworkProbeName.Split(','));
                }

                // Overrides from a configuration file that can be adjusted using fdog broadcasts via psexec or other utilities.
                var env = Flags.GetFlags(_logger).CustomerNetworkProbeNameList;
                if (env != null)
                {
                    customProbes = env;
                }

                // Do the customer network probe if we haven't done it recently
                // to just double check that we really aren't inside an enterprise on a trusted network
                // Here is what we'll do -- if there is no customer network probe active in the policy,
                // simply make sure _disabledOnCustomerTrustedNetwork is false and move on.
                // If not, check and see if we've done the customer network probe in the last few minutes.  (Right now we define
                // what that difference is in code, not policy.)  If we haven't done it in a while, do the probe, capture the
                // value of _disabledOnCustomerTrustedNetwork, and move on.

                DateTime customerNetworkCheckTime = DateTime.Now;
                // With no probe names, the customer trusted flag is cleared every round.
                if (customProbes.Count == 0)
                {
                    _disabledOnCustomerTrustedNetwork = false;  // We don't use customer network probe in this policy
                } // We are in policy for this customer probe, and we either don't have a value yet, or it's time to re-evaluate
                else if (DateTime.Now.Subtract(_lastCustomerNetworkCheck).TotalMilliseconds > _customerNetworkCheckIntervalMilli)
                {
                    if (_lastCustomerNetworkCheck == DateTime.MinValue)
                    {
                        _logger.LogDebug("performing customer network probe (future customer probe logging will be logged at trace level unless something changes)...");
                    }
                    else
                    {
                        _logger.LogTrace("performing customer network probe...");
                    }
                    try
                    {
                        // One success on any resolver with any probe name is enough. The loop
                        // stops at the first success.
                        foreach (string target in resolvers)
                        {
                            if (_stopping)
                            {
                                customerNetworkCheckTime = DateTime.MinValue;
                                _logger.LogInfo("Service is stopping; exiting dns probe thread");
                                return;
                            }


                            // Normally we would pay attention to the _pendingPolicy.CustomerNetworkProbeRecurse flag.  However, when we are
                            // changing the CPA server in pulse.vpn.config, we immediately restart the client.  In this case, the _pendingPolicy
                            // will not have been applied to the workqueue yet so we could end up trying to do a customer network probe recurse
                            // when the proxy is in fail open.  The result of this will be is we won't get an answer back from the captive portal,
                            // for example, which means we will erroneously consider ourselves on a trusted network.
                            // The little side effect of this method is is we could keep pinning ourselves to fail open if the proxy fails open
                            // and the network depends on a customer network probe recurse until we no longer detect the customer network domain,
                            // thus allowing trasparent mode.
                            bool customerNetRecurse = _pendingPolicy == null || !_pendingPolicy.CustomerNetworkProbeNoRecurse;
                            _logger.LogTrace("customer network probe of {0} to {1}",
                                string.Join(",", customProbes.ToArray()), 
                                target);
                            bool succeeded = false;
                            foreach (string probeName in customProbes)
                            {
                                succeeded = _dnsProbe.ProbeForCustomerNetwork(_logger, _addressFamily, probeName, target, customerNetRecurse);
                                if (succeeded)
                                    break;
                            }

                            if (_networkChanged)
                            {
                                interrupted = true;
                                customerNetworkCheckTime = DateTime.MinValue;
                                _logger.LogDebug("network change occurred during customer network probe; ignoring probe results.  The probe will occur again on next probe cycle.");
                                return;
                            }
                            if (succeeded)
                            {
                                if (!_disabledOnCustomerTrustedNetwork)
                                {
                                    _logger.LogDebug("customer network probe succeeded using resolver {0}; dns protection will be disabled", target);
                                }
                                _publicUmbrellaResolversWereSeen = true;
                                _disabledOnCustomerTrustedNetwork = true;
                                return;
                            }
                        }
                    }
                    finally
                    {
                        // Make sure our time is accurate even if we had to return in the midst of this loop
                        // due to (for example) a probe not succeeding.
                        _lastCustomerNetworkCheck = customerNetworkCheckTime;
                    }

                    if(_disabledOnCustomerTrustedNetwork) 
                    {
                        _logger.LogDebug("customer network probe failed; will attempt to apply dns protection");
                    }
                    _disabledOnCustomerTrustedNetwork = false;
                }

                if (_disabledOnCustomerTrustedNetwork)
                {
                    _logger.LogTrace("On a trusted customer network; dns probes disabled");
                    return;
                }

                HashSet<String> orgids = new HashSet<String>();
                String bundleId = String.Empty;
                foreach (string target in resolvers)
                {
                    if (_stopping)
                    {
                        interrupted = true;
                        _logger.LogInfo("service is stopping; exiting dns probe thread");
                        return;
                    }

                    _logger.LogTrace("VA/Network probe to {0}", target);
                    DnsProbeTelemetry vaTelemetry = new DnsProbeTelemetry(DnsProbeTelemetry.ProbeType.VA, target, globalProbeId);

                    DnsProbeResult probeResult = _dnsProbe.ProbeWithEDNS(_logger, target
                        , ProbeDomain);
                    if (_networkChanged)
                    {
                        interrupted = true;
                        _logger.LogDebug("VA/Network probe network change occurred during probe; ignoring probe results...");
                        return;
                    }

                    if (probeResult == null)
                    {
                        _logger.LogTrace("no probe response from backup resolver {0}", target);
                        LogTelemetry(vaTelemetry.ProbeFailed());
                        continue;
                    }

                    discoveryResults.gotLocalResponse = true;
                    LogTelemetry(vaTelemetry.ProbeSucceeded(probeResult.egressIp, probeResult.isBehindVa, probeResult.serverId));

                    // Check for a VA (takes effect immediately and causes state transition)
                    if (probeResult.isBehindVa)
                    {
                        // Check for ignore flag - service should proceed as if this didn't happen
                        if (_pendingPolicy.IgnoreVA)
                        {
                            _logger.LogTrace("{0} is a VA, but we're ignoring it due settings option", target);
                        }
                        else
                        {
                            // Update discovery results object; stop the probe loop and set the ERC to a VA bypass mode immediately
                            discoveryResults.behindVa = true;
                            discoveryResults.originId = probeResult.originId;
                            discoveryResults.bundleId = probeResult.bundleId;
                            discoveryResults.probeGroupId = globalProbeId;
                            discoveryResults.effectiveOrgId = probeResult.orgId;
                            _logger.LogTrace("got a VA response from local probe to {0}", target);
                            // A VA response ends the loop at once. The proxy probes are skipped
                            // and the VA's ids are reported.
                            return;
                        }
                    }

                    // Not officially using a real network yet; no state transition yet
                    // Keep probing because we could hit a blackhole or something
                    _logger.LogTrace("got probe response from backup resolver {0}", target);
                    orgids.Add(probeResult.originId);
                    if (!String.IsNullOrEmpty(probeResult.bundleId))
                        bundleId = probeResult.bundleId;
                }

                // If we got here, we haven't seen the VA yet
                discoveryResults.behindVa = false;
                discoveryResults.originId = String.Empty;
                discoveryResults.bundleId = String.Empty;
                discoveryResults.effectiveOrgId = String.Empty;

                if (_stopping)
                {
                    interrupted = true;
                    _logger.LogInfo("service is stopping; aborting dns probe");
                    return;
                }

                // Only if the pulse.dns.exe service is running should we probe it with the Encrypted and Protected
                // resolvers.  When the service isn't running, this loop would continue by probing the lp address
                // which is initialized to all zeroes.  What this does is to present a confusing set of log entries
                // which say, for example, Encrypted Probe with target 0.0.0.0...
                if (!_proxy.IsRunning)
                {
                    _logger.LogInfo("{0} is not running; can not probe through it", _proxy.ProcName);
                    return;
                }

                // Probe locally to see if we are behind a trusted network
                // Any trusted ORG Id on the request means we could be behind a local proxy
                // If privacy is disabled, skip the localhost and orgid check
                DnsProbeTelemetry encryptedTelemetry = new DnsProbeTelemetry(DnsProbeTelemetry.ProbeType.Encrypted, _localhostIpAddress, globalProbeId);
                DnsProbeResult encryptedProbeResult = null;

                // While the proxy has certificate errors, the encrypted probe is skipped and
                // counted as a failure, unless a flag disables this shortcut.
                if ((_proxy.CertificateRetrievalErrorCount == 0) || Flags.GetFlags(_logger).DisableServerCertificateFailureOptimization)
                {
                    _logger.LogTrace("performing encrypted dns probe to {0}", _localhostIpAddress);
                    encryptedProbeResult = _dnsProbe.Probe(_logger, _localhostIpAddress, EncryptedProbeDomain);
                    if (_networkChanged)
                    {
                        interrupted = true;
                        _logger.LogDebug("pririRenProbeResult Network change occurred during probe; ignoring probe results...");
                        return;
                    }
                }
                else
                {
                    _logger.LogTrace("{0} has not yet obtained its certificate; skipping encrypted probe", _proxy.ProcName);
                }

                if (encryptedProbeResult == null)
                {
                    LogTelemetry(encryptedTelemetry.ProbeFailed());
                    _encryptedProbeFailureCount++;
                    _logger.LogTrace("no response from encrypted probe; encrypted failure count is {0}", _encryptedProbeFailureCount);
                }
                else
                {
                    discoveryResults.gotEncryptedResponse = true;
                    _encryptedProbeFailureCount = 0;
                    string probeTelemetryReason = string.Empty;
                    if (!encryptedProbeResult.isPririRenAvailable)
                    {
                        _logger.LogTrace("got encrypted probe response from unknown, num TXT records: {0}; clearning encrypted probe failure count", encryptedProbeResult.txtRecordCount);
                    }
                    else
                    {
                        _logger.LogTrace("received encrypted probe response from PririRen; clearning encrypted probe failure count");
                        discoveryResults.pririRenRespondedEncrypted = true;
                        discoveryResults.bundleId = encryptedProbeResult.bundleId;
                        discoveryResults.effectiveOrgId = encryptedProbeResult.orgId;
                        // Trusted network needs all of these: policy NetworkDisable, a real origin
                        // id that differs from ours, the same id seen from a local resolver, and
                        // no IgnoreNetwork flag.
                        if (_pendingPolicy != null && _pendingPolicy.NetworkDisable &&
                            !String.IsNullOrEmpty(encryptedProbeResult.originId) &&
                            encryptedProbeResult.originId != "0" && _config.OriginId != encryptedProbeResult.originId &&
                            orgids.Contains(encryptedProbeResult.originId) &&
                            !Flags.GetFlags(_logger).IgnoreNetwork)
                        {
                            discoveryResults.originId = encryptedProbeResult.originId;
                            discoveryResults.onTrustedNetwork = true;
                            discoveryResults.bundleId = bundleId;
                            probeTelemetryReason = String.Format("ERC is on a trusted network (originid {0})", encryptedProbeResult.originId);
                            _logger.LogTrace("cloud origin id matched a local origin id");
                        }
                    }

                    LogTelemetry(encryptedTelemetry.ProbeSucceeded(encryptedProbeResult.egressIp, encryptedProbeResult.isPririRenAvailable, encryptedProbeResult.serverId, probeTelemetryReason));
                }

                // Check Transparent mode if we are could possible use enable transparent mode (currently TRANSPARENT is Protected Mode canidate) 
                if (_proxy.State == ProxyState.Transparent
                    || encryptedProbeResult == null || !encryptedProbeResult.isPririRenAvailable)
                {
                    if (_stopping)
                    {
                        interrupted = true;
                        _logger.LogInfo("service is stopping; exiting dns probe");
                        return;
                    }

                    // We're already in transparennt mode, so we do not need a proxy for transparent mode => use localhost
                    // If we are in Encrypted mode we still need to find out if we could upgrade to Transparency,
                    // so go ahead and probe the localhost on Protected mode, so transparency can be checked
                    // Protected mode requires querying localhost (the proxy server)

                    DnsProbeTelemetry localTelemetry = new DnsProbeTelemetry(DnsProbeTelemetry.ProbeType.Protected, _localhostIpAddress, globalProbeId);
                    _logger.LogTrace("performing transparent probe to {0}", _localhostIpAddress);
                    DnsProbeResult transparentProbeResult = _dnsProbe.Probe(_logger, _localhostIpAddress, TransparentProbeDomain);
                    if (_networkChanged)
                    {
                        interrupted = true;
                        _logger.LogDebug("Network change occurred during probe; ignoring dns probe results...");
                        return;
                    }

                    if (transparentProbeResult == null)
                    {
                        _protectedProbeFailureCount++;
                        _logger.LogTrace("no response from protected probe setting protected error count to {0}", _protectedProbeFailureCount);
                        LogTelemetry(localTelemetry.ProbeFailed());
                    }
                    else
                    {
                        discoveryResults.gotProtectedResponse = true;
                        _protectedProbeFailureCount = 0;

                        string probeTelemetryReason = string.Empty;
                        if (transparentProbeResult.isPririRenAvailable && !transparentProbeResult.foundDeviceId)
                        {
                            _logger.LogTrace("We see that the network is protected by Umbrella, but for some reason we aren't seeing a device id in the probe response from localhost, which means EDNS0 is being thrown out.  We will not enter Protected state.");
                            // A response without a device id is treated as the limit of failures,
                            // so Protected is not chosen.
                            _protectedProbeFailureCount = MaxProbeFailures;
                        }
                        else if (!transparentProbeResult.isPririRenAvailable)
                        {
                            _logger.LogTrace("got protected response from unknown, num TXT records: {0}; clearing protected probe failure count", transparentProbeResult.txtRecordCount);
                        }
                        else
                        {
                            _logger.LogTrace("got protected response from PririRen; clearning protected probe failure count");
                            _protectedProbeFailureCount = 0;
                            discoveryResults.pririRenRespondedProtected = true;
                            discoveryResults.bundleId = transparentProbeResult.bundleId;
                            discoveryResults.effectiveOrgId = transparentProbeResult.orgId;
                            if (_pendingPolicy != null && _pendingPolicy.NetworkDisable &&
                                !String.IsNullOrEmpty(transparentProbeResult.originId) &&
                                transparentProbeResult.originId != "0" && _config.OriginId != transparentProbeResult.originId &&
                                orgids.Contains(transparentProbeResult.originId) &&
                                !Flags.GetFlags(_logger).IgnoreNetwork)
                            {
                                discoveryResults.onTrustedNetwork = true;
                                discoveryResults.originId = transparentProbeResult.originId;
                                discoveryResults.bundleId = bundleId;
                                probeTelemetryReason = String.Format("ERC is on a trusted network (originid {0})", transparentProbeResult.originId);
                                _logger.LogTrace("cloud origin id matched a local origin id");
                            }
                        }
                        LogTelemetry(localTelemetry.ProbeSucceeded(transparentProbeResult.egressIp, transparentProbeResult.isPririRenAvailable, transparentProbeResult.serverId, probeTelemetryReason));
                    }
                }

                // Also set by ScheduledDiscoverNetwork after return. This earlier set is
                // overwritten by the same object.
                _lastDiscoveryResults = discoveryResults;

                // Update state for all networks
                if (discoveryResults != null)
                {
                    if (discoveryResults.pririRenRespondedProtected
                        || discoveryResults.pririRenRespondedEncrypted)
                    {
                        _publicUmbrellaResolversWereSeen = true;
                    }
                }
            }
            catch (ThreadAbortException)
            {
                interrupted = true;
                discoveryResults = null;
                _logger.LogInfo("Thread DoCheckDNSNetwork aborted (bad and unexpected)");
            }
            catch (Exception ex)
            {
                // Any exception marks the round interrupted. The caller keeps the previous results
                // and retries soon.
                interrupted = true;
                discoveryResults = null;
                _logger.LogError("Exception in DoCheckDNSNetwork: {0}", ex);
            }
        }
        private bool ScheduledCheckForValidResolvers(AddressFamily addressFamily)
        {
            INetworkInterface[] ignored;
            foreach (INetworkInterface nic in NicUtils.FilterForActiveNics(_nicManager.GetAllNics(out ignored), addressFamily))
            {
                if (nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    foreach (IPAddress dnsAddr in nic.GetIPProperties().DnsAddresses)
                    {
                        if (addressFamily == dnsAddr.AddressFamily)
                            return true;
                    }
                }
            }
            return false;
        }

        // Special logic to expose an A address that the networking library doesn't provide publicly as a query target for validation purposes.
        private static string AResolverAddress
        {
            get
            {
                string ret = Flags.GetFlags(null).UseTestingARecordsSourceFromFile;
                if (string.IsNullOrEmpty(ret))
                    ret = Flags.GetFlags(null).UseTestingARecordsSourceFromFile;

                if (string.IsNullOrEmpty(ret))
                    ret = "api-ipv4.pririren.com";

                return ret;
            }
        }

        // Special logic to expose an AAAA address that the networking library doesn't provide publicly as a query target for validation purposes.
        private static string AAAAResolverAddress
        {
            get
            {
                string ret = Flags.GetFlags(null).UseTestingAAAARecordsSourceFromFile;
                if (string.IsNullOrEmpty(ret))
                    ret = Flags.GetFlags(null).UseTestingAAAARecordsSourceFromFile;

                if (string.IsNullOrEmpty(ret))
                    ret = "api-ipv6.pririren.com";

                return ret;
            }
        }

        /// <summary>
        /// Entry point of the thread that determines which state the proxy should be in.
        /// </summary>
        private void ScheduledCalculateNextState()
        {
            if (_workThread.WorkThreadId != Thread.CurrentThread.ManagedThreadId)
            {
                _logger.LogError("ScheduledCalculateNextState must execute on the work thread");
                return;
            }

            // Without discovery results the previous target is kept.
            if (_lastDiscoveryResults == null)
            {
                return;
            }

            // Defaults to the slow interval. The branches below may shorten it for retries.
            _probeIntervalSec = ProxyOkInterval;

            _logger.LogTrace("determining protection state...");

            // The order of these branches is the priority order. Disabling reasons come first,
            // then VA, trusted network, forced open, stack availability, and only then the probe
            // results.
            if (_disabledOnCalranexTrustedNetwork)
            {
                _logger.LogTrace("Calranex trusted network was found");
                _targetState = DnsRunState.CalranexTrustedNetwork;
            }
            else if (_disabledOnAnyConnectFullTunnel)
            {
                _logger.LogTrace("AnyConnect full tunnel is up");
                _targetState = DnsRunState.DisabledDueToACVpn;
            }
            else if (_disabledOnCustomerTrustedNetwork)
            {
                _logger.LogTrace("third party trusted network was found");
                _targetState = DnsRunState.TrustedCustomerNetwork;
            }
            else if (_lastDiscoveryResults.behindVa)
            {
                _logger.LogTrace("VA was found");
                _targetState = DnsRunState.BehindVA;
            }
            else if (_lastDiscoveryResults.onTrustedNetwork)
            {
                _logger.LogTrace("trusted network was found");
                _targetState = DnsRunState.BehindNetwork;
            }
            else if (_forceOpen != ForceOpenReason.NotForced)
            {
                _logger.LogTrace("forcing fail open; reason: {0}", _forceOpen);
                _targetState = DnsRunState.FailOpen;
            }
            else if (!_networkStackIsAvailable)
            {
                _logger.LogTrace("a required network stack is not available");
                _targetState = DnsRunState.FailOpen;
            }
            // We require pririren responses to an encrypted probe NO MATTER WHAT
            // When we retrieved the local ip address from the 'public' network address we wouldn't
            // know that we were inside an enterprise network that disallows public DNS colocated
            // with a relatively permissive firewall.  We would POSITIVELY assign the state machine
            // to proxied (try the encrypted probe and fail eventually) or transparent mode (localhost DNS probe by encrypted.debug.pririren.com
            // with the ecs option set and got back a device id) and then proceed to get into fail open mode
            // because the user would never start apps.
            // Now we require a response to encrypted probe no matter what and then verify that Calranex or
            // some other active probing software isn't interferring with the DNS traffic used for encrypted probes.
            else if (_lastDiscoveryResults.pririRenRespondedEncrypted)
            {
                _logger.LogTrace("got an encrypted probe response from an PririRen resolver");
                _targetState = DnsRunState.Encrypted;
            }
            else if (_lastDiscoveryResults.pririRenRespondedProtected)
            {
                // Was seeing situations where we were always transitioning to transparent mode
                // on first put-on-trusted-network, so this keeps us in encrypted mode
                // for at least a couple of attempted encrypted probes

                if ((DnsRunState.Encrypted == _currentState) && (_encryptedProbeFailureCount < MaxProbeFailures))
                {
                    _logger.LogTrace("got a protected probe response from an PririRen resolver; but staying in encrypted pending more encrypted probe failures (currently {0})", _encryptedProbeFailureCount);
                    _targetState = DnsRunState.Encrypted;
                    _probeIntervalSec = ProxyRetryInterval;
                }
                else
                {
                    if (DnsRunState.Protected != _currentState)
                    {
                        _logger.LogDebug("encrypted probe error count has reached maximum allowable failures; we'll try protected mode next");
                    }
                    else
                    {
                        _logger.LogTrace("encrypted probe error count has reached maximum allowable failures; we'll try to stay in protected mode");
                    }
                    _logger.LogTrace("got a protected probe response from an PririRen resolver");
                    _targetState = DnsRunState.Protected;
                }
            }
            else if (_lastDiscoveryResults.gotEncryptedResponse || _lastDiscoveryResults.gotProtectedResponse)
            {
                _logger.LogTrace(
                    "got a response from what we think should be PririRen, but it was missing key data; likely a captured portal.  Will transition to fail open.");
                _targetState = DnsRunState.FailOpen;
            }
            else if ((_protectedProbeFailureCount >= MaxProbeFailures && _encryptedProbeFailureCount >= MaxProbeFailures))
            {
                _logger.LogTrace("both protected {0} and encrypted probe {1} failure counts have reached max failure count {2}.  Will transition to fail open", _protectedProbeFailureCount, _encryptedProbeFailureCount, MaxProbeFailures);
                _targetState = DnsRunState.FailOpen;
                _probeIntervalSec = ProxyOkInterval;

            }
            else if (!_lastDiscoveryResults.gotProtectedResponse && !_lastDiscoveryResults.gotEncryptedResponse)
            { // don't change state yet
                _logger.LogTrace("no response from either encrypted or protected probes");
                _probeIntervalSec = ProxyRetryInterval;
            }

            // The flag turns every Encrypted target into Protected, after all the other rules have
            // been applied.
            if (_targetState == DnsRunState.Encrypted && Flags.GetFlags(_logger).ForceTransparentIsSet)
            {
                _logger.LogDebug("forcing protected mode...");
                _targetState = DnsRunState.Protected;
            }
        }

        // Some software hijacks A and/or AAAA queries and screws them up.  This method detects
        // that interference and marks the failed A and/or AAAA record checks, which leads to fail open mode
        private void ScheduledVerifyNextState( out bool interrupted, out bool checkAgainSoon)
        {
            checkAgainSoon = false;
            interrupted = false;
            // Don't bother checking if we're not in an PririRen 
            if (_targetState != DnsRunState.Encrypted && _targetState != DnsRunState.Protected && _targetState != DnsRunState.FailOpen)
            {
                return;
            }

            // No state discovery yet, nothing to diff against
            if (_lastDiscoveryResults == null)
            {
                return;
            }

            if (_forceOpen != ForceOpenReason.NotForced || !_systemResolversAreResponding)
            {
                return;
            }

            if (!_proxy.IsRunning)
            {
                return;
            }


            // For this operation to return the correct verification results,
            // DefaceARecords must not be tripped AND the network probe needs
            // to have succeeded, AND the proxy must be running.
            if (!_lastDiscoveryResults.pririRenRespondedProtected &&
                !_lastDiscoveryResults.pririRenRespondedEncrypted)
            {
                return;
            }

            // If the proxy is in Encrypted mode, but we just transitioned to transparency, 
            // wait a few milliseconds, so the proxy can start listening on localhost:DNS, 
            // and then check to see if we still can do A/AAAA checks.
            if (_targetState == DnsRunState.Encrypted)
            {
                if (_proxy.State != ProxyState.Encrypted)
                {
                    return; // do nothing for now, because we just went transparent and can't use localhost for verification until it comes up
                }
                else if (!_lastDiscoveryResults.pririRenRespondedEncrypted)
                {
                    return; // Same reason as above, a.k.a some weird delay.  Wait for the next interval.
                }
            }
            else if (_targetState == DnsRunState.Protected)
            {
                if (_proxy.State != ProxyState.Transparent)
                {
                    return; // do nothing for now, because we just went encrypted (can't be here due to the above if check) and resolver is still supposed to be coming up
                }
                else if (!_lastDiscoveryResults.pririRenRespondedProtected)
                {
                    return; // Same reason as above, a.k.a some weird delay.  Wait for the next interval.
                }
            }

            TimeSpan dt = DateTime.Now - _lastAAndAAAARecordCheckTime;
            // At most one check per 60 s after a clean or conclusive result. Repeated failures do
            // not move the timestamp, so retries are not throttled.
            if (dt.TotalSeconds <= 60) // only check every minute or so
                return;

            if (_systemResolversAreResponding)
            {
                _logger.LogTrace("checking for presence of dns64 on network...");
                Boolean dns64Detected = _networkChecker.NetworkHasDns64();
                if (dns64Detected != _dns64Detected)
                    _logger.LogDebug("DNS64 was {0}found on this network", dns64Detected ? string.Empty : "not ");
                _dns64Detected = dns64Detected;
            }

            ResolverVerificationResult a_verify;
            ResolverVerificationResult aaaa_verify;

            _logger.LogTrace("verifying that A and AAAA records aren't being interfered with before they reach {0}", _proxy.ProcName);
            // Queries the local proxy on port 53. An inconclusive check leaves the failure flags
            // as they were.
            if (!_networkChecker.VerifyResolver(_proxy.Localhost, 53, out a_verify, out aaaa_verify))
            {
                _logger.LogInfo("couldn't verify the Umbrella resolver {0}; will try again shortly", _proxy.OdnsResolver);
                return;
            }
            if (a_verify == ResolverVerificationResult.NoResponse || aaaa_verify == ResolverVerificationResult.NoResponse)
            {
                // The count starts at 0 and only rises on a miss. The flags are set on the fifth
                // miss in a row; the first four misses only ask for a quick recheck.
                if (_sequentialInterferenceDetections > MaxProbeFailures + 1)
                {
                    _logger.LogWarn("we have detected potential interference with A and/or AAAA DNS queries; there may be some software on the system that is causing problems");
                    _logger.LogWarn("DNS protection for this protocol stack will be temporarily suspended");

                    _lastAAndAAAARecordCheckTime = DateTime.Now; // wait the full minute before trying again

                    if (a_verify == ResolverVerificationResult.Ok)
                        _failedARecordCheck = false;
                    else if (a_verify == ResolverVerificationResult.NoResponse)
                        _failedARecordCheck = true;

                    if (aaaa_verify == ResolverVerificationResult.Ok)
                        _failedAAAARecordCheck = false;
                    else if (aaaa_verify == ResolverVerificationResult.NoResponse)
                        _failedAAAARecordCheck = true;
                }
                else
                {
                    checkAgainSoon = true;
                    _sequentialInterferenceDetections++;
                    _logger.LogDebug("we seem to have failed either A or AAAA record tests; error count {0}", _sequentialInterferenceDetections);
                }
            }
            else
            {
                _logger.LogTrace("no A or AAAA interference detected");
                _lastAAndAAAARecordCheckTime = DateTime.Now;
                _sequentialInterferenceDetections = 0;
                // A clean check still asks for a quick recheck while a forced-open reason holds.
                checkAgainSoon = _forceOpen != ForceOpenReason.NotForced;
                _failedARecordCheck = false;
                _failedAAAARecordCheck = false;
            }
        }
        #endregion

        #region metrics maintenance

        /// <summary>
        /// Derives the reported state from the applied redirection, builds a new stats snapshot and
        /// raises events. This is also the point where the pending policy becomes current.
        /// </summary>
        private void ScheduledUpdateStateMetrics(bool resolversAreAvailable)
        {
            if (_workThread.WorkThreadId != Thread.CurrentThread.ManagedThreadId)
            {
                _logger.LogError("ScheduledUpdateStateMetrics must execute on the work thread");
                return;
            }

            DnsRunState newState = _currentState;

            // Under localhost redirection the state follows the proxy mode, but only if the
            // matching probe answered. Otherwise the previous state is kept.
            if (_nicManager.GetCurrentRedirectionChoice(_addressFamily) == DnsRedirectionChoice.UseLocalhost)
            {
                // We know about proxy states that aren't consistent with probe responses, because that's
                // a valid transition unless we're in a non-PririRen local network, in which case we'd have
                // _forceOpen set to true
                if (_lastDiscoveryResults != null)
                {
                    if (ProxyState.Transparent == _proxy.State && _lastDiscoveryResults.gotProtectedResponse)
                    {
                        newState = DnsRunState.Protected;
                    }
                    else if (ProxyState.Encrypted == _proxy.State && _lastDiscoveryResults.gotEncryptedResponse)
                    {
                        newState = DnsRunState.Encrypted;
                    }
                }
            }
            else if (_disabledOnCalranexTrustedNetwork)
            {
                newState = DnsRunState.CalranexTrustedNetwork; // just reset this
            }
            else if (_disabledOnAnyConnectFullTunnel)
            {
                newState = DnsRunState.DisabledDueToACVpn;
            }
            else if (_disabledOnCustomerTrustedNetwork)
            {
                newState = DnsRunState.TrustedCustomerNetwork; // just reset this
            }
            else if (_forceOpen != ForceOpenReason.NotForced
                || !_systemResolversAreResponding
                || _failedAAAARecordCheck
                || _failedARecordCheck)							   // If we're failing open for some reason, that trumps our target state
            {
                // Set the new state to fail open, since that's what our redirection
                // choice indicates
                newState = DnsRunState.FailOpen;

                ILoggingExtensions.LogDebugWhen(_logger, (newState != _targetState && _forceOpen != ForceOpenReason.NotForced), "state is changing to FailOpen due to force open reason '{0}'", _forceOpen);
                ILoggingExtensions.LogDebugWhen(_logger, (newState != _targetState && (!_systemResolversAreResponding)), "state is changing to FailOpen because system resolvers are not responding");
                ILoggingExtensions.LogDebugWhen(_logger, (newState != _targetState && _failedARecordCheck), "state is changing to FailOpen because interference with A DNS lookups has been detected");
                ILoggingExtensions.LogDebugWhen(_logger, (newState != _targetState && _failedAAAARecordCheck), "state is changing to FailOpen because interference with AAAA DNS lookups has been detected");

            }
            // Our wording is wacky, but if our state is UseLocalhost and we aren't in one of the above redirection
            // choices, the remaining states to choose from are Reserved, BehindNetwork, BehindVA, and Behind Default.
            else if (_targetState == DnsRunState.FailOpen
                || _targetState == DnsRunState.Reserved
                || _targetState == DnsRunState.BehindNetwork
                || _targetState == DnsRunState.BehindVA)
            {
                // Considering our remaining choices are in fact all local, our redirection choice is UseDefault
                // and we set the state machine state depending on what we're allowed to set it to next
                newState = _targetState;
            }

            // Save prior state & run state
            DnsRunState lastState = _currentState;
            _currentState = newState;

            // The policy counts as applied only after a full pass reaches this point.
            _currentPolicy = _pendingPolicy;

            // The user is only reported while protection is in effect
            string reportedUser = _username;
            if (DnsRunState.Protected != _currentState && DnsRunState.Encrypted != _currentState && DnsRunState.BehindVA != _currentState)
            {
                reportedUser = string.Empty;
            }

            // The LAN address is cleared only when protection is off and a forced-open reason
            // holds.
            if (DnsRunState.Protected != _currentState && DnsRunState.Encrypted != _currentState && DnsRunState.BehindVA != _currentState
                && _forceOpen != ForceOpenReason.NotForced)
            {
                _lanIp = string.Empty;
            }

            if (_lastDiscoveryResults != null)
            {
                lock (_lock)
                {
                    // Disable flags are not considered here.
                    bool stackEnabled = (_addressFamily == AddressFamily.InterNetwork
                                            && ((_pendingPolicy != null && _pendingPolicy.EnabledDns4) || Flags.GetFlags(_logger).Enable4))
                                        ||
                                        (_addressFamily == AddressFamily.InterNetworkV6
                                            && ((_pendingPolicy != null && _pendingPolicy.EnabledDns6) || Flags.GetFlags(_logger).Enable6));
                    // hitting this branch means the network hasn't been seen to have an available umbrella public resolver, even though they are configured to be present
                    bool suppressWarnings = _orgInfo.SuppressWarningsUntilUmbrellaIsAvailable &&
                        !_publicUmbrellaResolversWereSeen;
                    _stats = new DnsProtectionStats(_currentState,
                        _lastDiscoveryResults.originId,
                        _lastDiscoveryResults.bundleId,
                        _config.DeviceId,
                        reportedUser,
                        _orgInfo.OrganizationId, _lanIp,
                        resolversAreAvailable, stackEnabled, _dns64Detected,
                        _failedARecordCheck, _failedAAAARecordCheck, _networkStackIsAvailable,
                        suppressWarnings);
                }
            }

            if (lastState != _currentState)
            {
                _logger.LogInfo("state changed: [{0}] => [{1}]", lastState, _currentState);
                if (_lastDiscoveryResults != null)
                {
                    LogTelemetry(new StateAppliedTelemetry(_currentState, lastState,
                        _lastDiscoveryResults.behindVa,
                        _lastDiscoveryResults.onTrustedNetwork,
                        _lastDiscoveryResults.pririRenRespondedEncrypted || _lastDiscoveryResults.pririRenRespondedProtected,
                        _lastDiscoveryResults.pririRenRespondedEncrypted,
                        _lastDiscoveryResults.probeGroupId
                        ).ToString());
                }
                else
                {
                    LogTelemetry(new StateAppliedTelemetry(_currentState, lastState, false, false, false, false, 0).ToString("no dns probe results available"));
                }
            }

            if (DnsProtectionStatsChangedEvent != null)
                DnsProtectionStatsChangedEvent(_addressFamily, _stats);
        }

        /// <summary>
        /// The last task on the work thread during Dispose. It waits for Pulse with no time limit,
        /// restores the defaults, and stops the timer and the proxy.
        /// </summary>
        private void ScheduledCleanUp()
        {
            if (_workThread.WorkThreadId != Thread.CurrentThread.ManagedThreadId)
            {
                _logger.LogError("ScheduledCleanUp must execute on the work thread");
                return;
            }
            while (_nicManager.PulseInTransition())
            {
                _logger.LogDebug("waiting for Pulse to settle down before shutting down");
                Thread.Sleep(1000);
            }

            if (_nicManager.RestoreNicDefaults(_addressFamily))
            {
                if (_currentState != DnsRunState.Reserved)
                {
                    // The log text says FailOpen, but the state actually set is Reserved.
                    _logger.LogDebug("cleaning up; changed state: [{0}] => [{1}]", _currentState, DnsRunState.FailOpen);
                    _currentState = DnsRunState.Reserved;
                    if (ProtectionStateChangedEvent != null)
                        ProtectionStateChangedEvent(_addressFamily, _currentState);
                }
            }

            _monitorTimer.Stop();
            _proxy.Stop();
            _nicManager.SetDnsCryptProxyStopped(_addressFamily);
        }

        #endregion

        #region events for managing local network

        /// <summary>
        /// Forces a reset pass. Raising _networkChanged first aborts any probe that is running now.
        /// </summary>
        public void ProtectionDisrupted()
        {
            _logger.LogWarn("DNS Protection was disrupted, scheduling handler for the event...");
            _networkChanged = true;

            _workThread.ScheduleTask(() => ScheduledMonitorSystem(false, true, null), "monitor system", false);
        }
        #endregion

        #region misc methods

        private void LogTelemetry(string telemetryRecord)
        {
            if (null != _tlogger)
            {
                _tlogger.Log(telemetryRecord);
            }
        }
        #endregion

        public enum ForceOpenReason
        {
            NotForced,
            NotEnabledByPolicy,
            DnsSettingsAreReverting
        }

        #region IDisposable Members

        private bool _disposed = false;

        #endregion
    }
}
