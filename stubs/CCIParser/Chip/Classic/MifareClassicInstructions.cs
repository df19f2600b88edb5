// Stand-in for the MIFARE Classic and Plus layout model of the outside CCIParser library that no
// registry serves.
using System.Collections.Generic;
using CCIParser.Chip.MagnaCarta;
using CCIParser.Data;

namespace CCIParser.Chip.Classic
{
    public enum MifareClassicCardSize
    {
        OneK,
        FourK
    }

    public class MifareClassicPlusInstructions
    {
        public IDictionary<int, Sector> Sectors { get; } = new Dictionary<int, Sector>();
        public MadSettings Mad { get; set; }
        public MifareClassicCardSize CardSize { get; set; }
    }

    public class MifareClassicInstructions : MifareClassicPlusInstructions, IEncodingInstructions
    {
        public MagnaCartaSettings MagnaCartaData { get; set; }
    }

    /// <summary>
    /// The sectors a MagnaCarta record fills, from StartSector on.
    /// </summary>
    public class MagnaCartaSettings
    {
        public MM10 MM10Data { get; set; }
        public int StartSector { get; set; }
        public int SectorCount { get; set; }
    }

    /// <summary>
    /// The MIFARE application directory: Keys holds the key record of sector 0, then of sector 16.
    /// </summary>
    public class MadSettings
    {
        public IList<MadSector> MadSectors { get; } = new List<MadSector>();
        public IList<SectorAccessSettings> Keys { get; } = new List<SectorAccessSettings>();
        public bool IsMultiApplicationsCard { get; set; }
    }

    public class MadSector
    {
        public int PreferredSectorNumber { get; set; }
        public Sector Sector { get; set; }

        /// <summary>
        /// The two directory bytes in hex, in card order.
        /// </summary>
        public string AID { get; set; }

        public bool IsCardPublisher { get; set; }
    }

    public class Sector
    {
        public SectorAccessSettings AccessSettings { get; set; }
        public DataElementCollection DataElements { get; } = new DataElementCollection();
    }

    public enum SectorBlockAccess
    {
        Never,
        NonMacAuthKeyA,
        NonMacAuthKeyB,
        KeyAB,
        AlwaysWithMacKeyA,
        AlwaysWithMacAnyKey,
        AlwaysWithMacKeyB,
        AlwaysWithMacNoKey
    }

    public enum SectorTrailerAccess
    {
        Never,
        NonMacAuthKeyA,
        NonMacAuthKeyB,
        KeyAB,
        AlwaysWithMacKeyA,
        AlwaysWithMacAnyKey,
        AlwaysWithMacKeyB,
        AlwaysWithMacNoKey
    }

    /// <summary>
    /// Keys and general purpose byte are hex text. BlockAccessSettings and PlainCommunications are
    /// keyed by block group (0 to 2, and 3 for the trailer's plain-communication flag).
    /// </summary>
    public class SectorAccessSettings
    {
        public string KeyA { get; set; }
        public string KeyB { get; set; }
        public IDictionary<int, SectorBlockAccess> BlockAccessSettings { get; } = new Dictionary<int, SectorBlockAccess>();
        public SectorTrailerAccess TrailerAccessSettings { get; set; }
        public string GeneralPurposeByte { get; set; }
        public IDictionary<int, bool> PlainCommunications { get; } = new Dictionary<int, bool>();

        /// <summary>
        /// Groups 0 to 2 from BlockAccessSettings, group 3 from TrailerAccessSettings: Never gives
        /// None, a key A access gives A, a key B access gives B, any other access gives AB.
        /// </summary>
        public SectorKeyName GetWriteKeyName(int blockGroup)
        {
            var access = blockGroup == 3 ? TrailerAccessSettings.ToString() : BlockAccessSettings[blockGroup].ToString();
            if (access == "Never")
            {
                return SectorKeyName.None;
            }

            return access.EndsWith("KeyA") ? SectorKeyName.A : access.EndsWith("KeyB") ? SectorKeyName.B : SectorKeyName.AB;
        }

        /// <summary>
        /// A gives KeyA, B gives KeyB; any other name gives the key named by keyForOthers.
        /// </summary>
        public string GetKey(SectorKeyName keyName, SectorKeyName keyForOthers = SectorKeyName.B)
        {
            var name = keyName == SectorKeyName.A || keyName == SectorKeyName.B ? keyName : keyForOthers;
            return name == SectorKeyName.A ? KeyA : KeyB;
        }
    }
}
