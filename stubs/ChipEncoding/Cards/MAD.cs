// Stand-in for ChipEncoding.Cards.MAD, part of the outside ChipEncoding library that no registry
// serves: the MIFARE application directory CRC.
using System.Collections.Generic;

namespace ChipEncoding.Cards
{
    public static class MAD
    {
        /// <summary>
        /// CRC-8 with polynomial 0x1D and preset 0xC7, no final xor.
        /// </summary>
        public static byte Crc8(IEnumerable<byte> data)
        {
            var crc = 0xC7;
            foreach (var b in data)
            {
                crc ^= b;
                for (var bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x80) != 0 ? (crc << 1) ^ 0x1D : crc << 1;
                }
            }

            return (byte)crc;
        }
    }
}
