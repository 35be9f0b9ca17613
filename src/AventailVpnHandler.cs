/*
 * Keeps a VPN client's per-connection registry rules in step with local DNS redirection. Start
 * reads the connection subkeys under HKEY_LOCAL_MACHINE from both the 64-bit and the 32-bit
 * registry view. It passes their names to the NIC watcher as interfaces to ignore and subscribes
 * to the NIC manager's redirection events. Just before redirection moves from the default
 * resolvers to localhost, each connection's StaticRules key gets one exclusion value per parsable
 * backup resolver. When redirection is back on default, or a switch to localhost fails, every
 * value carrying the rule prefix is deleted again. Start and Stop both clear leftover rules, and
 * adapter changes refresh the ignore list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Core
{
    public class AventailVpnHandler
    {
        private readonly ILogging _logger;
        private readonly INicWatcher _nicwatcher;
        private readonly INicManager _nicManager;
        private readonly IDnsProtection _dnsProtection;

        /// <summary>
        /// Connection subkey names last passed to the NIC watcher. AdapterChangeEvent_Callback
        /// compares new reads against this array, so the ignore list is only reset when the names
        /// differ.
        /// </summary>
        private string[] _knownConnectionGuids;

        /// <summary>
        /// Relative to HKEY_LOCAL_MACHINE. Each subkey is one connection, and its StaticRules child
        /// holds the rule values.
        /// </summary>
        private const String AventailConnectionsKeyPath = "SOFTWARE\\Aventail VPN Client\\Connections";
        /// <summary>
        /// Every rule value this class writes starts with this prefix. Deletion matches only this
        /// prefix, so other values in StaticRules are left alone.
        /// </summary>
        private const String RuleValueNamePrefix = "CalranexUmbrella-";

        public AventailVpnHandler(ILogging logger, IDnsProtection dnsProt, INicManager nicManager, INicWatcher nicWatcher)
        {
            _logger = logger;
            _nicwatcher = nicWatcher;
            _nicManager = nicManager;
            _dnsProtection = dnsProt;
            // Stays true until Start has attached all handlers.
            IsStopped = true;
            _knownConnectionGuids = new string[] { };
        }

        public void Start()
        {
            _nicwatcher.AdapterChangeEvent += new AdapterChangeEventCallback(AdapterChangeEvent_Callback);
            var guids = GetConnectionGuids();
            _knownConnectionGuids = guids;
            // When no connections are found, the watcher's ignore list is not touched here.
            if (_knownConnectionGuids.Length > 0)
            {
                _logger.LogInfo("Aventail VPN manager - setting interfaces to ignore: [{0}]", String.Join(", ", guids));
                _nicwatcher.SetIgnoreList(guids);
            }
            _nicManager.BeforeRedirectionChangeEvent += new BeforeRedirectionChangeCallback(BeforeRedirectionChange_Callback);
            _nicManager.RedirectionChangeAppliedEvent += new RedirectionChangeAppliedCallback(RedirectionChangeApplied_Callback);
            _nicManager.RedirectionChangeFailedEvent += new RedirectionChangeFailedCallback(RedirectionChangeFailed_Callback);
            // The flag is cleared only after every handler is attached and the ignore list is set.
            IsStopped = false;

            // make sure that no exceptions are present from last run
            RemoveExceptions();
        }

        public void Stop()
        {
            // IsStopped is set first, the adapter handler added in Start is removed and the ignore
            // list is cleared.
            IsStopped = true;
            _nicwatcher.AdapterChangeEvent -= new AdapterChangeEventCallback(AdapterChangeEvent_Callback);
            _nicwatcher.SetIgnoreList(null);
            _nicManager.BeforeRedirectionChangeEvent -= new BeforeRedirectionChangeCallback(BeforeRedirectionChange_Callback);
            _nicManager.RedirectionChangeAppliedEvent -= new RedirectionChangeAppliedCallback(RedirectionChangeApplied_Callback);
            _nicManager.RedirectionChangeFailedEvent -= new RedirectionChangeFailedCallback(RedirectionChangeFailed_Callback);

            RemoveExceptions();
        }

        /// <summary>
        /// Only calls Stop. Removing a handler that is not attached does nothing in C#, so calling
        /// Dispose after Stop only repeats the rule cleanup.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }

        public bool IsStopped { get; private set; }

        /// <summary>
        /// Merges subkey names from both registry views into a set, so a connection visible in both
        /// views is listed once. A view whose key cannot be opened or enumerated is skipped, and if
        /// neither works the result is an empty array. The order of the returned names is the set's
        /// enumeration order.
        /// </summary>
        private String[] GetConnectionGuids()
        {
            // Each pass ORs one view flag into the read mask, so the same path is read once
            // through each view.
            var wow64viewFlags = new uint[] { 0x0100, 0x0200 }; // KEY_WOW64_64KEY, KEY_WOW64_32KEY
            var samAccessFlags = 0x20019u; // KEY_READ

            var keyGuids = new HashSet<String>();
            foreach(var wow64flag in wow64viewFlags) {
                var hkVkeysAventail = UIntPtr.Zero;
                var samAccess = samAccessFlags | wow64flag;
                var rv = Win32Registry.RegOpenKeyEx(Win32Registry.HKEY_LOCAL_MACHINE, AventailConnectionsKeyPath, 0, samAccess, out hkVkeysAventail);
                if (rv != 0) {
                    continue;
                }
                String[] subKeys;
                rv = Win32Registry.RegEnumSubKeys(hkVkeysAventail, out subKeys);
                // The key is closed before the result is checked, so the handle is released on
                // both the success path and the skip path.
                Win32Registry.RegCloseKey(hkVkeysAventail);
                if (rv != 0 || subKeys == null) {
                    continue;
                }

                foreach (var subKey in subKeys)
                {
                    keyGuids.Add(subKey);
                }
            }
            return keyGuids.ToArray();
        }

        /// <summary>
        /// The caller opens and closes the key handle. If listing the values fails, nothing is
        /// deleted. Otherwise each value whose name starts with the prefix is removed and all
        /// others stay.
        /// </summary>
        private void DeleteUmbrellaRules(UIntPtr staticRulesKey)
        {
            String[] values = null;
            var rv = Win32Registry.RegEnumValues(staticRulesKey, out values);
            if (rv != 0)
            {
                return;
            }

            foreach (var value in values)
            {
                if (value.StartsWith(RuleValueNamePrefix))
                {
                    Win32Registry.RegDeleteValue(staticRulesKey, value);
                }
            }

        }

        /// <summary>
        /// Names each rule prefix + nic id + 1-based index, for example "CalranexUmbrella-{id}-2"
        /// for the second resolver that parses. Entries that don't parse are skipped and don't use
        /// up an index.
        /// </summary>
        private void AddUmbrellaRules(UIntPtr staticRulesKey, NicDetails[] nicDefaults)
        {

            foreach (var nic in nicDefaults)
            {
                var count = 0;
                foreach (var resolver in nic.GetBackupResolverDnsList())
                {
                    IPAddress address;
                    if (IPAddress.TryParse(resolver, out address))
                    {
                        count += 1;
                        var ruleName = String.Format("{0}{1}-{2}", RuleValueNamePrefix, nic.id, count.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        var avRuleValue = "EXCLUDE_HOSTNAME="+address.ToString();
                        Win32Registry.RegSetStringValue(staticRulesKey, ruleName, avRuleValue);
                    }
                }
            }
        }

        /// <summary>
        /// Needs write access. For each view it walks every connection subkey and opens StaticRules
        /// with RegCreateKeyEx, which also creates the key when it is missing. It deletes the old
        /// prefixed values before adding new ones, so repeated calls replace the rules instead of
        /// piling them up. A subkey whose StaticRules cannot be opened is skipped. The flag only
        /// limits the log line to once per call.
        /// </summary>
        private void ApplyExceptions(NicDetails[] nicDefaults)
        {
            var rulesBackedUp = false;
            var wow64viewFlags = new uint[] { 0x0100, 0x0200 }; // KEY_WOW64_64KEY, KEY_WOW64_32KEY
            var samAccessFlags = 0xF003Fu; // KEY_ALL_ACCESS

            foreach (var wow64flag in wow64viewFlags)
            {
                var samAccess = samAccessFlags | wow64flag;
                var hkVkeysAventail = UIntPtr.Zero;
                var rv = Win32Registry.RegOpenKeyEx(Win32Registry.HKEY_LOCAL_MACHINE, AventailConnectionsKeyPath, 0, samAccess, out hkVkeysAventail);
                if (rv != 0) 
                {
                    continue;
                }
                String[] subKeys;
                rv = Win32Registry.RegEnumSubKeys(hkVkeysAventail, out subKeys);
                // Closed before moving on, because the handle is otherwise only released at the
                // end of the loop body.
                if (rv != 0)
                {
                    Win32Registry.RegCloseKey(hkVkeysAventail);
                    continue;
                }

                if (!rulesBackedUp)
                {
                    _logger.LogInfo("applying Umbrella exceptions to Aventail VPN...");
                    rulesBackedUp = true;
                }

                foreach (var subKey in subKeys)
                {
                    var subkeyPath = subKey + "\\StaticRules";
                    UIntPtr staticRulesKey = UIntPtr.Zero;
                    var disposition = (uint)0;
                    rv = Win32Registry.RegCreateKeyEx(hkVkeysAventail, subkeyPath, 0, null, 0, samAccess, System.IntPtr.Zero, out staticRulesKey, out disposition);
                    if (rv == 0)
                    {
                        DeleteUmbrellaRules(staticRulesKey);
                        AddUmbrellaRules(staticRulesKey, nicDefaults);
                        Win32Registry.RegCloseKey(staticRulesKey);
                    }
                }

                Win32Registry.RegCloseKey(hkVkeysAventail);
            }
        }

        /// <summary>
        /// Works like ApplyExceptions but only deletes. It opens StaticRules with RegOpenKeyEx, so
        /// a connection without that key is skipped and nothing is created.
        /// </summary>
        private void RemoveExceptions()
        {
            var rulesRestored = false;
            var wow64viewFlags = new uint[] { 0x0100, 0x0200 }; // KEY_WOW64_64KEY, KEY_WOW64_32KEY
            var samAccessFlags = 0xF003Fu; // KEY_ALL_ACCESS

            foreach (var wow64flag in wow64viewFlags)
            {
                var samAccess = samAccessFlags | wow64flag;
                var hkVkeysAventail = UIntPtr.Zero;
                var rv = Win32Registry.RegOpenKeyEx(Win32Registry.HKEY_LOCAL_MACHINE, AventailConnectionsKeyPath, 0, samAccess, out hkVkeysAventail);
                if (rv != 0)
                {
                    continue;
                }
                String[] subKeys;
                rv = Win32Registry.RegEnumSubKeys(hkVkeysAventail, out subKeys);
                if (rv != 0) 
                {
                    Win32Registry.RegCloseKey(hkVkeysAventail);
                    continue;
                }

                if (!rulesRestored)
                {
                    _logger.LogInfo("removing Umbrella exceptions from Aventail VPN...");
                    rulesRestored = true;
                }

                foreach (var subKey in subKeys)
                {
                    var subkeyPath = subKey + "\\StaticRules";
                    UIntPtr staticRulesKey = UIntPtr.Zero;
                    rv = Win32Registry.RegOpenKeyEx(hkVkeysAventail, subkeyPath, 0, samAccess, out staticRulesKey);
                    if (rv == 0)
                    {
                        DeleteUmbrellaRules(staticRulesKey);
                        Win32Registry.RegCloseKey(staticRulesKey);
                    }
                }

                Win32Registry.RegCloseKey(hkVkeysAventail);
            }
        }

        /// <summary>
        /// Rules are written before the switch takes effect, and only for the transition from
        /// default to localhost. The address family is not checked, so an IPv4 event and an IPv6
        /// event each rewrite the rules.
        /// </summary>
        private void BeforeRedirectionChange_Callback(AddressFamily af, DnsRedirectionChoice current, DnsRedirectionChoice desired, NicDetails[] nicDefaults)
        {
            if ((DnsRedirectionChoice.UseLocalhost == desired) && DnsRedirectionChoice.UseDefault == current)
            {
                ApplyExceptions(nicDefaults);
            }
        }

        /// <summary>
        /// Removal waits until the return to default has been applied. Any other pair of states
        /// leaves the rules in place.
        /// </summary>
        private void RedirectionChangeApplied_Callback(AddressFamily af, DnsRedirectionChoice previous, DnsRedirectionChoice current, NicDetails[] nicDefaults)
        {
            if ((DnsRedirectionChoice.UseDefault == current) && DnsRedirectionChoice.UseLocalhost == previous)
            {
                RemoveExceptions();
            }
        }

        /// <summary>
        /// A failed switch to localhost takes back the rules added just before the attempt,
        /// whatever the current state is.
        /// </summary>
        private void RedirectionChangeFailed_Callback(AddressFamily af, DnsRedirectionChoice current, DnsRedirectionChoice failed, NicDetails[] nicDefaults)
        {
            if (DnsRedirectionChoice.UseLocalhost == failed)
            {
                RemoveExceptions();
            }
        }

        /// <summary>
        /// Rereads the registry on every adapter event. SequenceEqual is order-sensitive, so the
        /// same names in a different order also count as a change and reset the ignore list.
        /// </summary>
        public void AdapterChangeEvent_Callback()
        {
            var guids = GetConnectionGuids();
            if (!guids.SequenceEqual(_knownConnectionGuids))
            {
                _knownConnectionGuids = guids;
                _logger.LogInfo("Aventail VPN manager - updating interfaces to ignore: [{0}]", String.Join(", ", guids));
                _nicwatcher.SetIgnoreList(guids);
            }
        }
    }
}
