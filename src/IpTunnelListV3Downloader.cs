using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Core {
	/// <summary>
	/// IpTunnelListV3Downloader downloads the v2 ip filter list over https and extracts the blacklist, greylist, and
	/// curated-greylist. The three lists are available in compressed format so that they can safely live in the global
	/// state.
	/// </summary>
	/// <remarks>
	/// Version 2 of the data protocol expects newline terminated fully-qualified host names. For the sake of computing
	/// the checksum, the lines are assumed to be <c>\n</c> terminated and may not have any other characters to add to
	/// the length of the string.
	/// </remarks>
	internal class IpTunnelListV3Downloader {
		private const string XServerId = "X-Opendns-Serverid";
		private const string ETag = "ETag";
		private const string LastModified = "Last-Modified";
		private const string IfModifiedSince = "If-Modified-Since";
		private const string UserAgentTemplate = "ERC-Win/{0}/{1}";

		private readonly string _label;
		private readonly string _listName;
		private readonly ILogging _logger;
		private readonly ITransport _transport;
		private readonly bool _useInsecureSync;
		private readonly string _workingDirectory;

		private readonly bool _dumpList;
		private uint _dumpCounter; // for dumping lists

		private string _hash;
		private byte[] _greyListData;
		private byte[] _blackListData;
		private byte[] _curatedListData;

		private readonly string _protocol_version = "v3";
		private string _etagValue = "";
		private string _lastModifiedValue = "";

		/// <summary>
		/// Starts with no cached lists, so HasData is false and the list getters return empty
		/// strings until the first validated download.
		/// </summary>
		public IpTunnelListV3Downloader(ITransport transport, string workingDirectory, string listName,
			ILogging logger, string label) {
			_workingDirectory = workingDirectory;
			_logger = logger;
			_listName = listName;
			_label = label;
			_useInsecureSync = false;
			_dumpList = Flags.GetFlags(logger).DumpIPFilterLists;
			_transport = transport;

			HasData = false;
		}

		/// <summary>
		/// Lists are held deflate-compressed and decompressed on every read, so each get costs a
		/// full decompression.
		/// </summary>
		public string BlackList {
			get { return DecompressData(_blackListData); }
			private set { _blackListData = CompressData(value); }
		}

		public string GreyList {
			get { return DecompressData(_greyListData); }
			private set { _greyListData = CompressData(value); }
		}

		public string CuratedList {
			get { return DecompressData(_curatedListData); }
			private set { _curatedListData = CompressData(value); }
		}

		/// <summary>Validate the checksum of the downloaded list and unpack blacklist, greylist.</summary>
		/// <param name="response">The downloaded list of hosts and checksum.</param>
		/// <param name="black">A string of newline separated hosts.</param>
		/// <param name="grey">A string of newline separated entries.</param>
		/// <param name="curated">A string of newline separated entries.</param>
		/// <returns>True if the list was okay, false otherwise.</returns>
		private bool ValidateResponse(string response, out bool matchedHash, out string checksum,
			out string black, out string grey, out string curated) {
			black = null;
			grey = null;
			curated = null;
			matchedHash = false;
			checksum = string.Empty;

			if (string.IsNullOrEmpty(response)) {
				_logger.LogError("{0}: empty ipblock data", _label);
				return false;
			}

			// Splitting on '\n' keeps a trailing empty element, so a body that ends in a newline
			// is hashed with that newline. Example: "v 2\nabc\nx.com g\n" leaves ["x.com g", ""],
			// which joins back to "x.com g\n".
			var responseLines = response.Split('\n').ToList();
			if (responseLines.Count < 2) {
				_logger.LogError("{0}: ipblock data too small", _label);
				return false;
			}

			var downloadedVersion = responseLines[0].Trim();
			var downloadedChecksum = responseLines[1].Trim();

			checksum = downloadedChecksum; // return the value downloaded

			// After trimming, the first line must read exactly "v 2", whatever _protocol_version
			// holds.
			if (downloadedVersion != "v 2") {
				_logger.LogError("{0}: unexpected ipblock data version: {1}", _label, downloadedVersion);
				return false;
			}

			// A checksum equal to the last verified one returns the cached lists without rehashing
			// or reparsing.
			if (downloadedChecksum == _hash) {
				matchedHash = true;
				_logger.LogTrace("{0}: skip processing same ipblock data ({1})", _label, _hash);
				black = BlackList; grey = GreyList; curated = CuratedList;
				return true;
			}

			if (string.IsNullOrEmpty(downloadedChecksum)) {
				// Not an error - completely acceptable - DNS hijacked by ISP, etc.
				_logger.LogDebug("{0}: ipblock data appears incomplete; cannot validate", _label);
				return false;
			}

			// The checksum covers only the lines after the version and checksum lines.
			responseLines.RemoveRange(0, 2);

			// Now check the formatting; lines have these formats:
			// simple.domain.com  g
			// simple2.domain.com  bg

			var blackHosts = new List<string>(responseLines.Count);
			var greyHosts = new List<string>(responseLines.Count);
			var curatedGreyHosts = new List<string>(responseLines.Count);
			var re = new Regex(@"(\S+)\s+(\S+)");

			var unhashedList = string.Join("\n", responseLines.ToArray());
			// verify hash - treat downloaded v2 data as raw data without modifying and check that DC hash matches it
			using (var sha1 = new SHA1CryptoServiceProvider()) {
				// The checksum must be the lowercase hex SHA-1 of the UTF-8 body, which is 40
				// characters; the comparison is case-sensitive.
				if (downloadedChecksum != ComputeHash(sha1, unhashedList)) {
					_logger.LogError("{0}: failed to verify ipblock data", _label);
					return false;
				}
			}

			// _hash is set only after verification, so a body that fails the check is hashed again
			// the next time it arrives.
			_hash = downloadedChecksum;
			_logger.LogDebug("{0}: ipblock data verified, ({1})", _label, _hash);

			// Lines without at least two whitespace-separated tokens are dropped. "b" takes
			// precedence, so "bg" goes only to the blacklist. Curated entries need "g" and "c" and
			// are always in the greylist too.
			foreach (var origLine in responseLines) {
				var trimmedLine = origLine.Trim();
				var match = re.Match(trimmedLine);
				if (match.Success) {
					var tags = match.Groups[2].Value;
					if (tags.Contains("b"))
						blackHosts.Add(match.Groups[1].Value);
					else if (tags.Contains("g")) {
						greyHosts.Add(match.Groups[1].Value);
						if (tags.Contains("c")) {
							curatedGreyHosts.Add(match.Groups[1].Value);
						}
					}
				}
			}

			black = string.Join("\n", blackHosts.ToArray());
			grey = string.Join("\n", greyHosts.ToArray());
			curated = string.Join("\n", curatedGreyHosts.ToArray());
			return true;
		}

		/// <summary>
		/// Produces lowercase hex, two characters per byte.
		/// </summary>
		private static string ComputeHash(HashAlgorithm hash, string input) {
			// Compute the hash of the input
			byte[] hashBytes = hash.ComputeHash(Encoding.UTF8.GetBytes(input));
			// Convert the encoded bytes to a string of hex-chars.
			var sb = new StringBuilder();
			foreach (var t in hashBytes)
				sb.Append(t.ToString("x2"));
			return sb.ToString();
		}

		/// <summary>
		/// Returns every line after the first, which is treated as a serial number. Duplicates
		/// collapse, and null or empty input gives an empty set.
		/// </summary>
		public static HashSet<string> ListAsSet(string list) {
			var set = new HashSet<string>();
			if (String.IsNullOrEmpty(list))
				return set;

			var reader = new StringReader(list);
			var serial = reader.ReadLine(); // skip first element, which is list serial number
			if (serial == null)
				return set;

			var firstHost = reader.ReadLine();
			if (firstHost == null)
				return set;
			set.Add(firstHost);

			string line;
			while ((line = reader.ReadLine()) != null) {
				set.Add(line);
			}

			return set;
		}

		public bool Download(string syncHost, ushort port, string orgId, string deviceId, string bundleId,
			out string serverId, out string blacklist, out string greylist, out string curatedlist, out bool newData) {
			newData = false;
			serverId = "unknown";
			blacklist = null;
			greylist = null;
			curatedlist = null;

			// Port 0 means the URL carries no explicit port.
			var portString = port == 0 ? String.Empty : ":" + port;

			try {
				// On a failed download the cached lists are handed back but false is still
				// returned, so callers can tell a fresh sync from a stale one.
				if (DownloadHelper(syncHost, portString, orgId, deviceId, bundleId,
					out blacklist, out greylist, out curatedlist, out serverId, out newData))
					return true;

				// Revert to local copy if we have one
				blacklist = BlackList;
				greylist = GreyList;
				curatedlist = CuratedList;
				newData = false;
			}
			catch (Exception e) {
				_logger.LogError("Exception downloading ip tunnel list version 2: {0}", e.Message);
			}

			return false;
		}

		private bool DownloadHelper(string syncHost, string portString, string orgId, string deviceId, string bundleId,
			out string blacklist, out string greylist, out string curatedlist, out string serverId, out bool newData) {
			newData = false;
			serverId = string.Empty;
			blacklist = null;
			greylist = null;
			curatedlist = null;

			// if httpdata is false then only do a https call (one iteration)
			// else try https then if that fails do a http call (2 iterations max)
			var gotData = false;
			if (portString == null)
				portString = string.Empty;
			// Both attempts use the same scheme, read once from _useInsecureSync.
			var lastInsecure = _useInsecureSync;
			// At most two attempts. The loop ends at the first attempt with validated or unchanged
			// data; a body that fails validation leads to the retry. A transport failure is logged
			// only on the second attempt, cut to 100 characters.
			for (var i = 0; i < 2; i++) {
				var userAgent = String.Format(UserAgentTemplate, VersionInfo.FullVersion, deviceId);

				var url = String.Format("{0}://{1}{2}/{3}/org/{4}/device/{5}/bundle/{6}/{7}",
					lastInsecure ? "http" : "https",
					Uri.EscapeUriString(syncHost),
					portString,
					_protocol_version,
					Uri.EscapeUriString(orgId),
					Uri.EscapeUriString(deviceId),
					Uri.EscapeUriString(bundleId),
					_listName
				);
				_logger.LogDebug("{0}: downloading {1} from {2}", _label, _listName, url);

				string output;
				Dictionary<string, string> headers;
				var httpStatus = HttpStatusCode.OK;
				// The stored ETag and Last-Modified make this a conditional request. They change
				// only after a validated body, so a rejected body never advances them.
				if (_transport.SendWebConditionalGET(url, false, userAgent, _etagValue, _lastModifiedValue, out headers, out output, out httpStatus)) {
					_logger.LogDebug("{0}: download succeeded for {1}", _label, _listName);
					// BadRequest ends the sync at once, without a retry.
					if (httpStatus == HttpStatusCode.BadRequest)
					{
						_logger.LogDebug("Got BadRequest for etag: {0}", _etagValue);
						return false;
					}
					// NotModified serves the cached lists and still reports newData as true.
					if (httpStatus == HttpStatusCode.NotModified)
					{
						_logger.LogDebug("Got NotModified for etag: {0}", _etagValue);
						HasData = true;
						newData = true;
						gotData = true;
						blacklist = BlackList; greylist = GreyList; curatedlist = CuratedList;
						// We need to pull in server header so that we keep the server_id current during a sync with no changes
						if (headers.ContainsKey(XServerId)) {
							serverId = headers[XServerId];
						}
					}
					else
					{
						bool matchedHash;
						string checksum;
						if (ValidateResponse(output, out matchedHash, out checksum,
							out blacklist, out greylist, out curatedlist))
						{
							_logger.LogDebug("{0}: downloaded {1} data validated; checksum: {2}", _label, _listName,
								checksum);
							gotData = true;

							// Pull ETag data out of the result, if it exists so we can use it on future requests
							if (headers.ContainsKey(ETag)) {
								_etagValue = headers[ETag];
								_logger.LogDebug("_etagValue: {0}", _etagValue);
							}

							if (headers.ContainsKey(LastModified)) {
								_lastModifiedValue = headers[LastModified];
								_logger.LogDebug("_lastModifiedValue: {0}", _lastModifiedValue);
							}

							if (headers.ContainsKey(XServerId)) {
								serverId = headers[XServerId];
								_logger.LogDebug("serverId: {0}", serverId);
							}

							// There is a new and valid list to set cached state with
							BlackList = blacklist;
							GreyList = greylist;
							CuratedList = curatedlist;
							HasData = true;
							newData = true;

							if (_dumpList) {
								// The counter gives each dump its own file, such as name.txt.0 and
								// then name.txt.1. A failed write is logged and does not fail the
								// download.
								var fn = Path.Combine(_workingDirectory, string.Format("{0}.txt.{1}", _listName, _dumpCounter++));
								try {
									File.WriteAllText(fn, output);
								}
								catch (Exception e) {
									_logger.LogError("{0}: error dumping list to {1}: {2}", _label, fn, e);
								}
							}
						}
					}
				}
				else {
					// hide entire request
					if (i == 1)
						_logger.LogError("{0}: download failed for {1}: {2}", _label, _listName,
							output.Length < 100 ? output : output.Substring(0, 100));
				}

				if (gotData)
					return true;
			}

			return false;
		}

		public bool HasData { get; private set; }

		/// <summary>
		/// Null means no list has been stored yet, and it reads as an empty string.
		/// </summary>
		private static string DecompressData(byte[] compressedData) {
			// Check for null argument.
			if (compressedData == null)
				return string.Empty;

			string decompressedString;

			using (Stream stream = new DeflateStream(new MemoryStream(compressedData),
				CompressionMode.Decompress)) {
				using (var reader = new StreamReader(stream, Encoding.UTF8)) {
					decompressedString = reader.ReadToEnd();
				}
			}

			return decompressedString;
		}

		private static byte[] CompressData(string data) {
			// Check for null argument.
			if (data == null)
				return null;

			// When doing Compress you need to specify a memory stream that is free standing and not a class field
			// The issue with this is that you cannot read the buffer until the stream is closed
			using (var byteArray = new MemoryStream()) {
				// When specifying a deflate stream you need to declare a using block so that the stream
				// is properly closed upon completion
				using (var gzipStream = new StreamWriter(new DeflateStream(byteArray, CompressionMode.Compress))) {
					gzipStream.Write(data);
				}

				// Disposing the writer flushes it and closes the deflate stream, which writes the
				// final block; ToArray still works on the closed MemoryStream.
				byteArray.Close();

				var compressedBytes = byteArray.ToArray();
				return compressedBytes;
			}
		}
	}
}
