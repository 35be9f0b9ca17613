using System.Net.Sockets;

namespace Core
{
    public class DnsCryptProxyV4 : DnsCryptProxy
    {
        private readonly string[] _primaryResolverCandidates;
        private readonly string[] _secondaryResolverCandidates;
        public DnsCryptProxyV4(string exeDir, string workingDirectory, ILogging logger, string[] primaryResolvers, string[] secondaryResolvers)
            : base(exeDir, workingDirectory, logger, AddressFamily.InterNetwork, "127.0.0.1", DnsCryptProxy.OpenDNSResolverAddressV4)
        {
            // A null or empty primary list becomes the single OpenDNSResolverAddressV4 entry, so
            // the primary candidates always hold at least one address.
            if (primaryResolvers == null || primaryResolvers.Length == 0)
            {
                primaryResolvers = new string[] { OpenDNSResolverAddressV4 };
            }
            // A null secondary list becomes an empty array, with no default address, so callers
            // can loop over it without a null check.
            if (secondaryResolvers == null)
            {
                secondaryResolvers = new string[0];
            }

            // The caller's arrays are kept by reference, not copied.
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
