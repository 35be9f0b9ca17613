/*
 * Builds a compact text snapshot of the machine's active network interfaces and compares two such
 * snapshots. The constructor runs BuildNICString once over the supplied interfaces. That pass
 * drops null, down, loopback, address-less and link-local-only interfaces, and stores two readonly
 * strings: a compact record list and a labeled variant. ToString wraps the compact string in a
 * telemetry record through the inherited FormatRecord. GenerateVerboseDiff takes two compact
 * strings in that same format, parses each record with ParseNicRecord, and reports added, removed
 * and changed interfaces by name. Any change to the record layout in BuildNICString must therefore
 * be mirrored in the regexes and field indexing there.
 */
namespace Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Net;
    using System.Text.RegularExpressions;
    using System.Net.NetworkInformation;
    using System.Security.Cryptography;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;
    using Microsoft.Win32;

    /// <summary>
    /// This object is used to format a string that explains the current network configuration
    /// </summary>
    public class NetworkConfigTelemetry : Telemetry
    {
        /// <summary>
        /// Compact form: '{', then records joined by '|', then '}'. Each record is
        /// name,type[,hash],[addresses],[gateways],[dns], the shape that ParseNicRecord and
        /// GenerateVerboseDiff expect.
        /// </summary>
        public readonly string nicString;
        /// <summary>
        /// Labeled form that shares the name,type[,hash] prefix but spells out the ipv4, ipv6,
        /// gateway4, gateway6, dns4 and dns6 lists separately; ToString does not use it.
        /// </summary>
        public readonly string hrNicString;
        public NetworkConfigTelemetry(ILogging _log, INetworkInterface[] nics)
        {
            // Both strings are computed once here from the interfaces as they are at construction
            // time; nothing refreshes them afterwards.
            BuildNICString(_log, nics, out this.nicString, out this.hrNicString);
        }
        /// <summary>
        /// Format the info for sending to the telemetry receiver.
        /// </summary>
        public string ToString(string comments)
        {
            // Null comments become empty. Comments containing the base class's field separator are
            // replaced wholesale by a fixed marker rather than escaped.
            if (comments == null)
            {
                comments = String.Empty;
            }
            else if (ContainsFieldSeparator(comments))
            {
                comments = "{contains field separator}";
            }
            // The record is tagged "nc" and carries the current process id, the compact nic string
            // and the comments; the labeled string is not included.
            return FormatRecord("nc", System.Diagnostics.Process.GetCurrentProcess().Id,
                    this.nicString,
                    comments);
        }

        public override string ToString()
        {
            // Same as passing no comments, so the comments field comes out empty.
            return ToString(null);
        }

        /// <summary>
        /// Build a string that describes all current nics
        /// </summary>
        private static void BuildNICString(ILogging _log, INetworkInterface[] nics, out string result, out string hrResult)
        {
            // note that it's possible to have multiple nics with the same name, so that should not
            // be the key Dictionary.  MAC is an alternative, but dev hosts don't always have
            // a MAC.  So, have a list.
            List<string> nicStrings = new List<string>();
            List<string> hrNicStrings = new List<string>();
            // Each interface is handled inside its own try, so an exception on one is logged and
            // the loop moves on. Only interfaces that reach the end add an entry, and they add one
            // to both lists together.
            foreach (var nic in nics)
            {
                try
                {
                    if (nic == null)
                    {
                        continue;
                    }

                    if (nic.OperationalStatus != OperationalStatus.Up)
                    {
                        continue;
                    }

                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    {
                        // we're not interested in gathering data on the "fake" loopback nic
                        continue;
                    }

                    var properties = nic.GetIPProperties();

                    // if not IPv4 and not IPv6, this can't be used.
                    if (!nic.Supports(NetworkInterfaceComponent.IPv4) &&
                        !nic.Supports(NetworkInterfaceComponent.IPv6))
                    {
                        continue;
                    }

                    // touching these properties is required to filter out
                    //  useless nics for this app, but can throw, so CYA
                    try
                    {
                        if (nic.Supports(NetworkInterfaceComponent.IPv4))
                        {
                            properties.GetIPv4Properties();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed probe is only logged; the interface still goes on to the
                        // address checks below.
                        _log.LogError("Unexpected Error getting IPv4 properties for nic '{0}'': {1}", nic.Name, ex);
                    }

                    try
                    {
                        if (nic.Supports(NetworkInterfaceComponent.IPv6))
                        {
                            properties.GetIPv6Properties();
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.LogError("Unexpected Error getting IPv6 properties for nic '{0}'': {1}", nic.Name, ex);
                    }

                    var name = nic.Name;
                    var type = nic.NetworkInterfaceType;
                    // Both lists already exclude addresses that NicUtils.IsLinkLocal flags, so an
                    // interface whose only addresses are flagged that way is dropped here.
                    string[] addresses4 = GetIPv4Addresses(nic);
                    string[] addresses6 = GetIPv6Addresses(nic);
                    if (addresses4.Length == 0 && addresses6.Length == 0)
                    {
                        continue;
                    }

                    // if this looks like a vswitch, exclude it:
                    //       Core NIC: auto/Intel(R) WiFi Link 5100 AGN [Type: w, Addrs: [169.254.78.33,fe80::f887:baba:2257:4e21], gw: [], dns: []]
                    //       Core NIC: auto/vEthernet (Hyper-V Virtual Ethernet Adapter) [Type: e, Addrs: [169.254.219.224,fe80::b9ef:b7ea:8735:dbe0], gw: [], dns: []]
                    // We might need to do the same for other port driver VMs.
                    bool linkLocalIPAddressesOnly = true;
                    // The flag starts true and is ANDed over every unicast address, so it stays
                    // true only if all of them are link-local by IsLinkLocalAddress. An interface
                    // with one routable address among link-local ones is kept.
                    foreach (var ad in nic.GetIPProperties().UnicastAddresses)
                    {
                        linkLocalIPAddressesOnly &= IsLinkLocalAddress(ad.Address);
                    }
                    if (linkLocalIPAddressesOnly)
                    {
                        continue;
                    }

                    StringBuilder sb = new StringBuilder();
                    StringBuilder asb = new StringBuilder();
                    // The record prefix is the interface name, then a one-letter type code.
                    // Wireless adds a third field holding the SHA-1 hex of GetSSID's result, or
                    // not-available when it returns null.
                    sb.Append(name).Append(',');

                    switch (type)
                    {
                        case NetworkInterfaceType.Wireless80211:
                            sb.Append('w').Append(',');
                            string ssid = GetSSID(nic);
                            if (ssid != null)
                            {
                                // A non-null result becomes 40 uppercase hex characters from
                                // ComputeSha1, so the raw profile name does not appear in the
                                // record.
                                sb.Append(ComputeSha1(GetSSID(nic))).Append(',');
                            }
                            else
                            {
                                sb.Append("not-available,");
                            }
                            break;

                        // All five Ethernet variants collapse to the single code e; any type not
                        // listed in this switch falls to o.
                        case NetworkInterfaceType.Ethernet:
                        case NetworkInterfaceType.Ethernet3Megabit:
                        case NetworkInterfaceType.FastEthernetT:
                        case NetworkInterfaceType.FastEthernetFx:
                        case NetworkInterfaceType.GigabitEthernet:
                            sb.Append('e').Append(',');
                            break;

                        case NetworkInterfaceType.Tunnel:
                            sb.Append('t').Append(',');
                            break;

                        case NetworkInterfaceType.Ppp:
                            sb.Append('p').Append(',');
                            break;

                        default:
                            sb.Append('o').Append(',');    // o == other
                            break;
                    }
                    // Copies the name,type[,hash] prefix into the labeled builder before sb gains
                    // its address lists, so both strings share it.
                    asb.Append(sb);

                    // build the IP addresses list
                    sb.Append("[");
                    if (addresses4.Length != 0)
                    {
                        sb.Append(string.Join(",", addresses4));
                        if (addresses6.Length != 0)
                        {
                            sb.Append(',');
                        }
                    }
                    if (addresses6.Length != 0)
                    {
                        sb.Append(string.Join(",", addresses6));
                    }
                    sb.Append(']').Append(',');

                    // gateways
                    sb.Append("[");
                    string[] gateways4 = GetIPV4Gateways(nic);
                    string[] gateways6 = GetIPV6Gateways(nic);
                    // Same join rule as the addresses: a separating comma appears only when both
                    // families have entries.
                    if (gateways4.Length != 0)
                    {
                        sb.Append(string.Join(",", gateways4));
                        if (gateways6.Length != 0)
                        {
                            sb.Append(',');
                        }
                    }
                    if (gateways6.Length != 0)
                    {
                        sb.Append(string.Join(",", gateways6));
                    }
                    sb.Append(']').Append(',');

                    // DNS
                    sb.Append("[");
                    string[] dns4 = GetIPV4DNSAddresses(nic);
                    string[] dns6 = GetIPV6DNSAddresses(nic);
                    if (dns4.Length != 0)
                    {
                        sb.Append(string.Join(",", dns4));
                        if (dns6.Length != 0)
                        {
                            sb.Append(',');
                        }
                    }
                    if (dns6.Length != 0)
                    {
                        sb.Append(string.Join(",", dns6));
                    }
                    // No trailing comma follows the DNS list, so the record ends with ']' as
                    // ParseNicRecord's patterns require.
                    sb.Append(']');

                    // the HR version
                    asb.Append("ipv4=[").Append(string.Join(",", addresses4)).Append(']').Append(',');
                    asb.Append("ipv6=[").Append(string.Join(",", addresses6)).Append(']').Append(',');
                    asb.Append("gateway4=[").Append(string.Join(",", GetIPV4Gateways(nic))).Append(']').Append(',');
                    asb.Append("gateway6=[").Append(string.Join(",", GetIPV6Gateways(nic))).Append(']').Append(',');
                    asb.Append("dns4=[").Append(string.Join(",", GetIPV4DNSAddresses(nic))).Append(']').Append(',');
                    asb.Append("dns6=[").Append(string.Join(",", GetIPV6DNSAddresses(nic))).Append(']');

                    nicStrings.Add(sb.ToString());
                    hrNicStrings.Add(asb.ToString());
                }
                catch (Exception ex)
                {
                    _log.LogError("Unexpected Error in BuildNICString {0}", ex);
                }

            }

            result = "{" + string.Join("|", nicStrings.ToArray()) + "}";
            hrResult = "{" + string.Join("|", hrNicStrings.ToArray()) + "}";
        }

        public static bool IsLinkLocalAddress(IPAddress addr)
        {
            if (addr.IsIPv6LinkLocal)
            {
                return true;
            }
            return addr.ToString().StartsWith("169.254.");
        }

        /// <summary>
        /// Returns the non-link-local IPv4 unicast addresses as text, in the order the interface
        /// reports them; the link-local test here is NicUtils.IsLinkLocal, not IsLinkLocalAddress.
        /// </summary>
        private static string[] GetIPv4Addresses(INetworkInterface nic)
        {
            List<string> addrs = new List<string>();
            foreach (var address in nic.GetIPProperties().UnicastAddresses)
            {
                if (NicUtils.IsLinkLocal(address.Address))
                {
                    continue;
                }

                if (address.Address.AddressFamily != AddressFamily.InterNetwork)
                {
                    // not an IPv4 address
                    continue;
                }
                
                addrs.Add(address.Address.ToString());
            }

            return addrs.ToArray();
        }

        /// <summary>
        /// IPv6 counterpart of GetIPv4Addresses, with the same NicUtils.IsLinkLocal filter and
        /// ordering.
        /// </summary>
        private static string[] GetIPv6Addresses(INetworkInterface nic)
        {
            List<string> addrs = new List<string>();
            foreach (var address in nic.GetIPProperties().UnicastAddresses)
            {
                if (NicUtils.IsLinkLocal(address.Address))
                {
                    continue;
                }

                if (address.Address.AddressFamily != AddressFamily.InterNetworkV6)
                {
                    // not an IPv6 address
                    continue;
                }
                
                addrs.Add(address.Address.ToString());
            }

            return addrs.ToArray();
        }

        /// <summary>
        /// Retrieve the IPv4 gateways for the specified NIC
        /// </summary>
        private static string[] GetIPV4Gateways(INetworkInterface nic)
        {
            // Keeps only InterNetwork gateway entries, as text, in reported order; an interface
            // without gateways gives an empty array.
            List<string> gateways = new List<string>();
            foreach (IGatewayIPAddressInformation gatewayAddress in nic.GetIPProperties().GatewayAddresses)
            {
                if(gatewayAddress.Address.AddressFamily != AddressFamily.InterNetwork)
                {
                    // not an IPv4 address
                    continue;
                }

                gateways.Add(gatewayAddress.Address.ToString());
            }
            return gateways.ToArray();
        }

        private static string[] GetIPV4DNSAddresses(INetworkInterface nic)
        {
            // Name-server selection is delegated to NicUtils.GetNameServers, filtered by address
            // family; the result is turned into an array so callers can test Length.
            return NicUtils.GetNameServers(nic, AddressFamily.InterNetwork).ToArray();
        }

        private static string[] GetIPV6Gateways(INetworkInterface nic)
        {
            // Mirror of GetIPV4Gateways that keeps only InterNetworkV6 gateways.
            List<string> gateways = new List<string>();
            foreach (IGatewayIPAddressInformation gatewayAddress in nic.GetIPProperties().GatewayAddresses)
            {
                if (gatewayAddress.Address.AddressFamily != AddressFamily.InterNetworkV6)
                {
                    // not an IPv6 address
                    continue;
                }

                gateways.Add(gatewayAddress.Address.ToString());
            }
            return gateways.ToArray();
        }

        private static string[] GetIPV6DNSAddresses(INetworkInterface nic)
        {
            return NicUtils.GetNameServers(nic, AddressFamily.InterNetworkV6).ToArray();
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of str and renders each of the 20 digest bytes as two uppercase
        /// hex digits, giving a 40-character string; str must not be null.
        /// </summary>
        public static string ComputeSha1(string str)
        {
            using (var sha1 = new SHA1CryptoServiceProvider())
            {
                byte[] hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(str));
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("X2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// This method is used take a NIC connection, and find the SSID that it's connected to
        /// NOTE: if that NIC later disconnects and reconnects to a different SSID, the resulting
        /// DNS value will be different, even though the NIC is the same
        /// </summary>
        public static string GetSSID(INetworkInterface nic)
        {
            // Both pointers start at zero so the finally block can tell which native resources
            // were actually obtained and release only those.
            IntPtr wlanHandle = IntPtr.Zero;
            IntPtr pResult = IntPtr.Zero;
            try
            {
                uint wlanNegotiatedVersion;
                // Requests client version 2 of the native WLAN API; any nonzero return is treated
                // as the API being unavailable and yields null.
                int openResult = WlanApi.WlanOpenHandle(2u, IntPtr.Zero, out wlanNegotiatedVersion, out wlanHandle);
                if (openResult != 0)
                {
                    // give up on this, no wlan api
                    return null;
                }

                int dataSize = 0;
                // The interface Id must parse as a GUID; an Id that does not parse throws, and the
                // catch below turns that into null.
                var ifGuid = new Guid(nic.Id);
                WlanApi.OpcodeValueType wValueType;

                // Asks for the current connection attributes. On success, pResult points to memory
                // owned by the WLAN API, which finally frees.
                int qryResult = WlanApi.WlanQueryInterface(wlanHandle, ifGuid, WlanApi.IntfOpcode.CurrentConnection, IntPtr.Zero, out dataSize, out pResult, out wValueType);
                if (qryResult != 0)
                {
                    return null;
                }

                // PtrToStructure copies the native block into a managed struct, so profileName
                // stays valid after finally frees pResult. The value returned is the connection's
                // profile name.
                var connectionAttrib = (WlanApi.ConnectionAttributes)Marshal.PtrToStructure(pResult, typeof(WlanApi.ConnectionAttributes));
                return connectionAttrib.profileName;
            }
            catch (Exception)
            {
                // any exception, use the default "not available"
            }
            finally
            {
                // cleanup, both success and failure
                if (pResult != IntPtr.Zero)
                {
                    // Runs after the return value has been computed, whether the method succeeds,
                    // returns early or throws.
                    WlanApi.WlanFreeMemory(pResult);
                }
                if (wlanHandle != IntPtr.Zero)
                {
                    WlanApi.WlanCloseHandle(wlanHandle, IntPtr.Zero);
                }
            }

            // Reached only when the catch above swallowed an exception.
            return null;
        }

        
        /// <summary>
        /// Parse the nicRecord using a regex which matches with or without the network name
        /// </summary>
        /// <param name="nicRecord">The record to parse</param>
        /// <returns>A parsed string array</returns>
        private static string[] ParseNicRecord(string nicRecord)
        {
            // Six-field pattern: name, a one-character type, the wireless third field, then three
            // bracketed lists. A five-field record cannot satisfy it, because only three bracketed
            // lists follow its type.
            Match matchWithName = new Regex(@"^(.+),(.),(.+),(\[.*\]),(\[.*\]),(\[.*\])$").Match(nicRecord);
            if (matchWithName.Success)
            {
                return new string[]{
                    matchWithName.Groups[1].Value,
                    matchWithName.Groups[2].Value,
                    matchWithName.Groups[3].Value,
                    matchWithName.Groups[4].Value,
                    matchWithName.Groups[5].Value,
                    matchWithName.Groups[6].Value};
            }

            Match matchWithoutName = new Regex(@"^(.+),(.),(\[.*\]),(\[.*\]),(\[.*\])$").Match(nicRecord);
            if (matchWithoutName.Success)
            {
                return new string[]{
                    matchWithoutName.Groups[1].Value,
                    matchWithoutName.Groups[2].Value,
                    matchWithoutName.Groups[3].Value,
                    matchWithoutName.Groups[4].Value,
                    matchWithoutName.Groups[5].Value};
            }

            // Anything matching neither shape, such as the empty string produced by splitting {},
            // returns null, and the caller skips it.
            return null;
        }

        public static string GenerateVerboseDiff(string newNicString, string oldNicString)
        {
            // Either input being null or shorter than two characters gives an empty diff, since at
            // least the surrounding braces are needed.
            if (oldNicString == null || oldNicString.Length < 2 || newNicString == null || newNicString.Length < 2)
            {
                return "";
            }

            // Un-bracket the strings
            newNicString = newNicString.Substring(1, newNicString.Length - 2);
            oldNicString = oldNicString.Substring(1, oldNicString.Length - 2);

            // Split the NIC records
            string[] newNicRecords = newNicString.Split(new char[] { '|' });
            string[] oldNicRecords = oldNicString.Split(new char[] { '|' });

            // Create dictionaries containing nic record parts keyed by nic id -- if we have duplicate nicIds, this will take the last
            Dictionary<string, string[]> newNicRecordDict = new Dictionary<string, string[]>();
            Dictionary<string, string[]> oldNicRecordDict = new Dictionary<string, string[]>();

            // Keep lists of ids in their original order
            List<string> newNicIds = new List<string>();
            List<string> oldNicIds = new List<string>();

            // Records are keyed by field 0, the interface name, and unparsable records are dropped
            // without a message. An id repeated in the input appears once per occurrence in the id
            // lists.
            foreach (string newNicRecord in newNicRecords)
            {
                string[] newParts = ParseNicRecord(newNicRecord);
                if (newParts != null)
                {
                    newNicRecordDict[newParts[0]] = newParts;
                    newNicIds.Add(newParts[0]);
                }
            }

            foreach (string oldNicRecord in oldNicRecords)
            {
                string[] oldParts = ParseNicRecord(oldNicRecord);
                if (oldParts != null)
                {
                    oldNicRecordDict[oldParts[0]] = oldParts;
                    oldNicIds.Add(oldParts[0]);
                }
            }

            // Create a buffer to hold the overall string diff
            StringBuilder fullDiff = new StringBuilder();

            // First detect any added or removed nics
            if (!new HashSet<string>(oldNicRecordDict.Keys).SetEquals(newNicRecordDict.Keys))
            {
                // Added ids keep the new snapshot's order and removed ids keep the old one's; all
                // additions are listed before any removal.
                List<string> addedIds = new List<string>();
                foreach (string newNicId in newNicIds)
                {
                    if (!oldNicRecordDict.ContainsKey(newNicId))
                    {
                        addedIds.Add(newNicId);
                    }
                }

                List<string> removedIds = new List<string>();
                foreach (string oldNicId in oldNicIds)
                {
                    if (!newNicRecordDict.ContainsKey(oldNicId))
                    {
                        removedIds.Add(oldNicId);
                    }
                }

                foreach (string addedId in addedIds)
                {
                    // ", " separates entries across the whole diff, whether they are additions,
                    // removals or changes.
                    if (fullDiff.Length > 0)
                    {
                        fullDiff.Append(", ");
                    }

                    fullDiff.Append("added ").Append(addedId);
                }

                foreach (string removedId in removedIds)
                {
                    if (fullDiff.Length > 0)
                    {
                        fullDiff.Append(", ");
                    }

                    fullDiff.Append("removed ").Append(removedId);
                }
            }

            // Now produce diffs for nics which changed
            foreach (string id in newNicIds)
            {
                // Only ids present in both snapshots are compared field by field; new ones were
                // already reported as added.
                if (!oldNicRecordDict.ContainsKey(id))
                {
                    continue;
                }

                string[] newNicRecordParts = newNicRecordDict[id];
                string[] oldNicRecordParts = oldNicRecordDict[id];

                StringBuilder nicDiff = new StringBuilder(id + ":");

                // Index 0 is the name, so reading starts at 1. The third field is consumed only
                // when that side's type is w, which keeps the later fields aligned when one side
                // is wireless and the other is not.
                int newIndex = 1;
                int oldIndex = 1;

                string newType = newNicRecordParts[newIndex++];
                string oldType = oldNicRecordParts[oldIndex++];

                string newSsid = null;
                string oldSsid = null;
                if ("w" == newType)
                {
                    newSsid = newNicRecordParts[newIndex++];
                }
                if ("w" == oldType)
                {
                    oldSsid = oldNicRecordParts[oldIndex++];
                }

                string newIp = newNicRecordParts[newIndex++];
                string oldIp = oldNicRecordParts[oldIndex++];

                string newGateways = newNicRecordParts[newIndex++];
                string oldGateways = oldNicRecordParts[oldIndex++];

                // DNS is the last field, so its index is not advanced.
                string newDns = newNicRecordParts[newIndex];
                string oldDns = oldNicRecordParts[oldIndex];

                // hasChanges starts true and becomes false once any difference is written. False
                // then means both that a ';' must precede the next difference and that this nic
                // belongs in the output.
                bool hasChanges = true;
                if (newType != oldType)
                {
                    nicDiff.Append("type:").Append(oldType).Append("=>").Append(newType);
                    hasChanges = false;
                }

                // A null SSID on one side appends as empty text. For example, an e-to-w change on
                // eth0 gives eth0:type:e=>w;ssid:=><hash>.
                if (newSsid != oldSsid)
                {
                    if (!hasChanges)
                    {
                        nicDiff.Append(";");
                    }
                    nicDiff.Append("ssid:").Append(oldSsid).Append("=>").Append(newSsid);
                    hasChanges = false;
                }

                if (newIp != oldIp)
                {
                    if (!hasChanges)
                    {
                        nicDiff.Append(";");
                    }
                    nicDiff.Append("ip:").Append(oldIp).Append("=>").Append(newIp);
                    hasChanges = false;
                }

                if (newGateways != oldGateways)
                {
                    if (!hasChanges)
                    {
                        nicDiff.Append(";");
                    }
                    nicDiff.Append("gateways:").Append(oldGateways).Append("=>").Append(newGateways);
                    hasChanges = false;
                }

                if (newDns != oldDns)
                {
                    if (!hasChanges)
                    {
                        nicDiff.Append(";");
                    }
                    nicDiff.Append("dns:").Append(oldDns).Append("=>").Append(newDns);
                    hasChanges = false;
                }

                if (!hasChanges)
                {
                    if (fullDiff.Length > 0)
                    {
                        fullDiff.Append(", ");
                    }

                    fullDiff.Append(nicDiff);
                }
            }

            return fullDiff.ToString();
        }
    }
}
