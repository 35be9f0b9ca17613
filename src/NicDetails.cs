/*
 * Describes one adapter's DNS state for a single address family as a serializable record, and
 * compares two such records. The live constructor combines the adapter's active name servers with
 * the ones stored in the registry, and the copy constructor clones a record while dropping blank
 * entries. Matches reports the first field that differs, and the helper methods check for loopback
 * resolvers, build a resolver list that excludes loopback, and format resolv.conf-style text. The
 * two persisted classes are DataContract shapes that hold arrays of these records together with
 * transient DNS address lists.
 */
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Text;
using System.Linq;

namespace Core
{
    /// <summary>
    /// The DataMember names are the serialized keys, so changing a Name stops previously written
    /// data from reading back into that field.
    /// </summary>
    [DataContract]
    public class NicDetails
    {
        /// <summary>
        /// The reason Matches returns false. Nothing is reported only when the records match.
        /// </summary>
        public enum Difference
        {
            Nothing,
            NullOther,
            Id,
            AddressFamily,
            Dns,
            DnsReg,
            DnsIsStatic,
            DnsHasNameServerKey,
            Separator,
            IncludeTransients
        }

        [DataMember(Name = "addressFamily")]
        public AddressFamily addressFamily;

        [DataMember(Name = "description")]
        public string description;

        [DataMember(Name = "dns")]
        public List<string> dns;

        [DataMember(Name = "dnsIsStatic")]
        public bool dnsIsStatic;

        [DataMember(Name = "dnsReg")]
        public List<string> dnsReg;

        [DataMember(Name = "hasNameServerKey")]
        public bool hasNameServerKey;

        [DataMember(Name = "id")]
        public string id;

        [DataMember(Name = "name")]
        public string name;

        [DataMember(Name = "separator")]
        public char separator;

        [DataMember(Name = "includeTransientDNS")]
        public bool includeTransientDNS;

        /// <summary>
        /// Copies the scalar fields and makes new dns and dnsReg lists, so a change to the copy
        /// never affects the source record.
        /// </summary>
        public NicDetails(NicDetails other)
        {
            id = other.id;
            description = other.description;
            name = other.name;
            dnsIsStatic = other.dnsIsStatic;
            hasNameServerKey = other.hasNameServerKey;
            addressFamily = other.addressFamily;
            includeTransientDNS = other.includeTransientDNS;
            dns = new List<string>(other.dns);
            dnsReg = new List<string>(other.dnsReg);
            // Every empty entry is dropped.
            dns.RemoveAll(s => s == string.Empty);
            dnsReg.RemoveAll(s => s == string.Empty);
            separator = other.separator;
        }

        /// <summary>
        /// Builds the record from the live adapter. dns comes from NicUtils.GetNameServers, and
        /// dnsReg, the separator and both key flags come from the registry lookup done through net.
        /// </summary>
        public NicDetails(ILogging logger, INetworkAbstraction net, INetworkInterface nic, AddressFamily addressFamily)
        {
            id = nic.Id;
            name = nic.Name;
            description = nic.Description;
            this.addressFamily = addressFamily;
            dnsReg = new List<string>();

            // Holds whatever NicUtils.ShouldDisallowTransientDnsAddressesForNic returns for this
            // adapter, and a true result is logged.
            includeTransientDNS = NicUtils.ShouldDisallowTransientDnsAddressesForNic(logger, nic);
            if (includeTransientDNS)
            {
                logger.LogDebug("interface id {0} (name: '{1}') will be tagged to include transient dns address in its default resolver list",
                    nic.Id,
                    nic.Name);
            }

            dns = NicUtils.GetNameServers(nic, addressFamily);
            string[] nameservers;
            // The registry lookup writes the separator field directly through the out parameter.
            net.GetNameServersFromRegistry(logger, nic.Id, addressFamily, out nameservers, out separator);
            // A key that is present but empty still sets hasNameServerKey, while dnsIsStatic needs
            // at least one entry. Both flags use the raw array before blanks are removed, so [""]
            // gives dnsIsStatic true and an empty dnsReg.
            hasNameServerKey = nameservers != null;
            dnsIsStatic = nameservers != null && nameservers.Length > 0;
            if (nameservers != null)
            {
                dnsReg.AddRange(nameservers);
                // Every empty entry is removed; a stored value like "a,,b" may split into more
                // than one blank.
                dnsReg.RemoveAll(s => s == string.Empty);
            }
        }

