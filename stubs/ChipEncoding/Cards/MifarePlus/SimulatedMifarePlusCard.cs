// Stand-in for a MIFARE Plus card, a device, which is not rebuilt: the card's state, which
// MifarePlusConnection and the reader stand-in apply the chip's rules to.
using System.Collections.Generic;
using System.Linq;
using ChipEncoding.CardReaders;

namespace ChipEncoding.Cards.MifarePlus
{
    /// <summary>
    /// A 4K card (32 sectors of 4 blocks, then 8 of 16; the last block is the trailer) with AES
    /// sector keys A and B and the special keys. A factory card is at level 0 with every key
    /// MifarePlusConnection.KnownDefaultKeys gives, zero blocks and trailers FF..FF FF 07 80 69 FF..FF.
    /// </summary>
    public class SimulatedMifarePlusCard : SimulatedCard
    {
        public SecurityLevel SecurityLevel { get; set; }
        public bool SupportsLevel2 { get; }
        public Dictionary<SpecialKeyType, byte[]> SpecialKeys { get; }
        public byte[][][] SectorKeys { get; }
        public byte[][][] Sectors { get; }

        internal bool IsPersonalizationCommitted { get; set; }
        internal Dictionary<SpecialKeyType, byte[]> PendingSpecialKeys { get; } = new Dictionary<SpecialKeyType, byte[]>();
        internal Dictionary<(int Sector, int Block), byte[]> PendingBlocks { get; } = new Dictionary<(int, int), byte[]>();
        internal bool IsIsoProtocol { get; set; }
        internal (int Sector, SectorKeyType KeyType)? AuthenticatedSector { get; set; }
        internal SpecialKeyType? AuthenticatedSpecialKey { get; set; }

        public SimulatedMifarePlusCard(byte[] uid, SecurityLevel securityLevel = SecurityLevel.Level0, bool supportsLevel2 = false) : base(uid)
        {
            SecurityLevel = securityLevel;
            SupportsLevel2 = supportsLevel2;
            var defaultKey = MifarePlusConnection.KnownDefaultKeys.First();
            SpecialKeys = new[] { SpecialKeyType.Master, SpecialKeyType.Configuration, SpecialKeyType.Level2Switch, SpecialKeyType.Level3Switch }.ToDictionary(type => type, _ => defaultKey);
            SectorKeys = Enumerable.Range(0, 40).Select(_ => new[] { defaultKey, defaultKey }).ToArray();
            Sectors = MifareUtil.NewFactorySectors(40);
        }

        /// <summary>
        /// A level 3 command on a block of an authenticated sector, with a length in 1..maxLength.
        /// </summary>
        internal MifarePlusResponseCode Check(int sectorNumber, int blockNumber, int length, int maxLength)
        {
            if (SecurityLevel != SecurityLevel.Level3 || AuthenticatedSector?.Sector != sectorNumber)
            {
                return MifarePlusResponseCode.ConditionsOfUseNotSatisfied;
            }

            if (blockNumber < 0 || blockNumber >= Sectors[sectorNumber].Length)
            {
                return MifarePlusResponseCode.InvalidBlockNumber;
            }

            return length < 1 || length > maxLength ? MifarePlusResponseCode.LengthError : MifarePlusResponseCode.Success;
        }

        /// <summary>
        /// A reset leaves a committed level 0 card at level 1, and drops the protocol switch; the
        /// reader ends the session.
        /// </summary>
        internal void Reset()
        {
            IsIsoProtocol = false;
            if (SecurityLevel == SecurityLevel.Level0 && IsPersonalizationCommitted)
            {
                SecurityLevel = SecurityLevel.Level1;
            }
        }

        protected internal override void EndSession()
        {
            AuthenticatedSector = null;
            AuthenticatedSpecialKey = null;
        }
    }
}
