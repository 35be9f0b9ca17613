/*
 * Windows network-adapter helpers that pick, filter and order interfaces and read or change their
 * DNS servers and gateways. Interfaces arrive as INetworkInterface wrappers, which Convert builds
 * from framework objects. FilterForActiveNics narrows them using IsFullNic, the virtual-machine
 * name check and a unicast-address test, and ApplyNetworkBindingOrder reorders them from the Tcpip
 * or Tcpip6 Linkage registry key. SetDns4 works through WMI and falls back to per-interface
 * registry values, while SetDns6 works through Netsh calls. The NameServer and NameServerBackup
 * values are written and read back by paired Set/Get methods that share one split-and-validate
 * parser. The only static state is a cached WMI adapter collection and two timestamps that decide
 * when TestIfHyperVAzureAdapter queries it again.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceModel.Web;
using System.Text;
using System.Text.RegularExpressions;

namespace Core
{
    public static class NicUtils
    {
        public const string LocalHostV4 = "127.0.0.1";
        public const string LocalHostV6 = "::1";
        /// <summary>
        /// TestIfHyperVAzureAdapter compares this with lastCheckedHyperVAzureManagementScope. A
        /// value at or after the last query time forces a fresh WMI adapter query. It is internal
        /// so other code in the assembly can record adapter changes here.
        /// </summary>
        static internal System.DateTime NetworkChangedDateTime = System.DateTime.MinValue;
        /// <summary>
        /// Set to DateTime.Now each time TestIfHyperVAzureAdapter refreshes queryCollection. It is
        /// never written anywhere else in this class.
        /// </summary>
        static private System.DateTime lastCheckedHyperVAzureManagementScope = System.DateTime.MinValue;

        #region helper classes for network utilty
        /// <summary>
        /// P/Invoke holder for the IP Helper function GetBestInterfaceEx. The function takes a
        /// serialized socket address and writes the index of the interface the routing table would
        /// use. It returns 0 (NO_ERROR) on success and a Win32 error code otherwise.
        /// </summary>
        static class NativeWin32
        {
            [DllImport("iphlpapi.dll", EntryPoint = "GetBestInterfaceEx")]
            public static extern uint GetBestInterfaceEx(byte[] destAddr, ref uint o_bestInterfaceIndex);
        }
        #endregion


        /// <summary>
        /// Finds the first nic in fromCollection whose Id equals forNicId. It returns that nic's
        /// gateway addresses of the requested family as strings and passes back its Description and
        /// Name. If no nic matches, the result is an empty list and both out strings stay empty.
        /// </summary>
        public static List<string> GetGatewayAddresses(ILogging logger, string forNicId, INetworkInterface[] fromCollection, AddressFamily forFamily, out string description, out string name)
        {
            List<string> r = new List<string>();
            description = string.Empty;
            name = string.Empty; 
            foreach (INetworkInterface nic in fromCollection)
            {
                if (nic.Id != forNicId)
                {
                    continue;
                }
                description = nic.Description;
                name = nic.Name;
                foreach (IGatewayIPAddressInformation address in nic.GetIPProperties().GatewayAddresses)
                {
                    if (address.Address.AddressFamily == forFamily)
                    {
                        r.Add(address.ToString());
                    }
                }
                // Returning inside the loop means only the first nic with a matching Id is
                // examined, and any later duplicate Id is ignored.
                return r;
            }
            return r;
        }

        /// <summary>
        /// Use the routing table to see what interface Windows will use to get to the internet.
        /// This should coincide w/ the preferred nic (given correct nic-binding order).
        /// </summary>
        /// <returns>true on success (the call to the underlying OS succeeded), else false.</returns>
        public static bool GetBestInterface(IPAddress dest, out uint bestInterfaceIndex)
        {
            // The value must be assigned here, both because it is an out parameter and because it
            // is passed by ref to the native call.
            bestInterfaceIndex = 0;
            int nativeErrno;
            // Serializing an IPEndPoint gives the family, port and address bytes in the
            // socket-address layout the native function reads. The port is set to 0 because only
            // the address takes part in the route lookup.
            SocketAddress socketAddress = new IPEndPoint(dest, 0).Serialize();
            byte[] socketAddressBytes = new byte[socketAddress.Size];
            // SocketAddress exposes its bytes only through its indexer, so they are copied one at
            // a time into the array that gets marshalled.
            for (int i = 0; i < socketAddress.Size; i++)
            {
                socketAddressBytes[i] = socketAddress[i];
            }
            nativeErrno = (int)NativeWin32.GetBestInterfaceEx(socketAddressBytes, ref bestInterfaceIndex);
            // Any nonzero Win32 error becomes plain false; the error code itself is not passed
            // back, and bestInterfaceIndex is then not meaningful.
            if (nativeErrno != 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Maps IPv4 to LocalHostV4 and IPv6 to LocalHostV6. Any other family yields null, so
        /// callers passing something else must handle a null result.
        /// </summary>
        public static string LocalHostForFamily(AddressFamily addressFamily)
        {
            if (AddressFamily.InterNetwork == addressFamily)
            {
                return LocalHostV4;
            }
            else if (AddressFamily.InterNetworkV6 == addressFamily)
            {
                return LocalHostV6;
            }
            return null;
        }

        /// <summary>
        /// Check if the network interface meets all our criteria for 
        /// real user/Umbrella communication.  A full network interface is one that:
        /// -- is not receive only
        /// -- does not loopback or is tunneled
        /// -- is not our tunnel  (no ip-block web svc in list)
        /// </summary>
        /// <param name="nic"></param>
        /// <returns>bool - success or failure</returns>
        public static bool IsFullNic(INetworkInterface nic)
        {
            // All three checks must come out false for a nic to count as full. IsLoopbackOrTunnel
            // and IsIpBlockTunnel both answer true when reading the nic throws, so a nic that
            // cannot be queried is never full.
            return (!IsReceiveOnly(nic) && !IsLoopbackOrTunnel(nic) && !IsIpBlockTunnel(nic));
        }

        /// <summary>
        /// Matches when the nic's Name contains the marker text, using a case-sensitive ordinal
        /// Contains. FilterForActiveNics drops every nic for which this returns true.
        /// </summary>
        public static bool IsVirtualMachineNic(INetworkInterface nic)
        {
            // Filter due to this weird VirtualBox Host-only nic that has an extra network setting for it that causes weird DNS behavior with Windows
            return nic.Name.Contains("VirtualBox");
        }

        /// <summary>
        /// Collects the text form of the nic's unicast addresses of family af. Passing 0 for af
        /// (AddressFamily.Unspecified) collects every family. An exception while reading the
        /// properties is swallowed, and the method returns whatever was gathered up to that point,
        /// possibly an empty list.
        /// </summary>
        public static List<string> GetUnicastAddresses(INetworkInterface nic, AddressFamily af)
        {
            List<string> r = new List<string>();
            try
            {
                foreach (UnicastIPAddressInformation ip in nic.GetIPProperties().UnicastAddresses)
                {
                    if (ip.Address.AddressFamily == af || 0 == (int)af)
                    {
                        r.Add(ip.Address.ToString());
                    }
                }
            }
            catch (Exception)
            {
            }
            return r;
        }

        /// <summary>
        /// Moves the nics named in the registry binding list for af to the front, in that list's
        /// order, then appends the rest in their original order. Example: a binding list [B, A]
        /// with nics [A, C, B] gives [B, A, C]. With useLegacyBindingOrder the same array comes
        /// back untouched. A family other than IPv4 or IPv6 gets an empty binding list, so the
        /// result is a copy in input order. A nic whose Id matches one already placed is left out.
        /// </summary>
        public static INetworkInterface[] ApplyNetworkBindingOrder(AddressFamily af, INetworkInterface[] nics, bool useLegacyBindingOrder)
        {
            if (useLegacyBindingOrder)
            {
                return nics;
            }
            List<string> bindingOrder = GetBindingOrder(af);
            List<INetworkInterface> r = new List<INetworkInterface>(nics.Length);
            // The outer loop walks the binding list so its order wins. The inner break places at
            // most one nic for each binding entry.
            foreach (string nicId in bindingOrder)
            {
                foreach (INetworkInterface nic in nics)
                {
                    if (nicId != nic.Id)
                    {
                        continue;
                    }
                    r.Add(nic);
                    break;
                }
            }
            // add those nics that are bound but unmentioned
            foreach (INetworkInterface nic in nics)
            {
                // This is a linear search by Id through the nics placed so far. A nic that is
                // already there, or that shares an Id with one that is, is not added again.
                bool found = false;
                foreach (INetworkInterface nic2 in r)
                {
                    if (nic2.Id == nic.Id)
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    r.Add(nic);
                }
            }
            return r.ToArray();
        }

        /// <summary>
        /// Get the binding order of all nics in the given address family.
        /// </summary>
        /// <param name="af">the address family (e.g.: IPv4, IPv6) in which to find nics</param>
        /// <returns>
        /// returns the list of all nics in the given address family that have been bound in the system.
        /// This list is ordered by the order in which the nics were bound.
        /// </returns>
        static List<string> GetBindingOrder(AddressFamily af)
        {
            // Reads the multi-string Bind value under the family's Linkage key. For each entry
            // that contains \Device\, it keeps the text after that marker, so \Device\X becomes X,
            // which ApplyNetworkBindingOrder compares with nic Ids. Entries without the marker are
            // dropped. A missing key, or a value that is not a string array, gives an empty list.
            List<string> r = new List<string>();
            string registryPath = string.Empty;
            if (AddressFamily.InterNetworkV6 == af)
            {
                registryPath = @"SYSTEM\CurrentControlSet\Services\Tcpip6\Linkage";
            }
            else if (AddressFamily.InterNetwork == af)
            {
                registryPath = @"SYSTEM\CurrentControlSet\Services\Tcpip\Linkage";
            }
            else
            {
                return r;
            }
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryPath))
            {
                if (key != null)
                {
                    // The as-cast yields null for any value kind other than a multi-string, and
                    // that null case is skipped below instead of throwing.
                    string[] SiteNames = key.GetValue("Bind") as string[];
                    if (SiteNames != null)
                    {
                        foreach (string name in SiteNames)
                        {
                            string trimmedName = name;
                            // IndexOf finds the first occurrence, so any prefix before \Device\ is
                            // cut off too. No StringComparison is given, so the search uses the
                            // current culture.
                            int i = trimmedName.IndexOf(@"\Device\");
                            if (i >= 0)
                            {
                                i += @"\Device\".Length;
                                trimmedName = trimmedName.Substring(i);
                                r.Add(trimmedName);
                            }
                        }
                    }
                }
            }
            return r;
        }


        /// <summary>
        /// Returns the nic's DNS server addresses of family af in the order the interface reports
        /// them. An IPAddress never has family 0, so unlike GetUnicastAddresses, passing 0 here
        /// matches nothing. Exceptions are swallowed and return what was collected so far.
        /// </summary>
        public static List<string> GetNameServers(INetworkInterface nic, AddressFamily af)
        {
            List<string> r = new List<string>();
            try
            {
                foreach (IPAddress ip in nic.GetIPProperties().DnsAddresses)
                {
                    if (ip.AddressFamily == af)
                    {
                        r.Add(ip.ToString());
                    }
                }
            }
            catch (Exception)
            {
            }
            return r;
        }

        /// <summary>
        /// Update the registry: save the separator-joined list of nameservers
        /// under the given nic, for the given address family.
        /// 
        /// Doesn't type-check the AddressFamily: assumes you've passed sensible values.  
        /// If not V4 or V6, will return false.  
        /// Saves the value as hard-coded "NameServerBackup".
        /// </summary>
        /// <param name="nicId">id of the nic</param>
        /// <param name="nameservers">list of nameserver to set</param>
        /// <param name="separator">the separating char</param>
        /// <param name="af">defines which tcpip subkey to edit</param>
        /// <returns>bool: did the write succeed?</returns>
        public static bool SetPulseNameServersBackupInRegistry(
            ILogging logger,
            string nicId,
            string[] nameservers,
            char separator,
            AddressFamily af)
        {
            // Chooses the Tcpip or Tcpip6 per-interface key by family and hands it to the helper
            // that writes NameServerBackup. Any other family returns false without touching the
            // registry.
            if (af == AddressFamily.InterNetwork)
            {
                return SetPulseNameServersBackupInRegistryHelper(
                    "SYSTEM\\CurrentControlSet\\services\\Tcpip\\Parameters\\Interfaces\\" + nicId,
                    nameservers, separator);
            }

            if (af == AddressFamily.InterNetworkV6)
            {
                return SetPulseNameServersBackupInRegistryHelper(
                    "SYSTEM\\CurrentControlSet\\services\\Tcpip6\\Parameters\\Interfaces\\" + nicId,
                    nameservers, separator);
            }

            return false;
        }

        public static void GetPulseNameServerBackupFromRegistry(
            ILogging logger,
            string nicId,
            AddressFamily af,
            out string[] nameservers,
            out char separator)
        {
            // The outputs start as a comma separator and a null list. A null list tells the caller
            // that no backup was usable: no key, no value, a wrong kind or an exception. An empty
            // array means the value exists but is an empty string.
            separator = ',';
            nameservers = null;

            string nicIdRegistryKeyPath;
            if (af == AddressFamily.InterNetwork)
            {
                nicIdRegistryKeyPath = "SYSTEM\\CurrentControlSet\\services\\Tcpip\\Parameters\\Interfaces\\" + nicId;
            }
            else if (af == AddressFamily.InterNetworkV6)
            {
                // Registry key names are case-insensitive, so TCPIP6 here reaches the same key the
                // setters write as Tcpip6.
                nicIdRegistryKeyPath = "SYSTEM\\CurrentControlSet\\services\\TCPIP6\\Parameters\\Interfaces\\" + nicId;
            }
            else
            {
                return;
            }

            // The key is opened read-only. It is disposed by the using block below, which is
            // entered only after the null check.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(nicIdRegistryKeyPath);
            if (key == null)
            {
                // oh well.  caller will have to try harder to find out what the list
                // of nameservers were.
                return;
            }
            using (key)
            {
                try
                {
                    // The direct cast throws InvalidCastException for a non-string value such as a
                    // DWORD. The catch below swallows that and leaves nameservers null.
                    string bigString = (string)key.GetValue("NameServerBackup", null);
                    if (bigString == null)
                    {
                        return; // means Registry Key NA. caller will assume a natural state (DHCP)
                    }
                    // GetValue also returns REG_EXPAND_SZ data as a string, so this kind check is
                    // what turns such values away.
                    RegistryValueKind type = key.GetValueKind("NameServerBackup");
                    if (RegistryValueKind.String != type)
                    {
                        return;
                    }

                    // An empty array, rather than null, marks a value that exists but holds
                    // nothing, for example after an empty list was saved.
                    nameservers = new string[] { };
                    if (!String.IsNullOrEmpty(bigString))
                    {
                        bigString = bigString.Trim();
                        if (!bigString.Contains(separator) && bigString.Contains(' '))
                        {
                            separator = ' ';
                        }
                        string[] parts = bigString.Split(separator);
                        List<string> servers = new List<string>(parts.Length);
                        foreach (string part in parts)
                        {
                            // An entry that fails validation is dropped instead of failing the
                            // whole read, so the result can be shorter than the stored list.
                            string dns = validateDnsAddress(part);
                            if (dns != null)
                            {
                                servers.Add(dns);
                            }
                        }
                        nameservers = servers.ToArray();
                    }
                }
                catch (Exception)
                {
                }
            }
            return;
        }

        /// <summary>
        /// Uses the same family-to-key mapping as SetPulseNameServersBackupInRegistry but targets
        /// the NameServer value. A null nameservers removes that value when it exists. Any other
        /// family returns false.
        /// </summary>
        public static bool SetNameServersInRegistry(
            ILogging logger,
            string nicId,
            string[] nameservers,
            char separator,
            AddressFamily af)
        {
            if (af == AddressFamily.InterNetwork)
            {
                return SetNameServersInRegistryHelper(
                    "SYSTEM\\CurrentControlSet\\services\\Tcpip\\Parameters\\Interfaces\\" + nicId,
                    nameservers, separator);
            }
            if (af == AddressFamily.InterNetworkV6)
            {
                return SetNameServersInRegistryHelper(
                    "SYSTEM\\CurrentControlSet\\services\\Tcpip6\\Parameters\\Interfaces\\" + nicId,
                    nameservers, separator);
            }
            return false;
        }

        /// <summary>
        /// Consolidate code that is similar between SetNameServersInRegistry and SetPulseNameServersBackupInRegistryHelper
        /// </summary>
        /// <param name="nicIdRegistryKeyPath"></param>
        /// <param name="nameservers"></param>
        /// <param name="separator"></param>
        /// <returns></returns>
        private static bool SetNameServersInRegistryHelper(
            string nicIdRegistryKeyPath,
            string[] nameservers,
            char separator)
        {
            // The key is opened writable. If the per-interface key is missing, the method returns
            // false before anything is written.
            RegistryKey interfaceKey = Registry.LocalMachine.OpenSubKey(nicIdRegistryKeyPath, true);
            if (interfaceKey == null)
            {
                return false;
            }

            // A '\0' separator means none was given, and it is replaced by a comma.
            if (separator == '\0')
            {
                separator = ',';
            }

            try
            {
                using (interfaceKey)
                {
                    Object currentVal = interfaceKey.GetValue("NameServer");
                    string currentNameServers = currentVal as string;

                    if (currentVal != null && currentNameServers == null)
                    {
                        // it does exist, but wasn't a string?  don't trash it.
                        return false;
                    }

                    // A null list together with an existing string value deletes NameServer. A
                    // null list with no existing value goes on to string.Join, which throws
                    // ArgumentNullException; the catch then turns that into false.
                    if (currentNameServers != null && nameservers == null)
                    {
                        // delete "NameServers" key - back to DHCP mode
                        interfaceKey.DeleteValue("NameServer");
                    }
                    else
                    {
                        string newNameServers = string.Join(
                            String.Format(CultureInfo.InvariantCulture, "{0}", separator),
                            nameservers);
                        // An identical value is not rewritten, but the method still returns true.
                        if (newNameServers != currentNameServers)
                        {
                            interfaceKey.SetValue("NameServer", newNameServers);
                        }
                    }
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Writes NameServerBackup the same way the NameServer helper writes NameServer, with one
        /// difference: a null list is never a delete. string.Join throws on null, and the catch
        /// returns false.
        /// </summary>
        private static bool SetPulseNameServersBackupInRegistryHelper(
            string nicIdRegistryKeyPath, 
            string[] nameservers, 
            char separator)
        {
            RegistryKey interfaceKey = Registry.LocalMachine.OpenSubKey(nicIdRegistryKeyPath, true);
            if (interfaceKey == null)
            {
                return false;
            }
            
            if (separator ==  '\0')
            {
                separator = ',';
            }

            try
            {
                using (interfaceKey)
                {
                    Object currentVal = interfaceKey.GetValue("NameServerBackup");
                    string currentNameServers = currentVal as string;

                    if (currentVal != null && currentNameServers == null)
                    {
                        // it does exist, but wasn't a string?  don't trash it.
                        return false;
                    }

                    // Example: three servers with ',' are stored as one string, "a,b,c".
                    // GetPulseNameServerBackupFromRegistry splits that string on the same
                    // separator.
                    string newNameServers = string.Join(
                        String.Format(CultureInfo.InvariantCulture, "{0}", separator),
                        nameservers);
                    if (newNameServers != currentNameServers)
                    {
                        interfaceKey.SetValue("NameServerBackup", newNameServers);
                    }
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }


        private static string validateIPv6(string addr)
        {
            return addr;
        }

        private static string validateIPv4(string addr)
        {
            string[] parts = addr.Split('.');

            List<string> newParts = new List<string>(parts.Length);

            foreach (var part in parts)
            {
                string cleanStr = part;

                StringBuilder builder = new StringBuilder();
                // Each character is parsed on its own, so a sign, whitespace or letter fails the
                // parse and is skipped. Only the characters 0 to 9 survive.
                foreach (var character in part)
                {
                    int cleanInt = 0;
                    if (Int32.TryParse(character.ToString(), out cleanInt))
                    {
                        builder.Append(cleanInt);
                    }
                }
                cleanStr = builder.ToString();
                // Truncation happens before the range test. "1234" becomes "123", which passes,
                // while "999" stays three digits and is rejected below.
                if (cleanStr.Length > 3)
                {
                    cleanStr = cleanStr.Substring(0, 3);
                }

                int cleanInt2 = 0;
                // This fails only when no digits survived, because three decimal digits always fit
                // in an Int32.
                if (!Int32.TryParse(cleanStr, out cleanInt2))
                {
                    return null;
                }

                if (cleanInt2 >= 0 && cleanInt2 <= 255)
                {
                    newParts.Add(cleanInt2.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    return null;
                }


            }
            
            return String.Join(".", newParts.ToArray());
        }

        /// <summary>
        /// Normalizes one stored DNS entry, or returns null to have it dropped. Text that
        /// IPAddress.TryParse accepts comes back in canonical form. Other text containing ':' goes
        /// to validateIPv6, which returns it as given, and everything else goes through the
        /// digit-salvaging validateIPv4.
        /// </summary>
        private static string validateDnsAddress(string addr)
        {
            IPAddress address = null;
            // IPAddress.TryParse also accepts shortened IPv4 forms such as "1.2", which ToString
            // writes out as a full dotted quad.
            if (IPAddress.TryParse(addr, out address))
            {
                return address.ToString();
            }

            // A colon is enough to route an entry down the IPv6 path, even if it is not a valid
            // address.
            if (addr.Contains(":"))
            {
                return validateIPv6(addr);
            }
            else
            {
                return validateIPv4(addr);
            }
        }


        /// <summary>
        /// True only when af is IPv4 or IPv6 and the per-interface Tcpip or TCPIP6 key can be
        /// opened for reading. The key is closed at once, so this is purely an existence test.
        /// </summary>
        public static bool ExistsInRegistry(string nicId, AddressFamily af)
        {
            bool returnValue = true;

            string nicIdRegistryKeyPath = null;
            if (af == AddressFamily.InterNetwork)
            {
                nicIdRegistryKeyPath = "SYSTEM\\CurrentControlSet\\services\\Tcpip\\Parameters\\Interfaces\\" + nicId;
            }
            else if (af == AddressFamily.InterNetworkV6)
            {
                nicIdRegistryKeyPath = "SYSTEM\\CurrentControlSet\\services\\TCPIP6\\Parameters\\Interfaces\\" + nicId;
            }
            else
            {
                returnValue = false;
            }


            if (returnValue == true)
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(nicIdRegistryKeyPath);
                if (key == null)
                {
                    returnValue = false;

                }
                else
                {
                    key.Close();
                }
            }
            return returnValue;
        }
        /// <summary>
        /// Reads NameServer with the same rules as GetPulseNameServerBackupFromRegistry. A null
        /// list means no usable value, an empty array means the stored string is empty, and
        /// otherwise the validated entries come back in stored order together with the separator
        /// that was used.
        /// </summary>
        public static void GetNameServersFromRegistry(
            string nicId,
            AddressFamily af,
            out string[] nameservers,
            out char separator)
        {
            // These defaults are what the caller sees on every early return below.
            separator = ',';
            nameservers = null;

            string nicIdRegistryKeyPath;
            if (af == AddressFamily.InterNetwork)
            {
                nicIdRegistryKeyPath = "SYSTEM\\CurrentControlSet\\services\\Tcpip\\Parameters\\Interfaces\\" + nicId;
            }
            else if (af == AddressFamily.InterNetworkV6)
            {
                nicIdRegistryKeyPath = "SYSTEM\\CurrentControlSet\\services\\TCPIP6\\Parameters\\Interfaces\\" + nicId;
            }
            else
            {
                return;
            }

            RegistryKey key = Registry.LocalMachine.OpenSubKey(nicIdRegistryKeyPath);
            if (key == null)
            {
                // oh well.  caller will have to try harder to find out what the list
                // of nameservers were.
                return;
            }
            using (key)
            {
                try
                {
                    string bigString = (string)key.GetValue("NameServer", null);
                    if (bigString == null)
                    {
                        // Pulse added to DNS Setter on XP-64 - bigString is null and causes .Trim NULL exception to throw
                        // means we are good, caller will see nameservers is null and do nothing;
                        return; // means Registry Key NA. caller will assume a natural state (DHCP)
                    }
                    RegistryValueKind type = key.GetValueKind("NameServer");
                    if (RegistryValueKind.String != type)
                    {
                        return;
                    }

                    nameservers = new string[] { };
                    if (!String.IsNullOrEmpty(bigString))
                    {
                        bigString = bigString.Trim();
                        // The separator is chosen as in the backup reader: a space is used only
                        // when there is no comma and at least one space.
                        if (!bigString.Contains(separator) && bigString.Contains(' '))
                        {
                            separator = ' ';
                        }
                        string[] parts = bigString.Split(separator);
                        List<string> servers = new List<string>(parts.Length);
                        foreach (string part in parts)
                        {
                            string dns = validateDnsAddress(part);
                            if (dns != null)
                            {
                                servers.Add(dns);
                            }
                        }
                        nameservers = servers.ToArray();
                    }
                }
                catch (Exception)
                {
                }
            }
            return;
        }


        /// <summary>
        /// Umbrella fights with ipv6 tunnels.
        /// Umbrella's really fond of its own id on the system, and 
        /// does not perform very well with tunnels.
        /// </summary>
        /// <param name="nic"></param>
        /// <returns></returns>
        public static bool IsReceiveOnly(INetworkInterface nic)
        {
            return nic.IsReceiveOnly;
        }

        /// <summary>
        /// True only for text that parses as an IPv6 address in the Teredo prefix 2001::/32, as
        /// tested by IPAddress.IsIPv6Teredo. Unparsable text and IPv4 addresses give false.
        /// </summary>
        public static bool IsToredoAddress(string s)
        {
            IPAddress addr;
            if (!IPAddress.TryParse(s, out addr))
            {
                return false;
            }
            if (addr.AddressFamily != AddressFamily.InterNetworkV6)
            {
                return false;
            }
            if (addr.IsIPv6Teredo)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks the address through its text form, so a null addr throws here.
        /// </summary>
        public static bool IsToredoAddress(IPAddress addr)
        {
            return IsToredoAddress(addr.ToString());
        }

        /// <summary>
        /// Is the given INetworkInterface a Loopback or Tunnel type.
        /// 
        /// Umbrella has difficulty communicating when our ip is changed or loopback or tunnel is diverted. 
        /// Thus, ignore these interfaces.
        /// </summary>
        /// <param name="nic"></param>
        /// <returns>bool for success/failure</returns>
        public static bool IsLoopbackOrTunnel(INetworkInterface nic)
        {
            // Both flags start true, so a nic whose type cannot be read counts as loopback or
            // tunnel. That keeps it out of IsFullNic and FilterForActiveNics.
            bool isLoopback = true;
            bool isTunnel = true;
            try
            {
                isLoopback = ((nic.NetworkInterfaceType == NetworkInterfaceType.Loopback));
                isTunnel = ((nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel));
            }
            catch (Exception)
            {
            }
            return (isLoopback || isTunnel);
        }

        /// <summary>
        /// Is the given INetworkInterface the ip-block adaptor?
        /// 
        /// Ignore vpn/umbrella's tunnel interface when looking for the best adapter to use. 
        /// </summary>
        /// <param name="nic"></param>
        /// <returns></returns>
        public static bool IsIpBlockTunnel(INetworkInterface nic)
        {
            // This also defaults to true, so a nic whose Description throws is treated as the
            // tunnel adapter and excluded. The comparison is exact and case-sensitive; a null
            // Description gives false without throwing.
            bool isIpBlockTunnel = true;

            try
            {
                isIpBlockTunnel = nic.Description == "Umbrella"; // this is trying to identify the VPN tunnel
            }
            catch (Exception)
            {
            }
            return isIpBlockTunnel;
        }

        /// <summary>
        /// A text-prefix test. IPv4 matches when the address starts with 169.254., and IPv6 matches
        /// when its first group is exactly fe80, in any case. Every other family is false.
        /// </summary>
        public static bool IsLinkLocal(System.Net.IPAddress addr)
        {
            string s = addr.ToString();
            if (AddressFamily.InterNetwork == addr.AddressFamily)
            {
                return s.StartsWith("169.254.");
            }
            else if (AddressFamily.InterNetworkV6 == addr.AddressFamily)
            {
                // Comparing in upper case makes fe80: and FE80: equal. A scoped form such as
                // fe80::1%12 still matches because only the prefix is read.
                return s.ToUpperInvariant().StartsWith("FE80:");
            }
            return false;
        }

        /// <summary>
        /// Return all nics that would fail the IsFullNic criteria.
        /// If onlyEnabledNics is true, only those of them that are up are returned.
        /// </summary>
        /// <param name="nics"></param>
        /// <param name="onlyEnabledNics"></param>
        /// <returns></returns>
        public static INetworkInterface[] FilterUninterestingNics(INetworkInterface[] nics, bool onlyEnabledNics)
        {
            // The inverse of IsFullNic. It keeps every nic that at least one of the three checks
            // flags. When onlyEnabledNics is set, it then drops any nic whose OperationalStatus is
            // not Up. Input order is preserved.
            List<INetworkInterface> r = new List<INetworkInterface>();
            foreach (INetworkInterface nic in nics)
            {
                // This condition is !IsFullNic(nic) written out, so a full nic is skipped here.
                if (!IsReceiveOnly(nic) && !IsLoopbackOrTunnel(nic) && !IsIpBlockTunnel(nic))
                {
                    continue;
                }
                if ((onlyEnabledNics) && (nic.OperationalStatus != OperationalStatus.Up))
                {
                    continue;
                }
                r.Add(nic);
            }
            return r.ToArray();
        }

        /// <summary>
        /// Returns the DhcpIPAddress string from the nic's per-interface key. It returns null for
        /// an unsupported family, a missing key, a missing value (GetValueKind throws and is
        /// caught) or a value that is not REG_SZ. SetDns4 takes null to mean there is nothing to
        /// configure.
        /// </summary>
        private static string GetDhcpIPAddressFromRegistry(string nicId, AddressFamily af)
        {
            string nicIdRegistryKeyPath = null;
            if (af == AddressFamily.InterNetwork)
            {
                nicIdRegistryKeyPath = "SYSTEM\\CurrentControlSet\\services\\Tcpip\\Parameters\\Interfaces\\" + nicId;
            }
            else if (af == AddressFamily.InterNetworkV6)
            {
                nicIdRegistryKeyPath = "\\SYSTEM\\CurrentControlSet\\services\\TCPIP6\\Parameters\\Interfaces\\" + nicId;
            }
            else
            {
                return null;
            }

            // When the key is null, the method returns before the using block, so only a key that
            // was opened is disposed.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(nicIdRegistryKeyPath);
            if (key == null)
            {
                return null;
            }
            using (key)
            {
                try
                {
                    // The kind is checked first because GetValue on a non-string kind would still
                    // produce text through ToString.
                    RegistryValueKind type = key.GetValueKind("DhcpIPAddress");
                    if (RegistryValueKind.String != type)
                    {
                        return null;
                    }
                    return key.GetValue("DhcpIPAddress").ToString();
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        /// <summary>
        /// WMI adapter result kept between TestIfHyperVAzureAdapter calls. It is only replaced when
        /// NetworkChangedDateTime has reached the time of the last query.
        /// </summary>
        private static ManagementObjectCollection queryCollection;

        /// <summary>
        /// A two-stage test. First, the lower-cased description is matched against each regex in
        /// HyperVAzureDescriptionList. Only if none matches does it look up the WMI MSFT_NetAdapter
        /// entry whose DeviceID equals deviceID and match that entry's lower-cased DriverName
        /// against HyperVAzureDriverList. The patterns run with no RegexOptions against lower-case
        /// text, so upper-case letters in a pattern never match. name is only logged.
        /// </summary>
        private static bool TestIfHyperVAzureAdapter(ILogging _log, string name, string description, string deviceID)
        {
            _log.LogInfo("TestIfHyperVAzureAdapter called with naem {0}  description {1} and deviceID {2}\n", name, description, deviceID);

            // The pattern lists come from Flags.GetFlags on every call, so a change there takes
            // effect on the next test.
            List<string> patternList = Flags.GetFlags(_log).HyperVAzureDescriptionList;
            bool isHyperVAzureNIC = false;
            string lowerCaseDesc = description.ToLower();
            foreach (string item in patternList)
            {
                Match match = Regex.Match(lowerCaseDesc, item, RegexOptions.None);
                if (match.Success)
                {
                    isHyperVAzureNIC = true;
                    _log.LogInfo("TestIfHyperVAzureAdapter succeeded on description {0} with pattern {1}\n", description, item);
                    break;
                }
            }
            // The driver check runs only when no description pattern matched, so an adapter
            // recognised by its description never causes a WMI query.
            if (!isHyperVAzureNIC)
            {
                // The WMI adapter list is cached in queryCollection. It is re-queried only when
                // NetworkChangedDateTime (set by NicWatcher at each adapter change) is at or after
                // the previous query time. Both start at MinValue, so the first call always queries.
                if (NetworkChangedDateTime >= lastCheckedHyperVAzureManagementScope)
                {
                    // The time is taken before the query runs. A change recorded while the query
                    // is in progress is therefore newer than this stamp and forces another query
                    // on the next call.
                    lastCheckedHyperVAzureManagementScope = System.DateTime.Now;

                    // The local StandardCimv2 namespace holds MSFT_NetAdapter. The WHERE clause
                    // keeps only instances whose CreationClassName is exactly that class.
                    ManagementScope scope = new ManagementScope("\\\\.\\ROOT\\StandardCimv2");
                    ObjectQuery query = new ObjectQuery("SELECT * FROM MSFT_NetAdapter Where CreationClassName=\"MSFT_NetAdapter\"");
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
                    // The searcher's result is stored in the static field, so later calls
                    // enumerate it without running the query again.
                    queryCollection = searcher.Get();
                }
                foreach (ManagementObject queryObj in queryCollection)
                {
                    // An exact Equals against the caller's id. SetGatewayIPv4 passes the nic id
                    // here, so the WMI DeviceID must be the same string, including case.
                    if (queryObj["DeviceID"].Equals(deviceID))
                    {
                        string driverName = queryObj["DriverName"].ToString().ToLower();
                        foreach (string item in Flags.GetFlags(_log).HyperVAzureDriverList)
                        {
                            if (Regex.Match(driverName, item, RegexOptions.None).Success)
                            {
                                _log.LogInfo("TestIfHyperVAzureAdapter succeeded on driver {0} with pattern {1}\n", driverName, item);
                                isHyperVAzureNIC = true;
                                break;
                            }
                        }
                        // Once a driver pattern matches, the outer adapter loop stops as well.
                        if (isHyperVAzureNIC)
                        {
                            break;
                        }
                    }
                }
            }
            _log.LogInfo("TestIfHyperVAzureAdapter returning with result of  {0}\n", isHyperVAzureNIC? "TRUE":"false");
            return isHyperVAzureNIC;
        }

        /// <summary>
        /// Acts only on adapters that TestIfHyperVAzureAdapter accepts; every other adapter returns
        /// after a verbose log. It finds the Win32_NetworkAdapterConfiguration instance whose
        /// SettingID equals nicid and invokes SetGateways on it with gatewayList. An empty list
        /// still leads to the call, with empty arrays.
        /// </summary>
        public static void SetGatewayIPv4(ILogging logger, List<string> gatewayList, string name, string desc, string nicid)
        {
            logger.LogInfo("TestIfHsetGatewayyperVAzureAdapter called with name {0}  description {1} and deviceID {2}\n", name, desc, nicid);

             if (!TestIfHyperVAzureAdapter(logger, name,desc,nicid))
            {
                logger.LogVerbose("setGateway: - not a azure adapter = not restoring gateway enties '{0}-{1}-{2}'\n", nicid, name, desc);
                return;
            }

            ManagementClass networkConfig = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection networkConfigs = networkConfig.GetInstances();

            string buf = "";
            // The gateways are joined into one ", "-separated string for the log lines; each is
            // passed as its own DefaultIPGateway element with a cost metric of 1.
            foreach (string gw in gatewayList)
            {
                logger.LogVerbose("setGateway: Adding to Gateway list '{0}'\n", gw);
                if (buf.Length > 0)
                {
                    buf += ", ";
                }
                buf += gw;
            }
            logger.LogVerbose("setGateway: will set gateway for '{0}' to '{1}'\n", nicid, buf);

            // GetInstances lists every adapter configuration, so this loop filters by SettingID.
            // The first match is updated and the loop ends. If nothing matches, the method just
            // logs and returns.
            foreach (ManagementObject mo in networkConfigs)
            {
                if ((string)mo["SettingID"] != nicid)
                {
                    continue;
                }

                ManagementBaseObject newGateway = mo.GetMethodParameters("SetGateways");
                newGateway["DefaultIPGateway"] = gatewayList.ToArray();
                // Enumerable.Repeat builds one metric for each gateway, so the two arrays passed
                // to SetGateways have the same length. Example: three gateways give {1, 1, 1}.
                newGateway["GatewayCostMetric"] = Enumerable.Repeat(1, gatewayList.Count).ToArray();
                logger.LogVerbose("setGateway: setting gateway for '{0}' to '{1}'\n", nicid, buf);
                mo.InvokeMethod("SetGateways", newGateway, null);
                logger.LogVerbose("setGateway: set gateway for '{0}' to '{1}'\n", nicid, buf);
                break;
            }
            logger.LogInfo("TestIfHsetGatewayyperVAzureAdapter returning from name {0}  description {1} and deviceID {2}\n", name, desc, nicid);
        }

        /// <summary>
        /// Doubles each backslash and puts a backslash before each single quote, so the value can
        /// sit inside a single-quoted WQL literal; for example, a'b becomes a\'b. Backslashes are
        /// handled first, otherwise the backslash added before a quote would itself be doubled.
        /// null passes through, and string concatenation then treats it as empty text.
        /// </summary>
        private static string EscapeWqlString(string value)
        {
            if (value == null)
            {
                return value;
            }
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Sets the IPv4 DNS list of the adapter whose SettingID is nicId. If WMI has no such
        /// configuration, it falls back to the registry: with no DhcpIPAddress value nothing
        /// happens, and otherwise NameServer is written and gateways reapplied when force is set or
        /// the address is not 0.0.0.0. If WMI has the configuration, a list already equal to
        /// dnsAddresses is left alone. Otherwise an IP-enabled adapter gets SetDNSServerSearchOrder
        /// followed by SetGatewayIPv4, and a disabled one gets the registry write only when forced.
        /// Every return path gives true.
        /// </summary>
        public static bool SetDns4(ILogging logger, string nicId, string nicName, string nicDesc, string[] dnsAddresses, char separator, bool force, out bool changed, List<string> gatewayList)
        {
            logger.LogTrace("SetDns4 ENTERED");
            logger.LogVerbose("SetDns4: before changing IPv6 DNS for '{0}'", string.IsNullOrEmpty(nicName) ? "NULLorEMPTY" : nicName);
            // nicId is concatenated into the WQL WHERE clause, so it is escaped first.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * from Win32_NetworkAdapterConfiguration WHERE SettingID = '" + EscapeWqlString(nicId) + "'");
            ManagementObjectCollection collection = searcher.Get();
            string[] siteNames = dnsAddresses;
            changed = false;
            // Reading Count runs the query. Zero means WMI has no configuration with that
            // SettingID.
            if (collection.Count == 0)
            {
                string dhcpIPAddress = GetDhcpIPAddressFromRegistry(nicId, AddressFamily.InterNetwork);
                if (dhcpIPAddress == null)
                {
                    // Without a DhcpIPAddress value, the method returns at once with changed still
                    // false.
                    return true;
                }
                // force writes even when the DHCP address reads 0.0.0.0. Any other address writes
                // regardless of force.
                if (force || ("0.0.0.0" != dhcpIPAddress))
                {
                    NicUtils.SetNameServersInRegistry(logger, nicId, dnsAddresses, separator, AddressFamily.InterNetwork);
                    // named ipv4 per dns rest setting

                    logger.LogVerbose("SetDns4: setting gateway for '{0}' to '{1}'\n", nicId, gatewayList.ToString());
                    NicUtils.SetGatewayIPv4(logger, gatewayList, nicName, nicDesc, nicId);
                }
            }
            else
            {
                foreach (ManagementBaseObject orgObj in collection)
                {
                    try
                    {
                        ManagementObject netConfigObj = orgObj as ManagementObject;
                        if (netConfigObj == null)
                        {
                            continue;
                        }
                        string[] existingNameServers = netConfigObj["DNSServerSearchOrder"] as string[];
                        // SequenceEqual also compares order, so the same servers in a different
                        // order are set again. A null on either side counts as a change.
                        if (existingNameServers != null && siteNames != null && existingNameServers.SequenceEqual(siteNames))
                        {
                            continue;
                        }
                        ManagementBaseObject newDNS = netConfigObj.GetMethodParameters("SetDNSServerSearchOrder");
                        if (newDNS == null)
                        {
                            continue;
                        }
                        // The cast throws if IPEnabled is null. The catch below logs that, and the
                        // loop moves on to the next object.
                        if ((bool)netConfigObj["IPEnabled"] == true)
                        {
                            newDNS["DNSServerSearchOrder"] = siteNames;
                            netConfigObj.InvokeMethod("SetDNSServerSearchOrder", newDNS, null);

                            // named ipv4 per dns rest setting
                            NicUtils.SetGatewayIPv4(logger, gatewayList, nicName, nicDesc, nicId);
                        }
                        else if (force)
                        {
                            NicUtils.SetNameServersInRegistry(logger, nicId, dnsAddresses, separator, AddressFamily.InterNetwork);
                        }
                        changed = true; // this is wrong, but it wont hurt anything
                    }
                    catch (Exception e1)
                    {
                        if (logger != null)
                            logger.LogWarn("Exception while setting dns for IPv4 via WMI: ", e1);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Sets the IPv6-DNS servers passed in the dnsAddresses list to the 
        /// Nic specified by the nicId.  If the dnsAddresses list comes in an 
        /// empty list, we send the nic to DHCP-dns.
        /// </summary>
        /// <param name="nicId"></param>
        /// <param name="dnsAddresses"></param>
        /// <returns></returns>
        public static bool SetDns6(ILogging logger, string nicId, string nicName, string nicDesc, string[] dnsAddresses, char separator, bool force, out bool changed, List<string> gatewayList)
        {
            // Overload for callers that do not need the failure text; the reason from the full
            // overload is discarded.
            string reason = "NONE";
            changed = false;
            return SetDns6(logger, nicId, nicName, nicDesc, dnsAddresses, separator, force, out changed, gatewayList, out reason);
        }

        /// <summary>
        /// Applies IPv6 DNS through the Netsh helper using the interface name; nicId appears only
        /// in messages. An empty list switches the interface to automatic DNS. Otherwise the first
        /// address is set as static and each later one is added in list order. Each Netsh step has
        /// two separate failure signals, a false return and a nonzero exit code; either one sets
        /// reason, logs an error and returns false. changed is never set to true here.
        /// </summary>
        public static bool SetDns6(ILogging logger, string nicId, string nicName, string nicDesc, string[] dnsAddresses, char separator, bool force, out bool changed, List<string> gatewayList, out string reason)
        {
            logger.LogTrace("NicUtils::SetDns6 enter");
            changed = false;
            logger.LogVerbose("SetDns6: before changing IPv6 DNS for '{0}' with dnsAddresses='{1}'", string.IsNullOrEmpty(nicName) ? "NULLorEMPTY" : nicName, String.Join(", ", dnsAddresses.ToArray()));
            int netshExitcode;
            string[] netshOut;
            // Called before and after each change. Its outputs are overwritten by the next Netsh
            // call and are not examined here.
            Netsh.showIPv6Dns(nicName, out netshExitcode, out netshOut);
            if (dnsAddresses.Length < 1)
            {
                // no dns servers found.  quasi see if we should never set a prior dhcp to pulse's preferend dhcp
                // as pulse will get forever traveller dns changes from pulse-dns.
                // so if the incoming list is empty, set the nic to dhcp.
                //
                if (!Netsh.setDhcpDns6(nicName, out netshExitcode, out netshOut))
                {
                    reason = string.Format("failed to run netsh to set auto IPv6 DNS for {0} (interface guid {1}); netsh exit code {2}",
                                           nicName, nicId, netshExitcode);
                    logger.LogError(reason);
                    return false;
                }
                // At this point Netsh ran but reported failure through its exit code, which is
                // kept apart from the failure to run at all.
                if (netshExitcode != 0)
                {
                    reason = string.Format("failed to set auto IPv6 DNS for {0} (interface guid {1}); netsh exit code {2}",
                                           nicName, nicId, netshExitcode);
                    logger.LogError(reason);
                    return false;
                }
                reason = string.Format("SetDns6: after setting IPv6 to 'automatic' (dhcp)");
                logger.LogDebug(reason);
                Netsh.showIPv6Dns(nicName, out netshExitcode, out netshOut);
                return true;
            }
            // The first address replaces whatever static list the interface had. The loop below
            // appends the others one by one.
            if (!Netsh.setStaticDns6(nicName, dnsAddresses[0], out netshExitcode, out netshOut))
            {
                reason = string.Format("failed to run netsh to set static IPv6 DNS for {0} (interface guid {1}; netsh exit code {2})", nicName, nicId, netshExitcode);
                logger.LogError(reason);
                return false;
            }
            if (netshExitcode != 0)
            {
                reason = string.Format("failed to set static IPv6 DNS for {0} (interface guid {1}); netsh exit code {2}", nicName, nicId, netshExitcode);
                logger.LogError(reason);
                return false;
            }
            // Starts at 1 because index 0 was applied above. A failure partway through returns
            // false, and the addresses already added are not removed here.
            for (int i = 1; i < dnsAddresses.Length; ++i)
            {
                if (!Netsh.addStaticDns6(nicName, dnsAddresses[i], out netshExitcode, out netshOut))
                {
                    reason = string.Format("failed to run netsh to add static IPv6 DNS for {0} (interface guid {1}); netsh exit code {2}", nicName, nicId, netshExitcode);
                    logger.LogError(reason);
                    return false;
                }
                if (netshExitcode != 0)
                {
                    reason = string.Format("failed to add static IPv6 DNS for {0} (interface guid {1}); netsh exit code {2}", nicName, nicId, netshExitcode);
                    logger.LogError(reason);
                    return false;
                }
            }
            reason = string.Format("SetDns6: after setting IPv6 dns to static");
            logger.LogDebug(reason);
            Netsh.showIPv6Dns(nicName, out netshExitcode, out netshOut);
            return true;
        }

        /// <summary>
        /// Returns the DNS domain suffix search order configured for the given nic
        /// </summary>
        /// <param name="nic"></param>
        /// <returns></returns>
        public static List<string> GetDnsSearchSuffixes(INetworkInterface nic)
        {
            // Asks WMI for the DNSDomainSuffixSearchOrder of the configuration whose SettingID
            // equals nic.Id, with the id escaped for WQL. Every suffix is appended in order. A
            // null property, meaning no suffixes are configured, or an exception on one object
            // adds nothing for that object.
            List<string> dnss = new List<string>();
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT DNSDomainSuffixSearchOrder from Win32_NetworkAdapterConfiguration WHERE SettingID = '" + EscapeWqlString(nic.Id) + "'");
            foreach (ManagementBaseObject orgObj in searcher.Get())
            {
                if (orgObj is ManagementObject)
                {
                    try
                    {
                        string[] suffixes = orgObj.Properties["DNSDomainSuffixSearchOrder"].Value as string[];
                        if (suffixes != null)
                        {
                            foreach (string dns in suffixes)
                            {
                                dnss.Add(dns);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return dnss;
        }


        /// <summary>
        /// Keeps a nic only if it is Up, passes IsFullNic, is not matched by IsVirtualMachineNic
        /// and has at least one unicast address of af. Input order is preserved, so an order set
        /// earlier by ApplyNetworkBindingOrder carries through.
        /// </summary>
        public static INetworkInterface[] FilterForActiveNics(INetworkInterface[] nics, AddressFamily af)
        {
            List<INetworkInterface> r = new List<INetworkInterface>(nics.Length);
            foreach (INetworkInterface nic in nics)
            {
                if (nic.OperationalStatus != OperationalStatus.Up)
                {
                    continue;
                }
                if (!NicUtils.IsFullNic(nic))
                {
                    continue;
                }
                if (NicUtils.IsVirtualMachineNic(nic)) // Ignore these - they break Umbrella for some reason!
                {
                    continue;
                }
                // GetUnicastAddresses swallows errors, so a nic whose IP properties cannot be read
                // ends up with no addresses and is dropped here.
                List<string> unicastAddresses = NicUtils.GetUnicastAddresses(nic, af);
                if (unicastAddresses.Count == 0)
                {
                    continue;
                }
                r.Add(nic);
            }
            return r.ToArray();
        }

        /// <summary>
        /// Builds one NicDetails for each active nic, separately for each family, so a dual-stack
        /// nic appears in both ipv4 and ipv6. Both lists are always assigned, empty when no nic
        /// qualifies.
        /// </summary>
        public static void BuildActiveNicDetails(ILogging logger, INetworkAbstraction net, INetworkInterface[] nics, out List<NicDetails> ipv4, out List<NicDetails> ipv6)
        {
            ipv4 = new List<NicDetails>(nics.Length);
            ipv6 = new List<NicDetails>(nics.Length);

            foreach (INetworkInterface nic in FilterForActiveNics(nics, AddressFamily.InterNetwork))
            {
                if (NicUtils.GetUnicastAddresses(nic, AddressFamily.InterNetwork).Count == 0)
                {
                    continue;
                }
                NicDetails details = new NicDetails(logger, net, nic, AddressFamily.InterNetwork);
                ipv4.Add(details);
            }
            foreach (INetworkInterface nic in FilterForActiveNics(nics, AddressFamily.InterNetworkV6))
            {
                if (NicUtils.GetUnicastAddresses(nic, AddressFamily.InterNetworkV6).Count == 0)
                {
                    continue;
                }
                NicDetails details = new NicDetails(logger, net, nic, AddressFamily.InterNetworkV6);
                ipv6.Add(details);
            }
        }

        /// <summary>
        /// Wraps each non-null framework NetworkInterface in a MyNetworkInterface and keeps the
        /// input order. Null entries are dropped, so the result can be shorter than nics.
        /// </summary>
        public static INetworkInterface[] Convert(System.Net.NetworkInformation.NetworkInterface[] nics, ILogging logger)
        {
            List<INetworkInterface> r = new List<INetworkInterface>(nics.Length);
            foreach (System.Net.NetworkInformation.NetworkInterface nic in nics)
            {
                if (nic != null)
                {
                    r.Add(new MyNetworkInterface(nic, logger));
                }
            }
            return r.ToArray();
        }

        /// <summary>
        /// Parse through the nic's dns entries to see if the local machine is
        /// listed as the nic's dns source.
        /// </summary>
        /// <param name="nic"></param>
        /// <param name="af"></param>
        /// <param name="localhostAddress"></param>
        /// <param name="isPrimary">(out) is localhost the first dns entry</param>
        /// <returns></returns>
        public static bool UsesLocalhostAsDnsEntry(INetworkInterface nic, AddressFamily af, string localhostAddress, out bool isPrimary)
        {
            // cnt counts the DNS entries of family af seen before localhostAddress, so isPrimary
            // is true only when localhost is the first entry of that family. Entries of other
            // families are ignored; an IPv4 server listed ahead of ::1 does not stop ::1 from
            // being primary for IPv6.
            int cnt = 0;
            isPrimary = false;
            foreach (IPAddress ip in nic.GetIPProperties().DnsAddresses)
            {
                if (ip.AddressFamily != af)
                {
                    continue;
                }
                // The comparison is on canonical text, so localhostAddress must be written the way
                // IPAddress.ToString prints it, for example "::1" and not a longer zero-padded
                // form.
                if (localhostAddress != ip.ToString())
                {
                    cnt++;
                    continue;
                }
                isPrimary = (cnt == 0);
                return true;
            }
            return false;
        }


        /// <summary>
        /// True for PPP interfaces and for nics that NicIsProbablyFortinet accepts. The description
        /// and registry check runs first.
        /// </summary>
        public static bool ShouldDisallowTransientDnsAddressesForNic(ILogging logger, INetworkInterface nic)
        {
            return NicIsProbablyFortinet(logger, nic) || (nic.NetworkInterfaceType == NetworkInterfaceType.Ppp);
        }

        /// <summary>
        /// Needs both the marker in the upper-cased Description and a per-adapter registry key
        /// named by nic.Id under the filter service's Parameters\Adapters path. If either is
        /// missing, the result is false.
        /// </summary>
        private static bool NicIsProbablyFortinet(ILogging logger, INetworkInterface nic)
        {
            if (!nic.Description.ToUpperInvariant().Contains("FORTINET"))
            {
                return false;
            }
            // The key is opened only to see that it exists and is closed right away. Its values
            // are not read.
            string registryKey = "SYSTEM\\CurrentControlSet\\Services\\FortiFilter\\Parameters\\Adapters\\" + nic.Id;
            RegistryKey key = Registry.LocalMachine.OpenSubKey(registryKey);
            if (key == null)
            {
                return false;
            }
            key.Close();
            if (logger != null)
            {
                logger.LogDebug("interface id {0} (named \"{1}\") appears to be a FortiNet interface", nic.Id, nic.Name);
            }
            return true;
        }

        /// <summary>
        /// Looks only at the top ten bits of an IPv6 address. The first byte is masked with ff and
        /// must equal fe, and the second is masked with c0 and must equal c0, which is the
        /// fec0::/10 prefix. Example: fec0::1 gives true. fe80::1 gives 80 &amp; c0 = 80, not c0,
        /// so false. feff:: gives ff &amp; c0 = c0, so true. IPv4 and unparsable text give false.
        /// </summary>
        public static bool IsSiteLocalAnyCast(string s)
        {
            // 1111 1110 1100 0000  =  fe c0
            // 1111 1111 1100 0000  =  ff c0
            // bytes matching the above patterm immediately before ':', ':' matching the above pattern immediately before ':', etc.
            // there's more info in RFC 3513, but this is what we need to know.
            byte[] site_local_anycast_fragment = { 0xfe, 0xc0 };
            byte[] site_local_anycast_mask = { 0xff, 0xc0 };
            IPAddress addr;
            if (!IPAddress.TryParse(s, out addr))
            {
                return false;
            }
            if (AddressFamily.InterNetworkV6 == addr.AddressFamily)
            {
                byte[] addressBytes = addr.GetAddressBytes();
                if (addressBytes.Length < site_local_anycast_fragment.Length)
                {
                    return false;
                }
                for (int i = 0; i < site_local_anycast_fragment.Length; i++)
                {
                    // The mask keeps only the bits that belong to the prefix; the lower six bits
                    // of the second byte can be anything.
                    if ((addressBytes[i] & site_local_anycast_mask[i]) != site_local_anycast_fragment[i])
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// True when the first cidrBits bits of testAddress equal those of cidrAddr. Whole bytes
        /// are compared first, then the leftover high bits through a mask. Addresses of different
        /// lengths, such as IPv4 against IPv6, give false. A cidrBits value larger than the address
        /// width is clamped, so the whole address is compared.
        /// </summary>
        public static bool IPAddressMatchesCidr(IPAddress testAddress, IPAddress cidrAddr, int cidrBits)
        {
            byte[] byteTestAddress = testAddress.GetAddressBytes();
            byte[] byteCidrAddr = cidrAddr.GetAddressBytes();

            if (byteTestAddress.Length != byteCidrAddr.Length)
            {
                return false;
            }

            if (cidrBits > byteTestAddress.Length * 8)
            {
                cidrBits = byteTestAddress.Length * 8;
            }

            // Splits the prefix length into whole bytes and leftover bits. Example: 25 gives
            // byteIndex 3 and bitIndex 1, and 24 gives 3 and 0.
            int byteIndex = cidrBits / 8;
            int bitIndex = cidrBits % 8;

            for (int i = 0; i < byteIndex; i++)
            {
                if (byteTestAddress[i] != byteCidrAddr[i])
                {
                    return false;
                }
            }

            if (bitIndex == 0)
            {
                return true;
            }

            // Reaching this point means bitIndex is above 0, so cidrBits is below the full width
            // and byteIndex is a valid index. The shift is done in int and truncated back to a
            // byte, keeping the top bitIndex bits; for example, bitIndex 3 gives 0xe0 and bitIndex
            // 1 gives 0x80.
            byte byteMask = 0xff;
            byteMask <<= (8 - bitIndex);
            if ((byteMask & byteCidrAddr[byteIndex]) != (byteMask & byteTestAddress[byteIndex]))
            {
                return false;
            }

            return true;
        }

        public static bool IPAddressIsInRange(IPAddress testAddress, IPAddress min, IPAddress max)
        {
          byte[] byteTestAddress = testAddress.GetAddressBytes();
          byte[] byteMin         = min.GetAddressBytes();
          byte[] byteMax         = max.GetAddressBytes();

          if (byteTestAddress.Length != byteMin.Length ||
              byteMin.Length         != byteMax.Length)
          {
            return (false);
          }

          bool checkMax = false;
          bool checkMin = false;

          // The loop runs over all bytes even after both bounds are settled. Equal bytes leave a
          // bound unsettled, so the next byte decides it.
          for (int i = 0; i < byteTestAddress.Length; ++i)
          {
            if (! checkMax)
            {
              if (byteMax[i] < byteTestAddress[i])
              {
                return (false);
              }

              if (byteMax[i] > byteTestAddress[i])
              {
                checkMax = true;
              }
            }

            if (! checkMin)
            {
              if (byteMin[i] > byteTestAddress[i])
              {
                return (false);
              }

              if (byteMin[i] < byteTestAddress[i])
              {
                checkMin = true;
              }
            }
          }

          return (true);
        }

        /// <summary>
        /// Self-test of IPAddressMatchesCidr over ten fixed cases. It returns false at the first
        /// case whose result differs from the expected one, and true when all ten agree.
        /// IPAddressIsInRange is not exercised.
        /// </summary>
        public static bool testRanges()
        {
            if (false == IPAddressMatchesCidr(IPAddress.Parse("128.1.2.3"), IPAddress.Parse("128.0.0.0"), 8))
            {
                return false;
            }
            if (true == IPAddressMatchesCidr(IPAddress.Parse("127.0.0.0"), IPAddress.Parse("128.0.0.0"), 8))
            {
                return false;
            }
            if (false == IPAddressMatchesCidr(IPAddress.Parse("128.0.0.0"), IPAddress.Parse("128.0.0.0"), 9))
            {
                return false;
            }
            if (true == IPAddressMatchesCidr(IPAddress.Parse("128.0.0.0"), IPAddress.Parse("128.128.0.0"), 9))
            {
                return false;
            }
            if (false == IPAddressMatchesCidr(IPAddress.Parse("128.192.1.1"), IPAddress.Parse("128.128.0.0"), 9))
            {
                return false;
            }

            if (false == IPAddressMatchesCidr(IPAddress.Parse("1.2.3.128"), IPAddress.Parse("1.2.3.4"), 24))
            {
                return false;
            }
            if (true == IPAddressMatchesCidr(IPAddress.Parse("1.2.3.4"), IPAddress.Parse("1.2.131.4"), 24))
            {
                return false;
            }
            if (false == IPAddressMatchesCidr(IPAddress.Parse("1.2.3.4"), IPAddress.Parse("1.2.3.4"), 25))
            {
                return false;
            }
            if (true == IPAddressMatchesCidr(IPAddress.Parse("1.2.3.4"), IPAddress.Parse("1.2.3.128"), 25))
            {
                return false;
            }
            if (false == IPAddressMatchesCidr(IPAddress.Parse("1.2.3.1"), IPAddress.Parse("1.2.3.14"), 25))
            {
                return false;
            }

            return true;
        }
    }
}
