/*
 * Probes DNS resolvers with hand-built queries and reads their answers to judge what kind of
 * resolver and network is in front of the machine. Every probe goes through the SendNetworkPacket
 * overloads, which build a plain or EDNS query, exchange it once over UDP or TCP and return the
 * packet holding any reply. SendPacketAndGetNonTruncatedExplode layers a TCP retry on top when a
 * UDP reply comes back truncated. IsPririRenResolver and ProbeHelper send TXT queries and classify
 * the records, with ProbeHelper filling a DnsProbeResult. ProbeForCustomerNetwork uses A or AAAA
 * queries and the private-address helpers to decide whether a local resolver belongs to a customer
 * network. No state is kept between calls, and the public probes report failure as false or null
 * after catching exceptions.
 */
using System;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Globalization;

namespace Core
{
    /// <summary>
    /// Values ProbeHelper reads from TXT records; the string fields start empty and stay empty when
    /// the matching record is absent or its value does not parse.
    /// </summary>
    public class DnsProbeResult
    {
        public bool isBehindVa;
        public bool isPririRenAvailable;
        public int txtRecordCount;
        public bool foundDeviceId;
        public string bundleId = string.Empty;
        public string egressIp = string.Empty;
        public string originId = string.Empty;
        public string orgId = string.Empty;
        public string serverId = string.Empty;
    }

    public class DnsProbe : IDnsProbe
    {
        /// <summary>
        /// Default seconds to wait for a reply; the short SendNetworkPacket overload uses it both
        /// for the UDP polling deadline and for the TCP read timeout.
        /// </summary>
        public const int NetworkTimeoutSec = 5;

        // Overload to maintain backwards compatibility with all existing calls, need to default to our standard 5 second timeout
        private SimpleEDNSPacket SendNetworkPacket(ILogging logger, string dnsIpAddress, string domain, int nPort, byte bType, bool useEdns, bool useUdp, bool recursiveDnsQuery)
        {
            // No abandon callback is passed, so the out flag can only stay false and is discarded.
            bool dontcare;
            return SendNetworkPacket(logger, dnsIpAddress, domain, nPort, bType, useEdns, useUdp, recursiveDnsQuery, NetworkTimeoutSec, null, out dontcare);
        }

        private SimpleEDNSPacket SendNetworkPacket(ILogging logger, string dnsIpAddress, string domain, int nPort, byte bType, bool useEdns, bool useUdp, bool recursiveDnsQuery, int passedNetworkTimeoutSec, AbandonWait abandonWaitCallback, out bool abandonedByCallback)
        {
            return SendNetworkPacket(logger, dnsIpAddress, domain, nPort, bType, useEdns, useUdp, recursiveDnsQuery, passedNetworkTimeoutSec, false, abandonWaitCallback, out abandonedByCallback);
        }

