using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Core.Tests
{
    /// <summary>
    /// DnsProbe against a test responder on 127.0.0.77: the queries it sends and how it reads the
    /// replies. Every reply is built here by hand; answers name their owner with a compression
    /// pointer to the question (0xC00C).
    /// </summary>
    public class DnsProbeTests
    {
        private const string Server = "127.0.0.77";
        private const ushort TypeA = 1;
        private const ushort TypeCNAME = 5;
        private const ushort TypeTXT = 16;
        private const ushort TypeAAAA = 28;

        private static readonly ILogging Log = new TestLogger();

        [Fact]
        public void QueriesCarryIdFlagsQuestionAndEdnsOptOnTheWire()
        {
            using (TestDnsResponder dns = new TestDnsResponder(Server, 53, q => Reply(q, 0, false)))
            {
                DnsProbe probe = new DnsProbe();
                probe.Probe(Log, Server, "debug.opendns.com");
                probe.ProbeWithEDNS(Log, Server, "debug.opendns.com");
                probe.ProbeForCustomerNetwork(Log, AddressFamily.InterNetworkV6, "corp.example", Server, false);

                Assert.Equal(3, dns.UdpQueries.Count);
                // After the ID: flags (RD only), QDCOUNT 1, ANCOUNT 0, NSCOUNT 0, ARCOUNT, QNAME,
                // QTYPE, QCLASS IN, and with EDNS the OPT record (root, type 41, payload 4096,
                // TTL 0, RDLENGTH 0).
                Assert.Equal(
                    Wire(0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0, 5, "debug", 7, "opendns", 3, "com", 0, 0, 16, 0, 1),
                    dns.UdpQueries[0].Skip(2).ToArray());
                Assert.Equal(
                    Wire(0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 1, 5, "debug", 7, "opendns", 3, "com", 0, 0, 16, 0, 1,
                        0, 0, 41, 0x10, 0x00, 0, 0, 0, 0, 0, 0),
                    dns.UdpQueries[1].Skip(2).ToArray());
                Assert.Equal(
                    Wire(0x00, 0x00, 0, 1, 0, 0, 0, 0, 0, 0, 4, "corp", 7, "example", 0, 0, 28, 0, 1),
                    dns.UdpQueries[2].Skip(2).ToArray());
                // The ID is random per query (three equal IDs by chance: 1 in 2^32).
                Assert.True(dns.UdpQueries.Select(q => (q[0] << 8) | q[1]).Distinct().Count() > 1);
            }
        }

        [Fact]
        public void ProbeReadsEveryTxtAnswerIntoTheResult()
        {
            using (TestDnsResponder dns = new TestDnsResponder(Server, 53, q => Reply(q, 0, false,
                Answer(TypeCNAME, Wire(3, "txt", 0xC0, 0x0C)),
                Answer(TypeTXT, Txt("device 0A1B2C")),
                Answer(TypeTXT, Txt("orgid ", "1234")),
                Answer(TypeTXT, Txt("bundle 77")),
                Answer(TypeTXT, Txt("originid 42")),
                Answer(TypeTXT, Txt("source 198.51.100.7:5353")),
                Answer(TypeTXT, Txt("appliance id 9")))))
            {
                DnsProbeResult result = new DnsProbe().Probe(Log, Server, "debug.opendns.com");

                Assert.NotNull(result);
                // The CNAME is skipped by its RDLENGTH; the two strings of one TXT make one record.
                Assert.Equal(6, result.txtRecordCount);
                Assert.True(result.foundDeviceId);
                Assert.True(result.isPririRenAvailable);
                Assert.True(result.isBehindVa);
                Assert.Equal("1234", result.orgId);
                Assert.Equal("77", result.bundleId);
                Assert.Equal("42", result.originId);
                Assert.Equal("198.51.100.7", result.egressIp);
            }
        }

        [Fact]
        public void ResolverIsRecognisedByCacheNameOrByOriginIdSourceAndServerTogether()
        {
            string[] records = null;
            using (TestDnsResponder dns = new TestDnsResponder(Server, 5300,
                q => Reply(q, 0, false, records.Select(r => Answer(TypeTXT, Txt(r))).ToArray())))
            {
                DnsProbe probe = new DnsProbe();

                records = new[] { "server m12.lon", "name opendnscache" };
                Assert.True(probe.IsPririRenResolver(Log, Server, 5300));

                records = new[] { "originid 1", "source 198.51.100.7:1", "server m12.lon" };
                Assert.True(probe.IsPririRenResolver(Log, Server, 5300));

                records = new[] { "originid 1", "source 198.51.100.7:1", "flags 20" };
                Assert.False(probe.IsPririRenResolver(Log, Server, 5300));

                Assert.All(dns.UdpQueries, q => Assert.True(Asks(q, "debug.opendns.com")));
            }
        }

        [Fact]
        public void CustomerNetworkNeedsOnlyPrivateAddressesAndNoAnswerForTheDebugName()
        {
            byte[][] probeAnswers = null;
            int debugRcode = 3;
            byte[][] debugAnswers = new byte[0][];
            using (TestDnsResponder dns = new TestDnsResponder(Server, 53, q => Asks(q, "debug.opendns.com")
                ? Reply(q, debugRcode, false, debugAnswers)
                : Reply(q, 0, false, probeAnswers)))
            {
                DnsProbe probe = new DnsProbe();
                Func<AddressFamily, bool> run = af => probe.ProbeForCustomerNetwork(Log, af, "corp.example", Server, true);

                // Debug name answered NXDOMAIN.
                probeAnswers = new[] { Address("10.1.2.3"), Address("172.31.0.1"), Address("192.168.0.1") };
                Assert.True(run(AddressFamily.InterNetwork));

                probeAnswers = new[] { Address("10.1.2.3"), Address("172.32.0.1") };
                Assert.False(run(AddressFamily.InterNetwork));

                // Debug name answered NOERROR with no answers.
                debugRcode = 0;
                probeAnswers = new[] { Address("fd00::1") };
                Assert.True(run(AddressFamily.InterNetworkV6));

                probeAnswers = new[] { Address("2001:db8::1") };
                Assert.False(run(AddressFamily.InterNetworkV6));

                // A captive portal that answers the debug name too.
                probeAnswers = new[] { Address("10.1.2.3") };
                debugAnswers = new[] { Address("10.1.2.4") };
                Assert.False(run(AddressFamily.InterNetwork));
            }
        }

        [Fact]
        public void ErrorRcodeFailsTheCustomerNetworkProbe()
        {
            int probeRcode = 2;
            int debugRcode = 3;
            using (TestDnsResponder dns = new TestDnsResponder(Server, 53, q => Asks(q, "debug.opendns.com")
                ? Reply(q, debugRcode, false)
                : Reply(q, probeRcode, false, Address("10.1.2.3"))))
            {
                DnsProbe probe = new DnsProbe();

                // SERVFAIL for the probe name, even with a private address in it.
                Assert.False(probe.ProbeForCustomerNetwork(Log, AddressFamily.InterNetwork, "corp.example", Server, true));
                Assert.Single(dns.UdpQueries);

                // SERVFAIL for the debug name is not "no such name".
                probeRcode = 0;
                debugRcode = 2;
                Assert.False(probe.ProbeForCustomerNetwork(Log, AddressFamily.InterNetwork, "corp.example", Server, true));
                Assert.Equal(3, dns.UdpQueries.Count);
            }
        }

        [Fact]
        public void TruncatedUdpReplyIsAskedAgainOverTcpAndTheTcpAnswerIsUsed()
        {
            bool tcpAnswers = true;
            using (TestDnsResponder dns = new TestDnsResponder(Server, 53,
                q => Reply(q, 0, true, Answer(TypeTXT, Txt("orgid 1"))),
                q => tcpAnswers ? Reply(q, 0, false, Answer(TypeTXT, Txt("orgid 2")), Answer(TypeTXT, Txt("bundle 3"))) : null))
            {
                DnsProbeResult result = new DnsProbe().ProbeWithEDNS(Log, Server, "debug.opendns.com");

                Assert.Single(dns.TcpQueries);
                // The same EDNS question goes over TCP, behind a correct length prefix.
                Assert.Equal(dns.UdpQueries[0].Skip(2), dns.TcpQueries[0].Skip(2));
                Assert.NotNull(result);
                Assert.Equal(2, result.txtRecordCount);
                Assert.Equal("2", result.orgId);
                Assert.Equal("3", result.bundleId);

                // A resolver that takes the TCP connection but never answers does not hold the
                // probe past its wait.
                tcpAnswers = false;
                Assert.True(Task.Run(() => new DnsProbe().ProbeWithEDNS(Log, Server, "debug.opendns.com")).Wait(15000));
                Assert.Equal(2, dns.TcpQueries.Count);
            }
        }

        /// <summary>
        /// A reply to the query: its ID and RD echoed, QR and RA set, the question copied and the
        /// answers appended.
        /// </summary>
        private static byte[] Reply(byte[] query, int rcode, bool truncated, params byte[][] answers)
        {
            byte[] question = Question(query);
            byte flags = (byte)(0x80 | (query[2] & 0x01) | (truncated ? 0x02 : 0));
            byte[] header = Wire(query[0], query[1], flags, 0x80 | rcode, 0, 1, 0, answers.Length, 0, 0, 0, 0);
            return header.Concat(question).Concat(answers.SelectMany(a => a)).ToArray();
        }

        private static byte[] Question(byte[] query)
        {
            int end = 12;
            while (query[end] != 0)
            {
                end += 1 + query[end];
            }
            return query.Skip(12).Take(end + 1 + 4 - 12).ToArray();
        }

        private static bool Asks(byte[] query, string name)
        {
            byte[] qname = Wire(name.Split('.').SelectMany(l => new object[] { l.Length, l }).Concat(new object[] { 0 }).ToArray());
            return query.Skip(12).Take(qname.Length).SequenceEqual(qname);
        }

        /// <summary>
        /// An answer of class IN, TTL 60, owned by the question name (pointer to offset 12).
        /// </summary>
        private static byte[] Answer(ushort type, byte[] rdata)
        {
            return Wire(0xC0, 0x0C, type >> 8, type & 0xFF, 0, 1, 0, 0, 0, 60, rdata.Length >> 8, rdata.Length & 0xFF)
                .Concat(rdata).ToArray();
        }

        private static byte[] Address(string ip)
        {
            IPAddress address = IPAddress.Parse(ip);
            return Answer(address.AddressFamily == AddressFamily.InterNetwork ? TypeA : TypeAAAA, address.GetAddressBytes());
        }

        private static byte[] Txt(params string[] strings)
        {
            return Wire(strings.SelectMany(s => new object[] { s.Length, s }).ToArray());
        }

        /// <summary>
        /// Bytes from numbers (one byte each) and ASCII strings.
        /// </summary>
        private static byte[] Wire(params object[] parts)
        {
            List<byte> bytes = new List<byte>();
            foreach (object part in parts)
            {
                string text = part as string;
                if (text != null)
                {
                    bytes.AddRange(Encoding.ASCII.GetBytes(text));
                }
                else
                {
                    bytes.Add(Convert.ToByte(part));
                }
            }
            return bytes.ToArray();
        }
    }
}
