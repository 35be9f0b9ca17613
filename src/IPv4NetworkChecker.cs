/*
 * Implements INetworkChecker for IPv4-only operation by passing every query to the injected
 * INetworkProbe. In SystemResolversAreResponding it reshapes the probe's results so that
 * dual-stack support is reported but never required.
 */
using System.Collections.Generic;
using System.Net;

namespace Core {
	public class IPv4NetworkChecker : INetworkChecker {
		private readonly ILogging _logger;
		private readonly INetworkProbe _netprobe;

		public IPv4NetworkChecker(ILogging logger, INetworkProbe networkProbe) {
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
			bool netStackExists, v6StackExists, respondsToPref;
			IPAddress interfaceAddress;
			IPAddress v6Addr;
			// Takes the third out value as the answer and the fifth as the interface address, and
			// discards the fourth.
			_netprobe.CheckSystemResolvers(preferredProbeType, out netStackExists, out v6StackExists,
				out respondsToPref, out _, out interfaceAddress, out v6Addr);
			o_networkStackExists = netStackExists;
			// Dual stack counts as present only when the probe reports both a network stack and an
			// IPv6 stack.
			o_dualStackExists = netStackExists && v6StackExists;
			o_dualStackRequired = false; // always false in when IPv4NetworkChecker is in use
			o_interfaceAddressUsed = interfaceAddress;
			return respondsToPref;
		}
	}
}
