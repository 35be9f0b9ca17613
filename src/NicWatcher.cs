/*
 * Tracks the machine's network interfaces, keeps a cached list split into ignored and used
 * adapters, and tells subscribers when that list may have changed. Address-change events and
 * registry changes on the TCP/IP Interfaces keys both go through CallbackHelper. It drops the
 * cache, re-enumerates through GetNics and GetNicsHelper, and wakes a dedicated notification
 * thread that calls each AdapterChangeEvent handler. GetNicsHelper also reads per-interface
 * registry values to decide whether the Pulse Secure client has taken over DNS; a flip in that
 * state opens a five-second gate that holds notifications back, and a second thread re-raises them
 * once it closes. Only one instance can exist at a time, guarded by a static lock; Start must run
 * for caching and notification to take effect, and Stop or Dispose tears them down.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.Collections.Generic;

namespace Core
{
    /// <summary>
    /// The NIC cache fields are changed under _lockObject, while _notifyPending and the
    /// notification thread's wake-up use _notifyLock; CallbackHelper and the delay thread release
    /// _lockObject before taking _notifyLock, and NotifyProc releases _notifyLock before it calls
    /// anything that takes _lockObject.
    /// </summary>
    public class NicWatcher : IDisposable, INicWatcher
    {
        
        /// <summary>
        /// Paths relative to HKEY_LOCAL_MACHINE, used with RegistryReader; GetNicsHelper appends a
        /// NIC Id and a backslash to reach one interface's subkey.
        /// </summary>
        private const string IPv4InterfacesRegKeyPath = @"SYSTEM\CurrentControlSet\services\Tcpip\Parameters\Interfaces\";
        private const string IPv6InterfacesRegKeyPath = @"SYSTEM\CurrentControlSet\services\TCPIP6\Parameters\Interfaces\";
        /// <summary>
        /// The same keys written with the hive name, in the form passed to
        /// RegistryWatcher.WatchRegKey in GetNics.
        /// </summary>
        private const string IPv4InterfacesRegKey = "HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\services\\Tcpip\\Parameters\\Interfaces\\";
        private const string IPv6InterfacesRegKey = "HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\services\\TCPIP6\\Parameters\\Interfaces\\";

        // singleton management
        private readonly static object s_singletonLock = new object();
        /// <summary>
        /// Set by the constructor and cleared by Dispose; while it is non-null, any further
        /// constructor call throws.
        /// </summary>
        private static NicWatcher s_singleton = null;

        /// <summary>
        /// Throws SystemException if another instance is live. The registry callback is wired here,
        /// but keys are only watched once GetNics builds the cache while started. The closing
        /// GetNics call runs before Start, so it goes straight to GetNicsHelper: nothing lands in
        /// _nics, but _nicsString and _prevNics become the baseline. Because _nicsString is still
        /// null at that point, a Pulse state found here opens no transition gate.
        /// </summary>
        public NicWatcher(ILogging log, INetworkAbstraction netAbstraction, bool supportPulse)
        {

            _supportPulse = supportPulse;

            lock (s_singletonLock)
            {
                if (s_singleton != null)
                {
                    throw new SystemException("AdapterHandler has already been initialized.");
                }

                _logger = new LogWrapper(log, "NicWatcher: ");
                _tlogger = null;
                _stopping = false;
                _netAbstraction = netAbstraction;

                _registryWatcher = new RegistryWatcher(log);
                _registryWatcher.KeyChangedEvent += new RegistryWatcher.RegistryKeyChangedDelegate(RegistryKeyChangeCallback);

                s_singleton = this;

                INetworkInterface[] ignoredNics;
                bool pulseInTransition;
                bool pulseIsActive;
                GetNics(out ignoredNics, out pulseIsActive, out pulseInTransition);
                _pulseIsActive = _supportPulse && pulseIsActive;
            }
        }

        public string VPNHostname
        {
            get;
            set;
        }
        
        /// <summary>
        /// Checks the registry on every call; the result is not cached.
        /// </summary>
        public bool PulseIsInstalled()
        {
            if (!_supportPulse)
            {
                return false;
            }
            return S_PulseIsInstalled();
        }

        /// <summary>
        /// Also true during the five-second gate after Pulse starts or stops, so a deactivating
        /// Pulse still reads as active until the gate closes.
        /// </summary>
        public bool PulseIsActive()
        {
            if (!_supportPulse)
            {
                return false;
            }
            lock (_lockObject)
            {
                return _pulseIsActive || PulseInTransition();
            }
        }

        public bool PulseInTransition()
        {
            if (!_supportPulse)
            {
                return false;
            }

            lock (_lockObject)
            {
                // The gate is a deadline: true while now is at or before _notificationGate. For
                // example, a Pulse flip at time T sets the gate to T plus five seconds, so calls
                // up to then return true.
                return _notificationGate.CompareTo(DateTime.Now) >= 0;
            }
        }

        /// <summary>
        /// Does nothing after the first call, since s_singleton is then null. The GetNicsHelper
        /// call refreshes the baseline and may send a telemetry record if the configuration
        /// changed. Stop then detaches the events and ends the notification thread, and clearing
        /// s_singleton lets a new instance be constructed.
        /// </summary>
        public void Dispose()
        {
            lock (s_singletonLock)
            {
                if (s_singleton != null)
                {
                    LogInfo("AdapterHandler Dispose");

                    INetworkInterface[] ignore;
                    bool p1, p2;
                    GetNicsHelper(out ignore, out p1, out p2);
                    Stop();

                    s_singleton = null;
                }
            }
        }

        /// <summary>
        /// Raised only from the notification thread, never from the thread that saw the change.
        /// </summary>
        public event AdapterChangeEventCallback AdapterChangeEvent;

        /// <summary>
        /// Each of these wrappers forwards to _logger with the same arguments; the null check skips
        /// logging when _logger was never assigned.
        /// </summary>
        private void LogError(string formatString, params object[] data)
        {
            if (_logger != null)
            {
                _logger.LogError(formatString, data);
            }
        }

        private void LogInfo(string formatString, params object[] data)
        {
            if (_logger != null)
            {
                _logger.LogInfo(formatString, data);
            }
        }

        private void LogDebug(string formatString, params object[] data)
        {
            if (_logger != null)
            {
                _logger.LogDebug(formatString, data);
            }
        }

        private void LogTrace(string formatString, params object[] data)
        {
            if (_logger != null)
            {
                _logger.LogTrace(formatString, data);
            }
        }

        private void LogVerbose(string formatString, params object[] data)
        {
            if (_logger != null)
            {
                _logger.LogVerbose(formatString, data);
            }
        }

        /// <summary>
        /// Returns early when already started. An address change that fires before the new thread
        /// reaches Monitor.Wait is kept in _notifyPending, so it is not lost. _started is set last,
        /// and GetNics bypasses the cache while it is false, so no cache is built before the
        /// registry watcher runs.
        /// </summary>
        public void Start()
        {
            if (_started)
            {
                return;
            }

            _stopping = false;
            _notifyThread = new Thread(new ParameterizedThreadStart(NotifyProc));
            _notifyThread.Start();

            NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(NetworkAddressChangedCallback);

            _registryWatcher.Start();

            _started = true;
        }

        /// <summary>
        /// Can run without a prior Start: removing a handler that was never added has no effect,
        /// and a freshly built delegate matches the subscribed one because delegate equality
        /// compares target and method. The notification thread is not joined, so Stop can return
        /// while a handler is still running; the thread exits at its next check of _stopping.
        /// </summary>
        public void Stop()
        {
            _started = false;
            _stopping = true;

            NetworkChange.NetworkAddressChanged -= new NetworkAddressChangedEventHandler(NetworkAddressChangedCallback);

            _registryWatcher.Stop();

            if (_notifyThread != null && _notifyThread.IsAlive)
            {
                // pulse the notify thread to wake it up (running its callbacks).
                // note that the running callbacks will see the _stopping flag and do nothing.
                lock (_notifyLock)
                {
                    Monitor.PulseAll(_notifyLock);
                }

                _notifyThread = null;
            }
            LogInfo("Stopped adapter handler");
        }

        /// <summary>
        /// When a logger is already held, the call only swaps it. GetNicsHelper hands a
        /// configuration record to _tlogger only when its NIC string differs from _nicsString, so a
        /// configuration unchanged since the last enumeration produces no record here.
        /// </summary>
        public void SetTelemetryLogger(TelemetryLogging tlogger)
        {
            lock (_lockObject)
            {
                if (_tlogger == null)
                {
                    // we only startup nic telemetry once, and once we have a telemetry logger configured
                    _tlogger = tlogger;
                    // call the GetNicsHelper method to create the NIC telemetry uploader if it's not already running
                    INetworkInterface[] ignore;
                    bool p1, p2;
                    GetNicsHelper(out ignore, out p1, out p2);
                }
                else
                {
                    _tlogger = tlogger;
                }
            }
        }

        private bool IsLaterThanNow(DateTime test)
        {
            if (DateTime.Compare(test, DateTime.Now) > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Body of the notification thread started by Start. Each pass waits on _notifyLock until a
        /// change is pending, then leaves that lock before calling handlers, so a handler can call
        /// GetNics without blocking the next change signal.
        /// </summary>
        private void NotifyProc(Object data)
        {
            LogDebug("AdapterHandler notification thread started");
            while (!_stopping)
            {
                lock (_notifyLock)
                {
                    // this thread waits to be notified about a NIC state change
                    for (bool hadException = false; !hadException; /* */)
                    {
                        try
                        {
                            LogTrace("waiting to notify...");
                            // Monitor.Wait only returns on a pulse, so a change signalled while
                            // this thread is running listeners, not waiting, is kept in
                            // _notifyPending and handled without waiting.
                            if (!_notifyPending)
                            {
                                Monitor.Wait(_notifyLock);
                            }
                            // Cleared under the lock, so several signals raised before this point
                            // collapse into one round of handler calls.
                            _notifyPending = false;
                            hadException = true;
                            LogTrace("about to notify");
                            break;
                        }
                        catch (SynchronizationLockException)
                        {
                            // continue
                        }
                        catch (ThreadInterruptedException)
                        {
                            // continue
                        }
                    }
                }
                // we are here because we were notified about a state change

                if (!_stopping)
                {
                    // During the gate nothing is sent; the delay thread in CallbackHelper sets
                    // _notifyPending when the gate closes, which brings this loop back for the
                    // held notification.
                    if (PulseInTransition())
                    {
                        // record, but do nothing
                        LogDebug("Pulse vpn is in transition; AdapterChangeEvent notifications are delayed");
                    }
                    else if (AdapterChangeEvent != null)
                    {
                        // see https://msdn.microsoft.com/en-us/library/w369ty8x.aspx
                        Delegate[] inlist = AdapterChangeEvent.GetInvocationList();
                        // Each handler is called on its own, so one that throws is logged and the
                        // rest still run.
                        foreach (Delegate d in inlist)
                        {
                            try
                            {
                                AdapterChangeEventCallback func = d as AdapterChangeEventCallback;
                                if (func != null)
                                {
                                    func();
                                }
                            }
                            catch (Exception ex)
                            {
                                LogError("Error in AdapterChangeEvent handler {0}: {1}", d.Method.Name, ex.Message);
                            }
                        }
                    }
                }
            }

            LogInfo("AdapterHandler notification thread complete");
        }

        /// <summary>
        /// Shared by both change sources. Under _lockObject it moves the cache into _prevNics,
        /// drops the registry watches and re-enumerates through GetNics, which rewatches the keys
        /// and rebuilds the cache when running. startDelayThread is true only when this
        /// re-enumeration opened the Pulse gate: for example, wasInTransition is false, then
        /// GetNicsHelper finds a new NameServerBackup value and reports pulseInTransition true.
        /// </summary>
        void CallbackHelper(bool fromRegistryChange, bool delayCallback)
        {
            bool startDelayThread = false;

            // update nic cache and determine if we should tell adapter change observers about the event
            lock (_lockObject)
            {
                NicUtils.NetworkChangedDateTime = DateTime.Now;
                if (_nics != null)
                {
                    _prevNics = _nics;
                }
                _ignoredNics = null;
                _nics = null;
                // Clearing the watches here and re-adding them on rebuild keeps _watchedKeys from
                // growing with each change.
                foreach (string key in _watchedKeys)
                {
                    _registryWatcher.StopWatchRegKey(key);
                }
                _watchedKeys.Clear();
                INetworkInterface[] ignore;
                bool pulseIsActive, pulseInTransition;

                // Read before GetNics because GetNicsHelper may open the gate; comparing the two
                // values separates a newly opened gate from one already running, so only the first
                // change of a transition starts the delay thread.
                bool wasInTransition = PulseInTransition();
                GetNics(out ignore, out pulseIsActive, out pulseInTransition);
                startDelayThread = !wasInTransition && pulseInTransition;
            }

            // pulse notify thread to wakeup - which will tell AdapterChangeEventHandler observers
            lock (_notifyLock)
            {
                if (startDelayThread)
                {
                    try
                    {
                        // Only one delay thread runs at a time; a change that arrives while it is
                        // alive relies on it to raise the notification when the gate closes.
                        if (_delayedNotificationThread == null || !_delayedNotificationThread.IsAlive)
                        {
                            _logger.LogInfo("launching delayed trigger thread for adapter change events");
                            _delayedNotificationThread = new Thread(() =>
                            {
                                bool done = false;
                                lock (_lockObject)
                                {
                                    while (!done && !_stopping)
                                    {
                                        // Monitor.Wait releases _lockObject for up to 100 ms
                                        // between checks, so GetNics and other readers are not
                                        // blocked while the gate is open; nothing in this class
                                        // pulses _lockObject, so this acts as a 100 ms poll.
                                        Monitor.Wait(_lockObject, 100);
                                        done = !PulseInTransition();
                                        if (done)
                                        {
                                            // Drops the cache built as the gate opened, so the
                                            // next GetNics enumerates the state after the
                                            // transition.
                                            InvalidateCache();
                                        }
                                    }
                                }
                                
                                // Also runs when the loop ended because of _stopping; the
                                // notification thread checks _stopping again and sends nothing.
                                lock (_notifyLock)
                                {
                                    _logger.LogInfo("raising delayed adapter change notification");
                                    _notifyPending = true;
                                    Monitor.PulseAll(_notifyLock);
                                }
                            });
                            _delayedNotificationThread.Start();
                        }
                    }
                    catch (Exception )
                    {
                        // delay a bit to prevent possible thread exhaustion
                        Thread.Sleep(5000);
                    }
                }
                // Signalled even when the gate has just opened; NotifyProc then sees
                // PulseInTransition and only logs, leaving the real notification to the delay
                // thread.
                _notifyPending = true;
                Monitor.PulseAll(_notifyLock);
            }
        }

        /// <summary>
        /// Address changes on any adapter land here with no filtering by interface.
        /// </summary>
        private void NetworkAddressChangedCallback(Object sender, EventArgs e)
        {
            LogTrace("network address change callback");
            CallbackHelper(false, _pulseIsActive);
        }

        /// <summary>
        /// Fires for either watched Interfaces key; the key name is not used, so both lead to a
        /// full rebuild.
        /// </summary>
        private void RegistryKeyChangeCallback(string changedKey)
        {
            LogTrace("network adapter settings changed");
            CallbackHelper(true, false);
        }

        // GetNicsHelper does no caching - this stuff is what's cached.
        private INetworkInterface[] GetNicsHelper(out INetworkInterface[] ignoredNics, out bool pulseIsActive, out bool pulseInTransition)
        {
            lock (_lockObject)
            {
                pulseInTransition = PulseInTransition();
                INetworkInterface[] goodNics = null;
                ignoredNics = new INetworkInterface[0];
                // Up to ten attempts with a 100 ms sleep after each failure, so at most about one
                // second of retrying.
                int numTries = 0;
                pulseIsActive = false;
                // Results of the two separate registry scans, compared after the loop.
                bool xpulseIsActive1 = false;
                bool xpulseIsActive2 = false;

                do
                {
                    try
                    {
                        var pulseInstalled = S_PulseIsInstalled();
                        INetworkInterface[] nics = _netAbstraction.GetAllNetworkInterfaces();
                        List<INetworkInterface> goodNicsList = new List<INetworkInterface>(nics.Length);
                        List<INetworkInterface> ignoredNicsList = new System.Collections.Generic.List<INetworkInterface>(nics.Length);

                        // detect pulse overloading dns by "hiding" the original nameserver into nameserverbackup
                        if (pulseInstalled)
                        {
                            foreach (INetworkInterface nic in nics)
                            {
                                // NameServerBackup is looked up under the interface's IPv4 key
                                // first, then its IPv6 key; finding it under either on any one NIC
                                // counts Pulse as active and ends the scan.
                                string ipregkey = String.Format("{0}{1}\\", IPv4InterfacesRegKeyPath, nic.Id);
                                string nameserverbackup = RegistryReader.GetRegString(RegistryReader.RegHive.HKEY_LOCAL_MACHINE, ipregkey, "NameServerBackup");
                                if (nameserverbackup == null)
                                {
                                    ipregkey = String.Format("{0}{1}\\", IPv6InterfacesRegKeyPath, nic.Id);
                                    nameserverbackup = RegistryReader.GetRegString(RegistryReader.RegHive.HKEY_LOCAL_MACHINE, ipregkey, "NameServerBackup");
                                }
                                if (nameserverbackup != null)
                                {
                                    xpulseIsActive1 = true;
                                    pulseIsActive = true;
                                    break;
                                }
                            }
                        }

                        // Ignore-list matching is by interface Id; with no list, every interface
                        // is kept.
                        foreach (INetworkInterface nic in nics)
                        {
                            if (_ignoreList != null && _ignoreList.Contains(nic.Id))
                            {
                                ignoredNicsList.Add(nic);
                            }
                            else
                            {
                                goodNicsList.Add(nic);
                            }
                        }

                        // detect "pulse overloading the DNS by 'hiding' the original nameserver into the nameserverbackup"
                        if (pulseInstalled)
                        {
                            // The same scan runs again after partitioning; if Pulse writes or
                            // removes the values between the two scans, only one flag is set, and
                            // the check below logs that case.
                            foreach (INetworkInterface nic in nics)
                            {
                                string ipregkey = String.Format("{0}{1}\\", IPv4InterfacesRegKeyPath, nic.Id);
                                string nameserverbackup = RegistryReader.GetRegString(RegistryReader.RegHive.HKEY_LOCAL_MACHINE, ipregkey, "NameServerBackup");
                                if (nameserverbackup == null)
                                {
                                    ipregkey = String.Format("{0}{1}\\", IPv6InterfacesRegKeyPath, nic.Id);
                                    nameserverbackup = RegistryReader.GetRegString(RegistryReader.RegHive.HKEY_LOCAL_MACHINE, ipregkey, "NameServerBackup");
                                }
                                if (nameserverbackup != null)
                                {
                                    xpulseIsActive2 = true;
                                    pulseIsActive = true;
                                    break;
                                }
                            }
                        }

                        goodNics = goodNicsList.ToArray();
                        ignoredNics = ignoredNicsList.ToArray();

                        // Leaves the retry loop after the first attempt that completes.
                        break;
                    }
                    catch (NetworkInformationException)
                    {
                        Thread.Sleep(100);
                    }
                } 
                while (++numTries < 10);

                // A mismatch means the registry changed between the scans; pulseIsActive is still
                // true, because either scan sets it.
                if (pulseIsActive && xpulseIsActive1 != xpulseIsActive2  )
                {
                    _logger.LogDebug("ran into the registry settings race condition on start/stop of pulse; it should be handled (please verify)");
                }

                // Example: the enumeration made during construction finds Pulse active while
                // _nicsString is still null, so _pulseIsActive is updated and no gate opens.
                // Later, once _nicsString holds a configuration, a flip sets the gate to now plus
                // five seconds and reports pulseInTransition true to the caller.
                if (_pulseIsActive != pulseIsActive)
                {
                    _pulseIsActive = _supportPulse && pulseIsActive;
                    if (_nicsString != null) // if this is the firt time _nicsod is set then it didn't actually transition
                    {
                        if (pulseIsActive)
                        {
                            _logger.LogInfo("Pulse vpn is activating; beginning 5 second transition period (suspending adapter change events)");
                        }
                        else
                        {
                            _logger.LogInfo("Pulse vpn is deactivating; beginning 5 second transition period (suspending adapter change events)");
                        }
                        _notificationGate = DateTime.Now.AddSeconds(5.0);
                        pulseInTransition = true;
                    }
                }

                // generate hermes telemetry if necessary
                if (goodNics != null)
                {
                    NetworkConfigTelemetry cfg = new NetworkConfigTelemetry(_logger, goodNics);
                    // Unchanged configuration string: the earlier array is handed back, so callers
                    // see the same reference and skip change handling; ignoredNics is still the
                    // freshly built array.
                    if (_prevNics != null && cfg.nicString == _nicsString)
                    {
                        goodNics = _prevNics;
                    }
                    else
                    {
                        // The previous string is null on the first enumeration.
                        string diff = NetworkConfigTelemetry.GenerateVerboseDiff(cfg.nicString, _nicsString);
                        if (_tlogger != null)
                        {
                            _tlogger.Log(cfg.ToString(diff));
                        }

                        if (!String.IsNullOrEmpty(_nicsString))
                        {
                            LogDebug("network change - old: {0}", _nicsString);
                        }
                        if (!String.IsNullOrEmpty(cfg.nicString))
                        {
                            LogDebug("network change - new: {0}", cfg.nicString);
                        }
                        if (!String.IsNullOrEmpty(diff))
                        {
                            LogDebug("network change - diff: {0}", diff);
                        }

                        // The new configuration becomes the baseline for the next comparison.
                        _nicsString = cfg.nicString;
                        _prevNics = goodNics;

                        _logger.LogTrace("enumerating system network interfaces...");
                        LogTrace("enumerating system network interfaces...");

                        foreach (INetworkInterface interf in goodNics)
                        {
                            LogTrace("nic enumeration: nic Id: '{0}', Name: '{1}', Description: '{2}', interface type: {3}", interf.Id, interf.Name, interf.Description, interf.NetworkInterfaceType);
                        }

                        // PulseIsActive takes _lockObject again; Monitor locks are reentrant, so
                        // the thread already holding it does not block.
                        if(PulseIsActive())
                        {
                            LogTrace("note: Pulse vpn is active or is in transition");
                        }
                    }
                }

                return goodNics;
            }
        }
        
        /// <summary>
        /// Keeps the last list in _prevNics so the next rebuild in GetNics can compare against it;
        /// the registry watches stay in place.
        /// </summary>
        public void InvalidateCache()
        {
            // save the current nic state
            lock (_lockObject)
            {
                if (_nics != null)
                {
                    _prevNics = _nics;
                }
                _ignoredNics = null;
                _nics = null;
            }
        }

        /// <summary>
        /// Discards the two Pulse flags.
        /// </summary>
        public INetworkInterface[] GetNics(out INetworkInterface[] ignoredNics)
        {
            bool pulseIsActive, pulseInTransition;
            return GetNics(out ignoredNics, out pulseIsActive, out pulseInTransition);
        }

        /// <summary>
        /// Serves the cached lists only when started, when the registry watcher is alive and when
        /// no Pulse gate is open; otherwise it enumerates afresh on each call and stores nothing in
        /// _nics. A cache miss watches both Interfaces keys, so a later settings change clears the
        /// cache through RegistryKeyChangeCallback.
        /// </summary>
        public INetworkInterface[] GetNics(out INetworkInterface[] ignoredNics, out bool pulseIsActive, out bool pulseInTransition)
        {
            pulseIsActive = false;
            if (!_started || !_registryWatcher.IsAlive)
            {
                LogDebug("NIC cache system not running, getting all NICs without using cache.");
                return GetNicsHelper(out ignoredNics, out pulseIsActive, out pulseInTransition);
            }

            if (PulseInTransition())
            {
                LogDebug("pulse is in transition, getting all NICs without using cache.");
                return GetNicsHelper(out ignoredNics, out pulseIsActive, out pulseInTransition);
            }

            INetworkInterface[] nics, prevNics;
            bool newNics;

            lock (_lockObject)
            {
                pulseInTransition = PulseInTransition();
                pulseIsActive = _pulseIsActive;
                // Read before the rebuild, which moves _prevNics on to a changed list.
                prevNics = _prevNics;

                // newNics records a rebuild so the Umbrella check can run after the lock is
                // released.
                if ((newNics = (_nics == null)))
                {
                    string key = NicWatcher.IPv4InterfacesRegKey;
                    // A key is added to _watchedKeys only when its watch succeeded, so
                    // CallbackHelper stops only watches that exist.
                    if (_registryWatcher.WatchRegKey(key))
                    {
                        _watchedKeys.Add(key);
                    }
                    key = NicWatcher.IPv6InterfacesRegKey;
                    if (_registryWatcher.WatchRegKey(key))
                    {
                        _watchedKeys.Add(key);
                    }
                    INetworkInterface[] inics;
                    _nics = GetNicsHelper(out inics, out pulseIsActive, out pulseInTransition);
                    _ignoredNics = inics;
                }
                
                ignoredNics = _ignoredNics;
                nics = _nics;
            }

            if(newNics)
            {
                LogTrace("Updated NIC cache with {0} NICs", nics.Length);
                // Reference comparison: GetNicsHelper returns the earlier array when nothing
                // changed, so an identical configuration skips EmitUmbrellaRecords. On the first
                // rebuild after construction, prevNics holds the constructor's baseline.
                if(nics != prevNics)
                {
                    EmitUmbrellaRecords(prevNics, nics);
                }
            }

            return nics;
        }

        /// <summary>
        /// Compares the first interface whose Description is "Umbrella" in the old and new lists.
        /// If it appears, an up record carrying its Description, Id and VPNHostname is sent, but
        /// only when VPNHostname is set; if it disappears, a down record is sent; if it is in both
        /// or neither, nothing is sent. A null list counts as having no such interface.
        /// </summary>
        void EmitUmbrellaRecords(INetworkInterface[] prevNics, INetworkInterface[] nics)
        {
            LogTrace("EmitUmbrellaRecords enter");
            INetworkInterface prevNic = null;
            INetworkInterface nic = null;
            if(prevNics != null)
            {
                foreach (var n in prevNics)
                {
                    if (n.Description == "Umbrella")
                    {
                        prevNic = n;
                        break;
                    }
                }
            }
            if(nics != null)
            {
                foreach(var n in nics)
                {
                    if(n.Description == "Umbrella")
                    {
                        nic = n;
                        break;
                    }
                }
            }

            if (prevNic == null && nic != null)
            {
                // emit up record
                if (!String.IsNullOrEmpty(VPNHostname))
                {
                    _tlogger.Log(new HermesUpTelemetry(nic.Description, nic.Id, VPNHostname).ToString());
                }

            }
            else if (prevNic != null && nic == null)
            {
                // call down record
                _tlogger.Log(new HermesDownTelemetry().ToString());
            }
            
        }

        /// <summary>
        /// Copies the IDs into a new set before taking the lock, dropping duplicates; null removes
        /// the ignore list. The cache is dropped without moving it to _prevNics, so the next
        /// rebuild compares against whatever _prevNics already holds.
        /// </summary>
        public void SetIgnoreList(IEnumerable<string> nicsToIgnore)
        {
            HashSet<string> ignoreList = null;
            if (nicsToIgnore != null)
            {
                ignoreList = new HashSet<string>();
                foreach (string nicId in nicsToIgnore)
                {
                    ignoreList.Add(nicId);
                }
            }
            lock (_lockObject)
            {
                _ignoreList = ignoreList;
                _nics = null;
                _ignoredNics = null;
            }
        }

        /// <summary>
        /// Returns null when no list is set, else a copy. Copying outside the lock works because
        /// SetIgnoreList always installs a new set and never changes one already stored.
        /// </summary>
        public List<string> GetIgnoreList()
        {
            HashSet<string> ignoreList = null;
            lock (_lockObject)
            {
                ignoreList = _ignoreList;
            }

            List<string> strlist = null;
            if (ignoreList != null)
            {
                strlist = new List<string>();
                foreach (var item in ignoreList)
                {
                    strlist.Add(item);
                }
            }

            return strlist;
        }

        /// <summary>
        /// Looks for the key in the 32-bit registry view, then in the 64-bit view, and closes any
        /// handle it opened; returns true if either open succeeded.
        /// </summary>
        private static bool S_PulseIsInstalled()
        {
            UIntPtr pulseKey = RegistryReader.OpenRegKey32(RegistryReader.RegHive.HKEY_LOCAL_MACHINE, "SOFTWARE\\Pulse Secure", false);
            if (UIntPtr.Zero == pulseKey)
            {
                pulseKey = RegistryReader.OpenRegKey64(RegistryReader.RegHive.HKEY_LOCAL_MACHINE, "SOFTWARE\\Pulse Secure", false);
            }
            if (UIntPtr.Zero != pulseKey)
            {
                RegistryReader.RegCloseKey(pulseKey);
            }
            return UIntPtr.Zero != pulseKey;
        }

        private readonly ILogging _logger = null;
        private TelemetryLogging _tlogger = null;

        /// <summary>
        /// Lists served by GetNics; null means the next cached read must rebuild.
        /// </summary>
        private INetworkInterface[] _nics = null;
        private INetworkInterface[] _ignoredNics = null;
        
        /// <summary>
        /// Configuration string from the last successful enumeration; it stays null until then, and
        /// that is what keeps the first Pulse detection from opening the gate.
        /// </summary>
        private string _nicsString = null;

        private HashSet<String> _ignoreList = null;

        private Thread _notifyThread = null;
        /// <summary>
        /// Last list handed out; GetNicsHelper returns this same array when the configuration
        /// string is unchanged.
        /// </summary>
        private INetworkInterface[] _prevNics = null;
        
        private readonly RegistryWatcher _registryWatcher;
        /// <summary>
        /// volatile because Start, Stop, GetNics and the notification and delay threads read these
        /// without a lock.
        /// </summary>
        private volatile bool _started = false;
        private volatile bool _stopping = false;

        // synchronization
        private readonly object _lockObject = new object();

        /// <summary>
        /// Keys currently watched through _registryWatcher; changed only under _lockObject.
        /// </summary>
        private readonly List<String> _watchedKeys = new List<string>();

        // network monitoring
        private readonly INetworkAbstraction _netAbstraction;

        // pulse detection
        private readonly bool _supportPulse;
        /// <summary>
        /// volatile because NetworkAddressChangedCallback reads it without taking the lock.
        /// </summary>
        private volatile bool _pulseIsActive = false;

        private const string PulseName = "Pulse Secure";
        private const string PulseDescription = "Juniper Networks Virtual Adapter";
        private readonly object _notifyLock = new object();
        /// <summary>
        /// Guarded by _notifyLock; each change signal sets it, and NotifyProc clears it when it
        /// takes the work.
        /// </summary>
        private bool _notifyPending = false;
        /// <summary>
        /// The delay thread started in CallbackHelper; a new one is started only when none is
        /// alive.
        /// </summary>
        private Thread _delayedNotificationThread = null;
        private DateTime _notificationGate = DateTime.Now; // not gated until a gate is specified

    }
}
