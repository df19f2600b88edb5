// Stand-in for ChipEncoding.Cards.MifareClassic.MifareClassicUtil, part of the outside ChipEncoding
// library that no registry serves: builds MIFARE Classic sector trailers.
using System.Linq;
using static ChipEncoding.Cards.MifareUtil;

namespace ChipEncoding.Cards.MifareClassic
{
    public static class MifareClassicUtil
    {
        public class SectorAccessConfiguration
        {
            public byte[] KeyA { get; set; }
            public byte[] KeyB { get; set; }
            public BlockAccessCondition[] BlockAccessConditions { get; } = new BlockAccessCondition[3];
            public TrailerAccessCondition TrailerAccessCondition { get; set; }
            public byte GeneralPurposeByte { get; set; }
        }

        public static byte[] GetSectorTrailerData(SectorAccessConfiguration configuration)
        {
            return GetSectorTrailerData(
                configuration.KeyA,
                configuration.KeyB,
                configuration.BlockAccessConditions[0],
                configuration.BlockAccessConditions[1],
                configuration.BlockAccessConditions[2],
                configuration.TrailerAccessCondition,
                configuration.GeneralPurposeByte);
        }

        /// <summary>
        /// Key A (6 bytes), the access bytes (3), the general purpose byte, key B (6 bytes).
        /// </summary>
        public static byte[] GetSectorTrailerData(
            byte[] keyA,
            byte[] keyB,
            BlockAccessCondition block0,
            BlockAccessCondition block1,
            BlockAccessCondition block2,
            TrailerAccessCondition trailer,
            byte generalPurposeByte)
        {
            var accessBytes = GetAccessBytes(new[] { (int)block0, (int)block1, (int)block2, (int)trailer });
            return keyA.Concat(accessBytes).Concat(new[] { generalPurposeByte }).Concat(keyB).ToArray();
        }
    }
}
