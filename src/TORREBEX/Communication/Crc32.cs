/*
 * Computes the standard reflected CRC-32 through the HashAlgorithm pattern. A 256-entry table
 * built once for the type drives a byte-at-a-time update in HashCore. Initialize sets the running
 * value to all ones, and the constructor calls it so that a new instance starts there. HashFinal
 * inverts the running value and emits it as four bytes, most significant first.
 */
using System.Security.Cryptography;

namespace TORREBEX.Communication
{
    /// <summary>
    /// CRC-32 (polynomial 0xEDB88320) as a HashAlgorithm; the hash is the value's four bytes, most
    /// significant first.
    /// </summary>
    public sealed class Crc32 : HashAlgorithm
    {
        /// <summary>
        /// The table is static and shared by all instances. Entry i is the CRC remainder of the
        /// single byte i under the reflected polynomial.
        /// </summary>
        private static readonly uint[] table = CreateTable();
        private uint crc;

        public Crc32()
        {
            HashSizeValue = 32;
            Initialize();
        }

        public override void Initialize()
        {
            // Starting from 0xFFFFFFFF means an empty input hashes to ~0xFFFFFFFF = 0, giving the
            // bytes 00 00 00 00.
            crc = 0xFFFFFFFF;
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            for (int i = ibStart; i < ibStart + cbSize; i++)
            {
                // Each byte selects a table entry using the low eight bits of (crc ^ byte), and
                // the rest of the register shifts right by eight. Input that arrives in several
                // HashCore calls therefore gives the same result as the same input in one call.
                crc = table[(crc ^ array[i]) & 0xFF] ^ (crc >> 8);
            }
        }

        protected override byte[] HashFinal()
        {
            uint value = ~crc;
            // The standard check input "123456789" gives 0xCBF43926, which is emitted as CB F4 39
            // 26.
            return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        private static uint[] CreateTable()
        {
            uint[] result = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                {
                    // Eight right shifts are applied, and the polynomial is XORed in whenever the
                    // bit shifted out is 1. This is the reflected (LSB-first) form that matches
                    // the right shift in HashCore.
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                }
                result[i] = c;
            }
            return result;
        }
    }
}
