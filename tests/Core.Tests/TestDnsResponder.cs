/*
 * Serves DNS replies to tests from one loopback address. The constructor binds a UDP socket and,
 * when a TCP reply function is given, a TCP listener on the same port, and starts one background
 * thread for each. Each loop records the raw query, calls the reply function and sends back what
 * it returns; the loops wait in short steps so they notice the _stopping flag that Dispose sets.
 * Dispose joins the threads before closing the sockets, then rethrows, wrapped, the exception a
 * loop ended with, so a failure in a serving thread still fails the test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Core.Tests
{
    /// <summary>
    /// A DNS server for tests on one loopback address. It records every query it receives and
    /// sends back what the test's reply function returns for it (null sends nothing; over TCP it
    /// keeps the connection open until disposal). TCP is served, with the 2-byte length prefix,
    /// only when a TCP reply function is given.
    /// </summary>
    internal sealed class TestDnsResponder : IDisposable
    {
        /// <summary>
        /// Each serving thread locks its list while adding; readers should also lock it while
        /// serving runs.
        /// </summary>
        public readonly List<byte[]> UdpQueries = new List<byte[]>();
        public readonly List<byte[]> TcpQueries = new List<byte[]>();

        private readonly Func<byte[], byte[]> _udpReply;
        private readonly Func<byte[], byte[]> _tcpReply;
        private readonly UdpClient _udp;
        private readonly TcpListener _tcp;
        private readonly List<Thread> _threads = new List<Thread>();
        private volatile bool _stopping;
        /// <summary>
        /// Set by the thread wrapper in Start when a loop throws; a later failure overwrites an
        /// earlier one.
        /// </summary>
        private Exception _error;

        public TestDnsResponder(string address, int port, Func<byte[], byte[]> udpReply, Func<byte[], byte[]> tcpReply = null)
        {
            IPAddress ip = IPAddress.Parse(address);
            // Only IPv4 loopback addresses pass; the family check rejects IPv6 loopback.
            if (ip.AddressFamily != AddressFamily.InterNetwork || !IPAddress.IsLoopback(ip))
            {
                throw new ArgumentException("the test responder only binds 127.0.0.x addresses", "address");
            }

            _udpReply = udpReply;
            _tcpReply = tcpReply;
            _udp = new UdpClient(new IPEndPoint(ip, port));
            // If the TCP listener cannot bind or start, Dispose closes the UDP socket and joins
            // any thread already started before the exception is rethrown.
            try
            {
                if (tcpReply != null)
                {
                    _tcp = new TcpListener(ip, port);
                    _tcp.Start();
                    Start(ServeTcp);
                }
                Start(ServeUdp);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            // The flag is set before the joins. Each loop notices it within about 20 ms (UDP poll)
            // or 5 ms (TCP sleep) and returns, and only then are the sockets closed; each join
            // waits at most 2 seconds.
            _stopping = true;
            foreach (Thread thread in _threads)
            {
                thread.Join(2000);
            }
            _udp.Close();
            if (_tcp != null)
            {
                _tcp.Stop();
            }
            if (_error != null)
            {
                throw new InvalidOperationException("test DNS responder failed", _error);
            }
        }

        private void Start(ThreadStart loop)
        {
            Thread thread = new Thread(() =>
            {
                try
                {
                    loop();
                }
                catch (Exception ex)
                {
                    _error = ex;
                }
            });
            thread.IsBackground = true;
            _threads.Add(thread);
            thread.Start();
        }

        private void ServeUdp()
        {
            while (!_stopping)
            {
                // Poll takes microseconds, so 20000 is a 20 ms wait; going back to the loop head
                // rechecks _stopping instead of blocking in Receive.
                if (!_udp.Client.Poll(20000, SelectMode.SelectRead))
                {
                    continue;
                }

                // Receive fills from with the sender's endpoint, and the reply goes back there.
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] query = _udp.Receive(ref from);
                lock (UdpQueries)
                {
                    UdpQueries.Add(query);
                }

                byte[] reply = _udpReply(query);
                if (reply != null)
                {
                    _udp.Send(reply, reply.Length, from);
                }
            }
        }

        private void ServeTcp()
        {
            while (!_stopping)
            {
                // Pending does not block, so the loop sleeps 5 ms between checks and still sees
                // _stopping quickly.
                if (!_tcp.Pending())
                {
                    Thread.Sleep(5);
                    continue;
                }

                // Connections are served one at a time; the using block closes each one, also on
                // the continue below.
                using (TcpClient client = _tcp.AcceptTcpClient())
                {
                    // A read that stalls for 2 seconds throws IOException, which the catch below
                    // treats like a short query.
                    client.ReceiveTimeout = 2000;
                    NetworkStream stream = client.GetStream();
                    byte[] query;
                    try
                    {
                        byte[] prefix = ReadExactly(stream, 2);
                        // The length prefix is big-endian: bytes 0x00 0x1D give a 29-byte query.
                        query = ReadExactly(stream, (prefix[0] << 8) | prefix[1]);
                    }
                    catch (IOException)
                    {
                        // A query shorter than its length prefix is not recorded; the client
                        // gets the connection closed.
                        continue;
                    }

                    lock (TcpQueries)
                    {
                        TcpQueries.Add(query);
                    }

                    byte[] reply = _tcpReply(query);
                    if (reply != null)
                    {
                        byte[] framed = new byte[reply.Length + 2];
                        // Replies use the same big-endian framing: a 300-byte reply gets the
                        // prefix 0x01 0x2C.
                        framed[0] = (byte)(reply.Length >> 8);
                        framed[1] = (byte)reply.Length;
                        Buffer.BlockCopy(reply, 0, framed, 2, reply.Length);
                        stream.Write(framed, 0, framed.Length);
                    }
                    // With no reply, the connection stays open until disposal, and no other
                    // connection is accepted until then.
                    while (reply == null && !_stopping)
                    {
                        Thread.Sleep(5);
                    }
                }
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                // Read may return fewer bytes than asked, so the loop goes on from the offset
                // reached; 0 means the peer closed the connection.
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    throw new IOException("connection closed early");
                }
                read += n;
            }
            return buffer;
        }
    }
}
