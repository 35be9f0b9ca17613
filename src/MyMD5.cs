/*
 * Computes a 128-bit MD5 digest incrementally through the HashAlgorithm pattern. HashCore collects
 * input in a 64-byte buffer and compresses each full block into the four-word state with
 * ProcessBlock. HashFinal feeds the padding through the same HashCore path, so the last block is
 * compressed the same way, and then reads the state out byte by byte.
 */
using System;
using System.Security.Cryptography;

namespace Core
{
    /// <summary>
    /// MD5 (RFC 1321) in managed code. The framework's MD5 provider refuses to run when the
    /// system enforces FIPS algorithms, and the MD5 values here are identifiers and checksums, not
    /// security, so they are computed without it.
    /// </summary>
    public class MyMD5 : HashAlgorithm
    {
        private static readonly uint[] s_sines =
        {
            0xd76aa478, 0xe8c7b756, 0x242070db, 0xc1bdceee,
            0xf57c0faf, 0x4787c62a, 0xa8304613, 0xfd469501,
            0x698098d8, 0x8b44f7af, 0xffff5bb1, 0x895cd7be,
            0x6b901122, 0xfd987193, 0xa679438e, 0x49b40821,
            0xf61e2562, 0xc040b340, 0x265e5a51, 0xe9b6c7aa,
            0xd62f105d, 0x02441453, 0xd8a1e681, 0xe7d3fbc8,
            0x21e1cde6, 0xc33707d6, 0xf4d50d87, 0x455a14ed,
            0xa9e3e905, 0xfcefa3f8, 0x676f02d9, 0x8d2a4c8a,
            0xfffa3942, 0x8771f681, 0x6d9d6122, 0xfde5380c,
            0xa4beea44, 0x4bdecfa9, 0xf6bb4b60, 0xbebfbc70,
            0x289b7ec6, 0xeaa127fa, 0xd4ef3085, 0x04881d05,
            0xd9d4d039, 0xe6db99e5, 0x1fa27cf8, 0xc4ac5665,
            0xf4292244, 0x432aff97, 0xab9423a7, 0xfc93a039,
            0x655b59c3, 0x8f0ccc92, 0xffeff47d, 0x85845dd1,
            0x6fa87e4f, 0xfe2ce6e0, 0xa3014314, 0x4e0811a1,
            0xf7537e82, 0xbd3af235, 0x2ad7d2bb, 0xeb86d391,
        };

        private static readonly int[] s_shifts =
        {
            7, 12, 17, 22,
            5, 9, 14, 20,
            4, 11, 16, 23,
            6, 10, 15, 21,
        };

        /// <summary>
        /// _state is the running chaining value, and _words is scratch space for the current block.
        /// _block holds the 0 to 63 bytes not yet compressed between HashCore calls, with
        /// _blockLength counting them.
        /// </summary>
        private readonly uint[] _state = new uint[4];
        private readonly uint[] _words = new uint[16];
        private readonly byte[] _block = new byte[64];
        private int _blockLength;
        private long _totalLength;

        public MyMD5()
        {
            // This makes HashSize report 128 bits, which is the 16 bytes HashFinal returns.
            HashSizeValue = 128;
            Initialize();
        }

        public override void Initialize()
        {
            _state[0] = 0x67452301;
            _state[1] = 0xefcdab89;
            _state[2] = 0x98badcfe;
            _state[3] = 0x10325476;
            _blockLength = 0;
            _totalLength = 0;
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            _totalLength += cbSize;
            while (cbSize > 0)
            {
                // This copies only as much as fits in the current block. With 60 bytes buffered
                // and 10 arriving, 4 are copied and the block is processed, then the next pass
                // copies the remaining 6.
                int count = Math.Min(64 - _blockLength, cbSize);
                Buffer.BlockCopy(array, ibStart, _block, _blockLength, count);
                _blockLength += count;
                ibStart += count;
                cbSize -= count;
                if (64 == _blockLength)
                {
                    ProcessBlock();
                    _blockLength = 0;
                }
            }
        }

        protected override byte[] HashFinal()
        {
            // Padding is a 0x80 byte, then zeros up to 56 bytes into a block, then the message
            // length in bits as a little-endian 64-bit number.
            long bitLength = _totalLength * 8;
            // The 0x80 byte needs 1 byte and the length needs 8, so a buffer holding 56 or more
            // bytes spills into a second block. With 3 bytes buffered the padding is 61 bytes,
            // totalling 64; with 60 buffered it is 68 bytes, totalling 128. The bit length is read
            // before this call because HashCore also adds the padding bytes to _totalLength.
            byte[] padding = new byte[(_blockLength < 56 ? 56 : 120) - _blockLength + 8];
            padding[0] = 0x80;
            for (int i = 0; i < 8; i++)
            {
                padding[padding.Length - 8 + i] = (byte)(bitLength >> (8 * i));
            }
            HashCore(padding, 0, padding.Length);

            byte[] hash = new byte[16];
            for (int i = 0; i < 16; i++)
            {
                // Each state word is read out little-endian: hash[0] to hash[3] are _state[0] from
                // its low byte up.
                hash[i] = (byte)(_state[i / 4] >> (8 * (i % 4)));
            }
            return hash;
        }

        private void ProcessBlock()
        {
            for (int i = 0; i < 16; i++)
            {
                // Each block is read as sixteen little-endian words.
                _words[i] = (uint)(_block[i * 4] | _block[i * 4 + 1] << 8 | _block[i * 4 + 2] << 16 | _block[i * 4 + 3] << 24);
            }

            uint a = _state[0];
            uint b = _state[1];
            uint c = _state[2];
            uint d = _state[3];

            for (int i = 0; i < 64; i++)
            {
                uint f;
                int g;
                // The four rounds of 16 steps each use their own mixing function and word order.
                // For example, step 16 reads word 1, step 32 reads word 5 and step 48 reads word
                // 0.
                if (i < 16)
                {
                    f = (b & c) | (~b & d);
                    g = i;
                }
                else if (i < 32)
                {
                    f = (d & b) | (~d & c);
                    g = (5 * i + 1) % 16;
                }
                else if (i < 48)
                {
                    f = b ^ c ^ d;
                    g = (3 * i + 5) % 16;
                }
                else
                {
                    f = c ^ (b | ~d);
                    g = (7 * i) % 16;
                }

                // The overflow in this sum and in the state additions below is meant to wrap
                // modulo 2^32, which relies on C#'s default unchecked arithmetic.
                uint sum = a + f + s_sines[i] + _words[g];
                int shift = s_shifts[(i / 16) * 4 + i % 4];
                a = d;
                d = c;
                c = b;
                // The sum is rotated left by shift bits; shifts run from 4 to 23, so neither shift
                // expression reaches 32.
                b = b + ((sum << shift) | (sum >> (32 - shift)));
            }

            _state[0] += a;
            _state[1] += b;
            _state[2] += c;
            _state[3] += d;
        }
    }
}
