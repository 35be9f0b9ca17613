// Stand-in for the local DNS proxy that the plug-in starts as dnscryptproxy.exe from the folder of
// its DLL (generation 2 command line). It listens on the loopback address it is given, port 53,
// UDP and TCP, and forwards each query in plain DNS: there is no encryption, and the real proxy's
// wire protocol is not rebuilt. Routing, per query name (without case or final dot):
//   - a name under a "search"/"domain" domain of a --resolvConf file goes to that file's
//     nameservers first, then to the other files' ones (the plug-in's files have no such lines);
//   - a name in the --allowlist file goes to the nameservers of all the --resolvConf files, in
//     file order. Entry "name" matches that name only; "*.name" matches any name below it (not
//     the name itself), which is why the plug-in writes both "corp.example" and "*.corp.example";
//   - every other name goes to --resolverAddress, port 443 with --encryption=standard and 53 with
//     --encryption=none, with the identity option (when --deviceId is not empty) put into its
//     EDNS0 OPT record, replacing any the client sent; an OPT record is added when the client
//     sent none, advertising 512 bytes, and removed from the reply again.
//     Unless --noNXDomain is given, an NXDOMAIN from there is asked again of the resolv.conf
//     nameservers, and their answer is used when it is NOERROR.
// Nameservers are asked on port 53, one after the other, each waiting --retryMillis (default
// 2000) ms. A UDP query is forwarded over UDP and a TCP query over TCP; the reply is relayed with
// the client's query id. When no server answers, the client gets SERVFAIL.
// The identity option: EDNS0 option code 65001 (local/experimental range), data ASCII
// "<deviceId>" or "<deviceId> <orgId>" (--orgId is passed by the plug-in only with some identity).
// --adUserGuidHash, --adUpnHash and --privateLanIP are accepted and not forwarded.
//
// Usage (as the plug-in builds it; quotes around values are optional):
//   mono dnscryptproxy.exe --noConsole [--loglevel=info] [--logdepth=2] [--logfile="file"]
//       --listenAddress=127.0.0.1|::1 --resolverAddress=<ip> --encryption=standard|none
//       [--retryMillis=N] --deviceId=<hex> [--adUserGuidHash=..|--adUpnHash=..] [--privateLanIP=..]
//       [--orgId=N] [--noNXDomain] [--allowlist="file"] [--resolvConf="a,b"]
// Output: one "[LEVEL] ..." line per forwarded query on standard output (the plug-in reads it
// and logs it), and in --logfile when given. --loglevel=fatal|error|warn|notice|off hides the
// per-query lines. The plug-in stops it by killing it; where /proc exists it also exits by itself
// within a second or two when its parent process is gone, so that it never keeps port 53 after its
// host died (the plug-in's KillAll looks processes up by name, which does not find it here).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DnsStandIn
{
    internal class ResolvConf
    {
        public readonly List<string> Domains = new List<string>();
        public readonly List<IPEndPoint> Nameservers = new List<IPEndPoint>();
    }

    internal class Program
    {
        private static readonly Dictionary<string, string> _options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> _allowExact = new HashSet<string>();
        private static readonly List<string> _allowBelow = new List<string>();
        private static readonly List<ResolvConf> _resolvConfs = new List<ResolvConf>();
        private static readonly List<IPEndPoint> _localServers = new List<IPEndPoint>();
        private static readonly Random _random = new Random();
        private static readonly object _logLock = new object();
        private static IPEndPoint _resolver;
        private static string _deviceId;
        private static string _orgId;
        private static int _timeoutMs = 2000;
        private static bool _quiet;
        private static string _logFile;

        private static int Main(string[] args)
        {
            IPAddress listen;
            try
            {
                foreach (string arg in args)
                {
                    int equals = arg.IndexOf('=');
                    string key = (equals < 0 ? arg : arg.Substring(0, equals)).TrimStart('-');
                    _options[key] = equals < 0 ? string.Empty : arg.Substring(equals + 1).Trim('"');
                }
                string level = Option("loglevel") ?? "info";
                _quiet = new[] { "fatal", "error", "warn", "warning", "notice", "off" }.Contains(level.ToLowerInvariant());
                _logFile = Option("logfile");
                listen = IPAddress.Parse(Required("listenAddress"));
                string encryption = Option("encryption") ?? "standard";
                if (encryption != "standard" && encryption != "none")
                {
                    throw new ArgumentException("--encryption must be standard or none");
                }
                _resolver = new IPEndPoint(IPAddress.Parse(Required("resolverAddress")), encryption == "standard" ? 443 : 53);
                _deviceId = Option("deviceId") ?? string.Empty;
                _orgId = Option("orgId");
                int retry;
                if (int.TryParse(Option("retryMillis"), NumberStyles.None, CultureInfo.InvariantCulture, out retry) && retry > 0)
                {
                    _timeoutMs = retry;
                }
                LoadResolvConfs(Option("resolvConf"));
                LoadAllowlist(Option("allowlist"));
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is IOException || e is UnauthorizedAccessException)
            {
                Log("ERROR", "bad command line: " + e.Message);
                return 2;
            }

            var endPoint = new IPEndPoint(listen, 53);
            DnsServer server;
            try
            {
                // Fails when port 53 is taken (SO_REUSEADDR is off for UDP), so that the plug-in
                // restarts this proxy instead of it sharing the port with another process.
                server = DnsServer.Listen(endPoint);
            }
            catch (SocketException e)
            {
                Log("ERROR", "cannot listen on " + DnsMessage.FormatEndPoint(endPoint) + ": " + e.Message);
                return 1;
            }

            Log("INFO", "listening on " + DnsMessage.FormatEndPoint(endPoint) + " (udp, tcp); resolver "
                + DnsMessage.FormatEndPoint(_resolver) + " (encryption " + (_resolver.Port == 443 ? "standard" : "none")
                + ", not encrypted by this stand-in); device " + (_deviceId.Length > 0 ? _deviceId : "(none)") + (_orgId != null ? ", org " + _orgId : string.Empty)
                + "; " + (_allowExact.Count + _allowBelow.Count) + " allowlist entries; "
                + _localServers.Count + " nameservers from " + _resolvConfs.Count + " resolv.conf files");

            new Thread(WatchParent) { IsBackground = true }.Start();
            // Forward waits on other servers, so each UDP query gets a thread-pool thread.
            server.Start(Forward, true, message => Log("WARN", message));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private static string Option(string key)
        {
            string value;
            return _options.TryGetValue(key, out value) ? value : null;
        }

        private static string Required(string key)
        {
            string value = Option(key);
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentException("--" + key + " is required");
            }
            return value;
        }

        private static string Normalize(string name)
        {
            return name.Trim().TrimEnd('.').ToLowerInvariant();
        }

        private static void LoadResolvConfs(string files)
        {
            if (string.IsNullOrEmpty(files))
            {
                return;
            }
            foreach (string file in files.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var conf = new ResolvConf();
                foreach (string raw in File.ReadAllLines(file.Trim()))
                {
                    string[] words = raw.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length < 2 || words[0].StartsWith("#") || words[0].StartsWith(";"))
                    {
                        continue;
                    }
                    IPAddress address;
                    if (words[0] == "nameserver" && IPAddress.TryParse(words[1], out address))
                    {
                        var server = new IPEndPoint(address, 53);
                        conf.Nameservers.Add(server);
                        if (!_localServers.Contains(server))
                        {
                            _localServers.Add(server);
                        }
                    }
                    else if (words[0] == "search" || words[0] == "domain")
                    {
                        conf.Domains.AddRange(words.Skip(1).Select(Normalize));
                    }
                }
                _resolvConfs.Add(conf);
            }
        }

        private static void LoadAllowlist(string file)
        {
            if (string.IsNullOrEmpty(file))
            {
                return;
            }
            foreach (string raw in File.ReadAllLines(file))
            {
                string entry = Normalize(raw);
                if (entry.Length == 0 || entry.StartsWith("#"))
                {
                    continue;
                }
                if (entry.StartsWith("*."))
                {
                    _allowBelow.Add(entry.Substring(2));
                }
                else
                {
                    _allowExact.Add(entry);
                }
            }
        }

        private static bool IsAtOrBelow(string name, string domain)
        {
            return name == domain || name.EndsWith("." + domain, StringComparison.Ordinal);
        }

        /// <summary>The nameservers for a local name, with the reason; null for the resolver.</summary>
        private static List<IPEndPoint> LocalRoute(string name, out string reason)
        {
            reason = null;
            foreach (ResolvConf conf in _resolvConfs)
            {
                string domain = conf.Domains.FirstOrDefault(d => IsAtOrBelow(name, d));
                if (domain != null && conf.Nameservers.Count > 0)
                {
                    reason = "domain " + domain;
                    return conf.Nameservers.Concat(_localServers.Except(conf.Nameservers)).ToList();
                }
            }
            if (_allowExact.Contains(name))
            {
                reason = "allowlist " + name;
            }
            else
            {
                string below = _allowBelow.FirstOrDefault(d => name.EndsWith("." + d, StringComparison.Ordinal));
                if (below != null)
                {
                    reason = "allowlist *." + below;
                }
            }
            return reason != null && _localServers.Count > 0 ? _localServers : null;
        }

        /// <summary>The reply to relay to the client, or null to drop the query.</summary>
        private static byte[] Forward(byte[] data, IPEndPoint client, bool tcp)
        {
            var watch = Stopwatch.StartNew();
            DnsMessage query = DnsMessage.Parse(data, data.Length);
            string from = (tcp ? "tcp " : "udp ") + DnsMessage.FormatEndPoint(client);
            if (query == null || query.IsResponse)
            {
                Log("WARN", from + " dropped a malformed message or a response");
                return null;
            }

            string reason;
            string path;
            byte[] reply;
            List<IPEndPoint> local = LocalRoute(query.QuestionName, out reason);
            if (local != null)
            {
                reply = AskInTurn(local, query.Data, tcp, out path);
                path = "local (" + reason + ") " + path;
            }
            else
            {
                List<KeyValuePair<ushort, byte[]>> options = query.OptOptions.Where(o => o.Key != DnsMessage.IdentityOptionCode).ToList();
                if (_deviceId.Length > 0)
                {
                    options.Add(new KeyValuePair<ushort, byte[]>(DnsMessage.IdentityOptionCode, DnsMessage.BuildIdentityOption(_deviceId, _orgId)));
                }
                byte[] upstream = query.HasOpt || options.Count > 0
                    ? query.WithOpt(query.HasOpt ? query.OptPayloadSize : (ushort)512, options)
                    : query.Data;
                reply = Ask(_resolver, upstream, tcp);
                path = "resolver " + DnsMessage.FormatEndPoint(_resolver);
                DnsMessage parsed = reply == null ? null : DnsMessage.Parse(reply, reply.Length);
                if (parsed != null && !query.HasOpt)
                {
                    reply = parsed.WithoutOpt();
                }
                if (parsed != null && parsed.Rcode == DnsMessage.RcodeNxDomain && Option("noNXDomain") == null && _localServers.Count > 0)
                {
                    string localPath;
                    byte[] second = AskInTurn(_localServers, query.Data, tcp, out localPath);
                    if (second != null && (second[3] & 0x0F) == DnsMessage.RcodeNoError)
                    {
                        reply = second;
                        path += " NXDOMAIN, then local " + localPath;
                    }
                }
            }

            if (reply == null)
            {
                reply = query.BuildEmptyReply(DnsMessage.RcodeServFail, false);
                path += " (no answer)";
            }
            DnsMessage.WriteUInt16(reply, 0, query.Id);
            DnsMessage result = DnsMessage.Parse(reply, reply.Length);
            if (!_quiet)
            {
                Log("INFO", from + " " + DnsMessage.TypeName(query.QuestionType) + " " + query.QuestionName + " -> " + path + ": "
                    + (result == null ? "unreadable reply" : DnsMessage.RcodeName(result.Rcode) + ", " + result.AnswerCount + " answers"
                    + (result.Truncated ? ", truncated" : string.Empty)) + ", " + watch.ElapsedMilliseconds + " ms");
            }
            return reply;
        }

        /// <summary>Asks each server in turn until one answers; path names the one that did.</summary>
        private static byte[] AskInTurn(List<IPEndPoint> servers, byte[] message, bool tcp, out string path)
        {
            foreach (IPEndPoint server in servers)
            {
                byte[] reply = Ask(server, message, tcp);
                if (reply != null)
                {
                    path = DnsMessage.FormatEndPoint(server);
                    return reply;
                }
            }
            path = string.Join(", ", servers.Select(DnsMessage.FormatEndPoint).ToArray());
            return null;
        }

        /// <summary>
        /// Sends the message with a fresh id and waits up to the timeout for the reply with that
        /// id; null when none came.
        /// </summary>
        private static byte[] Ask(IPEndPoint server, byte[] message, bool tcp)
        {
            var copy = (byte[])message.Clone();
            ushort id;
            lock (_random)
            {
                id = (ushort)_random.Next(65536);
            }
            DnsMessage.WriteUInt16(copy, 0, id);
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(_timeoutMs);
            try
            {
                if (tcp)
                {
                    using (var client = new TcpClient(server.AddressFamily))
                    {
                        IAsyncResult connecting = client.BeginConnect(server.Address, server.Port, null, null);
                        if (!connecting.AsyncWaitHandle.WaitOne(_timeoutMs))
                        {
                            return null;
                        }
                        client.EndConnect(connecting);
                        client.ReceiveTimeout = Math.Max(1, (int)(deadline - DateTime.UtcNow).TotalMilliseconds);
                        NetworkStream stream = client.GetStream();
                        DnsMessage.WriteFramed(stream, copy);
                        byte[] reply = DnsMessage.ReadFramed(stream);
                        return reply != null && reply.Length >= DnsMessage.HeaderLength && DnsMessage.ReadUInt16(reply, 0) == id ? reply : null;
                    }
                }
                using (var socket = new Socket(server.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
                {
                    socket.Connect(server);
                    socket.Send(copy);
                    var buffer = new byte[65535];
                    while (true)
                    {
                        int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                        if (left <= 0)
                        {
                            return null;
                        }
                        socket.ReceiveTimeout = left;
                        int length = socket.Receive(buffer);
                        if (length >= DnsMessage.HeaderLength && DnsMessage.ReadUInt16(buffer, 0) == id && (buffer[2] & 0x80) != 0)
                        {
                            var reply = new byte[length];
                            Buffer.BlockCopy(buffer, 0, reply, 0, length);
                            return reply;
                        }
                    }
                }
            }
            catch (Exception e) when (e is SocketException || e is IOException || e is ObjectDisposedException)
            {
                return null;
            }
        }

        /// <summary>Exits once the parent process is gone (its parent id, read from /proc, changes).</summary>
        private static void WatchParent()
        {
            int parent = ParentId();
            if (parent <= 1)
            {
                return;
            }
            while (true)
            {
                Thread.Sleep(1000);
                if (ParentId() != parent)
                {
                    Log("INFO", "parent process " + parent + " is gone; exiting");
                    // Environment.Exit takes seconds on this runtime; killing itself frees port 53 at once.
                    Process.GetCurrentProcess().Kill();
                }
            }
        }

        private static int ParentId()
        {
            try
            {
                string stat = File.ReadAllText("/proc/self/stat");
                string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                return int.Parse(fields[1], CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return -1;
            }
        }

        private static void Log(string level, string message)
        {
            string line = "[" + level + "] " + message;
            lock (_logLock)
            {
                Console.WriteLine(line);
                if (!string.IsNullOrEmpty(_logFile))
                {
                    try
                    {
                        File.AppendAllText(_logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + line + Environment.NewLine);
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                    {
                        // Logging to the file is best effort.
                    }
                }
            }
        }
    }
}
