/*
 * Runs the plugin core that AnyConnect drives through Init, Start, Stop and Uninit, and reports
 * results back through an IAnyConnectAPICallback. Init builds logging, transport, the beacons,
 * telemetry and the local block cache, and loads telemetry settings from two files. Start builds
 * the NIC watcher, the NIC manager and device registration. When registration completes, the rest
 * is built: asset sync, DNS protection, diagnostics and IP protection. DNS stats events and policy
 * events then pass through handlers that work out a combined protection state, the effective user
 * and the SWG configuration for the callback. The _started flag keeps Start and Stop from running
 * twice in a row, and every other call expects Init to have run first.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Timers;
using System.Security.Principal;
using Microsoft.Win32;

namespace Core
{
    /// <summary>
    /// Many fields stay null until DeviceRegistrationCompleted runs, so methods that can be called
    /// before then check for null before they use a component.
    /// </summary>
    class AnyConnectMain
    {
        const bool SupportIpProtection = true;
        const bool SupportIPv4 = true; // kept as a constant to make it easier to track down all the assumptions of IPv4 support
        const bool SupportIPv6 = true; // kept as a constant to make it easier to track down all the assumptions of IPv6 support

        private string _workingDirectory;
        private Logging _logging;
        private TelemetryLogging _telemetry;
        private AssetSync _assetSync;
        private DnsProtection _dnsProtection;
        private NicWatcher _nicWatcher;
        private AnyConnectNicManager _nicManager;
        private Transport _transport;
        private Beacon _serviceBeacon;
        private Beacon _probeBeacon;
        private IAnyConnectAPICallback _callback;
        private IpProtection _ipProtection;
        private bool _started;
        private DnsTimeoutManagerDummy _dnsTimeoutManager;
        private DeviceRegistration _registration;
        private string _anyConnectVersion;
        private string _anyConnectDeviceId;
        private readonly IDeviceKeyProvider _deviceKeyProvider;
        private DefaultNetworkAbstraction _networkAbstraction;
        private DiagnosticsRunner _diagsRunner;
        private AnyConnectVpnStateDetails _latestVpnState;
        private AnyConnectUpgradeStateDetails _latestUpgradeState;
        /// <summary>
        /// This field and the next two hold the last SWG run state reported by the callback or by
        /// SetSwgRunState. They are only compared with new values to decide whether a change gets
        /// logged.
        /// </summary>
        private SwgRunState _swgRs;
        private SwgRunStateTransition _swgRst;
        private SwgRunStateError _swgRse;
        /// <summary>
        /// These two fields hold the latest stats for each address family.
        /// DnsProtectionStatsChangedHandler replaces them under _statslock, and the other family's
        /// copy feeds the DNS64 and network-stack checks.
        /// </summary>
        private DnsProtectionStats _v4Stats;
        private DnsProtectionStats _v6Stats;
        private AnyConnectDnsProtectionState _previousNotifiedState4 = AnyConnectDnsProtectionState.Disabled;   // the most recently notified state
        private AnyConnectDnsProtectionState _previousNotifiedState6 = AnyConnectDnsProtectionState.Disabled;   // the most recently notified state
        private string _previousUsername = String.Empty;                                                       // the most recently notified state
        /// <summary>
        /// Guards the per-family stats, the two previously notified states and _previousUsername
        /// while DnsProtectionStatsChangedHandler reads and updates them together.
        /// </summary>
        private readonly object _statslock = new object();
        private IpLocalBlockCache _ipLocalBlockCache;

        /// <summary>
        /// Builds only the key provider and the initial per-family stats. Those stats stand in
        /// until DNS protection reports real ones, and both carry the given flag through
        /// UpdateUseReservedForDisabledAndOpen.
        /// </summary>
        public AnyConnectMain(bool suppressWarningsUntilUmbrellaIsAvailable)
        {
            _deviceKeyProvider = new AnyConnectDeviceKeyProvider();
            _v4Stats = new DnsProtectionStats().UpdateUseReservedForDisabledAndOpen(suppressWarningsUntilUmbrellaIsAvailable);
            _v6Stats = new DnsProtectionStats().UpdateUseReservedForDisabledAndOpen(suppressWarningsUntilUmbrellaIsAvailable);
        }

        /// <summary>
        /// Must run before any other method, since every other method uses _logging. The callback
        /// stored here is the only route for results back to AnyConnect.
        /// </summary>
        public void Init(string binaryDirectory, string workingDirectory, string anyConnectVersion, string anyConnectDeviceId, IAnyConnectAPICallback callback)
        {
            _anyConnectVersion = anyConnectVersion;
            _anyConnectDeviceId = anyConnectDeviceId;
            _workingDirectory = workingDirectory;
            _callback = callback;

            // The flag folder is set before anything reads flags, so the GetFlags calls below read
            // the flag files from the working directory.
            Flags.FlagFolder = workingDirectory;
            _logging = new Logging("acumbrellaplugin", _workingDirectory, true, true, true);
            _logging.SetLogging(LogType.DEBUG);
            _networkAbstraction = new DefaultNetworkAbstraction(_logging);
            _logging.LogInfo("**** Initializing AnyConnect Umbrella Plugin (version {0}) ****", VersionInfo.FullVersion);

            // DEBUG is the default. A log level override from the flags replaces it before the
            // test lines below are written.
            if (Flags.GetFlags(_logging).LogLevelIsOverridden)
            {
                _logging.SetLogging(Flags.GetFlags(_logging).LogLevelOverride);
            }

            // One line is written for each level, from fatal to verbose, under the level that was
            // just set, so the log shows which levels produce output.
            _logging.LogFatal("Fatal-level logging output enabled");
            _logging.LogError("Error-level logging output enabled");
            _logging.LogWarn("Warn-level logging output enabled");
            _logging.LogNotice("Notice-level logging output enabled");
            _logging.LogInfo("Info-level logging output enabled");
            _logging.LogDebug("Debug-level logging output enabled");
            _logging.LogTrace("Trace-level logging output enabled");
            _logging.LogVerbose("Verbose-level logging output enabled");
            _transport = Transport.ConstructTransport(_logging, "Transport: ");
            // Both beacons share the beacon-logs directory under the working directory and are
            // told apart only by the names "service" and "probe".
            _serviceBeacon = new Beacon(_logging, Path.Combine(_workingDirectory, "beacon-logs"), _workingDirectory, "service");
            _probeBeacon = new Beacon(_logging, Path.Combine(_workingDirectory, "beacon-logs"), _workingDirectory, "probe");
            // Telemetry writes into the probe beacon's directory, with the separator character and
            // size limits passed exactly as given.
            _telemetry = new TelemetryLogging(_probeBeacon.BeaconDirectory, '\u000B', _logging, 1572864L, 10485760L);
            
            // Only the probe beacon is given the telemetry logger. The service beacon gets none
            // here.
            _probeBeacon.SetTelemetryLogger(_telemetry);
            _ipLocalBlockCache = new IpLocalBlockCache(_logging, _workingDirectory, "iplocalblockevents.log", 1048076u, 2u, 10u);
            // Default when neither file can be read. If the first file fails to read or parse, the
            // catch keeps this default and the second file is still consulted.
            TelemetryConfig modernTelemetryConfig = new TelemetryConfig(false, false);
            try
            {
                // read what we had at the last sync first
                SyncResponseData srd = Newtonsoft.Json.JsonConvert.DeserializeObject<SyncResponseData>(File.ReadAllText(Path.Combine(_workingDirectory, "sync-latest.json")));
                modernTelemetryConfig = srd.TelemetryConfig;
            }
            catch (Exception)
            {
                // Using defaults
            }
            try
            {
                // update from the specific file, which overrides the earlier value.
                TelemetryConfig updatedConfig = TelemetryConfig.ReadTelemetryConfig(Path.Combine(_workingDirectory, "telemetry-config.json"));

                // A null result from ReadTelemetryConfig leaves whatever the sync file supplied.
                if (updatedConfig != null)
                {
                    modernTelemetryConfig = updatedConfig;
                }
            }
            catch (Exception)
            {
                // Using defaults
            }
            // Reconfigure is applied once, with the value that won. For example, if
            // sync-latest.json parses but telemetry-config.json is missing, the sync file's config
            // is used.
            _telemetry.Reconfigure(modernTelemetryConfig);
        }

        /// <summary>
        /// Can arrive before Start or before registration completes. The details are cached so
        /// DeviceRegistrationCompleted can replay them, and SendSwgConfig also reads them for the
        /// trusted-VPN flag.
        /// </summary>
        public void SetVpnState(AnyConnectVpnStateDetails details)
        {
            _logging.LogInfo("received vpn state notification");

            _latestVpnState = details;

            // The protection objects exist only after registration completes. Until then, caching
            // the details is the whole effect of this call.
            if (_dnsProtection != null)
            {
                _dnsProtection.ApplyAnyConnectVpnStateDetails(details);
            }


            if (_ipProtection != null)
            {
                _ipProtection.ApplyAnyConnectVpnStateDetails(details);
            }


            _logging.LogInfo("vpn state notification handled");
        }

        /// <summary>
        /// Cached for replay in DeviceRegistrationCompleted, the same way as the VPN state. Only
        /// DNS protection receives upgrade details; IP protection does not.
        /// </summary>
        public void SetUpgradeState(AnyConnectUpgradeStateDetails details)
        {
            _logging.LogInfo("received upgrade state notification");
            _latestUpgradeState = details;

            if (_dnsProtection != null)
            {
                _dnsProtection.ApplyAnyConnectUpgradeStateDetails(details);
            }

            _logging.LogInfo("upgrade state notification handled");
        }

        /// <summary>
        /// Turns a null username into an empty one and logs only when it differs from
        /// _previousUsername. It shares that field with DnsProtectionStatsChangedHandler, so a
        /// change logged by one is not logged again by the other.
        /// </summary>
        private void DnsProtectedUserChangedHandler(string username)
        {
            // the DnsProtection object can send events even after the service has been stopped; if we're stopped, we need to ignore these events
            if (_callback == null)
            {
                return;
            }

            if (username == null)
            {
                username = string.Empty;
            }

            // log, but only when there's a change in the username
            if (username != _previousUsername)
            {
                _logging.LogInfo("notifying AnyConnect of a change to the effective user: {0} => {1}", _previousUsername, username);
                _previousUsername = username;
            }

            // The callback is called even when the username has not changed, so AnyConnect can
            // receive the same user repeatedly.
            _callback.EffectiveUserChanged(username);
        }

        /// <summary>
        /// Maps the primary family's DnsRunState to the state reported to AnyConnect. The secondary
        /// family's stats are used only for DNS64 detection and, for IPv6, whether IPv4 has a
        /// network stack. Run states not listed in the switch leave the result at Disabled.
        /// </summary>
        private AnyConnectDnsProtectionState CalculateEffectiveRunState(DnsProtectionStats primary, DnsProtectionStats secondary, AddressFamily primaryStatsAddressFamily)
        {
            // calculate the combined run state
            AnyConnectDnsProtectionState effectiveRunState = AnyConnectDnsProtectionState.Disabled;
            switch (primary.runState)
            {
                case DnsRunState.Reserved:
                    {
                        effectiveRunState = AnyConnectDnsProtectionState.Reserved;
                        break;
                    }
                case DnsRunState.BehindVA:
                    {
                        effectiveRunState = AnyConnectDnsProtectionState.BehindVA;
                        break;
                    }
                case DnsRunState.BehindNetwork:
                    {
                        effectiveRunState = AnyConnectDnsProtectionState.OnTrustedNetwork;
                        break;
                    }
                case DnsRunState.Encrypted:
                    {
                        // DNS64 detected on either family is enough to report the limited variant.
                        // The same rule applies to Protected below.
                        if (primary.dns64Detected || secondary.dns64Detected)
                        {
                            effectiveRunState = AnyConnectDnsProtectionState.EncryptedLimitedDns64;
                        }
                        else
                        {
                            effectiveRunState = AnyConnectDnsProtectionState.Encrypted;
                        }
                        break;
                    }
                // Order matters in this cascade. A missing network stack is checked first, then
                // availability, then the IPv6-only case, then interference. For example, with IPv6
                // stats FailOpen, a network stack present, available true and no IPv4 stack, the
                // result is NotAvailable even if AAAA records are blocked.
                case DnsRunState.FailOpen:
                    {
                        if (!primary.hasNetworkStack)
                        {
                            effectiveRunState = AnyConnectDnsProtectionState.NoNetwork;
                        }
                        else
                        {
                            if (!primary.available)
                            {
                                effectiveRunState = AnyConnectDnsProtectionState.NotRequired;
                            }
                            else
                            {
                                if (AddressFamily.InterNetworkV6 == primaryStatsAddressFamily && !secondary.hasNetworkStack)
                                {
                                    effectiveRunState = AnyConnectDnsProtectionState.NotAvailable;
                                }
                                else
                                {
                                    // The combined case must be tested before the single-record
                                    // cases. Otherwise a network blocking both A and AAAA records
                                    // would be reported as AAAA-only.
                                    if (primary.blockedAAAARecords && primary.blockedARecords)
                                    {
                                        effectiveRunState = AnyConnectDnsProtectionState.OpenAandAAAAInterferenceDetected;
                                    }
                                    else
                                    {
                                        if (primary.blockedAAAARecords)
                                        {
                                            effectiveRunState = AnyConnectDnsProtectionState.OpenAAAAInterferenceDetected;
                                        }
                                        else
                                        {
                                            if (primary.blockedARecords)
                                            {
                                                effectiveRunState = AnyConnectDnsProtectionState.OpenAInterferenceDetected;
                                            }
                                            else
                                            {
                                                effectiveRunState = AnyConnectDnsProtectionState.Open;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        break;
                    }
                case DnsRunState.Protected:
                    {
                        if (primary.dns64Detected || secondary.dns64Detected)
                        {
                            effectiveRunState = AnyConnectDnsProtectionState.ProtectedLimitedDns64;
                        }
                        else
                        {
                            effectiveRunState = AnyConnectDnsProtectionState.Protected;
                        }
                        break;
                    }
                case DnsRunState.CalranexTrustedNetwork:
                    {
                        effectiveRunState = AnyConnectDnsProtectionState.CalranexTrustedNetwork;
                        break;
                    }
                case DnsRunState.TrustedCustomerNetwork:
                    {
                        effectiveRunState = AnyConnectDnsProtectionState.TrustedCustomerNetwork;
                        break;
                    }
                case DnsRunState.DisabledDueToACVpn:
                    {
                        effectiveRunState = AnyConnectDnsProtectionState.DisabledDueToVPN;
                        break;
                    }
            }

            // The enabled flag overrides any mapped state. For example, stats that are Protected
            // but have enabled set to false yield Disabled.
            if (!primary.enabled)
            {
                effectiveRunState = AnyConnectDnsProtectionState.Disabled;
            }
            return effectiveRunState;
        }

        /// <summary>
        /// Stores the incoming stats for their family and works out the state to report, all under
        /// _statslock. Outside the lock, it always calls the callback for the state and the user,
        /// logging only when they changed, and then resends the SWG configuration.
        /// </summary>
        private void DnsProtectionStatsChangedHandler(AddressFamily af, DnsProtectionStats stats)
        {
            // The DnsProtection object can send events even after the service has been stopped;
            // if we're stopped, we need to ignore these events.
            if (_callback == null)
            {
                return;
            }
            // Both locals first point to one fresh object. Each family branch replaces them, and
            // null stats or any other family return inside the lock with no notification.
            DnsProtectionStats updateStats = new DnsProtectionStats();
            DnsProtectionStats otherEncryptionStats = updateStats;
            string newStateUsername = String.Empty;
            string previousUsername = String.Empty;
            AnyConnectDnsProtectionState effectiveRunState;
            bool notifyState = false;
            bool notifyUsername = false;

            lock (_statslock)
            {
                if (AddressFamily.InterNetwork == af && stats != null)
                {
                    newStateUsername = stats.samName;
                    _v4Stats = stats;
                    updateStats = _v4Stats;
                    otherEncryptionStats = _v6Stats;
                }
                else if (AddressFamily.InterNetworkV6 == af && stats != null)
                {
                    newStateUsername = stats.samName;
                    _v6Stats = stats;
                    updateStats = _v6Stats;
                    otherEncryptionStats = _v4Stats;
                }
                else
                {
                    return;
                }

                effectiveRunState = CalculateEffectiveRunState(updateStats, otherEncryptionStats, af);

                if (!updateStats.enabled)
                {
                    effectiveRunState = AnyConnectDnsProtectionState.Disabled;
                }

                // When the incoming stats carry the flag, Disabled, NoNetwork, Open and
                // NotAvailable are all reported as Reserved, while states such as Protected pass
                // through. For example, FailOpen with no network stack gives NoNetwork, and
                // NoNetwork then becomes Reserved.
                if (updateStats.useReservedForDisabledAndOpen)
                {
                    if ((effectiveRunState == AnyConnectDnsProtectionState.Disabled) ||
                         (effectiveRunState == AnyConnectDnsProtectionState.NoNetwork) ||
                         (effectiveRunState == AnyConnectDnsProtectionState.Open) ||
                         (effectiveRunState == AnyConnectDnsProtectionState.NotAvailable))
                    {
                        effectiveRunState = AnyConnectDnsProtectionState.Reserved;
                    }
                }

                // check whether we need to notify AnyConnect that the protection state has changed.
                if (AddressFamily.InterNetwork == af)
                {
                    notifyState = effectiveRunState != _previousNotifiedState4;
                    _previousNotifiedState4 = effectiveRunState;
                }
                else
                {
                    if (AddressFamily.InterNetworkV6 == af)
                    {
                        notifyState = effectiveRunState != _previousNotifiedState6;
                        _previousNotifiedState6 = effectiveRunState;
                    }
                }

                // check whether we need to notify AnyConnect that the user who has protection has changed
                newStateUsername = updateStats.samName;
                // An empty name on this family falls back to the other family's samName. For
                // example, an IPv6 update with an empty samName while IPv4 holds a name keeps that
                // name, so no user change is seen.
                if (string.IsNullOrEmpty(newStateUsername))
                {
                    newStateUsername = otherEncryptionStats.samName;
                }
                if (newStateUsername == null)
                {
                    newStateUsername = string.Empty;
                }

                notifyUsername = newStateUsername != _previousUsername;
                previousUsername = _previousUsername;
                _previousUsername = newStateUsername; // we need to consider this as the "most recently notified"/previous value in any case so that we don't needlessly notify later on
            } // end lock

            // The callbacks below run after the lock is released and use the values copied while
            // it was held.
            if (notifyState)
            {
                var afName = "IPv4";
                if (af==AddressFamily.InterNetworkV6)
                {
                    afName = "IPv6";
                }

                _logging.LogInfo("notifying AnyConnect of a {0} protection state change to [{1}]", afName, effectiveRunState);
            }

            // Called for every accepted event, whether or not the state changed.
            _callback.DnsProtectionStateChanged(af, effectiveRunState);

            if (notifyState)
            {
                _logging.LogInfo("notification complete");
            }

            if (notifyUsername)
            {
                _logging.LogInfo("notifying AnyConnect of a change to the effective user: {0} => {1}", previousUsername, newStateUsername);
            }

            _callback.EffectiveUserChanged(newStateUsername);

            if (notifyUsername)
            {
                _logging.LogInfo("notification complete");
            }

            // Does nothing until ApplyPolicyAndProfile has cached a policy. After that, every
            // stats change resends the SWG configuration with the current backoff reasons.
            SendSwgConfig();
        }

        /// <summary>
        /// Expects Init and at least one Start, since the block cache, NIC watcher and network
        /// abstraction are disposed without null checks. Logging is disposed last, after its final
        /// message.
        /// </summary>
        public void Uninit()
        {
            _logging.LogInfo("received uninit command");

            if (_dnsProtection != null)
            {
                _dnsProtection.Dispose();
            }

            if (_ipProtection != null)
            {
                _ipProtection.Dispose();
            }
            _ipLocalBlockCache.Dispose();
            _nicWatcher.Dispose();
            _networkAbstraction.Dispose();
            _logging.LogInfo("uninit command handled");
            _logging.Dispose();
        }

        /// <summary>
        /// Returns at once if already started. Startup continues in DeviceRegistrationCompleted
        /// when registration raises its completed event.
        /// </summary>
        public void Start()
        {
            if (_started)
            {
                return;
            }

            _logging.LogInfo("received start command");

            _started = true;

            // Runs before any component is created. Stop calls KillAll again.
            DnsCryptProxy.KillAll();

            _telemetry.StartLogging();
            // Reserved is logged as the first protection state. DeviceRegistrationCompleted later
            // logs the real IPv4 run state.
            _telemetry.Log(new TelemetryEnabledTelemetry(DnsRunState.Reserved).ToString());
            _telemetry.Log(new ServiceUpTelemetry().ToString());

            // The watcher of an earlier Start was only stopped; it is released before its
            // replacement, the one instance NicWatcher allows.
            if (_nicWatcher != null)
            {
                _nicWatcher.Dispose();
            }
            _nicWatcher = new NicWatcher(_logging, _networkAbstraction, false);
            _nicWatcher.SetTelemetryLogger(_telemetry);
            _nicWatcher.Start(); // NOTE: NicWatcher mutates lists as it is constructed; it must be constructed and started before using the list of network interfaces (i.e. AnyConnectNicManager)
            // The literal arguments are passed exactly as given. The manager receives the
            // already-started watcher, as the note above requires.
            _nicManager = new AnyConnectNicManager(
                _logging,
                _networkAbstraction,
                _nicWatcher,
                _workingDirectory,
                true,
                true,
                20000,
                2,
                _callback);

            // Verify that data calls will work in this user context.  On Windows 10, we encounter
            // issues where policy gets set oddly such that a user cannot use the network, but
            // LocalSystem works fine.
            String dataCallTestUrl = Endpoint.ApiRoot;
            // orgProxy starts as the URL itself, so nothing is logged when there is no default
            // proxy. GetProxy also returns the URL when it bypasses the proxy.
            var orgProxy = dataCallTestUrl;
            if (WebRequest.DefaultWebProxy != null)
            {
                orgProxy = WebRequest.DefaultWebProxy.GetProxy(new Uri(dataCallTestUrl)).ToString();
            }

            if (!String.Equals(dataCallTestUrl, orgProxy))
            {
                _logging.LogInfo("Proxy settings for user {0} for url {1}: {2}", Environment.UserName, dataCallTestUrl, orgProxy);
            }


            // No migrator is passed. The completed handler is attached before Start, so a
            // completion raised during Start still reaches it.
            _registration = new DeviceRegistration(_logging, _workingDirectory, _transport, migrator: null, deviceKeyProvider: _deviceKeyProvider, nicWatcher: _nicWatcher, anyConnectVersion: _anyConnectVersion);
            _registration.deviceRegistrationCompleted += new DeviceRegistration.DeviceRegistrationCompleted(DeviceRegistrationCompleted);
            // Removed again in Stop. The handler only forwards suspend and resume to IP
            // protection.
            SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler(PowerModeChangedHandler);
            _registration.Start();

            _logging.LogInfo("start command handled");
        }

        /// <summary>
        /// The _started check drops a completion that arrives after Stop. Construction order
        /// follows the dependencies: DNS protection needs asset sync, IP protection needs DNS
        /// protection, and asset sync starts last, after both policy handlers are attached.
        /// </summary>
        void DeviceRegistrationCompleted(OrgInfoData orgData, ConfigData configData)
        {
            if (!_started)
            {
                _logging.LogInfo("registration completed, but we're shutting down, aborting startup");
                return;
            }

            // create the class that handles syncing with the Cloud
            _assetSync = new AssetSync(_logging, _workingDirectory, _nicManager, _nicWatcher, _transport, _telemetry, _deviceKeyProvider, null, orgData, configData, _anyConnectVersion, _anyConnectDeviceId, true /* sending telemetry logs enabled */, _ipLocalBlockCache);
            // Attached before the sync starts, at the end of this method.
            _assetSync.NewPolicyOrProfileEvent += ApplyPolicyAndProfile;

            // create the timeout manager - this handles retrying failed DNS requests that didn't get sent to the Umbrella resolvers
            // (a real timeout manager needs to be created for DNS protection in a real AnyConnect context)
            _dnsTimeoutManager = new DnsTimeoutManagerDummy(_logging, _nicManager, _workingDirectory);
            _dnsTimeoutManager.Start();

            // create DNS Protection service
            _dnsProtection = new DnsProtection(_workingDirectory, _logging, _telemetry, _nicWatcher, _nicManager, _transport, _dnsTimeoutManager, new DnsProbe(), _assetSync, orgData, configData, true, true);
            // Subscribed before DNS protection starts, so its first stats reach the handler.
            _dnsProtection.DnsProtectionStatsChangedEvent += new DnsProtectionStatsChanged(DnsProtectionStatsChangedHandler);

            // send the 'probing started' telemetry event
            _telemetry.Log(new TelemetryEnabledTelemetry(_dnsProtection.GetStats4().runState).ToString());


            String dataCallTestUrl = Endpoint.ApiRoot;
            // Unlike the lookup in Start, newProxy starts empty rather than as the URL. The
            // comparison below therefore depends on whether a default proxy exists.
            string newProxy = string.Empty;
            if (WebRequest.DefaultWebProxy != null)
            {
                newProxy = WebRequest.DefaultWebProxy.GetProxy(new Uri(dataCallTestUrl)).ToString();
            }

            if (!String.Equals(dataCallTestUrl, newProxy))
            {
                _logging.LogInfo("Found proxy settings for " + Environment.UserName + ": got " + newProxy + " when looking for " + dataCallTestUrl);
            }
            else
            {
                _logging.LogInfo("No proxy settings found when looking up " + dataCallTestUrl + " as " + Environment.UserName);
            }

            try
            {
                // A failure is only logged, and startup goes on.
                DnsCryptProxy.DeleteAllResolvConfFiles(_workingDirectory, AddressFamily.Unspecified, _logging);
            }
            catch (Exception e)
            {
                _logging.LogError("Error deleting files: " + e.Message);
            }

            // create the Diagnostics runner
            _diagsRunner = new DiagnosticsRunner(_logging, _workingDirectory, _assetSync, orgData, configData);
            // Add the copy settings function from the diagnostics runner
            _assetSync.NewPolicyOrProfileEvent += _diagsRunner.ApplyPolicyAndProfile;

            // start DNS protection
            _dnsProtection.Start();

            // create IP protection; the one of an earlier Start was only stopped
            if (_ipProtection != null)
            {
                _ipProtection.Dispose();
            }
            // Create may return null, so every later use of _ipProtection checks for null first.
            _ipProtection = IpProtection.Create(_logging, _telemetry, _nicWatcher, _transport, _assetSync, _dnsProtection, _ipLocalBlockCache, _workingDirectory, orgData, configData, _callback);
            if (_ipProtection != null)
            {
                _ipProtection.Start();
            }

            // apply the latest VPN/upgrade states if we have any
            if (_latestVpnState != null)
            {
                _dnsProtection.ApplyAnyConnectVpnStateDetails(_latestVpnState);
                if (_ipProtection != null)
                {
                    _ipProtection.ApplyAnyConnectVpnStateDetails(_latestVpnState);
                }
            }

            if (_latestUpgradeState != null)
            {
                _dnsProtection.ApplyAnyConnectUpgradeStateDetails(_latestUpgradeState);
            }

            // start syncing
            _assetSync.Start();
        }

        private void PowerModeChangedHandler(object sender, PowerModeChangedEventArgs e)
        {
            // Only Resume and Suspend are forwarded, as the matching PowerBroadcastStatus values.
            // Other modes are ignored, as are power events that arrive before IP protection
            // exists.
            switch (e.Mode)
            {
                case PowerModes.Resume: // The operating system is resuming from suspension
                    if (_ipProtection != null)
                    {
                        _ipProtection.OnPowerEvent(System.ServiceProcess.PowerBroadcastStatus.ResumeSuspend);
                    }
                    break;

                case PowerModes.Suspend: // The operating system is about to be suspended
                    if (_ipProtection != null)
                    {
                        _ipProtection.OnPowerEvent(System.ServiceProcess.PowerBroadcastStatus.Suspend);
                    }
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// _started is cleared early, so a registration completion that arrives afterwards aborts.
        /// DNS protection is stopped, unsubscribed and disposed, while IP protection and the NIC
        /// watcher are only stopped; a later Start or Uninit disposes them.
        /// </summary>
        public void Stop()
        {
            if (!_started)
            {
                return;
            }

            _logging.LogInfo("received stop command");

            // Removing a new delegate instance works because delegates with the same target and
            // method compare equal.
            SystemEvents.PowerModeChanged -= new PowerModeChangedEventHandler(PowerModeChangedHandler);

            _started = false;

            if (_registration != null)
            {
                _registration.Stop();
            }

            string orgId = string.Empty;
            string deviceId = string.Empty;

            if (_assetSync != null)
            {
                // The IDs are read before the sync stops, for the final SWG message below. They
                // stay empty if registration never completed.
                orgId = _assetSync.OrgID;
                deviceId = _assetSync.DeviceID;
                _assetSync.Stop();
                _assetSync.NewPolicyOrProfileEvent -= ApplyPolicyAndProfile;
                // The diagnostics runner is created alongside asset sync, so it exists whenever
                // this branch runs.
                _assetSync.NewPolicyOrProfileEvent -= _diagsRunner.ApplyPolicyAndProfile;
            }
            if (_dnsProtection != null)
            {
                _dnsProtection.Stop();
                _dnsProtection.DnsProtectionStatsChangedEvent -= new DnsProtectionStatsChanged(DnsProtectionStatsChangedHandler);
                _dnsProtection.Dispose();
            }

            if (_ipProtection != null)
            {
                _ipProtection.Stop();
            }

            if (_nicWatcher != null)
            {
                _nicWatcher.Stop();
            }

            if (_telemetry != null)
            {
                _telemetry.StopLogging();
            }

            // kill DNSCrypt in case it's running from a previous, timed-out stop
            DnsCryptProxy.KillAll();

            // Do SWG message last, in case the AsyncCallback kills the plugin for unexpected messages
            if (!String.IsNullOrEmpty(deviceId) && !String.IsNullOrEmpty(orgId))
            {
                // Logs only if the last known SWG state was not already Stopped with no
                // transition.
                if (_swgRs != SwgRunState.Stopped || _swgRst != SwgRunStateTransition.None)
                {
                    _logging.LogInfo("clearing swg configuration (stopping SWG)");
                }
                SwgRunState rs = SwgRunState.Stopped;
                SwgRunStateTransition rst = SwgRunStateTransition.None;
                SwgRunStateError rse = SwgRunStateError.None;
                int messagingResult = 0;
                // Sends null identity and configs, trustedVpn false, and both mislabelled flags
                // true with reason None. The ref values return the resulting run state.
                AnyConnectAPI.ErcError err = _callback.SwgConfigChanged(orgId, deviceId, null, null, null, null, null, null, false, true, DnsBackoffReason.None, true, DnsBackoffReason.None, ref rs, ref rst, ref rse, ref messagingResult);

                if (err != AnyConnectAPI.ErcError.Success)
                {
                    _logging.LogWarn("Failed to set SWG configuration; error: {0}", err);
                }
                else
                {
                    // We stopped; insert some logging
                    if (rs != _swgRs || rst != _swgRst || rse != _swgRse)
                    {
                        _logging.LogInfo("SWG run state change: state: [{0}]=>[{1}]  transition: [{2}]=>[{3}]  error: [{4}]=>[{5}]; send message result: [{6}]", _swgRs, rs, _swgRst, rst, _swgRse, rse, messagingResult);
                        _swgRs = rs;
                        _swgRst = rst;
                        _swgRse = rse;
                    }
                }
            }

            _logging.LogInfo("stop command handled; stopped");
        }

        /// <summary>
        /// Once org data and a device ID exist, restarts DNS or IP protection if either has
        /// stopped. It uses _assetSync and _dnsProtection without null checks, so it needs
        /// registration to have completed.
        /// </summary>
        void CheckRegistrationTimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (_assetSync.HasOrgData() && _assetSync.HaveDeviceId())
            {
                // if we've got org and device registration make sure we're actively protecting, else restart
                if (_dnsProtection.IsStopped)
                {
                    _dnsProtection.Start();
                }

                if (_ipProtection != null && !_ipProtection.IsStarted)
                {
                    _ipProtection.Start();
                }
            }
        }

        /// <summary>
        /// Tells whether the previous cached policy had full SWG config. ApplyPolicyAndProfile sets
        /// it before replacing _policy, and SendSwgConfig compares it with the new policy to choose
        /// the log level.
        /// </summary>
        private bool _swgHadConfig = false;
        /// <summary>
        /// Null until the first policy arrives, and SendSwgConfig returns early while it is null.
        /// </summary>
        private SyncResponseData _policy = null;

        /// <summary>
        /// True only when all three parts are non-empty. A null or empty part gives false.
        /// </summary>
        private bool HasSwgPolicy(string commonConfig, string orgConfig, string deviceConfig)
        {
            return !String.IsNullOrEmpty(commonConfig) && !String.IsNullOrEmpty(orgConfig) && !String.IsNullOrEmpty(deviceConfig);
        }

        private bool HasSwgPolicy(SyncResponseData policy)
        {
            if (policy == null)
            {
                return false;
            }

            return !String.IsNullOrEmpty(policy.SwgDeviceConfig) && !String.IsNullOrEmpty(policy.SwgOrgConfig) && !String.IsNullOrEmpty(policy.SwgCommonConfig);
        }

        /// <summary>
        /// Passed by ref to GetADUserInfo, so it carries the identity lookup between calls.
        /// </summary>
        private string _cachedIdentity = String.Empty;

        /// <summary>
        /// Gathers the SWG configs, identity, trusted-VPN flag and per-family DNS backoff reasons,
        /// and passes them to SwgConfigChanged. It logs when the returned run state differs from
        /// the stored one. It needs _policy, asset sync and DNS protection to exist.
        /// </summary>
        private void SendSwgConfig()
        {
            if (_policy == null)
            {
                return;
            }

            string commonConfig = _policy.SwgCommonConfig;
            string orgConfig = _policy.SwgOrgConfig;
            string deviceConfig = _policy.SwgDeviceConfig;

            bool haveConfig = _swgHadConfig;
            bool mustHaveConfig = HasSwgPolicy(commonConfig, orgConfig, deviceConfig);
            // A partial config is sent as all nulls. For example, common and org configs with an
            // empty device config send three nulls.
            if (!mustHaveConfig)
            {
                commonConfig = null;
                orgConfig = null;
                deviceConfig = null;
            }

            string guid = null;
            string upn = null;
            string sam = null;

            // Always send identity
            if (_policy.EnableIdentity && Identity.GetADUserInfo(_logging, out guid, out upn, out sam, ref _cachedIdentity))
            {
                if (!String.IsNullOrEmpty(guid))
                {
                    guid = Identity.ObfuscateGuid(guid);
                }
                else
                {
                    guid = null;
                }

                if (!String.IsNullOrEmpty(upn))
                {
                    upn = Identity.ObfuscateUPN(Identity.NormalizeUPN(upn));
                }
                else
                {
                    upn = null;
                }

                if (!String.IsNullOrEmpty(sam))
                {
                    sam = Identity.ObfuscateSAM(Identity.NormalizeSAM(sam));
                }
                else
                {
                    sam = null;
                }
            }

            // Logged at debug level when config presence changes in either direction, and at trace
            // level otherwise.
            if (mustHaveConfig != haveConfig)
            {
                _logging.LogDebug("updating SWG run state and configuration (SWG configuration updates will be logged at trace level)...");
            }
            else
            {
                _logging.LogTrace("updating SWG configuration...");
            }
            
            SwgRunState rs = SwgRunState.Stopped;
            SwgRunStateTransition rst = SwgRunStateTransition.None;
            SwgRunStateError rse = SwgRunStateError.None;
            int messagingResult = 0;

            var isLicensed = false;
            if (_assetSync.lastResponseData != null)
            {
                isLicensed = _assetSync.lastResponseData.SwgIsLicensed;
            }

            // True only when the cached VPN state's Tnd is exactly "trusted", compared
            // case-sensitively.
            var trustedVpn = (_latestVpnState != null) && (_latestVpnState.Tnd == "trusted");
            var ns4 = _dnsProtection.GetStats4();
            DnsBackoffReason dnsBackoffReason = DnsBackoffReason.None;
            bool dnsBackoffMislabelled = false;
            // Encrypted, Protected and other unlisted states leave the reason None and the
            // mislabelled flag false. For FailOpen, no network stack gives NoNetwork, available
            // gives UmbrellaUnreachable, and otherwise the reason is ProtectionNotRequired.
            switch (ns4.runState)
            {
                case DnsRunState.BehindNetwork:
                    {
                        dnsBackoffReason = DnsBackoffReason.ProtectedNetwork;
                        dnsBackoffMislabelled = true;
                        break;
                    }
                case DnsRunState.BehindVA:
                    {
                        dnsBackoffReason = DnsBackoffReason.VirtualAppliance;
                        dnsBackoffMislabelled = true;
                        break;
                    }
                case DnsRunState.CalranexTrustedNetwork:
                    {
                        dnsBackoffReason = DnsBackoffReason.AnyConnectTrustedNetwork;
                        dnsBackoffMislabelled = true;
                        break;
                    }
                case DnsRunState.DisabledDueToACVpn:
                    {
                        dnsBackoffReason = DnsBackoffReason.AnyConnectFullTunnel;
                        dnsBackoffMislabelled = true;
                        break;
                    }
                case DnsRunState.TrustedCustomerNetwork:
                    {
                        dnsBackoffMislabelled = true;
                        dnsBackoffReason = DnsBackoffReason.CustomerTrustedNetwork;
                        break;
                    }
                case DnsRunState.FailOpen:
                    {
                        dnsBackoffMislabelled = true;
                        if (!ns4.hasNetworkStack)
                        {
                            dnsBackoffReason = DnsBackoffReason.NoNetwork;
                        }
                        else if (ns4.available)
                        {
                            dnsBackoffReason = DnsBackoffReason.UmbrellaUnreachable;
                        }
                        else
                        {
                            dnsBackoffReason = DnsBackoffReason.ProtectionNotRequired;
                        }
                        break;
                    }
            }

            // Disabled IPv4 protection forces the flag true and the reason None, whatever the run
            // state was.
            if (!ns4.enabled)
            {
                dnsBackoffMislabelled = true;
                dnsBackoffReason = DnsBackoffReason.None;
            }

            var ns6 = _dnsProtection.GetStats6();
            DnsBackoffReason dns6BackoffReason = DnsBackoffReason.None;
            bool dns6BackoffMislabelled = false;
            // Mirrors the IPv4 mapping, with one addition. In FailOpen, an IPv6 stack without an
            // IPv4 stack gives NotDualStack before availability is checked; for example, ns6 with
            // a stack and available, plus ns4 with no stack, gives NotDualStack rather than
            // UmbrellaUnreachable.
            switch (ns6.runState)
            {
                case DnsRunState.BehindNetwork:
                    {
                        dns6BackoffMislabelled = true;
                        dns6BackoffReason = DnsBackoffReason.ProtectedNetwork;
                        break;
                    }
                case DnsRunState.BehindVA:
                {
                        dns6BackoffMislabelled = true;
                        dns6BackoffReason = DnsBackoffReason.VirtualAppliance;
                        break;
                    }
                case DnsRunState.CalranexTrustedNetwork:
                    {
                        dns6BackoffMislabelled = true;
                        dns6BackoffReason = DnsBackoffReason.AnyConnectTrustedNetwork;
                        break;
                    }
                case DnsRunState.DisabledDueToACVpn:
                    {
                        dns6BackoffMislabelled = true;
                        dns6BackoffReason = DnsBackoffReason.AnyConnectFullTunnel;
                        break;
                    }
                case DnsRunState.TrustedCustomerNetwork:
                    {
                        dns6BackoffMislabelled = true;
                        dns6BackoffReason = DnsBackoffReason.CustomerTrustedNetwork;
                        break;
                    }
                case DnsRunState.FailOpen:
                    {
                        dns6BackoffMislabelled = true;
                        if (!ns6.hasNetworkStack)
                        {
                            dns6BackoffReason = DnsBackoffReason.NoNetwork;
                        }
                        else if (!ns4.hasNetworkStack)
                        {
                            dns6BackoffReason = DnsBackoffReason.NotDualStack;
                        }
                        else if (ns6.available)
                        {
                            dns6BackoffReason = DnsBackoffReason.UmbrellaUnreachable;
                        }
                        else
                        {
                            dns6BackoffReason = DnsBackoffReason.ProtectionNotRequired;
                        }
                        break;
                    }
            }

            // Same override as for IPv4: disabled IPv6 gives the flag true and the reason None.
            if (!ns6.enabled)
            {
                dns6BackoffMislabelled = true;
                dns6BackoffReason = DnsBackoffReason.None;
            }

            // The ref values start as Stopped, None and None, and the callback overwrites them
            // with the resulting state.
            AnyConnectAPI.ErcError err = _callback.SwgConfigChanged(_assetSync.OrgID, _assetSync.DeviceID, guid, upn, sam, commonConfig, orgConfig, deviceConfig, trustedVpn, dnsBackoffMislabelled, dnsBackoffReason, dns6BackoffMislabelled, dns6BackoffReason, ref rs, ref rst, ref rse, ref messagingResult);
            if (err != AnyConnectAPI.ErcError.Success)
            {
                _logging.LogWarn("Failed to set SWG configuration; error: {0}; send message result: {1}", err, messagingResult);
            }
            else
            {
                if (rs != _swgRs || rst != _swgRst || rse != _swgRse)
                {
                    _logging.LogInfo("SWG run state change: state: [{0}]=>[{1}]  transition: [{2}]=>[{3}]  error: [{4}]=>[{5}]; send message result: [{6}]", _swgRs, rs, _swgRst, rst, _swgRse, rse, messagingResult);
                    _swgRs = rs;
                    _swgRst = rst;
                    _swgRse = rse;
                }
            }

            // The second warning appears only when a config is or was present. A failure with no
            // config on either side logs only the first warning.
            if ((mustHaveConfig || haveConfig) && err != AnyConnectAPI.ErcError.Success)
            {
                _logging.LogWarn("Failed to update SWG state or configuration; error {0}", err);
            }
        }

        /// <summary>
        /// Forwards the policy and profile, then the upgrade details, to AnyConnect, then caches
        /// the policy and resends the SWG configuration.
        /// </summary>
        private void ApplyPolicyAndProfile(SyncResponseData policy, RoamingDeviceProfileResponseData profile, bool newlyProvisionnedProfile)
        {
            // the AssetSync object can send events even after the service has been stopped; if we're stopped, we need to ignore these events
            if ((policy == null) || (_callback == null))
            {
                return;
            }

            uint upgradeCheckSeconds = 120;

            // Intervals of 10 or more, or exactly 0, are used after truncation to uint, and
            // anything else keeps 120. For example, 37.9 gives 37, 0 gives 0, and 5 gives 120.
            if ((policy.DownloadInterval >= 10.0) || (policy.DownloadInterval == 0.0))
            {
                upgradeCheckSeconds = (uint)policy.DownloadInterval;
            }
            bool upgradeNow = policy.UpgradeWhenReady;
            // The skip-upgrades flag forces upgradeNow to false, whatever the policy says.
            if (Flags.GetFlags(_logging).SkipUpgradesIsSet)
            {
                upgradeNow = false;
            }
            // apply policy for the profile
            _callback.ApplyPolicyAndProfile(policy, profile, newlyProvisionnedProfile);

            // apply changes to the upgrade details
            _logging.LogDebug("notifying AnyConnect of an update to upgrade details");
            // A null manifest URL or download path is sent as an empty string.
            _callback.UpgradeDetailsChanged(policy.ManifestUrl ?? string.Empty, policy.DownloadPath ?? string.Empty, upgradeNow, upgradeCheckSeconds);
            _logging.LogDebug("notification complete");

            // Notify SWG; possibilities are either erroneous policy (turn off SWG),
            // the first policy we get (SWG might now be configured), or additional policy (new config?).
            _swgHadConfig = HasSwgPolicy(_policy);
            _policy = policy; // Cache the policy for use later
            SendSwgConfig();
        }

        /// <summary>
        /// Stores and logs the state when any part differs, or when messagingResult is non-zero
        /// even if the state is unchanged. Otherwise the update leaves the stored state as it was.
        /// </summary>
        public void SetSwgRunState(SwgRunState rs, SwgRunStateTransition rst, SwgRunStateError rse, int messagingResult)
        {
            if (_swgRs != rs || _swgRst != rst || _swgRse != rse || messagingResult != 0)
            {
                _logging.LogInfo("SWG run state update: state: [{0}]=>[{1}]  transition: [{2}]=>[{3}]  error: [{4}]=>[{5}]; plugin messaging result: {6}", _swgRs, rs, _swgRst, rst, _swgRse, rse, messagingResult);
                _swgRs = rs;
                _swgRst = rst;
                _swgRse = rse;
            }

            // Otherwise, we ignored it. 
        }

        // For use by AC plugin
        public void RedirectionDisrupted()
        {
            // Forwards to DNS protection only. Before registration completes, this does nothing.
            if (_dnsProtection != null)
            {
                _dnsProtection.ProtectionDisrupted();
            }
        }
    }
}
