/*
 * Checks the IP tunnel list downloaders, the server id downloader and the local block cache
 * without network access. ListServer implements ITransport and answers with whatever body, status
 * and headers the test last set. It records the ETag and Last-Modified values a downloader sends
 * back. Download is called through object arrays, so its out and ref results are read from the
 * array slots afterwards. The constructor makes a fresh folder that is also the flag folder;
 * Dispose deletes it and resets the process-wide default culture that the aggregation test
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Xunit;

namespace Core.Tests
{
    /// <summary>
    /// Rules of IP protection's lists (the v3 and v2 tunnel list bundles, the server id, and the v1
    /// black, grey and curated lists v3 falls back to) and of the local block events sent with the
    /// sync. The downloaders are internal, so they are reached by reflection.
    /// </summary>
    public class IpListsTests : IDisposable
    {
        /// <summary>
        /// The per-test folder: cache directory for the downloaders, directory for the block log,
        /// and flag folder.
        /// </summary>
        private readonly string _dir;

        public IpListsTests()
        {
            _dir = Path.Combine(Path.GetTempPath(), "core-iplists-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_dir);
            // Pointing flags at the new, empty folder keeps flag files from other folders from
            // being read here.
            Flags.FlagFolder = _dir;
        }

        public void Dispose()
        {
            // DefaultThreadCurrentCulture applies to every new thread in the process, so the fi-FI
            // setting must not outlive its test.
            CultureInfo.DefaultThreadCurrentCulture = null;
            try
            {
                // An IOException is swallowed, so a file still held open doesn't fail the test.
                Directory.Delete(_dir, true);
            }
            catch (IOException)
            {
            }
        }

        [Fact]
        public void V3ListIsTakenOnlyWhenItsSha1LineMatchesTheTextAfterTheSecondNewline()
        {
            ListServer server = new ListServer();
            object lists = NewDownloader("IpTunnelListV3Downloader", server);

            server.Body = V3List("10.0.0.1/32 b\n");
            var got = DownloadV3(lists);
            Assert.True(got.ok);
            Assert.True(got.newData);
            Assert.Equal("10.0.0.1/32", got.black);

            // A body that doesn't match its digest line is refused, and the cached lists are kept.
            server.Body = "v 2\n" + Sha1Hex("10.0.0.2/32 b\n") + "\n10.0.0.9/32 b\n";
            got = DownloadV3(lists);
            Assert.False(got.ok);
            Assert.False(got.newData);
            Assert.Equal("10.0.0.1/32", got.black);

            // The same list again (a server that ignores the ETag) still yields the lists.
            server.Body = V3List("10.0.0.1/32 b\n");
            // ListServer never checks the ETag, so this body repeats the first one byte for byte.
            got = DownloadV3(lists);
            Assert.True(got.ok);
            Assert.Equal("10.0.0.1/32", got.black);
        }

        [Fact]
        public void V3EntriesAreSortedIntoListsByTheirTags()
        {
            ListServer server = new ListServer();
            server.Body = V3List("10.0.0.1/32 b\n10.0.0.2/32 bgc\n10.0.0.3/32 g\n10.0.0.4/32 gc\n10.0.0.5/32 cg\n10.0.0.6/32 c\n");

            var got = DownloadV3(NewDownloader("IpTunnelListV3Downloader", server));

            Assert.Equal("10.0.0.1/32\n10.0.0.2/32", got.black);
            Assert.Equal("10.0.0.3/32\n10.0.0.4/32\n10.0.0.5/32", got.grey);
            Assert.Equal("10.0.0.4/32\n10.0.0.5/32", got.curated);
        }

        [Fact]
        public void V3NotModifiedKeepsTheCachedLists()
        {
            ListServer server = new ListServer();
            object lists = NewDownloader("IpTunnelListV3Downloader", server);
            server.Body = V3List("10.0.0.1/32 b\n10.0.0.4/32 gc\n");
            server.Headers["ETag"] = "\"e1\"";
            server.Headers["Last-Modified"] = "Tue, 01 Jul 2025 10:00:00 GMT";
            // This first download stores the validators from the response headers.
            DownloadV3(lists);

            // A 304 with an empty body and no headers must leave the cached lists in place.
            server.Status = HttpStatusCode.NotModified;
            server.Body = string.Empty;
            server.Headers.Clear();
            var got = DownloadV3(lists);

            // Both validators are sent back exactly as received, quotes included.
            Assert.Equal("\"e1\"", server.SentEtag);
            Assert.Equal("Tue, 01 Jul 2025 10:00:00 GMT", server.SentLastModified);
            Assert.True(got.ok);
            Assert.Equal("10.0.0.1/32", got.black);
            Assert.Equal("10.0.0.4/32", got.grey);
            Assert.Equal("10.0.0.4/32", got.curated);
        }

        [Fact]
        public void V2ListRepeatedUnderANewETagKeepsTheCachedLists()
        {
            ListServer server = new ListServer();
            object lists = NewDownloader("IpTunnelListV2Downloader", server);
            // V2 takes the same 'v 2' layout with a SHA-1 line.
            server.Body = V3List("10.0.0.1/32 b\n10.0.0.4/32 gc\n");
            server.Headers["ETag"] = "e1";
            DownloadV2(lists);

            // The same body under a new ETag is still a success and yields the cached black and
            // curated lists; a third call gives them again.
            server.Headers["ETag"] = "e2";
            var got = DownloadV2(lists);
            Assert.True(got.ok);
            Assert.Equal("10.0.0.1/32", got.black);
            Assert.Equal("10.0.0.4/32", got.curated);
            Assert.Equal("10.0.0.1/32", DownloadV2(lists).black);
        }

        [Fact]
        public void ServerIdAndListSetKeepEveryValue()
        {
            ListServer server = new ListServer();
            object ids = Activator.CreateInstance(typeof(ITransport).Assembly.GetType("Core.IpfServerIdDownloader", true), server, new TestLogger());
            // Slot 2 holds the server id and is reused across both calls.
            object[] args = { "lists.example", (ushort)0, null, false };
            MethodInfo download = ids.GetType().GetMethod("Download");
            server.Body = "s1\n";
            // 's1\n' is accepted, with the newline dropped from the id.
            Assert.True((bool)download.Invoke(ids, args));
            server.Body = " \n";
            // A whitespace-only body is refused, and the id stays 's1'.
            Assert.False((bool)download.Invoke(ids, args));
            Assert.Equal("s1", args[2]);

            // The first line (the list's serial number) is skipped; every host after it is kept.
            MethodInfo listAsSet = typeof(ITransport).Assembly.GetType("Core.IpTunnelListV3Downloader", true).GetMethod("ListAsSet");
            // ListAsSet is static, so the target is null. It returns a HashSet, so OrderBy fixes
            // the order before comparing.
            Assert.Equal(new[] { "10.0.0.1/32", "10.0.0.2/32" }, ((HashSet<string>)listAsSet.Invoke(null, new object[] { "7\n10.0.0.1/32\n10.0.0.2/32\n" })).OrderBy(h => h));
        }

        [Fact]
        public void V1ListIsTakenOnlyWhenItsMd5LineMatchesTheTextAfterTheSecondNewline()
        {
            ListServer server = new ListServer();
            object list = NewDownloader("IpTunnelListDownloader", server);
            // The 'v 1' header, the MD5 hex of the entries, then the entries. data returns this
            // whole text, header lines included.
            string good = "v 1\n" + Md5Hex("10.0.0.1/32\n") + "\n10.0.0.1/32\n";

            server.Body = good;
            server.Headers["ETag"] = "e1";
            var got = DownloadV1(list);
            Assert.True(got.ok);
            Assert.True(got.newData);
            Assert.Equal(good, got.data);

            // A new ETag brings a body that doesn't match its digest line: refused, old list kept.
            server.Body = "v 1\n" + Md5Hex("10.0.0.2/32\n") + "\n10.0.0.9/32\n";
            server.Headers["ETag"] = "e2";
            got = DownloadV1(list);
            Assert.False(got.ok);
            Assert.False(got.newData);
            Assert.Equal(good, got.data);

            // A GET that gets no response fails the download; the old list is kept.
            server.Body = null;
            // A new ETag makes the downloader fetch again, and a null Body makes SendWebGET return
            // false.
            server.Headers["ETag"] = "e3";
            got = DownloadV1(list);
            Assert.False(got.ok);
            Assert.Equal(good, got.data);
        }

        [Fact]
        public void RecordedBlocksAreAggregatedForTheSyncWithinTheEventLimit()
        {
            // The size limit is 1048576 bytes and two rotated files are kept.
            IpLocalBlockCache cache = new IpLocalBlockCache(new TestLogger(), _dir, "blocks.log", 1048576u, 2u, 10u);
            cache.RecordBlock("10.0.0.9/32");
            // Blocking isn't enabled yet, so this record isn't kept, and GetEvents returns null
            // rather than an empty array.
            Assert.Null(cache.GetEvents());

            // The UTC times sent to the server keep their form under a culture whose time
            // separator is not ':'.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("fi-FI");
            cache.EnableLocalBlocking(true);
            // Once blocking is enabled, GetEvents gives an empty array.
            Assert.Empty(cache.GetEvents());
            for (int i = 0; i < 4; i++)
            {
                cache.RecordBlock("10.0.0.1/32");
            }
            cache.EnableLocalBlocking(false);   // waits for the queued records

            // The four records come back as four separate events.
            IPLELocalBlockEvent[] events = cache.GetEvents();
            Assert.Equal(4, events.Length);
            // Timestamps keep the fixed yyyy-MM-ddTHH:mm:ss form, no fractions, even under fi-FI.
            Assert.All(events, e => Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d$", e.TimestampUTC));
            uint interval;
            // Four events under a limit of 4 need no merging: the same array comes back, with
            // interval 0.
            Assert.Same(events, IpLocalBlockCache.AggregateBlockEvents(4, events, out interval));
            Assert.Equal(0u, interval);

            // A limit of 1 forces merging. The four records fall in one 5 s span and merge into
            // one event, serialized with the short names cnt and aggregationIntervalSec.
            IPLELocalBlockEvent[] sent = IpLocalBlockCache.AggregateBlockEvents(1, events, out interval);
            string json = JsonConvert.SerializeObject(new IPLELocalBlockData { LocalBlockEnabled = true, LocalBlockEvents = sent, AggregationIntervalSeconds = interval });
            Assert.Contains("\"cnt\":4,", json);
            Assert.Contains("\"aggregationIntervalSec\":5", json);
            // Merging builds new events; the originals keep their count of 1.
            Assert.Equal(1u, events[0].Count);

            // The smallest span that reaches the limit is used: two addresses blocked every second
            // for 12 s need 15 s.
            DateTime t0 = new DateTime(2025, 7, 1, 10, 0, 0);
            // 24 events alternate between two addresses, two per second, over seconds 0 to 11 (i /
            // 2), each with count 1.
            IPLELocalBlockEvent[] steady = Enumerable.Range(0, 24).Select(i => Block(i % 2 == 0 ? "10.0.0.1/32" : "10.0.0.2/32", t0.AddSeconds(i / 2))).ToArray();
            sent = IpLocalBlockCache.AggregateBlockEvents(2, steady, out interval);
            // Under a limit of 2, each address's 12 blocks merge into a single event with count
            // 12.
            Assert.Equal(15u, interval);
            Assert.Equal(new uint[] { 12, 12 }, sent.Select(e => e.Count));

            // What even 60 s can't merge is cut to the limit.
            IPLELocalBlockEvent[] spread = Enumerable.Range(1, 5).Select(i => Block("10.0.0." + i + "/32", t0)).ToArray();
            // Different addresses never merge, so no span brings five events down to 3. The
            // largest span, 60, is reported and three events are kept.
            sent = IpLocalBlockCache.AggregateBlockEvents(3, spread, out interval);
            Assert.Equal(60u, interval);
            Assert.Equal(3, sent.Length);
        }

        [Fact]
        public void BlockLogRotatesAtTheSizeLimitKeepingTheGivenNumberOfFiles()
        {
            // The size limit is 200 bytes and two rotated files are kept. Thirty one-line records
            // pass the limit several times.
            IpLocalBlockCache cache = new IpLocalBlockCache(new TestLogger(), _dir, "blocks.log", 200u, 2u, 1u);
            cache.EnableLocalBlocking(true);
            for (int i = 0; i < 30; i++)
            {
                cache.RecordBlock("10.0.0.1/32");
            }
            cache.EnableLocalBlocking(false);

            string log = Path.Combine(_dir, "blocks.log");
            // The line length is measured on a sample line in the log's layout. A file rotates
            // after the write that reaches 200 bytes, so each rotated file holds between 200 and
            // 199 bytes plus one line.
            int line = ("2025-07-01 10:00:00.00 10.0.0.1/32" + Environment.NewLine).Length;
            Assert.False(File.Exists(log + ".3"));
            foreach (string rotated in new[] { log + ".1", log + ".2" })
            {
                long length = new FileInfo(rotated).Length;
                Assert.InRange(length, 200, 199 + line);
            }
            // The current log is non-empty and bounded in the same way.
            Assert.InRange(new FileInfo(log).Length, 1, 199 + line);
        }

        private static IPLELocalBlockEvent Block(string cidr, DateTime time)
        {
            // Count 1 matches what each RecordBlock yields, so aggregation cases can be built
            // directly with chosen times.
            return new IPLELocalBlockEvent { Address = cidr, TimeStamp = time, Count = 1 };
        }

        private static string Hex(HashAlgorithm hash, string text)
        {
            using (hash)
            {
                // Lowercase two-digit hex over the UTF-8 bytes, the form the digest lines are
                // compared in. The using disposes the algorithm passed in.
                return string.Concat(hash.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }

        private static string Sha1Hex(string text)
        {
            return Hex(SHA1.Create(), text);
        }

        private static string Md5Hex(string text)
        {
            return Hex(MD5.Create(), text);
        }

        private static string V3List(string entries)
        {
            // The digest covers only the text after the second newline, that is, the entries.
            return "v 2\n" + Sha1Hex(entries) + "\n" + entries;
        }

        private object NewDownloader(string typeName, ITransport transport)
        {
            Type type = typeof(ITransport).Assembly.GetType("Core." + typeName, true);
            // Every downloader type takes the transport, the cache folder, a name, a logger and a
            // final string, in that order.
            return Activator.CreateInstance(type, transport, _dir, "ip-tunnel-test", new TestLogger(), "test");
        }

        private static (bool ok, string black, string grey, string curated, bool newData) DownloadV3(object downloader)
        {
            // Slots: host, port 0, org, device, bundle, then four list slots and newData. Only
            // slots 6 to 9 are read back; slot 5 isn't.
            object[] args = { "lists.example", (ushort)0, "org", "DEVICE", "bundle", null, null, null, null, false };
            bool ok = (bool)downloader.GetType().GetMethod("Download").Invoke(downloader, args);
            return (ok, (string)args[6], (string)args[7], (string)args[8], (bool)args[9]);
        }

        private static (bool ok, string black, string curated) DownloadV2(object downloader)
        {
            // V2 has no org argument. Black and curated are read from slots 5 and 7; slot 6 isn't
            // read.
            object[] args = { "lists.example", (ushort)0, "DEVICE", "bundle", null, null, null, null, false };
            bool ok = (bool)downloader.GetType().GetMethod("Download").Invoke(downloader, args);
            return (ok, (string)args[5], (string)args[7]);
        }

        private static (bool ok, string data, bool newData) DownloadV1(object downloader)
        {
            // Slot 3 returns the list text and slot 4 newData.
            object[] args = { "lists.example", (ushort)0, "DEVICE", null, false };
            bool ok = (bool)downloader.GetType().GetMethod("Download").Invoke(downloader, args);
            return (ok, (string)args[3], (bool)args[4]);
        }

        /// <summary>
        /// Answers every list request (conditional GET, GET, HEAD) with what the test set last.
        /// </summary>
        private sealed class ListServer : ITransport
        {
            /// <summary>
            /// A null Body makes SendWebGET report failure. Status is only used by the conditional
            /// GET.
            /// </summary>
            public string Body = string.Empty;
            public HttpStatusCode Status = HttpStatusCode.OK;
            public readonly Dictionary<string, string> Headers = new Dictionary<string, string>();
            public string SentEtag;
            public string SentLastModified;

            public bool SendWebConditionalGET(string sServer, bool allowKeepalive, string userAgent, string etag, string lastModified,
                out Dictionary<string, string> headers, out string serverResponseMessage, out HttpStatusCode httpStatus)
            {
                // Records the validators the downloader sends, for the not-modified test.
                SentEtag = etag;
                SentLastModified = lastModified;
                // Headers are copied on each call, so a test can change or clear them afterwards
                // without affecting a response already given.
                headers = new Dictionary<string, string>(Headers);
                serverResponseMessage = Body;
                httpStatus = Status;
                return true;
            }

            public bool SendWebGET(string sServer, bool allowKeepalive, out Dictionary<string, string> headers, out string serverResponseMessage)
            {
                headers = new Dictionary<string, string>(Headers);
                serverResponseMessage = Body;
                // A null body is a GET that got no response, as Transport gives it.
                return Body != null;
            }

            public bool SendWebHEAD(string server, bool allowKeepAlive, out Dictionary<string, string> headers)
            {
                headers = new Dictionary<string, string>(Headers);
                return true;
            }

            /// <summary>
            /// These throw NotSupportedException, so a download that took one of these paths would
            /// fail its test.
            /// </summary>
            public bool SendWebPOST(string sServer, bool allowKeepAlive, string sPostData, out string serverResponseMessage) { throw new NotSupportedException(); }
            public bool SendWebPOSTHandleRedirect(string sServer, bool allowKeepAlive, string sPostData, out string serverResponseMessage) { throw new NotSupportedException(); }
            public bool SendWebPOST(string sServer, bool allowKeepAlive, bool handleRedirect, string sPostData, string userAgentString, out string serverResponseMessage) { throw new NotSupportedException(); }
            public bool SendWebGET(string sServer, bool allowKeepAlive, out string serverResponseMessage) { throw new NotSupportedException(); }
            public bool SendWebGET(string sServer, bool allowKeepAlive, string userAgentString, out string serverResponseMessage) { throw new NotSupportedException(); }
            /// <summary>
            /// The user-agent overloads ignore the agent and forward to the plain versions.
            /// </summary>
            public bool SendWebGET(string sServer, bool allowKeepalive, string userAgentString, out Dictionary<string, string> headers, out string serverResponseMessage) { return SendWebGET(sServer, allowKeepalive, out headers, out serverResponseMessage); }
            public bool SendWebHEAD(string server, bool allowKeepAlive, string userAgentString, out Dictionary<string, string> headers) { return SendWebHEAD(server, allowKeepAlive, out headers); }
            public bool IsReachable(string sServer) { throw new NotSupportedException(); }
        }
    }
}