        /// <summary>
        /// Parses dnsIpAddress, builds the query and performs one exchange. Any exception,
        /// including an unparseable address or a refused TCP connection, is only traced, so callers
        /// learn of failure by finding an empty response in the returned packet.
        /// abandonedByCallback reports whether the UDP wait ended because the callback asked for
        /// it.
        /// </summary>
        private SimpleEDNSPacket SendNetworkPacket(ILogging logger, string dnsIpAddress, string domain, int nPort, byte bType, bool useEdns, bool useUdp, bool recursiveDnsQuery, int passedNetworkTimeoutSec, bool failCheck, AbandonWait abandonWaitCallback, out bool abandonedByCallback)
        {
            // Assigned before the try so the out value is defined on every return path, including
            // after an exception.
            abandonedByCallback = false;
            SimpleEDNSPacket dnsPacket = new SimpleEDNSPacket();
            try
            {
                IPAddress ipaddress = IPAddress.Parse(dnsIpAddress);
                IPEndPoint end_point = new IPEndPoint(ipaddress, nPort);

                if (useEdns)
                {
                    dnsPacket.CreateEDNSPacket(domain, bType, recursiveDnsQuery);
                }
                else
                {
                    dnsPacket.CreateDNSPacket(domain, bType, recursiveDnsQuery);
                }

                // Only a non-empty built query is sent; otherwise the packet is returned with no
                // response.
                if (dnsPacket.GetPacketLen() > 0)
                {
                    if (useUdp)
                    {
                        using (UdpClient udp = new UdpClient(ipaddress.AddressFamily))
                        {
                            // Socket-level limits of 2000 ms; the wait for the reply below is
                            // bounded separately by its own polling deadline.
                            udp.Client.SendTimeout = 2000;
                            udp.Client.ReceiveTimeout = 2000;

                            byte[] packet = dnsPacket.GetPacket();

                            udp.Send(packet, packet.Length, end_point);

                            IPEndPoint remoteep = new IPEndPoint(IPAddress.Any, 0);
                            // Starts an asynchronous receive so the loop below can check
                            // completion, the deadline and the abandon callback instead of
                            // blocking on the socket.
                            IAsyncResult res = udp.BeginReceive(null, null);

                            bool timeoutOccured = false;
                            // Holds the start time; the deadline is this time plus
                            // passedNetworkTimeoutSec, for example 5 seconds through the short
                            // overload.
                            DateTime dtStop = DateTime.Now;

                            while (!res.IsCompleted)
                            {
                                // Polls every 2 ms. Once the callback returns true the flag stays
                                // set, and the check below ends the wait exactly as a timeout
                                // would.
                                Thread.Sleep(2);
                                if (abandonWaitCallback != null)
                                {
                                    if (abandonWaitCallback())
                                    {
                                        abandonedByCallback = true;
                                    }
                                }

                                if (abandonedByCallback || dtStop.AddSeconds(passedNetworkTimeoutSec) < DateTime.Now)
                                {
                                    timeoutOccured = true;
                                    break;
                                }
                            }

                            // On timeout or abandonment the client is closed without calling
                            // EndReceive, leaving dnsPacket without a response; otherwise the
                            // received bytes become the response.
                            if (timeoutOccured)
                            {
                                udp.Close();
                            }
                            else
                            {
                                byte[] bRecv = udp.EndReceive(res, ref remoteep);

                                dnsPacket.SetReceivePacket(bRecv);
                            }
                        }
                    }
                    else
                    {
                        // TCP path: connects using the address string and frames the query with a
                        // two-byte length prefix, as DNS over TCP requires.
                        using (TcpClient tcp = new TcpClient(dnsIpAddress, nPort))
                        {
                            // A resolver that accepts but never answers ends the read below with
                            // an exception after the same wait as over UDP.
                            tcp.ReceiveTimeout = passedNetworkTimeoutSec * 1000;
                            NetworkStream stream = tcp.GetStream();

                            byte[] packet = dnsPacket.GetPacket();

                            // The length is taken as a 16-bit value and reversed into network byte
                            // order on little-endian hosts; a 45-byte query gives the prefix bytes
                            // 0x00 0x2D.
                            byte[] length = BitConverter.GetBytes((Int16)packet.Length);
                            if (BitConverter.IsLittleEndian)
                            {
                                Array.Reverse(length);
                            }

                            // Prefix occupies bytes 0 and 1, the query follows from byte 2.
                            byte[] dataToSend = new byte[packet.Length + 2];
                            Buffer.BlockCopy(length, 0, dataToSend, 0, length.Length);
                            Buffer.BlockCopy(packet, 0, dataToSend, 2, packet.Length);

                            stream.Write(dataToSend, 0, dataToSend.Length);

                            byte[] r_bytes = new byte[2048];

                            // Reads until the whole message its length prefix gives has arrived,
                            // however many segments it takes, or the connection ends.
                            int recv = stream.Read(r_bytes, 0, r_bytes.Length);
                            // Example: a first read of 100 bytes beginning 0x01 0x2C gives total =
                            // 300 + 2 = 302; the 2048-byte buffer is kept, since it only grows
                            // when total exceeds it, and the loop reads until 302 bytes are in or
                            // a read returns 0. A first read under 2 bytes makes total equal recv,
                            // so no further reads happen.
                            int total = recv >= 2 ? ((r_bytes[0] << 8) | r_bytes[1]) + 2 : recv;
                            Array.Resize(ref r_bytes, Math.Max(total, r_bytes.Length));
                            for (int n = 1; recv < total && n > 0; recv += n)
                            {
                                n = stream.Read(r_bytes, recv, total - recv);
                            }
                            // The two prefix bytes are stripped before storing the reply; a first
                            // read of 0 bytes, a closed connection, stores nothing.
                            if (recv > 0)
                            {
                                byte[] bRecv = new byte[recv - 2];
                                Buffer.BlockCopy(r_bytes, 2, bRecv, 0, (recv - 2));

                                dnsPacket.SetReceivePacket(bRecv);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged at trace level only; the caller sees the packet with whatever response
                // was stored before the failure.
                logger.LogTrace("SendNetworkPacket EXCEPTION: {0}", ex.Message);
            }

            return dnsPacket;
        }

        // This version calls SendNetworkPacket and then if the response is truncated, re-sends the same packet over TCP
        private DNSPacket.PacketExplode SendPacketAndGetNonTruncatedExplode(ILogging logger, string dnsIpAddress, string domain, int nPort, byte bType, bool useEdns)
        {
            logger.LogTrace("SendPacket: Sending UDP probe packet to {0}:{1} for {2}", dnsIpAddress, nPort, domain);

            // Always tries a recursive UDP query first. Null means that attempt got no reply at
            // all; if the TCP retry below also gets nothing, the truncated UDP parse is what comes
            // back.
            SimpleEDNSPacket dnsPacket = SendNetworkPacket(logger, dnsIpAddress, domain, nPort, bType, useEdns, true, true);
            if (dnsPacket.GetResponsePacket().Length != 0)
            {
                logger.LogTrace("SendPacket: Got a UDP response from {0}:{1} for {2}", dnsIpAddress, nPort, domain);

                DNSPacket.PacketExplode dnsReexplode = new DNSPacket.PacketExplode(dnsPacket.GetResponsePacket());

                // It could be possible for an answer to still contain TXT records even if the truncated bit was set.  However, handling this is more complex.  As such, treat a truncated response as no records
                // and re-send over TCP instead of parsing the records both for simplicity and because this should be an edge case
                if (dnsReexplode.IsTruncated())
                {
                    logger.LogTrace("SendPacket: UDP response is truncated, re-sending over TCP to {0}:{1} for {2}", dnsIpAddress, nPort, domain);

                    // Send the same packet again but this time stipulate TCP
                    dnsPacket = SendNetworkPacket(logger, dnsIpAddress, domain, nPort, bType, useEdns, false, true);
                    if (dnsPacket.GetResponsePacket().Length != 0)
                    {
                        logger.LogTrace("SendPacket: Got a TCP response from {0}:{1} for {2}", dnsIpAddress, nPort, domain);

                        dnsReexplode = new DNSPacket.PacketExplode(dnsPacket.GetResponsePacket());
                    }
                }

                return dnsReexplode;
            }
            else
            {
                logger.LogTrace("SendPacket: No response to probe from {0}:{1} for {2}", dnsIpAddress, nPort, domain);
                return null;
            }
        }

        private static bool IsPrivateAddressV4(IPAddress addr)
        {
            byte[] bytes = addr.GetAddressBytes();

            if (10 == bytes[0])
            {
                return true;
            }
            if (192 == bytes[0] && 168 == bytes[1])
            {
                return true;
            }
            if (172 == bytes[0] && 16 <= bytes[1] && 31 >= bytes[1])
            {
                return true;
            }

            return false;
        }

        // Following RFC 4193
        private static bool IsPrivateAddressV6(IPAddress addr)
        {
            // Only the first byte is examined, so an address such as fd12::1 counts as private.
            byte[] bytes = addr.GetAddressBytes();

            if (0xfd == bytes[0])
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Addresses of any family other than IPv4 and IPv6 count as not private.
        /// </summary>
        private static bool IsPrivateAddress(IPAddress addr)
        {
            if (addr.AddressFamily == AddressFamily.InterNetwork)
            {
                return IsPrivateAddressV4(addr);
            }

            if (addr.AddressFamily == AddressFamily.InterNetworkV6 && IsPrivateAddressV6(addr))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Asks the resolver at destPort for the TXT records of debug.opendns.com. Returns true at
        /// the first record beginning "name opendnscache"; otherwise true only if records beginning
        /// "source ", "server " and "originid " all appear. No reply, or any exception, gives
        /// false.
        /// </summary>
        public bool IsPririRenResolver(ILogging logger, string dnsIpAddress, ushort destPort)
        {
            try
            {
                DnsProbeResult result = new DnsProbeResult();
                DNSPacket.PacketExplode dnsRet = SendPacketAndGetNonTruncatedExplode(logger, dnsIpAddress, "debug.opendns.com", destPort, /*TYPE_TXT*/16, false);
                if (dnsRet == null)
                {
                    return false;
                }

                List<string> records = dnsRet.GetTXTRecords();

                result.txtRecordCount = records.Count;

                // Track our own data in the responses
                bool hasSource = false;
                bool hasOriginId = false;
                bool hasServer = false;

                foreach (string record in records)
                {
                    if (record.StartsWith("name opendnscache"))
                    {
                        return true;
                    }

                    // The flags accumulate across records, so the three prefixes may arrive in
                    // separate records and in any order.
                    hasOriginId |= record.StartsWith("originid ");
                    hasSource |= record.StartsWith("source ");
                    hasServer |= record.StartsWith("server ");
                }

                return hasSource && hasServer && hasOriginId;
            }
            catch (Exception ex)
            {
                logger.LogError("Exception while doing dns probe to {0}: {1}", dnsIpAddress, ex);
            }

            return false;
        }

        // For a given probe domain, such as example.com, ask an internal resolver of the given address family for the A or AAAA record.
        // The server must respond with a 0 response code, and must resolve to a private IP (to ensure the site is not a man in the middle).
        // If this part passes, we ask the same resolver for debug.opendns.com; an empty answer or NXDOMAIN shows that no captive portal is in place.
        public bool ProbeForCustomerNetwork(ILogging logger, AddressFamily af, string probeName, string dnsAddress, bool recursiveDnsQuery)
        {
            // Stays 0 only on the invalid-family path, which returns before anything is sent.
            byte qtype = 0;
            if (af == AddressFamily.InterNetwork)
            {
                qtype = /*TYPE_A*/1;
            }
            else if (af == AddressFamily.InterNetworkV6)
            {
                qtype = /*TYPE_AAAA*/28;
            }
            else
            {
                logger.LogError("invalid AddressFamily for customer network probe: {0}.  We allow {1} and {2}", af, AddressFamily.InterNetwork, AddressFamily.InterNetworkV6);
                return false;
            }

            // perform DNS A / AAAA lookup on probeName and examine the response
            try
            {
                logger.LogTrace("sending customer network probe lookup for {0} to {1}, the query is {2}recursive, qtype is {3}", probeName, dnsAddress, recursiveDnsQuery ? string.Empty : "not ", qtype);
                // Plain, non-EDNS UDP query to port 53 with the default 5-second wait.
                SimpleEDNSPacket dnsPacket = SendNetworkPacket(logger, dnsAddress, probeName, 53, qtype, false, true, recursiveDnsQuery);
                if (dnsPacket.GetResponsePacket().Length == 0)
                {
                    logger.LogTrace("customer network probe failed due 0 byte response packet");
                    return false;
                }
                try
                {
                    byte[] responsePacketAlwaysOriginalWirelessFormat = dnsPacket.GetResponsePacket();
                    DNSPacket.PacketExplode dnsRetHTTP = new DNSPacket.PacketExplode(responsePacketAlwaysOriginalWirelessFormat);
                    int answerCountHTTP = dnsRetHTTP.GetAnswerCount();
                    int responseCode = dnsRetHTTP.GetResponseCode();

                    // First stage needs NOERROR with at least one answer; NXDOMAIN or an empty
                    // answer section fails the probe.
                    if (answerCountHTTP == 0 || responseCode != 0)
                    {
                        return false;
                    }
                    IPAddress[] ipArr = null;
                    if (af == AddressFamily.InterNetwork)
                    {
                        // af was already limited to these two families, so one of the branches
                        // always sets ipArr.
                        ipArr = dnsRetHTTP.GetARepsonses();
                    }
                    else if (af == AddressFamily.InterNetworkV6)
                    {
                        ipArr = dnsRetHTTP.GetAAAAResponses();
                    }

                    // Answers that hold no address of the requested family leave the list empty;
                    // that fails the probe, with a hex dump of the reply at trace level.
                    if (ipArr.Length == 0)
                    {
                        logger.LogWarn("no addresses found in response to {0} probe of {1} sent to {2}, enable TRACE logging to get a response dump", af, probeName, dnsAddress);
                        string responseDump = BitConverter.ToString(responsePacketAlwaysOriginalWirelessFormat).Replace("-", string.Empty);
                        logger.LogTrace("dump of probe domain response: {0}", responseDump);
                        return false;
                    }
                    IPAddress addr;
                    foreach (IPAddress ip in ipArr)
                    {
                        addr = ip;
                        if (!IsPrivateAddress(addr))
                        {
                            logger.LogInfo("customer network probe lookup for {0} succeeded but the IP address is not private: {1}", probeName, addr.ToString());
                            return false;
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.LogError("exception while analyzing response from local resolver for customer network probe (customer network probe failed): {0}", e);
                    return false;
                }
            }
            catch (Exception ex)
            {
                logger.LogError("customer network probe: exception while sending and receiving packet for {0} from {1}: {2}", probeName, dnsAddress, ex);
                return false;
            }

            // since the probeName lookup succeeded, we ask the server for debug.opendns.com
            // if the customer's network has a captive portal in place, it should have detected the probeName lookup and altered the DNS response
            // if the response does not show any captive portal trickery, we consider the network a customer network
            // sending debug.opendns.com to the local resolver should be slightly faster than sending an HTTP/S request to perform the captive portal bypass check
            try
            {
                logger.LogTrace("customer network probe domain {0} found at {1}; checking to make sure it isn't a captive portal; the query is {2}recursive....", probeName, dnsAddress, recursiveDnsQuery ? string.Empty : "not ");

                // Second stage asks the same resolver, with the same query type and recursion
                // flag, for debug.opendns.com.
                SimpleEDNSPacket capPacket = SendNetworkPacket(logger, dnsAddress, "debug.opendns.com", 53, qtype, false, true, recursiveDnsQuery);

                if (capPacket.GetResponsePacket().Length != 0)
                {

                    try
                    {
                        byte[] rp = capPacket.GetResponsePacket();
                        // rp keeps the raw bytes for the hex dump logged when verification fails.
                        DNSPacket.PacketExplode dnsRetHTTPS = new DNSPacket.PacketExplode(capPacket.GetResponsePacket());
                        int answerCountHTTPS = dnsRetHTTPS.GetAnswerCount();
                        int responseCodeHTTPS = dnsRetHTTPS.GetResponseCode();

                        // a response code of 3 (NXDOMAIN), or a response code of 0 with no answers, means there is no resource named debug.opendns.com at the requested zone (this is a good thing)
                        if (3 == responseCodeHTTPS || (responseCodeHTTPS == 0 && answerCountHTTPS == 0))
                        {
                            logger.LogTrace("customer network check succeeded (captive portal check passed)", dnsAddress);
                            return true;
                        }

                        logger.LogTrace("customer network probe lookup succeeded but captive portal verification failed.  Response code for debug.opendns.com is {0}, answer count is {1} from resolver at {2} - we expect a response code of 0 and an answer count of 0, or a response code of 3", responseCodeHTTPS, answerCountHTTPS, dnsAddress);
                        string rsp = BitConverter.ToString(rp).Replace("-", string.Empty);
                        logger.LogTrace("dump of resopnse to captive portal verification: {0}", rsp);
                    }
                    catch (Exception e)
                    {
                        logger.LogError("exception while debug.opendns.com response for customer probe (customer network probe failed): {0}", e);
                    }
                }
                else
                {
                    logger.LogTrace("customer network probe failed; response to captive portal check is 0 bytes in length");
                }
            }
            catch (Exception ex)
            {
                logger.LogError("customer network probe: exception while sending/receiving captive portal check packet to {0}: {1}", dnsAddress, ex);
            }
            // Reached by every second-stage path that did not return true: an empty reply, an
            // unexpected code or answer count, or an exception.
            logger.LogDebug("customer network probe failed; could not verify that we are not behind a captive portal (unexpected response from the resolver {0} over udp port 53)", dnsAddress);
            return false;
        }

        /// <summary>
        /// Same TXT probe as Probe except that the query is built with EDNS; both go through
        /// ProbeHelper.
        /// </summary>
        public DnsProbeResult ProbeWithEDNS(ILogging logger, string dnsIpAddress, string domain)
        {
            return ProbeHelper(logger, dnsIpAddress, domain, true);
        }

        public DnsProbeResult Probe(ILogging logger, string dnsIpAddress, string domain)
        {
            return ProbeHelper(logger, dnsIpAddress, domain, false);
        }

        /// <summary>
        /// Sends a TXT query for domain to port 53, retrying over TCP when truncated, and maps the
        /// records into a DnsProbeResult. Returns null when there is no reply, the answer count is
        /// 0, or an exception is thrown; otherwise a result is returned even if no record matched.
        /// </summary>
        private DnsProbeResult ProbeHelper(ILogging logger, string dnsIpAddress, string domain, bool useEdns)
        {
            try
            {
                DnsProbeResult result = new DnsProbeResult();
                DNSPacket.PacketExplode dnsRet = SendPacketAndGetNonTruncatedExplode(logger, dnsIpAddress, domain, 53, /*TYPE_TXT*/16, useEdns);
                if (dnsRet == null)
                {
                    return null;
                }

                // Response does not contain txt records (no records or an unexpected state)
                if (dnsRet.GetAnswerCount() == 0)
                {
                    return null;
                }

                List<string> records = dnsRet.GetTXTRecords();

                // The count of strings GetTXTRecords returned, whether or not any of them is
                // recognised below.
                result.txtRecordCount = records.Count;

                // Track our own data in the responses
                bool hasOriginId = false;
                bool hasDevice = false;
                bool hasOrgid = false;
                bool hasOrganizationId = false;
                bool hasBasionPoint = false;
                bool hasDC3Id = false;

                foreach (string record in records)
                {
                    // These prefix checks run for every record, independently of the else-if chain
                    // below, so a record counts here even when an earlier branch of the chain
                    // takes it.
                    hasDevice |= record.StartsWith("device ");
                    hasOrgid |= record.StartsWith("orgid ");
                    hasOrganizationId |= record.StartsWith("organization id ");
                    hasBasionPoint |= record.StartsWith("bundle ");
                    hasOriginId |= record.StartsWith("originid ");
                    hasDC3Id |= record.StartsWith("id ");

                    // Each record is parsed only by the first matching branch; "originid 42", for
                    // example, is taken by the id branch and stored as originId.
                    if (record.StartsWith("device "))
                    {
                        result.isPririRenAvailable = true;
                        result.foundDeviceId = true;
                    }
                    else if (record == "name opendnscache")
                    {
                        result.isPririRenAvailable = true;
                    }
                    else if (record.StartsWith("appliance id"))
                    {
                        result.isBehindVa = true;
                    }
                    else if (record.StartsWith("id ") || record.StartsWith("originid "))
                    {
                        // Example: "id 987" splits into "id" and "987", which parses as a ulong
                        // and is stored as "987". A non-numeric or negative value leaves the field
                        // unchanged, and a later record of the same kind overwrites an earlier
                        // one.
                        string[] arr = record.Split(' ');
                        if (arr.Length > 1)
                        {
                            ulong tempID = 0;
                            if (ulong.TryParse(arr[1], out tempID) == true)
                            {
                                result.originId = tempID.ToString(CultureInfo.InvariantCulture);
                            }
                        }
                    }
                    // Bundles ARE an orgid prior to bp/org communication supporting dedicated IPs
                    else if (record.StartsWith("bundle "))
                    {
                        string[] arr = record.Split(' ');
                        if (arr.Length > 1)
                        {
                            ulong tempID = 0;
                            if (ulong.TryParse(arr[1], out tempID) == true)
                            {
                                result.bundleId = tempID.ToString(CultureInfo.InvariantCulture);
                            }
                        }
                    }
                    else if (record.StartsWith("orgid "))
                    {
                        string[] arr = record.Split(' ');
                        if (arr.Length > 1)
                        {
                            ulong tempID = 0;
                            if (ulong.TryParse(arr[1], out tempID) == true)
                            {
                                result.orgId = tempID.ToString(CultureInfo.InvariantCulture);
                            }
                        }
                    }
                    // We do not consider source on its own a valid probe
                    else if (record.StartsWith("source"))
                    {
                        string[] arr = record.Split(' ');
                        if (arr.Length > 1)
                        {
                            string[] arr2 = arr[1].Split(':');
                            if (arr2.Length > 0)
                            {
                                IPAddress ip = null;
                                if (IPAddress.TryParse(arr2[0], out ip))
                                {
                                    result.egressIp = ip.ToString();
                                }
                            }
                        }
                    }
                }

                // This overwrites the flags set inside the loop. A record such as "name
                // opendnscache" alone therefore leaves isPririRenAvailable false.
                result.isPririRenAvailable = hasDevice || hasOrgid || hasOrganizationId || hasBasionPoint || hasOriginId || hasDC3Id;

                // The result may carry parsed ids even when isPririRenAvailable ends up false.
                return result;

            } catch (Exception ex)
            {
                logger.LogError("Exception while doing dns probe to {0}: {1}", dnsIpAddress, ex);
            }

            return null;
        }
    }
}
