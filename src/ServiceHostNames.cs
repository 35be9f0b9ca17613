/*
 * Holds three host names set once; the samlSPHost argument is stored as samlSP.
 */
namespace Core
{
	public class ServiceHostNames 
	{
		public readonly string regHost;
		public readonly string syncHost;
		public readonly string samlSP;

		public ServiceHostNames(string regHost, string syncHost, string samlSPHost)
		{
			this.regHost = regHost;
			this.syncHost = syncHost;
			this.samlSP = samlSPHost;
		}
	}
}
