using System;

namespace Utils
{
    /// <summary>
    /// Table-driven CRC-8 using the reflected polynomial, processed LSB-first like CRC16.
    /// </summary>
    public class CRC8
    {
        /// <summary>
        /// Reflected polynomials: 0x8C is 0x31 bit-reversed (CRC-8/MAXIM, Dallas 1-Wire).
        /// </summary>
        public enum POLY : byte
        {
            CRC8_DALLAS_MAXIM = 0x8C,
        }

        readonly byte[] table = new byte[256];

        public CRC8(POLY polynomial)
        {
            for (int i = 0; i < table.Length; ++i)
            {
                byte value = (byte)i;
                for (byte j = 0; j < 8; ++j)
                {
                    value = (value & 0x01) != 0 ? (byte)((value >> 1) ^ (byte)polynomial) : (byte)(value >> 1);
                }
                table[i] = value;
            }
        }

        public byte Checksum(byte initialChecksum, byte[] val)
        {
            byte crc = initialChecksum;
            foreach (byte b in val)
            {
                crc = table[crc ^ b];
            }
            return crc;
        }
    }
}
