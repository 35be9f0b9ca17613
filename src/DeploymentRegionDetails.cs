/*
 * Immutable per-region settings: a name, a FIPS flag, two host-name sets, custom details, resolver
 * settings and a resolver name, all fixed in the constructor.
 */
namespace Core
{
	public class DeploymentRegionDetails
	{
		public readonly string regionName;
		public readonly bool requireFIPS;

		public readonly ServiceHostNames legacyServiceHosts;

		public readonly ServiceHostNames deploymentKeyHosts;
		public readonly CustomDetailsBase customDetails;
		
		public readonly Resolvers resolvers;

		public readonly string resolverName;

		public DeploymentRegionDetails(string regionName, bool requireFIPS,
										ServiceHostNames legacyHosts, 
										ServiceHostNames deploymentKeyHosts, 
										CustomDetailsBase customDetails, 
										Resolvers resolvers,
										string resolverName)
		{
			this.regionName = regionName;
			this.requireFIPS = requireFIPS;
			// The parameter legacyHosts is stored under the field name legacyServiceHosts.
			this.legacyServiceHosts = legacyHosts;
			this.deploymentKeyHosts = deploymentKeyHosts;
			this.customDetails = customDetails;
			this.resolvers = resolvers;
			this.resolverName = resolverName;
		}
	}
}
