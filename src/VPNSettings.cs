/*
 * Login parameters, login results and deep-copy helpers. VALoginParams holds four strings, checks
 * that none is empty and formats them. VaLoginResult records timing, error count, success and ttl,
 * and its Clone also copies its params. CollectionExtensions uses these to copy result
 * dictionaries and rebuilds DnsCapabilitiesResult lists element by element.
 */
using System;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Principal;

namespace Core
{
	public class VALoginParams : ICloneable
	{
		public string clientIP;
		public string device;
		public string altUID;
		public string userName;

		public object Clone()
		{
			return new VALoginParams()
			{
				clientIP = this.clientIP,
				device = this.device,
				altUID = this.altUID,
				userName = this.userName,
			};
		}

		/// <summary>
		/// True only when all four fields are non-null and non-empty; a value of only spaces still
		/// passes.
		/// </summary>
		public bool isValid()
		{
			return 	!string.IsNullOrEmpty(this.clientIP) && 
				   	!string.IsNullOrEmpty(this.device) &&
				   	!string.IsNullOrEmpty(this.altUID) &&
					!string.IsNullOrEmpty(this.userName);
		}

		public override string ToString()
		{
			return String.Format("clientIP: {0}, device: {1}, altUID: {2}, userName: {3}", clientIP, device, altUID, userName);
		}
	}

	public class VaLoginResult : ICloneable
	{
		public DateTime lastSuccess;
		public DateTime lastFailure;
		public int errorCount;
		public bool succeeded;
		public VALoginParams loginParams;
		public ulong ttl;

		public object Clone()
		{
			VaLoginResult result = new VaLoginResult()
			{
				lastSuccess = this.lastSuccess,
				lastFailure = this.lastFailure,
				errorCount = this.errorCount,
				succeeded = this.succeeded,
				ttl = this.ttl
			};

			// A null loginParams stays null in the copy; otherwise the copy gets its own
			// VALoginParams, so editing one result's params leaves the other unchanged.
			if(this.loginParams != null)
			{
				result.loginParams = (VALoginParams)this.loginParams.Clone();
			}

			return result;
		}
	}

	public static class CollectionExtensions
	{
		public static System.Collections.Generic.Dictionary<string, VaLoginResult> DeepClone(this System.Collections.Generic.Dictionary<string, VaLoginResult> original)
		{
			// A null source gives null, not an empty dictionary; the copy uses the default key
			// comparer rather than the source's.
			if(original == null) { return null; }

			System.Collections.Generic.Dictionary<string, VaLoginResult> result = new System.Collections.Generic.Dictionary<string, VaLoginResult>();
		
			foreach (System.Collections.Generic.KeyValuePair<string, VaLoginResult> entry in original)
			{
				result.Add(entry.Key, (VaLoginResult)entry.Value.Clone());
			}
			return result;
		}

		public static System.Collections.Generic.List<DnsCapabilitiesResult> DeepClone(this System.Collections.Generic.List<DnsCapabilitiesResult> original)
		{
			if(original == null) { return null; }

			System.Collections.Generic.List<DnsCapabilitiesResult> result = new System.Collections.Generic.List<DnsCapabilitiesResult>();
		
			foreach (DnsCapabilitiesResult entry in original)
			{
				// Each element is rebuilt from altUidsSupported, ttl and ip, so the list and its
				// elements are new objects.
				result.Add(new DnsCapabilitiesResult() {
					altUidsSupported = entry.altUidsSupported,
					ttl = entry.ttl,
					ip = entry.ip
				});
			}
			return result;
		}
	}
}
