// Shared by the two DNS stand-ins, stubs/dnscryptproxy (the stand-in for the plug-in's local DNS
// proxy) and stubs/resolver (the stand-in for the service's resolvers); each csproj compiles this
// file into its own program. It reads and edits DNS messages in the RFC 1035 wire format: the
// header, the first question, and the EDNS0 OPT record (RFC 6891) of the additional section, plus
// TCP framing (a 2-byte length before each message) and endpoint text. DnsServer is the serving
// loop both share: UDP and TCP on one endpoint, each program giving only its answers.
//
// The identity option that the proxy stand-in adds and the resolver stand-in reads:
//   EDNS0 option code 65001 (from the local/experimental range 65001-65534),
//   data = ASCII "<deviceId>" or "<deviceId> <orgId>" (one space; no orgId when the proxy got none).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DnsStandIn
{
    internal sealed class DnsMessage
    {
        public const ushort IdentityOptionCode = 65001;
        public const ushort TypeA = 1;
        public const ushort TypeTXT = 16;
        public const ushort TypeAAAA = 28;
        public const ushort TypeOPT = 41;
        public const int RcodeNoError = 0;
        public const int RcodeFormErr = 1;
        public const int RcodeServFail = 2;
        public const int RcodeNxDomain = 3;
        public const int RcodeNotImp = 4;
        public const int HeaderLength = 12;

        private DnsMessage()
        {
        }

        /// <summary>The message, exactly as long as it is.</summary>
        public byte[] Data { get; private set; }
        public string QuestionName { get; private set; }
        public ushort QuestionType { get; private set; }
        /// <summary>The offset just past the question section.</summary>
        public int QuestionEnd { get; private set; }
        /// <summary>Where the OPT record starts and ends, or -1 when there is none.</summary>
        public int OptStart { get; private set; }
        public int OptEnd { get; private set; }
        public ushort OptPayloadSize { get; private set; }
        public uint OptTtl { get; private set; }
        public List<KeyValuePair<ushort, byte[]>> OptOptions { get; private set; }

        public ushort Id
        {
            get { return ReadUInt16(Data, 0); }
        }

        public bool IsResponse
        {
            get { return (Data[2] & 0x80) != 0; }
        }

        public int Opcode
        {
            get { return (Data[2] >> 3) & 0x0F; }
        }

        public bool Truncated
        {
            get { return (Data[2] & 0x02) != 0; }
        }

        public int Rcode
        {
            get { return Data[3] & 0x0F; }
        }

        public int QuestionCount
        {
            get { return ReadUInt16(Data, 4); }
        }

        public int AnswerCount
        {
            get { return ReadUInt16(Data, 6); }
        }

        public bool HasOpt
        {
            get { return OptStart >= 0; }
        }

        /// <summary>
        /// Reads a message; returns null when it is shorter than a header or a section runs past
        /// its end. The question name is lower-cased, without the final dot ("" for the root).
        /// </summary>
        public static DnsMessage Parse(byte[] buffer, int length)
        {
            if (buffer == null || length < HeaderLength || length > buffer.Length)
            {
                return null;
            }

            var message = new DnsMessage { Data = new byte[length], OptStart = -1, QuestionName = string.Empty };
            Buffer.BlockCopy(buffer, 0, message.Data, 0, length);
            message.OptOptions = new List<KeyValuePair<ushort, byte[]>>();
            byte[] data = message.Data;

            int offset = HeaderLength;
            for (int i = 0; i < message.QuestionCount; i++)
            {
                string name;
                if (!ReadName(data, ref offset, out name) || offset + 4 > length)
                {
                    return null;
                }
                if (i == 0)
                {
                    message.QuestionName = name;
                    message.QuestionType = ReadUInt16(data, offset);
                }
                offset += 4;
            }
            message.QuestionEnd = offset;

            int records = ReadUInt16(data, 6) + ReadUInt16(data, 8);
            int additional = ReadUInt16(data, 10);
            for (int i = 0; i < records + additional; i++)
            {
                int start = offset;
                string name;
                if (!ReadName(data, ref offset, out name) || offset + 10 > length)
                {
                    return null;
                }
                ushort type = ReadUInt16(data, offset);
                int dataLength = ReadUInt16(data, offset + 8);
                int dataStart = offset + 10;
                offset = dataStart + dataLength;
                if (offset > length)
                {
                    return null;
                }
                if (i >= records && type == TypeOPT && message.OptStart < 0)
                {
                    message.OptStart = start;
                    message.OptEnd = offset;
                    message.OptPayloadSize = ReadUInt16(data, dataStart - 8);
                    message.OptTtl = ((uint)ReadUInt16(data, dataStart - 6) << 16) | ReadUInt16(data, dataStart - 4);
                    for (int o = dataStart; o + 4 <= offset; )
                    {
                        ushort code = ReadUInt16(data, o);
                        int size = Math.Min(ReadUInt16(data, o + 2), offset - o - 4);
                        var value = new byte[size];
                        Buffer.BlockCopy(data, o + 4, value, 0, size);
                        message.OptOptions.Add(new KeyValuePair<ushort, byte[]>(code, value));
                        o += 4 + size;
                    }
                }
            }

            return message;
        }

        /// <summary>The data of the first EDNS0 option with this code, or null.</summary>
        public byte[] GetOption(ushort code)
        {
            foreach (var option in OptOptions)
            {
                if (option.Key == code)
                {
                    return option.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// A copy whose OPT record holds these options: the existing OPT is replaced in place
        /// (keeping its extended flags), or a new one is appended to the additional section.
        /// </summary>
        public byte[] WithOpt(ushort payloadSize, List<KeyValuePair<ushort, byte[]>> options)
        {
            byte[] opt = BuildOpt(payloadSize, HasOpt ? OptTtl : 0, options);
            int start = HasOpt ? OptStart : Data.Length;
            int end = HasOpt ? OptEnd : Data.Length;
            var result = new byte[Data.Length - (end - start) + opt.Length];
            Buffer.BlockCopy(Data, 0, result, 0, start);
            Buffer.BlockCopy(opt, 0, result, start, opt.Length);
            Buffer.BlockCopy(Data, end, result, start + opt.Length, Data.Length - end);
            if (!HasOpt)
            {
                WriteUInt16(result, 10, (ushort)(ReadUInt16(Data, 10) + 1));
            }
            return result;
        }

        /// <summary>A copy without the OPT record (the message itself when it has none).</summary>
        public byte[] WithoutOpt()
        {
            if (!HasOpt)
            {
                return Data;
            }
            var result = new byte[Data.Length - (OptEnd - OptStart)];
            Buffer.BlockCopy(Data, 0, result, 0, OptStart);
            Buffer.BlockCopy(Data, OptEnd, result, OptStart, Data.Length - OptEnd);
            WriteUInt16(result, 10, (ushort)(ReadUInt16(Data, 10) - 1));
            return result;
        }

        /// <summary>
        /// A reply with no records: the query's id, opcode, RD and question, QR and RA set, and
        /// the given rcode and TC bit.
        /// </summary>
        public byte[] BuildEmptyReply(int rcode, bool truncated)
        {
            var result = new byte[QuestionEnd];
            Buffer.BlockCopy(Data, 0, result, 0, QuestionEnd);
            result[2] = (byte)(0x80 | (Data[2] & 0x79) | (truncated ? 0x02 : 0));
            result[3] = (byte)(0x80 | (rcode & 0x0F));
            WriteUInt16(result, 6, 0);
            WriteUInt16(result, 8, 0);
            WriteUInt16(result, 10, 0);
            return result;
        }

        public static byte[] BuildOpt(ushort payloadSize, uint ttl, IEnumerable<KeyValuePair<ushort, byte[]>> options)
        {
            var rdata = new List<byte>();
            foreach (var option in options)
            {
                AppendUInt16(rdata, option.Key);
                AppendUInt16(rdata, (ushort)option.Value.Length);
                rdata.AddRange(option.Value);
            }
            var record = new List<byte> { 0 };
            AppendUInt16(record, TypeOPT);
            AppendUInt16(record, payloadSize);
            AppendUInt16(record, (ushort)(ttl >> 16));
            AppendUInt16(record, (ushort)ttl);
            AppendUInt16(record, (ushort)rdata.Count);
            record.AddRange(rdata);
            return record.ToArray();
        }

        /// <summary>The identity option's data: "deviceId" or "deviceId orgId".</summary>
        public static byte[] BuildIdentityOption(string deviceId, string orgId)
        {
            string text = string.IsNullOrEmpty(orgId) ? deviceId : deviceId + " " + orgId;
            return Encoding.ASCII.GetBytes(text);
        }

        /// <summary>Reads a possibly compressed name; false when it is malformed.</summary>
        public static bool ReadName(byte[] data, ref int offset, out string name)
        {
            var labels = new List<string>();
            int position = offset;
            int end = -1;
            name = null;
            for (int jumps = 0; jumps < 64; )
            {
                if (position >= data.Length)
                {
                    return false;
                }
                int length = data[position];
                if (length == 0)
                {
                    offset = end >= 0 ? end : position + 1;
                    name = string.Join(".", labels.ToArray()).ToLowerInvariant();
                    return true;
                }
                if ((length & 0xC0) == 0xC0)
                {
                    if (position + 2 > data.Length)
                    {
                        return false;
                    }
                    if (end < 0)
                    {
                        end = position + 2;
                    }
                    position = ((length & 0x3F) << 8) | data[position + 1];
                    jumps++;
                    continue;
                }
                if ((length & 0xC0) != 0 || position + 1 + length > data.Length)
                {
                    return false;
                }
                labels.Add(Encoding.ASCII.GetString(data, position + 1, length));
                position += 1 + length;
            }
            return false;
        }

        public static ushort ReadUInt16(byte[] data, int offset)
        {
            return (ushort)((data[offset] << 8) | data[offset + 1]);
        }

        public static void WriteUInt16(byte[] data, int offset, ushort value)
        {
            data[offset] = (byte)(value >> 8);
            data[offset + 1] = (byte)value;
        }

        public static void AppendUInt16(List<byte> output, ushort value)
        {
            output.Add((byte)(value >> 8));
            output.Add((byte)value);
        }

        public static string TypeName(ushort type)
        {
            switch (type)
            {
                case 1: return "A";
                case 2: return "NS";
                case 5: return "CNAME";
                case 6: return "SOA";
                case 12: return "PTR";
                case 15: return "MX";
                case 16: return "TXT";
                case 28: return "AAAA";
                case 33: return "SRV";
                case 65: return "HTTPS";
                default: return "TYPE" + type;
            }
        }

        public static string RcodeName(int rcode)
        {
            switch (rcode)
            {
                case 0: return "NOERROR";
                case 1: return "FORMERR";
                case 2: return "SERVFAIL";
                case 3: return "NXDOMAIN";
                case 4: return "NOTIMP";
                case 5: return "REFUSED";
                default: return "RCODE" + rcode;
            }
        }

        /// <summary>Reads one length-prefixed message; null at the end of the stream.</summary>
        public static byte[] ReadFramed(Stream stream)
        {
            byte[] prefix = ReadExactly(stream, 2);
            return prefix == null ? null : ReadExactly(stream, ReadUInt16(prefix, 0));
        }

        /// <summary>Writes the length prefix and the message in one write (one segment).</summary>
        public static void WriteFramed(Stream stream, byte[] message)
        {
            var framed = new byte[message.Length + 2];
            WriteUInt16(framed, 0, (ushort)message.Length);
            Buffer.BlockCopy(message, 0, framed, 2, message.Length);
            stream.Write(framed, 0, framed.Length);
            stream.Flush();
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count; )
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    return null;
                }
                read += n;
            }
            return buffer;
        }

        /// <summary>"ip:port" for IPv4, "[ip]:port" for IPv6.</summary>
        public static string FormatEndPoint(IPEndPoint endPoint)
        {
            IPAddress address = endPoint.Address;
            if (address.IsIPv4MappedToIPv6)
            {
                address = address.MapToIPv4();
            }
            return address.AddressFamily == AddressFamily.InterNetworkV6
                ? "[" + address + "]:" + endPoint.Port
                : address + ":" + endPoint.Port;
        }

        /// <summary>Parses "ip", "ip:port", "[ipv6]" or "[ipv6]:port".</summary>
        public static bool TryParseEndPoint(string text, int defaultPort, out IPEndPoint endPoint)
        {
            endPoint = null;
            string host = text.Trim();
            int port = defaultPort;
            if (host.StartsWith("["))
            {
                int close = host.IndexOf(']');
                if (close < 0)
                {
                    return false;
                }
                string rest = host.Substring(close + 1);
                host = host.Substring(1, close - 1);
                if (rest.Length > 0 && (!rest.StartsWith(":") || !int.TryParse(rest.Substring(1), out port)))
                {
                    return false;
                }
            }
            else if (host.IndexOf(':') >= 0 && host.IndexOf(':') == host.LastIndexOf(':'))
            {
                int colon = host.IndexOf(':');
                if (!int.TryParse(host.Substring(colon + 1), out port))
                {
                    return false;
                }
                host = host.Substring(0, colon);
            }
            IPAddress address;
            if (!IPAddress.TryParse(host, out address) || port < 0 || port > 65535)
            {
                return false;
            }
            endPoint = new IPEndPoint(address, port);
            return true;
        }
    }

    /// <summary>
    /// A DNS server on one endpoint, UDP and TCP. Listen binds both sockets; Start serves them on
    /// background threads, asking the handler for each query's reply: (query, client, tcp) to the
    /// reply, or null for none (over TCP, null closes the connection). Each UDP reply goes back
    /// to the sender; each TCP client gets its own thread, and each reply is framed and written in
    /// one write.
    /// </summary>
    internal sealed class DnsServer
    {
        private readonly Socket _udp;
        private readonly TcpListener _tcp;

        private DnsServer(IPEndPoint endPoint, Socket udp, TcpListener tcp)
        {
            LocalEndPoint = endPoint;
            _udp = udp;
            _tcp = tcp;
        }

        public IPEndPoint LocalEndPoint { get; private set; }

        /// <summary>Binds UDP and TCP on the endpoint; throws SocketException when it is taken.</summary>
        public static DnsServer Listen(IPEndPoint endPoint)
        {
            var udp = new Socket(endPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            // The runtime sets SO_REUSEADDR on new sockets, which would let this UDP socket share
            // a port that is in use instead of failing.
            udp.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
            udp.Bind(endPoint);
            var tcp = new TcpListener(endPoint);
            tcp.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            tcp.Start();
            return new DnsServer(endPoint, udp, tcp);
        }

        /// <summary>
        /// Starts serving. With udpOnThreadPool each UDP query is answered on a thread-pool thread
        /// (for a handler that waits on other servers), otherwise on the receiving thread, one
        /// after the other. log gets one line per socket error.
        /// </summary>
        public void Start(Func<byte[], IPEndPoint, bool, byte[]> handler, bool udpOnThreadPool, Action<string> log)
        {
            new Thread(() => ServeUdp(handler, udpOnThreadPool, log)) { IsBackground = true }.Start();
            new Thread(() => ServeTcp(handler, log)) { IsBackground = true }.Start();
        }

        private void ServeUdp(Func<byte[], IPEndPoint, bool, byte[]> handler, bool udpOnThreadPool, Action<string> log)
        {
            var buffer = new byte[65535];
            while (true)
            {
                EndPoint remote = new IPEndPoint(LocalEndPoint.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, 0);
                try
                {
                    int length = _udp.ReceiveFrom(buffer, ref remote);
                    var query = new byte[length];
                    Buffer.BlockCopy(buffer, 0, query, 0, length);
                    var client = (IPEndPoint)remote;
                    if (udpOnThreadPool)
                    {
                        ThreadPool.QueueUserWorkItem(_ => ReplyUdp(handler, query, client, log));
                    }
                    else
                    {
                        ReplyUdp(handler, query, client, log);
                    }
                }
                catch (SocketException e)
                {
                    log("udp receive on " + DnsMessage.FormatEndPoint(LocalEndPoint) + ": " + e.Message);
                }
            }
        }

        private void ReplyUdp(Func<byte[], IPEndPoint, bool, byte[]> handler, byte[] query, IPEndPoint client, Action<string> log)
        {
            byte[] reply = handler(query, client, false);
            if (reply != null)
            {
                try
                {
                    _udp.SendTo(reply, client);
                }
                catch (SocketException e)
                {
                    log("udp reply on " + DnsMessage.FormatEndPoint(LocalEndPoint) + " to " + DnsMessage.FormatEndPoint(client) + ": " + e.Message);
                }
            }
        }

        private void ServeTcp(Func<byte[], IPEndPoint, bool, byte[]> handler, Action<string> log)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _tcp.AcceptTcpClient();
                }
                catch (SocketException e)
                {
                    log("tcp accept on " + DnsMessage.FormatEndPoint(LocalEndPoint) + ": " + e.Message);
                    continue;
                }
                new Thread(() => ServeTcpClient(handler, client)) { IsBackground = true }.Start();
            }
        }

        private static void ServeTcpClient(Func<byte[], IPEndPoint, bool, byte[]> handler, TcpClient client)
        {
            using (client)
            {
                try
                {
                    client.ReceiveTimeout = 10000;
                    var remote = (IPEndPoint)client.Client.RemoteEndPoint;
                    NetworkStream stream = client.GetStream();
                    byte[] query;
                    while ((query = DnsMessage.ReadFramed(stream)) != null)
                    {
                        byte[] reply = handler(query, remote, true);
                        if (reply == null)
                        {
                            break;
                        }
                        DnsMessage.WriteFramed(stream, reply);
                    }
                }
                catch (Exception e) when (e is IOException || e is SocketException)
                {
                    // The client went away or stayed silent too long.
                }
            }
        }
    }
}
