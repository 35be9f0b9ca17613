using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace Core
{
    /// <summary>
    /// Holds helpers for reading DNS messages in the RFC 1035 wire format.
    /// </summary>
    public class DNSPacket
    {
        /// <summary>
        /// Reads the header and answer section of a DNS reply. It never throws: header values
        /// of a message shorter than the 12-byte header read as "not a response" and a response
        /// code of -1, and the record lists hold only the answers that are complete, stopping at
        /// the first one that runs past the end of the message or is malformed.
        /// </summary>
        public class PacketExplode
        {
            private const int HeaderLength = 12;
            private const ushort TypeA = 1;
            private const ushort TypeTXT = 16;
            private const ushort TypeAAAA = 28;

            private readonly byte[] _packet;

            public PacketExplode(byte[] responsePacket)
            {
                _packet = responsePacket;
            }

            public bool IsResponse()
            {
                return HasHeader() && (_packet[2] & 0x80) != 0;
            }

            public bool IsTruncated()
            {
                return HasHeader() && (_packet[2] & 0x02) != 0;
            }

            /// <summary>
            /// The ANCOUNT header field, or 0 when there is no header.
            /// </summary>
            public int GetAnswerCount()
            {
                return HasHeader() ? ReadUInt16(6) : 0;
            }

            /// <summary>
            /// The RCODE header field (0 is no error, 3 is NXDOMAIN), or -1 when there is no
            /// header.
            /// </summary>
            public int GetResponseCode()
            {
                return HasHeader() ? (_packet[3] & 0x0F) : -1;
            }

            /// <summary>
            /// Returns the text of each TXT answer, with the character-strings of one record
            /// joined together.
            /// </summary>
            public List<string> GetTXTRecords()
            {
                List<string> records = new List<string>();

                foreach (Answer answer in GetAnswers(TypeTXT))
                {
                    StringBuilder text = new StringBuilder();
                    int offset = answer.DataOffset;
                    int end = answer.DataOffset + answer.DataLength;

                    while (offset < end)
                    {
                        int length = _packet[offset];
                        offset++;
                        if (offset + length > end)
                        {
                            return records;
                        }
                        text.Append(Encoding.UTF8.GetString(_packet, offset, length));
                        offset += length;
                    }

                    records.Add(text.ToString());
                }

                return records;
            }

            public IPAddress[] GetARepsonses()
            {
                return GetAddresses(TypeA, 4);
            }

            public IPAddress[] GetAAAAResponses()
            {
                return GetAddresses(TypeAAAA, 16);
            }

            private IPAddress[] GetAddresses(ushort type, int addressLength)
            {
                List<IPAddress> addresses = new List<IPAddress>();

                foreach (Answer answer in GetAnswers(type))
                {
                    if (answer.DataLength == addressLength)
                    {
                        byte[] bytes = new byte[addressLength];
                        Buffer.BlockCopy(_packet, answer.DataOffset, bytes, 0, addressLength);
                        addresses.Add(new IPAddress(bytes));
                    }
                }

                return addresses.ToArray();
            }

            private struct Answer
            {
                public int DataOffset;
                public int DataLength;
            }

            /// <summary>
            /// Skips the question section, then walks the answer section by RDLENGTH and returns
            /// the RDATA location of every answer of the given type.
            /// </summary>
            private List<Answer> GetAnswers(ushort type)
            {
                List<Answer> answers = new List<Answer>();
                if (!HasHeader())
                {
                    return answers;
                }

                int questionCount = ReadUInt16(4);
                int answerCount = ReadUInt16(6);
                int offset = HeaderLength;

                for (int i = 0; i < questionCount; i++)
                {
                    offset = SkipName(offset);
                    // QTYPE and QCLASS
                    if (offset < 0 || offset + 4 > _packet.Length)
                    {
                        return answers;
                    }
                    offset += 4;
                }

                for (int i = 0; i < answerCount; i++)
                {
                    offset = SkipName(offset);
                    // TYPE, CLASS, TTL and RDLENGTH
                    if (offset < 0 || offset + 10 > _packet.Length)
                    {
                        return answers;
                    }

                    ushort rrType = ReadUInt16(offset);
                    int dataLength = ReadUInt16(offset + 8);
                    offset += 10;

                    if (offset + dataLength > _packet.Length)
                    {
                        return answers;
                    }

                    if (rrType == type)
                    {
                        Answer answer;
                        answer.DataOffset = offset;
                        answer.DataLength = dataLength;
                        answers.Add(answer);
                    }

                    offset += dataLength;
                }

                return answers;
            }

            /// <summary>
            /// Returns the offset just past the name that starts at offset, or -1 when the name is
            /// malformed or runs past the end. A compression pointer ends the name in place, so it
            /// is never followed here and cannot loop.
            /// </summary>
            private int SkipName(int offset)
            {
                while (offset < _packet.Length)
                {
                    int length = _packet[offset];

                    if (length == 0)
                    {
                        return offset + 1;
                    }

                    if ((length & 0xC0) == 0xC0)
                    {
                        return (offset + 2 <= _packet.Length) ? offset + 2 : -1;
                    }

                    // The 0x40 and 0x80 label types are not defined for answers.
                    if ((length & 0xC0) != 0)
                    {
                        return -1;
                    }

                    offset += 1 + length;
                }

                return -1;
            }

            private bool HasHeader()
            {
                return _packet != null && _packet.Length >= HeaderLength;
            }

            private ushort ReadUInt16(int offset)
            {
                return (ushort)((_packet[offset] << 8) | _packet[offset + 1]);
            }
        }
    }
}
