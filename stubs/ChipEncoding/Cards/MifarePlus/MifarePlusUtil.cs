// Stand-in for ChipEncoding.Cards.MifarePlus.MifarePlusUtil, part of the outside ChipEncoding library
// that no registry serves: builds MIFARE Plus security level 3 sector trailers.
using System.Linq;
using static ChipEncoding.Cards.MifareUtil;

namespace ChipEncoding.Cards.MifarePlus
{
    public static class MifarePlusUtil
    {
        public class SectorAccessConfiguration
        {
            public BlockAccessCondition[] BlockAccessConditions { get; } = new BlockAccessCondition[3];
            public TrailerAccessCondition TrailerAccessCondition { get; set; }
            public bool[] PlainCommunications { get; } = new bool[4];
            public byte GeneralPurposeByte { get; set; }
        }

        public static byte[] GetSectorTrailerData(SectorAccessConfiguration configuration)
        {
            var plain = configuration.PlainCommunications;
            return GetSectorTrailerData(
                configuration.BlockAccessConditions[0],
                configuration.BlockAccessConditions[1],
                configuration.BlockAccessConditions[2],
                configuration.TrailerAccessCondition,
                configuration.GeneralPurposeByte,
                plain[0], plain[1], plain[2], plain[3]);
        }

        /// <summary>
        /// Byte 5 holds one plain-communication bit per block (bit 0 for block 0, bit 3 for the
        /// trailer), bytes 6 to 8 the access bytes, byte 9 the general purpose byte; keys are not
        /// part of a level 3 trailer, so the other bytes are zero.
        /// </summary>
        public static byte[] GetSectorTrailerData(
            BlockAccessCondition block0,
            BlockAccessCondition block1,
            BlockAccessCondition block2,
            TrailerAccessCondition trailer,
            byte generalPurposeByte,
            bool plainBlock0,
            bool plainBlock1,
            bool plainBlock2,
            bool plainTrailer)
        {
            var plainCommunication = Util.BitsToByte(false, false, false, false, plainTrailer, plainBlock2, plainBlock1, plainBlock0);
            var accessBytes = GetAccessBytes(new[] { (int)block0, (int)block1, (int)block2, (int)trailer });
            return new byte[5].Concat(new[] { plainCommunication }).Concat(accessBytes).Concat(new[] { generalPurposeByte }).Concat(new byte[6]).ToArray();
        }
    }
}
