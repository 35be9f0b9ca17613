/*
 * Downloads one named IP list from a sync server and sorts its entries into black, grey and
 * curated lists, each kept compressed in memory. The flow matches the version 1 downloader. A HEAD
 * request whose ETag matches the kept one skips the GET. Otherwise a GET body must pass a "v 2"
 * header and SHA-1 checksum check before the stored lists, ETag and HasData change. Each entry's
 * policy token decides which list it lands in. Both requests send a user agent built from the
 * program version and device id, and pass back a server id taken from a response header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Core
{
    internal class IpTunnelListV2Downloader
    {
        /// <summary>
        /// Name of the response header whose value is returned to callers as the server id.
        /// </summary>
        private const string XServerId = "X-Pririren-Serverid";
        private const string ETag = "ETag";
        /// <summary>
        /// Filled with the full program version and the device id. The HEAD request uses the id as
        /// given and the GET request uses it upper-cased.
        /// </summary>
        private const string UserAgentTemplate = "ERC-Win/{0}/{1}";
        public IpTunnelListV2Downloader(ITransport transport, string workingDirectory, string listName, ILogging logger, string label)
        {
            _workingDirectory = workingDirectory;
            _logger = logger;
            _listName = listName;
            _label = label;
            _useInsecureSync = false;

            Flags flags = Flags.GetFlags(logger);
            _dumpList = flags.DumpIPFilterLists;
            _transport = transport;

            HasData = false;
        }

        /// <summary>
        /// Each list property stores its text as Deflate-compressed bytes and decompresses them on
        /// every read. A list that was never set, or was set to null, reads back as an empty
        /// string.
        /// </summary>
        public string BlackList
        {
            get { return DecompressData(_blackListData); }
            private set { _blackListData = CompressData(value); }
        }

        public string GreyList
        {
            get { return DecompressData(_greyListData); }
            private set { _greyListData = CompressData(value); }
        }

        public string CuratedList
        {
            get { return DecompressData(_curatedListData); }
            private set { _curatedListData = CompressData(value); }
        }

        /// <summary>
        /// Returns true when the body is accepted and splits it into three '\n'-joined strings. The
        /// header checks match version 1, except that the version must be "v 2" and the checksum is
        /// SHA-1. When the checksum equals the last accepted one, the stored lists are handed back
        /// without parsing. Unlike version 1, the returned lists hold no header lines.
        /// </summary>
        private bool ValidateResponse(string response, out bool matchedHash, out string checksum, out string black, out string grey, out string curated)
        {
            black = null;
            grey = null;
            curated = null;
            matchedHash = false;
            checksum = string.Empty;
            
            if (string.IsNullOrEmpty(response))
            {
                _logger.LogError("{0}: empty ipblock data", _label);
                return false;
            }

            List<string> lines = response.Split('\n').ToList();
            if (lines.Count < 2)
            {
                _logger.LogError("{0}: ipblock data too small", _label);
                return false;
            }

            string version = lines[0].Trim();
            string consoleHash = lines[1].Trim();

            checksum = consoleHash;

            if (version != "v 2")
            {
                _logger.LogError("{0}: unexpected ipblock data version: {1}", _label, version);
                return false;
            }

            if (consoleHash == _hash)
            {
                matchedHash = true;
                _logger.LogTrace("{0}: skip processing same ipblock data ({1})", _label, _hash);
                // The stored lists are returned decompressed, so an unchanged body costs no
                // parsing or hashing.
                black = BlackList; grey = GreyList; curated = CuratedList;
                return true;
            }

            if (string.IsNullOrEmpty(consoleHash))
            {
                _logger.LogDebug("{0}: ipblock data appears incomplete; cannot validate", _label);
                return false;
            }

            // Removing the version and checksum lines leaves the entry lines, which are both the
            // hashed body and the input to the policy parsing below.
            lines.RemoveRange(0, 2);
            string body = string.Join("\n", lines.ToArray());

            // The hasher is created and disposed on each call, so no hash state is carried between
            // responses.
            using (HashAlgorithm sha = new SHA1CryptoServiceProvider())
            {
                string computedHash = ComputeHash(sha, body);
                if (consoleHash != computedHash)
                {
                    _logger.LogError("{0}: failed to verify ipblock data", _label);
                    return false;
                }
            }

            _hash = consoleHash;
            _logger.LogTrace("{0}: ipblock data verified, ({1})", _label, _hash);

            //Now need to check policy for each entry to see if it should be in the blacklist, greylist or no list
            var blacklist = new List<string>(lines.Count);
            var greylist = new List<string>(lines.Count);
            var curatedlist = new List<string>(lines.Count);

            // Takes the first two whitespace-separated tokens of a line as the address and the
            // policy. Any further tokens are ignored.
            var regex = new Regex(@"(\S+)\s+(\S+)");

            // Lines with fewer than two tokens, such as blank lines, do not match and are left out
            // of every list.
            foreach (string line in lines)
            {
                var temp = line.Trim();

                var match = regex.Match(temp);
                if (match.Success)
                {
                    string policy = match.Groups[2].Value;
                    if (policy.Contains("b"))
                    {
                        blacklist.Add(match.Groups[1].Value);
                    }
                    else if (policy.Contains("g"))
                    {
                        greylist.Add(match.Groups[1].Value);
                        if (policy.Contains("c"))
                        {
                            curatedlist.Add(match.Groups[1].Value);
                        }
                    }
                }
            }

            // Each list is joined with '\n' and has no trailing newline. An empty list becomes an
            // empty string, not null.
            black = string.Join("\n", blacklist.ToArray());
            grey = string.Join("\n", greylist.ToArray());
            curated = string.Join("\n", curatedlist.ToArray());

            return true;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of input with the given algorithm and returns the digest as
        /// lowercase hex, two digits per byte, so a SHA-1 digest gives 40 characters.
        /// </summary>
        private static string ComputeHash(HashAlgorithm hash, string input)
        {
            // Convert the input string to a byte array and compute the hash.
            byte[] data = hash.ComputeHash(Encoding.UTF8.GetBytes(input));

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            StringBuilder sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data 
            // and format each one as a hexadecimal string.
            for (int i = 0; i < data.Length; i++)
            {
                sBuilder.Append(data[i].ToString("x2"));
            }

            return sBuilder.ToString();
        }

        /// <summary>
        /// Reads the given text line by line and drops its first two lines before adding the rest
        /// to a new set. Duplicates collapse, and null, empty, or text with fewer than three lines
        /// gives an empty set.
        /// </summary>
        public static HashSet<string> ListAsSet(string list)
        {
            var rval = new HashSet<string>();

            if (string.IsNullOrEmpty(list))
            {
                return rval;
            }

            var reader = new StringReader(list);
            string firstLine = reader.ReadLine();

            if (firstLine == null)
            {
                return rval;
            }

            string secondLine = reader.ReadLine();

            if (secondLine == null)
            {
                return rval;
            }

            string str = reader.ReadLine();
            while (str != null)
            {
                rval.Add(str);
                str = reader.ReadLine();
            }

            return rval;
        }

        /// <summary>
        /// Same rules as the version 1 check. With no kept ETag it returns true and hasChanged true
        /// without a request. After a successful HEAD, only a non-empty ETag that differs from the
        /// kept one counts as changed. The server id comes from the HEAD response and stays empty
        /// if that header is absent.
        /// </summary>
        private bool DataHasChanged(string syncHost, string portString, string deviceId, string bundleId, out string serverId, out bool hasChanged)
        {
            hasChanged = true;
            serverId = string.Empty;
            if (_etagValue == null)
            {
                return true;
            }

            // A null portString is treated as empty, so the URL has no port segment.
            if (portString == null)
            {
                portString = string.Empty;
            }

            bool success = false;
            bool secure = _useInsecureSync;
            for (int i = 0; i < 2; ++i)
            {
                // Both attempts build the same URL and user agent. If both fail, the method
                // returns false with hasChanged false.
                hasChanged = false;
                string userAgent = string.Format(UserAgentTemplate, VersionInfo.FullVersion, deviceId);
                String endpoint = String.Format("{0}://{1}{2}/v2/{3}/{4}/{5}", (secure ? "http" : "https"), Uri.EscapeUriString(syncHost),
                                               portString, Uri.EscapeUriString(deviceId), Uri.EscapeUriString(bundleId), _listName);
                _logger.LogTrace("{0}: checking for new data at {1}", _label, endpoint);
                Dictionary<string, string> headers;
                if (_transport.SendWebHEAD(endpoint, false, userAgent, out headers))
                {
                    success = true;
                    if (headers.ContainsKey(ETag))
                    {
                        string value = headers[ETag];
                        hasChanged = (!string.IsNullOrEmpty(value)) && (!value.Equals(_etagValue));
                    }

                    if (headers.ContainsKey(XServerId))
                    {
                        serverId = headers[XServerId];
                    }

                    if (hasChanged)
                    {
                        _logger.LogDebug("{0}: {1} data has changed", _label, _listName);
                    }
                    else
                    {
                        _logger.LogTrace("{0}: {1} data has not changed", _label, _listName);
                    }

                }
                else
                {
                    if (i == 1)
                    {
                        if (headers.ContainsKey("Exception"))
                        {
                            _logger.LogError("{0}: HEAD request failed for {1}: {2}", _label, _listName, headers["Exception"]);
                        }
                        else
                        {
                            _logger.LogError("{0}: HEAD request failed for {1}", _label, _listName);
                        }
                    }
                }

                if (success)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gives the caller the three lists and a server id, and reports through newData whether
        /// they came from a fresh download. If the HEAD fails or shows no change, it returns the
        /// stored lists with the HEAD result. If the GET fails, it returns the stored lists,
        /// newData false and false. Any exception is logged and gives false, and the out values are
        /// left as they stood when it was thrown.
        /// </summary>
        public bool Download(string syncHost, ushort port, string deviceId, string bundleId, out string serverId,
                             out string blacklist, out string greylist, out string curatedlist, out bool newData)
        {
            newData = false;
            // Placeholder for callers; DataHasChanged replaces it on entry with an empty string or
            // the header value.
            serverId = "unknown";
            blacklist = null;
            greylist = null;
            curatedlist = null;
            string portString = port == 0 ? string.Empty : ":" + port;

            try
            {
                bool results = DataHasChanged(syncHost, portString, deviceId, bundleId, out serverId, out newData);

                if (!results || !newData)
                {
                    blacklist = BlackList;
                    greylist = GreyList;
                    curatedlist = CuratedList;
                    return results;
                }

                // On success the out values are the freshly parsed lists and the server id from
                // the GET response.
                if (DownloadHelper(syncHost, portString, deviceId, bundleId, out blacklist, out greylist, out curatedlist, out serverId))
                {
                    return true;
                }

                blacklist = BlackList;
                greylist = GreyList;
                curatedlist = CuratedList;
                newData = false;
            }
            catch (Exception e)
            {
                _logger.LogError("Exception downloading ip tunnel list version 2: {0}", e.Message);
            }
            return false;
        }

        /// <summary>
        /// Makes at most two GET attempts and commits the first body that passes ValidateResponse.
        /// The ETag and server id are taken only after validation. The lists are then stored,
        /// replacing earlier data, and HasData is set. An optional raw dump of the response is
        /// written too.
        /// </summary>
        private bool DownloadHelper(string syncHost, string portString, string deviceId, string bundleId,
                                    out string blacklist, out string greylist, out string curatedlist, out string serverId)
        {
            serverId = string.Empty;
            blacklist = null;
            greylist = null;
            curatedlist = null;
            bool success = false;
            string content;

            if (portString == null)
            {
                portString = string.Empty;
            }

            bool secure = _useInsecureSync;

            for (int i = 0; i < 2; ++i)
            {
                string deviceIdAllUpper = deviceId.ToUpperInvariant();
                string userAgent = string.Format(UserAgentTemplate, VersionInfo.FullVersion, deviceIdAllUpper);

                String endpoint = String.Format("{0}://{1}{2}/v2/{3}/{4}/{5}", (secure ? "http" : "https"), Uri.EscapeUriString(syncHost),
                                               portString, Uri.EscapeUriString(deviceIdAllUpper), Uri.EscapeUriString(bundleId), _listName);
                _logger.LogDebug("{0}: downloading {1} from {2}", _label, _listName, endpoint);

                Dictionary<string, string> headers;
                if (_transport.SendWebGET(endpoint, false, userAgent, out headers, out content))
                {
                    _logger.LogTrace("{0}: download succeeded for {1}", _label, _listName);
                    bool matchedHash;
                    string checksum;
                    if (ValidateResponse(content, out matchedHash, out checksum, out blacklist, out greylist, out curatedlist))
                    {
                        _logger.LogDebug("{0}: downloaded {1} data validated; checksum: {2}", _label, _listName, checksum);
                        success = true;
                        if (headers.ContainsKey(ETag))
                        {
                            _etagValue = headers[ETag];
                        }

                        if (headers.ContainsKey(XServerId))
                        {
                            serverId = headers[XServerId];
                        }

                        // When ValidateResponse took the matching-checksum shortcut, the same
                        // lists are compressed and stored again.
                        BlackList = blacklist;
                        GreyList = greylist;
                        CuratedList = curatedlist;
                        HasData = true;

                        if (_dumpList)
                        {
                            // Dump files are named from the list name plus an increasing counter,
                            // such as "ips.txt.0". A failure to write is logged and otherwise
                            // ignored.
                            string output = Path.Combine(_workingDirectory, string.Format("{0}.txt.{1}", _listName, _dumpCounter++));
                            try
                            {
                                File.WriteAllText(output, content);
                            }
                            catch (Exception e)
                            {
                                _logger.LogError("{0}: error dumping list to {1}: {2}", _label, output, e);
                            }
                        }
                    }
                }
                else
                {
                    if (i == 1)
                    {
                        // Only the first 100 characters of the response are logged.
                        _logger.LogError("{0}: download failed for {1}: {2}", _label, _listName, 
                                                        (content ?? string.Empty).Length < 100 ? content : content.Substring(0,100));
                    }
                }

                if (success)
                {
                    return true;
                }
            }
            return false;
        }

        public bool HasData { get; private set; }

        /// <summary>
        /// Reverses CompressData, returning an empty string for null input so that property getters
        /// never return null.
        /// </summary>
        private static string DecompressData(byte[] compressedData)
        {
            if (compressedData == null)
            {
                return string.Empty;
            }

            string data;
            MemoryStream mem = new MemoryStream(compressedData);
            using (DeflateStream ds = new DeflateStream(mem, CompressionMode.Decompress))
            {
                using (StreamReader sr = new StreamReader(ds, Encoding.UTF8))
                {
                    data = sr.ReadToEnd();
                }
            }
            return data;
        }

        /// <summary>
        /// Returns null for null text, so a list set to null reads back as empty. Disposing the
        /// writer and the DeflateStream flushes the last compressed block before the buffer is
        /// copied out.
        /// </summary>
        private static byte[] CompressData(string data)
        {
            if (data == null)
            {
                return null;
            }

            MemoryStream mem = new MemoryStream();
            using (DeflateStream ds = new DeflateStream(mem, CompressionMode.Compress))
            {
                using (StreamWriter sw = new StreamWriter(ds))
                {
                    sw.Write(data);
                }
            }

            mem.Close();
            return mem.ToArray();
        }

        private readonly string _label;
        private readonly string _listName;
        private readonly ILogging _logger;
        private readonly ITransport _transport;
        private readonly bool _useInsecureSync;
        private readonly string _workingDirectory;
        private readonly bool _dumpList;
        private uint _dumpCounter;
        /// <summary>
        /// Null until a validated GET returns an ETag. While it is null, the next Download skips
        /// the HEAD request and fetches directly.
        /// </summary>
        private string _etagValue;
        /// <summary>
        /// Checksum line of the last verified response. A response with the same checksum reuses
        /// the stored lists.
        /// </summary>
        private string _hash;
        private byte[] _greyListData;
        private byte[] _blackListData;
        private byte[] _curatedListData;
     }
}
