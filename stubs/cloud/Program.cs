// Stand-in for the cloud service the plug-in registers with and syncs from; an HTTP server on
// 127.0.0.1 only, which never contacts anything else. It answers, from each request and its own
// state:
//   POST {root}organizations/{org}/roamingdevices?api-key=..            create a device (409 if the key exists)
//   GET  {root}organizations/{org}/roamingdevices/lookup?deviceKey=..  look a device up by id or key (404 if unknown)
//   POST {root}organizations/{org}/roamingdevices/{deviceId}/sync      the policy file, read afresh each time
//   POST {root}organizations/{org}/roamingprofiles/?api-key=..         a new roaming profile secret
//   POST .../beacon?orgId=..&deviceId=..&type=..&name=..               a log upload (the policy's beaconConfig.apiUrl)
// Anything else is 404. {root} may be any path ending in "/" (the plug-in's ApiRoot setting, e.g.
// http://127.0.0.1:18080/). Devices live in memory only; a restarted stand-in has forgotten them.
// Files under the state directory: sync-<deviceId>.json (the last sync request body of each device)
// and uploads/<orgId>/<deviceId>/<type>-<name> (each uploaded log).
//
// Usage: mono Cloud.exe [--port 18080] [--policy policy.json] [--state <dir>]
//                       [--vpn-host vpn.example.test] [--profile-host profile.example.test]
// Defaults: port 18080, policy.json in the current directory, state in <temp>/cloud-stand-in.
// policy.json beside this file is an example policy, with SyncResponseData's JSON names; its
// beaconConfig.apiUrl assumes port 18080.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cloud
{
    internal class Device
    {
        public string OrgId;
        public string DeviceId;
        public string OriginId;
        public string DeviceKey;
        public string UserId;
        public string Fingerprint;
    }

    internal class BadRequest : Exception
    {
        public BadRequest(string message) : base(message)
        {
        }
    }

    internal class Reply
    {
        public int Status;
        public byte[] Body;
        public string Note;

        public Reply(int status, JObject body, string note)
        {
            Status = status;
            Body = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            Note = note;
        }
    }

    internal class Program
    {
        private const string Route = @"^(?:.*/)?organizations/([^/]+)/";
        private static readonly Regex CreateRoute = new Regex(Route + "roamingdevices/?$");
        private static readonly Regex LookupRoute = new Regex(Route + "roamingdevices/lookup/?$");
        private static readonly Regex SyncRoute = new Regex(Route + "roamingdevices/([^/]+)/sync/?$");
        private static readonly Regex ProfileRoute = new Regex(Route + "roamingprofiles/?$");
        private static readonly Regex BeaconRoute = new Regex(@"^(?:.*/)?beacon/?$");
        private static readonly Regex HostnameRule = new Regex(@"^[A-Za-z0-9-]{1,63}(\.[A-Za-z0-9-]{1,63})*$");

        private readonly int _port;
        private readonly string _policyPath;
        private readonly string _stateDir;
        private readonly string _vpnHost;
        private readonly string _profileHost;
        private readonly object _lock = new object();
        private readonly List<Device> _devices = new List<Device>();
        private readonly RandomNumberGenerator _random = RandomNumberGenerator.Create();
        private long _nextOriginId = new Random().Next(100000000, 900000000);

        private Program(int port, string policyPath, string stateDir, string vpnHost, string profileHost)
        {
            _port = port;
            _policyPath = Path.GetFullPath(policyPath);
            _stateDir = Path.GetFullPath(stateDir);
            _vpnHost = vpnHost;
            _profileHost = profileHost;
        }

        private static int Main(string[] args)
        {
            int port = 18080;
            string policy = "policy.json";
            string state = Path.Combine(Path.GetTempPath(), "cloud-stand-in");
            string vpnHost = "vpn.example.test";
            string profileHost = "profile.example.test";

            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--port": if (!int.TryParse(value, out port) || port < 1 || port > 65535) return Usage("bad --port"); i++; break;
                    case "--policy": policy = value; i++; break;
                    case "--state": state = value; i++; break;
                    case "--vpn-host": vpnHost = value; i++; break;
                    case "--profile-host": profileHost = value; i++; break;
                    default: return Usage(args[i] == "--help" ? null : "unknown argument " + args[i]);
                }
            }

            if (policy == null || state == null || vpnHost == null || profileHost == null)
            {
                return Usage("an option lacks its value");
            }
            if (!HostnameRule.IsMatch(vpnHost) || !HostnameRule.IsMatch(profileHost))
            {
                return Usage("--vpn-host and --profile-host must be host names (the plug-in rejects others)");
            }

            Program program = new Program(port, policy, state, vpnHost, profileHost);
            try
            {
                program.ReadPolicy();
            }
            catch (Exception e)
            {
                return Usage(e.Message);
            }
            return program.Run();
        }

        private static int Usage(string error)
        {
            if (error != null)
            {
                Console.Error.WriteLine("error: " + error);
            }
            Console.Error.WriteLine("usage: mono Cloud.exe [--port 18080] [--policy policy.json] [--state <dir>] [--vpn-host vpn.example.test] [--profile-host profile.example.test]");
            return error == null ? 0 : 2;
        }

        private int Run()
        {
            Directory.CreateDirectory(_stateDir);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + _port + "/");
            listener.Prefixes.Add("http://localhost:" + _port + "/");
            try
            {
                listener.Start();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("error: cannot listen on 127.0.0.1:{0}: {1}", _port, e.Message);
                return 1;
            }
            Console.CancelKeyPress += (sender, e) => listener.Stop();
            Console.WriteLine("cloud stand-in on http://127.0.0.1:{0}/ (ApiRoot), policy {1}, state {2}", _port, _policyPath, _stateDir);

            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    break;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
            return 0;
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string[] parts = request.RawUrl.Split(new[] { '?' }, 2);
            string path = parts[0];
            Reply reply;
            try
            {
                byte[] body;
                using (MemoryStream buffer = new MemoryStream())
                {
                    request.InputStream.CopyTo(buffer);
                    body = buffer.ToArray();
                }
                reply = Answer(request.HttpMethod, path, ParseQuery(parts.Length > 1 ? parts[1] : ""), body);
            }
            catch (BadRequest e)
            {
                reply = Error(400, "Bad Request", e.Message);
            }
            catch (Exception e)
            {
                reply = Error(500, "Internal Server Error", e.Message);
            }

            try
            {
                context.Response.StatusCode = reply.Status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = reply.Body.Length;
                context.Response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
                context.Response.Close();
            }
            catch (Exception e)
            {
                reply.Note += " (reply not sent: " + e.Message + ")";
            }
            Console.WriteLine("{0:HH:mm:ss} {1} {2} {3}{4}", DateTime.Now, request.HttpMethod, path, reply.Status,
                string.IsNullOrEmpty(reply.Note) ? "" : "  " + reply.Note);
        }

        private Reply Answer(string method, string path, Dictionary<string, string> query, byte[] body)
        {
            Match match;
            if (method == "POST" && (match = CreateRoute.Match(path)).Success)
            {
                return CreateDevice(Unescape(match.Groups[1].Value), ParseBody(body));
            }
            if (method == "GET" && (match = LookupRoute.Match(path)).Success)
            {
                return LookupDevice(Unescape(match.Groups[1].Value), Get(query, "deviceKey"));
            }
            if (method == "POST" && (match = SyncRoute.Match(path)).Success)
            {
                return Sync(Unescape(match.Groups[1].Value), Unescape(match.Groups[2].Value), body);
            }
            if (method == "POST" && (match = ProfileRoute.Match(path)).Success)
            {
                return CreateProfile(Unescape(match.Groups[1].Value), ParseBody(body));
            }
            if (method == "POST" && BeaconRoute.IsMatch(path))
            {
                return Upload(query, body);
            }
            return Error(404, "Not Found", "no route for " + method + " " + path);
        }

        private Reply CreateDevice(string orgId, JObject body)
        {
            string deviceKey = Str(body, "deviceKey");
            if (string.IsNullOrEmpty(deviceKey))
            {
                return Error(400, "Bad Request", "deviceKey is missing");
            }
            string bodyOrgId = Str(body, "organizationId");
            if (bodyOrgId != null && bodyOrgId != orgId)
            {
                return Error(400, "Bad Request", "organizationId " + bodyOrgId + " differs from the URL's " + orgId);
            }

            Device device;
            lock (_lock)
            {
                if (_devices.Any(d => d.OrgId == orgId && Same(d.DeviceKey, deviceKey)))
                {
                    return Error(409, "Conflict", "organization " + orgId + " already has a device with key " + deviceKey);
                }
                string deviceId;
                do
                {
                    deviceId = RandomHex(8);
                }
                while (_devices.Any(d => Same(d.DeviceId, deviceId)));

                device = new Device
                {
                    OrgId = orgId,
                    DeviceId = deviceId,
                    OriginId = (++_nextOriginId).ToString(),
                    DeviceKey = deviceKey,
                    UserId = Str(body, "userId"),
                    Fingerprint = Str(body, "fingerprint"),
                };
                _devices.Add(device);
            }
            return new Reply(200, DeviceJson(device), "new device " + device.DeviceId + " key " + deviceKey);
        }

        private Reply LookupDevice(string orgId, string deviceKey)
        {
            if (string.IsNullOrEmpty(deviceKey))
            {
                return Error(400, "Bad Request", "deviceKey is missing");
            }
            Device device = FindById(orgId, deviceKey);
            if (device == null)
            {
                lock (_lock)
                {
                    device = _devices.FirstOrDefault(d => d.OrgId == orgId && Same(d.DeviceKey, deviceKey));
                }
            }
            if (device == null)
            {
                return Error(404, "Not Found", "organization " + orgId + " has no device with id or key " + deviceKey);
            }
            return new Reply(200, DeviceJson(device), "device " + device.DeviceId);
        }

        private Reply Sync(string orgId, string deviceId, byte[] body)
        {
            Device device = FindById(orgId, deviceId);
            if (device == null)
            {
                return Error(404, "Not Found", "organization " + orgId + " has no device " + deviceId);
            }
            File.WriteAllBytes(Path.Combine(_stateDir, "sync-" + device.DeviceId + ".json"), body);

            JObject policy;
            try
            {
                policy = ReadPolicy();
            }
            catch (Exception e)
            {
                return Error(500, "Internal Server Error", e.Message);
            }
            return new Reply(200, policy, "policy for " + device.DeviceId);
        }

        private Reply CreateProfile(string orgId, JObject body)
        {
            string deviceId = Str(body, "deviceId");
            if (string.IsNullOrEmpty(deviceId))
            {
                return Error(400, "Bad Request", "deviceId is missing");
            }
            if (FindById(orgId, deviceId) == null)
            {
                return Error(404, "Not Found", "organization " + orgId + " has no device " + deviceId);
            }
            JObject profile = new JObject
            {
                ["secret"] = RandomHex(16).ToLowerInvariant(),
                ["vpnHostname"] = _vpnHost,
                ["profileHostname"] = _profileHost,
                ["creationTime"] = (ulong)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds,
            };
            return new Reply(200, profile, "profile for " + deviceId);
        }

        private Reply Upload(Dictionary<string, string> query, byte[] body)
        {
            string[] names = { "orgId", "deviceId", "type", "name" };
            string missing = names.FirstOrDefault(n => string.IsNullOrEmpty(Get(query, n)));
            if (missing != null)
            {
                return Error(400, "Bad Request", missing + " is missing");
            }
            string relative = Path.Combine("uploads", SafeName(query["orgId"]), SafeName(query["deviceId"]),
                SafeName(query["type"]) + "-" + SafeName(query["name"]));
            string file = Path.Combine(_stateDir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, body);
            JObject answer = new JObject { ["stored"] = relative.Replace('\\', '/'), ["bytes"] = body.Length };
            return new Reply(200, answer, "stored " + relative);
        }

        private JObject ReadPolicy()
        {
            try
            {
                using (JsonTextReader reader = new JsonTextReader(new StringReader(File.ReadAllText(_policyPath))))
                {
                    reader.DateParseHandling = DateParseHandling.None;
                    return JObject.Load(reader);
                }
            }
            catch (Exception e)
            {
                throw new InvalidDataException("policy " + _policyPath + ": " + e.Message, e);
            }
        }

        private Device FindById(string orgId, string deviceId)
        {
            lock (_lock)
            {
                return _devices.FirstOrDefault(d => d.OrgId == orgId && Same(d.DeviceId, deviceId));
            }
        }

        private JObject DeviceJson(Device device)
        {
            return new JObject
            {
                ["deviceId"] = device.DeviceId,
                ["originId"] = device.OriginId,
                ["profileHostname"] = _profileHost,
            };
        }

        private static Reply Error(int code, string error, string codeText)
        {
            JObject body = new JObject { ["code"] = code, ["error"] = error, ["codeText"] = codeText };
            return new Reply(code, body, codeText);
        }

        private string RandomHex(int bytes)
        {
            byte[] data = new byte[bytes];
            lock (_random)
            {
                _random.GetBytes(data);
            }
            return BitConverter.ToString(data).Replace("-", "");
        }

        /// <summary>
        /// The body as a JSON object. The plug-in builds some bodies by concatenation (bare
        /// numbers, no escaping), so anything that does not parse is answered 400.
        /// </summary>
        private static JObject ParseBody(byte[] body)
        {
            try
            {
                using (JsonTextReader reader = new JsonTextReader(new StringReader(Encoding.UTF8.GetString(body))))
                {
                    reader.DateParseHandling = DateParseHandling.None;
                    return JObject.Load(reader);
                }
            }
            catch (JsonException e)
            {
                throw new BadRequest("request body is not a JSON object: " + e.Message);
            }
        }

        /// <summary>
        /// A member as text, whether it came as a string or a bare number; null if absent.
        /// </summary>
        private static string Str(JObject body, string name)
        {
            JValue value = body[name] as JValue;
            return value == null || value.Value == null ? null : Convert.ToString(value.Value, System.Globalization.CultureInfo.InvariantCulture);
        }

        private static Dictionary<string, string> ParseQuery(string query)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string pair in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = pair.Split(new[] { '=' }, 2);
                result[Unescape(kv[0])] = kv.Length > 1 ? Unescape(kv[1]) : "";
            }
            return result;
        }

        private static string Get(Dictionary<string, string> query, string name)
        {
            string value;
            return query.TryGetValue(name, out value) ? value : null;
        }

        private static string Unescape(string text)
        {
            return Uri.UnescapeDataString(text);
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A query value made safe as one file name: no separators, no "..".
        /// </summary>
        private static string SafeName(string text)
        {
            string safe = Regex.Replace(text, @"\.\.|[^A-Za-z0-9._-]", "_");
            return safe == "." ? "_" : safe;
        }
    }
}
