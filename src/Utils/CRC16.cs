/*
 * Computes a reflected, table-driven CRC-16 with polynomial 0xA001, the bit-reversed form of
 * 0x8005; the static constructor fills the 256-entry table before the first Checksum call.
 */
using System;
using System.Linq;

namespace Utils
{
    public static class CRC16
    {
        const ushort polynomial = 0xA001;
        static readonly ushort[] table = new ushort[256];

        public static ushort Checksum(byte initialChecksum, byte[] val, int ofs = 0, int size = 0)
        {
            ushort crc = initialChecksum;
            // A size of 0 means to the end of val; otherwise the end is clamped to the array, e.g.
            // length 10, ofs 2, size 5 covers indexes 2 to 6. A negative ofs starts at 0.
            int total = (size == 0) ? val.Length : Math.Min(val.Length, ofs + size);
            for (int i = Math.Max(ofs, 0); i < total; ++i)
            {
                byte index = (byte)(crc ^ val[i]);
                crc = (ushort)((crc >> 8) ^ table[index]);
            }
            return crc;
        }

        static CRC16()
        {
            ushort value;
            ushort temp;
            for (ushort i = 0; i < table.Length; ++i)
            {
                value = 0;
                temp = i;
                for (byte j = 0; j < 8; ++j)
                {
                    if (((value ^ temp) & 0x0001) != 0)
                    {
                        value = (ushort)((value >> 1) ^ polynomial);
                    }
                    else
                    {
                        value >>= 1;
                    }
                    temp >>= 1;
                }
                table[i] = value;
            }
        }
    }
}
