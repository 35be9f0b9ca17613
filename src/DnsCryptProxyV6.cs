/*
 * Sets up an IPv6 DnsCryptProxy. It gives the base constructor the InterNetworkV6 family and
 * loopback ::1, then keeps the resolver lists the constructor fills in for the two overriding
 * properties to return.
 */
using System.Net.Sockets;

namespace Core
{
    public class DnsCryptProxyV6 : DnsCryptProxy
    {
        private readonly string[] _primaryResolverCandidates;
        private readonly string[] _secondaryResolverCandidates;
        public DnsCryptProxyV6(string exeDir, string workingDirectory, ILogging logger, string[] primaryResolvers, string[] secondaryResolvers)
            : base(exeDir, workingDirectory, logger, AddressFamily.InterNetworkV6, "::1", DnsCryptProxy.OpenDNSResolverAddressV6)
        {
            // Passing null or an empty array makes the primary candidates the single
            // OpenDNSResolverAddressV6 entry, which keeps that list non-empty.
            if (primaryResolvers == null || primaryResolvers.Length == 0)
            {
                primaryResolvers = new string[] { OpenDNSResolverAddressV6 };
            }

            // Only null is replaced here. An empty secondary list stays empty, and no fallback
            // resolver is added.
            if (secondaryResolvers == null)
            {
                secondaryResolvers = new string[0];
            }

            // The properties return these same array instances, so later changes by the caller
            // show through.
            _primaryResolverCandidates = primaryResolvers;
            _secondaryResolverCandidates = secondaryResolvers;
        }

        public override string[] OdnsResolverPrimaryCandidates
        {
            get
            {
                return _primaryResolverCandidates;
            }
        }

        public override string[] OdnsResolverSecondaryCandidates
        {
            get
            {
                return _secondaryResolverCandidates;
            }
        }
    }
}
