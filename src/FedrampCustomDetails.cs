/*
 * Custom details tagged CustomDetailsType.Fedramp that hold authSvcHost, regHost and syncHost, set
 * once in the constructor.
 */
using System.Security.Cryptography.X509Certificates;

namespace Core
{
	public class FedrampCustomDetails : CustomDetailsBase
	{
		public readonly string authSvcHost;
		public readonly string regHost;
		public readonly string syncHost;

		public FedrampCustomDetails(string authSvcHost, string regHost, string syncHost) : base (CustomDetailsType.Fedramp)
		{
			this.authSvcHost = authSvcHost;
			this.regHost = regHost;
			this.syncHost = syncHost;
		}
	}
}
