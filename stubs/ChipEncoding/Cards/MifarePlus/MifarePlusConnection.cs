// Stand-in for the MIFARE Plus card connection of the outside ChipEncoding library that no registry
// serves.
using System;
using System.Collections.Generic;
using System.Linq;
using ChipEncoding.CardReaders;

namespace ChipEncoding.Cards.MifarePlus
{
    public enum SecurityLevel
    {
        Level0,
        Level1,
        Level3
    }

    public enum SectorKeyType
    {
        KeyA,
        KeyB
    }

    public enum SpecialKeyType
    {
        Master,
        Configuration,
        Level2Switch,
        Level3Switch
    }

    /// <summary>
    /// The MIFARE Plus status codes.
    /// </summary>
    public enum MifarePlusResponseCode
    {
        Success = 0x90,
        AuthenticationError = 0x06,
        InvalidBlockNumber = 0x09,
        ConditionsOfUseNotSatisfied = 0x0B,
        LengthError = 0x0C
    }

    public interface IMifarePlusConnection
    {
        bool CanWriteLevel2SwitchKey { get; }
        SecurityLevel DetectSecurityLevel(byte[] masterKey);
        MifarePlusResponseCode AuthenticateAES(int sectorNumber, SectorKeyType keyType, byte[] key);
        MifarePlusResponseCode AuthenticateAES(SpecialKeyType keyType, byte[] key);
        MifarePlusResponseCode WriteSectorKey(int sectorNumber, SectorKeyType keyType, byte[] key);
        MifarePlusResponseCode WriteSpecialKey(SpecialKeyType keyType, byte[] key);
        MifarePlusResponseCode WriteBlock(int sectorNumber, int blockNumber, byte[] data);
        MifarePlusConnection.BlockResponse ReadBlock(int sectorNumber, int blockNumber, int blockCount);
        MifarePlusResponseCode WritePersonalizationSpecialKey(SpecialKeyType keyType, byte[] key);
        MifarePlusResponseCode WritePersonalizationBlock(int sectorNumber, int blockNumber, byte[] data);
        MifarePlusResponseCode CommitPersonalization();
    }

    public class MifarePlusConnection : IMifarePlusConnection
    {
        /// <summary>
        /// The AES key a factory card holds in every sector and special key.
        /// </summary>
        public static IEnumerable<byte[]> KnownDefaultKeys => new[] { Enumerable.Repeat((byte)0xFF, 16).ToArray() };

        /// <summary>
        /// The public MAD key A, A0 to A7 twice.
        /// </summary>
        public static byte[] PublicMADSectorKey => new byte[] { 0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5, 0xA6, 0xA7, 0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5, 0xA6, 0xA7 };

        public class BlockResponse
        {
            public MifarePlusResponseCode Status { get; }
            public byte[] Data { get; }

            public BlockResponse(MifarePlusResponseCode status, byte[] data = null)
            {
                Status = status;
                Data = data;
            }

            public override string ToString() => Status.ToString();
        }

        private readonly SimulatedReaderBase _reader;

        internal MifarePlusConnection(SimulatedReaderBase reader)
        {
            _reader = reader;
        }

        private SimulatedMifarePlusCard Card => _reader.ConnectedCard<SimulatedMifarePlusCard>();

        public bool CanWriteLevel2SwitchKey => Card.SupportsLevel2;

        public SecurityLevel DetectSecurityLevel(byte[] masterKey) => Card.SecurityLevel;

        /// <summary>
        /// At level 3 the sector key must match; a failure ends any earlier authentication.
        /// </summary>
        public MifarePlusResponseCode AuthenticateAES(int sectorNumber, SectorKeyType keyType, byte[] key)
        {
            var card = Card;
            card.EndSession();
            if (card.SecurityLevel != SecurityLevel.Level3)
            {
                return MifarePlusResponseCode.ConditionsOfUseNotSatisfied;
            }

            if (sectorNumber < 0 || sectorNumber >= card.Sectors.Length)
            {
                return MifarePlusResponseCode.InvalidBlockNumber;
            }

            if (!card.SectorKeys[sectorNumber][(int)keyType].SequenceEqual(key))
            {
                return MifarePlusResponseCode.AuthenticationError;
            }

            card.AuthenticatedSector = (sectorNumber, keyType);
            return MifarePlusResponseCode.Success;
        }

        /// <summary>
        /// At level 3 the special key must match. At level 1, after the switch to ISO 14443-4, the
        /// level 3 switch key raises the card to level 3.
        /// </summary>
        public MifarePlusResponseCode AuthenticateAES(SpecialKeyType keyType, byte[] key)
        {
            var card = Card;
            card.EndSession();
            var switchesLevel = card.SecurityLevel == SecurityLevel.Level1 && card.IsIsoProtocol && keyType == SpecialKeyType.Level3Switch;
            if (card.SecurityLevel != SecurityLevel.Level3 && !switchesLevel)
            {
                return MifarePlusResponseCode.ConditionsOfUseNotSatisfied;
            }

            if (!card.SpecialKeys.TryGetValue(keyType, out var cardKey) || !cardKey.SequenceEqual(key))
            {
                return MifarePlusResponseCode.AuthenticationError;
            }

            if (switchesLevel)
            {
                card.SecurityLevel = SecurityLevel.Level3;
            }
            else
            {
                card.AuthenticatedSpecialKey = keyType;
            }

            return MifarePlusResponseCode.Success;
        }

