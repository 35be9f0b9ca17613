/*
 * Detects once per process which TLS protocol versions the runtime accepts up to a configured
 * maximum, and applies that mask whenever an instance is created, along with other process-wide
 * ServicePointManager settings. Instances send HTTP GET, HEAD, POST and conditional GET requests
 * that share one pattern: set the static WebRequest.DefaultWebProxy from the instance's proxy
 * flag, make up to two attempts, and on some final failures flip the flag so the next call takes
 * the other route. The proxy is chosen before the loop, so a flip never changes the remaining
 * attempt of the same call. Public static methods read the detected mask, read the live setting
 * and override it.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Linq;
using System.IO.Compression;
using System.Collections.Generic;

namespace Core
{
   public class Transport : ITransport
   {
      /// <summary>
      /// Each request method loops retry from 0 through MaxRetries inclusive, so a value of 1 gives
      /// two attempts per call; a followed redirect does not use one up.
      /// </summary>
      private const int MaxRetries = 1;
      /// <summary>
      /// SendWebPOST follows at most this many consecutive 3xx responses before going back to the
      /// original URL.
      /// </summary>
      private const int MaxRedirects = 3;
      /// <summary>
      /// Used as a key into the copied header dictionary and compared with the value by exact
      /// string equality, so only a header spelled exactly this way with exactly the value gzip
      /// triggers decompression.
      /// </summary>
      private const string ContentEncoding = "Content-Encoding";
      private const string GzipEncoding = "gzip";
      /// <summary>
      /// Captured once in the static constructor, before any instance sets
      /// WebRequest.DefaultWebProxy to null, so it is the proxy that later calls restore when
      /// _useProxy is true. When it is null, the toggling only switches between null and null and
      /// its debug logs stay silent.
      /// </summary>
      private static readonly IWebProxy s_defaultWebProxy;
      private readonly ILogging _logger;
      /// <summary>
      /// Per-instance choice read at the start of each request method; it starts true, and failures
      /// flip it so the next call tries the other route.
      /// </summary>
      private bool _useProxy;
      /// <summary>
      /// Result of DetectMask from the static constructor; the instance constructor logs the
      /// detected mask only when this is true.
      /// </summary>
      private static bool s_detectResult = false;
      /// <summary>
      /// Protocols probed by DetectMask, highest first; their order decides the order of names in
      /// the readable mask string.
      /// </summary>
      private static List<OurSecurityProtocols> s_tlsLevels = new List<OurSecurityProtocols>();
      /// <summary>
      /// Seeded from the list so DetectMask can tell which enum values are already present.
      /// </summary>
      private static HashSet<SecurityProtocolType> s_tlsLevelsHash = new HashSet<SecurityProtocolType>();

      /// <summary>
      ///   This is the detected version of the mask bit to use by default.
      /// </summary>
      private static SecurityProtocolType s_mMaskDetected = SecurityProtocolType.SystemDefault;
      /// <summary>
      /// Comma-separated names of the accepted protocols, or DEFAULT when detection accepted none.
      /// </summary>
      private static string s_mMaskDetectedHr = "DEFAULT";

      /// <summary>
      ///   These bools are important for when the GUI needs
      ///   to know the current mask options.
      /// </summary>
      private static bool s_mMaskInUseHasBeenSet = false;
      /// <summary>
      /// Initialized to true and set to true again by DetectMask.
      /// </summary>
      private static bool s_mMaskInUseHasDetected = true;

      /// <summary>
      ///  This method returns the fact that we have
      ///  detected the mask, along with the actual values.
      /// </summary>
      /// <returns>true if it has been detected</returns>
      public static bool GETTlsMaskDetectedDetails(out SecurityProtocolType mask, out string maskHR)
      {
         // If detection accepted nothing, the values returned are still SystemDefault and DEFAULT,
         // the initial field values.
         bool returnValue = s_mMaskInUseHasDetected;
         if(returnValue)
         {
            mask = s_mMaskDetected;
            maskHR = s_mMaskDetectedHr;
         }
         else
         {
            mask = SecurityProtocolType.SystemDefault;
            maskHR = "UNKNOWN";
         }
         return returnValue;
      }

      /// <summary>
      ///  This method allows the UI to change the defined mask
      ///  and that this should be used for everything going forward.
      /// </summary>
      /// <returns>true if the new Mask could be accepted</returns>
      public static bool SetTlsMaskToUse(SecurityProtocolType mask)
      {
         bool returnValue = true;
         try
         {
            // This setting applies to every later connection in the process, not only to this
            // class's requests; a NotSupportedException leaves s_mMaskInUseHasBeenSet unchanged
            // and makes the method return false.
            ServicePointManager.SecurityProtocol = mask;
            s_mMaskInUseHasBeenSet = true;
         }
         catch (NotSupportedException)
         {
            returnValue = false;
         }
         return returnValue;
      }

      /// <summary>
      /// Runs once before first use. The candidate list and its lookup set are filled first because
      /// DetectMask reads both, and the detection result is then cached for instance constructors.
      /// </summary>
      static Transport()
      {
         // first create list of security protocol types to probe, with highest security first
         s_tlsLevels.Add(new OurSecurityProtocols("TLS 1.3", (SecurityProtocolType)0x3000));
         s_tlsLevels.Add(new OurSecurityProtocols("TLS 1.2", SecurityProtocolType.Tls12));
         s_tlsLevels.Add(new OurSecurityProtocols("TLS 1.1", SecurityProtocolType.Tls11));
         s_tlsLevels.Add(new OurSecurityProtocols("TLS 1.0", SecurityProtocolType.Tls));
         s_tlsLevels.Add(new OurSecurityProtocols("SSL 3", SecurityProtocolType.Ssl3));
         for (int i = 0; i < s_tlsLevels.Count; i++)
         {
            s_tlsLevelsHash.Add(s_tlsLevels[i].value);
         }
         s_detectResult = DetectMask();

         s_defaultWebProxy = WebRequest.DefaultWebProxy;

      }

      /// <summary>
      ///   This method returns the Default Mask that is set, and if it has
      ///   been overridden by the use, with SetMask()
      /// </summary>
      /// <returns>true - if the Default Mask is in use, otherwise false</returns>
      public static bool GetDefaultMask(out System.Net.SecurityProtocolType mask)
      {
         // Returns the live process-wide value, whether it came from a constructor, an override or
         // whatever was in place before.
         mask = System.Net.ServicePointManager.SecurityProtocol;

         // True until SetTlsMaskToUse succeeds once. The constructor also goes through
         // SetTlsMaskToUse, so after any instance applies the detected mask successfully this
         // reports false.
         return s_mMaskInUseHasBeenSet == false;
      }

      /// <summary>
      ///   This method runs through the Possible values and detects what values
      ///   work on the current system.
      /// </summary>
      /// <returns>
      ///    true if we detected the mask
      /// </returns>
      public static bool DetectMask()
      {
         bool returnValue = false;
         // add any missing enum values to our list, for future proofing
         foreach (SecurityProtocolType spt in Enum.GetValues(typeof(SecurityProtocolType)))
         {
            // SystemDefault is 0; OR-ing it into the mask would add nothing, so it is not probed.
            int spn = (int)spt;
            // skip the system default value
            if (spn != 0)
            {
               var current = spt.ToString();
               if (!s_tlsLevelsHash.Contains(spt))
               {
                  // Values the runtime knows but the seeded list lacks go to the front, so they
                  // are probed before the seeded levels.
                  s_tlsLevels.Insert(0, new OurSecurityProtocols(current, spt));
               }
            }
         }

         // record original setting
         var originalProtocol = ServicePointManager.SecurityProtocol;
         // Starts at zero so OR-ing the accepted levels builds exactly the set that passed the
         // probe.
         SecurityProtocolType temporaryProtocol = SecurityProtocolType.SystemDefault;
         // detect what protocols are supported
         string tempSecurityProtocol = "";
         int index = 0;
         // Stays -1 unless at least one level is accepted; it is only used to decide whether
         // detection succeeded.
         int final_index = -1;
         // Levels are filtered by comparing their numeric flag values with this configured
         // maximum, so a level is probed only if its value does not exceed it.
         int maximumType = Flags.GetFlags(TransportGlobals.transportLogger).TLSMaximumLevel;

         for (int i = 0; i < s_tlsLevels.Count; i++)
         {
            try
            {
               // With a maximum equal to Tls12's value, TLS 1.3 is skipped as numerically larger,
               // TLS 1.2, 1.1 and 1.0 are probed, and SSL 3 is always excluded. If all three
               // probes succeed, the mask is Tls12|Tls11|Tls and the names read "TLS 1.2, TLS 1.1,
               // TLS 1.0".
               if (maximumType >= (int)s_tlsLevels[index].value && s_tlsLevels[index].value != SecurityProtocolType.Ssl3)
               {
                  // The setter is the probe: a protocol the runtime rejects throws
                  // NotSupportedException and is left out of both the mask and the names.
                  ServicePointManager.SecurityProtocol = s_tlsLevels[index].value;
                  temporaryProtocol |= s_tlsLevels[index].value;
                  if (tempSecurityProtocol.Length > 0)
                  {
                     tempSecurityProtocol += ", ";
                  }
                  tempSecurityProtocol += s_tlsLevels[index].name;
                  final_index = index;
               }
            }
            catch (NotSupportedException)
            {
               // not intimately familiar with the policy of this SSL lib?  prevent crash.
            }
            finally
            {
               // Advanced in finally, so index stays equal to i whether or not the probe threw.
               index++;
            }
         }

         // Only a run that accepts at least one level replaces the stored mask; otherwise
         // SystemDefault and DEFAULT remain.
         if (final_index > -1)
         {
            s_mMaskDetected = temporaryProtocol;
            s_mMaskDetectedHr = tempSecurityProtocol;
            returnValue = true;
         }

         // restore original setting
         ServicePointManager.SecurityProtocol = originalProtocol;
         s_mMaskInUseHasDetected = true;

         return returnValue;
      }

      /// <summary>
      /// The only way to create an instance; each call reapplies the process-wide connection
      /// settings in the private constructor.
      /// </summary>
      public static Transport ConstructTransport(ILogging logging, string logLinePrefix)
      {
         return new Transport(logging, logLinePrefix);
      }

      /// <summary>
      /// Make this private, so that instantiation is ONLY thru ConstructTransport
      /// </summary>
      private Transport(ILogging logging, string logLinePrefix)
      {
         // A separate wrapper is used for constructor logging because _logger is assigned only at
         // the end, and LogDebug and LogInfo drop calls while it is null.
         LogWrapper logTemp = new LogWrapper(logging, logLinePrefix);
         // pick the better, stronger protocol to use (if there are more available, beyond the ones 

         if (s_detectResult)
         {
            if (logTemp.LoggingDebug())
            {
               System.Net.SecurityProtocolType spt = SecurityProtocolType.SystemDefault;
               string temp;
               if (GETTlsMaskDetectedDetails(out spt, out temp))
               {
                  // Hexadecimal shows the combined flag bits of the mask.
                  string temp2 = spt.ToString("X");
                  logTemp.LogDebug("Detected Mask is 0x{0} ({1})\n", temp2, temp);
               }
            }
         }

         // Unless IgnoreTLSComputation is set, the detected mask is applied process-wide on every
         // construction; the result of SetTlsMaskToUse is ignored, so a rejected mask is not
         // reported.
         if (!Flags.GetFlags(logTemp).IgnoreTLSComputation)
         {
            logTemp.LogInfo("Setting SecurityProtocolType SecurityProtocolType to :{0}", s_mMaskDetected);
            SetTlsMaskToUse(s_mMaskDetected);
         }

         // These settings are process-wide and affect connections created after this point by any
         // code: Nagle and Expect: 100-continue off, certificate revocation checking on, and at
         // most two concurrent connections per endpoint.
         ServicePointManager.UseNagleAlgorithm = false;
         ServicePointManager.Expect100Continue = false;
         ServicePointManager.CheckCertificateRevocationList = true;
         ServicePointManager.DefaultConnectionLimit = 2;

         // Every instance starts out using the captured default proxy.
         _useProxy = true;
         _logger = new LogWrapper(logging, logLinePrefix);
      }

      /// <summary>
      /// Test if the given web site is reachable
      /// </summary>
      public bool IsReachable(string sServer)
      {
         // possibly toggle the use of a proxy
         if (!_useProxy)
         {
            // WebRequest.DefaultWebProxy is static, so this choice also changes the proxy for any
            // other request created in the process afterward.
            WebRequest.DefaultWebProxy = null;
            if (s_defaultWebProxy != null)
            {
               LogDebug("not using web proxy for POST");
            }
         }
         else
         {
            WebRequest.DefaultWebProxy = s_defaultWebProxy;
            if (s_defaultWebProxy != null)
            {
               LogDebug("using web proxy for POST");
            }
         }

         for (int retry = 0; retry <= MaxRetries; retry++)
         {
            try
            {
               // The proxy was fixed before the loop, so flipping _useProxy in the catch changes
               // the route only for the next call, not for this call's second attempt.
               var request = (HttpWebRequest)WebRequest.Create(sServer);
               // A shorter timeout than the other methods, five seconds instead of ten.
               request.Timeout = 5 * 1000;
               request.KeepAlive = false;

               request.Method = "GET";
               using (request.GetResponse())
               {
                  return true;
               }
            }
            catch (WebException ex)
            {
               // Any HTTP response, even an error status such as 404 or 500, proves the host
               // answered, so it counts as reachable.
               if (ex.Response != null)
               {
                  ex.Response.Close();
                  return true;
               }

               if (ex.Status == WebExceptionStatus.Timeout)
               {
                  LogDebug("GET to {0} timed out", sServer);
               }

               // Only a failure with no response flips the proxy choice, and only when a default
               // proxy exists.
               if (s_defaultWebProxy != null)
               {
                  LogDebug("GET failed; setting 'use proxy' to {0}", !_useProxy);
                  _useProxy = !_useProxy;
               }
            }
            catch (Exception)
            {
            }
         }

         // Reached after both attempts fail without any response; other exception types are
         // swallowed and simply retried.
         return false;
      }

      public bool SendWebPOST(string sServer, bool allowKeepAlive, string sPostData, out string serverResponseMessage)
      {
         // Leaves the framework's automatic redirect handling on and sends no custom user agent.
         return SendWebPOST(sServer, allowKeepAlive, false, sPostData, null, out serverResponseMessage);
      }

      public bool SendWebPOSTHandleRedirect(string sServer, bool allowKeepAlive, string sPostData, out string serverResponseMessage)
      {
         // Turns off automatic redirects, so the loop follows 3xx responses itself and re-attaches
         // the query string.
         return SendWebPOST(sServer, allowKeepAlive, true, sPostData, null, out serverResponseMessage);
      }
      public bool SendWebPOST(string sServer, bool allowKeepAlive, bool handleRedirect, string sPostData, string userAgentString, out string serverResponseMessage)
      {
         var url = sServer;
         var path = string.Empty;
         // save query string if any
         var queryIndex = url.IndexOf('?');
         if (queryIndex > -1)
         {
            path = url.Substring(queryIndex);
         }

         serverResponseMessage = string.Empty;

         // possibly toggle the use of a proxy
         if (!_useProxy)
         {
            WebRequest.DefaultWebProxy = null;
            if (s_defaultWebProxy != null)
            {
               LogDebug("not using web proxy for POST");
            }
         }
         else
         {
            WebRequest.DefaultWebProxy = s_defaultWebProxy;
            if (s_defaultWebProxy != null)
            {
               LogDebug("using web proxy for POST");
            }
         }

         // Counts consecutive followed redirects across loop passes and is reset when the limit is
         // hit.
         int redirectCount = 0;

         for (int retry = 0; retry <= MaxRetries; retry++)
         {
            try
            {
               var webRequest = (HttpWebRequest)WebRequest.Create(sServer);
               if (handleRedirect)
               {
                  webRequest.AllowAutoRedirect = false;
               }
               webRequest.Timeout = 10000;
               webRequest.ReadWriteTimeout = 10000;
               // Keep-alive stays on only if the framework default is on and the caller allows it.
               webRequest.KeepAlive = webRequest.KeepAlive && allowKeepAlive;
               if (!string.IsNullOrEmpty(userAgentString))
               {
                  webRequest.UserAgent = userAgentString;
               }
               webRequest.Method = "POST";
               string postData = sPostData;
               // ContentLength is the UTF-8 byte count, not the character count: "é" is one
               // character but two bytes. A null sPostData makes GetBytes throw
               // ArgumentNullException, which the general catch treats as a failed attempt.
               var data = Encoding.UTF8.GetBytes(postData);
               webRequest.ContentType = "application/x-www-form-urlencoded";
               webRequest.ContentLength = data.Length;

               using (var requestStream = webRequest.GetRequestStream())
               {
                  requestStream.Write(data, 0, data.Length);
                  requestStream.Flush();
               }

               using (var webResponse = (HttpWebResponse)webRequest.GetResponse())
               {
                  // is this a redirect request?
                  if (webResponse.StatusCode >= HttpStatusCode.MultipleChoices && webResponse.StatusCode <= (HttpStatusCode)399)
                  {
                     // if we've hit the max number of redirects, give up
                     if (++redirectCount <= MaxRedirects)
                     {
                        // start at the original server and append redirect location and query
                        var redirectLocation = webResponse.Headers["Location"];
                        redirectLocation += path;
                        LogDebug("redirected from [{0}] to [{1}]", sServer, redirectLocation);
                        // set up to retry with this new server
                        sServer = redirectLocation;
                        // Decrementing cancels the loop's increment, so a followed redirect never
                        // uses one of the attempts; up to three redirects can add extra passes
                        // before the fourth 3xx resets to the original URL.
                        retry--;  // don't count new location as a retry
                     }
                     else
                     {
                        // give up, retry allowed
                        sServer = sServer = url;
                        // After the fourth consecutive 3xx, the next pass goes back to the
                        // original URL with the counter cleared, and this pass does count as an
                        // attempt.
                        redirectCount = 0;
                     }
                  }
                  else if (webResponse.StatusCode >= HttpStatusCode.OK && webResponse.StatusCode < HttpStatusCode.MultipleChoices)
                  {
                     // Only 2xx reaches here; with HttpWebRequest, 4xx and 5xx statuses arrive as
                     // a WebException instead.
                     using (Stream str = webResponse.GetResponseStream())
                     {
                        // A null stream falls through to the next attempt without setting a
                        // message.
                        if (str != null)
                        {
                           using (StreamReader sr = new StreamReader(str))
                           {
                              serverResponseMessage = sr.ReadToEnd();
                           }
                           return true;
                        }
                     }
                  }
               }
            }
            catch (WebException ex)
            {
               // only warn if retrying on the same connection
               if (retry < MaxRetries)
               {
                  // On the first attempt the error response is closed to free its connection and
                  // the request is tried again, with no change of proxy.
                  ex.Response?.Close();
                  continue;
               }

               if (ex.Response != null)
               {
                  // On the last attempt a readable error body becomes the message and the method
                  // returns false at once, keeping the proxy choice because the server did answer.
                  using (Stream str = ex.Response.GetResponseStream())
                  {
                     if (str != null)
                     {
                        using (StreamReader sr = new StreamReader(str))
                        {
                           serverResponseMessage = sr.ReadToEnd();
                           return false;
                        }
                     }
                     // When the error response has no stream, the proxy choice flips even without
                     // a default proxy; only the log line depends on one.
                     serverResponseMessage = "<could not get response stream>";
                     if (s_defaultWebProxy != null)
                     {
                        LogDebug("POST failed; setting 'use proxy' to {0}", !_useProxy);
                     }
                     _useProxy = !_useProxy;

                  }
               }
               else
               {
                  // With no response at all, the exception text becomes the message and the proxy
                  // choice flips.
                  serverResponseMessage = ex.Message;
                  if (s_defaultWebProxy != null)
                  {
                     LogDebug("POST failed; setting 'use proxy' to {0}", !_useProxy);
                  }
                  _useProxy = !_useProxy;
               }
            }
            catch (Exception e)
            {
               if (retry < MaxRetries)
               {
                  continue;
               }
               // Non-web failures, such as null post data, are retried once and then report their
               // message; the proxy choice is left alone.
               serverResponseMessage = e.Message;
            }
         }

         // Reached when every attempt failed, or when redirects or empty 2xx streams used up the
         // attempts.
         return false;
      }

      /// <summary>
      /// Issues a HTTP HEAD request. Passed in dictionary is filled with the response headers
      /// </summary>
      public bool SendWebHEAD(string server, bool allowKeepAlive, out Dictionary<string, string> headers)
      {
         return SendWebHEAD(server, allowKeepAlive, null, out headers);
      }
      public bool SendWebHEAD(string server, bool allowKeepAlive, string userAgentString, out Dictionary<string, string> headers)
      {
         // Created before the loop, so callers always get a dictionary; after a failed call it
         // holds the Exception entry or, if an earlier attempt succeeded partway, nothing extra.
         headers = new Dictionary<string, string>();

         // possibly toggle the use of a proxy
         if (!_useProxy)
         {
            WebRequest.DefaultWebProxy = null;
            if (s_defaultWebProxy != null)
            {
               LogDebug("not using web proxy for POST");
            }
         }
         else
         {
            WebRequest.DefaultWebProxy = s_defaultWebProxy;
            if (s_defaultWebProxy != null)
            {
               LogDebug("using web proxy for POST");
            }
         }

         for (int retry = 0; retry <= MaxRetries; retry++)
         {
            try
            {
               var request = (HttpWebRequest)WebRequest.Create(server);
               request.Timeout = 10000;
               if (!string.IsNullOrEmpty(userAgentString))
               {
                  request.UserAgent = userAgentString;
               }
               request.KeepAlive = request.KeepAlive && allowKeepAlive;

               request.Method = "HEAD";

               // HEAD has no body, so success depends only on getting a response, and every
               // response header is copied under the name the collection reports.
               using (var response = request.GetResponse())
               {
                  foreach (var header in response.Headers)
                  {
                     headers[(string)header] = response.Headers[(string)header];
                  }

                  return true;
               }
            }
            catch (WebException webException)
            {
               // The error response is closed on every attempt, and no error body is kept, so a
               // status such as 404 ends in false with the exception text stored under the key
               // "Exception" on the last attempt.
               webException.Response?.Close();
               if (retry >= MaxRetries)
               {
                  headers["Exception"] = webException.ToString();
                  if (s_defaultWebProxy != null)
                  {
                     LogDebug("HEAD failed; setting 'use proxy' to {0}", !_useProxy);
                  }
                  // The proxy choice flips on any last-attempt web failure, even when the server
                  // did send an error status.
                  _useProxy = !_useProxy;
               }
            }
            catch (Exception ex)
            {
               // Other exceptions are recorded the same way on the last attempt, but the proxy
               // choice is not flipped.
               if (retry >= MaxRetries)
               {
                  headers["Exception"] = ex.ToString();
               }
            }
         }

         return false;
      }


      public bool SendWebGET(string sServer, bool allowKeepalive, out string serverResponseMessage)
      {
         return SendWebGET(sServer, allowKeepalive, null, out serverResponseMessage);
      }

      public bool SendWebGET(string sServer, bool allowKeepalive, string userAgentString, out string serverResponseMessage)
      {
         // The headers collected by the full overload are discarded here.
         Dictionary<string, string> blahDictionary;
         return SendWebGET(sServer, allowKeepalive, userAgentString, out blahDictionary, out serverResponseMessage);
      }
      public bool SendWebGET(string sServer, bool allowKeepalive, out Dictionary<string, string> headers, out string serverResponseMessage)
      {
         return SendWebGET(sServer, allowKeepalive, null, out headers, out serverResponseMessage);
      }

      public bool SendWebGET(string sServer, bool allowKeepalive, string userAgentString, out Dictionary<string, string> headers, out string serverResponseMessage)
      {
         headers = new Dictionary<string, string>();
         serverResponseMessage = string.Empty;

         // possibly toggle the use of a proxy
         if (!_useProxy)
         {
            WebRequest.DefaultWebProxy = null;
            if (s_defaultWebProxy != null)
            {
               LogDebug("not using web proxy for POST");
            }
         }
         else
         {
            WebRequest.DefaultWebProxy = s_defaultWebProxy;
            if (s_defaultWebProxy != null)
            {
               LogDebug("using web proxy for POST");
            }
         }

         for (int retry = 0; retry <= MaxRetries; retry++)
         {
            try
            {
               var request = (HttpWebRequest)WebRequest.Create(sServer);
               request.Timeout = 10000;
               request.KeepAlive = request.KeepAlive && allowKeepalive;

               if (!String.IsNullOrEmpty(userAgentString))
               {
                  request.UserAgent = userAgentString;
               }
               request.Method = "GET";

               using (var response = request.GetResponse())
               {
                  // Headers are copied before the body is read, so they are filled even when the
                  // stream is null; the loop then tries again, and the second response overwrites
                  // matching names.
                  foreach (var header in response.Headers)
                  {
                     headers[(string)header] = response.Headers[(string)header];
                  }

                  using (var str = response.GetResponseStream())
                  {
                     if (str != null)
                     {
                        using (var sr = new StreamReader(str))
                        {
                           serverResponseMessage = sr.ReadToEnd();
                           return true;
                        }
                     }
                  }
               }
            }
            catch (WebException webException)
            {
               // only warn if retrying on the same connection
               if (retry < MaxRetries)
               {
                  webException.Response?.Close();
                  continue;
               }
               // On the last attempt a readable error body becomes the message and false is
               // returned without touching the proxy choice.
               var response = webException.Response;
               if (response != null)
               {
                  using (var str = webException.Response.GetResponseStream())
                  {
                     if (str != null)
                     {
                        using (var sr = new StreamReader(str))
                        {
                           serverResponseMessage = sr.ReadToEnd();
                        }
                        return false;
                     }
                     // With an unreadable or missing response, the message is left null rather
                     // than a placeholder as in SendWebPOST, so callers must handle null.
                     serverResponseMessage = null;
                     if (s_defaultWebProxy != null)
                     {
                        LogDebug("GET failed; setting 'use proxy' to {0}", !_useProxy);
                     }
                     _useProxy = !_useProxy;
                  }
               }
               else
               {
                  // The full exception is logged only in this branch, where no response was
                  // received.
                  LogDebug("Exception while doing GET: {0}", webException);
                  serverResponseMessage = null;
                  if (s_defaultWebProxy != null)
                  {
                     LogDebug("GET failed; setting 'use proxy' to {0}", !_useProxy);
                  }
                  _useProxy = !_useProxy;

               }
            }
            catch (Exception ex)
            {
               // only warn if retrying on the same connection
               if (retry < MaxRetries)
               {
                  continue;
               }
               // Other exceptions are retried once; the last one's message is returned and the
               // proxy choice is not flipped.
               serverResponseMessage = ex.Message;
            }
         }

         return false;

      }

      /// <summary>
      /// Sends a GET with the caller's ETag and an optional If-Modified-Since date, and unpacks
      /// gzip bodies itself. httpStatus stays OK on a normal success; 304 and 400 replies also
      /// return true, with their status and headers but an empty message.
      /// </summary>
      public bool SendWebConditionalGET(string sServer, bool allowKeepalive, string userAgentString, string etag, string ifModifiedSince, out Dictionary<string, string> headers, out string serverResponseMessage, out HttpStatusCode httpStatus)
      {
         headers = new Dictionary<string, string>();
         serverResponseMessage = string.Empty;
         httpStatus = HttpStatusCode.OK;

         // possibly toggle the use of a proxy
         if (!_useProxy)
         {
            WebRequest.DefaultWebProxy = null;
            if (s_defaultWebProxy != null)
            {
               LogDebug("not using web proxy for POST");
            }
         }
         else
         {
            WebRequest.DefaultWebProxy = s_defaultWebProxy;
            if (s_defaultWebProxy != null)
            {
               LogDebug("using web proxy for POST");
            }
         }

         for (int retry = 0; retry <= MaxRetries; retry++)
         {
            try
            {
               var request = (HttpWebRequest)WebRequest.Create(sServer);
               // The request does not enable automatic decompression, so gzip is asked for
               // explicitly and unpacked below.
               request.Headers.Add("If-None-Match", etag);
               request.Headers.Add("Accept-Encoding", GzipEncoding);

               if (!string.IsNullOrEmpty(ifModifiedSince))
               {
                  // DateTime.Parse reads the string in the current culture; an unparsable value
                  // throws FormatException, which the general catch retries and then reports as
                  // the message.
                  request.IfModifiedSince = DateTime.Parse(ifModifiedSince);
               }
               request.Timeout = 10000;
               request.KeepAlive = request.KeepAlive && allowKeepalive;

               if (!string.IsNullOrEmpty(userAgentString))
               {
                  request.UserAgent = userAgentString;
               }
               request.Method = "GET";

               using (var response = request.GetResponse())
               {
                  foreach (var header in response.Headers)
                  {
                     headers[(string)header] = response.Headers[(string)header];
                  }

                  using (var str = response.GetResponseStream())
                  {
                     if (str != null)
                     {
                        // Otherwise the raw stream is read as text, even if it carries another
                        // encoding.
                        if (headers.ContainsKey(ContentEncoding) && headers[ContentEncoding] == GzipEncoding)
                        {
                           using (var gzip = new GZipStream(str, CompressionMode.Decompress))
                           {
                              using (var sr = new StreamReader(gzip))
                              {
                                 serverResponseMessage = sr.ReadToEnd();
                                 return true;
                              }
                           }
                        }
                        using (var sr = new StreamReader(str))
                        {
                           serverResponseMessage = sr.ReadToEnd();
                           return true;
                        }
                     }
                  }
               }
            }
            catch (WebException webException)
            {
               if (webException.Response != null)
               {
                  // The status of any error response is recorded, so it remains in httpStatus even
                  // if the last attempt then fails without a response.
                  httpStatus = ((HttpWebResponse)webException.Response).StatusCode;

                  //return success if 304 or 400
                  if (((HttpWebResponse)webException.Response).StatusCode == HttpStatusCode.NotModified
                      || ((HttpWebResponse)webException.Response).StatusCode == HttpStatusCode.BadRequest)
                  {
                     // A 304 or 400 counts as success: headers are copied, the body is not read
                     // and serverResponseMessage stays empty.
                     foreach (var header in ((HttpWebResponse)webException.Response).Headers)
                     {
                        headers[(string)header] = ((HttpWebResponse)webException.Response).Headers[(string)header];
                     }
                     webException.Response.Close();
                     return true;
                  }

               }
               // Any other error status, or a missing response, is retried once with the response
               // closed.
               if (retry < MaxRetries)
               {
                  webException.Response?.Close();
                  continue;
               }
               if (webException.Response != null)
               {
                  // On the last attempt a readable error body becomes the message, but the method
                  // still falls through to return false after the loop, keeping the proxy choice.
                  using (var str = webException.Response.GetResponseStream())
                  {
                     if (str != null)
                     {
                        using (var sr = new StreamReader(str))
                        {
                           serverResponseMessage = sr.ReadToEnd();
                        }
                     }
                     else
                     {
                        // The placeholder message marks an error response without a stream; the
                        // proxy choice flips for the next call.
                        serverResponseMessage = "<could not get response stream>";
                        if (s_defaultWebProxy != null)
                        {
                           LogDebug("GET failed; setting 'use proxy' to {0}", !_useProxy);
                        }
                        _useProxy = !_useProxy;
                     }
                  }
               }
               else
               {
                  // With no response, the exception text becomes the message and the proxy choice
                  // flips.
                  serverResponseMessage = webException.Message;
                  if (s_defaultWebProxy != null)
                  {
                     LogDebug("GET failed; setting 'use proxy' to {0}", !_useProxy);
                  }
                  _useProxy = !_useProxy;
               }
            }
            catch (Exception ex)
            {
               if (retry < MaxRetries)
               {
                  continue;
               }
               // Other failures, including a bad date string, are retried once before their
               // message is returned.
               serverResponseMessage = ex.Message;
            }
         }

         return false;
      }


      /// <summary>
      /// Wrapper around log4net to log messages
      /// </summary>
      /// <param name="fmt"></param>
      /// <param name="args"></param>
      private void LogDebug(string fmt, params object[] args)
      {
         // Calls made before the constructor assigns _logger are dropped.
         if (_logger != null)
         {
            _logger.LogDebug(fmt, args);
         }
      }

      private void LogInfo(string fmt, params object[] args)
      {
         if (_logger != null)
         {
            _logger.LogInfo(fmt, args);
         }
      }




      /// <summary>
      /// Static helper outside the retry and proxy-toggle logic: one WebClient download, returning
      /// true only if no exception was thrown and the file exists afterwards; any exception yields
      /// false.
      /// </summary>
      public static bool RetrieveFile(string url, string sLocalPath)
      {
         using (var client = new WebClient())
         {
            try
            {
               client.DownloadFile(url, sLocalPath);
               if (File.Exists(sLocalPath))
               {
                  return true;
               }
               else
               {
                  return false;
               }
            }
            catch (Exception)
            {
               return false;
            }
         }
      }

      /// <summary>
      /// Pairs the display name used in the readable mask string with the flag value that is probed
      /// and OR-ed into the detected mask.
      /// </summary>
      class OurSecurityProtocols
      {
         public readonly string name;

         public readonly SecurityProtocolType value;

         public OurSecurityProtocols(string name, SecurityProtocolType value)
         {
            this.name = name;
            this.value = value;
         }
      }
   }
}
