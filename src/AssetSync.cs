/*
 * Posts device status, DNS stats, metrics and aggregated local IP block events to a sync endpoint
 * on a dedicated work thread, then applies the returned policy: log level, sync interval,
 * whitelist file, telemetry configuration, flag-file overrides and a saved copy of the response. A
 * sync can be requested by a repeating timer, by network adapter changes until the first sync
 * succeeds, or by ForceSynchronize. The shared counter _syncScheduleCount lets the timer and
 * adapter paths queue at most one pending sync, and each run decrements it. Start must run first:
 * it loads any saved roaming profile, subscribes to adapter changes, runs the initial sync on the
 * work thread and only then starts the timer. SetDnsMetricsProvider must also be called before the
 * first sync, because each sync reads the DNS stats provider without a null check. After a
 * successful sync a roaming profile may be registered, then NewPolicyOrProfileEvent handlers run
 * on the work thread with the final policy.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Net;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.IO;
using log4net;
using System.Timers;
using System.Threading;
using System.Globalization;
using System.Reflection;
using System.ServiceProcess;

namespace Core
{
	/// <summary>
	/// This class handles syncing to the sync server and
	/// notifying any handlers to apply changes.
	/// </summary>
	public class AssetSync : IDisposable
	{
		// READONLY MEMBER VARS
		readonly Logging _logger;
		/// <summary>
		/// Receives policy-received, telemetry-enabled and telemetry-disabled records, and is
		/// reconfigured from each sync response.
		/// </summary>
		readonly TelemetryLogging _telemetryLogger;
		/// <summary>
		/// Every sync runs as a task queued here via ScheduleTask; IsAlive tells whether Start has
		/// already run.
		/// </summary>
		readonly WorkThread _workthread;
		/// <summary>
		/// Repeating timer: 15 s at first, a backoff interval after failures before the first
		/// success, and the server's SyncInterval after a success.
		/// </summary>
		readonly ManagedTimer _syncTimer;
		/// <summary>
		/// Optional; its ApplyPolicy runs once, after the first successful sync.
		/// </summary>
		readonly IServiceRecoveryModifier _serviceStartModifier;
		readonly ConfigData _config;
		readonly OrgInfoData _orgInfo;
		readonly INicManager _nicManager;
	    readonly INicWatcher _nicWatcher;
		readonly ITransport _transport;
        /// <summary>
        /// Holds RoamingProfile.json, whitelist.txt, sync-latest.json and the optional
        /// telemetry-config.json override.
        /// </summary>
        readonly string _workingDirectory;
        readonly string _userAgent;
		/// <summary>
		/// Its events are read and then cleared on every sync, before the POST is sent.
		/// </summary>
		readonly ILocalIpBlockEventsProvider _ipBlockEventsProvider;

		// REGULAR MEMBER VARS
        IDnsProtectionStatsProvider _dnsStatsProvider;
        IUpgradeStatsProvider _upgradeStatsProvider;
		/// <summary>
		/// Set from outside; ORed with the upgrade provider's IsUpgradeReady into the UpgradeReady
		/// field of each sync.
		/// </summary>
		public bool AnyConnectUpgradeIsReady { get; set; }
        string _anyConnectVersion;
        string _anyConnectDeviceId;
        IDeviceKeyProvider _deviceKeyProvider;
		/// <summary>
		/// Sorted copy of the last applied whitelist; compared element by element so whitelist.txt
		/// is rewritten only when the contents change.
		/// </summary>
		List<string> _lastWhitelist = new List<string>();
		/// <summary>
		/// Count of queued syncs: requesters increment it and each run decrements it; the timer and
		/// adapter handlers back off when their increment takes it above 1.
		/// </summary>
		int _syncScheduleCount;
        /// <summary>
        /// Consecutive failures before the first success, capped at 10; it sets the retry interval,
        /// and an adapter change resets it.
        /// </summary>
        int _syncErrorCount;
		bool _lastNetworkDisable;
		BeaconConfig _lastBeaconConfig;
		/// <summary>
		/// Set only through SetLastBeaconFileUpdate.
		/// </summary>
		DateTime _lastBeaconFileUpdate = DateTime.MinValue;
		/// <summary>
		/// Effective telemetry config from the last sync; the local file override wins over the
		/// server value.
		/// </summary>
		TelemetryConfig _lastTelemetryConfig;
		/// <summary>
		/// Roaming profile provisioning needs both this and the server's IpFilteringEnabled.
		/// </summary>
		bool _supportIpProtection;
		/// <summary>
		/// Loaded from RoamingProfile.json in Start and replaced by a successful registration;
		/// passed to every policy handler.
		/// </summary>
		RoamingDeviceProfileResponseData _roamingProfile;
		bool _registrationInProgress;
        /// <summary>
        /// Profile registration failures, capped at 15; after each failure, registration is blocked
        /// for this many minutes.
        /// </summary>
        int _registrationFailureCount;
        DateTime _registrationBlockExpiry = DateTime.MinValue;
        string _supportEmail = "support@vendor.example";

		// PUBLIC MEMBER VARS
		public SyncResponseData lastResponseData { get; private set; }
        /// <summary>
        /// Last StatLogging value from the server; a change is logged once and then stored.
        /// </summary>
        public string lastStatLogging = "enabled";
        /// <summary>
        /// Replaced by each response's SupportEmail whenever it differs, including when the
        /// response gives null.
        /// </summary>
        public string SupportEmail
        {
            get { return _supportEmail; }
        }
        /// <summary>
        /// Local time at which the last sync response was parsed.
        /// </summary>
        public DateTime lastResponseTime = DateTime.MinValue;
		/// <summary>
		/// Handlers receive the response after flag overrides, the current roaming profile, and
		/// whether that profile was registered during this sync.
		/// </summary>
		public delegate void ApplyPolicyAndProfile(SyncResponseData policy, RoamingDeviceProfileResponseData profile, bool newlyProvisionnedProfile);
		public event ApplyPolicyAndProfile NewPolicyOrProfileEvent;

		// ASSYNC EXIT PREVENTION
		bool _firstSyncCompleted;
		/// <summary>
		/// Written by Stop on another thread and read on the work thread, so it is volatile; when
		/// set, the policy handlers are skipped.
		/// </summary>
		volatile bool _stopping;

		/// <summary>
		/// Stores the dependencies and creates the work thread and timer without starting either.
		/// The user agent, sent with every sync POST, is built once here as
		/// "&lt;product&gt;/&lt;version&gt; (Windows) .Net/&lt;framework&gt;". The product token
		/// depends on whether _anyConnectVersion is empty.
		/// </summary>
		public AssetSync(Logging log, string workingDirectory, INicManager nicManager, INicWatcher nicWatcher, ITransport transport, TelemetryLogging telemetryLogging, IDeviceKeyProvider deviceKeyProvider, IServiceRecoveryModifier serviceStartModifier, OrgInfoData orgInfo, ConfigData config, string anyConnectVersion, string anyConnectDeviceId, bool supportIpProtection, ILocalIpBlockEventsProvider localBlockEventsProvider)
		{
			_orgInfo = orgInfo;
			_config = config;

			_nicManager = nicManager;
			_nicWatcher = nicWatcher;

			_telemetryLogger = telemetryLogging;

			_workingDirectory = workingDirectory;
			_workthread = new WorkThread(log, "asset sync thread");

			_dnsStatsProvider = null;
			_anyConnectVersion = anyConnectVersion;
            _anyConnectDeviceId = anyConnectDeviceId;
			_transport = transport;
            _deviceKeyProvider = deviceKeyProvider;
            _upgradeStatsProvider = null;
            _dnsStatsProvider = null;
			_supportIpProtection = supportIpProtection;
			
			_logger = log;
			_telemetryLogger = telemetryLogging;
			_serviceStartModifier = serviceStartModifier;
			_ipBlockEventsProvider = localBlockEventsProvider;
			
			_syncTimer = new ManagedTimer();
			_syncTimer.AutoReset = true;
			_syncTimer.Interval = 15 * 1000; // start with sync every 15s and ramp up to the SyncInterval when sync is successful
			// The timer callback only queues work; the sync itself always runs on the work thread.
			_syncTimer.Elapsed += delegate(object sender, ElapsedEventArgs arguments)
				{ syncTimer_Elapsed(sender, arguments); };

			string frameworkVersionShort;
			string frameworkVersionLong;
			
			DotNetVersionCheck.GetDotNetFrameworkVersion(out frameworkVersionShort, out frameworkVersionLong);

			string acVersion = VersionInfo.FullVersion;
			string productName = string.IsNullOrEmpty(_anyConnectVersion) ? "Win-ERC" : "Win-AnyConnect";

			string userAgent = string.Format("{0}/{1} (Windows) .Net/{2}", productName, acVersion, frameworkVersionLong);
			_userAgent = userAgent;
		}

		/// <summary>
		/// Only removes the adapter subscription; the timer and work thread are halted by Stop.
		/// </summary>
		public void Dispose()
		{
			_logger.LogInfo("disposing...");

			if (_nicWatcher != null)
			{
				_nicWatcher.AdapterChangeEvent -= adapterChangeOccured;
			}
		}

		// ADAPTER CHANGE EVENT HANDLER
		void adapterChangeOccured()
		{
			// Once a sync has succeeded, the periodic timer is enough.
			if (_firstSyncCompleted) // after we've synced once, we no longer need to trigger on network changes
				return;

			if (_workthread.IsAlive == false) // stopped, so ignore
				return;

			// Increment first and undo if another sync is already queued. Example: count 0 becomes
			// 1, so a sync is scheduled; a second event takes it to 2, which is reverted to 1, and
			// that event is dropped.
			if (Interlocked.Increment(ref _syncScheduleCount) > 1)
			{
				Interlocked.Decrement(ref _syncScheduleCount);
				return; // there is a sync already scheduled; no need to reschedule; we'll sync after adapter settles
			}

			// A fresh start for the backoff: the next failure retries after 30 s, not a longer
			// interval.
			_syncErrorCount = 0;

			// schedual a sync after the network has settled
			_logger.LogDebug("scheduling sync after network change");
			_workthread.ScheduleTask(() => 
				workthread_Synchronize(), "start sync after network change");
		}

		// SYNC TIMER
		void syncTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			// Same guard as for adapter changes, so a slow sync does not pile up timer ticks on
			// the queue.
			if (Interlocked.Increment(ref _syncScheduleCount) > 1) // there is a sync already in progress!?
			{
				_logger.LogDebug("periodic sync request ignored; there is already an asset sync request scheduled");
				Interlocked.Decrement(ref _syncScheduleCount);
				return;
			}

			// schedule a sync
			_logger.LogDebug("scheduling asset sync");
			_workthread.ScheduleTask(() =>
				workthread_Synchronize(), "periodic asset sync");
		}

		/// <summary>
		/// Skips the guard, so a forced sync can queue behind a pending one; the count then reaches
		/// 2, and each of the two runs decrements it.
		/// </summary>
		public void ForceSynchronize()
		{	
			// add the sync without checking first
			Interlocked.Increment(ref _syncScheduleCount);

			_logger.LogDebug("force-scheduling asset sync");
			_workthread.ScheduleTask(() =>
				workthread_Synchronize(), "force asset sync");
		}

		/// <summary>
		/// Allows an optional method to be called to pull upgrade metrics to 
		/// append to syncs.  This is not necessary if there is not an upgrade service.
		/// </summary>
		/// <param name="upgradeStatsProvider">provider with an IsUpgradeReady() method indicating whether we have a completed upgrade ready to install</param>
		public void SetUpgradeStatsProvider(IUpgradeStatsProvider upgradeStatsProvider)
		{
			_upgradeStatsProvider = upgradeStatsProvider;
		}

		/// <summary>
		/// Sets the provider of the DNS protection stats reported in syncs.
		/// </summary>
        public void SetDnsMetricsProvider(IDnsProtectionStatsProvider dnsStatsProvider)
        {
            _dnsStatsProvider = dnsStatsProvider;
        }

		/// <summary>
		/// Returns false if already started. An unreadable profile file is only logged, which
		/// leaves _roamingProfile null; the first eligible sync then re-provisions the profile.
		/// </summary>
		public bool Start()
		{
			if (_workthread.IsAlive)
				return false;

			string rprofFile = Path.Combine(_workingDirectory, "RoamingProfile.json");

			if (File.Exists(rprofFile))
			{
				try
				{
					_roamingProfile = JSONHandler.Deserialize<RoamingDeviceProfileResponseData>(File.ReadAllText(rprofFile));	
				}
				catch (Exception e)
				{
					_logger.LogWarn("Exception while reading {0}: {1}", rprofFile, e);
				}
			}

			_nicWatcher.AdapterChangeEvent += adapterChangeOccured;

			// The startup sync is counted by hand. The timer starts after it whatever the outcome;
			// if it failed, workthread_Synchronize has already set a backoff interval.
			_workthread.Start(() =>
			{
				// initialize the sync schedule count since we are scheduling the immediate startup sync directly
				// and not through the adapterChangeOccured
				Interlocked.Increment(ref _syncScheduleCount); 

				// do the initial sync, then start the periodic syncing
				workthread_Synchronize();
				_syncTimer.Start();
			});
			return true;
		}

        /// <summary>
        /// _stopping is set first so a sync already in progress skips the policy handlers; then the
        /// adapter events, the timer and the thread are shut down in that order.
        /// </summary>
        public void Stop()
        {
            _logger.LogDebug("stop received");
            _stopping = true;
            _nicWatcher.AdapterChangeEvent -= adapterChangeOccured;
            _syncTimer.Stop();
            _workthread.Stop();
        }

        private void workthread_Synchronize()
        {
            // Releases this run's slot in the schedule count; a negative count is reset to 0 so
            // the handlers' "> 1" guard keeps working.
            if (Interlocked.Decrement(ref _syncScheduleCount) < 0)
            {
                _logger.LogWarn("somehow scheduled sync count is < 0; fixing it....");
                Interlocked.Exchange(ref _syncScheduleCount, 0);
            }

            // Backoff applies only until the first success; later failures keep the server
            // interval.
            if (!workthread_SynchronizeHelper() && !_firstSyncCompleted)
            {
                _syncErrorCount++;
                if (_syncErrorCount > 10)
                    _syncErrorCount = 10;

                // The value is in milliseconds: 15000 × 2 × errors. Example: 3 errors give 90000
                // ms, logged as 90 seconds; the cap of 10 limits it to 300000 ms.
                double retrySeconds = 15000 * (2 * _syncErrorCount);

                // Stop and restart so the countdown begins again with the new interval.
                _syncTimer.Stop();
                _syncTimer.Interval = retrySeconds;
                _syncTimer.Start();

                _logger.LogDebug("sync failed, will retry in {0} seconds", retrySeconds / 1000);
            }
        }

        public string DeviceID
        {
            get 
            { 
                // Upper-cased with invariant culture, independent of the machine's locale.
                return _config.DeviceId.ToUpperInvariant(); 
            }
        }

        public string OrgID
        {
            get { return _orgInfo.OrganizationId;  }
        }

        public bool HasOrgData()
        {
            return _orgInfo != null;
        }

        public bool HaveDeviceId()
        {
            return _config != null && !string.IsNullOrEmpty(_config.DeviceId);
        }

        /// <summary>
        /// Called by the log appender when a rotated beacon log has been handed on.
        /// </summary>
        public void SetLastBeaconFileUpdate(DateTime when)
        {
            _lastBeaconFileUpdate = when;
        }

		/// <summary>
		/// Builds the sync payload, POSTs it, parses the response and applies it. Returns false
		/// when the POST reports failure, the JSON cannot be parsed, or a WebException is thrown;
		/// other exceptions are not caught here.
		/// </summary>
		private bool workthread_SynchronizeHelper()
		{
            DnsProtectionStats dnsStats4 = _dnsStatsProvider.GetStats4();
            DnsProtectionStats dnsStats6 = _dnsStatsProvider.GetStats6();

            string swgStatus;
            string swgMetrics;

			_dnsStatsProvider.GetSwgStatusAndMetrics(out swgMetrics, out swgStatus);

            string dnsFrameworkVersion = _dnsStatsProvider.GetDotNetFrameworkVersion();

            // Derived from the previous response, so the report describes SWG config as received
            // on the last sync; it is 0 on the first sync.
            int swgEnabled = 0;

            if (lastResponseData != null
                && !String.IsNullOrEmpty(lastResponseData.SwgCommonConfig)
                && !String.IsNullOrEmpty(lastResponseData.SwgDeviceConfig)
                && !String.IsNullOrEmpty(lastResponseData.SwgOrgConfig))
            {
                swgEnabled = 1;
            }

			var ipleLocalBlockData = new IPLELocalBlockData {
				AggregationIntervalSeconds = 0,
				LocalBlockEvents = _ipBlockEventsProvider.GetEvents(),
			};
			// Local blocking is reported as enabled whenever the provider returned a list, even an
			// empty one.
			ipleLocalBlockData.LocalBlockEnabled = ipleLocalBlockData.LocalBlockEvents != null;

			// Cap from the flag file; 300 when the flag is unset or not positive.
			int aggregateCount = Flags.GetFlags(_logger).IPBlockMaxLocalEvents;
			if (aggregateCount <= 0) { aggregateCount = 300; }

			// Also writes the aggregation interval it used into AggregationIntervalSeconds through
			// the out argument.
			ipleLocalBlockData.LocalBlockEvents = IpLocalBlockCache.AggregateBlockEvents(
				aggregateCount,
				ipleLocalBlockData.LocalBlockEvents,
				out ipleLocalBlockData.AggregationIntervalSeconds);

			// The events are cleared before the POST, so a failed sync does not resend them.
			_ipBlockEventsProvider.ClearEvents();

			SyncData sync = new SyncData
			{
				Upgrade = { UpgradeReady = (AnyConnectUpgradeIsReady || _upgradeStatsProvider != null && _upgradeStatsProvider.IsUpgradeReady()) },
				Status = {
                    State = (int)dnsStats4.runState,
                    State6 = (int)dnsStats6.runState,
                    BundleId = dnsStats4.reportedBundleId,
                    BundleId6 = dnsStats6.reportedBundleId,
					AnyConnectVersion = _anyConnectVersion,
                    AnyConnectDeviceId = _anyConnectDeviceId,
                    Platform = _deviceKeyProvider.GetPlatform(),
                    OriginTypeName = _deviceKeyProvider.GetOriginTypeName(),
                    Dns64Detected = dnsStats4.dns64Detected || dnsStats6.dns64Detected,
                    ActiveFlags = Flags.GetFlags(_logger).GetFoundFlagNames(),
                    DotNetFramework = dnsFrameworkVersion,
                    SwgEnabled = swgEnabled,
					},
			    IpleLocalBlockData = ipleLocalBlockData,
			};

			// The origin id is reported only when DNS is behind a network or VA, and separately
			// for IPv4 and IPv6.
			if (dnsStats4.runState == DnsRunState.BehindNetwork || dnsStats4.runState == DnsRunState.BehindVA)
			{
				sync.Status.VaOriginId = dnsStats4.reportedOriginId;
			}

            if (dnsStats6.runState == DnsRunState.BehindNetwork || dnsStats6.runState == DnsRunState.BehindVA)
            {
                sync.Status.VaOriginId6 = dnsStats6.reportedOriginId;
            }

            try
			{
	            // Computed under the Metrics lock; a failure only loses this figure for this sync.
	            Metrics.RunLocked(
		            () => { Metrics.logBytesUsed = _logger.CalculateLogBytesUsed(); });
			}
			catch (Exception e)
			{
				_logger.LogDebug("Could not calculate beacon log bytes used, got error: {0}", e.Message);
			}

			// The anonymous object limits the request JSON to these four sections.
			string requestData = JsonConvert.SerializeObject(new
				{
					Status = sync.Status,
					Upgrade = sync.Upgrade,
					OrgDns = Metrics.GetMetrics(),
					IpleLocalBlockData = sync.IpleLocalBlockData,
				}, Formatting.None);

            // The previous response's ApiSyncHost selects the sync endpoint; it is null on the
            // first sync.
            string vaOrgId = lastResponseData != null ? lastResponseData.ApiSyncHost : null;
			Endpoint endpoint = new Endpoint(_orgInfo.OrganizationId, _config.DeviceId, vaOrgId);

			ITransport transport = _transport;

			_logger.LogDebug("Syncing to cloud " + endpoint.Sync);
            _logger.LogDebug("POST DATA: " + requestData);

			string resultData;

			try
			{
				// On failure, resultData carries the error text that is logged.
				if (!transport.SendWebPOST(endpoint.Sync, true, true, requestData, _userAgent, out resultData))
				{
					_logger.LogError("POST to {0} failed: {1}", endpoint.SyncRoot, resultData);

					return false;
				}

				// Metrics are reset only after a successful POST, so counts build up across failed
				// attempts.
				Metrics.ResetMetrics();

				_logger.LogDebug("GOT SYNC RESPONSE: " + resultData);

				SyncResponseData response;

				try
				{
					response = JSONHandler.Deserialize<SyncResponseData>(resultData);
				}
				catch (Exception exc)
				{
                    _logger.LogError("Error deserializing JSON sync response: " + exc);

					return false;
				}

				// lastResponseData is the same object as response, so the flag overrides below
				// change what handlers and the saved file see.
				this.lastResponseData = response;
        		this.lastResponseTime = DateTime.Now;

				// Flag-file SWG configs replace the server values.
				if (Flags.GetFlags(_logger).SwgCommonConfig != null)
				{
					_logger.LogInfo("overriding swg common config (flag file)");
					response.SwgCommonConfig = Flags.GetFlags(_logger).SwgCommonConfig;
				}

				if (Flags.GetFlags(_logger).SwgOrgConfig != null)
				{
					_logger.LogInfo("overriding swg org config (flag file)");
					response.SwgOrgConfig = Flags.GetFlags(_logger).SwgOrgConfig;
				}

				if (Flags.GetFlags(_logger).SwgDeviceConfig != null)
				{
					_logger.LogInfo("overriding swg device config (flag file)");
					response.SwgDeviceConfig = Flags.GetFlags(_logger).SwgDeviceConfig;
				}

				// OFF unless the server names a level; a flag-file override beats both.
				LogType logType = LogType.OFF;

				if (!String.IsNullOrEmpty(response.LogLevel))
				{
					logType = Logging.GetLogTypeFromString(response.LogLevel);
				}

				if (Flags.GetFlags(_logger).LogLevelIsOverridden)
				{
					logType = Flags.GetFlags(_logger).LogLevelOverride;
				}

				if (_logger.GetLogType() != logType)
				{
					_logger.LogDebug("Log level changed to {0}", logType);
					_logger.SetLogging(logType);
				}

				// Minutes to milliseconds, e.g. 10 gives 600000. A positive flag override wins,
				// and the timer changes only for a positive value that differs from the current
				// one.
				double syncIntervalMs = response.SyncInterval * 60 * 1000;
                if (Flags.GetFlags(_logger).SyncIntervalMinutesOverride > 0)
                {
                    syncIntervalMs = Flags.GetFlags(_logger).SyncIntervalMinutesOverride * 60 * 1000;
                }

				if (_syncTimer != null && syncIntervalMs != _syncTimer.Interval && syncIntervalMs > 0)
				{
					_logger.LogDebug("Changing SyncInterval to: {0}", syncIntervalMs);
					_syncTimer.Interval = syncIntervalMs;
				}

				string supportEmail = response.SupportEmail;
        		if (supportEmail != _supportEmail)
				{
					_logger.LogDebug("Changing SupportEmail to: {0}", supportEmail);
					_supportEmail = supportEmail;
				}

				// Sorting first means a reordered list from the server does not count as a change.
				if (response.Whitelist != null)
					response.Whitelist.Sort();

				if (response.Whitelist != null && !_lastWhitelist.SequenceEqual(response.Whitelist))
				{
					string[] whitelistArray = response.Whitelist.ToArray();
					_logger.LogDebug("Changing Whitelist to: {0}", string.Join(", ", whitelistArray));

					_lastWhitelist = response.Whitelist;

					// One entry per line.
					File.WriteAllText(Path.Combine(_workingDirectory, "whitelist.txt"),
									  string.Join(Environment.NewLine, whitelistArray));
				}

				bool networkDisabled = response.NetworkDisable;
				if (networkDisabled != _lastNetworkDisable)
				{
					_logger.LogDebug("Changing NetworkDisable to: {0}", networkDisabled);
					_lastNetworkDisable = networkDisabled;
				}

                string statLogging = response.StatLogging;
                if (statLogging != lastStatLogging)
                {
                    _logger.LogDebug("Changing StatLogging to: {0}", statLogging);
                    lastStatLogging = statLogging;
                }

				BeaconConfig beaconConfig = response.BeaconConfig;
				if (beaconConfig != null)
				{
					_lastBeaconConfig = beaconConfig;
				}

				TelemetryConfig telemetryConfig = response.TelemetryConfig;
				// A readable local telemetry-config.json takes precedence over the server's
				// config.
				TelemetryConfig flagTelemetryConfig = TelemetryConfig.ReadTelemetryConfig(Path.Combine(_workingDirectory, "telemetry-config.json"));
				if (flagTelemetryConfig != null)
					telemetryConfig = flagTelemetryConfig;

				_lastTelemetryConfig = telemetryConfig;

				#region Telemetry initialization
				// If telemetry was previously disabled, then write the PolicyReceivedTelemetry and TelemetryEnabledTelemetry.
				// If PolicyReceivedTelemetry is logged after TelemetryEnabledTelemetry, then it never gets logged because the log is deleted then saved.
				var enabling = !_telemetryLogger.WriteEnabled;
				// When telemetry ends up off, policy-received and telemetry-disabled records are
				// logged before Reconfigure, while the old configuration is still active.
				var disabling = false;
				if (_lastTelemetryConfig == null || !_lastTelemetryConfig.ShouldWrite)
				{
					if (_telemetryLogger != null)
					{
						var policyReceivedTelemetry = new PolicyReceivedTelemetry(_orgInfo.OrganizationId, _config.DeviceId, response.BundleId);
						_telemetryLogger.Log(policyReceivedTelemetry.ToString());
						_telemetryLogger.Log(new TelemetryDisabledTelemetry().ToString());
						disabling = true;
					}
				}

				_telemetryLogger.Reconfigure(_lastTelemetryConfig);

				// Otherwise policy-received is logged after Reconfigure; the enabled and
				// network-config records are added only when writing was previously off.
				if (!disabling && _telemetryLogger != null)
				{
					var policyReceivedTelemetry = new PolicyReceivedTelemetry(_orgInfo.OrganizationId, _config.DeviceId, response.BundleId);
					_telemetryLogger.Log(policyReceivedTelemetry.ToString());
					if (enabling)
					{
						_telemetryLogger.Log(new TelemetryEnabledTelemetry(_dnsStatsProvider.GetStats4().runState).ToString());
						if (_nicManager != null)
						{
							INetworkInterface[] nics;
							_telemetryLogger.Log(new NetworkConfigTelemetry(_logger, _nicManager.GetAllNics(out nics)).ToString());
						}
					}
				}
				// Telemetry initialization is completed.
				#endregion

				if (Flags.GetFlags(_logger).IgnoreVA)
				{
					_logger.LogDebug("debug flag: forcing ignoreVA on");
					// These debug flags change the stored response itself, so handlers and
					// sync-latest.json see the forced values.
					lastResponseData.IgnoreVA = true;
				}

				if (Flags.GetFlags(_logger).ForceIpBlockOnIsSet)
				{
					_logger.LogDebug("debug flag: forcing ip filtering on");
					// Forcing filtering on also zeroes the kill switch.
					lastResponseData.IpFilteringEnabled = true;
					lastResponseData.IpKillSwitch = 0;
				}

				if (Flags.GetFlags(_logger).ForceIpBlockOffIsSet)
				{
					// This check runs after the force-on flag, so with both flags set filtering
					// ends up off.
					_logger.LogDebug("debug flag: forcing ip filtering off");
					lastResponseData.IpFilteringEnabled = false;
				}

				var customerProbeDomains = Flags.GetFlags(_logger).CustomerNetworkProbeNameList;
				if (customerProbeDomains != null)
				{
					// Multiple probe names are joined with commas into a single field.
					var probeDomainString = string.Join(",", customerProbeDomains.ToArray());
					_logger.LogDebug("debug flag: customer network probe name(s) to be used: {0}", probeDomainString);
					lastResponseData.CustomerNetworkProbeName = probeDomainString;
				}

				if (Flags.GetFlags(_logger).CustomerNetworkProbeRecursesOverridden)
				{
					var useRecursiveNetworkProbe = Flags.GetFlags(_logger).CustomerNetworkProbeRecurses;
					_logger.LogDebug("debug flag: customer network probe recursion is {0}", useRecursiveNetworkProbe ? "enabled" : "disabled");
					// The flag says whether to recurse; the response field is its inverse.
					lastResponseData.CustomerNetworkProbeNoRecurse = !useRecursiveNetworkProbe;
				}

                // write the sync data out to a file
                if (response != null)
                {
                    // Written after all overrides; a write failure is only logged and does not
                    // fail the sync.
                    string syncFilePath = Path.Combine(_workingDirectory, "sync-latest.json");
                    try
                    {
                        File.WriteAllText(syncFilePath, JsonConvert.SerializeObject(response, Formatting.Indented));
                        _logger.LogDebug("wrote {0} to {1}", JsonConvert.SerializeObject(response), syncFilePath);
                    }
                    catch (Exception e)
                    {
                        _logger.LogDebug("error writing latest sync to {0}: {1}", syncFilePath, e.Message);
                    }
                }

                bool newlyProvisionedProfile = false;

				// If IP filter is both server side enabled and client side supported then provision
				// the roaming profile.  We do not want clients that aren't expected to do IP filter
				// to create a profile once activated.
				if (lastResponseData.IpFilteringEnabled && _supportIpProtection && ShouldProvisionRoamingProfile(lastResponseData))
				{
					// Skipped silently when registration is blocked or fails;
					// newlyProvisionedProfile then stays false.
					this.CloudRegisterIpBlockProfile(_orgInfo, out newlyProvisionedProfile);
				}

				if (!_stopping && NewPolicyOrProfileEvent != null)
				{
					// Each handler is called on its own so that an exception in one is logged and
					// the rest still run.
					foreach (var d in NewPolicyOrProfileEvent.GetInvocationList())
					{
						try
						{
							var h = d as ApplyPolicyAndProfile;

							if (h != null)
								h(lastResponseData, _roamingProfile, newlyProvisionedProfile); // ~~we're on the thread!
						}
						catch (Exception e)
						{
							this._logger.LogError("Error in ApplyPolicyAndProfile handler {0}: {1}", d.Method.Name, e.Message);
						}
					}
				}

				if (!_firstSyncCompleted)
				{
					// Set only after the handlers have run; from here on adapter changes stop
					// scheduling syncs and failures keep the current interval.
					_firstSyncCompleted = true;

					try
					{
						if (_serviceStartModifier != null)
						{
							// config service delayed start under the SERVICE RECOVERY MODIER - now that we have the real data
							// from sync (not default configuration), do it
							_serviceStartModifier.ApplyPolicy(_logger, lastResponseData);
						}
					}
					catch (Exception e)
					{
						_logger.LogError("Exception while apply service startup changed: {0}", e);
					}	
				}

				return true;
			}
			catch (System.Net.WebException ex)
			{
				// A network failure returns false, so the caller applies the backoff before the
				// first success.
				_logger.LogDebug("sync failed: " + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Checks in order: no profile gives true; no IP protection support or an invalid profile
		/// gives false; a profile on the fixed VPN hostname while _anyConnectVersion is set gives
		/// true. A profile with CreationTime 0 gives true when the parity of DeviceId's last hex
		/// digit matches the parity of the current local hour, or when that digit is not hex.
		/// Example: an ID ending in "B" (11, odd) passes at 13:00 but not at 14:00. Everything else
		/// gives false.
		/// </summary>
		private bool ShouldProvisionRoamingProfile(SyncResponseData policy)
		{
			if (_roamingProfile == null)
			{
				return true;
			}

			if (!_supportIpProtection)
			{
				return false;
			}

			if (!Validate.RoamingProfile(_logger, _roamingProfile))
			{
				return false;
			}

			// We are connecting via AnyConnect. Rofix comes in on odd hours.
			// We're migrating the cloud before we migrate the client. Let's be super conservative in our migration
			// and only update these profiles while we monitor the cloud and we are attempting to validate migration.
			if (!String.IsNullOrEmpty(_anyConnectVersion) && String.Equals("ipf.vendor.example", _roamingProfile.VpnHostname))
			{
				return true;
			}

			// Profiles without a CreateTime should be renewed immediately.  Previous implementations did not produce a CreateTime.
			if (_roamingProfile.CreationTime == 0)
			{
				string onlyOddsGetRofix = _config.DeviceId.Substring(_config.DeviceId.Length - 1);

				int epochBasedRofix = DateTime.Now.Hour % 2;
				int oddsGetRofix = 0;

				if (!Int32.TryParse(onlyOddsGetRofix, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out oddsGetRofix))
				{
					// We shouldn't get to this point, but this is a safe route to take.
					return true;
				}

				// Odd deviceIDs apply to odd hours, and vice-versa.
				if ((oddsGetRofix % 2) == epochBasedRofix)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Requires DeviceId and OriginId and respects the failure backoff: after the nth failure,
		/// attempts are blocked for n minutes, up to 15 (the third failure blocks for 3 minutes).
		/// On success it encrypts the secret, stamps CreationTime, saves RoamingProfile.json and
		/// resets the failure count.
		/// </summary>
		private bool CloudRegisterIpBlockProfile(OrgInfoData orgData, out bool newProfile)
		{
			newProfile = false;

			if (_config == null || String.IsNullOrEmpty(_config.DeviceId) || String.IsNullOrEmpty(_config.OriginId))
			{
				this._logger.LogWarn("Attempting to provision roaming profile before registration");
				return false;
			}

			if (_registrationInProgress)
			{
				this._logger.LogDebug("Attempt to obtain roaming profile is currently in progress");
				return false;
			}

			TimeSpan blocked = _registrationBlockExpiry.Subtract(DateTime.Now);
			if (blocked.TotalSeconds > 0)
			{
				this._logger.LogDebug("Attempts to obtain a roaming profile will be unblocked in {0} seconds", blocked.TotalSeconds);
				return false;
			}

			try
			{
				this._logger.LogInfo("Attempting to create roaming profile...");

				string data;
				if (!this.CreateRoamingProfile(orgData, out data))
				{
					this._logger.LogError("Failed to create roaming profile.");

					_registrationFailureCount++;
					if (_registrationFailureCount > 15)
					{
						_registrationFailureCount = 15;
					}

					_registrationBlockExpiry = DateTime.Now.AddMinutes(_registrationFailureCount);
					this._logger.LogInfo("Attempts to obtain a roaming profile will be blocked for {0} minute(s)", _registrationFailureCount);

					return false;
				}

				newProfile = true;

				this._logger.LogInfo("Obtained roaming profile");

				RoamingDeviceProfileResponseData profile = JSONHandler.Deserialize<RoamingDeviceProfileResponseData>(data);
				// CreationTime is stamped only when a secret is present; without one the profile
				// keeps 0 and stays eligible for parity-based renewal.
				if (!String.IsNullOrEmpty(profile.Secret))
				{
					using (SimpleAES aes = new SimpleAES())
					{
						profile.Secret = aes.EncryptToString(profile.Secret);
					}
					TimeSpan t = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc));
					// Whole seconds since the Unix epoch in UTC.
					ulong now = (ulong)t.TotalSeconds;
					profile.CreationTime = now;
				}

				_roamingProfile = profile;

				string dest = Path.Combine(_workingDirectory, "RoamingProfile.json");
				try
				{
					File.WriteAllText(dest, JSONHandler.Serialize<RoamingDeviceProfileResponseData>(profile));
				}
				catch (Exception e)
				{
					_logger.LogError("Exception while writing {0}: {1}", dest, e);
				}
				// A failure to save the file still counts as a successful registration, since the
				// profile is held in memory.
				_registrationFailureCount = 0;
				return true;
			}
			finally
			{
				_registrationInProgress = false;
			}
		}

		/// <summary>
		/// POSTs the registration under Endpoint.ApiRoot with the organization id and key
		/// URI-escaped. The body is built with String.Format, where doubled braces produce literal
		/// JSON braces; originTypeName is "anyconnect" when _anyConnectVersion is set and "roaming"
		/// otherwise.
		/// </summary>
		private bool CreateRoamingProfile(OrgInfoData orgData, out string responseMessage)
		{
			string postApiUrl = String.Format(
				"{0}organizations/{1}/roamingprofiles/?api-key={2}",
				Endpoint.ApiRoot,
				Uri.EscapeDataString(orgData.OrganizationId),
				Uri.EscapeDataString("<API_KEY>"));

			string originTypeName = "roaming";
			if (!String.IsNullOrEmpty(_anyConnectVersion))
			{
				originTypeName = "anyconnect";
			}

			string data = String.Format(
				"{{\"deviceKey\":\"{0}\", \"platform\":\"Windows\",\"userId\":\"{1}\",\"fingerprint\":\"{2}\",\"deviceId\":\"{3}\", \"originTypeName\":\"{4}\"}}",
				_deviceKeyProvider.GetDisplayName(), orgData.UserId, orgData.Fingerprint, _config.DeviceId, originTypeName
				);

			return _transport.SendWebPOST(postApiUrl, true, data, out responseMessage);
		}
	}
}
