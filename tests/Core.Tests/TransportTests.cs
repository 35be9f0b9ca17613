using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace Core.Tests
{
    /// <summary>
    /// The plug-in's HTTP transport against a listener on 127.0.0.1, and the TLS versions it lets
    /// the process use.
    /// </summary>
    public class TransportTests
    {
        [Fact]
        public void ConditionalGetSendsItsTagAsAValidatorAndAnyPostSuccessCounts()
        {
            int posts = 0;
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:18182/");
                listener.Start();
                // A POST is counted and answered with 202 and 'queued'; a GET carrying
                // If-None-Match "e1" gets 304 with no body; anything else gets 200 with 'full'.
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            HttpListenerContext context = listener.GetContext();
                            string body = "full";
                            if (context.Request.HttpMethod == "POST")
                            {
                                Interlocked.Increment(ref posts);
                                context.Response.StatusCode = 202;
                                body = "queued";
                            }
                            else if (context.Request.Headers["If-None-Match"] == "\"e1\"")
                            {
                                context.Response.StatusCode = 304;
                                body = string.Empty;
                            }
                            byte[] bytes = Encoding.UTF8.GetBytes(body);
                            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                            context.Response.Close();
                        }
                    }
                    catch (HttpListenerException)
                    {
                    }
                    catch (System.ObjectDisposedException)
                    {
                    }
                }) { IsBackground = true }.Start();

                Transport transport = Transport.ConstructTransport(new TestLogger(), "test: ");
                Dictionary<string, string> headers;
                string message;
                HttpStatusCode status;
                // The tag is sent as If-None-Match, so the call must return true with the status
                // NotModified.
                Assert.True(transport.SendWebConditionalGET("http://127.0.0.1:18182/list", false, null, "\"e1\"", null, out headers, out message, out status));
                Assert.Equal(HttpStatusCode.NotModified, status);

                // A 202 counts as a successful POST, and the response body comes back in message.
                Assert.True(transport.SendWebPOST("http://127.0.0.1:18182/sync", false, "a=b", out message));
                Assert.Equal("queued", message);
                Assert.Equal(1, posts);
            }
        }

        [Fact]
        public void DetectedMaskNeverHoldsSsl3()
        {
            string dir = PluginRun.NewFolder();
            // Writes the numeric value of Tls12, 3072, as the flag file's content.
            File.WriteAllText(Path.Combine(dir, "TLSMaximumLevel"), ((int)SecurityProtocolType.Tls12).ToString());
            // Flags.FlagFolder is process-wide and is left pointing at this folder after the test.
            Flags.FlagFolder = dir;

            Assert.True(Transport.DetectMask());
            SecurityProtocolType mask;
            string names;
            Transport.GETTlsMaskDetectedDetails(out mask, out names);
            // With a Tls12 cap, the detected mask must be exactly TLS 1.0, 1.1 and 1.2, without
            // Ssl3.
            Assert.Equal(SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12, mask);
        }
    }
}
