// Stand-in for ChipEncoding.Cards.MifareUtil, part of the outside ChipEncoding library that no
// registry serves: MIFARE access conditions and their access bits (trailer bytes 6 to 8).
using System.Linq;

namespace ChipEncoding.Cards
{
    public static class MifareUtil
    {
        /// <summary>
        /// Each value is the 3-bit access code C1C2C3 of a data block; aliases share a code.
        /// </summary>
        public enum BlockAccessCondition
        {
            Key_AB = 0b000,
            ReadKeyABWriteKeyAB = Key_AB,
            Key_A = 0b001,
            MAC_KeyA = 0b010,
            MAC_AnyKey = 0b011,
            Key_B = 0b100,
            MAC_KeyAB = 0b101,
            Always = 0b110,
            Never = 0b111
        }

        /// <summary>
        /// Each value is the 3-bit access code C1C2C3 of the sector trailer; aliases share a code.
        /// </summary>
        public enum TrailerAccessCondition
        {
            MAC_KeyA = 0b000,
            Key_A = 0b001,
            ReadKeyAWriteKeyA = Key_A,
            MAC_AnyKey = 0b010,
            Key_B = 0b011,
            ReadKeyABWriteKeyB = Key_B,
            MAC_KeyAB = 0b100,
            Key_AB = 0b101,
            ReadKeyAWriteKeyB = Key_AB,
            Always = 0b110,
            Never = 0b111
        }

        public static BlockAccessCondition GetBlockAccessCondition(byte[] sectorTrailer, int blockIndex)
        {
            return (BlockAccessCondition)GetAccessCode(sectorTrailer, blockIndex);
        }

        public static TrailerAccessCondition GetTrailerAccessCondition(byte[] sectorTrailer)
        {
            return (TrailerAccessCondition)GetAccessCode(sectorTrailer, 3);
        }

        /// <summary>
        /// Lays the four codes (blocks 0 to 2, then the trailer) into the three access bytes:
        /// ~C2 ~C1, C1 ~C3, C3 C2, one bit per block in each nibble.
        /// </summary>
        internal static byte[] GetAccessBytes(int[] accessCodes)
        {
            int c1 = 0, c2 = 0, c3 = 0;
            for (var i = 0; i < 4; i++)
            {
                c1 |= (accessCodes[i] >> 2 & 1) << i;
                c2 |= (accessCodes[i] >> 1 & 1) << i;
                c3 |= (accessCodes[i] & 1) << i;
            }

            return new[] { (byte)((~c2 & 0xF) << 4 | (~c1 & 0xF)), (byte)(c1 << 4 | (~c3 & 0xF)), (byte)(c3 << 4 | c2) };
        }

        /// <summary>
        /// The blocks of a factory card by sector, the last block being the trailer: sectors below
        /// 32 have 4 blocks, later ones 16. Blocks are zero and trailers FF..FF FF 07 80 69 FF..FF.
        /// </summary>
        internal static byte[][][] NewFactorySectors(int sectorCount)
        {
            var sectors = Enumerable.Range(0, sectorCount)
                .Select(sector => Enumerable.Range(0, sector < 32 ? 4 : 16).Select(_ => new byte[16]).ToArray())
                .ToArray();
            foreach (var blocks in sectors)
            {
                blocks[blocks.Length - 1] = "FFFFFFFFFFFFFF078069FFFFFFFFFFFF".HexStringToByteArray();
            }

            return sectors;
        }

        /// <summary>
        /// Writes the data, padded with zeros to a whole block, when the sector's access bits let
        /// key A or key B write that block (datasheet tables). Block 0 of sector 0 is read-only,
        /// and a trailer with inconsistent access bits is refused.
        /// </summary>
        internal static bool TryWriteBlock(byte[][][] sectors, int sectorNumber, int blockNumber, byte[] data, bool withKeyB)
        {
            var blocks = sectors[sectorNumber];
            var isTrailer = blockNumber == blocks.Length - 1;
            var index = isTrailer ? 3 : blocks.Length == 4 ? blockNumber : blockNumber / 5;
            var block = data.Concat(new byte[16 - data.Length]).ToArray();
            if ((sectorNumber == 0 && blockNumber == 0)
                || (isTrailer ? TrailerWriters : BlockWriters)[GetAccessCode(blocks.Last(), index)].IndexOf(withKeyB ? 'B' : 'A') < 0
                || (isTrailer && !HasConsistentAccessBits(block)))
            {
                return false;
            }

            blocks[blockNumber] = block;
            return true;
        }

        /// <summary>
        /// Whether key A or key B may write the sector's keys under these access bits.
        /// </summary>
        internal static bool MayWriteKeys(byte[] sectorTrailer, bool withKeyB)
        {
            return KeyWriters[GetAccessCode(sectorTrailer, 3)].IndexOf(withKeyB ? 'B' : 'A') >= 0;
        }

        private static readonly string[] BlockWriters = { "AB", "", "", "B", "B", "", "B", "" };
        private static readonly string[] TrailerWriters = { "", "A", "", "B", "", "B", "", "" };
        private static readonly string[] KeyWriters = { "A", "A", "", "B", "B", "", "", "" };

        /// <summary>
        /// Each access byte nibble must be the inverse of its copy.
        /// </summary>
        private static bool HasConsistentAccessBits(byte[] sectorTrailer)
        {
            return (byte)~sectorTrailer[6] == (byte)((sectorTrailer[8] & 0x0F) << 4 | sectorTrailer[7] >> 4)
                && (byte)~(sectorTrailer[7] & 0x0F) == (byte)(0xF0 | sectorTrailer[8] >> 4);
        }

        private static int GetAccessCode(byte[] sectorTrailer, int index)
        {
            var c1 = sectorTrailer[7] >> 4;
            var c2 = sectorTrailer[8];
            var c3 = sectorTrailer[8] >> 4;
            return (c1 >> index & 1) << 2 | (c2 >> index & 1) << 1 | (c3 >> index & 1);
        }
    }
}
