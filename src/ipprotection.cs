/*
 * Runs IP-level protection on Windows by driving a native IpBlocking context. It turns blocking on
 * or off from synced policy, keeps address lists in the native layer up to date, and dials and
 * supervises a RAS tunnel named by PhoneBookEntry. Create returns an instance only on Windows 6.1
 * or later when no flag forces the feature off; Start then re-applies cached policy, and Dispose
 * tears everything down. External inputs (policy events, adapter changes, power events, RAS dial
 * callbacks, probe failures, the other VPN's state) are queued as tasks on one WorkThread, which
 * is where _vpnState and the retry bookkeeping change. Lists are fetched on a separate download
 * thread every fifteen minutes and handed back to the work thread for padding and application,
 * while failed or stalled dials are retried with a quadratic backoff.
 */
using Interop;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Timers;

namespace Core
{
    /// <summary>
    /// Holds one native IpBlocking context from construction until Dispose, together with the
    /// timers, downloaders and threads that feed it. The constructor is private, so instances come
    /// only from Create. _started, _enabled and _disposed gate almost every path below.
    /// </summary>
    public class IpProtection : IDisposable
    {
        /// <summary>
        /// Returns null instead of throwing whenever the feature can't run: an OS version below
        /// 6.1, the ForceIpBlockOff flag, or any exception from the constructor, such as a missing
        /// netsh.exe or a non-zero IpBlocking.Initialize result. Callers therefore have to treat a
        /// null result as the feature being off. The logger may be null here, and each log call is
        /// guarded for that.
        /// </summary>
        public static IpProtection Create(ILogging logger, TelemetryLogging telemetryLogger, NicWatcher nicWatcher, ITransport transport, AssetSync sync, IDnsProtectionResultsProvider probeDiscoveryResultsProvider, IpLocalBlockCache localBlockCache, string workingDirectory, OrgInfoData orgInfo, ConfigData config, IAnyConnectAPICallback anyconnectCallback)
        {
            int majorVersion = Environment.OSVersion.Version.Major;
            int minorVersion = Environment.OSVersion.Version.Minor;

            // Worked cases: version 6.0 gives major 6, minor 0 and is rejected; 6.1 passes the
            // second test; 10.0 passes because its major is above 6. Anything with major 5 or less
            // fails the first test.
            if (majorVersion < 6 || (majorVersion == 6 && minorVersion < 1))
            {
                if (logger != null)
                {
                    logger.LogInfo("IP Blocking: this feature is not supported on this version of Windows");
                }
                return null;
            }

            // Checked before the constructor runs, so a forced-off feature never creates a native
            // context, work thread or timers.
            if (Flags.GetFlags(logger).ForceIpBlockOffIsSet)
            {
                if (logger != null)
                {
                    logger.LogInfo("IP Blocking: feature is forced off");
                }
                return null;
            }

            try
            {
                // The constructor is the only call here that can throw. Its exceptions are logged,
                // the message at error level and the full details at debug level, and turned into
                // the null below.
                return new IpProtection(logger, telemetryLogger, transport, nicWatcher, sync, probeDiscoveryResultsProvider, localBlockCache, workingDirectory, orgInfo, config, anyconnectCallback);
            }
            catch (Exception e)
            {
                if (logger != null)
                {
                    logger.LogError("Exception during ip blocking init: {0}", e.Message);
                    logger.LogDebug("Exception Details: {0}", e);
                }
            }
            return null;
        }

        /// <summary>
        /// The two labels prefix lines written through _logger and _ipBlockingLogger respectively,
        /// which keeps messages from this class apart from those forwarded by the native layer.
        /// </summary>
        public const string LogLabel = "IP Protection: ";
        public const string IpBlockingLogLabel = "IP BLOCKING: ";
        /// <summary>
        /// Used as the RAS phonebook entry name, the dial name, the adapter Name or Description
        /// matched in GetLocalAddressData and BackgroundApplyMTU, and the interface name given to
        /// netsh and NetworkLocation. These uses must agree for the tunnel adapter to be
        /// recognised.
        /// </summary>
        public const string PhoneBookEntry = "Umbrella";

        /// <summary>
        /// GetDefaultIPLists and ScheduledListDownloadCompleted force both CIDRs into the grey and
        /// curated lists, so each list set they push to the native layer contains them whatever the
        /// server returned.
        /// </summary>
        public const string IpBlockTestCidr1 = "67.215.70.91/32";
        public const string IpBlockTestCidr2 = "146.112.62.40/32";

        /// <summary>
        /// BackgroundApplyMTU clamps any requested MTU into the range MTUMinSize to MTUMaxSize.
        /// DefaultUmbrellaMTU is the value requested when an IPv4 tunnel interface appears, and a
        /// non-zero UmbrellaMTU flag replaces it before clamping.
        /// </summary>
        private const int MTUMaxSize = 1350;
        private const int MTUMinSize = 68;
        private const int DefaultUmbrellaMTU = 960;

        /// <summary>
        /// When a profile arrives flagged as new, _newProfileTimeout is set this far ahead. Dials
        /// from ScheduledApplyPolicy and reconnects after network changes wait until it passes.
        /// </summary>
        private const double NewProfileDelay = 3 * 1000 * 60;   // 3 minutes (in millisec)
        internal const double ProbeInterval = 30000;             // 30 seconds (in millisec)
        /// <summary>
        /// Period of _listDownloadTimer, which repeats (AutoReset) until disable, shutdown or an
        /// incompatible VPN stops it.
        /// </summary>
        private const double ListDownloadInterval = 900000;     // 15 minutes (in millisec)
        /// <summary>
        /// Serves twice: as the watchdog timer period, and as the limit on time since the last RAS
        /// state change before a dial is abandoned.
        /// </summary>
        private const double ConnectionWatchTimeout = 1000 * 30;
        /// <summary>
        /// These four files are looked up in _workingDirectory. The three custom_* files are read
        /// only when the UseCustomIpFilterLists flag is set. client_routes.conf is read and
        /// rewritten on most list fetches and appended to by ScheduledLogRouteInjected.
        /// </summary>
        private const string ClientInjectionsFileName = "client_routes.conf";
        private const string CustomBlackListFileName = "custom_black.conf";
        private const string CustomGreyListFileName = "custom_grey.conf";
        private const string CustomCuratedListFileName = "custom_curated.conf";
        /// <summary>
        /// Upper bound for DetermineConnectionRetryDelay, reached once the quadratic delay exceeds
        /// it.
        /// </summary>
        private const uint MaxRetryDelayMillis = 1200000; // 20 minutes
        /// <summary>
        /// Delay before reconnecting after a network change interrupts a dial that had not yet
        /// connected. The log line in ScheduledUpdateNetworkDetails prints it as a fixed 3:00.
        /// </summary>
        private const uint ConnectionResetGateTimeMillis = 180000; // 3 minutes

        private readonly AssetSync _assetSync;
        /// <summary>
        /// On each fetch the V3 downloader is tried first, and the three per-list V1 downloaders
        /// are the fallback. The two tunnel-list downloaders share v2transport and the same name
        /// argument; the per-list downloaders and _serverIdDownloader share v1transport.
        /// </summary>
        private readonly IpTunnelListV3Downloader _iplistV3Downloader;
        private readonly IpTunnelListV2Downloader _iplistV2Downloader;
        private readonly IpTunnelListDownloader _blacklistDownloader;
        private readonly IpTunnelListDownloader _curatedlistDownloader;
        private readonly IpTunnelListDownloader _greylistDownloader;
        /// <summary>
        /// Queried before each tunnel-list download. Its result only feeds log lines and does not
        /// decide whether lists are fetched.
        /// </summary>
        private readonly IpfServerIdDownloader _serverIdDownloader;
        private readonly ManagedTimer _listDownloadTimer;
        private readonly LogWrapper _logger;
        /// <summary>
        /// Receives log lines raised by the native layer through the IpBlockingLog* callbacks.
        /// </summary>
        private readonly LogWrapper _ipBlockingLogger;
        private readonly string _phonebookFilePath;
        private readonly TelemetryLogging _tlogger;
        private readonly string _workingDirectory;
        /// <summary>
        /// The thread that the Scheduled* methods are queued to. IsOnWorkThread compares the
        /// current thread against its WorkThreadId.
        /// </summary>
        private readonly WorkThread _workThread;
        /// <summary>
        /// Besides naming client_routes.conf, this path string is the lock object for reading and
        /// writing that file in ReadClientRouteInjections and ScheduledLogRouteInjected. The
        /// download thread and the work thread therefore do not interleave on the file.
        /// </summary>
        private readonly string _injectedRoutesFilePath;

        /// <summary>
        /// Collects netsh output during BackgroundApplyMTU. It is cleared before each run, and its
        /// first line is quoted when netsh exits non-zero.
        /// </summary>
        private readonly List<string> _setMTUBuffer = new List<string>();

        /// <summary>
        /// Each delegate handed to IpBlocking.Initialize or VPNDial is stored in a field so it
        /// stays reachable for as long as native code may invoke it. A delegate created inline at
        /// the call could be collected by the garbage collector while the native side still held
        /// its pointer.
        /// </summary>
        private readonly IpBlocking.LogFn _ipbLogError;
        private readonly IpBlocking.LogFn _ipbLogInfo;
        private readonly IpBlocking.LogFn _ipbLogDebug;
        private readonly IpBlocking.LogFn _ipbLogTrace;
        private readonly IpBlocking.LogFn _ipbLogVerbose;

        private readonly IpBlocking.LocalBlockNotificationFn _localBlockOccurred;
        private readonly IpBlocking.RouteInjectedNoficationFn _ipbRouteInjected;

        private readonly IpBlocking.TelemetryLogFn _ipbTelemetry;
        private readonly IpBlocking.ConnectionStateNotificationFN _vpnCallback;

        /// <summary>
        /// Native handle from IpBlocking.Initialize. It is volatile because Dispose zeroes it while
        /// other threads, such as power event callers and the work thread, may read it.
        /// </summary>
        private volatile IntPtr _context;

        /// <summary>
        /// Last policy and profile received. ScheduledApplyPolicy replaces them under _policyLock,
        /// and a null argument there keeps the previous value.
        /// </summary>
        private SyncResponseData _policy;
        private RoamingDeviceProfileResponseData _profile;
        private uint _vpnError;
        /// <summary>
        /// Consecutive failures, fed to DetermineConnectionRetryDelay. It is reset to zero on a
        /// successful connection, on enable, on disable, and when a network change interrupts a
        /// dial.
        /// </summary>
        private int _vpnErrorCount;
        private bool _disposed;

        /// <summary>
        /// Set when ScheduledListDownloadCompleted first pushes a downloaded list set, and never
        /// cleared in this class. The default lists are therefore pushed only by an enable that
        /// happens before any download has been applied.
        /// </summary>
        private volatile bool _ipListsApplied;
        /// <summary>
        /// True while a ScheduledDelayedConnect is queued. ScheduleDelayedConnect refuses to queue
        /// a second one, and the task clears the flag in a finally block.
        /// </summary>
        private bool _delayedConnectScheduled;

        /// <summary>
        /// _started tracks Start versus shutdown, and _enabled tracks whether policy has turned
        /// blocking on. A dial needs both.
        /// </summary>
        private bool _enabled;
        private bool _started;

        /// <summary>
        /// _sleeping blocks new dials between a suspend and the matching resume. _disconnecting
        /// covers the gap between hang-up and ScheduledDisconnectComplete, during which dials are
        /// pushed back by five seconds.
        /// </summary>
        private bool _sleeping;
        private bool _disconnecting;

        /// <summary>
        /// Index of the tunnel adapter for each address family; uint.MaxValue means no tunnel
        /// interface is known.
        /// </summary>
        private uint _umbrellaInterface4 = uint.MaxValue;
        private uint _umbrellaInterface6 = uint.MaxValue;

        private IpBlocking.RASCONNSTATE _vpnState = IpBlocking.RASCONNSTATE.RASCS_Disconnected;
        /// <summary>
        /// Starts at construction time, so no new-profile delay applies until a profile arrives
        /// flagged as new.
        /// </summary>
        private DateTime _newProfileTimeout = DateTime.Now;

        /// <summary>
        /// Comma-terminated address lists as built by GetLocalAddressData, for example "A,B," for
        /// two addresses. Network changes are detected by comparing them as strings and as sets.
        /// </summary>
        private string _localAddresses4 = string.Empty;
        private string _localAddresses6 = string.Empty;

        /// <summary>
        /// Hashes of the last custom lists read. A missing black or grey file hashes as an empty
        /// array, which matches these initial values. The merged curated text is never null and is
        /// always hashed, so its hash is what normally marks the first read as a change.
        /// </summary>
        private byte[] _customBlackHash = new byte[0];
        private byte[] _customGreyHash = new byte[0];
        private byte[] _customCuratedHash = new byte[0];

        /// <summary>
        /// Local tunnel address from the latest RAS state callback, cleared on disconnect.
        /// ScheduledUpdateNetworkDetails resets the connection if the host no longer has that
        /// address.
        /// </summary>
        private string _vpnLocalAddress = string.Empty;
        /// <summary>
        /// Time of the last RAS state callback or dial start; the watchdog measures stalls from
        /// here.
        /// </summary>
        private DateTime _watchdogPreviousStateChangeTime = DateTime.Now;
        private readonly TunnelProbe _tunnelProbe;
        /// <summary>
        /// Guarded by _threadLock. A new download thread is started only when this is null or has
        /// finished, so at most one runs at a time.
        /// </summary>
        private Thread _listDownloadThread;
        private readonly ManagedTimer _connectionAttemptWatchdog;
        private readonly object _threadLock = new object();
        private readonly object _policyLock = new object();
        private readonly NicWatcher _nicWatcher;

        /// <summary>
        /// Routes known from the last applied lists. ScheduledLogRouteInjected ignores native
        /// reports of these, so only routes not in the lists are appended to client_routes.conf.
        /// </summary>
        private readonly HashSet<string> _injectedRoutes = new HashSet<string>();
        private readonly IAnyConnectAPICallback _anyConnectCallback;
        /// <summary>
        /// Starts true and follows the IPv4 state reported through ApplyAnyConnectVpnStateDetails.
        /// Blocking is enabled only while it is true.
        /// </summary>
        private bool _anyConnectVpnIsDisconnected = true;

        private readonly OrgInfoData _orgInfo;
        private readonly ConfigData _config;

        /// <summary>
        /// Org and bundle identifiers used for V3 downloads. DNS protection results set them when
        /// both values are present. Otherwise the org comes from OrgInfoData, and
        /// ScheduledApplyPolicy falls back to the policy's BundleId for the bundle.
        /// </summary>
        private string _effectiveBundleId;
        private string _effectiveOrgId;
        private readonly object _effectiveBundleLock = new object();
        private readonly IDnsProtectionResultsProvider _probeDiscoveryResultsProvider;

