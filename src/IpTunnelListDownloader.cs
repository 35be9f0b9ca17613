/*
 * Keeps one named IP list from a sync server current, stores it compressed in memory and exposes
 * it as text or as a set. Download first sends a HEAD request through DataHasChanged and compares
 * the ETag it gets back with the one kept from the last good download. It sends a GET through
 * DownloadHelper only when that ETag differs, or when no ETag has been kept yet. The body must
 * pass ValidateResponse, which checks a version line and a hex checksum line. Only then are the
 * ETag, the compressed list and HasData updated, so a failed fetch leaves the previous list in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Core;
using System.IO.Compression;

namespace Core
{
    /// <summary>
    /// Holds the downloaded list and the last accepted ETag and checksum between calls, so each
    /// instance tracks one list on one server.
    /// </summary>
    internal class IpTunnelListDownloader
    {
        /// <summary>
        /// Only stores its arguments and reads the dump flag once. No request is made until
        /// Download is called, so HasData is false and ListData is empty until then.
        /// </summary>
        public IpTunnelListDownloader(ITransport transport, string workingDirectory, string listName, ILogging logger, string label)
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
        /// The text is held as a Deflate-compressed byte array and rebuilt on each read, so each
        /// get costs a full decompression. When nothing has been stored, the getter returns an
        /// empty string instead of null.
        /// </summary>
        public string ListData
        {
            get
            {
                if (_listData == null)
                {
                    return "";
                }
                else
                {
                    string data = null;
                    MemoryStream mem = new MemoryStream(_listData);
                    // The DeflateStream and StreamReader are disposed before the string is
                    // returned. The outer MemoryStream is passed in by the DeflateStream and is
                    // not disposed separately.
                    using(DeflateStream ds = new DeflateStream(mem, CompressionMode.Decompress))
                    {
                        using (StreamReader sr = new StreamReader(ds))
                        {
                            data = sr.ReadToEnd();
                        }
                    }
                    return data;
                }
            }

            // Setting null clears the stored bytes, and the getter then returns an empty string.
            private set
            {
                if (value == null)
                {
                    _listData = null;
                    return;
                }

                // The writer and the DeflateStream have to be disposed before ToArray. Disposing
                // them flushes the final compressed block into mem, and without it the stored
                // bytes would be truncated.
                MemoryStream mem = new MemoryStream();
                using (DeflateStream ds = new DeflateStream(mem, CompressionMode.Compress))
                {
                    using (StreamWriter sw = new StreamWriter(ds))
                    {
                        sw.Write(value);
                    }
                }

                // MemoryStream.ToArray still works after Close, so the buffer can be copied out
                // once the stream is closed.
                mem.Close();
                _listData = mem.ToArray();
            }
        }

        /// <summary>
        /// Becomes true after the first validated download and is never set back to false by this
        /// class.
        /// </summary>
        public bool HasData { get; private set; }

        private string ValidateResponse(string response, out bool matchedHash, out string checksum)
        {
            matchedHash = false;
            checksum = string.Empty;
            if (string.IsNullOrEmpty(response))
            {
                _logger.LogError("{0}: empty ipblock data", _label);
                return null;
            }

            // The text is split on '\n' only. Trim removes a trailing '\r' from the two header
            // lines, but body lines keep theirs, and the body is hashed exactly as received.
            List<string> lines = response.Split('\n').ToList();
            if (lines.Count < 2)
            {
                _logger.LogError("{0}: ipblock data too small", _label);
                return null;
            }

            string version = lines[0].Trim();
            string consoleHash = lines[1].Trim();

            checksum = consoleHash;

            if (version != "v 1")
            {
                _logger.LogError("{0}: unexpected ipblock data version: {1}", _label, version);
                return null;
            }

            // This comparison comes before the empty check. While _hash is still null, an empty
            // checksum cannot match here and is rejected just below.
            if (consoleHash == _hash)
            {
                matchedHash = true;
                _logger.LogTrace("{0}: skip processing same ipblock data ({1})", _label, _hash);
                return response;
            }

            if (string.IsNullOrEmpty(consoleHash))
            {
                _logger.LogDebug("{0}: ipblock data appears incomplete; cannot validate", _label);
                return null;
            }

            // Dropping the two header lines and joining the rest with '\n' rebuilds the exact text
            // that followed the second newline, which is the input the checksum covers.
            lines.RemoveRange(0, 2);
            string body = string.Join("\n", lines.ToArray());

            string computedHash = GetMd5Hash(_myMD5, body);
            if (consoleHash != computedHash)
            {
                _logger.LogError("{0}: failed to verify ipblock data", _label);
                return null;
            }

            // The checksum is recorded only after verification succeeds. A later response carrying
            // the same checksum then takes the matchedHash shortcut.
            _hash = consoleHash;
            _logger.LogTrace("{0}: ipblock data verified, ({1})", _label, _hash);
            return response;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of input with the given hasher and returns the digest as a hex
        /// string.
        /// </summary>
        private string GetMd5Hash(MyMD5 md5Hash, string input)
        {
            // Convert the input string to a byte array and compute the hash.
            byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            StringBuilder sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data 
            // and format each one as a hexadecimal string.
            for (int i = 0; i < data.Length; i++)
            {
                // "x2" writes each byte as two lowercase hex digits, so a byte of 10 becomes "0a".
                // The result therefore has twice as many characters as the digest has bytes, and
                // it matches the case of the checksum line.
                sBuilder.Append(data[i].ToString("x2"));
            }

            return sBuilder.ToString();
        }

        /// <summary>
        /// Returns a new set each time, built from ListData. It skips the version and checksum
        /// lines that the stored response still contains. Duplicate entries collapse into one, and
        /// text with fewer than three lines gives an empty set.
        /// </summary>
        public HashSet<string> ListAsSet()
        {
            string list = ListData;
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

            // Each remaining line is added as it is, so an empty line or one ending in '\r'
            // becomes its own entry.
            string str = reader.ReadLine();
            while (str != null)
            {
                rval.Add(str);
                str = reader.ReadLine();
            }

            return rval;
        }

        /// <summary>
        /// Returns true once a HEAD request has succeeded, and reports through hasChanged whether a
        /// new GET is needed. If no ETag has been kept yet, it returns true with hasChanged true
        /// without contacting the server. It makes at most two attempts and logs an error only
        /// after the second one fails.
        /// </summary>
        private bool DataHasChanged(string syncHost, string portString, string deviceId, out bool hasChanged)
        {
            hasChanged = true;
            if (_etagValue == null)
            {
                return true;
            }

            bool secure = _useInsecureSync;
            for (int i = 0; i < 2; ++i)
            {
                // Resetting hasChanged here means that if both attempts fail, the method returns
                // false with hasChanged false.
                hasChanged = false;
                bool success = false;
                String endpoint = String.Format("{0}://{1}{2}/v1/{3}/{4}", (secure ? "http" : "https"), Uri.EscapeDataString(syncHost),
                                               portString, Uri.EscapeDataString(deviceId), _listName);
                _logger.LogTrace("{0}: checking for new data at {1}", _label, endpoint);
                Dictionary<string, string> headers;
                if (_transport.SendWebHEAD(endpoint, false, out headers))
                {
                    success = true;
                    const string etag = "ETag";
                    if (headers.ContainsKey(etag))
                    {
                        string value = headers[etag];
                        // A missing or empty ETag header counts as no change, so a server that
                        // never sends ETags is never asked for the list again after the first
                        // download.
                        hasChanged = (!string.IsNullOrEmpty(value)) && (!value.Equals(_etagValue));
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

        public bool Download(string syncHost, ushort port, string deviceId, out string data, out bool newData)
        {
            // A port of 0 leaves the port out of the URL, and 8443 becomes ":8443".
            string portString = port == 0 ? string.Empty : ":" + port;
            bool results = DataHasChanged(syncHost,  portString, deviceId, out newData);

            // This path covers both a failed HEAD (false) and an unchanged list (true). In both
            // cases the caller gets the cached text, which is empty if nothing has been downloaded
            // yet.
            if (!results || !newData)
            {
                data = ListData;
                return results;
            }

            if (DownloadHelper(syncHost, portString, deviceId, out data))
            {
                return true;
            }

            // A GET that fails or does not validate still hands back the previous list, with
            // newData cleared and false returned.
            data = ListData;
            newData = false;
            return false;
        }

        /// <summary>
        /// Fetches and validates the list, making at most two attempts, and stores it and the ETag
        /// on the first one that passes. Unlike the HEAD request, the device id in this URL is
        /// upper-cased.
        /// </summary>
        private bool DownloadHelper(string syncHost, string portString, string deviceId, out string data)
        {
            data = null;
            bool secure = _useInsecureSync;

            for (int i = 0; i < 2; ++i)
            {
                bool success = false;
                string deviceIdAllUpper = deviceId.ToUpperInvariant();

                String endpoint = String.Format("{0}://{1}{2}/v1/{3}/{4}", (secure ? "http" : "https"), Uri.EscapeDataString(syncHost),
                                               portString, Uri.EscapeDataString(deviceIdAllUpper), _listName);
                _logger.LogDebug("{0}: downloading {1} from {2}", _label, _listName, endpoint);

                string content;
                Dictionary<string, string> headers;
                if (_transport.SendWebGET(endpoint, false, out headers, out content))
                {
                    _logger.LogTrace("{0}: download succeeded for {1}", _label, _listName);
                    bool matchedHash;
                    string checksum;
                    data = ValidateResponse(content, out matchedHash, out checksum);
                    if (data != null)
                    {
                        _logger.LogDebug("{0}: downloaded {1} data validated; checksum: {2}", _label, _listName, checksum);
                        success = true;
                        const string etag = "ETag";
                        // The ETag is kept only after validation succeeds. A rejected body
                        // therefore still gets a new GET on the next call.
                        if (headers.ContainsKey(etag))
                        {
                            _etagValue = headers[etag];
                        }

                        ListData = data;
                        HasData = true;

                        if (_dumpList)
                        {
                            // Each dump goes to a new file, so for a list named "ips" the files
                            // are "ips.txt.0", "ips.txt.1" and so on. A write error is logged and
                            // does not undo the download.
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

        private readonly MyMD5 _myMD5 = new MyMD5();
        private readonly bool _dumpList;
        private readonly string _label;
        private readonly string _listName;
        private readonly ILogging _logger;
        private readonly ITransport _transport;
        private readonly bool _useInsecureSync;
        private readonly string _workingDirectory;
        /// <summary>
        /// Counts dumps made by this instance and supplies the numeric suffix of each dump file
        /// name.
        /// </summary>
        private uint _dumpCounter;
        /// <summary>
        /// Null until a validated GET returns an ETag header. While it is null, DataHasChanged
        /// skips the HEAD request.
        /// </summary>
        private string _etagValue;
        /// <summary>
        /// Checksum line of the last response that passed verification.
        /// </summary>
        private string _hash;
        private byte[] _listData;
    }
}
