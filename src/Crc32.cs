using System.Security.Cryptography;

namespace TelveLia
{
    // Standard CRC-32 (polynomial 0xEDB88320) as a hash of 4 bytes, most significant first.
    public class Crc32 : HashAlgorithm
    {
        private static readonly uint[] Table = new uint[256];
        private uint crc = 0xFFFFFFFF;

        static Crc32()
        {
            for (uint i = 0; i < 256; i++)
            {
                uint value = i;
                for (int j = 0; j < 8; j++)
                {
                    value = (value >> 1) ^ ((value & 1) != 0 ? 0xEDB88320 : 0);
                }
                Table[i] = value;
            }
        }

        public Crc32()
        {
            HashSizeValue = 32;
        }

        public override void Initialize()
        {
            crc = 0xFFFFFFFF;
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            for (int i = ibStart; i < ibStart + cbSize; i++)
            {
                crc = (crc >> 8) ^ Table[(crc & 0xFF) ^ array[i]];
            }
        }

        protected override byte[] HashFinal()
        {
            uint value = ~crc;
            return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }
    }
}
