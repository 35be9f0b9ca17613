/*
 * Derives the DNS stack mode and per-family enablement from feature flags and synced policy,
 * treating a null policy as DNS off.
 */
using System;

namespace Core
{
    public static class Utils
    {
        /// <summary>
        /// The single-stack IPv6 flag wins even when policy is null; flags itself is dereferenced
        /// first and must be non-null.
        /// </summary>
        public static DnsNetworkStackOption DetermineDnsNetworkStackOption(Flags flags, SyncResponseData policy)
        {
            if (flags.EnableSingleStackIPV6)
            {
                return DnsNetworkStackOption.IndependentStacks;
            }

            if (policy == null)
            {
                return DnsNetworkStackOption.DNSOff;
            }

            var dnsNetworkStackOption = policy.EnableIPv4IPv6SingleDualStackDNS;
            return dnsNetworkStackOption;
        }

        /// <summary>
        /// Ignores flags; IPv4 is on in every policy mode except DNSOff, including
        /// IndependentStacks.
        /// </summary>
        public static bool IsIPV4Enabled(SyncResponseData policy)
        {
            if (policy == null)
            {
                return false;
            }

            return policy.EnableIPv4IPv6SingleDualStackDNS !=
                   DnsNetworkStackOption.DNSOff;
        }

        /// <summary>
        /// Ignores flags; only DualStack and IndependentStacks enable IPv6, while IPv4Only and
        /// DNSOff return false.
        /// </summary>
        public static bool IsIPV6Enabled(SyncResponseData policy)
        {
            if (policy == null)
            {
                return false;
            }

            return policy.EnableIPv4IPv6SingleDualStackDNS ==
                       DnsNetworkStackOption.DualStack ||
                   policy.EnableIPv4IPv6SingleDualStackDNS ==
                       DnsNetworkStackOption.IndependentStacks;
        }
    }
}