        /// <summary>
        /// List health reported by GetIpListStatus. DownloadTunnelLists moves it between OK,
        /// Warning and Error, and ScheduledApplyPolicy sets Disabled.
        /// </summary>
        private ErcStatusData.IPProtectionStatus _iplStatus;
        private int _iplDownloadFailureCount;

        /// <summary>
        /// Full path of netsh.exe in the system directory, checked to exist at construction.
        /// </summary>
        private readonly string _netsh;

        /// <summary>
        /// Copy of the ForceLocalIpBlock flag, taken at each policy apply. While it is true no dial
        /// is started and a live or dialing connection is dropped.
        /// </summary>
        private bool _localBlockMode;
        private readonly IpLocalBlockCache _localBlockCache;

        /// <summary>
        /// Order matters here. netsh is checked before IpBlocking.Initialize, so a missing netsh
        /// throws before any native context exists. The native context is created before the work
        /// thread, so queued tasks see a valid handle. The policy event is subscribed last: a
        /// policy arriving before Start is still queued and cached, because ScheduledApplyPolicy
        /// stores it and saves the phonebook before it stops on _started being false.
        /// </summary>
        private IpProtection(ILogging logger, TelemetryLogging telemetryLogger, ITransport transport, NicWatcher nicWatcher, AssetSync sync, IDnsProtectionResultsProvider probeDiscoveryResultsProvider, IpLocalBlockCache localBlockCache, string workingDirectory, OrgInfoData orgInfo, ConfigData config, IAnyConnectAPICallback anyConnectCallback)
        {
            _orgInfo = orgInfo;
            _config = config;

            _logger = new LogWrapper(logger, LogLabel);
            _ipBlockingLogger = new LogWrapper(logger, IpBlockingLogLabel);
            _anyConnectCallback = anyConnectCallback;

            _localBlockCache = localBlockCache;

            _tlogger = telemetryLogger;
            _assetSync = sync;
            _nicWatcher = nicWatcher;
            _workingDirectory = workingDirectory;
            _phonebookFilePath = Path.Combine(_workingDirectory, "rasphone.pbk");
            _injectedRoutesFilePath = Path.Combine(_workingDirectory, ClientInjectionsFileName);

            _phonebookFilePath = Path.Combine(_workingDirectory, "rasphone.pbk");

            // Nothing is reported as OK until a download succeeds with new data.
            _iplStatus = ErcStatusData.IPProtectionStatus.Disabled;
            _iplDownloadFailureCount = 0;

            _ipbLogError = IpBlockingLogError;
            _ipbLogInfo = IpBlockingLogInfo;
            _ipbLogDebug = IpBlockingLogDebug;
            _ipbLogTrace = IpBlockingLogTrace;
            _ipbLogVerbose = IpBlockingLogVerbose;

            _ipbRouteInjected = IpBlockingRouteInjected;
            _localBlockOccurred = IpBlockingLocalBlockOccurred;
            _ipbTelemetry = IpBlockingLogTelemetry;

            _vpnCallback = VpnConnectionCallback;

            _anyConnectVpnIsDisconnected = true;
            _effectiveBundleId = null;
            _effectiveOrgId = _orgInfo.OrganizationId;

            // Environment.SystemDirectory can be empty, in which case netsh stays null and the
            // check below throws.
            string netsh = null;
            if (!String.IsNullOrEmpty(Environment.SystemDirectory))
            {
                netsh = Path.Combine(Environment.SystemDirectory, "netsh.exe");
            }

            if (string.IsNullOrEmpty(netsh) || !System.IO.File.Exists(netsh))
            {
                _logger.LogWarn("netsh.exe not found; can not engage IP Protection");
                throw new System.IO.FileNotFoundException("could not find netsh.exe", "netsh.exe");
            }
            _netsh = netsh;

            // Two separate transports, each with its own log prefix: one shared by the tunnel-list
            // downloaders, the other by the per-list downloaders and the server id lookup.
            Transport v1transport = Transport.ConstructTransport(logger, "IP list v1 transport: ");
            Transport v2transport = Transport.ConstructTransport(logger, "IP list v2 transport: ");

            _iplistV3Downloader = new IpTunnelListV3Downloader(v2transport, _workingDirectory, "ip-tunnel-v2", logger, "IP tunnel downloader v3");
            _iplistV2Downloader = new IpTunnelListV2Downloader(v2transport, _workingDirectory, "ip-tunnel-v2", logger, "IP tunnel downloader v2");

            _blacklistDownloader = new IpTunnelListDownloader(v1transport, _workingDirectory, "ip-tunnel-black", logger, "IP blacklist downloader");
            _greylistDownloader = new IpTunnelListDownloader(v1transport, _workingDirectory, "ip-tunnel-grey", logger, "IP greylist downloader");
            _curatedlistDownloader = new IpTunnelListDownloader(v1transport, _workingDirectory, "ip-tunnel-curated", logger, "IP curatedlist downloader");

            _serverIdDownloader = new IpfServerIdDownloader(v1transport, logger);

            _tunnelProbe = new TunnelProbe(_logger, this);

            _listDownloadThread = null;
            // Configured here but started only when blocking is enabled or a dial begins. Its
            // Elapsed handler runs on a timer thread.
            _listDownloadTimer = new ManagedTimer(ListDownloadInterval);
            _listDownloadTimer.AutoReset = true;
            _listDownloadTimer.Elapsed += (sender, arguments) => ListDownloadTimerElapsed(sender, arguments);

            // AutoReset makes the watchdog tick every ConnectionWatchTimeout until
            // ScheduledConnectionWatchdogTask stops it on reaching Connected or Disconnected.
            _connectionAttemptWatchdog = new ManagedTimer(ConnectionWatchTimeout);
            _connectionAttemptWatchdog.AutoReset = true;
            _connectionAttemptWatchdog.Elapsed += (sender, arguments) => ConnectionWatchdogTimerElapsed(sender, arguments);

            IntPtr out_context = IntPtr.Zero;
            // All callbacks passed are the field-held delegates set above. A non-zero return
            // aborts construction with InvalidOperationException, which Create turns into null.
            uint rv = IpBlocking.Initialize(_localBlockOccurred, _ipbRouteInjected, _ipbTelemetry, _ipbLogError, _ipbLogInfo, _ipbLogDebug, _ipbLogTrace, _ipbLogVerbose, ref out_context);
            if (0 != rv)
            {
                _logger.LogError("failed to initialize");
                throw new InvalidOperationException(string.Format("IpBlocking.Initialize returned {0}", rv));
            }

            // Stored only after success, so _context never holds a handle from a failed
            // initialise.
            _context = out_context;

            // Hangs up any existing connection that uses the same entry name, so this instance
            // begins with no live connection under that name.
            IpBlocking.VPNDisconnectByName(_context, PhoneBookEntry);

            // Started before any task can be queued, because the policy subscription below may
            // queue one immediately.
            _workThread = new WorkThread(logger, "IP Protection Work Thread");
            _workThread.Start();

            // Start subscribes this handler again after removing this subscription, so a started
            // instance receives each policy event once.
            _assetSync.NewPolicyOrProfileEvent += SetPolicyAndProfile;

            
            // Only stored here. Start subscribes to its results event, and Stop and Dispose remove
            // that subscription.
            _probeDiscoveryResultsProvider = probeDiscoveryResultsProvider;
        }

        // provides context for the Connected status
        public ErcStatusData.IPProtectionStatus GetIpListStatus()
        {
            // The lock pairs with the writes to _iplStatus in DownloadTunnelLists and
            // ScheduledApplyPolicy.
            lock (_policyLock)
            {
                // A healthy list with the tunnel not in Connected is reported as OKNoConnection.
                // For example, OK with state OpenPort gives OKNoConnection, while Warning, Error
                // or Disabled pass through unchanged.
                if (_iplStatus == ErcStatusData.IPProtectionStatus.OK && _vpnState != IpBlocking.RASCONNSTATE.RASCS_Connected)
                {
                    return ErcStatusData.IPProtectionStatus.OKNoConnection;
                }
                else
                {
                    return _iplStatus;
                }
            }
        }

        /// <summary>
        /// Called with DNS protection results; the address family is ignored. The org and bundle
        /// are replaced together and only when both are non-empty, so a partial result never leaves
        /// a mismatched pair. The lock pairs with the reads in DownloadTunnelListsV3 and
        /// ScheduledApplyPolicy.
        /// </summary>
        private void DnsProtectionResultsOccurred(AddressFamily af, DnsProtectionStateMachine.NetworkDiscoveryResults results)
        {
            if (results == null)
            {
                return;
            }

            if (results != null)
            {
                if (!string.IsNullOrEmpty(results.effectiveOrgId) && !string.IsNullOrEmpty(results.bundleId))
                {
                    lock (_effectiveBundleLock)
                    {
                        _effectiveOrgId = results.effectiveOrgId;
                        _effectiveBundleId = results.bundleId;
                    }
                }
            }
        }


        /// <summary>
        /// Does nothing after Dispose. _started is set before the apply is queued, so that task
        /// gets past its started check. Passing nulls makes ScheduledApplyPolicy reuse whatever
        /// policy and profile were cached before Start.
        /// </summary>
        public void Start()
        {
            if(_disposed)
            {
                return;
            }

            _logger.LogDebug("start received, starting...");
            _started = true;

            _workThread.ScheduleTask(() => ScheduledApplyPolicy(null, null, false), "apply policy");

            // Paired with the removals in Stop and Dispose.
            _probeDiscoveryResultsProvider.DnsProtectionResultsEvent += DnsProtectionResultsOccurred;
            _assetSync.NewPolicyOrProfileEvent -= SetPolicyAndProfile;
            _assetSync.NewPolicyOrProfileEvent += SetPolicyAndProfile;
        }

        /// <summary>
        /// _started is not cleared here. ScheduledShutdown clears it when it runs on the work
        /// thread, so tasks queued ahead of it still see the started state.
        /// </summary>
        public void Stop()
        {
            _assetSync.NewPolicyOrProfileEvent -= SetPolicyAndProfile;

            _logger.LogDebug("stop received, stopping...");
            _workThread.ScheduleTask(() => ScheduledShutdown(), "stop", true);
            _probeDiscoveryResultsProvider.DnsProtectionResultsEvent -= DnsProtectionResultsOccurred;
            _logger.LogDebug("stopped");
        }

        public bool IsStarted { get { return _started; } }

        /// <summary>
        /// Teardown order: unsubscribe event sources and stop timers so no new work is queued; run
        /// ScheduledShutdown on the work thread and join it while _context is still valid; release
        /// the native context; finally, wait for any running download thread. _disposed is set
        /// last, and the download and apply paths check it to stop early.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _logger.LogInfo("disposing...");
            }

            // Cleared first, so a RAS callback that arrives during teardown makes
            // VpnConnectionCallback schedule a disconnect instead of recording a new state.
            _started = false;

            Stop();

            _probeDiscoveryResultsProvider.DnsProtectionResultsEvent -= DnsProtectionResultsOccurred;

            _assetSync.NewPolicyOrProfileEvent -= SetPolicyAndProfile;

            if (_enabled)
            {
                _nicWatcher.AdapterChangeEvent -= AdapterChange_Callback;
            }


            if (_tunnelProbe.IsAlive)
            {
                _tunnelProbe.Stop();
            }
            if (_listDownloadTimer.Enabled)
            {
                _listDownloadTimer.Stop();
            }
            if (_connectionAttemptWatchdog.Enabled)
            {
                _connectionAttemptWatchdog.Stop();
            }

            if (_workThread.IsAlive)
            {
                _logger.LogTrace("scheduling shutdown...");
                // ScheduledShutdown is given to Stop and must run before Uninitialize below,
                // because it calls IpBlocking.Disable and VPNHangUp with _context.
                _workThread.Stop(ScheduledShutdown);
                _workThread.Join();
            }

            IntPtr context;

            if (IntPtr.Zero != _context)
            {
                // The field is zeroed before Uninitialize, so other readers of the volatile field
                // see zero rather than a handle that is being released.
                context = _context;
                _context = IntPtr.Zero;

                IpBlocking.Uninitialize(ref context);
            }
            lock (_threadLock)
            {
                if (_tunnelProbe.IsAlive)
                {
                    _tunnelProbe.Stop();
                }
                if (_listDownloadThread != null && _listDownloadThread.IsAlive)
                {
                    bool joinSucceeded = _listDownloadThread.Join(20000); // wait up to 20 seconds for the shutdown to complete
                    if (!joinSucceeded)
                    {
                        // After the 20-second join times out, the thread is aborted and given up
                        // to five more seconds. The reference is dropped either way.
                        _listDownloadThread.Abort();
                        _listDownloadThread.Join(5000);
                    }
                    _listDownloadThread = null;
                }
            }

