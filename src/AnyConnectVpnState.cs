/*
 * Data contracts for the VPN client's state and upgrade readiness; each member is bound to the
 * wire key named in its DataMember attribute, not to its C# name.
 */
using System.Runtime.Serialization;

namespace Core
{
    [DataContract]
    public class AnyConnectVpnState
    {
        /// <summary>
        /// State of one address family; the same shape is used for the IPv4 and the IPv6 entries.
        /// </summary>
        [DataMember(Name = "state")]
        public string State;

        [DataMember(Name = "vpn_type")]
        public string VpnType;

        [DataMember(Name = "dns")]
        public string[] Dns;

        [DataMember(Name = "tunnel_all_dns")]
        public bool TunnelAllDns;

        [DataMember(Name = "split_dns")]
        public bool SplitDns;

        [DataMember(Name = "split_dns_domains")]
        public string[] SplitDnsDomains;

        [DataMember(Name = "split_include_networks")]
        public string[] SplitIncludeNetworks;
    }

    [DataContract]
    public class AnyConnectVpnStateDetails
    {
        [DataMember(Name = "version")]
        public int version;

        /// <summary>
        /// IPv4 and IPv6 state are sent as separate objects under their own keys.
        /// </summary>
        [DataMember(Name = "vpn_ipv4")]
        public AnyConnectVpnState IPv4;

        [DataMember(Name = "vpn_ipv6")]
        public AnyConnectVpnState IPv6;

        [DataMember(Name = "tnd")]
        public string Tnd;

        [DataMember(Name = "force_respect_tnd")]
        public bool ForceRespectTnd;

        /// <summary>
        /// The C# name differs from the wire key "force_disable_on_full_tunnel".
        /// </summary>
        [DataMember(Name = "force_disable_on_full_tunnel")]
        public bool DisableOnFullTunnelVpn;
    }

    [DataContract]
    public class AnyConnectUpgradeStateDetails
    {
        [DataMember(Name = "version")]
        public int version;

        [DataMember(Name = "upgradeIsReady")]
        public bool UpgradeIsReady;
    }
}