        /// <summary>
        /// Compares the fields in a fixed order and reports only the first difference. Name and
        /// description are never compared, so records that differ only in those fields still match.
        /// </summary>
        public bool Matches(NicDetails other, out Difference whatIsDifferent)
        {
            whatIsDifferent = Difference.Nothing;

            if (other == null)
            {
                whatIsDifferent = Difference.NullOther;
                return false;
            }

            // The same instance matches itself without checking any field.
            if (other == this)
            {
                return true;
            }

            if (addressFamily != other.addressFamily)
            {
                whatIsDifferent = Difference.AddressFamily;
                return false;
            }

            if (id != other.id)
            {
                whatIsDifferent = Difference.Id;
                return false;
            }

            // The comparison is sensitive to order: ["a","b"] and ["b","a"] differ. Two null lists
            // count as equal, and a null list differs from any list, even an empty one.
            if (dns != null && other.dns != null)
            {
                if (!dns.SequenceEqual(other.dns))
                {
                    whatIsDifferent = Difference.Dns;
                    return false;
                }
            }
            else
            {
                if (dns == null && other.dns != null ||
                    (dns != null && other.dns == null))
                {
                    whatIsDifferent = Difference.Dns;
                    return false;
                }
            }

            if (hasNameServerKey != other.hasNameServerKey)
            {
                whatIsDifferent = Difference.DnsHasNameServerKey;
                return false;
            }

            if (dnsIsStatic != other.dnsIsStatic)
            {
                whatIsDifferent = Difference.DnsIsStatic;
                return false;
            }

            if (dnsReg != null && other.dnsReg != null)
            {
                if (!dnsReg.SequenceEqual(other.dnsReg))
                {
                    whatIsDifferent = Difference.DnsReg;
                    return false;
                }
            }
            else
            {
                if (dnsReg == null && other.dnsReg != null ||
                    (dnsReg != null && other.dnsReg == null))
                {
                    whatIsDifferent = Difference.DnsReg;
                    return false;
                }
            }

            if (separator != other.separator)
            {
                whatIsDifferent = Difference.Separator;
                return false;
            }

            if (includeTransientDNS != other.includeTransientDNS)
            {
                whatIsDifferent = Difference.IncludeTransients;
                return false;
            }

            return true;
        }

        public bool UsesLocalHostAsDnsV4(out bool isPrimaryDns)
        {
            var i = dns.IndexOf("127.0.0.1");
            isPrimaryDns = i == 0;
            return i >= 0;
        }

        public bool UsesLocalHostAsDnsRegV4(out bool isPrimaryDns)
        {
            var i = dnsReg.IndexOf("127.0.0.1");
            isPrimaryDns = i == 0;
            return i >= 0;
        }

        public bool UsesLocalHostAsDnsV6(out bool isPrimaryDns)
        {
            var i = dns.IndexOf("::1");
            isPrimaryDns = i == 0;
            return i >= 0;
        }

        public bool UsesLocalHostAsDnsRegV6(out bool isPrimaryDns)
        {
            var i = dnsReg.IndexOf("::1");
            isPrimaryDns = i == 0;
            return i >= 0;
        }

        public List<string> GetBackupResolverDnsList()
        {
            var hs = new HashSet<string>()
            {
                "::1",
                "127.0.0.1",
                string.Empty
            };

            var l = new List<string>();
            foreach (var v in this.dns)
            {
                if (!hs.Contains(v))
                {
                    l.Add(v);
                    hs.Add(v);
                }
            }
            foreach (var v in this.dnsReg)
            {
                if (!hs.Contains(v))
                {
                    l.Add(v);
                    hs.Add(v);
                }
            }

            return l;
        }

        /// <summary>
        /// Writes a header line, then one "nameserver" line per address. AppendLine("\n") adds an
        /// extra newline, so a blank line follows the header.
        /// </summary>
        public static string ToResolveConf(IEnumerable<string> dnsAddresses, string nicName)
        {
            var sb = new StringBuilder();
            sb.Append("# resolvers for ").Append(nicName).AppendLine("\n");
            foreach (var s in dnsAddresses)
            {
                sb.Append("nameserver ").AppendLine(s);
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// The same shape as PersistedNicDefaults, plus a transientDnsAddresses member with no
    /// address-family suffix.
    /// </summary>
    [DataContract]
    internal class PersistedNicDefaultsCompat
    {
        [DataMember(Name = "nicDetails")]
        public NicDetails[] details;

        [DataMember(Name = "transientDnsAddresses")]
        public string[] transientDnsAddresses;

        [DataMember(Name = "transientDnsAddresses4")]
        public string[] transientDnsAddresses4;

        [DataMember(Name = "transientDnsAddresses6")]
        public string[] transientDnsAddresses6;
    }

    /// <summary>
    /// The serialized form of a set of saved adapter records, with separate transient DNS address
    /// lists for IPv4 and IPv6.
    /// </summary>
    [DataContract]
    internal class PersistedNicDefaults
    {
        [DataMember(Name = "nicDetails")]
        public NicDetails[] details;

        [DataMember(Name = "transientDnsAddresses4")]
        public string[] transientDnsAddresses4;

        [DataMember(Name = "transientDnsAddresses6")]
        public string[] transientDnsAddresses6;
    }
}
