using System;
using System.Security.Cryptography;

namespace Core
{
    /// <summary>
    /// Builds a single-question DNS query (RFC 1035), optionally carrying an EDNS0 OPT record
    /// (RFC 6891), and holds the raw reply received for it.
    /// </summary>
    public class SimpleEDNSPacket
    {
        private const int HeaderLength = 12;
        private const int MaxNameLength = 255;
        private const int MaxLabelLength = 63;
        private const ushort ClassIN = 1;
        private const ushort TypeOPT = 41;
        private const ushort EdnsUdpPayloadSize = 4096;

        private static readonly RandomNumberGenerator _random = RandomNumberGenerator.Create();

        private byte[] _packet = new byte[0];
        private byte[] _response = new byte[0];

        public SimpleEDNSPacket()
        {
        }

        /// <summary>
        /// Builds a plain query of class IN. When the name cannot be encoded, the packet is left
        /// empty and <see cref="GetPacketLen"/> returns 0.
        /// </summary>
        public void CreateDNSPacket(string name, byte qtype, bool recursionDesired)
        {
            BuildPacket(name, qtype, recursionDesired, false);
        }

        /// <summary>
        /// Builds the same query as <see cref="CreateDNSPacket"/> with an EDNS0 OPT record in the
        /// additional section.
        /// </summary>
        public void CreateEDNSPacket(string name, byte qtype, bool recursionDesired)
        {
            BuildPacket(name, qtype, recursionDesired, true);
        }

        public byte[] GetPacket()
        {
            return _packet;
        }

        public int GetPacketLen()
        {
            return _packet.Length;
        }

        /// <summary>
        /// Stores the reply as received: a whole DNS message, without the TCP length prefix.
        /// </summary>
        public void SetReceivePacket(byte[] packet)
        {
            _response = packet ?? new byte[0];
        }

        /// <summary>
        /// Returns the stored reply. It is never null; a length of 0 means no reply was stored.
        /// </summary>
        public byte[] GetResponsePacket()
        {
            return _response;
        }

        private void BuildPacket(string name, byte qtype, bool recursionDesired, bool useEdns)
        {
            _packet = new byte[0];
            _response = new byte[0];

            byte[] qname = EncodeName(name);
            if (qname == null)
            {
                return;
            }

            int length = HeaderLength + qname.Length + 4;
            if (useEdns)
            {
                // Root owner name (1), then TYPE, CLASS, TTL and RDLENGTH (10).
                length += 11;
            }

            byte[] packet = new byte[length];

            byte[] id = new byte[2];
            lock (_random)
            {
                _random.GetBytes(id);
            }
            packet[0] = id[0];
            packet[1] = id[1];

            // QR = 0, OPCODE = 0 (standard query), only RD may be set.
            packet[2] = (byte)(recursionDesired ? 0x01 : 0x00);
            packet[3] = 0;

            // QDCOUNT = 1, ANCOUNT = 0, NSCOUNT = 0, ARCOUNT = 1 with EDNS.
            WriteUInt16(packet, 4, 1);
            WriteUInt16(packet, 10, (ushort)(useEdns ? 1 : 0));

            int offset = HeaderLength;
            Buffer.BlockCopy(qname, 0, packet, offset, qname.Length);
            offset += qname.Length;
            WriteUInt16(packet, offset, qtype);
            WriteUInt16(packet, offset + 2, ClassIN);
            offset += 4;

            if (useEdns)
            {
                // OPT pseudo-RR: root owner name, CLASS holds the UDP payload size, TTL holds the
                // extended RCODE, version and flags (all 0), and there are no options.
                packet[offset] = 0;
                WriteUInt16(packet, offset + 1, TypeOPT);
                WriteUInt16(packet, offset + 3, EdnsUdpPayloadSize);
            }

            _packet = packet;
        }

        /// <summary>
        /// Encodes a dotted name as a sequence of length-prefixed labels ending with the root
        /// label. Returns null when a label is empty, longer than 63 bytes or not ASCII, or when
        /// the encoded name is longer than 255 bytes.
        /// </summary>
        private static byte[] EncodeName(string name)
        {
            if (name == null)
            {
                return null;
            }

            if (name.EndsWith("."))
            {
                name = name.Substring(0, name.Length - 1);
            }

            if (name.Length == 0)
            {
                return new byte[] { 0 };
            }

            string[] labels = name.Split('.');
            byte[] encoded = new byte[name.Length + 2];
            int offset = 0;

            foreach (string label in labels)
            {
                if (label.Length == 0 || label.Length > MaxLabelLength)
                {
                    return null;
                }

                encoded[offset++] = (byte)label.Length;
                foreach (char c in label)
                {
                    if (c > 0x7F)
                    {
                        return null;
                    }
                    encoded[offset++] = (byte)c;
                }
            }

            encoded[offset] = 0;

            if (encoded.Length > MaxNameLength)
            {
                return null;
            }

            return encoded;
        }

        private static void WriteUInt16(byte[] buffer, int offset, ushort value)
        {
            buffer[offset] = (byte)(value >> 8);
            buffer[offset + 1] = (byte)value;
        }
    }
}
