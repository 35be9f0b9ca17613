/*
 * Tracks, separately for IPv4 and IPv6, whether DNS is redirected to a local resolver, and passes
 * every change to the VPN client through one callback, ChangeDnsRedirection. EnsureNicState and
 * RestoreNicDefaults decide the choice. They gather the stored per-adapter defaults, raise the
 * before, applied and failed events, and call the private NotifyStartDnsRedirection or
 * NotifyStopDnsRedirection. SetDnsCryptProxyDetails and SetDnsCryptProxyStopped edit the same
 * per-family working details (pids, resolvers, whitelist). Every sending path compares the working
 * details with a copy of the last sent request and with a failure flag, and skips the callback
 * when the request is unchanged and the last call succeeded. Adapter lists come from the NIC
 * watcher and stored defaults come from NicDefaultsStore.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;

namespace Core
{
    class AnyConnectNicManager : INicManager
    {
        /// <summary>
        /// Receives every redirection request; the code treats a return value of 0 as success and
        /// any other value as failure.
        /// </summary>
        private IAnyConnectAPICallback _callback;
        /// <summary>
        /// Only GetUnifiedDnsSuffixList takes this lock; the redirection state below is read and
        /// written without it.
        /// </summary>
        private readonly object _lockObject = new object();

        private INetworkAbstraction _net;
        private bool _supportIPv4;
        private bool _supportIPv6;
        private readonly int v1;
        private readonly int v2;

        private ILogging _logging;

        private INicWatcher _nicWatcher;

        private string _workingDirectory;

        /** defaults */
        private readonly NicDefaultsStore _defaultsStore;

        /// <summary>
        /// Working IPv4 request that the setters change in place; it is compared with
        /// _lastIpv4Details before any callback is made.
        /// </summary>
        private AnyConnectDnsRedirectionDetails _ipv4Details;
        private AnyConnectDnsRedirectionDetails _ipv6Details;
        /// <summary>
        /// Copy of the last IPv4 request handed to the callback, taken just before the call, so a
        /// failed call still updates it; null until the first send.
        /// </summary>
        AnyConnectDnsRedirectionDetails _lastIpv4Details;
        AnyConnectDnsRedirectionDetails _lastIpv6Details;
        /// <summary>
        /// True when the last IPv4 callback returned nonzero; it makes the next request go out even
        /// if it equals the last one.
        /// </summary>
        volatile bool _previousIPv4RedirectionFailed;
        volatile bool _previousIPv6RedirectionFailed;

        /// <summary>
        /// Choice that was last applied successfully for each family; only the success branches of
        /// EnsureNicState and RestoreNicDefaults change it.
        /// </summary>
        private DnsRedirectionChoice _choiceV4;
        private DnsRedirectionChoice _choiceV6;

        ///
        /// Typically this will look like this:
        ///   { OldRedirectionChoice, NewRedirectionChoice, NicThatWasUsedForSettings }
        ///
        /// The values NewRedirectionChoice and NicThatWasUsedForSettings may be null in the following cases:
        ///   * sending defaults to AnyConnect due to BeforeRedirectionChangeCallback will have NewRedirectionChoice = UseDefault
        ///   * sending defaults to AnyConnect without the preceding redirect update won't send any NicThatWasUsedForSettings (because this code is on the path to sending defaults)
        public event BeforeRedirectionChangeCallback BeforeRedirectionChangeEvent;
        public event RedirectionChangeAppliedCallback RedirectionChangeAppliedEvent;
        public event RedirectionChangeFailedCallback RedirectionChangeFailedEvent;
        #region Public interface

        public bool PulseIsActive()
        {
            return _nicWatcher.PulseIsActive();
        }

        public bool PulseInTransition()
        {
            return _nicWatcher.PulseInTransition();
        }

        /// <summary>
        /// Both families start at UseDefault with no last request recorded; the redirection state
        /// is only in memory and is not restored from the working directory here.
        /// </summary>
        public AnyConnectNicManager(ILogging _logging, INetworkAbstraction networkAbstraction, NicWatcher nicWatcher,
            string workingDirectory, bool supportIPv4, bool supportIPv6, int v1, int v2, IAnyConnectAPICallback callback)
        {
            // The parameter named _logging hides the field, so the field is reached through this;
            // the other uses of _logging in this constructor mean the unwrapped parameter.
            this._logging = new LogWrapper(_logging, "Nic Manager: ");
            _net               = networkAbstraction;
            _nicWatcher        = nicWatcher;
            _workingDirectory  = workingDirectory;
            _supportIPv4       = supportIPv4;
            _supportIPv6       = supportIPv6;
            this.v1            = v1;
            this.v2            = v2;
            _callback          = callback;
            _choiceV4          = DnsRedirectionChoice.UseDefault;
            _choiceV6          = DnsRedirectionChoice.UseDefault;
            _previousIPv4RedirectionFailed = false;
            _previousIPv6RedirectionFailed = false;
            _lastIpv4Details   = null;
            _lastIpv6Details   = null;
            _ipv4Details       = new AnyConnectDnsRedirectionDetails();
            _ipv6Details       = new AnyConnectDnsRedirectionDetails();
            // The defaults store gets the caller's logger without the "Nic Manager: " prefix,
            // because the parameter hides the field here.
            _defaultsStore = new NicDefaultsStore(_logging, workingDirectory, _net, nicWatcher, supportIPv4, supportIPv6);
        }

        /// <summary>
        /// Any family other than IPv4 or IPv6 reports UseDefault, so callers cannot tell an
        /// unsupported family from one that is not redirected.
        /// </summary>
        public DnsRedirectionChoice GetCurrentRedirectionChoice(AddressFamily af)
        {
            if (af == AddressFamily.InterNetwork)
            {
                return _choiceV4;
            }
            else if (af == AddressFamily.InterNetworkV6)
            {
                return _choiceV6;
            }
            else
            {
                return DnsRedirectionChoice.UseDefault;
            }
        }

        /// <summary>
        /// someNicsWereIgnored is true only when the watcher hands back a non-null, non-empty
        /// ignored array; ignored adapters are never part of the result.
        /// </summary>
        public List<NicInfo> BuildActiveNicInfos(AddressFamily af, out bool someNicsWereIgnored)
        {
            INetworkInterface[] ignoredNics = null;
            INetworkInterface[] realNics = _nicWatcher.GetNics(out ignoredNics);
            someNicsWereIgnored = ignoredNics != null && ignoredNics.Length > 0;
            return BuildNicInfos(realNics, af);
        }

        /// <summary>
        /// Produces one NicInfo per adapter that passes the active filter for af, in filtered
        /// order; an empty result means no active adapters for that family.
        /// </summary>
        public List<NicInfo> BuildNicInfos(INetworkInterface[] nics, AddressFamily af)
        {
            INetworkInterface[] activeNics = NicUtils.FilterForActiveNics(nics, af);
            List<NicInfo> nicInfos = new List<NicInfo>(activeNics.Length);
            foreach (INetworkInterface nic in activeNics)
            {
                var nicInfo = new NicInfo
                {
                    details = new NicDetails(_logging, _net, nic, af),
                    unicastAddresses = NicUtils.GetUnicastAddresses(nic, af)
                };
                nicInfos.Add(nicInfo);
            }
            return nicInfos;
        }

        /// <summary>
        /// Enforce network interface configuration
        /// </summary>
        /// <param name="af"></param>
        /// <returns>true if success, false otherwise</returns>
        public bool EnsureNicState(AddressFamily af, DnsRedirectionChoice choice, out bool foundWeirdNics)
        {
            // The caller's flag starts false and nothing in this method changes it.
            foundWeirdNics = false;

            DnsRedirectionChoice previousChoice = GetCurrentRedirectionChoice(af);
            NicDetails[] nicDetails = null;

            // Adapter details are gathered only when the choice really changes and some event has
            // a subscriber; otherwise nicDetails stays null, yet the applied or failed event below
            // can still fire with a null array.
            var notifyOnRedirectionStateChange = previousChoice != choice && (RedirectionChangeAppliedEvent != null || BeforeRedirectionChangeEvent != null || RedirectionChangeFailedEvent != null);

            if (notifyOnRedirectionStateChange)
            {
                INetworkInterface[] ignoredNics0;
                // Adapters without stored defaults are dropped, so nicDetails can be shorter than
                // the active list, or empty but not null.
                INetworkInterface[] allNics0 = NicUtils.FilterForActiveNics(_nicWatcher.GetNics(out ignoredNics0), af);
                List<NicDetails> allNicDetails = new List<NicDetails>(allNics0.Length);
                foreach (var ifc in allNics0)
                {
                    var details = GetNicDefaults(af, ifc.Id);
                    if (details != null)
                    {
                        allNicDetails.Add(details);
                    }
                }

                nicDetails = allNicDetails.ToArray();

                if (BeforeRedirectionChangeEvent != null)
                {
                    // The before event is always told UseDefault as the new choice, whatever
                    // choice was requested.
                    BeforeRedirectionChangeEvent(af, previousChoice, DnsRedirectionChoice.UseDefault, nicDetails);
                }
            }

            // Keeps the old choice, because previousChoice is reused below to hold the new one.
            DnsRedirectionChoice previousDnsRedirectionChoice = previousChoice;
            bool succeeded = false;

            // A choice other than UseDefault or UseLocalhost, such as Unknown, sends nothing and
            // leaves succeeded false, so the failed event fires and the stored choice stays as it
            // was.
            if (choice == DnsRedirectionChoice.UseDefault)
            {
                succeeded = NotifyStopDnsRedirection(af);
            }
            else if (choice == DnsRedirectionChoice.UseLocalhost)
            {
                // This fails without calling the callback when no proxy pid is registered for af,
                // so SetDnsCryptProxyDetails must come first.
                succeeded = NotifyStartDnsRedirection(af);
            }

            if (succeeded)
            {
                if (AddressFamily.InterNetwork == af)
                {
                    _choiceV4 = choice;
                }
                else if (AddressFamily.InterNetworkV6 == af)
                {
                    _choiceV6 = choice;
                }

                // From here previousChoice holds the newly stored choice, so the applied event
                // receives (old, new).
                previousChoice = GetCurrentRedirectionChoice(af);

                if (RedirectionChangeAppliedEvent != null)
                {
                    RedirectionChangeAppliedEvent(af, previousDnsRedirectionChoice, previousChoice, nicDetails);
                }
            }
            else if (RedirectionChangeFailedEvent != null)
            {
                // The stored choice is unchanged on failure, so the event receives the current
                // choice and the requested one.
                RedirectionChangeFailedEvent(af, previousChoice, choice, nicDetails);
            }

            return succeeded;
        }

        /// <summary>
        /// Returns ids of active adapters the watcher accepts; ignoredIds lists only those ignored
        /// adapters that are also active for af, both in filter order.
        /// </summary>
        public List<string> GetActiveNicIds(AddressFamily af, out List<string> ignoredIds)
        {
            INetworkInterface[] ignoredNics;
            INetworkInterface[] filteredNics = NicUtils.FilterForActiveNics(GetAllNics(out ignoredNics), af);
            // extraIgnoredNics holds the active NICs among those the watcher ignores.
            INetworkInterface[] extraIgnoredNics = NicUtils.FilterForActiveNics(ignoredNics, af);

            List<string> ids = new List<string>(filteredNics.Length);
            foreach (var ifc in filteredNics)
            {
                ids.Add(ifc.Id);
            }

            ignoredIds = new List<string>(extraIgnoredNics.Length);
            foreach (var ifc in extraIgnoredNics)
            {
                ignoredIds.Add(ifc.Id);
            }

            return ids;
        }

        public INetworkInterface[] GetAllNics(out INetworkInterface[] ignoredNics)
        {
            return _nicWatcher.GetNics(out ignoredNics);
        }

        /// <summary>
        /// Gets the DNS server configured for the given adapter (originally configured by the user), null if not available
        /// </summary>
        /// <param name="id"></param>
        public NicDetails GetNicDefaults(AddressFamily af, string id)
        {
            // An unsupported family gives null, the same as an adapter with no stored defaults,
            // and the collectors above skip it.
            if (AddressFamily.InterNetwork == af)
            {
                return _defaultsStore.GetNicDefaultsV4(id);
            }
            else if (AddressFamily.InterNetworkV6 == af)
            {
                return _defaultsStore.GetNicDefaultsV6(id);
            }
            return null;
        }

        /// <summary>
        /// Get the DNS suffix list for the known updated interfaces
        /// </summary>
        /// <returns>List of DNS suffxies</returns>
        public List<string> GetUnifiedDnsSuffixList(IEnumerable<INetworkInterface> nics)
        {
            // Calls are serialized so concurrent callers never reach the network layer's
            // suffix-list logic at the same time.
            lock (_lockObject)
            {
                return _net.GetUnifiedDnsSuffixList(_logging, nics);
            }
        }

        public void InvalidatedDNSSuffixListCache()
        {
            _net.InvalidatedDNSSuffixListCache();
        }

        /// <returns>true if successful</returns>
        /// <param name="af"></param>
        public bool RestoreNicDefaults(AddressFamily af)
        {
            // Unlike EnsureNicState, the gate compares against UseDefault, so restoring when the
            // stored choice is already UseDefault gathers no details and raises no event at all.
            DnsRedirectionChoice previousChoice = GetCurrentRedirectionChoice(af);
            NicDetails[] nicDetails = null;
            var notifyOnRedirectionStateChange = previousChoice != DnsRedirectionChoice.UseDefault && (RedirectionChangeAppliedEvent != null || BeforeRedirectionChangeEvent != null || RedirectionChangeFailedEvent != null);

            if (notifyOnRedirectionStateChange)
            {
                INetworkInterface[] ignoredNics0;
                INetworkInterface[] allNics0 = NicUtils.FilterForActiveNics(_nicWatcher.GetNics(out ignoredNics0), af);
                List<NicDetails> allNicDetails = new List<NicDetails>(allNics0.Length);
                foreach (var ifc in allNics0)
                {
                    var details = GetNicDefaults(af, ifc.Id);
                    if (details != null)
                    {
                        allNicDetails.Add(details);
                    }
                }

                nicDetails = allNicDetails.ToArray();

                if (BeforeRedirectionChangeEvent != null)
                {
                    BeforeRedirectionChangeEvent(af, previousChoice, DnsRedirectionChoice.UseDefault, nicDetails);
                }
            }

            DnsRedirectionChoice previousDnsRedirectionChoice = previousChoice;
            // Stop is always requested, but when the last stop succeeded with identical details it
            // returns true without calling the callback.
            bool succeeded = NotifyStopDnsRedirection(af);

            if (succeeded)
            {
                // An unsupported family never gets here, because NotifyStopDnsRedirection returns
                // false for it.
                if (AddressFamily.InterNetwork == af)
                {
                    _choiceV4 = DnsRedirectionChoice.UseDefault;
                }
                else if (AddressFamily.InterNetworkV6 == af)
                {
                    _choiceV6 = DnsRedirectionChoice.UseDefault;
                }
            }

            // in case we've specified nicDetails, we should report the event
            if (nicDetails != null)
            {
                if (succeeded)
                {
                    previousChoice = DnsRedirectionChoice.UseDefault;
                    if (RedirectionChangeAppliedEvent != null)
                    {
                        RedirectionChangeAppliedEvent(af, previousDnsRedirectionChoice, previousChoice, nicDetails);
                    }
                }
                else if (RedirectionChangeFailedEvent != null)
                {
                    RedirectionChangeFailedEvent(af, previousChoice, DnsRedirectionChoice.UseDefault, nicDetails);
                }
            }

            return succeeded;
        }

        public void RestoreNicDefaults(string nicId, bool force) { }
        public void RestoreNicDefaults(string nicId, bool force, AddressFamily af) { }

        #endregion

        #region Implementation; general and AddressFamilly-specific, but subject to locking and therefore not to be called from outside this class

        /// <summary>
        /// Clears only the redirect flag and keeps the pids, whitelist and resolvers in the working
        /// details. The callback, however, gets empty whitelist and resolver arrays; for example,
        /// after a start with pid 1234 it sends (false, [], [1234], []).
        /// </summary>
        private bool NotifyStopDnsRedirection(AddressFamily af)
        {
            if (AddressFamily.InterNetwork == af)
            {
                _ipv4Details.redirect = false;
                // The comparison covers the kept whitelist and resolvers too, so a stop after they
                // changed is sent again even though the callback ignores them.
                if (_ipv4Details.Equals(_lastIpv4Details) && !_previousIPv4RedirectionFailed) // don't do anything if request is same as before (and successful)
                {
                    return true;
                }

                _logging.LogInfo("notifying AnyConnect to stop dns redirction for IPv4");
                // The copy is taken before the call, so after a failure the matching request is
                // resent only because of the failure flag.
                _lastIpv4Details = _ipv4Details.Copy();
                int rc =
                _callback.ChangeDnsRedirection
                (
                    af
                  , false
                  , new string[0]
                  , _ipv4Details.ignorePids.ToArray()
                  , new string[0]
                );
                if (rc != 0)
                {
                    _logging.LogError("failed to disable dns redirection for IPv4; error code {0}", rc);
                }
                else
                {
                    _logging.LogTrace("disabled dns redirection for IPv4");
                }

                // Records the outcome so that a failed stop is retried on the next identical
                // request instead of being skipped.
                _previousIPv4RedirectionFailed = (rc != 0);
                return rc == 0;
            }
            else if (AddressFamily.InterNetworkV6 == af)
            {
                _ipv6Details.redirect = false;
                if (_ipv6Details.Equals(_lastIpv6Details) && !_previousIPv6RedirectionFailed) // don't do anything if request is same as before (and successful)
                {
                    return true;
                }

                _logging.LogInfo("notifying AnyConnect to stop dns redirction for IPv6");
                _lastIpv6Details = _ipv6Details.Copy();
                int rc =
                _callback.ChangeDnsRedirection
                (
                    af
                  , false
                  , new string[0]
                  , _ipv6Details.ignorePids.ToArray()
                  , new string[0]
                );
                if (rc != 0)
                {
                    _logging.LogError("failed to disable dns redirection for IPv6; error code {0}", rc);
                }
                else
                {
                    _logging.LogTrace("disabled dns redirection for IPv6");
                }

                _previousIPv6RedirectionFailed = (rc != 0);
                return rc == 0;
            }
            else
            {
                // An unsupported family logs an error and returns false, which both public callers
                // report as a failed change.
                _logging.LogError("unsupported AddressFamily: {0}", af);
            }
            return false;
        }

        /// <summary>
        /// Formats a pid list for the debug log; for example, [1234, 5678] gives "[1234,5678]" and
        /// an empty list gives "[]".
        /// </summary>
        private static string ToLogString(List<uint> array)
        {
            var builder = new StringBuilder();
            builder.Append('[');
            bool first = true;
            foreach (uint x in array)
            {
                if (!first)
                {
                    builder.Append(',');
                }
                else
                {
                    first = false;
                }
                builder.Append(x);
            }
            builder.Append(']');
            return builder.ToString();
        }

        /// <summary>
        /// The same format for strings, with no quoting or escaping, so a value containing a comma
        /// cannot be told apart in the log.
        /// </summary>
        private static string ToLogString(List<string> array)
        {
            var builder = new StringBuilder();
            builder.Append('[');
            bool first = true;
            foreach (string x in array)
            {
                if (!first)
                {
                    builder.Append(',');
                }
                else
                {
                    first = false;
                }
                builder.Append(x);
            }
            builder.Append(']');
            return builder.ToString();
        }

        /// <summary>
        /// rc starts nonzero, but every supported branch overwrites it or returns first, so only
        /// the unsupported-family path leaves it unused.
        /// </summary>
        private bool NotifyStartDnsRedirection(AddressFamily af)
        {
            int rc = 1;
            if (AddressFamily.InterNetwork == af)
            {
                // With no pid to ignore, redirection is refused before the redirect flag is set,
                // so the working details keep redirect false.
                if (_ipv4Details.ignorePids.Count == 0)
                {
                    return false;
                }

                _ipv4Details.redirect = true;
                // The redirect flag is set before the comparison, so a start following a
                // successful identical start is a no-op that reports success.
                if (_ipv4Details.Equals(_lastIpv4Details) && !_previousIPv4RedirectionFailed) // don't do anything if request is same as before (and successful)
                {
                    return true;
                }

                _logging.LogInfo("notifying AnyConnect to start dns redirction for IPv4 (or updating redirect configuration)");
                // The log line shows the pids and the whitelist but not the resolvers that are
                // also sent.
                _logging.LogDebug("ipv4 redirection config: redirect: {0}; pids: {1}; whitelist: {2}", true, ToLogString(_ipv4Details.ignorePids), ToLogString(_ipv4Details.whitelist));

                // The snapshot is taken before the call, as in the stop path, so the failure flag
                // alone forces a retry.
                _lastIpv4Details = _ipv4Details.Copy();
                rc =
                _callback.ChangeDnsRedirection
                    (
                        af
                        , true
                        , _ipv4Details.whitelist.ToArray()
                        , _ipv4Details.ignorePids.ToArray()
                        , _ipv4Details.resolvers.ToArray()
                    );

                if (rc != 0)
                {
                    _logging.LogError("failed to redirect dns for IPv4; error code {0}", rc);
                }
                else
                {
                    _logging.LogTrace("started or modified dns redirection for IPv4");
                }

                _previousIPv4RedirectionFailed = (rc != 0);
                return rc == 0;
            }
            else if (AddressFamily.InterNetworkV6 == af)
            {
                // Same guard as IPv4: a family with no registered pid cannot be redirected.
                if (_ipv6Details.ignorePids.Count == 0)
                {
                    return false;
                }
                _ipv6Details.redirect = true;
                if (_ipv6Details.Equals(_lastIpv6Details) && !_previousIPv6RedirectionFailed) // don't do anything if request is same as before (and successful)
                {
                    return true;
                }

                _logging.LogInfo("notifying AnyConnect to start dns redirction for IPv6 (or updating redirect configuration)");
                _logging.LogDebug("ipv6 redirection config: redirect: {0}; pids: {1}; whitelist: {2}", true, ToLogString(_ipv6Details.ignorePids), ToLogString(_ipv6Details.whitelist));

                _lastIpv6Details = _ipv6Details.Copy();
                rc =
                _callback.ChangeDnsRedirection
                (
                    af
                    , true
                    , _ipv6Details.whitelist.ToArray()
                    , _ipv6Details.ignorePids.ToArray()
                    , _ipv6Details.resolvers.ToArray()
                );

                if (rc != 0)
                {
                    _logging.LogError("failed to redirect dns for IPv6; error code {0}", rc);
                }
                else
                {
                    _logging.LogTrace("started or modified dns redirection for IPv6");
                }
                _previousIPv6RedirectionFailed = (rc != 0);
                return rc == 0;
            }
            else
            {
                _logging.LogError("unsupported AddressFamily: {0}", af);
            }
            return false;
        }

        /// <summary>
        /// Clears the pids and the redirect flag but keeps the whitelist and resolvers, and sends
        /// all of them. The stored choice is not touched, so it can still read UseLocalhost; a
        /// later EnsureNicState(UseLocalhost) then raises no change notification, and
        /// NotifyStartDnsRedirection returns false because the pid list is empty.
        /// </summary>
        public bool SetDnsCryptProxyStopped(AddressFamily af)
        {
            if (AddressFamily.InterNetwork == af)
            {
                _ipv4Details.redirect = false;
                _ipv4Details.ignorePids.Clear();
                // Two stops in a row send once; the second matches the snapshot and returns true
                // unless the first one failed.
                if (_ipv4Details.Equals(_lastIpv4Details) && !_previousIPv4RedirectionFailed) // don't do anything if request is same as before (and successful)
                {
                    return true;
                }

                _lastIpv4Details = _ipv4Details.Copy();

                _logging.LogDebug("notifying AnyConnect that we're stopping IPv4 dnscrypt-proxy");
                var rc =
                _callback.ChangeDnsRedirection
                (
                    af
                    , _ipv4Details.redirect
                    , _ipv4Details.whitelist.ToArray()
                    , _ipv4Details.ignorePids.ToArray()
                    , _ipv4Details.resolvers.ToArray()
                );
                var status = rc == 0;
                _logging.LogDebug("notification {0}", status ? "succeeded" : "failed");
                _previousIPv4RedirectionFailed = !status;
                return status;
            }
            else if (AddressFamily.InterNetworkV6 == af)
            {
                _ipv6Details.redirect = false;
                _ipv6Details.ignorePids.Clear();
                if (_ipv6Details.Equals(_lastIpv6Details) && !_previousIPv6RedirectionFailed) // don't do anything if request is same as before (and successful)
                {
                    return true;
                }
                _lastIpv6Details = _ipv6Details.Copy();

                _logging.LogDebug("notifying AnyConnect that we're stopping IPv6 dnscrypt-proxy");
                var rc =
                _callback.ChangeDnsRedirection
                (
                    af
                  , _ipv6Details.redirect
                  , _ipv6Details.whitelist.ToArray()
                  , _ipv6Details.ignorePids.ToArray()
                  , _ipv6Details.resolvers.ToArray()
                );
                var status = rc == 0;
                _logging.LogDebug("notification {0}", status ? "succeeded" : "failed");
                _previousIPv6RedirectionFailed = !status;
                return status;
            }
            // Unlike the other per-family methods, an unsupported family returns true here.
            return true;
        }

        /// <summary>
        /// Notifies the VPN client about the dnscrypt-proxy lauch in general, and the pid in particular
        /// </summary>
        /// <param name="pid">pid of the dnscrypt-proxy instance to ignore</param>
        /// <param name="executionParams">dnscrypt-proxy parameters providing the resolvers and the whitelist</param>
        /// <param name="af"></param>
        public bool SetDnsCryptProxyDetails(AddressFamily af, UInt32 pid, DnsCryptProxy.ExecutionParameters executionParams)
        {
            // Flattens the resolvers of every resolvConfContent entry in order, skipping entries
            // that have none; the whitelist is built before the family check, even for a family
            // that then returns false.
            var resolvers = new List<string>();
            foreach (var bits in executionParams.resolvConfContent)
            {
                if (bits.resolvers.Length > 0)
                {
                    resolvers.AddRange(bits.resolvers);
                }
            }

            var whitelist = executionParams.BuildProxyWhitelist(_logging);

            if (AddressFamily.InterNetwork == af)
            {
                // Replaces the pid list with this single pid, so only the most recent pid is
                // ignored; the redirect flag is left alone, so an active redirection is updated in
                // place with redirect still true.
                _ipv4Details.ignorePids.Clear();
                _ipv4Details.ignorePids.Add(pid);
                _ipv4Details.resolvers.Clear();
                _ipv4Details.resolvers.AddRange(resolvers);
                _ipv4Details.whitelist.Clear();
                _ipv4Details.whitelist.AddRange(whitelist);

                // A restart with the same pid, resolvers and whitelist sends nothing, as long as
                // the last call succeeded.
                if (_ipv4Details.Equals(_lastIpv4Details) && !_previousIPv4RedirectionFailed) // don't do anything if request is same as before (and successful)
                {
                    return true;
                }

                _lastIpv4Details = _ipv4Details.Copy();

                _logging.LogDebug("notifying AnyConnect of a change to the IPv4 dnscrypt-proxy pid (new pid is {0})", pid);
                // This sends whatever redirect state is current, so before any start it registers
                // the pid with redirect false.
                var rc = _callback.ChangeDnsRedirection(af, _ipv4Details.redirect, _ipv4Details.whitelist.ToArray(), _ipv4Details.ignorePids.ToArray(), _ipv4Details.resolvers.ToArray());

                var status = rc == 0;
                _logging.LogDebug("notification {0}", status ? "succeeded" : "failed");
                _previousIPv4RedirectionFailed = !status;
                return status;
            }
            else if (AddressFamily.InterNetworkV6 == af)
            {
                // Same replacement for IPv6; the two families keep independent pid lists even when
                // the same pid is passed to both.
                _ipv6Details.ignorePids.Clear();
                _ipv6Details.ignorePids.Add(pid);
                _ipv6Details.resolvers.Clear();
                _ipv6Details.resolvers.AddRange(resolvers);
                _ipv6Details.whitelist.Clear();
                _ipv6Details.whitelist.AddRange(whitelist);

                if (_ipv6Details.Equals(_lastIpv6Details) && !_previousIPv6RedirectionFailed) // don't do anything if request is same as before (and successful)
                {
                    return true;
                }

                _lastIpv6Details = _ipv6Details.Copy();

                _logging.LogDebug("notifying AnyConnect of a change to the IPv6 dnscrypt-proxy pid (new pid is {0})", pid);
                var rc = _callback.ChangeDnsRedirection(af, _ipv6Details.redirect, _ipv6Details.whitelist.ToArray(), _ipv6Details.ignorePids.ToArray(), _ipv6Details.resolvers.ToArray());

                var status = rc == 0;
                _logging.LogDebug("notification {0}", status ? "succeeded" : "failed");
                _previousIPv6RedirectionFailed = !status;
                return status;
            }
            // An unsupported family changes no state and reports failure.
            return false;
        }


        public NicDefaultsStore GetNicDefaultsStore() { return null; }
        public static DnsRedirectionChoice GetRedirectionChoice(string id, AddressFamily af)
        {
            return DnsRedirectionChoice.Unknown;
        }

        /// <summary>
        /// The watcher cache is cleared before the defaults store refreshes; the result is the
        /// store's result alone.
        /// </summary>
        public bool UpdateNicCache()
        {
            _nicWatcher.InvalidateCache();
            return _defaultsStore.UpdateNicCache();
        }

        /// <summary>
        /// Restores IPv4 and then IPv6, discarding both results, so IPv6 is attempted even when
        /// IPv4 fails.
        /// </summary>
        public void FinalRestoreNicDefaults()
        {
            RestoreNicDefaults(AddressFamily.InterNetwork);
            RestoreNicDefaults(AddressFamily.InterNetworkV6);
        }

        #endregion
    }
}
