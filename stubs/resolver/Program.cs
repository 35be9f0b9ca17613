// Stand-in for the service's resolvers (the candidates the plug-in probes and the resolver its
// local proxy forwards to); a DNS server over UDP and TCP on the endpoints given on its command
// line. It never sends a packet anywhere but back to the sender of a query. Each answer is
// computed from the query:
//   - debug names: a name whose labels end in "debug.opendns.com" or "debug.pririren.com" (e.g.
//     debug.opendns.com, encrypted.debug.pririren.com). TXT gets these records, in this order:
//       "server <name>"          always (--name)
//       "name opendnscache"      always
//       "source <ip>:<port>"     always: the query's source as seen here ("[ip]:port" for IPv6)
//       "originid <N>"           always (--originid, default 0)
//       "device <id>"            only when the query carries the identity option (below)
//       "orgid <N>"              only when that option also carries an org id
//       "bundle <N>"             only with --bundle
//       "appliance id <X>"       only with --appliance-id (answers as if from a virtual appliance)
//     Any other type of a debug name gets NOERROR with no answers.
//   - any other name: A/AAAA from the zone file; NOERROR with no answers when the name is in the
//     zone with other types only (or for other query types); NXDOMAIN when it is not in the zone.
//     With --dns64, an AAAA query of a name that has A records only gets 64:ff9b::<A> answers.
// The identity option is the one the proxy stand-in (stubs/dnscryptproxy) adds: EDNS0 option code
// 65001 (local/experimental range), data ASCII "<deviceId>" or "<deviceId> <orgId>". A query that
// did not come through the proxy has none, so its TXT answer has no "device"/"orgid" records.
// A query with an OPT record gets an OPT record (no options) back. A UDP answer larger than 512
// bytes (or the query's EDNS payload size, at most 4096) is sent with no records and the TC bit.
//
// Zone file: one record a line, "name A|AAAA address"; '#' starts a comment; names are matched
// without case and without a final dot.
//
// Usage: mono Resolver.exe --listen ADDR[:PORT] [--listen ...] [--zone zone.txt]
//                          [--name resolver-stand-in] [--originid N] [--bundle N]
//                          [--appliance-id X] [--dns64] [--no-debug]
//   --listen      an endpoint to serve, UDP and TCP: 127.0.0.2:53, 127.0.0.2:443, [::1]:443, ...
//                 (port 53 when none is given); repeat for more
//   --no-debug    play an ordinary network resolver: debug names are looked up in the zone too
// It logs one line per query to standard output and runs until killed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DnsStandIn
{
    internal class Program
    {
        private static readonly string[] _debugDomains = { "debug.opendns.com", "debug.pririren.com" };
        private static readonly Dictionary<string, List<IPAddress>> _zone = new Dictionary<string, List<IPAddress>>();
        private static readonly object _logLock = new object();
        private static string _name = "resolver-stand-in";
        private static string _originId = "0";
        private static string _bundle;
        private static string _applianceId;
        private static bool _dns64;
        private static bool _noDebug;

        private static int Main(string[] args)
        {
            var endPoints = new List<IPEndPoint>();
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    string value = i + 1 < args.Length ? args[i + 1] : null;
                    switch (args[i])
                    {
                        case "--listen":
                            IPEndPoint endPoint;
                            if (value == null || !DnsMessage.TryParseEndPoint(value, 53, out endPoint))
                            {
                                throw new ArgumentException("bad --listen " + value);
                            }
                            endPoints.Add(endPoint);
                            i++;
                            break;
                        case "--zone":
                            LoadZone(Required(args[i], value));
                            i++;
                            break;
                        case "--name":
                            _name = Required(args[i], value);
                            i++;
                            break;
                        case "--originid":
                            _originId = Number(args[i], value);
                            i++;
                            break;
                        case "--bundle":
                            _bundle = Number(args[i], value);
                            i++;
                            break;
                        case "--appliance-id":
                            _applianceId = Required(args[i], value);
                            i++;
                            break;
                        case "--dns64":
                            _dns64 = true;
                            break;
                        case "--no-debug":
                            _noDebug = true;
                            break;
                        default:
                            throw new ArgumentException("unknown argument " + args[i]);
                    }
                }
                if (endPoints.Count == 0)
                {
                    throw new ArgumentException("at least one --listen is needed");
                }
            }
            catch (Exception e) when (e is ArgumentException || e is IOException || e is FormatException)
            {
                Console.Error.WriteLine("Resolver: " + e.Message);
                Console.Error.WriteLine("usage: Resolver.exe --listen ADDR[:PORT] [--listen ...] [--zone FILE] [--name NAME]"
                    + " [--originid N] [--bundle N] [--appliance-id X] [--dns64] [--no-debug]");
                return 2;
            }

            var servers = new List<DnsServer>();
            try
            {
                foreach (IPEndPoint endPoint in endPoints)
                {
                    // Fails when the port is in use (SO_REUSEADDR is off for UDP).
                    servers.Add(DnsServer.Listen(endPoint));
                    Log("listening on " + DnsMessage.FormatEndPoint(endPoint) + " (udp, tcp)");
                }
            }
            catch (SocketException e)
            {
                Console.Error.WriteLine("Resolver: cannot listen: " + e.Message);
                return 1;
            }

            foreach (DnsServer server in servers)
            {
                // Answers are computed at once, so each UDP query is answered on the receiving thread.
                server.Start((query, source, tcp) => Answer(query, query.Length, source, server.LocalEndPoint, !tcp), false, Log);
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private static string Required(string option, string value)
        {
            if (value == null)
            {
                throw new ArgumentException(option + " needs a value");
            }
            return value;
        }

        private static string Number(string option, string value)
        {
            ulong number;
            if (!ulong.TryParse(Required(option, value), NumberStyles.None, CultureInfo.InvariantCulture, out number))
            {
                throw new ArgumentException(option + " needs a number");
            }
            return number.ToString(CultureInfo.InvariantCulture);
        }

        private static void LoadZone(string path)
        {
            int lineNumber = 0;
            foreach (string raw in File.ReadAllLines(path))
            {
                lineNumber++;
                string line = raw.Split('#')[0].Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                IPAddress address;
                string type = parts.Length == 3 ? parts[1].ToUpperInvariant() : null;
                if (type == null || (type != "A" && type != "AAAA") || !IPAddress.TryParse(parts[2], out address)
                    || (address.AddressFamily == AddressFamily.InterNetwork) != (type == "A"))
                {
                    throw new FormatException(path + ":" + lineNumber + ": expected \"name A|AAAA address\"");
                }
                string name = parts[0].TrimEnd('.').ToLowerInvariant();
                if (!_zone.ContainsKey(name))
                {
                    _zone[name] = new List<IPAddress>();
                }
                _zone[name].Add(address);
            }
        }

        /// <summary>The reply to one query, or null to drop it.</summary>
        private static byte[] Answer(byte[] buffer, int length, IPEndPoint source, IPEndPoint local, bool udp)
        {
            DnsMessage query = DnsMessage.Parse(buffer, length);
            string via = (udp ? "udp " : "tcp ") + DnsMessage.FormatEndPoint(source) + " -> " + DnsMessage.FormatEndPoint(local);
            if (query == null || query.IsResponse)
            {
                Log(via + " dropped a malformed message or a response");
                return null;
            }
            if (query.Opcode != 0 || query.QuestionCount != 1)
            {
                int rcode = query.Opcode != 0 ? DnsMessage.RcodeNotImp : DnsMessage.RcodeFormErr;
                Log(via + " " + DnsMessage.RcodeName(rcode));
                return query.BuildEmptyReply(rcode, false);
            }

            var answers = new List<KeyValuePair<ushort, byte[]>>();
            int rcodeFound = DnsMessage.RcodeNoError;
            uint ttl = 60;
            string note = string.Empty;
            if (!_noDebug && IsDebugName(query.QuestionName))
            {
                ttl = 0;
                if (query.QuestionType == DnsMessage.TypeTXT)
                {
                    foreach (string text in DebugRecords(query, source))
                    {
                        answers.Add(new KeyValuePair<ushort, byte[]>(DnsMessage.TypeTXT, TxtData(text)));
                        note += " \"" + text + "\"";
                    }
                }
            }
            else
            {
                List<IPAddress> addresses;
                if (!_zone.TryGetValue(query.QuestionName, out addresses))
                {
                    rcodeFound = DnsMessage.RcodeNxDomain;
                }
                else if (query.QuestionType == DnsMessage.TypeA || query.QuestionType == DnsMessage.TypeAAAA)
                {
                    AddressFamily family = query.QuestionType == DnsMessage.TypeA ? AddressFamily.InterNetwork : AddressFamily.InterNetworkV6;
                    IEnumerable<IPAddress> matching = addresses.Where(a => a.AddressFamily == family);
                    if (_dns64 && family == AddressFamily.InterNetworkV6 && !matching.Any())
                    {
                        matching = addresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(Dns64).ToList();
                    }
                    foreach (IPAddress address in matching)
                    {
                        answers.Add(new KeyValuePair<ushort, byte[]>(query.QuestionType, address.GetAddressBytes()));
                        note += " " + address;
                    }
                }
            }

            byte[] reply = BuildReply(query, rcodeFound, answers, ttl);
            int limit = query.HasOpt ? Math.Min(Math.Max((int)query.OptPayloadSize, 512), 4096) : 512;
            if (udp && reply.Length > limit)
            {
                byte[] truncated = query.BuildEmptyReply(rcodeFound, true);
                reply = query.HasOpt ? DnsMessage.Parse(truncated, truncated.Length).WithOpt(1232, new List<KeyValuePair<ushort, byte[]>>()) : truncated;
                note = " (truncated: " + answers.Count + " answers do not fit " + limit + " bytes)";
            }
            Log(via + " " + DnsMessage.TypeName(query.QuestionType) + " " + query.QuestionName + " "
                + DnsMessage.RcodeName(rcodeFound) + note);
            return reply;
        }

        private static bool IsDebugName(string name)
        {
            return _debugDomains.Any(d => name == d || name.EndsWith("." + d, StringComparison.Ordinal));
        }

        private static List<string> DebugRecords(DnsMessage query, IPEndPoint source)
        {
            var records = new List<string>
            {
                "server " + _name,
                "name opendnscache",
                "source " + DnsMessage.FormatEndPoint(source),
                "originid " + _originId,
            };
            byte[] identity = query.GetOption(DnsMessage.IdentityOptionCode);
            if (identity != null)
            {
                string[] parts = Encoding.ASCII.GetString(identity).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 0)
                {
                    records.Add("device " + parts[0]);
                }
                if (parts.Length > 1)
                {
                    records.Add("orgid " + parts[1]);
                }
            }
            if (_bundle != null)
            {
                records.Add("bundle " + _bundle);
            }
            if (_applianceId != null)
            {
                records.Add("appliance id " + _applianceId);
            }
            return records;
        }

        /// <summary>TXT RDATA: the text as character-strings of at most 255 bytes.</summary>
        private static byte[] TxtData(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            var data = new List<byte>();
            for (int offset = 0; offset < bytes.Length || offset == 0; offset += 255)
            {
                int length = Math.Min(255, bytes.Length - offset);
                data.Add((byte)length);
                data.AddRange(bytes.Skip(offset).Take(length));
            }
            return data.ToArray();
        }

        private static IPAddress Dns64(IPAddress v4)
        {
            byte[] bytes = new byte[16];
            bytes[1] = 0x64;
            bytes[2] = 0xff;
            bytes[3] = 0x9b;
            Buffer.BlockCopy(v4.GetAddressBytes(), 0, bytes, 12, 4);
            return new IPAddress(bytes);
        }

        private static byte[] BuildReply(DnsMessage query, int rcode, List<KeyValuePair<ushort, byte[]>> answers, uint ttl)
        {
            var reply = new List<byte>(query.BuildEmptyReply(rcode, false));
            reply[2] |= 0x04; // AA: this stand-in is the authority for everything it answers.
            foreach (var answer in answers)
            {
                reply.Add(0xC0); // a pointer to the question name, at offset 12
                reply.Add(0x0C);
                DnsMessage.AppendUInt16(reply, answer.Key);
                DnsMessage.AppendUInt16(reply, 1);
                DnsMessage.AppendUInt16(reply, (ushort)(ttl >> 16));
                DnsMessage.AppendUInt16(reply, (ushort)ttl);
                DnsMessage.AppendUInt16(reply, (ushort)answer.Value.Length);
                reply.AddRange(answer.Value);
            }
            byte[] bytes = reply.ToArray();
            DnsMessage.WriteUInt16(bytes, 6, (ushort)answers.Count);
            if (query.HasOpt)
            {
                bytes = DnsMessage.Parse(bytes, bytes.Length).WithOpt(1232, new List<KeyValuePair<ushort, byte[]>>());
            }
            return bytes;
        }

        private static void Log(string line)
        {
            lock (_logLock)
            {
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + line);
            }
        }
    }
}
