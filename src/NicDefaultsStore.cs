/*
 * Keeps per-adapter DNS defaults for IPv4 and IPv6 in two sets of in-memory maps. The standard set
 * is mirrored to PersistedNicDefaults.json in the working directory, and the pulse set is held
 * only in memory; each set has its own transient DNS addresses. The constructor loads the JSON
 * file, subscribes to the watcher's adapter change event and runs a first UpdateNicCache. Each
 * update asks the watcher for the live adapters, merges fresh details into the set its flags
 * select, queues a snapshot when the standard set changed, writes it after releasing the main lock
 * and notifies subscribers. Readers choose a set from the watcher's current pulse state, and code
 * needing both locks takes _lock before the queue lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;
using log4net;
using Core;
using log4net.Core;

namespace Core
{
    /// <summary>
    /// Owns the caches below; the public methods that read or change them do so under _lock, while
    /// the JSON file and the write queue are guarded by the queue object itself.
    /// </summary>
    public class NicDefaultsStore : IDisposable
    {
        /// <summary>
        /// Guards the four maps, the four transient sets and _pulseIsActive. Monitor locks are
        /// re-entrant, so RestoreNonPulseDefaultsIfNecessary can take it again while UpdateNicCache
        /// already holds it.
        /// </summary>
        private readonly object _lock = new object();
        private readonly INicWatcher _nicWatcher;
        private readonly ILogging _logger;
        /// <summary>
        /// Standard per-family maps from adapter id to its details. Each is null when its family is
        /// unsupported, and callers here check for that before use. Only these maps feed the
        /// snapshots written to the file.
        /// </summary>
        private readonly Dictionary<string, NicDetails> _cached4;
        private readonly Dictionary<string, NicDetails> _cached6;
        /// <summary>
        /// Pulse-mode counterparts, filled while the watcher reports a pending pulse or an active
        /// pulse timer; nothing in this class queues them for disk.
        /// </summary>
        private readonly Dictionary<string, NicDetails> _pulseCached4;
        private readonly Dictionary<string, NicDetails> _pulseCached6;
        /// <summary>
        /// Per-family DNS addresses recorded as transient during standard-mode updates; they are
        /// persisted next to the details and reloaded by the constructor.
        /// </summary>
        private readonly HashSet<string> _transientDnsAddresses4 = new HashSet<string>();
        private readonly HashSet<string> _transientDnsAddresses6 = new HashSet<string>();
        /// <summary>
        /// Transient addresses gathered in pulse mode, kept only in memory like the pulse maps.
        /// </summary>
        private readonly HashSet<string> _pulseTransientDnsAddresses4 = new HashSet<string>();
        private readonly HashSet<string> _pulseTransientDnsAddresses6 = new HashSet<string>();
        /// <summary>
        /// Snapshots waiting to be written to the JSON file; the queue object also serves as the
        /// lock that keeps this instance's file reads and writes from interleaving.
        /// </summary>
        private readonly Queue<PersistedNicDefaults> _pendingWritesToDisk = new Queue<PersistedNicDefaults>();
        private readonly string _persistedNicFilePath;
        private readonly INetworkAbstraction _net;
        /// <summary>
        /// Set from the watcher's pending flag on each UpdateNicCache pass, before the timer flag
        /// is merged in; the read paths ask the watcher for the pulse state instead of reading this
        /// field.
        /// </summary>
        private bool _pulseIsActive;

        /// <summary>
        /// With supportIPv4 or supportIPv6 false, the matching maps stay null and persisted entries
        /// of that family are not cached, although its transient addresses are still loaded. A null
        /// nicWatcher skips the subscription and the first refresh.
        /// </summary>
        public NicDefaultsStore(ILogging logger, string workingDirectory, INetworkAbstraction net, INicWatcher nicWatcher, bool supportIPv4, bool supportIPv6)
        {
            _logger = logger;
            _nicWatcher = nicWatcher;
            _net = net;
            _pulseIsActive = false;

            _cached4 = supportIPv4 ? new Dictionary<string, NicDetails>() : null;
            _cached6 = supportIPv6 ? new Dictionary<string, NicDetails>() : null;
            _pulseCached4 = supportIPv4 ? new Dictionary<string, NicDetails>() : null;
            _pulseCached6 = supportIPv6 ? new Dictionary<string, NicDetails>() : null;
            _persistedNicFilePath = Path.Combine(workingDirectory, "PersistedNicDefaults.json");

            // Subscription and the first refresh both happen inside this lock, so an adapter
            // change raised on another thread right after subscribing waits until loading and the
            // first refresh are done.
            lock (_lock)
            {
                var details4 = new Dictionary<string, NicDetails>();
                var details6 = new Dictionary<string, NicDetails>();

				// Same lock that WritePendingChanges takes, so reading the file cannot overlap a
				// write from this instance.
				lock (_pendingWritesToDisk)
				{
					// Fills the live transient sets directly, plus the two local maps; a missing
					// file leaves everything empty, and read errors are swallowed inside the
					// loader.
					ReadNicDetailsFromDisk(_persistedNicFilePath, ref _transientDnsAddresses4, ref _transientDnsAddresses6, ref details4, ref details6);
                }

                // The keys in details4 and details6 are unique because the loader built those maps
                // with Add, so these Add calls into the empty caches cannot collide.
                if (_cached4 != null)
                {
                    foreach (var kv in details4)
                    {
                        _cached4.Add(kv.Key, kv.Value);
                    }
                }
                if (_cached6 != null)
                {
                    foreach (var kv in details6)
                    {
                        _cached6.Add(kv.Key, kv.Value);
                    }
                }
                // Logs the raw loaded data through the local maps, so entries of an unsupported
                // family show up here even though they were not cached.
                LogNicDetails("initial persisted nic details", details4, details6, _transientDnsAddresses4, _transientDnsAddresses6);

                // The first refresh reconciles the loaded defaults with the adapters that are live
                // now, and it may queue and write a new file.
                if (_nicWatcher != null)
                {
                    _nicWatcher.AdapterChangeEvent += AdapterChange_Callback;
				    UpdateNicCache();
                }
            }
        }

        /// <summary>
        /// Removes the JSON file. File.Delete does not fail on a missing file, a missing directory
        /// is logged, and other I/O or permission exceptions reach the caller. The in-memory caches
        /// are untouched, so the next queued snapshot recreates the file.
        /// </summary>
        public void DestroyOldPresistantFile(ILogging logger)
        {
            try
            {
                File.Delete(_persistedNicFilePath);
            }
            catch (DirectoryNotFoundException e)
            {
                _logger.LogInfo("Exception occurred while deleting presistant nic file: {0}", e);
            }
        }

        /// <summary>
        /// Only detaches the adapter change handler; queued snapshots are not flushed and the
        /// caches stay readable.
        /// </summary>
        public void Dispose()
        {
            if (_nicWatcher != null)
            {
                _nicWatcher.AdapterChangeEvent -= AdapterChange_Callback;
            }
        }

        /// <summary>
        /// Serializes the given maps and sets in the same PersistedNicDefaults shape as the file
        /// and logs the result at debug level. The maps may be null but both sets must not be, and
        /// serialization errors are logged instead of thrown.
        /// </summary>
        protected void LogNicDetails(string msg, Dictionary<string, NicDetails> details4, Dictionary<string, NicDetails> details6, HashSet<string> transientDnsAddresses4, HashSet<string> transientDnsAddresses6)
        {
			var all = new List<NicDetails>();
			if (details4 != null)
			{
 				all.AddRange(details4.Values);
			}
			if (details6 != null)
			{
				all.AddRange(details6.Values);
			}
            var details = new PersistedNicDefaults() { transientDnsAddresses4 = transientDnsAddresses4.ToArray(), transientDnsAddresses6 = transientDnsAddresses6.ToArray(), details = all.ToArray() };
            try
            {
                var str = JSONHandler.Serialize(details);
                _logger.LogDebug("{0}: {1}", msg, str);
            }
            catch (Exception e)
            {
                _logger.LogError("Exception occurred while serializing nic defaults: {0}", e);
            }
        }

        /// <summary>
        /// Dispatches by address family; any other family gets new empty containers, never null.
        /// </summary>
        public Dictionary<string, NicDetails> GetNicDefaults(AddressFamily af, out HashSet<string> transientDnsAddresses)
        {
            if (af == AddressFamily.InterNetwork)
            {
                return GetNicDefaultsV4(out transientDnsAddresses);
            }
            else if (af == AddressFamily.InterNetworkV6)
            {
                return GetNicDefaultsV6(out transientDnsAddresses);
            }
            transientDnsAddresses = new HashSet<string>();
            return new Dictionary<string, NicDetails>();
        }

        /// <summary>
        /// Copies the pulse or the standard IPv4 state, chosen by the watcher's pulse flag at call
        /// time. The returned map, each NicDetails built by the copy constructor and the set are
        /// new objects. An unsupported family yields an empty map with the matching transient set.
        /// </summary>
        public Dictionary<string, NicDetails> GetNicDefaultsV4(out HashSet<string> transientDnsAddresses4)
        {
            Dictionary<string, NicDetails> map = new Dictionary<string, NicDetails>();
            lock (_lock)
            {
                // The choice and the copy both happen under _lock, so UpdateNicCache cannot change
                // the chosen maps mid-copy, though the watcher's state may switch right
                // afterwards.
                if (_nicWatcher.PulseIsActive())
                {
                    if (_pulseCached4 != null)
                    {
                        foreach (var kv in _pulseCached4)
                        {
                            map.Add(kv.Key, new NicDetails(kv.Value));
                        }
                    }
                    transientDnsAddresses4 = new HashSet<string>(_pulseTransientDnsAddresses4);
                }
                else
                {
                    if (_cached4 != null)
                    {
                        foreach (var kv in _cached4)
                        {
                            map.Add(kv.Key, new NicDetails(kv.Value));
                        }
                    }
                    transientDnsAddresses4 = new HashSet<string>(_transientDnsAddresses4);
                }
            }
            return map;
        }

        /// <summary>
        /// Same pattern as the IPv4 reader, applied to the IPv6 maps and transient set.
        /// </summary>
        public Dictionary<string, NicDetails> GetNicDefaultsV6(out HashSet<string> transientDnsAddresses)
        {
            Dictionary<string, NicDetails> map = new Dictionary<string, NicDetails>();
            lock (_lock)
            {
                if (_nicWatcher.PulseIsActive())
                {
                    if (_pulseCached6 != null)
                    {
                        foreach (var kv in _pulseCached6)
                        {
                            map.Add(kv.Key, new NicDetails(kv.Value));
                        }
                    }
                    transientDnsAddresses = new HashSet<string>(_pulseTransientDnsAddresses6);
                }
                else
                {
                    if (_cached6 != null)
                    {
                        foreach (var kv in _cached6)
                        {
                            map.Add(kv.Key, new NicDetails(kv.Value));
                        }
                    }
                    transientDnsAddresses = new HashSet<string>(_transientDnsAddresses6);
                }
            }
            return map;
        }

        /// <summary>
        /// Always reads the standard IPv4 state, whatever the pulse flag says, so callers see the
        /// maps that feed the file rather than the pulse-mode view.
        /// </summary>
        public Dictionary<string, NicDetails> GetRealNicDefaultsV4(out HashSet<string> transientDnsAddresses4)
        {
            Dictionary<string, NicDetails> map = new Dictionary<string, NicDetails>();
            lock (_lock)
            {
                if (_cached4 != null)
                {
                    foreach (var kv in _cached4)
                    {
                        map.Add(kv.Key, new NicDetails(kv.Value));
                    }
                }
                transientDnsAddresses4 = new HashSet<string>(_transientDnsAddresses4);
            }
            return map;
        }

        /// <summary>
        /// Standard-state IPv6 counterpart of GetRealNicDefaultsV4, also ignoring the pulse flag.
        /// </summary>
        public Dictionary<string, NicDetails> GetRealNicDefaultsV6(out HashSet<string> transientDnsAddresses)
        {
            Dictionary<string, NicDetails> map = new Dictionary<string, NicDetails>();
            lock (_lock)
            {
                if (_cached6 != null)
                {
                    foreach (var kv in _cached6)
                    {
                        map.Add(kv.Key, new NicDetails(kv.Value));
                    }
                }
                transientDnsAddresses = new HashSet<string>(_transientDnsAddresses6);
            }
            return map;
        }

        /// <summary>
        /// Unlike the bulk readers, this returns the cached NicDetails object itself, so a caller
        /// that changes it alters the cache outside _lock. While pulse is active only the pulse map
        /// is consulted, and a missing id gives null.
        /// </summary>
        public NicDetails GetNicDefaultsV4(string nicId)
        {
            lock (_lock)
            {
                if (_nicWatcher.PulseIsActive())
                {
                    if (_pulseCached4 != null && _pulseCached4.ContainsKey(nicId))
                    {
                        return _pulseCached4[nicId];
                    }
                }
                else if (_cached4 != null && _cached4.ContainsKey(nicId))
                {
                    return _cached4[nicId];
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the cached object itself. When pulse is active but the pulse map lacks the id,
        /// the combined condition falls through to the standard map, so an adapter known only from
        /// standard mode is still returned.
        /// </summary>
        public NicDetails GetNicDefaultsV6(string nicId)
        {
            lock (_lock)
            {
                if (_nicWatcher.PulseIsActive() && _pulseCached6 != null && _pulseCached6.ContainsKey(nicId))
                {
                    return _pulseCached6[nicId];
                }
                else if (_cached6 != null && _cached6.ContainsKey(nicId))
                {
                    return _cached6[nicId];
                }
            }
            return null;
        }

        /// <summary>
        /// Checks both families of the current mode by exact string. The same address written in
        /// another textual form, such as a differently compressed IPv6 form, is not matched.
        /// </summary>
        public bool IsTransientDnsAddress(string addr)
        {
            lock (_lock)
            {
                if (_nicWatcher.PulseIsActive())
                {
                    return (_pulseTransientDnsAddresses4.Contains(addr) || _pulseTransientDnsAddresses6.Contains(addr));
                }
                else
                {
                    return (_transientDnsAddresses4.Contains(addr) || _transientDnsAddresses6.Contains(addr));
                }
            }
        }

		/// <summary>
		/// Loads the JSON file into the passed sets and maps, and a null set turns off that
		/// family's transient addresses. Details go to the map of their address family; other
		/// families are ignored. Any failure, such as a repeated id or a null details array, stops
		/// the load where it is and is swallowed, leaving whatever was already added.
		/// </summary>
		private static void ReadNicDetailsFromDisk(string filePath, ref HashSet<string> transientDnsAddresses4,
            ref HashSet<string> transientDnsAddresses6,
            ref Dictionary<string, NicDetails> ipv4Details,
            ref Dictionary<string, NicDetails> ipv6Details)
        {
            // A missing file is the normal first-run case and leaves all the passed collections
            // untouched.
            if (!File.Exists(filePath))
            {
                return;
            }
            try
            {
                var contents = File.ReadAllText(filePath);
				// Read through the compat type, which carries both a combined
				// transientDnsAddresses list and the per-family arrays; either may be absent.
				var list = JSONHandler.Deserialize<PersistedNicDefaultsCompat>(contents);
                if (list.transientDnsAddresses != null)
                {
                    foreach (var addressStr in list.transientDnsAddresses)
                    {
                        IPAddress address;
                        // The string added is the text from the file, not the parsed address, so
                        // later exact-string lookups match the persisted form. Strings that do not
                        // parse as an address are skipped.
                        if (IPAddress.TryParse(addressStr, out address))
                        {
                            if (address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                if (transientDnsAddresses4 != null && !transientDnsAddresses4.Contains(addressStr))
                                {
                                    transientDnsAddresses4.Add(addressStr);
                                }
                            }
                            else if (address.AddressFamily == AddressFamily.InterNetworkV6)
                            {
                                if (transientDnsAddresses6 != null && !transientDnsAddresses6.Contains(addressStr))
                                {
                                    transientDnsAddresses6.Add(addressStr);
                                }
                            }
                        }
                    }
                }
                // Per-family arrays are unioned in as they stand, with no parsing or family check,
                // unlike the combined list above.
                if (transientDnsAddresses4 != null && list.transientDnsAddresses4 != null)
                {
                    transientDnsAddresses4.UnionWith(list.transientDnsAddresses4);
                }
                if (transientDnsAddresses6 != null && list.transientDnsAddresses6 != null)
                {
                    transientDnsAddresses6.UnionWith(list.transientDnsAddresses6);
                }
                // Dictionary.Add throws on a repeated id; that exception lands in the catch-all
                // below and ends the load at that entry.
                foreach (var details in list.details)
                {
                    if (details.addressFamily == AddressFamily.InterNetwork)
                    {
                        ipv4Details.Add(details.id, details);
                    }
                    else if (details.addressFamily == AddressFamily.InterNetworkV6)
                    {
                        ipv6Details.Add(details.id, details);
                    }
                }
            }
            catch (OutOfMemoryException)
            {
                // A file too large to read into memory is removed, so the next load finds no file
                // and starts empty; a failed delete is ignored.
                try
                {
                    File.Delete(filePath);
                }
                catch (Exception)
                {
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Raised only after an update that changed a cache; a forced update with no change does
        /// not raise it.
        /// </summary>
        public event NicDefaultsChangedEventDelegate NicDefaultsChangedEvent;
        public delegate void NicDefaultsChangedEventDelegate();
        /// <summary>
        /// Adapter changes always force a refresh, so a snapshot is built even when the merge finds
        /// nothing new, and outside pulse mode it is also queued and written.
        /// </summary>
        private void AdapterChange_Callback()
        {
            UpdateNicCache(true);
        }

        /// <summary>
        /// Unforced refresh: it returns true only when the merge changed a cache.
        /// </summary>
        public bool UpdateNicCache()
        {
            return UpdateNicCache(false);
		}

        /// <summary>
        /// Returns true when the merge changed the selected cache. A forced pass builds a snapshot
        /// even without changes and, outside pulse mode, queues it; it still returns false and
        /// raises no event in that case.
        /// </summary>
        public bool UpdateNicCache(bool force)
        {
            bool changed = false;
            lock (_lock)
            {
                INetworkInterface[] pulseNics;
                bool pending = false;
                bool pulseTimerActive = false;
                // The pending and pulseTimerActive flags decide below which set of caches receives
                // this pass, and the pulse adapters are merged with the regular ones.
                INetworkInterface[] nics = _nicWatcher.GetNics(out pulseNics, out pending, out pulseTimerActive);

                // Live DNS settings are checked for leftover pulse values only when no pulse is
                // pending and the watcher reports a transition.
                if (!pending && _nicWatcher.PulseInTransition())
                {
                    if (RestoreNonPulseDefaultsIfNecessary(nics))
                    {
                        _logger.LogInfo("nic dns settins were reset; skipping update of default store cache this time, waiting for next event");
                        // since NICDefaults are stored in their own file, and since we only changed the cached defaults so that they did not conflict
                        // with the doctor DoctorOnFire manager, then we can play back the cached values when we want to and the originals should be
                        // in effect until the doctor fixed the problem.  At that point however if the new nic watcher event that came in did so
                        // because the doctor reset the default nic settings, then the state would not change and we would never update the cached
                        // values.  Fortunately that new nic watcher event get's logged and then processed again in a couple of seconds, so this will
                        // pick up as expected.  One has to assume that the doctor just reset the nic dns settings to the customers defaults.
                        return false;
                    }
                }

                // Either a pending pulse or a running pulse timer routes this pass into the pulse
                // caches; _pulseIsActive keeps only the pending part.
                _pulseIsActive = pending;
                pending |= pulseTimerActive;

                // Both adapter lists go into one array, so details for the pulse adapters enter
                // whichever cache set was chosen, not only the pulse set.
                List<INetworkInterface> combined = new List<INetworkInterface>();
                combined.AddRange(nics);
                combined.AddRange(pulseNics);
                nics = combined.ToArray();
				var details4 = new List<NicDetails>();
                var details6 = new List<NicDetails>();

				// details4 and details6 come back through the out parameters, replacing the empty
				// lists created above.
				NicUtils.BuildActiveNicDetails(_logger, _net, nics, out details4, out details6);
                // Capacity hint for the snapshot list: the counts of the selected caches after
                // merging, before the redirection-choice filter.
                int sizeOfAllAdapters = 0;

                if (pending)
                {
                    _logger.LogInfo("nic defaults will be saved to the in-memory pulse cache");
                }
                else if (_pulseIsActive)
                {
                    _logger.LogInfo("nic defaults will be saved to the standard cache");
                }

                // From here on, cached4, cached6 and the two transient sets all refer to the pulse
                // collections or all to the standard ones, never a mix.
                var cached4 = pending ? _pulseCached4 : _cached4;
                var cached6 = pending ? _pulseCached6 : _cached6;
                var transientDnsAddresses4 = pending ? _pulseTransientDnsAddresses4 : _transientDnsAddresses4;
                var transientDnsAddresses6 = pending ? _pulseTransientDnsAddresses6 : _transientDnsAddresses6;

                if (cached4 != null)
                {
                    foreach (var details in details4)
                    {
                        bool isLocalHost;
                        if (details.UsesLocalHostAsDnsV4(out isLocalHost))
                        {
                            if (!isLocalHost)
                            {
                                foreach (var addr in details.dns)
                                {
                                    if ("127.0.0.1" == addr)
                                    {
                                        break;
                                    }
                                    if (!transientDnsAddresses4.Contains(addr))
                                    {
                                        changed = true;
                                        transientDnsAddresses4.Add(addr);
                                    }
                                }
                            }
                        }
                        // A new adapter is cached with its flagged localhost values removed. A
                        // localhost registry setting clears dnsReg and marks DNS as not static,
                        // and localhost in dns empties the dns list.
                        if (!cached4.ContainsKey(details.id))
                        {
                            _logger.LogDebug("{0} is not currently cached", details.id);
                            bool needToResetLocalHost;
                            if (details.UsesLocalHostAsDnsRegV4(out needToResetLocalHost))
                            {
                                details.dnsReg.Clear();
                                details.dnsIsStatic = false;
                            }
                            if (details.UsesLocalHostAsDnsV4(out needToResetLocalHost))
                            {
                                details.dns.Clear();
                            }
                            cached4.Add(details.id, details);
                            changed = true;
                        }
                        else
                        {
                            NicDetails.Difference diff;
                            var prev = cached4[details.id];
                            // A changed adapter is first merged with its cached entry and then
                            // compared again. Differences that consist only of localhost values, a
                            // lost DNS list or the name and description therefore do not replace
                            // the cache.
                            if (!details.Matches(prev, out diff))
                            {
                                // we detected a change

                                // preserve existing local host dns settings, because these basically have to be cached before the nic is changed
                                if (details.separator != prev.separator)
                                {
                                    // The cached separator is kept only when the incoming dnsReg
                                    // is shorter than the cached one; with an equal or longer
                                    // list, the incoming separator stays.
                                    if (details.dnsReg.Count < prev.dnsReg.Count)
                                    {
                                        // the separators do not match, but the counts do?  We cannot preserve a local host configuration in this way
                                        // so we cannot merge a localhost setting in.  Use the one that is coming in, though use the cache separator value
                                        // for writing.
                                        details.separator = prev.separator;
                                    }
                                }
                                bool needToResetLocalHost;
                                // A localhost registry setting is replaced by the cached dnsReg
                                // and static flag, keeping the previously cached defaults in
                                // place.
                                if (details.UsesLocalHostAsDnsRegV4(out needToResetLocalHost))
                                {
                                    details.dnsReg.Clear();
                                    details.dnsReg.AddRange(prev.dnsReg);
                                    details.dnsIsStatic = prev.dnsIsStatic;
                                }
                                // The && operator binds tighter than ||, so this reads as
                                // localhost in dns, or an empty incoming dns while the cache has
                                // entries. Example: incoming dns empty and two cached entries, so
                                // both cached entries are copied back.
                                if (details.UsesLocalHostAsDnsV4(out needToResetLocalHost) || (details.dns.Count == 0) && prev.dns.Count > 0)
                                {
                                    details.dns.Clear();
                                    details.dns.AddRange(prev.dns);
                                }
                                // Name and description always come from the cache, so a rename
                                // alone never counts as a change.
                                details.name = prev.name;
                                details.description = prev.description;
                                // This second comparison runs after merging; if only the preserved
                                // fields differed, the cached entry and the changed flag stay as
                                // they were.
                                if (!details.Matches(prev, out diff))
                                {
                                    cached4[details.id] = details;
                                    changed = true;
                                }
                            }
                        }
                    }
                    sizeOfAllAdapters += cached4.Count;
                }
                // Same merge for IPv6, using ::1 as the loopback marker in the transient scan.
                if (cached6 != null)
                {
                    foreach (var details in details6)
                    {
                        bool isLocalHost;
                        if (details.UsesLocalHostAsDnsV6(out isLocalHost))
                        {
                            if (!isLocalHost)
                            {
                                foreach (var addr in details.dns)
                                {
                                    if ("::1" == addr)
                                    {
                                        break;
                                    }
                                    if (!transientDnsAddresses6.Contains(addr))
                                    {
                                        changed = true;
                                        transientDnsAddresses6.Add(addr);
                                    }
                                }
                            }
                        }
                        if (!cached6.ContainsKey(details.id))
                        {
                            bool needToResetLocalHost;
                            if (details.UsesLocalHostAsDnsRegV6(out needToResetLocalHost))
                            {
                                details.dnsReg.Clear();
                                details.dnsIsStatic = false;
                            }
                            if (details.UsesLocalHostAsDnsV6(out needToResetLocalHost))
                            {
                                details.dns.Clear();
                            }
                            cached6.Add(details.id, details);
                            changed = true;
                        }
                        else
                        {
                            NicDetails.Difference diff;
                            var prev = cached6[details.id];
                            if (!details.Matches(prev, out diff))
                            {
                                // we detected a change

                                // preserve existing local host dns settings, because these basically have to be cached before the nic is changed
                                if (details.separator != prev.separator)
                                {
                                    if (details.dnsReg.Count < prev.dnsReg.Count)
                                    {
                                        // the separators do not match, but the counts do?  We cannot preserve a local host configuration in this way
                                        // so we cannot merge a localhost setting in.  Use the one that is coming in, though use the cache separator value
                                        // for writing.
                                        details.separator = prev.separator;
                                    }
                                }
                                bool needToResetLocalHost;
                                if (details.UsesLocalHostAsDnsRegV6(out needToResetLocalHost))
                                {
                                    details.dnsReg.Clear();
                                    details.dnsReg.AddRange(prev.dnsReg);
                                    details.dnsIsStatic = prev.dnsIsStatic;
                                }
                                if (details.UsesLocalHostAsDnsV6(out needToResetLocalHost) || (details.dns.Count == 0) && prev.dns.Count > 0)
                                {
                                    details.dns.Clear();
                                    details.dns.AddRange(prev.dns);
                                }
                                details.name = prev.name;
                                details.description = prev.description;
                                if (!details.Matches(prev, out diff))
                                {
                                    cached6[details.id] = details;
                                    changed = true;
                                }
                            }
                        }
                    }
                    sizeOfAllAdapters += cached6.Count;
                }
                // The snapshot holds only adapters whose redirection choice is not UseDefault,
                // plus the transient sets of the selected mode; the caches themselves keep every
                // adapter.
                if (changed || force)
                {
                    List<NicDetails> allDetails = new List<NicDetails>(sizeOfAllAdapters);
                    if (cached4 != null)
                    {
                        foreach (var kv in cached4)
                        {
                            if (AnyConnectNicManager.GetRedirectionChoice(kv.Key, AddressFamily.InterNetwork) != DnsRedirectionChoice.UseDefault)
                            {
                                allDetails.Add(kv.Value);
                            }
                        }
                    }
                    if (cached6 != null)
                    {
                        foreach (var kv in cached6)
                        {
                            if (AnyConnectNicManager.GetRedirectionChoice(kv.Key, AddressFamily.InterNetworkV6) != DnsRedirectionChoice.UseDefault)
                            {
                                allDetails.Add(kv.Value);
                            }
                        }
                    }
                    // The same object is logged and, in standard mode, queued, so the queued
                    // snapshot holds the arrays built here rather than the live collections.
                    var allCachedDetails = new PersistedNicDefaults()
                    {
                        details = allDetails.ToArray(),
                        transientDnsAddresses4 = transientDnsAddresses4.ToArray(),
                        transientDnsAddresses6 = transientDnsAddresses6.ToArray()
                    };

                    try
                    {
                        var str = JSONHandler.Serialize(allCachedDetails);
                        _logger.LogDebug("in-memory NicDefaultsStore {0} cache updated to: {1}", (pending ? "Pulse-active" : "standard"), str);
                    }
                    catch (Exception e)
                    {
                        _logger.LogWarn("exception while serializing the nic default store {0}", e.Message);
                    }
                    // A snapshot is queued only when the pass ran in standard mode and the watcher
                    // also reports no active pulse; pulse-mode snapshots are only logged.
                    if (!_nicWatcher.PulseIsActive() && !pending)
                    {
                        lock (_pendingWritesToDisk)
                        {
                            _pendingWritesToDisk.Enqueue(allCachedDetails);
                        }
                    }
                }
            }
            // Everything below runs after _lock is released, so file I/O and event handlers do not
            // hold up the readers.
            if (!changed && !force)
            {
                return false;
            }
            // Writes the oldest queued snapshot, if any; when the queue was empty before this
            // pass, that is the snapshot just queued.
            WritePendingChanges();
            // A forced pass with no changes stops here after the write and reports false.
            if (!changed)
            {
                return false;
            }
			// notify observers if any
			if (NicDefaultsChangedEvent == null)
			{
				return changed;
			}
			// Each handler is invoked on its own, so an exception in one is logged and the
			// remaining handlers still run.
			foreach (var listener in NicDefaultsChangedEvent.GetInvocationList())
			{
				try
				{
					var callback = listener as NicDefaultsChangedEventDelegate;
					if (callback != null)
					{
						callback();
					}
				}
				catch (Exception e)
				{
                    _logger.LogError("Error in the handler {0}: {1}", listener.Method.Name, e);
				}
			}
            return changed;
        }

        /// <summary>
        /// Queues and writes a snapshot of the standard caches, filtered by redirection choice as
        /// in UpdateNicCache, and raises no event. It does nothing while the watcher reports pulse
        /// active.
        /// </summary>
        public void UpdateNicDefaultsOnDisk()
        {
            if (_nicWatcher.PulseIsActive())
            {
                return;
            }

            lock (_lock)
            {

                // 10 is only the initial list capacity; the list grows as needed.
                List<NicDetails> allDetails = new List<NicDetails>(10);
                if (_cached4 != null)
                {
                    foreach (var kv in _cached4)
                    {
                        if (AnyConnectNicManager.GetRedirectionChoice(kv.Key, AddressFamily.InterNetwork) != DnsRedirectionChoice.UseDefault)
                        {
                            allDetails.Add(kv.Value);
                        }
                    }
                }
                if (_cached6 != null)
                {
                    foreach (var kv in _cached6)
                    {
                        if (AnyConnectNicManager.GetRedirectionChoice(kv.Key, AddressFamily.InterNetworkV6) != DnsRedirectionChoice.UseDefault)
                        {
                            allDetails.Add(kv.Value);
                        }
                    }
                }
                var details = new PersistedNicDefaults()
                {
                    details = allDetails.ToArray(),
                    transientDnsAddresses4 = _transientDnsAddresses4.ToArray(),
                    transientDnsAddresses6 = _transientDnsAddresses6.ToArray()
                };
                // Taken while still holding _lock, which keeps the lock order used elsewhere in
                // this class.
                lock (_pendingWritesToDisk)
                {
                    _pendingWritesToDisk.Enqueue(details);
                }
            }
            WritePendingChanges();
        }

        /// <summary>
        /// Dequeues and writes at most one snapshot per call, so when several are queued the file
        /// gets the oldest and the rest wait for later calls. File.WriteAllText replaces the whole
        /// file, and any exception is logged rather than thrown.
        /// </summary>
        private void WritePendingChanges()
        {
            lock (_pendingWritesToDisk)
            {
			    try
			    {
                    if (_pendingWritesToDisk.Count() > 0)
                    {
                        var changes = _pendingWritesToDisk.Dequeue();
                        var str = JSONHandler.Serialize(changes);
                        _logger.LogInfo("nic defaults settings changed");
                        _logger.LogDebug("persisted nic details updated to {0}", str);
                        File.WriteAllText(_persistedNicFilePath, str);
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError("Exception while persisting nic defaults: {0}", e);
                }
            }
        }

        /// <summary>
        /// For bootup, when we do not have any other way of restoring the cache, we must invoke a static method to do it, hence
        /// the weird static method
        /// </summary>
        public static Dictionary<string, NicDetails> LoadDefaultsV4(string directory, out HashSet<string> transientDnsAddresses)
        {
            // Reads the same file name that the instance uses. The IPv6 map and set are filled but
            // discarded, and a missing or unreadable file gives empty results.
            string file = Path.Combine(directory, "PersistedNicDefaults.json");
            transientDnsAddresses = new HashSet<string>();
            Dictionary<string, NicDetails> map4 = new Dictionary<string, NicDetails>();
            Dictionary<string, NicDetails> map6 = new Dictionary<string, NicDetails>();
            HashSet<string> transientDnsAddresses6 = new HashSet<string>();

            ReadNicDetailsFromDisk(file, ref transientDnsAddresses, ref transientDnsAddresses6, ref map4, ref map6);

            return map4;
        }

        /// <summary>
        /// For bootup, when we do not have any other way of restoring the cache, we must invoke a static method to do it, hence
        /// the weird static method
        /// </summary>
        public static Dictionary<string, NicDetails> LoadDefaultsV6(string directory, out HashSet<string> transientDnsAddresses)
        {
            // Same approach as LoadDefaultsV4 with the families swapped; the IPv4 map is also
            // filled and dropped, and only map6 is returned.
            string file = Path.Combine(directory, "PersistedNicDefaults.json");
            transientDnsAddresses = new HashSet<string>();
            Dictionary<string, NicDetails> map4 = new Dictionary<string, NicDetails>();
            Dictionary<string, NicDetails> map6 = new Dictionary<string, NicDetails>();
            HashSet<string> transientDnsAddresses4 = new HashSet<string>();
 
            // The out parameter takes the IPv6 transient addresses, passed in the second slot.
            // The IPv4 set is read into a local and discarded.
            ReadNicDetailsFromDisk(file, ref transientDnsAddresses4, ref transientDnsAddresses, ref map4, ref map6);

            return map6;
        }

        /// <summary>
        /// Pass-throughs to the watcher; they report its state at call time and ignore
        /// _pulseIsActive.
        /// </summary>
        public bool PulseIsActive()
        {
            return _nicWatcher.PulseIsActive();
        }

        public bool PulseInTransition()
        {
            return _nicWatcher.PulseInTransition();
        }

        /// <summary>
        /// Returns true if any DNS set call here reported success.
        /// </summary>
        private bool RestoreNonPulseDefaultsIfNecessary(INetworkInterface[] nics)
        {
            // Looks at each live adapter that has entries in both a pulse map and a standard map.
            // A current DNS address found in the pulse-cached dnsReg of its family means pulse
            // values are still applied. The standard dnsReg and separator are then written back
            // through SetDns4 or SetDns6. This is called from UpdateNicCache while _lock is held.
            bool needToReset = false;
            lock (_lock)
            {
                foreach (var nic in nics)
                {
                    bool resetNeededV4 = false;
                    bool resetNeededV6 = false;
                    NicDetails details4Pulse = null, details6Pulse = null, details4 = null, details6 = null;

                    // The cache of an unsupported family is null and gives no entry.
                    if (_pulseCached4 != null && _pulseCached4.ContainsKey(nic.Id))
                    {
                        details4Pulse = _pulseCached4[nic.Id];
                    }
                    if (_pulseCached6 != null && _pulseCached6.ContainsKey(nic.Id))
                    {
                        details6Pulse = _pulseCached6[nic.Id];
                    }

                    if (_cached4 != null && _cached4.ContainsKey(nic.Id))
                    {
                        details4 = _cached4[nic.Id];
                    }
                    if (_cached6 != null && _cached6.ContainsKey(nic.Id))
                    {
                        details6 = _cached6[nic.Id];
                    }

                    if (details4Pulse != null || details6Pulse != null)
                    {
                        // The family checks below also require both entries of that family, so
                        // details4 or details6 is non-null whenever its reset flag gets set.
                        if (details4 != null || details6 != null)
                        {
                            // Addresses are compared as IPAddress.ToString text against the cached
                            // strings; one match per family is enough, and once a flag is set,
                            // later addresses of that family skip the scan.
                            foreach (IPAddress addr in nic.GetIPProperties().DnsAddresses)
                            {
                                var addrStr = addr.ToString();
                                if (addr.AddressFamily == AddressFamily.InterNetwork)
                                {
                                    // an IPv4 address
                                    if (details4Pulse != null && details4 != null && !resetNeededV4)
                                    {
                                        foreach (var cachedAddr in details4Pulse.dnsReg)
                                        {
                                            if (addrStr == cachedAddr)
                                            {
                                                resetNeededV4 = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                                else if (addr.AddressFamily == AddressFamily.InterNetworkV6)
                                {
                                    if (details6Pulse != null && details6 != null && !resetNeededV6)
                                    {
                                        foreach (var cachedAddr in details6Pulse.dnsReg)
                                        {
                                            if (addrStr == cachedAddr)
                                            {
                                                resetNeededV6 = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }

                            if (resetNeededV4)
                            {
                                _logger.LogDebug("restoring pre-pulse IPv4 dns configuration to network interface {0} ({1})", details4.id, details4.name);
                                string gatewayAddress = string.Empty;
                                string gateway2Address = string.Empty;
                                // Gateways are looked up fresh for this adapter, and the list and
                                // the primary gateway are passed on to SetDns4 with the cached
                                // standard values.
                                var gatewayList = _net.GetGatewayAddresses(_logger, nic.Id, AddressFamily.InterNetwork, out gatewayAddress, out gateway2Address);
                                if (_net.SetDns4(_logger, nic.Id, nic.Name, gatewayAddress, details4.dnsReg.ToArray(), details4.separator, true, out _, gatewayList))
                                {
                                    // Only a successful set counts, so a failed restore lets
                                    // UpdateNicCache go on with the normal merge.
                                    needToReset = true;
                                }
                            }
                            if (resetNeededV6)
                            {
                                _logger.LogDebug("restoring pre-pulse IPv6 dns configuration to network interface {0} ({1})", details6.id, details6.name);
                                string gatewayAddress = string.Empty;
                                string gateway2Address = string.Empty;
                                var gatewayList = _net.GetGatewayAddresses(_logger, nic.Id, AddressFamily.InterNetworkV6, out gatewayAddress, out gateway2Address);
                                // Same restore for IPv6, using the standard IPv6 entry's dnsReg
                                // and separator.
                                if (_net.SetDns6(_logger, nic.Id, nic.Name, gatewayAddress, details6.dnsReg.ToArray(), details6.separator, true, out _, gatewayList))
                                {
                                    needToReset = true;
                                }
                            }
                        }
                    }
                }
            }
            return needToReset;
        }
    }
}
