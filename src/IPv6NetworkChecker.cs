using System.Collections.Generic;
using System.Net;

namespace Core {
	/// <summary>
	/// Wraps INetworkProbe with IPv6-only semantics: only the IPv6 stack counts as a network stack,
	/// and dual stack is always required.
	/// </summary>
	public class IPv6NetworkChecker : INetworkChecker {
		private readonly ILogging _logger;
		private readonly INetworkProbe _netprobe;

		public IPv6NetworkChecker(ILogging logger, INetworkProbe networkProbe) {
			_logger = logger;
			_netprobe = networkProbe;
		}

		public HashSet<IPAddress> GetResolversForActiveNics(out bool o_systemHasIPv4Address,
			out bool o_systemHasIPv6Address) {
			return _netprobe.GetAllSystemResolvers(out o_systemHasIPv4Address, out o_systemHasIPv6Address);
		}

		public bool VerifyResolver(string resolverAddress, ushort port,
			out ResolverVerificationResult aResult, out ResolverVerificationResult aaaaResult) {
			return _netprobe.VerifyResolver(resolverAddress, port, out aResult, out aaaaResult);
		}

		public bool NetworkHasDns64() {
			bool dns64;
			_netprobe.CheckForDns64(out dns64);
			return dns64;
		}

		public void InvalidateCache() {
			_netprobe.InvalidateCache();
		}

		public bool SystemResolversAreResponding(SystemResolverProbeQType preferredProbeType,
			out bool o_networkStackExists, out bool o_dualStackExists, out bool o_dualStackRequired,
			out IPAddress o_interfaceAddressUsed) {
			o_interfaceAddressUsed = null;
			o_networkStackExists = false;

			bool netStackExists; // either IPv4 or IPv6; in IPv6-only mode, the IPv6 stack must exist
			bool v6StackExists; // ipv6; in IPv6-only mode, the IPv6 stack must exist
			bool respondsToPref;
			IPAddress interfaceAddress;
			IPAddress v4interface;

			// Uses the second response flag and the second interface address from the probe; the
			// first pair is the one IPv4NetworkChecker reads.
			_netprobe.CheckSystemResolvers(preferredProbeType, out netStackExists, out v6StackExists,
				out _, out respondsToPref, out v4interface, out interfaceAddress);

			// netStackExists is not used here, so a machine with only IPv4 reports no network
			// stack.
			o_networkStackExists = v6StackExists; // v6 tests only apply if the v6 stack exists
			o_dualStackExists = (netStackExists && v6StackExists);
			o_dualStackRequired = true; // always true in when IPv6NetworkChecker is in use
			o_interfaceAddressUsed = interfaceAddress;
			return respondsToPref;
		}
	}
}