        /// <summary>
        /// Needs the sector authenticated with a key the trailer lets write keys; keys are 16 bytes.
        /// </summary>
        public MifarePlusResponseCode WriteSectorKey(int sectorNumber, SectorKeyType keyType, byte[] key)
        {
            var card = Card;
            var status = card.Check(sectorNumber, 0, key.Length == 16 ? 1 : 0, 1);
            if (status == MifarePlusResponseCode.Success)
            {
                if (!MifareUtil.MayWriteKeys(card.Sectors[sectorNumber].Last(), card.AuthenticatedSector.Value.KeyType == SectorKeyType.KeyB))
                {
                    return MifarePlusResponseCode.ConditionsOfUseNotSatisfied;
                }

                card.SectorKeys[sectorNumber][(int)keyType] = key;
            }

            return status;
        }

        /// <summary>
        /// Needs the sector authenticated with a key the access bits let write the block; shorter
        /// data is padded with zeros. Block 0 of sector 0 is read-only.
        /// </summary>
        public MifarePlusResponseCode WriteBlock(int sectorNumber, int blockNumber, byte[] data)
        {
            var card = Card;
            var status = card.Check(sectorNumber, blockNumber, data.Length, 16);
            if (status != MifarePlusResponseCode.Success)
            {
                return status;
            }

            return MifareUtil.TryWriteBlock(card.Sectors, sectorNumber, blockNumber, data, card.AuthenticatedSector.Value.KeyType == SectorKeyType.KeyB)
                ? status
                : MifarePlusResponseCode.ConditionsOfUseNotSatisfied;
        }

        public BlockResponse ReadBlock(int sectorNumber, int blockNumber, int blockCount)
        {
            var card = Card;
            var status = card.Check(sectorNumber, blockNumber + blockCount - 1, blockCount, 16);
            return status != MifarePlusResponseCode.Success
                ? new BlockResponse(status)
                : new BlockResponse(status, card.Sectors[sectorNumber].Skip(blockNumber).Take(blockCount).SelectMany(block => block).ToArray());
        }

        /// <summary>
        /// At level 3, with that special key authenticated.
        /// </summary>
        public MifarePlusResponseCode WriteSpecialKey(SpecialKeyType keyType, byte[] key)
        {
            var card = Card;
            if (card.SecurityLevel != SecurityLevel.Level3 || card.AuthenticatedSpecialKey != keyType)
            {
                return MifarePlusResponseCode.ConditionsOfUseNotSatisfied;
            }

            if (key.Length != 16)
            {
                return MifarePlusResponseCode.LengthError;
            }

            card.SpecialKeys[keyType] = key;
            return MifarePlusResponseCode.Success;
        }

        public MifarePlusResponseCode WritePersonalizationSpecialKey(SpecialKeyType keyType, byte[] key)
        {
            var card = Card;
            if (card.SecurityLevel != SecurityLevel.Level0 || (keyType == SpecialKeyType.Level2Switch && !card.SupportsLevel2))
            {
                return MifarePlusResponseCode.ConditionsOfUseNotSatisfied;
            }

            if (key.Length != 16)
            {
                return MifarePlusResponseCode.LengthError;
            }

            card.PendingSpecialKeys[keyType] = key;
            return MifarePlusResponseCode.Success;
        }

        public MifarePlusResponseCode WritePersonalizationBlock(int sectorNumber, int blockNumber, byte[] data)
        {
            var card = Card;
            if (card.SecurityLevel != SecurityLevel.Level0)
            {
                return MifarePlusResponseCode.ConditionsOfUseNotSatisfied;
            }

            if (sectorNumber < 0 || sectorNumber >= card.Sectors.Length || blockNumber < 0 || blockNumber >= card.Sectors[sectorNumber].Length)
            {
                return MifarePlusResponseCode.InvalidBlockNumber;
            }

            if (data.Length > 16)
            {
                return MifarePlusResponseCode.LengthError;
            }

            card.PendingBlocks[(sectorNumber, blockNumber)] = data.Concat(new byte[16 - data.Length]).ToArray();
            return MifarePlusResponseCode.Success;
        }

        /// <summary>
        /// Needs the master, configuration and level 3 switch keys (and the level 2 switch key on a
        /// card with level 2); the card is at level 1 after the next reset.
        /// </summary>
        public MifarePlusResponseCode CommitPersonalization()
        {
            var card = Card;
            var required = new[] { SpecialKeyType.Master, SpecialKeyType.Configuration, SpecialKeyType.Level3Switch }
                .Concat(card.SupportsLevel2 ? new[] { SpecialKeyType.Level2Switch } : new SpecialKeyType[0]);
            if (card.SecurityLevel != SecurityLevel.Level0 || !required.All(card.PendingSpecialKeys.ContainsKey))
            {
                return MifarePlusResponseCode.ConditionsOfUseNotSatisfied;
            }

            foreach (var pair in card.PendingSpecialKeys)
            {
                card.SpecialKeys[pair.Key] = pair.Value;
            }

            foreach (var pair in card.PendingBlocks)
            {
                card.Sectors[pair.Key.Sector][pair.Key.Block] = pair.Value;
            }

            card.IsPersonalizationCommitted = true;
            return MifarePlusResponseCode.Success;
        }
    }
}