            if (!_disposed)
            {
                _logger.LogInfo("disposal complete");
            }
            _disposed = true;
        }

        /// <summary>
        /// Called with system power notifications; statuses other than resume and suspend are
        /// ignored.
        /// </summary>
        public void OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            if (powerStatus == PowerBroadcastStatus.ResumeAutomatic || powerStatus == PowerBroadcastStatus.ResumeSuspend || powerStatus == PowerBroadcastStatus.ResumeCritical)
            {
                // On resume both forwarding interfaces are cleared at once on the calling thread,
                // before the queued resume task runs. uint.MaxValue is the same "no interface"
                // value used elsewhere.
                IpBlocking.SetFowardingInterface(_context, 2, uint.MaxValue);   // AF_INET - IPv4
                IpBlocking.SetFowardingInterface(_context, 23, uint.MaxValue);  // AF_INET6 - IPv6.

                _logger.LogInfo("wakeup (resetting routes) {0}", DateTime.Now);
                // The resume task clears _sleeping and dials three seconds later.
                _workThread.ScheduleTask(ScheduledResume, "handle resume");
            }
            else if (powerStatus == PowerBroadcastStatus.Suspend)
            {
                _logger.LogInfo("sleep {0} - disconnecting (msg to follow)...", DateTime.Now);
                // The sleep task sets _sleeping and hangs up. The second log line is written once
                // ScheduleTask returns.
                _workThread.ScheduleTask(ScheduledSleep, "handle sleep", true);
                _logger.LogInfo("sleep {0} - disconnected.", DateTime.Now);
            }
        }

        private void ScheduledSleep()
        {
            if (!IsOnWorkThread())
            {
                _logger.LogError("ScheduledSleep is not executing on the ip blocking work thread.");
                return;
            }

            // Set before the disconnect, so ScheduledStartConnect refuses any dial queued behind
            // this task until ScheduledResume clears the flag.
            _sleeping = true;
            ScheduledDisconnect(false);
        }

        private void ScheduledResume()
        {
            if (!IsOnWorkThread())
            {
                _logger.LogError("ScheduledResume is not executing on the ip blocking work thread.");
                return;
            }
            _sleeping = false;

            // Goes through the normal ScheduledStartConnect checks, so it still does nothing if
            // blocking is disabled, local block mode is on, or the state is not Disconnected.
            _workThread.ScheduleTask(() => ScheduledStartConnect(), "start connect", 3000);
        }

        /// <summary>
        /// Leaves the instance stopped but reusable. Both flags go false, so a later Start
        /// re-enters the disabled-to-enabled branch of ScheduledApplyPolicy. That branch re-enables
        /// the native layer, restarts list downloads and resubscribes the adapter handler that is
        /// removed here.
        /// </summary>
        private void ScheduledShutdown()
        {
            if (!IsOnWorkThread())
            {
                _logger.LogError("ScheduledShutdown is not executing on the ip blocking work thread.");
                return;
            }

            _logger.LogInfo("running scheduled shut down...");

            _started = false;
            _enabled = false;

            _listDownloadTimer.Stop();

            _tunnelProbe.Stop();

            _nicWatcher.AdapterChangeEvent -= AdapterChange_Callback;

            if( _anyConnectCallback != null )
            {
                _logger.LogDebug("notifying AnyConnect of IP Protection halt");
                // Both address families are reported as not failed and then as NotProtected.
                _anyConnectCallback.IpProtectionConnectionFailed(AddressFamily.InterNetwork, false);
                _anyConnectCallback.IpProtectionConnectionFailed(AddressFamily.InterNetworkV6, false);
                _anyConnectCallback.IpProtectionStateChanged(AddressFamily.InterNetwork, AnyConnectIpProtectionState.NotProtected);
                _anyConnectCallback.IpProtectionStateChanged(AddressFamily.InterNetworkV6, AnyConnectIpProtectionState.NotProtected);
                _logger.LogDebug("notification complete");
            }

            _logger.LogDebug("disabling IP Protection");
            // Native blocking is turned off and the tunnel dropped. _context is still valid here,
            // because Dispose releases it only after this task has run.
            IpBlocking.Disable(_context);
            _logger.LogDebug("hanging up");
            IpBlocking.VPNHangUp(_context);

            Metrics.RunLocked(() =>
            {
                // DateTime.MaxValue is the "not connected" marker for tunnelConnectedAt; both
                // hang-up paths in this class set it.
                Metrics.tunnelConnectedAt = DateTime.MaxValue;
            });
            _logger.LogInfo("scheduled shutdown complete");
        }

        /// <summary>
        /// Runs on a timer thread, and the sender check ignores events from any other timer. If the
        /// previous download thread is still alive, the tick is skipped rather than starting a
        /// second thread.
        /// </summary>
        private void ListDownloadTimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (sender != _listDownloadTimer)
            {
                return;
            }

            lock (_threadLock)
            {
                if (!_disposed)
                {
                    if (_listDownloadThread == null || !_listDownloadThread.IsAlive)
                    {
                        _listDownloadThread = new Thread(DownloadTunnelListsThreadProc);
                        _listDownloadThread.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Public entry point; the details are applied on the work thread.
        /// </summary>
        public void ApplyAnyConnectVpnStateDetails(AnyConnectVpnStateDetails details)
        {
            _workThread.ScheduleTask(() => ScheduledApplyAnyConnectVpnState(details), "set AnyConnect VPN state");
        }

        private void ScheduledApplyAnyConnectVpnState(AnyConnectVpnStateDetails details)
        {
            if (!IsOnWorkThread())
            {
                _logger.LogError("ScheduledSetAnyConnectVpnState is not executing on the ip blocking work thread.");
                return;
            }


            // Only the IPv4 state is consulted, and only the exact lowercase string "disconnected"
            // counts as disconnected. Any other value, including a different letter case, counts
            // as an active VPN.
            bool vpn_is_disconnected = "disconnected" == details.IPv4.State;
            if(vpn_is_disconnected != _anyConnectVpnIsDisconnected)
            {
                if(_anyConnectVpnIsDisconnected)
                {
                    if (_enabled)
                    {
                        _logger.LogInfo("ScheduledSetAnyConnectVpnState - AnyConnect VPN is disconnected; IP Protection will enable");
                    }
                    else
                    {
                        _logger.LogInfo("ScheduledSetAnyConnectVpnState - AnyConnect VPN is disconnected");
                    }
                }
                else
                {
                    _logger.LogInfo("ScheduledSetAnyConnectVpnState - AnyConnect VPN is active; IP Protection will disable");
                }

                // On a change, the cached policy and profile are re-applied. The enable condition
                // in ScheduledApplyPolicy includes this flag, so an active VPN takes the
                // enabled-to-disabled branch and a disconnect takes the opposite one. An unchanged
                // state does nothing.
                _anyConnectVpnIsDisconnected = vpn_is_disconnected;
                ScheduledApplyPolicy(_policy, _profile, false);
            }
        }

        /// <summary>
        /// Reads the three custom list files and merges the client route file into curated. A
        /// missing black or grey file yields null. The curated lines, split on newline with empty
        /// entries kept, and the client routes both go into injected. Example: curated "R1" with no
        /// trailing newline and client routes "R2\n" give "R1\nR2\n"; a missing curated file gives
        /// just the client routes.
        /// </summary>
        private void ReadCustomLists(out string black, out string grey, out string curated, out HashSet<string> injected)
        {
            black = null;
            grey = null;
            curated = null;
            injected = new HashSet<string>();

            string blackfile = Path.Combine(_workingDirectory, CustomBlackListFileName);
            string greyfile = Path.Combine(_workingDirectory, CustomGreyListFileName);
            string curatedfile = Path.Combine(_workingDirectory, CustomCuratedListFileName);

            if (System.IO.File.Exists(blackfile))
            {
                black = System.IO.File.ReadAllText(blackfile);
            }

            if (System.IO.File.Exists(greyfile))
            {
                grey = System.IO.File.ReadAllText(greyfile);
            }

            if (System.IO.File.Exists(curatedfile))
            {
                curated = System.IO.File.ReadAllText(curatedfile);
                string[] curatedRoutes = curated.Split(new char[] { '\n' });
                injected.UnionWith(curatedRoutes);
            }

            HashSet<string> clientInjections;
            string clientRoutes = ReadClientRouteInjections(out clientInjections);
            injected.UnionWith(clientInjections);

            // The newline check keeps the last curated entry and the first client route on
            // separate lines.
            if (string.IsNullOrEmpty(curated))
            {
                curated = clientRoutes;
            }
            else if (!curated.EndsWith("\n"))
            {
                curated = curated + "\n" + clientRoutes;
            }
            else
            {
                curated = curated + clientRoutes;
            }
        }

        // returns the full list of client route injections
        private string ReadClientRouteInjections(out HashSet<string> injectedRoutes)
        {
            // Reads client_routes.conf as a deduplicated set without empty lines, rewrites the
            // file in that normalised form, and returns the same text. Example: lines "R1", "",
            // "R1", "R2" become the set {R1, R2} and text such as "R1\nR2\n"; HashSet order is not
            // guaranteed. With no file the set is empty, and "\n" is written (which creates the
            // file) and returned.
            injectedRoutes = new HashSet<string>();
            string final_routes;

            lock (_injectedRoutesFilePath)
            {
                if (System.IO.File.Exists(_injectedRoutesFilePath))
                {
                    string[] runtimeInjections;
                    try
                    {
                        runtimeInjections = System.IO.File.ReadAllLines(_injectedRoutesFilePath);
                        injectedRoutes.UnionWith(runtimeInjections);
                    }
                    catch (Exception exc)
                    {
                        _logger.LogError("Failed to read from {0}: {1}", _injectedRoutesFilePath, exc);
                        // The file is left as it is, so a failed read does not wipe its routes.
                        return "\n";
                    }
                    injectedRoutes.Remove(string.Empty);
                }

                // Joining with newlines and appending one more makes the text end in a newline, so
                // the merged curated text built by the callers ends in one too.
                StringBuilder builder = new StringBuilder(string.Join("\n", injectedRoutes.ToArray()));
                builder.Append("\n");
                final_routes = builder.ToString();
                try
                {
                    // A failed write is only logged; the built text is still returned and used.
                    System.IO.File.WriteAllText(_injectedRoutesFilePath, final_routes);
                }
                catch (Exception exc)
                {
                    _logger.LogError("Failed to write to {0}: {1}", _injectedRoutesFilePath, exc);
                }

            } // end lock

            return final_routes;
        }

        //
        // Principal function for client route injection handling.
        //
        // reads custom route files from the installation directory.
        //  custom_black.conf
        //  custom_grey.conf
        //  custom_curated.conf
        //  client_routes.conf - client route injections.
        //
        // returns true if new lists are available to apply
        //
        private bool ReadCustomTunnelLists(out string black, out string grey, out string curated, out HashSet<string> injected)
        {
            // The out values are set before the disposed check, so callers get empty strings
            // rather than unassigned values. ReadCustomLists then overwrites them, which can leave
            // black and grey null.
            black = string.Empty;
            grey = string.Empty;
            curated = string.Empty;
            injected = new HashSet<string>();
            if (_disposed)
            {
                return false;
            }

            _logger.LogInfo("using custom lists");
            ReadCustomLists(out black, out grey, out curated, out injected);

            // Each list is hashed with MyMD5 over its UTF-8 bytes, and null is hashed as an empty
            // array. The method returns true when any of the three hashes differs from the stored
            // ones, which are then replaced. Unchanged files on later ticks give false, so nothing
            // is re-applied.
            MyMD5 md5 = new MyMD5();
            byte[] newblackhash = (black == null) ? new byte[0] : md5.ComputeHash(Encoding.UTF8.GetBytes(black));
            byte[] newgreyhash = (grey == null) ? new byte[0] : md5.ComputeHash(Encoding.UTF8.GetBytes(grey));
            byte[] newcuratedhash = (curated == null) ? new byte[0] : md5.ComputeHash(Encoding.UTF8.GetBytes(curated));

            if (!newblackhash.SequenceEqual(_customBlackHash) || !newgreyhash.SequenceEqual(_customGreyHash) || !newcuratedhash.SequenceEqual(_customCuratedHash))
            {
                _customBlackHash = newblackhash;
                _customGreyHash = newgreyhash;
                _customCuratedHash = newcuratedhash;
                return true;
            }

            return false;
        }

        //
        // Principal function for tunnel list download-and-handling
        //
        // calls DownloadTunnelListsV3 or DownloadTunnelListsV1
        //
        // returns true if new lists are available to apply
        //
        private bool DownloadTunnelLists(out string black, out string grey, out string curated, out HashSet<string> injected)
        {
            string syncHost;
            lock (_policyLock)
            {
                syncHost = _policy.IpSyncHost;
            }
            if (string.IsNullOrEmpty(syncHost))
            {
                // These placeholder strings are never applied: the false return stops
                // DownloadTunnelListsThreadProc from scheduling an apply.
                black = "empty";
                grey = "empty";
                curated = "empty";
                injected = new HashSet<string>();
                _logger.LogDebug("DownloadTunnelLists returning due to uninitialized syncHost");
                return false;
            }

            _logger.LogDebug("Trying DownloadTunnelListsV3...");
            bool v3_is_new;
            if (DownloadTunnelListsV3(out black, out grey, out curated, out injected, out v3_is_new))
            {
                // Status rules when V3 succeeds: new data gives OK and clears the counter;
                // otherwise the counter rises. Trace from zero: counts 1 and 2 leave the status as
                // it is; 3 to 5 give Warning; 6 gives Error and sets the counter back to 5. Each
                // further unchanged fetch reaches 6 again, so the status stays Error until new
                // data arrives.
                lock (_policyLock)
                {
                    if (v3_is_new)
                    {
                        _iplStatus = ErcStatusData.IPProtectionStatus.OK;
                        _iplDownloadFailureCount = 0;
                    }
                    else
                    {
                        _iplDownloadFailureCount++;
                        if (_iplDownloadFailureCount > 5)
                        {
                            _logger.LogWarn("failed to download ip list more than 5 times (v3), raising error; list is old.");
                            _iplStatus = ErcStatusData.IPProtectionStatus.Error;
                            _iplDownloadFailureCount = 5;
                        }
                        else if (_iplDownloadFailureCount > 2)
                        {
                            _logger.LogDebug("failed to download ip list more than twice (v3), raising warning");
                            _iplStatus = ErcStatusData.IPProtectionStatus.Warning;
                        }
                    }
                }
                return v3_is_new;
            }
            _logger.LogDebug("DownloadTunnelListsV3 failed, falling back to DownloadTunnelListsV1");

            bool v1_is_new;
            if( DownloadTunnelListsV1(out black, out grey, out curated, out injected, out v1_is_new) )
            {
                // Same counting as the V3 branch, used after V3 has failed and V1 has succeeded.
                if (v1_is_new)
                {
                    _iplStatus = ErcStatusData.IPProtectionStatus.OK;
                    _iplDownloadFailureCount = 0;
                }
                else
                {
                    _iplDownloadFailureCount++;
                    if (_iplDownloadFailureCount > 5)
                    {
                        _logger.LogWarn("failed to download ip list more than 5 times (v1), raising error; list is old.");
                        _iplStatus = ErcStatusData.IPProtectionStatus.Error;
                        _iplDownloadFailureCount = 5;
                    }
                    else if (_iplDownloadFailureCount > 2)
                    {
                        _logger.LogDebug("failed to download ip list more than twice (v1), raising warning");
                        _iplStatus = ErcStatusData.IPProtectionStatus.Warning;
                    }
                }
                return v1_is_new;
            }

            // Both paths failed. The counter rises, and from the third failure on the status
            // becomes Error without passing through Warning.
            _iplDownloadFailureCount++;
            if (_iplDownloadFailureCount > 2)
            {
                _logger.LogError("completely failed to download malicious ip list");
                _iplStatus = ErcStatusData.IPProtectionStatus.Error;
            }

            return false;
        }

        // sharing a download - instead of downloading 3 times (tunnel=max, black, grey) we receive all 3 over one wire transaction
        // returns true on success (hopefully with new data) - false otherwise
        // newData is true if the download contained new data.  false if the server didn't support conditional GET
        bool DownloadTunnelListsV3(out string black, out string grey, out string curated, out HashSet<string> injected, out bool newData)
        {
            // All outputs start empty, so every early return leaves them defined. The effective
            // org and bundle are copied under their lock; without both, V3 is not attempted and
            // the caller falls back to V1.
            black = string.Empty;
            grey = string.Empty;
            curated = string.Empty;
            injected = new HashSet<string>();

            newData = false;

            string effectiveBundleId = null;
            string effectiveOrgId = null;
            lock (_effectiveBundleLock)
            {
                effectiveBundleId = _effectiveBundleId;
                effectiveOrgId = _effectiveOrgId;
            }

            if (string.IsNullOrEmpty(effectiveBundleId) || string.IsNullOrEmpty(effectiveOrgId))
            {
                return false;
            }

            string server_id = "unknown";
            try
            {
                ushort port = 0;

                string version;
                lock (_policyLock)
                {
                    version = _policy.IpSyncHost;
                }
                if (string.IsNullOrEmpty(version))
                {
                    _logger.LogDebug("DownloadTunnelListsV3 returning false due to unintialized syncHost");
                    return false;
                }
                bool resolutionIsNew;
                string resolveCname;
                // The server id lookup only appears in log lines; a failed lookup does not stop
                // the list download.
                if (_serverIdDownloader.Download(version, port, out resolveCname, out resolutionIsNew))
                {
                    if (resolutionIsNew)
                    {
                        _logger.LogInfo("{0} seems to map to {1}", version, resolveCname);
                    }
                }
                else
                {
                    _logger.LogInfo("failed to get serverid for {0}", version);
                }
                // A failed conditional download is tolerated when the downloader already holds
                // data from an earlier load. Processing then continues with what Download put into
                // the out values, and newData stays as Download set it.
                if (!_iplistV3Downloader.Download(version, port, effectiveOrgId, _config.DeviceId, effectiveBundleId,
                    out server_id, out black, out grey, out curated, out newData))
                {
                    _logger.LogInfo("couldn't ConditionalGet download ip tunnel list version 2; we tried to get the tunnel list from {0}; possibly {1}", version, resolveCname);
                    if (_iplistV3Downloader.HasData == false)
                    {
                        _logger.LogDebug("download failed and we don't have data from a previous load.");
                        return false;
                    }
                }
                // Checked after the download call, so a Dispose that happened during the download
                // stops processing before any merge or file rewrite.
                if (_disposed)
                {
                    _logger.LogDebug("We are disposed!! return false");
                    return false;
                }

                // report our success
                if (newData)
                {
                    if (string.IsNullOrEmpty(server_id))
                    {
                        server_id = "<unknown>";
                    }
                    _logger.LogInfo("updated ip tunnel lists from {0} ({1})", version, server_id);
                }

                // merge injected routes with list-provided curated, and return "injected" separately
                HashSet<string> clientInjections;
                // Client routes are merged into curated with the same newline rule as in
                // ReadCustomLists. injected becomes the client route set plus every non-empty line
                // of the merged curated text.
                string clientRoutes = ReadClientRouteInjections(out clientInjections);
                injected.Clear();
                injected.UnionWith(clientInjections);
                if (string.IsNullOrEmpty(curated))
                {
                    curated = clientRoutes;
                }
                else if (!curated.EndsWith("\n"))
                {
                    curated = curated + "\n" + clientRoutes;
                }
                else
                {
                    curated = curated + clientRoutes;
                }
                injected.UnionWith(curated.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
                _logger.LogDebug("DownloadTunnelListsV3 returning true");
                return true;
            }
            catch (Exception e)
            {
                _logger.LogError("exception while downloading lists from {0}: {1}", server_id, e);
            }
            _logger.LogDebug("DownloadTunnelListsV3 returning false");
            return false;
        }

        // sharing a download - instead of downloading 3 times (tunnel=max, black, grey) we receive all 3 over one wire transaction
        // returns true on success (hopefully with new data) - false otherwise
        // newData is true if the download contained new data.  false if the server didn't support conditional GET
        bool DownloadTunnelListsV2(out string black, out string grey, out string curated, out HashSet<string> injected, out bool newData)
        {
            // Same flow as DownloadTunnelListsV3, but keyed on the policy's own BundleId and the
            // device id instead of the effective org and bundle. It builds injected from
            // IpTunnelListV2Downloader.ListAsSet over the merged curated text.
            black = string.Empty;
            grey = string.Empty;
            curated = string.Empty;
            injected = new HashSet<string>();

            newData = false;

            string server_id = "unknown";
            try
            {
                SyncResponseData policy = null;
                lock (_policyLock)
                {
                    policy = _policy;
                }

                if (string.IsNullOrEmpty(policy.IpSyncHost))
                {
                    return false;
                }

                ushort port = 0;
                bool resolutionIsNew;
                string resolveCname;
                if (_serverIdDownloader.Download(policy.IpSyncHost, port, out resolveCname, out resolutionIsNew))
                {
                    if (resolutionIsNew)
                    {
                        _logger.LogInfo("{0} seems to map to {1}", policy.IpSyncHost, resolveCname);
                    }
                }
                else
                {
                    _logger.LogInfo("failed to get serverid for {0}", policy.IpSyncHost);
                }

                if (!_iplistV2Downloader.Download(policy.IpSyncHost, port, _config.DeviceId, policy.BundleId, out server_id, out black, out grey, out curated, out newData))
                {
                    _logger.LogInfo("couldn't download ip tunnel list version 2; we tried to get the tunnel list from {0}; possibly {1}", policy.IpSyncHost, resolveCname);
                    if (_iplistV2Downloader.HasData == false)
                    {
                        return false;
                    }
                }

                if (_disposed)
                {
                    _logger.LogDebug("DownloadTunnelListsV2 is disposed, returning false");
                    return false;
                }

                // report our success
                if(newData)
                {
                    if (string.IsNullOrEmpty(server_id))
                    {
                        server_id = "<unknown>";
                    }
                    _logger.LogInfo("updated ip tunnel lists from {0} ({1})", policy.IpSyncHost, server_id);
                }

                // merge injected routes with list-provided curated, and return "injected" separately
                HashSet<string> clientInjections;
                string clientRoutes = ReadClientRouteInjections(out clientInjections);
                injected.Clear();
                injected.UnionWith(clientInjections);
                if (string.IsNullOrEmpty(curated))
                {
                    curated = clientRoutes;
                }
                else if (!curated.EndsWith("\n"))
                {
                    curated = curated + "\n" + clientRoutes;
                }
                else
                {
                    curated = curated + clientRoutes;
                }
                injected.UnionWith(IpTunnelListV2Downloader.ListAsSet(curated));
                _logger.LogDebug("DownloadTunnelListsV2 returning true");
                return true;
            }
            catch (Exception e)
            {
                _logger.LogError("exception while downloading lists from {0}: {1}", server_id, e);
            }
            _logger.LogDebug("DownloadTunnelListsV2 returning false");
            return false;
        }

        // returns true on success (hopefully with new data) - false otherwise
        // newData is true if the download contained new data.  false if the server didn't support conditional GET
        bool DownloadTunnelListsV1(out string black, out string grey, out string curated, out HashSet<string> injected, out bool newData)
        {
            // Fetches black, grey and curated with three separate downloaders. It returns true
            // once the sync host is known and no exception escapes, even if an individual download
            // failed. newData is true when any of the three reported new content.
            black = string.Empty;
            grey = string.Empty;
            curated = string.Empty;
            injected = new HashSet<string>();
            newData = false;

            string server_id = "unknown";
            try
            {
                string syncHost;
                lock (_policyLock)
                {
                    syncHost = _policy.IpSyncHost;
                }

                if (String.IsNullOrEmpty(syncHost))
                {
                    return false;
                }

                ushort port = 0;

                // The server id lookup has its own try block, so its failure only changes the name
                // used in log lines. The last known id is used when the downloader still holds
                // one.
                try
                {
                    bool resolutionIsNew;
                    _serverIdDownloader.Download(syncHost, port, out server_id, out resolutionIsNew);
                    if (string.IsNullOrEmpty(server_id))
                    {
                        server_id = "unknown";
                    }
                    if (resolutionIsNew)
                    {
                        _logger.LogDebug("{0} appears to be {1}", syncHost, server_id);
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError("Exception while retrieving serverid: {0}", e);
                    if(_serverIdDownloader.HasData)
                    {
                        server_id = _serverIdDownloader.ServerId;
                    }
                    else
                    {
                        server_id = "unknown";
                    }
                    _logger.LogDebug("last known serverid is {0}", server_id);
                }

                bool blackIsNew;
                if (!_blacklistDownloader.Download(syncHost, port, _config.DeviceId, out black, out blackIsNew))
                {
                    _logger.LogInfo("couldn't download new black list from {0}", server_id);
                }
                if (_disposed)
                {
                    return false;
                }


                // With ForceLocalIpBlock set, only the black list is fetched. grey, curated and
                // injected stay empty, and client routes are neither read nor rewritten.
                bool acuityLocalBlockMode = false;
                lock (_policyLock)
                {
                    if (Flags.GetFlags(_logger).ForceLocalIpBlock)
                    {
                        acuityLocalBlockMode = true;
                    }
                }

                bool greyIsNew = false;
                bool curatedIsNew = false;

                if (!acuityLocalBlockMode)
                {
                    if (!_greylistDownloader.Download(syncHost, port, _config.DeviceId, out grey, out greyIsNew))
                    {
                        _logger.LogInfo("couldn't download new grey list from {0}", server_id);
                    }
                    if (_disposed)
                    {
                        return false;
                    }
                    if (!_curatedlistDownloader.Download(syncHost, port, _config.DeviceId, out curated, out curatedIsNew))
                    {
                        _logger.LogInfo("couldn't download new curated list from {0}", server_id);
                    }
                    if (_disposed)
                    {
                        return false;
                    }

                    // merge injected routes with list-provided curated, and return "injected" separately

                    HashSet<string> clientInjections;
                    string clientRoutes = ReadClientRouteInjections(out clientInjections);
                    injected.Clear();
                    injected.UnionWith(clientInjections);
                    if (string.IsNullOrEmpty(curated))
                    {
                        curated = clientRoutes;
                    }
                    else if (!curated.EndsWith("\n"))
                    {
                        curated = curated + "\n" + clientRoutes;
                    }
                    else
                    {
                        curated = curated + clientRoutes;
                    }
                    // Here injected is built from the client routes plus
                    // _curatedlistDownloader.ListAsSet, not from the merged curated text as in the
                    // V3 path.
                    injected.UnionWith(_curatedlistDownloader.ListAsSet());
                }

                newData = blackIsNew || greyIsNew || curatedIsNew;

                return true;
            }
            catch (Exception e)
            {
                _logger.LogError("exception while downloading lists from {0}: {1}", server_id, e);
            }
            return false;
        }

        /// <summary>
        /// Body of the list download thread. The UseCustomIpFilterLists flag chooses between local
        /// files and the server. Results go to the work thread only when something changed and the
        /// instance is not disposed, so unchanged lists cost no native call.
        /// </summary>
        private void DownloadTunnelListsThreadProc(object arg)
        {
            if (_disposed)
            {
                return;
            }

            bool listsAreNew = false;
            string black = null;
            string grey = null;
            string curated = null;
            HashSet<string> injected = null;

            if (Flags.GetFlags(_logger.RawLogger).UseCustomIpFilterLists)
            {
                listsAreNew = ReadCustomTunnelLists(out black, out grey, out curated, out injected);
            }
            else
            {
                listsAreNew = DownloadTunnelLists(out black, out grey, out curated, out injected);
            }

            if (listsAreNew && !_disposed)
            {
                // The lambda captures the local strings and set; this thread does not touch them
                // again after scheduling.
                _workThread.ScheduleTask(() => ScheduledListDownloadCompleted(black, grey, curated, injected), "ip list download complete");
            }
        }

        private bool IsOnWorkThread()
        {
            // True only on the work thread. The Scheduled* guards use it to log and return when
            // called from anywhere else.
            return Thread.CurrentThread.ManagedThreadId == _workThread.WorkThreadId;
        }

        /// <summary>
        /// Public entry point for a failed tunnel probe; the handling runs on the work thread.
        /// </summary>
        public void TunnelProbeFailed()
        {
            _workThread.ScheduleTask(() => ScheduledHandleFailedTunnelProbe(), "handle failed tunnel probe");
        }

        /// <summary>
        /// Counts the failure, hangs up, and queues a fresh dial after the backoff delay. Example:
        /// the first failure waits 10000 ms, the second 40000 ms. This path queues
        /// ScheduledStartConnect directly rather than through ScheduleDelayedConnect, so
        /// _delayedConnectScheduled does not limit it.
        /// </summary>
        private void ScheduledHandleFailedTunnelProbe()
        {
            try
            {
                _vpnErrorCount++;
                double timeout_millis = DetermineConnectionRetryDelay(_vpnErrorCount);

                _logger.LogInfo("probe failed; disconnecting.  Will reconnect in {0} milliseconds", timeout_millis);
                _tunnelProbe.Stop();
                // Queued without delay, so the hang-up and its completion task run before the
                // delayed dial comes due. If the dial still finds _disconnecting set, it defers
                // itself by five seconds.
                _workThread.ScheduleTask(() => ScheduledDisconnect(false), "disconnect");
                _workThread.ScheduleTask(() => ScheduledStartConnect(), "start connect", timeout_millis);
            }
            catch (Exception exc)
            {
                _logger.LogError("unexpected exception: {0}", exc);
            }
        }

        /// <summary>
        /// Runs the queued dial. The finally block clears the pending flag even if the dial throws,
        /// so later retries can still be queued.
        /// </summary>
        private void ScheduledDelayedConnect()
        {
            try
            {
                _logger.LogTrace("calling StartConnect ");
                ScheduledStartConnect();
            }
            finally
            {
                _delayedConnectScheduled = false;
            }
        }

        /// <summary>
        /// At most one delayed dial is pending at a time. A second request while one is queued is
        /// dropped rather than merged, so the earlier delay wins. In local block mode nothing is
        /// queued.
        /// </summary>
        private void ScheduleDelayedConnect(uint timeoutMillis)
        {
            if (_delayedConnectScheduled)
            {
                return;
            }
            if (_localBlockMode)
            {
                return;
            }

            _workThread.ScheduleTask(ScheduledDelayedConnect, "delayed connect", timeoutMillis);
            _delayedConnectScheduled = true;
        }

        /// <summary>
        /// Dial gate, checked in this order: work thread, enabled, not local block, not sleeping,
        /// state Disconnected, started, not mid-disconnect. Once all pass, VPNDial is called, and
        /// state changes then arrive through _vpnCallback and ScheduledUpdateVpnState.
        /// </summary>
        private void ScheduledStartConnect()
        {
            if (!IsOnWorkThread())
            {
                _logger.LogError("ScheduledStartConnect is not executing on the ip blocking work thread.");
                return;
            }

            if (!_enabled)
            {
                _logger.LogInfo("IP blocking not enabled; will not connect to {0}", PhoneBookEntry);
                return;
            }

            if (_localBlockMode)
            {
                _logger.LogInfo("ip blocking is in local blocking mode; connection to head-end cancelled");
                return;
            }

            if (_sleeping)
            {
                _logger.LogInfo("system is going to sleep, will not attempt to connect");
                return;
            }

            if (_vpnState != IpBlocking.RASCONNSTATE.RASCS_Disconnected)
            {
                _logger.LogDebug("current state is {0}; will not attempt to connect", _vpnState);
                return;
            }

            if (!_started)
            {
                _logger.LogDebug("shutting down; connection attempt aborted");
                return;
            }

            // A dial requested during a hang-up is retried five seconds later through
            // ScheduleDelayedConnect, unless a delayed dial is already pending.
            if (_disconnecting)
            {
                _logger.LogDebug("we are currently disconnecting; will delay connection attempt by 5 sec");
                ScheduleDelayedConnect(5000);
                return;
            }

            uint v4, v6;
            bool calranex;
            // Writes straight into the _localAddresses4 and _localAddresses6 fields, so
            // network-change checks compare against the addresses seen at dial time. The tunnel
            // indices returned here are discarded.
            GetLocalAddressData(out v4, out v6, out _localAddresses4, out _localAddresses6, out calranex);
            // An adapter whose description contains "anyconnect" is treated as an incompatible
            // VPN. The dial is abandoned and list downloads stop until a later enable or dial
            // restarts the timer.
            if (calranex)
            {
                _logger.LogInfo("found an incompatible VPN, connect aborted");

                _listDownloadTimer.Stop();
                return;
            }

            _logger.LogInfo("initiating {0} connection", PhoneBookEntry);

            string secret = String.Empty;
            // The profile secret is held encrypted and decrypted only for the dial; the SimpleAES
            // instance is disposed straight after.
            using (SimpleAES cipher = new SimpleAES())
            {
                secret = cipher.DecryptString(_profile.Secret);
            }

            if( _anyConnectCallback != null)
            {
                _logger.LogDebug("notifying AnyConnect of ip protection connection attempt");
                // Before the dial, the IPv4 state is reported as PartialProtection when lists are
                // already applied (Protected if local block is forced), and as InProgress
                // otherwise.
                if(_ipListsApplied)
                {
                    AnyConnectIpProtectionState state = AnyConnectIpProtectionState.PartialProtection;
                    lock (_policyLock)
                    {
                        if (Flags.GetFlags(_logger).ForceLocalIpBlock)
                        {
                            state = AnyConnectIpProtectionState.Protected;
                        }
                    }
                    _anyConnectCallback.IpProtectionStateChanged(AddressFamily.InterNetwork, state);
                }
                else
                {
                    _anyConnectCallback.IpProtectionStateChanged(AddressFamily.InterNetwork, AnyConnectIpProtectionState.InProgress);
                }
                _logger.LogDebug("notification complete");
            }

            // The device id is upper-cased before it is passed. SavePhonebook writes the file at
            // _phonebookFilePath whenever a profile with a hostname is applied.
            IpBlocking.VPNDial(_context, _phonebookFilePath, PhoneBookEntry, _profile.VpnHostname, _config.DeviceId.ToUpperInvariant(), secret, _vpnCallback, IntPtr.Zero);

            if (!_listDownloadTimer.Enabled)
            {
                _listDownloadTimer.Start();
            }

            // Resets the stall clock before the watchdog starts, so the 30-second limit counts
            // from the dial.
            _watchdogPreviousStateChangeTime = DateTime.Now;
            _logger.LogDebug("starting connection watchdog");
            _connectionAttemptWatchdog.Start();

            // connectionAttempts counts dials since enable; the disable branch resets it.
            Metrics.RunLocked(() =>
            {
                Metrics.connectionAttempts++;
            });
        }

        /// <summary>
        /// Runs on a timer thread; the check itself is queued to the work thread.
        /// </summary>
        private void ConnectionWatchdogTimerElapsed(object sender, ElapsedEventArgs e)
        {
            _workThread.ScheduleTask(ScheduledConnectionWatchdogTask, "connection watchdog");
        }

        private void ScheduledConnectionWatchdogTask()
        {
            if (!IsOnWorkThread())
            {
                _logger.LogError("ScheduledConnectionWatchdogTask is not executing on the ip blocking work thread.");
                return;
            }

            // Connected and Disconnected are settled states, so the watchdog stops itself. Any
            // other state means a dial is still in progress.
            if (_vpnState == IpBlocking.RASCONNSTATE.RASCS_Connected
                || _vpnState == IpBlocking.RASCONNSTATE.RASCS_Disconnected)
            {
                if (_connectionAttemptWatchdog.Enabled)
                {
                    _logger.LogDebug("connection state is {0}; stopping connection watchdog", _vpnState);
                    _connectionAttemptWatchdog.Stop();
                }
                return;
            }

            // Worked timeline: dial at 0 s, a state callback at 5 s, none after that. The tick at
            // 30 s sees 25 s since the change and waits; the tick at 60 s sees 55 s, over the
            // 30000 ms limit, and aborts the attempt.
            double msecs_since_last_state_change = DateTime.Now.Subtract(_watchdogPreviousStateChangeTime).TotalMilliseconds;
            _logger.LogInfo("watchdog test interval is {0}; timeout is {1}", msecs_since_last_state_change, ConnectionWatchTimeout);
            if (msecs_since_last_state_change > ConnectionWatchTimeout)
            {
                _logger.LogError("It has taken too long to connect; aborting connection attempt");
                ScheduledDisconnect(false);

                if(_anyConnectCallback != null)
                {
                    _logger.LogDebug("notifying AnyConnect of ip protection connection timeout");
                    _anyConnectCallback.IpProtectionConnectionFailed(AddressFamily.InterNetwork, true);
                }

                // The retry is skipped if a delayed dial is already pending, so a stall does not
                // add a second retry on top of one queued elsewhere.
                if (!_delayedConnectScheduled)
                {
                    _vpnErrorCount++;
                    uint delay = DetermineConnectionRetryDelay(_vpnErrorCount);
                    _logger.LogInfo("will attempt to reconnect in {0} ms...", delay);
                    ScheduleDelayedConnect(delay);
                }
            }
        }

        /// <summary>
        /// Hangs up at once and sets _disconnecting. The state returns to Disconnected only in
        /// ScheduledDisconnectComplete, which is queued behind tasks already waiting. With
        /// reconnect true, that completion task dials again straight away.
        /// </summary>
        private void ScheduledDisconnect(bool reconnect)
        {
            if (!IsOnWorkThread())
            {
                _logger.LogError("ScheduledDisconnect is not executing on the ip blocking work thread.");
                return;
            }

            _logger.LogInfo("disconnecting {0} connection", PhoneBookEntry);
            // Clearing the local address makes a network-change check treat the tunnel as gone if
            // it runs while the state still reads Connected.
            _vpnLocalAddress = null;
            _disconnecting = true;
            _tunnelProbe.Stop();

            _logger.LogInfo("about to call hangup");
            IpBlocking.VPNHangUp(_context);
            _logger.LogInfo("after hangup");

            Metrics.RunLocked(() =>
            {
                Metrics.tunnelConnectedAt = DateTime.MaxValue;
            });

            _workThread.ScheduleTask(() => ScheduledDisconnectComplete(reconnect), "disconnect complete");
        }

        private void ScheduledDisconnectComplete(bool reconnect)
        {
            if (!IsOnWorkThread())
            {
                _logger.LogError("ScheduledDisconnectComplete is not executing on the ip blocking work thread.");
                return;
            }
            _logger.LogDebug("disconnect complete");

            _disconnecting = false;
            // Forced to Disconnected here whatever the RAS callbacks last reported, which reopens
            // the dial gate in ScheduledStartConnect.
            _vpnState = IpBlocking.RASCONNSTATE.RASCS_Disconnected;

            if (reconnect)
            {
                _logger.LogDebug("reconnect requested");
                _logger.LogTrace("calling StartConnect");
                ScheduledStartConnect();
            }
        }

        /// <summary>
        /// Handler for AssetSync policy events. It may be invoked on any thread, so it only queues
        /// the apply.
        /// </summary>
        public void SetPolicyAndProfile(SyncResponseData policy, RoamingDeviceProfileResponseData profile, bool newProfile)
        {
            _workThread.ScheduleTask(() => ScheduledApplyPolicy(policy, profile, newProfile), "apply policy");
        }

        /// <summary>
        /// Central state transition. A null policy or profile keeps the cached one, and the
        /// phonebook is saved whenever a profile with a hostname is present, even before Start.
        /// With a started instance and a complete policy and profile, the enable decision picks one
        /// of three branches: reconnect on a new profile, enabled-to-disabled, or
        /// disabled-to-enabled. Afterwards, if blocking is enabled and the tunnel is disconnected,
        /// a dial is scheduled.
        /// </summary>
        private void ScheduledApplyPolicy(SyncResponseData policy, RoamingDeviceProfileResponseData profile, bool newProfile)
        {
            if (_disposed)
            {
                return;
            }

            if (!IsOnWorkThread())
            {
                _logger.LogError("ScheduledApplyPolicy is not executing on the ip blocking work thread.");
                return;
            }

            lock (_policyLock)
            {
                if (policy != null)
                {
                    _policy = policy;
                }

                if (profile != null)
                {
                    _profile = profile;
                    if (newProfile)
                    {
                        // Example: a new profile applied at t=0 sets the gate to t+180 s. An apply
                        // at t+20 s then finds 160000 ms remaining and queues a delayed dial for
                        // that long.
                        _newProfileTimeout = DateTime.Now.AddMilliseconds(NewProfileDelay);
                    }
                }
            }// end lock(_policyLock)

            if (_profile != null && !string.IsNullOrEmpty(_profile.VpnHostname))
            {
                // The hostname is also handed to the NIC watcher.
                _nicWatcher.VPNHostname = _profile.VpnHostname;
                SavePhonebook(_profile.VpnHostname);
            }

            if (!_started)
            {
                return;
            }
            if (_policy == null || _profile == null)
            {
                return;
            }
            // Without a hostname and a secret nothing can be dialed, so the enable logic is
            // skipped and the current state stays as it is.
            if (string.IsNullOrEmpty(_profile.VpnHostname) || string.IsNullOrEmpty(_profile.Secret))
            {
                return;
            }

            lock (_effectiveBundleLock)
            {
                // The policy bundle only fills an empty effective bundle; a bundle already set
                // from DNS results is kept.
                if (string.IsNullOrEmpty(_effectiveBundleId) && !string.IsNullOrEmpty(_policy.BundleId))
                {
                    _effectiveBundleId = _policy.BundleId;
                }
            }

            // Example: filtering on, kill switch 0 and no other VPN active gives true. A non-zero
            // kill switch, filtering off, or an active VPN reported through
            // ApplyAnyConnectVpnStateDetails gives false.
            bool enable = _policy.IpFilteringEnabled && _policy.IpKillSwitch == 0 && _anyConnectVpnIsDisconnected;

            
            lock(_policyLock)
            {
                if(enable == false)
                {
                    // Disabled is set on every apply that computes false, even when blocking was
                    // already off.
                    _iplStatus = ErcStatusData.IPProtectionStatus.Disabled;
                }
            }

            // Always enable local block, but only use it when forced.
            _localBlockMode = Flags.GetFlags(_logger).ForceLocalIpBlock;             // only local block when forced
            _localBlockCache.EnableLocalBlocking(_localBlockMode && enable);      // always enable local blocking, but only use it when in local block mode.
            

            // A new profile while enabled and not Disconnected drops the tunnel and redials with
            // the new credentials. ScheduledStartConnect does not consult _newProfileTimeout, so
            // the three-minute delay does not hold back this redial.
            if (true == newProfile && _enabled && true == enable && IpBlocking.RASCONNSTATE.RASCS_Disconnected != _vpnState)
            {
                if (newProfile)
                {
                    _logger.LogDebug("new roaming profile found; resetting ip blocking to use new credentials");
                }
                ScheduledDisconnect(true);
            }
            else if (_enabled && !enable)
            {
                _logger.LogInfo("disabling ip blocking");

                _listDownloadTimer.Stop();
                _tunnelProbe.Stop();

                // The adapter handler is removed so network changes stop triggering reconnects
                // while blocking is disabled; the enable branch adds it back.
                _nicWatcher.AdapterChangeEvent -= AdapterChange_Callback;

                if(_anyConnectCallback != null)
                {
                    _logger.LogDebug("notifying AnyConnect that ip protection is disabled");
                    _anyConnectCallback.IpProtectionConnectionFailed(AddressFamily.InterNetwork, false);
                    _anyConnectCallback.IpProtectionConnectionFailed(AddressFamily.InterNetworkV6, false);
                    _anyConnectCallback.IpProtectionStateChanged(AddressFamily.InterNetwork, AnyConnectIpProtectionState.NotProtected);
                    _anyConnectCallback.IpProtectionStateChanged(AddressFamily.InterNetworkV6, AnyConnectIpProtectionState.NotProtected);
                    _logger.LogDebug("notification complete");
                }
                // Native blocking is switched off before the hang-up; the error counters and
                // metrics then start fresh for the next enable.
                IpBlocking.Disable(_context);

                _logger.LogTrace("calling Disconnect");
                ScheduledDisconnect(false);

                _vpnError = 0;
                _vpnErrorCount = 0;
                _enabled = false;

                Metrics.RunLocked(() =>
                {
                    Metrics.ipBlockingEnabledAt = DateTime.MaxValue;
                    Metrics.connectionAttempts = 0;
                    Metrics.connectionErrors = 0;
                });
            }
            else if (!_enabled && enable)
            {
                _logger.LogInfo("enabling ip blocking");

                // State and counters are reset before enabling, so the dial gate below sees a
                // clean Disconnected.
                _vpnState = IpBlocking.RASCONNSTATE.RASCS_Disconnected;
                _vpnErrorCount = 0;
                _vpnError = 0;
                _enabled = true;

                Metrics.RunLocked(() =>
                {
                    Metrics.ipBlockingEnabledAt = DateTime.Now;
                });

                // Both forwarding interfaces start as uint.MaxValue, meaning no tunnel interface,
                // until the adapter watcher reports one; so do the fields, as a tunnel of an earlier
                // enable is gone and its adapter event was not seen.
                _umbrellaInterface4 = uint.MaxValue;
                _umbrellaInterface6 = uint.MaxValue;
                IpBlocking.Enable(_context, uint.MaxValue, uint.MaxValue);

                // Until downloaded lists have been applied, the defaults from GetDefaultIPLists
                // are pushed, so the native layer has lists from the moment it is enabled. After
                // that, enables do not push them again.
                if (!_ipListsApplied)
                {
                    _logger.LogInfo("applying default IP lists");
                    string defaultblack, defaultgrey, defaultcurated;
                    GetDefaultIPLists(out defaultblack, out defaultgrey, out defaultcurated);
                    IpBlocking.SetAddressLists(_context, defaultblack, defaultgrey, null, defaultcurated);
                }
                // The timer's first tick is fifteen minutes away, so a download thread is also
                // started immediately if none is running.
                if (!_listDownloadTimer.Enabled)
                {
                    _listDownloadTimer.Start();

                    lock (_threadLock)
                    {
                        if (_listDownloadThread == null || !_listDownloadThread.IsAlive)
                        {
                            _listDownloadThread = new Thread(DownloadTunnelListsThreadProc);
                            _listDownloadThread.Start();
                        }
                    }
                }

                // This handler is removed again on disable and at shutdown, so adding it only on
                // the disabled-to-enabled transition keeps it from being subscribed twice.
                _nicWatcher.AdapterChangeEvent += AdapterChange_Callback;
            }

            // A dial is scheduled only when blocking is enabled, the tunnel is Disconnected and
            // local block mode is off. A pending new-profile gate turns it into a delayed dial.
            // Otherwise the dial is queued now, unless a delayed dial is already pending.
            if (_enabled && (_vpnState == IpBlocking.RASCONNSTATE.RASCS_Disconnected) && !_localBlockMode)
            {
                TimeSpan remaining = _newProfileTimeout.Subtract(DateTime.Now);
                double remaining_millis = remaining.TotalMilliseconds;

                if (remaining_millis > 0)
                {
                    // Casting to uint drops the fraction; for example, 159999.7 ms becomes 159999.
                    _logger.LogInfo("{0} profile has been newly created; connection attempt will be delayed by {1} milliseconds", PhoneBookEntry, (uint)remaining_millis);
                    ScheduleDelayedConnect((uint)remaining_millis);
                }
                else if (!_delayedConnectScheduled)
                {
                    _workThread.ScheduleTask(() => ScheduledStartConnect(), "start connect");
                }
            }
            else if (_localBlockMode && _vpnState != IpBlocking.RASCONNSTATE.RASCS_Disconnected)
            {
                // We're in local-block mode.  
                // Disconnect right away.
                _logger.LogDebug("ip blocking should be running in local block mode; disconnecting...");
                // In forced local block mode, a live or dialing tunnel is dropped, and both
                // ScheduleDelayedConnect and ScheduledStartConnect refuse new dials.
                ScheduledDisconnect(false);
            }
        }

        /// <summary>
        /// Scans adapters from the NIC watcher. The adapter whose Name or Description equals
        /// PhoneBookEntry supplies the tunnel interface indices. Every other adapter that is up, is
        /// neither loopback nor tunnel type, and has unicast addresses adds its IPv4 addresses
        /// (except link-local 169.254.x.y) and its IPv6 addresses to comma-terminated lists.
        /// Example: an adapter with address A, a 169.254 address and IPv6 address B gives "A," and
        /// "B,".
        /// </summary>
        private void GetLocalAddressData(out uint umbrella4Index, out uint umbrella6Index, out string localAddresses4, out string localAddresses6, out bool calranexAnyConnectFound)
        {
            INetworkInterface[] rawnics;
            INetworkInterface[] nics = _nicWatcher.GetNics(out rawnics);

            umbrella4Index = uint.MaxValue;
            umbrella6Index = uint.MaxValue;
            StringBuilder ip4buff = new StringBuilder();
            StringBuilder ip6buff = new StringBuilder();

            calranexAnyConnectFound = false;
            foreach (INetworkInterface nic in nics)
            {
                IIPInterfaceProperties props = nic.GetIPProperties();
                if (String.Compare(PhoneBookEntry, nic.Name) != 0
                    && String.Compare(PhoneBookEntry, nic.Description) != 0)
                {
                    try
                    {
                        if (OperationalStatus.Up == nic.OperationalStatus && NetworkInterfaceType.Loopback != nic.NetworkInterfaceType && NetworkInterfaceType.Tunnel != nic.NetworkInterfaceType && props.UnicastAddresses.Count > 0)
                        {
                            // A qualifying adapter whose description contains "anyconnect" in any
                            // letter case sets the incompatible-VPN flag; its addresses are still
                            // collected.
                            if (nic.Description.ToLowerInvariant().Contains("anyconnect"))
                            {
                                _logger.LogTrace("found an active Calranex AnyConnect connection");
                                calranexAnyConnectFound = true;
                            }
                            foreach (UnicastIPAddressInformation ip in props.UnicastAddresses)
                            {
                                string ipstr = ip.Address.ToString();
                                if (ip.Address.AddressFamily == AddressFamily.InterNetwork && !ipstr.StartsWith("169.254."))
                                {
                                    ip4buff.Append(ipstr).Append(',');
                                }
                                if (ip.Address.AddressFamily == AddressFamily.InterNetworkV6)
                                {
                                    ip6buff.Append(ipstr).Append(',');
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // do not include on error
                    }
                }
                else
                {
                    // umbrella is up - get the interface index
                    try
                    {
                        // For the tunnel adapter, the loop stops at its first IPv4 or IPv6
                        // address, so this adapter yields only that family's index. The index
                        // stays uint.MaxValue when the adapter reports no support for that
                        // protocol.
                        IIPInterfaceProperties umbrella_props = nic.GetIPProperties();
                        foreach (UnicastIPAddressInformation ip in umbrella_props.UnicastAddresses)
                        {
                            if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                uint v4 = uint.MaxValue;

                                if (nic.Supports(NetworkInterfaceComponent.IPv4))
                                {
                                    v4 = (uint)umbrella_props.GetIPv4Properties().Index;
                                }
                                umbrella4Index = v4;

                                break;
                            }
                            else if (ip.Address.AddressFamily == AddressFamily.InterNetworkV6)
                            {
                                uint v6 = uint.MaxValue;

                                if (nic.Supports(NetworkInterfaceComponent.IPv6))
                                {
                                    v6 = (uint)umbrella_props.GetIPv6Properties().Index;
                                }
                                umbrella6Index = v6;

                                break;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // do not include on error
                    }
                }
            }
            localAddresses4 = ip4buff.ToString();
            localAddresses6 = ip6buff.ToString();
        }

        /// <summary>
        /// Handler for NIC watcher events. The adapter scan runs on the calling thread, and its
        /// snapshot is passed by value to the work thread, which compares it with stored state.
        /// </summary>
        private void AdapterChange_Callback()
        {
            uint umbrella4, umbrella6;
            string addresses4, addresses6;
            bool foundAnyConnect;

            GetLocalAddressData(out umbrella4, out umbrella6, out addresses4, out addresses6, out foundAnyConnect);
            _workThread.ScheduleTask(() => ScheduledUpdateNetworkDetails(umbrella4, umbrella6, addresses4, addresses6, foundAnyConnect), "update network details");
        }

        /// <summary>
        /// Compares a fresh snapshot with stored state. Tunnel index changes are pushed to the
        /// native layer first. Then, unless the IPv4 addresses are unchanged and the tunnel adapter
        /// did not vanish, the logic below resets the tunnel, schedules a gated reconnect, or does
        /// nothing. _localAddresses6 is stored but takes no part in the decision.
        /// </summary>
        private void ScheduledUpdateNetworkDetails(uint umbrella4, uint umbrella6, string addresses4, string addresses6, bool foundCalranexAnyConnect)
        {
            if (!IsOnWorkThread())
            {
                _logger.LogError("ScheduledUpdateNetworkDetails is not executing on the ip blocking work thread.");
                return;
            }

            bool adapter_unavailable = false;
            // ScheduledUpdateUmbrellaInterface updates _umbrellaInterface4, so the comparison
            // below uses the new value. A valid index changing to uint.MaxValue or to another
            // index marks the adapter unavailable; uint.MaxValue changing to a valid index does
            // not.
            if (umbrella4 != _umbrellaInterface4)
            {
                uint old_umbrella4 = _umbrellaInterface4;

                _logger.LogInfo("IPv4 {0} interface changed to {1}", PhoneBookEntry, umbrella4);
                _logger.LogTrace("calling UpdateUmbrellaInterface");

                ScheduledUpdateUmbrellaInterface(2, umbrella4); // note: AF_INET == 2

                // Work-around for multiple devices incompatible with disappearing adapters
                // If the interface _umbrellaInterface4 was valid previously and now changes
                // or goes away, we reset the head-end connection.
                adapter_unavailable = (old_umbrella4 != uint.MaxValue) && (old_umbrella4 != _umbrellaInterface4);
            }

            if (umbrella6 != _umbrellaInterface6)
            {
                _logger.LogInfo("IPv6 {0} interface changed to {1}", PhoneBookEntry, umbrella6);
                _logger.LogTrace("calling UpdateUmbrellaInterface");
                ScheduledUpdateUmbrellaInterface(23, umbrella6); // note: AF_INET6 is not well-defined across windows versions; hard-coded value per docs is 23
            }

            _localAddresses6 = addresses6;

            if ((string.Compare(addresses4, _localAddresses4) == 0) && (false == adapter_unavailable))
            {
                return;
            }

            // Addresses are compared as sets, with the empty entry from the trailing comma
            // removed. Example: "A," becomes {A}, and "A,B," becomes {A, B}.
            HashSet<string> newip = new HashSet<string>(addresses4.Split(','));
            HashSet<string> oldip = new HashSet<string>(_localAddresses4.Split(','));
            newip.Remove(string.Empty);
            oldip.Remove(string.Empty);

            string old_4_address = _localAddresses4;
            _localAddresses4 = addresses4;

            bool vpnIsConnected = false;
            bool resetConnection = false;
            // While Connected: an incompatible VPN drops the tunnel and stops downloads, with no
            // reconnect. A vanished tunnel adapter, or more addresses than before, resets the
            // tunnel. Otherwise fewer addresses, or the tunnel's local address missing from the
            // host, also resets it. Example: old {A} and new {A, B} is a new interface; old {A, B}
            // and new {B} with local address A is a lost connection.
            if (_vpnState == IpBlocking.RASCONNSTATE.RASCS_Connected)
            {
                vpnIsConnected = true;
                if (foundCalranexAnyConnect)
                {
                    _logger.LogInfo("found an incompatible VPN; disconnecting the {0} connection", PhoneBookEntry);
                    ScheduledDisconnect(false);
                    _listDownloadTimer.Stop();
                    return;
                }

                if (adapter_unavailable)
                {
                    _logger.LogInfo("the {0} interface seems to have disappeared; resetting the connection...", PhoneBookEntry);
                    resetConnection = true;
                }
                else if (newip.Count > oldip.Count)
                {
                    _logger.LogInfo("a new interface came up; resetting the {0} connection...", PhoneBookEntry);
                    _logger.LogInfo("prev: [{0}], new: [{1}]", old_4_address, addresses4);
                    resetConnection = true;
                }
                else if (string.IsNullOrEmpty(_vpnLocalAddress) || !newip.Contains(_vpnLocalAddress) || newip.Count != oldip.Count)
                {
                    _logger.LogInfo("lost network connection; disconnecting {0}...", PhoneBookEntry);
                    resetConnection = true;
                }
            }
            else if (_vpnState != IpBlocking.RASCONNSTATE.RASCS_Disconnected)
            {
                // Any in-between state means a dial is in progress, and an address change then
                // resets it.
                _logger.LogInfo("IP addresses changed while connecting; resetting connection...", PhoneBookEntry);
                resetConnection = true;
            }
            
            // Reconnect only if the cached policy still wants blocking, at least one IPv4 address
            // exists, and the new-profile gate has passed.
            bool attemptReconnect = _enabled && _policy != null && _policy.IpFilteringEnabled && _policy.IpKillSwitch == 0 && !string.IsNullOrEmpty(addresses4) && _newProfileTimeout.Subtract(DateTime.Now).TotalMilliseconds <= 0;

            if (resetConnection)
            {
                _logger.LogTrace("calling Disconnect");

                if (attemptReconnect)
                {
                    _logger.LogInfo("will attempt to re-establish {0} connection after network change", PhoneBookEntry);
                }

                // With attemptReconnect, the completion task dials straight away; otherwise the
                // tunnel stays down.
                ScheduledDisconnect(attemptReconnect);
            }
            else if (!vpnIsConnected && attemptReconnect)
            {
                // Disconnected with changed addresses: the error count is cleared and a dial is
                // queued after ConnectionResetGateTimeMillis, subject to the single-pending rule
                // of ScheduleDelayedConnect.
                _vpnErrorCount = 0;
                _logger.LogInfo("connection attempt to {0} interrupted due to network change; scheduling reconnect attempt in {1}:{2:D2} min", PhoneBookEntry, 3, 0);
                ScheduleDelayedConnect(ConnectionResetGateTimeMillis);
            }
        }

        /// <summary>
        /// Quadratic backoff of 10000 * n * n ms, capped at MaxRetryDelayMillis. Examples: n=1
        /// gives 10000, n=2 gives 40000, n=5 gives 250000, n=10 gives 1000000, and n=11 gives
        /// 1210000, which is cut to 1200000.
        /// </summary>
        private static uint DetermineConnectionRetryDelay(int errorCount)
        {
            uint err_delay = (uint)(10000 * errorCount * errorCount);
            if (MaxRetryDelayMillis < err_delay)
            {
                err_delay = MaxRetryDelayMillis;
            }
            return err_delay;
        }

        //http://msdn.microsoft.com/en-us/library/windows/desktop/hh920397(v=vs.85).aspx
        private static string LookupEAPErrorCode(uint error)
        {
            // Maps known error codes to fixed text and returns null for any other code.
            // ScheduledUpdateVpnState uses it only when the RAS error string is null or blank.
            string result = null;

            switch (error)
            {
                case 13868:
                    result = "Policy Match Error";
                    break;
                case 0x80420010:
                    result = "Can not access certificate store";
                    break;
                case 0x80420011:
                    result = "Requested EAP method not installed";
                    break;
                case 0x80420012:
                    result = "Host of third party method not responding and was restarted";
                    break;
                case 0x80420013:
                    result = "EAP can not communicate with Auarantine Enforcement Client on a Network Access Protection enabled client";
                    break;
                case 0x80420014:
                    result = "Authenticator failed authentication after peer identity submission";
                    break;
                case 0x80420015:
                    result = "Authentication failure";
                    break;
                case 0x80420016:
                    result = "Client and server are using incompatible EAP types";
                    break;
                case 0x80420017:
                    result = "Method invalid packet";
                    break;
                case 0x80420018:
                    result = "Invalid packet";
                    break;
                case 0x80420019:
                    result = "Configuration schema validation failed";
                    break;
                case 0x8042001A:
                    result = "EAP method does not support single sign on";
                    break;
                case 0x80420020:
                    result = "Requested operation not supported by EAP method";
                    break;

                case 0x80420100:
                    result = "User certificate not found";
                    break;
                case 0x80420101:
                    result = "User certificate does not have proper extended key usage (EKU) set";
                    break;
                case 0x80420102:
                    result = "User certificate expired";
                    break;
                case 0x80420103:
                    result = "User certificate revoked";
                    break;
                case 0x80420104:
                    result = "Unknown error with user certificate";
                    break;
                case 0x80420105:
                    result = "User certificate rejected";
                    break;
                case 0x40420110:
                    result = "EAP failure after identity exchange; possibly a user account error";
                    break;
                case 0x80420111:
                    result = "User credentials rejected";
                    break;
                case 0x80420112:
                    result = "User name and/or password rejected";
                    break;
                case 0x80420113:
                    result = "No smart card reader found";
                    break;

                case 0x80420200:
                    result = "Server certificate not found";
                    break;
                case 0x80420201:
                    result = "Server certificate does not have proper extended key useage (EKU) set";
                    break;
                case 0x80420202:
                    result = "Server certificate expired";
                    break;
                case 0x80420203:
                    result = "Server certificate revoked";
                    break;
                case 0x80420204:
                    result = "Unkonwn error with server certificate";
                    break;
                case 0x80420300:
                    result = "Root certificate not found (for user certificate validation)";
                    break;
                case 0x80420301:
                    result = "Root certificate for network is invalid (for user certificate validation)";
                    break;
                case 0x80420302:
                    result = "Root certificate expired (for user certificate validation)";
                    break;
                case 0x80420400:
                    result = "Root certificate not found (for server certificate validation)";
                    break;
                case 0x80420401:
                    result = "Server root certificate for network is invalid";
                    break;
                case 0x80420406:
                    result = "Certificate on server does not specify server name";
                    break;


                case 13801:
                    result = "IKE authentication credentials rejected";
                    break;
                case 13806:
                    result = "IKE failed to find valid machine certificate. Contact your Network Security Administrator about installing a valid certificate in the appropriate Certificate Store";
                    break;
                case 691:
                    result = "The remote connection was denied because the user name and password combination you provided is not recognized, or the selected authentication protocol is not permitted on the remote access server";
                    break;
                default:
                    break;
            }
            return result;
        }

        /// <summary>
        /// Runs netsh to delete the loopback DNS server from the tunnel interface, with the entry
        /// name quoted. The process result is not inspected here.
        /// </summary>
        private void RemoveTunnelDns()
        {
            string args = String.Format("interface ipv4 delete dnsserver \"{0}\" 127.0.0.1", PhoneBookEntry);
            _logger.LogDebug("Removing DNS settings from {0} interface", PhoneBookEntry);
            _logger.LogTrace("cmd: {0} {1}", _netsh, args);

            Core.ProcessManager.LaunchProcess(_netsh, args);
        }

        /// <summary>
        /// Applies one RAS state callback on the work thread.
        /// </summary>
        private void ScheduledUpdateVpnState(IpBlocking.RASCONNSTATE state, string localAddress, string remoteAddress, uint err, uint extendedError, string server, string errorMessage)
        {
            if (!IsOnWorkThread())
            {
                _logger.LogError("ScheduledUpdateVpnState is not executing on the ip blocking work thread.");
                return;
            }

            // Every callback, including the ignored one below, counts as progress for the
            // watchdog.
            _watchdogPreviousStateChangeTime = DateTime.Now;

            const uint ERROR_ALREADY_CONNECTING = 183;
            // An "already connecting" error while opening the port is logged and dropped without
            // touching state or counters, since a dial is already under way.
            if ((uint)IpBlocking.RASCONNSTATE.RASCS_OpenPort == (uint)state &&
                ERROR_ALREADY_CONNECTING == err)
            {
                _logger.LogInfo("connection already in progress");
                return;
            }

            _vpnState = state;
            _vpnError = err;
            _vpnLocalAddress = localAddress;

            // The remote address decides which family the failure is reported for; a null or
            // unparsable address falls back to IPv4.
            AddressFamily af = AddressFamily.InterNetwork;
            IPAddress addr;
            if (IPAddress.TryParse(remoteAddress, out addr))
            {
                af = addr.AddressFamily;
            }

            // Failure path: report to the callback and to telemetry, drop the tunnel, and queue a
            // backoff retry if blocking is enabled and no retry is pending. The hang-up queues
            // ScheduledDisconnectComplete, which sets the state back to Disconnected so the retry
            // can pass the dial gate.
            if (0 != err)
            {
                if (errorMessage != null)
                {
                    errorMessage = errorMessage.Trim();
                }
                if (string.IsNullOrEmpty(errorMessage))
                {
                    errorMessage = LookupEAPErrorCode(err);
                }

                if(_anyConnectCallback != null)
                {
                    _logger.LogDebug("notifying AnyConnect of ip protection connection failure");
                    _anyConnectCallback.IpProtectionConnectionFailed(af, true);
                }

                // The telemetry record carries the hostname and error code, plus a text with the
                // state, error, extended error and message.
                _tlogger.Log(new HermesConnectErrorTelemetry(_profile.VpnHostname, err).ToString(string.Format("state {0}; err {1}; extended {2}; err msg: '{3}'", state, err, extendedError, errorMessage)));

                _logger.LogError("error connecting to {0} in state {1}; err {2}-{3}: {4}", server, (uint)state, err, extendedError, errorMessage);
                _logger.LogTrace("calling Disconnect");
                ScheduledDisconnect(false);

                if (_enabled && !_delayedConnectScheduled)
                {
                    _vpnErrorCount++;
                    uint delay = DetermineConnectionRetryDelay(_vpnErrorCount);
                    _logger.LogInfo("will re-attempt connection in {0} milliseconds", delay);
                    ScheduleDelayedConnect(delay);
                }

                Metrics.RunLocked(() =>
                {
                    Metrics.connectionErrors++;
                });
                // Restores the network location UI that may have been suppressed while settings
                // were being applied.
                NetworkLocation.RestoreNetworkLocationUI(_logger.RawLogger);
            }
            else
            {
                // Success: the backoff resets and the loopback DNS entry is removed from the
                // tunnel interface. The probe starts now only if lists are already applied;
                // otherwise ScheduledListDownloadCompleted starts it after applying them.
                if (IpBlocking.RASCONNSTATE.RASCS_Connected == state)
                {
                    _vpnErrorCount = 0;
                    _logger.LogDebug("connection state changed to {0}", state);
                    _logger.LogInfo("Connected to {0} ({1}) via local address {2}", server, remoteAddress, localAddress);

                    Metrics.RunLocked(() =>
                    {
                        Metrics.tunnelConnectedAt = DateTime.Now;
                    });

                    // (even though we're ignoring DNS server provided) - remove 127.0.0.1 from the tunnel nic (breaks networking, even when packets are going over tun1)
                    RemoveTunnelDns();

                    if (_ipListsApplied)
                    {
                        _logger.LogInfo("IP Protection is ready");
                        if (!_tunnelProbe.IsAlive)
                        {
                            _tunnelProbe.Start();
                            _logger.LogInfo("starting probe timer");
                        }
                    }
                }
                else
                {
                    _logger.LogDebug("connection state changed to {0}", state);

                    // The network location prompt is suppressed while settings are applied. It is
                    // restored after the location is set, when the tunnel adapter disappears
                    // before that, or on a dial error.
                    if (IpBlocking.RASCONNSTATE.RASCS_ApplySettings == state)
                    {
                        NetworkLocation.SuppressShowNetworkLocationUI(_logger.RawLogger);
                    }
                }
            }
        }

        /// <summary>
        /// Sets the tunnel's IPv4 MTU through netsh. A non-zero UmbrellaMTU flag overrides the
        /// argument, then the value is clamped: 9000 becomes 1350, 40 becomes 68, and the default
        /// 960 passes unchanged. Returns true only when the tunnel adapter exists and netsh exits
        /// with 0.
        /// </summary>
        private bool BackgroundApplyMTU(uint mtu)
        {
            Process controller = null;
            try
            {
                uint mtu_override = Flags.GetFlags(_logger).UmbrellaMTU;

                if (0 != mtu_override)
                {
                    mtu = mtu_override;
                }

                if (mtu < MTUMinSize)
                {
                    mtu = MTUMinSize;
                }
                if (mtu > MTUMaxSize)
                {
                    mtu = MTUMaxSize;
                }

                INetworkInterface[] rawNics;
                INetworkInterface[] nics = _nicWatcher.GetNics(out rawNics);

                bool adapterFound = false;

                // The adapter is matched by Name only, unlike GetLocalAddressData, which also
                // accepts a matching Description.
                foreach (INetworkInterface nic in nics)
                {
                    if (PhoneBookEntry == nic.Name)
                    {
                        adapterFound = true;
                        break;
                    }
                }

                if (!adapterFound)
                {
                    _logger.LogDebug("{0} interface not found; tunnel mtu will not be updated", PhoneBookEntry);
                    return false;
                }

                _setMTUBuffer.Clear();

                // netsh is given store=persistent, and its output is redirected so a failure can
                // be logged with netsh's own first line.
                controller = new Process()
                {
                    EnableRaisingEvents = true,

                    StartInfo =
                    {
                        Arguments = string.Format(@"interface ipv4 set subinterface ""{0}"" mtu={1} store=persistent", PhoneBookEntry, mtu),
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true,
                        FileName = _netsh
                    }
                };

                controller.OutputDataReceived += SetMTUOutputDataReceived;

                _logger.LogDebug("applying mtu of {0} to {1}...", mtu, PhoneBookEntry);
                if (controller.Start())
                {
                    // WaitForExit without a timeout also waits for redirected asynchronous output
                    // to finish, so _setMTUBuffer is complete before ExitCode is read.
                    controller.BeginOutputReadLine();
                    controller.WaitForExit();

                    if (0 == controller.ExitCode)
                    {
                        _logger.LogInfo("mtu for {0} was set to {1}", PhoneBookEntry, mtu);
                    }
                    else
                    {
                        string err = string.Empty;
                        if (_setMTUBuffer.Count > 0)
                        {
                            err = "; result: " + _setMTUBuffer[0];
                        }

                        _logger.LogError("failed to set mtu of {0}{1}", PhoneBookEntry, err);
                    }
                    return 0 == controller.ExitCode;
                }
            }
            catch (Exception exc)
            {
                _logger.LogError("exception when setting {0} mtu: {1}", PhoneBookEntry, exc);
            }
            finally
            {
                if (null != controller)
                {
                    // The process object is disposed on every path, including exceptions.
                    controller.Dispose();
                }
            }

            return false;
        }

        /// <summary>
        /// Output handler for the MTU process; the end-of-stream event with null Data is added too.
        /// </summary>
        private void SetMTUOutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            _setMTUBuffer.Add(e.Data);
        }

        /// <summary>
        /// Called by native code for each RAS state change, on a thread of its choosing; signum is
        /// the RASCONNSTATE value. Once shutdown has cleared _started, a callback turns into a
        /// disconnect instead of a state update. Otherwise the data goes to
        /// ScheduledUpdateVpnState, with dialedNumber as the server name.
        /// </summary>
        private void VpnConnectionCallback(IntPtr userdata, uint signum, string dialedNumber, string localAddress, string remoteAddress, uint error, uint extendedError, string errorString)
        {
            IpBlocking.RASCONNSTATE state = (IpBlocking.RASCONNSTATE)signum;

            if (!_started)
            {
                _logger.LogDebug("shutting down; aborting connection attempt (scheduling disconnect)");
                _workThread.ScheduleTask(() => ScheduledDisconnect(false), "disconnect");
                return;
            }

            _workThread.ScheduleTask(() => ScheduledUpdateVpnState(state, localAddress, remoteAddress, error, extendedError, dialedNumber, errorString), "update vpn state");
        }

        /// <summary>
        /// Baseline lists: no black entries, and grey and curated both set to one fixed /32 entry
        /// followed by the two test CIDRs, each line ending in a newline.
        /// </summary>
        private void GetDefaultIPLists(out string black, out string grey, out string curated)
        {
            // must include test ip block
            string testblock = String.Format("\n{0}\n{1}\n", IpBlockTestCidr1, IpBlockTestCidr2);
            black = "";
            grey = "67.215.68.253/32" + testblock;
            curated = grey;
        }

        /// <summary>
        /// Applies a new list set on the work thread; lists arriving while blocking is disabled are
        /// dropped. Before applying, black is made to contain the fixed /32 entry, and grey and
        /// curated to contain both test CIDRs. Afterwards the protection state is reported, and the
        /// probe is started if the tunnel is already up.
        /// </summary>
        private void ScheduledListDownloadCompleted(string black, string grey, string curated, HashSet<string> curatedRoutes)
        {
            if (!IsOnWorkThread())
            {
                _logger.LogError("ScheduledListDownloadCompleted is not executing on the ip blocking work thread.");
                return;
            }
            if (!_enabled)
            {
                return;
            }

            // A null route set keeps the previous _injectedRoutes; a non-null one replaces it.
            if (curatedRoutes != null)
            {
                _injectedRoutes.Clear();
                _injectedRoutes.UnionWith(curatedRoutes);
            }

            // Computed before the padding below, so it reflects whether the download itself
            // supplied black or grey content.
            bool apply_non_null_lists = ((!String.IsNullOrEmpty(black)) || (!String.IsNullOrEmpty(grey)));

            // Example: an empty black becomes just the fixed entry plus a newline. "X/24" without
            // a trailing newline gets a newline, then the entry and a newline.
            if (String.IsNullOrEmpty(black))
            {
                black = "67.215.68.253/32\n";
            }
            else if (!black.Contains("67.215.68.253/32"))
            {
                if (!black.EndsWith("\n"))
                {
                    black += "\n67.215.68.253/32\n";
                }
                else
                {
                    black += "67.215.68.253/32\n";
                }
            }

            string testblock = String.Format("{0}\n{1}\n", IpBlockTestCidr1, IpBlockTestCidr2);   // ends with newline
            if (String.IsNullOrEmpty(grey))
            {
                grey = testblock;
            }
            else if (!grey.Contains(IpBlockTestCidr1) || !grey.Contains(IpBlockTestCidr2))
            {
                // If either test CIDR is missing, the whole two-line block is appended, so a list
                // that already held one of them ends up with that one twice.
                if (!grey.EndsWith("\n"))
                {
                    grey = grey + "\n" + testblock;
                }
                else
                {
                    grey += testblock;
                }
            }
            if (String.IsNullOrEmpty(curated))
            {
                curated = testblock;
            }
            else if (!curated.Contains(IpBlockTestCidr1) || !curated.Contains(IpBlockTestCidr2))
            {
                if (!curated.EndsWith("\n"))
                {
                    curated = curated + "\n" + testblock;
                }
                else
                {
                    curated = curated + testblock;
                }
            }

            _logger.LogDebug("applying IP lists");
            IpBlocking.SetAddressLists(_context, black, grey, null, curated);

            // The ready message is logged only on the first application while connected.
            if (!_ipListsApplied && _vpnState == IpBlocking.RASCONNSTATE.RASCS_Connected)
            {
                _logger.LogInfo("IP Protection is ready");
            }
            _ipListsApplied = true;

            // With an IPv4 tunnel interface known, non-empty lists mean Protected and empty ones
            // InProgress. Without one, non-empty lists mean PartialProtection (Protected when
            // local block is forced), and empty lists send nothing.
            if (_umbrellaInterface4 != uint.MaxValue)
            {
                AnyConnectIpProtectionState protectionState = AnyConnectIpProtectionState.InProgress;

                if (apply_non_null_lists)
                {
                    protectionState = AnyConnectIpProtectionState.Protected;
                    if(_anyConnectCallback != null)
                    {
                        _logger.LogDebug("notifying AnyConnect that ip protection lists have been applied, and that ip protection is fully engaged");
                    }
                }
                else
                {
                    if (_anyConnectCallback != null)
                    {
                        _logger.LogDebug("notifying AnyConnect that the umbrella interface is up, but no ip protection lists have been downloaded just yet");
                    }
                }
                if (_anyConnectCallback != null)
                {
                    _anyConnectCallback.IpProtectionStateChanged(AddressFamily.InterNetwork, protectionState);
                    _logger.LogDebug("notification complete");
                }
            }
            else if(apply_non_null_lists && _anyConnectCallback != null)
            {
                _logger.LogDebug("notifying AnyConnect that ip protection lists have been applied, and that there is partial ip protection");
                AnyConnectIpProtectionState protectionState = AnyConnectIpProtectionState.PartialProtection;
                lock(_policyLock)
                {
                    if(Flags.GetFlags(_logger).ForceLocalIpBlock)
                    {
                        protectionState = AnyConnectIpProtectionState.Protected;
                    }
                }
                _anyConnectCallback.IpProtectionStateChanged(AddressFamily.InterNetwork, protectionState);
                _logger.LogDebug("notification complete");
            }

            // Second start point for the probe, covering a tunnel that connected before the first
            // lists arrived.
            if (_vpnState == IpBlocking.RASCONNSTATE.RASCS_Connected && !_tunnelProbe.IsAlive)
            {
                _logger.LogInfo("starting tunnel probe");
                _tunnelProbe.Start();
            }
        }

        /// <summary>
        /// Records a tunnel interface index for one family, reports the resulting protection state,
        /// and points native forwarding at it; an index equal to the stored one returns at once,
        /// skipping the native call. State rules: enabled with a valid index gives Protected once
        /// lists are applied, else InProgress. Enabled with uint.MaxValue gives PartialProtection
        /// once lists are applied, else NotProtected. Disabled gives NotProtected.
        /// </summary>
        private void ScheduledUpdateUmbrellaInterface(uint af_family, uint interfaceIndex)
        {
            if (!IsOnWorkThread())
            {
                _logger.LogError("ScheduledUpdateUmbrellaInterface is not executing on the ip blocking work thread.");
                return;
            }
            bool setLocation = false;

            const uint AF_INET = 2;
            const uint AF_INET6 = 23;
            if (AF_INET == af_family)
            {
                if(_umbrellaInterface4 == interfaceIndex)
                {
                    return;
                }

                _umbrellaInterface4 = interfaceIndex;
                setLocation = (interfaceIndex != uint.MaxValue);

                AnyConnectIpProtectionState protection = AnyConnectIpProtectionState.NotProtected;
                if(_enabled)
                {
                    if(uint.MaxValue != interfaceIndex)
                    {
                        if(_anyConnectCallback != null)
                        {
                            // A valid IPv4 interface clears any earlier failure report for that
                            // family before the new state is sent.
                            _anyConnectCallback.IpProtectionConnectionFailed(AddressFamily.InterNetwork, false);
                        }
                        
                        protection = AnyConnectIpProtectionState.InProgress;
                        if(_ipListsApplied)
                        {
                            if(_anyConnectCallback != null)
                            {
                                _logger.LogDebug("notifying AnyConnect that ip protection interface is up, and that ip protection is fully engaged");
                            }
                            protection = AnyConnectIpProtectionState.Protected;
                        }
                        else if(_anyConnectCallback != null)
                        {
                            _logger.LogDebug("notifying AnyConnect that ip protection interface is up");
                        }
                    }
                    else if(_ipListsApplied)
                    {
                        protection = AnyConnectIpProtectionState.PartialProtection;
                        if(_anyConnectCallback != null)
                        {
                            _logger.LogDebug("notifying AnyConnect that ip protection interface is down, but that ip protection is still partially available");
                        }
                    }
                }
                else if(_anyConnectCallback != null)
                {
                    _logger.LogDebug("notifying AnyConnect that ip protection interface went down, and that ip protection is unavailable");
                }

                if(_anyConnectCallback != null)
                {
                    _anyConnectCallback.IpProtectionStateChanged(AddressFamily.InterNetwork, protection);
                    _logger.LogDebug("notification complete");
                }

                // Only a newly valid IPv4 interface triggers the MTU change, which runs as a
                // background task with DefaultUmbrellaMTU.
                if (setLocation)
                {
                    _workThread.ScheduleBackgroundTask(() => BackgroundApplyMTU(DefaultUmbrellaMTU), "apply tunnel mtu", 0);
                }
            }
            else if (AF_INET6 == af_family)
            {
                if(_umbrellaInterface6 == interfaceIndex)
                {
                    return;
                }

                _umbrellaInterface6 = interfaceIndex;
                setLocation = (interfaceIndex != uint.MaxValue);

                AnyConnectIpProtectionState protection = AnyConnectIpProtectionState.NotProtected;
                if(_enabled)
                {
                    if(uint.MaxValue != interfaceIndex)
                    {
                        protection = AnyConnectIpProtectionState.InProgress;
                        if(_anyConnectCallback != null)
                        {
                            _anyConnectCallback.IpProtectionConnectionFailed(AddressFamily.InterNetworkV6, false);
                        }

                        if(_ipListsApplied)
                        {
                            if(_anyConnectCallback != null)
                            {
                                _logger.LogDebug("notifying AnyConnect that ip protection interface is up, and that ip protection is fully engaged");
                            }
                            protection = AnyConnectIpProtectionState.Protected;
                        }
                        else if(_anyConnectCallback != null)
                        {
                            _logger.LogDebug("notifying AnyConnect that ip protection interface is up");
                        }
                    }
                    else if(_ipListsApplied)
                    {
                        protection = AnyConnectIpProtectionState.PartialProtection;
                        if(_anyConnectCallback != null)
                        {
                            _logger.LogDebug("notifying AnyConnect that ip protection interface is down, but that ip protection is still partially available");
                        }
                    }
                }
                else if(_anyConnectCallback != null)
                {
                    _logger.LogDebug("notifying AnyConnect that ip protection interface went down, and that ip protection is unavailable");
                }

                if(_anyConnectCallback != null)
                {
                    _anyConnectCallback.IpProtectionStateChanged(AddressFamily.InterNetworkV6, protection);
                    _logger.LogDebug("notification complete");
                }
            }
            // A family other than 2 or 23 skips the bookkeeping above but still reaches this call.
            IpBlocking.SetFowardingInterface(_context, af_family, interfaceIndex);

            // A newly valid interface of either family queues the network location update.
            if (setLocation)
            {
                _workThread.ScheduleTask(ScheduledSetUmbrellaLocation, "set tunnel network location");
            }
        }

        /// <summary>
        /// Tries to mark the tunnel network as Public. On failure it requeues itself every two
        /// seconds while an adapter named PhoneBookEntry exists; once that adapter is gone, it
        /// stops and restores the location UI. There is no retry limit while the adapter stays
        /// present.
        /// </summary>
        private void ScheduledSetUmbrellaLocation()
        {
            if (!IsOnWorkThread())
            {
                _logger.LogError("ScheduledSetUmbrellaLocation is not executing on the ip blocking work thread.");
                return;
            }
            if (NetworkLocation.SetLocation(_logger.RawLogger, PhoneBookEntry, Interop.Microsoft.NLM_NETWORK_CATEGORY.NLM_NETWORK_CATEGORY_PUBLIC))
            {
                _logger.LogDebug("network location for {0} set successfully", PhoneBookEntry);
                NetworkLocation.RestoreNetworkLocationUI(_logger.RawLogger);
                return;
            }

            _logger.LogDebug("failed to set network location for {0}", PhoneBookEntry);

            INetworkInterface[] rawNics;
            INetworkInterface[] nics = _nicWatcher.GetNics(out rawNics);

            foreach (INetworkInterface nic in nics)
            {
                if (PhoneBookEntry == nic.Name)
                {
                    _workThread.ScheduleTask(ScheduledSetUmbrellaLocation, "set tunnel network location", 2000);
                    return;
                }
            }

            _logger.LogDebug("{0} interface is no longer available", PhoneBookEntry);
            NetworkLocation.RestoreNetworkLocationUI(_logger.RawLogger);
        }

        /// <summary>
        /// Writes a fixed RAS phonebook template with only the entry name and phone number
        /// replaced, overwriting the file each time a profile with a hostname is applied.
        /// Encoding.Default writes it in the system's default code page on .NET Framework.
        /// </summary>
        private void SavePhonebook(string vpnHostname)
        {
            if(string.IsNullOrEmpty(vpnHostname))
            {
                return;
            }

            string content = @"
[PHONEBOOK_ENTRY_NAME]
Encoding=1
PBVersion=3
Type=2
AutoLogon=0
UseRasCredentials=1
LowDateTime=1970811056
HighDateTime=30374564
DialParamsUID=6495937
Guid=31EECAAC476D754EAC55A0123279B02E
VpnStrategy=7
ExcludedProtocols=11
LcpExtensions=1
DataEncryption=256
SwCompression=0
NegotiateMultilinkAlways=0
SkipDoubleDialDialog=0
DialMode=0
OverridePref=15
RedialAttempts=0
RedialSeconds=0
IdleDisconnectSeconds=0
RedialOnLinkFailure=0
CallbackMode=0
CustomDialDll=
CustomDialFunc=
CustomRasDialDll=
ForceSecureCompartment=0
DisableIKENameEkuCheck=0
AuthenticateServer=0
ShareMsFilePrint=0
BindMsNetClient=0
SharedPhoneNumbers=0
GlobalDeviceSettings=0
PrerequisiteEntry=
PrerequisitePbk=
PreferredPort=VPN24-0
PreferredDevice=WAN Miniport (IKEv2)
PreferredBps=0
PreferredHwFlow=1
PreferredProtocol=1
PreferredCompression=1
PreferredSpeaker=1
PreferredMdmProtocol=0
PreviewUserPw=0
PreviewDomain=0
PreviewPhoneNumber=0
ShowDialingProgress=0
ShowMonitorIconInTaskBar=1
CustomAuthKey=26
AuthRestrictions=128
IpPrioritizeRemote=0
IpInterfaceMetric=500
IpHeaderCompression=0
IpAddress=0.0.0.0
IpDnsAddress=0.0.0.0
IpDns2Address=0.0.0.0
IpWinsAddress=0.0.0.0
IpWins2Address=0.0.0.0
IpAssign=1
IpNameAssign=1
IpDnsFlags=0
IpNBTFlags=0
TcpWindowSize=0
UseFlags=2
IpSecFlags=0
IpDnsSuffix=
Ipv6Assign=1
Ipv6Address=::
Ipv6PrefixLength=0
Ipv6PrioritizeRemote=0
Ipv6InterfaceMetric=0
Ipv6NameAssign=1
Ipv6DnsAddress=::
Ipv6Dns2Address=::
Ipv6Prefix=0000000000000000
Ipv6InterfaceId=0000000000000000
DisableClassBasedDefaultRoute=1
DisableMobility=1
NetworkOutageTime=1800
ProvisionType=0
PreSharedKey=
CacheCredentials=1
NumCustomPolicy=0
NumEku=0
UseMachineRootCert=0
NumServers=0
NumRoutes=0
NumNrptRules=0
AutoTiggerCapable=0
NumAppIds=0
NumClassicAppIds=0
DisableDefaultDnsSuffixes=0
NumTrustedNetworks=0
NumDnsSearchSuffixes=0
PowershellCreatedProfile=0
ProxyFlags=0
ProxySettingsModified=0
ProvisioningAuthority=
AuthTypeOTP=0

NETCOMPONENTS=
ms_msclient=0
ms_server=0

MEDIA=rastapi
Port=VPN24-0
Device=WAN Miniport (IKEv2)

DEVICE=rastapi
PhoneNumber=UMBRELLA_VPN_HOSTNAME
AreaCode=
CountryCode=0
CountryID=0
UseDialingRules=0
Comment=
FriendlyName=
LastSelectedPhone=0
PromoteAlternates=0
TryNextAlternateOnFail=1
";

            // Replace changes every occurrence, so each placeholder must appear in the template
            // only where its value belongs.
            content = content.Replace("PHONEBOOK_ENTRY_NAME", PhoneBookEntry);
            content = content.Replace("UMBRELLA_VPN_HOSTNAME", vpnHostname);

            File.WriteAllText(_phonebookFilePath, content, Encoding.Default);
        }

        /// <summary>
        /// The IpBlockingLog* methods forward native log lines to _ipBlockingLogger at the matching
        /// level.
        /// </summary>
        private void IpBlockingLogError(string logline)
        {
            _ipBlockingLogger.LogError(logline);
        }
        private void IpBlockingLogInfo(string logline)
        {
            _ipBlockingLogger.LogInfo(logline);
        }
        private void IpBlockingLogDebug(string logline)
        {
            _ipBlockingLogger.LogDebug(logline);
        }
        private void IpBlockingLogTrace(string logline)
        {
            _ipBlockingLogger.LogTrace(logline);
        }
        private void IpBlockingLogVerbose(string logline)
        {
            _ipBlockingLogger.LogVerbose(logline);
        }

        /// <summary>
        /// Called by native code with a blocked CIDR, which is recorded only in local block mode.
        /// </summary>
        private void IpBlockingLocalBlockOccurred(string cidr)
        {
            // we're in local block mode; record blocked route
            if (_localBlockMode)
            {
                _localBlockCache.RecordBlock(cidr);
            }
        }

        private void IpBlockingRouteInjected(string route)
        {
            // The route is trimmed on the native callback thread, so the lookup and the file line
            // use the bare route; the rest runs on the work thread.
            route = route.Trim();
            _workThread.ScheduleTask(() => ScheduledLogRouteInjected(route), "log injected route");
        }

        /// <summary>
        /// Appends a route reported by the native layer to client_routes.conf unless it came from
        /// the applied lists. _injectedRoutes is not updated here, so a route reported twice is
        /// appended twice; the next ReadClientRouteInjections deduplicates the file.
        /// </summary>
        private void ScheduledLogRouteInjected(string route)
        {
            if (_injectedRoutes.Contains(route))
            {
                return;
            }
            // Creating and appending both happen under the same path lock that
            // ReadClientRouteInjections uses.
            lock (_injectedRoutesFilePath)
            {
                if (!System.IO.File.Exists(_injectedRoutesFilePath))
                {
                    System.IO.File.WriteAllText(_injectedRoutesFilePath, route + "\n");
                }
                else
                {
                    System.IO.File.AppendAllText(_injectedRoutesFilePath, route + "\n");
                }
            }

        }

        /// <summary>
        /// Telemetry lines from the native layer are passed to the telemetry logger unchanged.
        /// </summary>
        private void IpBlockingLogTelemetry(string logline)
        {
            _tlogger.Log(logline);
        }
    }
}
