/*
 * Registers and unregisters a user session with a remote host over HTTPS. doLogin and doLogout
 * each build a form-encoded body through requestBody and turn the given address into a URL with
 * getVAURL. They log both at debug level through the injected logger, then pass them to the
 * injected transport as a POST. The transport's status code and response text reach the caller
 * through the out parameters. The class keeps no state besides its constructor fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core;
using logger = Core.Logger;

namespace Core
{
	public class ALTUID
	{
		private readonly ITransport _transport;
		private readonly string _version;
		private readonly ILogging _logger;

		public ALTUID(ITransport transport, string version, ILogging logger)
		{
			_transport = transport;
			_version = version;
			_logger = logger;
		}
		
		/// <summary>
		/// Values are form-encoded, so a value holding '&amp;' or '=' stays within its field.
		/// Add throws on a duplicate key, so each key may appear only once.
		/// </summary>
		private string requestBody(string username, AuthType authType, string clientIP, string deviceID, string altUID)
		{
			// URL properties
			Dictionary<string, string> urlProperties = new Dictionary<string, string>(){ {"VERSION", "1.0"}};
			urlProperties.Add("Type", authType == AuthType.login ? "Login" : "Logout");
			urlProperties.Add("Username", username);
			urlProperties.Add("IP", clientIP);
			urlProperties.Add("ALT-UIDS", altUID);
			urlProperties.Add("Device", deviceID);
			
			List<string> queryStrings = new List<string>();
			foreach (KeyValuePair<string, string> pair in urlProperties)
			{
				// Only the value is encoded, since the keys are fixed literals; for example a
				// username of "a b" becomes Username=a+b.
				queryStrings.Add(string.Format("{0}={1}", pair.Key, System.Net.WebUtility.UrlEncode(pair.Value)));
			}
			
			string postBody = String.Join("&", queryStrings.ToArray());
			
			return postBody; 
		}
		
		private static string getVAURL(string vaIP)
		{
			// No path is appended, so the POST goes to the root of the given host.
			return String.Format(@"https://{0}", vaIP);
		}

		/// <summary>
		/// Sends Type=Login. Exceptions from the body builder or the transport are not caught here,
		/// so callers must handle them.
		/// </summary>
		public void doLogin(string vaIP, string clientIP, string device, string altUID, string userName, out int responseCode, out string serverResponseMessage)
		{
			string postBody = requestBody(userName, AuthType.login, clientIP, device, altUID);
			string url = getVAURL(vaIP);
			_logger.LogDebug("doLogin: {0} {1}", url, postBody);
			// Send the request
			_transport.SendWebPOST(url, true, postBody, out responseCode, out serverResponseMessage);
		}

		/// <summary>
		/// Sends the same request as doLogin, except that the body carries Type=Logout.
		/// </summary>
		public void doLogout(string vaIP, string clientIP, string device, string altUID, string userName, out int responseCode, out string serverResponseMessage)
		{
			string postBody = requestBody(userName, AuthType.logout, clientIP, device, altUID);
			string url = getVAURL(vaIP);
			_logger.LogDebug("doLogout: {0} {1}", url, postBody);
			// Send the request
			_transport.SendWebPOST(getVAURL(vaIP), true, postBody, out responseCode, out serverResponseMessage);
		}
	}
}
