using System.Linq;

namespace Core
{
	/// <summary>
	/// Resolver addresses and override values, fixed at construction; the arrays are stored as
	/// passed, not copied.
	/// </summary>
	public class Resolvers
	{
		// List of resolver IP addresses (full or partial)
		public readonly string[] ipv4;
		public readonly string[] ipv6;

		// Allow overriden hostnames in the configuration
		public readonly string probeDomainOverride;
		public readonly string certDomainOverride;
		public readonly string resolverPublicKeyOverride;

		// Used to allow/deny pulling the resolvers from the IPs/FQDN assigned to the domain requested to be protected
		public readonly bool allowTransparentProtection;

		/// <summary>
		/// Nothing is validated here, so callers must handle null arrays or overrides downstream.
		/// </summary>
		public Resolvers(string[] ipv4, 
							string[] ipv6, 
							string probeDomainOverride,
							string certDomainOverride,
							string resolverPublicKeyOverride,
							bool allowTransparentProtection)
		{
			this.ipv4 = ipv4;
			this.ipv6 = ipv6;
			this.probeDomainOverride = probeDomainOverride;
			this.certDomainOverride = certDomainOverride;
			this.resolverPublicKeyOverride = resolverPublicKeyOverride;
			this.allowTransparentProtection = allowTransparentProtection;
		}
	}
}
