/*
 * Encodes a MIFARE Plus card through a PC/SC reader from parsed chip instructions and a data
 * dictionary. DoEncodeCard detects the card's security level with the master key from the
 * instructions and takes one of two paths. On a level 0 card it stages the special keys and sector
 * data, commits them, resets the reader and switches the card to level 3 if needed. It then writes
 * the sector keys, access bits and MAD using whichever known default key works. On a level 3 card
 * that still accepts a default master key it makes the same key and MAD writes, optionally
 * replaces the master and configuration keys, and then writes sector data block group by block
 * group. Every write is preceded by an AES authentication, and helpers map sector numbers to block
 * ranges: sectors below 32 have four blocks and higher sectors sixteen, each split into three data
 * groups and a trailer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CCIParser.Chip;
using CCIParser.Data;
using ChipEncoding;
using ChipEncoding.Cards;
using ChipEncoding.CardReaders;
using ChipEncoding.Cards.MifarePlus;

namespace CardEncoding
{
    /// <summary>
    /// Only encoding is implemented; overwrite and reset report failure, and read logs a warning
    /// and returns an empty dictionary.
    /// </summary>
    public class MifarePlusCard : PCSCCardBase<IMifarePlusCardReader>
    {
        /// <summary>
        /// Size of one block in bytes. It is also the length every special key must have in
        /// PersonalizeCard, and in WriteMADSectors it is used as the number of the second MAD
        /// sector (16).
        /// </summary>
        private const int BlockSizeInBytes = 16;

        public MifarePlusCard(IMifarePlusCardReader cardReader, Action<EncodingLogLevel, string> logger) : base(cardReader, logger)
        {}

        /// <summary>
        /// Returns true only when every step succeeds; each failure returns the result of Failed
        /// with a message. The serial number goes into the data context before any writes, so data
        /// elements resolved from this context later can use it.
        /// </summary>
        protected override bool DoEncodeCard(CCI cci, IDictionary<string, string> data)
        {
            LogInfo("Starting MifarePlus encoding process.");
            var instructions = cci.EncodingInstructions as CCIParser.Chip.Plus.MifarePlusInstructions;
            if (instructions == null)
            {
                return Failed("Incorrect MifarePlus encoding instructions.");
            }
            // This connection is passed to every helper below and carries the authentication state
            // between their calls.
            var mifarePlus = CardReader.GetCardConnection(Logger);
            var dataContext = new DictionaryDataContext(data, new Dictionary<string, string>(), LogInfo);
            var serialNumberBytes = GetCardSerialNumber(false);
            if (serialNumberBytes == null) return Failed("Failed to obtain card serial number.");
            dataContext.SetValue(Context.Card, CardContextProperties.SerialNumber, serialNumberBytes.ByteArrayToHexString());
            LogInfo("Checking card security level");
            // Only Level3 and Level0 are handled; any other detected level fails just below.
            var securityLevel = mifarePlus.DetectSecurityLevel(instructions.MasterKey.HexStringToByteArray());
            if (securityLevel == SecurityLevel.Level3) //Already in security level 3, should just be able to write data to it
            {
                LogInfo("Security level 3 card detected, trying to write data.");
                // The first default key that authenticates as the master key shows the card still
                // has default keys. Sector keys, access bits and MAD are then rewritten with that
                // key and the loop stops. If no default key matches, keys are left as they are and
                // only data is written.
                foreach (var defaultKey in MifarePlusConnection.KnownDefaultKeys)
                {
                    if (IsCardPersonalizedWithDefaultKey(mifarePlus, defaultKey))
                    {
                        LogInfo("Card has default keys, overwriting keys.");
                        if (!OverwriteDefaultKeysAndAccessBits(mifarePlus, instructions, defaultKey)) return Failed("Failed to overwrite default keys.");
                        if (!WriteMADSectors(mifarePlus, instructions, defaultKey)) return Failed("Failed to write MAD sectors.");
                        if (instructions.ApplyCardSettings)
                        {
                            if (!OverwriteDefaultMainKeys(mifarePlus, instructions, defaultKey)) return Failed("Failed to overwrite main keys.");
                        }
                        else
                        {
                            LogInfo("Master and configuration keys will not be overwritten.");
                        }
                        break;
                    }
                }
                // Reached whether or not a default key matched. Data is written with the
                // per-sector keys from the instructions, which after the overwrite above are the
                // keys on the card.
                return WriteDataToCard(mifarePlus, instructions, dataContext);
            }
            else if (securityLevel != SecurityLevel.Level0)
            {
                return Failed($"Card is in {securityLevel} instead of security level 0, can't perform personalization.");
            }
            LogInfo("Security level 0 card detected.");
            // On a level 0 card the sector data itself is written during personalization, so
            // WriteDataToCard is not called on this path.
            if (!PersonalizeCard(mifarePlus, instructions, dataContext)) return Failed("Failed to personalize card.");
            LogInfo("Personalization finished, trying to reset card reader.");
            if (!CardReader.Reset()) return Failed("Failed to reset card reader after personalization.");
            // If the card does not report level 3 after the reset, it is switched with the level 3
            // switch key written during personalization. The reader is then reset again before any
            // sector key is written.
            if (mifarePlus.DetectSecurityLevel(instructions.MasterKey.HexStringToByteArray()) != SecurityLevel.Level3)
            {
                LogInfo("L1 card detected, trying to switch to security level 3");
                var switchKey = instructions.Level3SwitchKey.HexStringToByteArray();
                if (!SwitchToSecurityLevel3(mifarePlus, switchKey)) return Failed("Failed to switch card to security level 3");
                if (!CardReader.Reset()) return Failed("Failed to reset card reader after switching to security level 3");
            }
            // Both flags keep the outcome of the last default key tried, and the loop stops at the
            // first key for which both writes succeed. For example, if the first key writes the
            // keys but the MAD write fails, and the second key cannot authenticate,
            // writeKeySuccess ends false and the key error is reported.
            var writeKeySuccess = false;
            var writeMadSuccess = false;
            foreach (var defaultKey in MifarePlusConnection.KnownDefaultKeys)
            {
                writeKeySuccess = OverwriteDefaultKeysAndAccessBits(mifarePlus, instructions, defaultKey);
                if (writeKeySuccess)
                {
                    writeMadSuccess = WriteMADSectors(mifarePlus, instructions, defaultKey);
                    if (writeMadSuccess) break;
                }
            }
            if (!writeKeySuccess) return Failed("Failed to write default keys.");
            if (!writeMadSuccess) return Failed("Failed to write MAD sectors.");
            LogInfo("Finished personalizing card.");
            return true;
        }

        /// <summary>
        /// Always reports failure through Failed.
        /// </summary>
        protected override bool DoOverwriteCard(CCI oldCCI, CCI newCCI, IDictionary<string, string> data)
        {
            return Failed("Overwriting MifarePlus cards is not supported.");
        }

        protected override bool DoResetCard(CCI cci)
        {
            return Failed("Resetting MifarePlus cards is not supported.");
        }

        /// <summary>
        /// Returns an empty dictionary rather than failing.
        /// </summary>
        protected override IDictionary<string, string> DoReadFromCard(CCI cci)
        {
            LogWarning("Reading MifarePlus cards is not supported.");
            return new Dictionary<string, string>();
        }

        /// <summary>
        /// Works sector by sector in the dictionary's enumeration order and stops at the first
        /// failure, so earlier sectors may already carry new keys when a later one fails. Each
        /// sector authenticates with the default key that may write its trailer, then writes key A,
        /// then key B, and last the trailer with access bits built from the sector settings. A
        /// sector without AccessSettings fails before anything is written to it.
        /// </summary>
        private bool OverwriteDefaultKeysAndAccessBits(IMifarePlusConnection mifarePlus, CCIParser.Chip.Plus.MifarePlusInstructions instructions, byte[] defaultKey)
        {
            LogInfo("Starting to overwrite default keys and access bits.");
            var sectorDictionary = MifareEncodingHelper.GetSectorsFromEncodingInstructions(instructions);
            foreach (var sectorNumber in sectorDictionary.Keys)
            {
                var sector = sectorDictionary[sectorNumber];
                if (sector.AccessSettings == null) return Failed($"No keys configured for sector {sectorNumber}.");
                if (!AuthenticateWithWriteKeyForSectorTrailer(mifarePlus, sectorNumber, defaultKey)) return Failed($"Failed to authenticate with default write key for trailer block in sector {sectorNumber}.");
                //4. Write new sector traile data with new work keys and appropriate access bits
                var keys = sector.AccessSettings;
                var newKeyA = keys.KeyA.HexStringToByteArray();
                var newKeyB = keys.KeyB.HexStringToByteArray();
                var result = mifarePlus.WriteSectorKey(sectorNumber, SectorKeyType.KeyA, newKeyA);
                if (result != MifarePlusResponseCode.Success) return Failed($"Failed to write key A to sector {sectorNumber}: {result}.");
                result = mifarePlus.WriteSectorKey(sectorNumber, SectorKeyType.KeyB, newKeyB);
                if (result != MifarePlusResponseCode.Success) return Failed($"Failed to write key B to sector {sectorNumber}: {result}.");
                var trailerData = MifarePlusUtil.GetSectorTrailerData(MifareEncodingHelper.GetMifarePlusSectorAccessConfiguration(sector));
                // Group 3 is the trailer: block 3 in sectors below 32 and block 15 above.
                result = mifarePlus.WriteBlock(sectorNumber, LastBlockNumberForGroup(sectorNumber, 3), trailerData);
                if (result != MifarePlusResponseCode.Success) return Failed($"Failed to write access bits to sector {sectorNumber} trailer: {result}.");
            }
            LogInfo("Overwritten default sector keys");
            return true;
        }

        /// <summary>
        /// Tries key B first and falls back to key A. A failed authentication or trailer read with
        /// key B moves on to key A, while the same failure with key A fails the method. An access
        /// condition that grants no write key fails at once, even during the key B attempt. On
        /// success the session is left authenticated with the key the current trailer allows to
        /// write.
        /// </summary>
        private bool AuthenticateWithWriteKeyForSectorTrailer(IMifarePlusConnection mifarePlus, int sectorNumber, byte[] defaultKey)
        {
            foreach (SectorKeyType keyType in new[] {SectorKeyType.KeyB, SectorKeyType.KeyA})
            {
                //1. Authenticate with default A/B write key
                var result = mifarePlus.AuthenticateAES(sectorNumber, keyType, defaultKey);
                if (result != MifarePlusResponseCode.Success)
                {
                    if (keyType == SectorKeyType.KeyA)
                    {
                        return Failed($"Failed to authenticate with default key for trailer block in sector {sectorNumber}: {result}.");
                    }
                    continue;
                }
                
                //2. Read sector key/data for block 3
                var blockResponse = mifarePlus.ReadBlock(sectorNumber, LastBlockNumberForGroup(sectorNumber, 3), 1);
                if (blockResponse.Status != MifarePlusResponseCode.Success)
                {
                    if (keyType == SectorKeyType.KeyA)
                    {
                        return Failed($"Failed to read trailer block from sector {sectorNumber}: {blockResponse}.");
                    }
                    continue;
                }

                //3. Check user manual which key type has access to change data in block, authenticate for A as default
                var writeKeyType = SectorKeyType.KeyA;
                // The current trailer access rule decides which key may rewrite the trailer, and
                // any other condition refuses.
                var accessCondition = MifareUtil.GetTrailerAccessCondition(blockResponse.Data);
                if (accessCondition == MifareUtil.TrailerAccessCondition.ReadKeyAWriteKeyA)
                {
                    writeKeyType = SectorKeyType.KeyA;
                }
                else if (accessCondition == MifareUtil.TrailerAccessCondition.ReadKeyAWriteKeyB || accessCondition == MifareUtil.TrailerAccessCondition.ReadKeyABWriteKeyB)
                {
                    writeKeyType = SectorKeyType.KeyB;
                }
                else
                {
                    return Failed($"No write access for trailer block from sector {sectorNumber}.");
                }
                // For example, after key B succeeded and the trailer says ReadKeyAWriteKeyA, the
                // method authenticates again with key A and the same default key.
                if (keyType != writeKeyType)
                {
                    result = mifarePlus.AuthenticateAES(sectorNumber, writeKeyType, defaultKey);
                    if (result != MifarePlusResponseCode.Success) return Failed($"Failed to authenticate with default write key for trailer block in sector {sectorNumber}: {result}.");
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the MAD content, then for sectors 0 and 16 writes key A as the public MAD key,
        /// key B from the MAD key settings, the trailer, and the MAD blocks. Returns true without
        /// touching the card when no MAD sectors are defined.
        /// </summary>
        private bool WriteMADSectors(IMifarePlusConnection mifarePlus, CCIParser.Chip.Plus.MifarePlusInstructions instructions, byte[] defaultKey)
        {
            LogInfo("Starting to write MAD sectors.");
            if (instructions.Mad == null || !instructions.Mad.MadSectors.Any())
            {
                LogInfo("No MAD sectors defined, skipping MAD sector writing.");
                return true;
            }
            //1. Create Mad Data
            var madData = instructions.CardSize == CCIParser.Chip.Classic.MifareClassicCardSize.OneK ? new byte[64] : new byte[80];
            // Entries are two bytes each, indexed by sector number. Each entry's first byte starts
            // as 2 and its second as 0 until a configured AID overwrites it.
            for (int i = 0; i < madData.Length; i+=2)
            {
                madData[i] = 2;
            }
            foreach (var madSector in instructions.Mad.MadSectors)
            {
                // Only the first two AID bytes are used; the entry for sector n fills bytes 2n and
                // 2n+1, e.g. sector 5 fills bytes 10 and 11.
                var aidBytes = madSector.AID.HexStringToByteArray();
                madData[madSector.PreferredSectorNumber * 2] = aidBytes[0];
                madData[madSector.PreferredSectorNumber * 2 + 1] = aidBytes[1];
            }
            var cardPublisherSector = instructions.Mad.MadSectors.FirstOrDefault(madSector => madSector.IsCardPublisher);
            // Without a card publisher sector the value is 0; it is stored in byte 1 and in byte
            // 33, one copy per MAD half.
            var cardPublisherSectorNumber = (byte)(cardPublisherSector == null ? 0x00 : cardPublisherSector.PreferredSectorNumber);
            madData[1] = cardPublisherSectorNumber;
            madData[33] = cardPublisherSectorNumber;
            // Each half keeps its CRC in its first byte, computed after the publisher byte is set.
            // For sector 0 it covers bytes 1 to 31, and for sector 16 bytes 33 to the end: 31
            // bytes on 1K, 47 otherwise.
            madData[0] = MAD.Crc8(madData.Skip(1).Take(31).ToArray());
            madData[32] = MAD.Crc8(madData.Skip(33).ToArray());
            //2. Authenticate sector 0 and 16 with default key A, write public MAD key to key B
            foreach (var sectorNumber in new[] {0, BlockSizeInBytes})
            {
                // Both keys and the trailer below are written under the authentication obtained
                // here.
                if (!AuthenticateWithWriteKeyForSectorTrailer(mifarePlus, sectorNumber, defaultKey)) return Failed($"Failed to authenticate with default write key for MAD sector {sectorNumber}.");
                var result = mifarePlus.WriteSectorKey(sectorNumber, SectorKeyType.KeyA, MifarePlusConnection.PublicMADSectorKey);
                if (result != MifarePlusResponseCode.Success) return Failed($"Failed to write public key for MAD sector {sectorNumber}: {result}.");
                // The first Mad.Keys entry belongs to sector 0 and the second to sector 16; a
                // missing entry or an empty key B fails.
                var keySettings = sectorNumber == 0 ? instructions.Mad.Keys.FirstOrDefault() : instructions.Mad.Keys.Skip(1).FirstOrDefault();
                if (keySettings == null || String.IsNullOrEmpty(keySettings.KeyB)) return Failed($"No private MAD key found for MAD sector {sectorNumber}.");
                var privateKey = keySettings.KeyB.HexStringToByteArray();
                result = mifarePlus.WriteSectorKey(sectorNumber, SectorKeyType.KeyB, privateKey);
                if (result != MifarePlusResponseCode.Success) return Failed($"Failed to write private key for MAD sector {sectorNumber}: {result}.");

                // Sector 16 keeps ReadKeyABWriteKeyAB and plain communication for its first data
                // group. Sector 0 takes both from its key settings, with plain communication
                // staying true when entry 0 is absent.
                var dataBlockAccess = MifareUtil.BlockAccessCondition.ReadKeyABWriteKeyAB;
                var plainBlock0 = true;
                if (sectorNumber == 0)
                {
                    dataBlockAccess = MifareEncodingHelper.GetBlockAccessCondition(keySettings.BlockAccessSettings[0]);
                    if (keySettings.PlainCommunications.ContainsKey(0)) plainBlock0 = keySettings.PlainCommunications[0];
                }
                var hasMifareCardBackup = true; //Does always have MIFARE Card Backup, otherwise restricted for owner
                var isMultiApplicationsCard = instructions.Mad.IsMultiApplicationsCard;
                var dataSectorVersion = 2; //Based either on default MIFARE or MIFARE Plus MAD, MIFARE Nano isn't default yet.
                // Only sector 0's trailer carries this general purpose byte; sector 16 gets 0.
                var generalPurposeByte = sectorNumber == 0 ? Util.BitsToByte(hasMifareCardBackup, isMultiApplicationsCard, false, false, false, false, dataSectorVersion == 2, dataSectorVersion == 1) : (byte)0x00; //Byte 9 is not backwards compatible with MIFARE Classic
                // The trailer condition ReadKeyABWriteKeyB means
                // AuthenticateWithWriteKeyForSectorTrailer would later pick key B to rewrite these
                // trailers.
                var trailerData = MifarePlusUtil.GetSectorTrailerData(dataBlockAccess, MifareUtil.BlockAccessCondition.ReadKeyABWriteKeyAB, MifareUtil.BlockAccessCondition.ReadKeyABWriteKeyAB, MifareUtil.TrailerAccessCondition.ReadKeyABWriteKeyB, generalPurposeByte, plainBlock0, true, true, true);
                result = mifarePlus.WriteBlock(sectorNumber, LastBlockNumberForGroup(sectorNumber, 3), trailerData);
                if (result != MifarePlusResponseCode.Success) return Failed($"Failed to write access bits for MAD sector {sectorNumber}: {result}.");
                // After the trailer is written the sector is authenticated again with the new
                // private key B before the MAD blocks are written.
                result = mifarePlus.AuthenticateAES(sectorNumber, SectorKeyType.KeyB, privateKey);
                if (result != MifarePlusResponseCode.Success) return Failed($"Failed to authenticate for MAD sector {sectorNumber}: {result}.");
                // Sector 0 starts at block 1, so its 32 bytes fill blocks 1 and 2. Sector 16
                // starts at block 0; for an 80-byte MAD its 48 bytes fill blocks 0, 1 and 2.
                var firstMadWriteBlock = 0;
                if (sectorNumber == 0) firstMadWriteBlock = 1;
                var madSectorData = sectorNumber == 0 ? madData.Take(32).ToArray() : madData.Skip(32).ToArray();
                for (var i = 0; i < madSectorData.Length / BlockSizeInBytes; i++) {
                    result = mifarePlus.WriteBlock(sectorNumber, firstMadWriteBlock + i, madSectorData.Skip(i * BlockSizeInBytes).Take(BlockSizeInBytes).ToArray());
                    if (result != MifarePlusResponseCode.Success) return Failed($"Failed to write MAD data to sector {sectorNumber}: {result}.");
                }
            }
            LogInfo("Finished writing MAD sectors.");
            return true;
        }

        /// <summary>
        /// Replaces the configuration key, then the master key, each after authenticating that
        /// special key with the same default key, and stops at the first failure. Only the level 3
        /// path calls this, and only when ApplyCardSettings is set.
        /// </summary>
        private bool OverwriteDefaultMainKeys(IMifarePlusConnection mifarePlus, CCIParser.Chip.Plus.MifarePlusInstructions instructions, byte[] defaultKey)
        {
            LogInfo("Starting to overwrite default keys.");
            //Configuration key first so can still authenticate with the master key later
            foreach (var specialKey in new[] {new {Type = SpecialKeyType.Configuration, Key = instructions.ConfigurationKey.HexStringToByteArray()},
                new {Type = SpecialKeyType.Master, Key = instructions.MasterKey.HexStringToByteArray()}})
            {
                var result = mifarePlus.AuthenticateAES(specialKey.Type, defaultKey);
                if (result != MifarePlusResponseCode.Success) return Failed($"Failed to authenticate with default special key {specialKey.Type}: {result}.");
                result = mifarePlus.WriteSpecialKey(specialKey.Type, specialKey.Key);
                if (result != MifarePlusResponseCode.Success) return Failed($"Failed to write special key {specialKey.Type}: {result}.");
            }
            LogInfo("Finished overwriting default keys.");
            return true;
        }
        /// <summary>
        /// Writes resolved data per sector under the keys from the instructions, which must already
        /// be on the card. Data is laid out from the sector's first writable block and split into
        /// block groups, and each group with a write key is authenticated separately before its
        /// blocks are written. A group with no access settings or no write key is skipped: its
        /// blocks stay unwritten, and its share of the data is not moved to later groups.
        /// </summary>
        private bool WriteDataToCard(IMifarePlusConnection mifarePlus, CCIParser.Chip.Plus.MifarePlusInstructions instructions, IDataContext dataContext)
        {
            var sectorDictionary = MifareEncodingHelper.GetSectorsFromEncodingInstructions(instructions);
            foreach (var sectorNumber in sectorDictionary.Keys)
            {
                var sector = sectorDictionary[sectorNumber];
                if (sector.AccessSettings == null) return Failed($"No keys specified for sector {sectorNumber}.");
                var data = sector.DataElements.Resolve(dataContext).ToByteArray();
                var firstSectorBlockNumber = FirstWriteableBlockForSector(sectorNumber);
                var sectorSize = SectorSizeInBytes(sectorNumber);
                // Limits from SectorSizeInBytes: 32 bytes for sector 0, 48 for other sectors below
                // 32, and 240 above.
                if (data.Length > sectorSize) return Failed($"Too much data for sector {sectorNumber}, expected at most {sectorSize}, got {data.Length} bytes.");
                var accessSettings = sector.AccessSettings;
                // In sector 0 the loop starts at group 1, so block 0 is never written; other
                // sectors cover groups 0 to 2.
                for (int blockGroup = firstSectorBlockNumber; blockGroup < 3; blockGroup++)
                {
                    // The loop stops once the data does not reach the start of this group, counted
                    // from the first writable block. For example, 20 bytes in sector 1 cover only
                    // groups 0 and 1.
                    if (data.Count() <= (FirstBlockNumberForGroup(sectorNumber, blockGroup) - firstSectorBlockNumber) * BlockSizeInBytes) break;
                    if (!accessSettings.BlockAccessSettings.ContainsKey(blockGroup) || accessSettings.GetWriteKeyName(blockGroup) == SectorKeyName.None) continue;

                    //First authenticate sector block group with correct key A/B
                    var writeKeyName = accessSettings.GetWriteKeyName(blockGroup);
                    if (writeKeyName == SectorKeyName.B2) writeKeyName = SectorKeyName.A;  //Override incorrectly defined access key
                    var encryptionKeyType = writeKeyName == SectorKeyName.A ? SectorKeyType.KeyA : SectorKeyType.KeyB;
                    var key = accessSettings.GetKey(writeKeyName).HexStringToByteArray();
                    var result = mifarePlus.AuthenticateAES(sectorNumber, encryptionKeyType, key);
                    if (result != MifarePlusResponseCode.Success) return Failed($"Failed to authenticate for sector {sectorNumber}, block group {blockGroup}: {result}.");
                    //Then write appropriate data depending if the block is for Special Functions, Encrypted Read/Write or Static Access
                    for (int blockNumber = FirstBlockNumberForGroup(sectorNumber, blockGroup); blockNumber <= LastBlockNumberForGroup(sectorNumber, blockGroup); blockNumber++)
                    {
                        var blockData = data.Skip((blockNumber - firstSectorBlockNumber) * BlockSizeInBytes).Take(BlockSizeInBytes);
                        // An empty slice ends this group, and the final block written may be
                        // shorter than 16 bytes.
                        if (!blockData.Any()) break;
                        result = mifarePlus.WriteBlock(sectorNumber, blockNumber, blockData.ToArray());
                        if (result != MifarePlusResponseCode.Success) return Failed($"Failed to write data to sector {sectorNumber}, block {blockNumber}: {result}.");
                    }
                }
            }
            LogInfo("Finished writing data to card.");
            return true;
        }

        /// <summary>
        /// Used only at level 0 and makes no authentication. It writes the special keys with
        /// personalization commands, then every sector's data, then commits. All four keys must be
        /// 16 bytes, which is checked before anything is written. The level 2 switch key is written
        /// only when the connection reports it can be.
        /// </summary>
        private bool PersonalizeCard(IMifarePlusConnection mifarePlus, CCIParser.Chip.Plus.MifarePlusInstructions instructions, IDataContext dataContext)
        {
            CardReader.BeginTransaction();
            //Load and check keys
            var masterKey = instructions.MasterKey.HexStringToByteArray();
            var configurationKey = instructions.ConfigurationKey.HexStringToByteArray();
            var level2SwitchKey = instructions.Level2SwitchKey.HexStringToByteArray();
            var level3SwitchKey = instructions.Level3SwitchKey.HexStringToByteArray();
            if (masterKey.Length != BlockSizeInBytes || configurationKey.Length != BlockSizeInBytes 
                || level2SwitchKey.Length != BlockSizeInBytes || level3SwitchKey.Length != BlockSizeInBytes) 
                return Failed("Master, configuration and/or level 2 or 3 switch key does not have the correct length.");
            var result = mifarePlus.WritePersonalizationSpecialKey(SpecialKeyType.Master, masterKey);
            if (result != MifarePlusResponseCode.Success) return Failed($"Failed to write master key: {result}.");
            result = mifarePlus.WritePersonalizationSpecialKey(SpecialKeyType.Configuration, configurationKey);
            if (result != MifarePlusResponseCode.Success) return Failed($"Failed to write configuration key: {result}.");
            if (mifarePlus.CanWriteLevel2SwitchKey) {
                result = mifarePlus.WritePersonalizationSpecialKey(SpecialKeyType.Level2Switch, level2SwitchKey);
                if (result != MifarePlusResponseCode.Success) return Failed($"Failed to write level 2 switch key: {result}.");
            }
            result = mifarePlus.WritePersonalizationSpecialKey(SpecialKeyType.Level3Switch, level3SwitchKey);
            if (result != MifarePlusResponseCode.Success) return Failed($"Failed to write level 3 switch key: {result}.");
            //Load sectors to write
            var sectorDictionary = MifareEncodingHelper.GetSectorsFromEncodingInstructions(instructions);
            foreach (var sectorNumber in sectorDictionary.Keys)
            {
                // Unlike WriteDataToCard, each sector's data goes out as one run of consecutive
                // blocks, regardless of block groups or access settings; a sector without
                // AccessSettings is accepted here.
                var data = sectorDictionary[sectorNumber].DataElements.Resolve(dataContext).ToByteArray();
                var firstSectorBlockNumber = FirstWriteableBlockForSector(sectorNumber);
                var sectorSize = SectorSizeInBytes(sectorNumber);
                if (data.Length > sectorSize) return Failed($"Too much data for sector {sectorNumber}, expected at most {sectorSize}, got {data.Length} bytes.");
                // Data is written in 16-byte blocks starting at the sector's first writable
                // block, a short final block included. For example, 40 bytes produce three block writes.
                for (int i = 0; i * BlockSizeInBytes < data.Length; i++)
                {
                    result = mifarePlus.WritePersonalizationBlock(sectorNumber, firstSectorBlockNumber + i, data.Skip(i * BlockSizeInBytes).Take(BlockSizeInBytes).ToArray());
                    if (result != MifarePlusResponseCode.Success) return Failed($"Failed to write data to sector {sectorNumber}: {result}.");
                }
            }
            //Commit personalization data
            result = mifarePlus.CommitPersonalization();
            if (result != MifarePlusResponseCode.Success) return Failed($"Failed to commit personalization: {result}.");
            return true;
        }

        /// <summary>
        /// Opens a generic reader session, switches to the ISO 14443-A4 protocol, and authenticates
        /// with the level 3 switch special key. Success of that authentication is what the method
        /// reports as the switch.
        /// </summary>
        private bool SwitchToSecurityLevel3(IMifarePlusConnection mifarePlus, byte[] level3SwitchKey)
        {
            //Make sure no authenticate takes place
            CardReader.BeginTransaction();
            LogInfo("Trying to switch to ISO 14443-A4 mode.");
            try
            {
                CardReader.OpenGenericSession();
                CardReader.SwitchToProtocolISO_14443_A4();
            }
            catch (CardReaderException ex)
            {
                // The finally block below does not cover this first try, so the session is closed
                // here on failure.
                CardReader.CloseGenericSession();
                return Failed("Failed to open generic session or to switch to protocol ISO 14443 A4: " + ex.Message + ".");
            }
            try
            {
                LogInfo("Trying to switch card to security level 3.");
                if (mifarePlus.AuthenticateAES(SpecialKeyType.Level3Switch, level3SwitchKey) == MifarePlusResponseCode.Success)
                {
                    LogInfo("Finished switching card to security level 3.");
                    return true;
                }
                return Failed("Failed to switch card to security level 3.");
            }
            finally
            {
                CardReader.CloseGenericSession();
            }
        }

        /// <summary>
        /// True when the master special key still authenticates with the given default key.
        /// </summary>
        private static bool IsCardPersonalizedWithDefaultKey(IMifarePlusConnection mifarePlus, byte[] defaultKey)
        {
            return mifarePlus.AuthenticateAES(SpecialKeyType.Master, defaultKey) == MifarePlusResponseCode.Success;
        }

        /// <summary>
        /// Block 0 of sector 0 is excluded, so data there starts at block 1.
        /// </summary>
        private static int FirstWriteableBlockForSector(int sectorNumber)
        {
            return sectorNumber == 0 ? 1 : 0;
        }

        /// <summary>
        /// Sectors below 32 have one block per group, so group n is block n. Higher sectors have
        /// groups of five blocks, e.g. group 2 starts at block 10.
        /// </summary>
        private static int FirstBlockNumberForGroup(int sectorNumber, int blockGroup)
        {
            return sectorNumber < 32 ? blockGroup : blockGroup * 5;
        }

        /// <summary>
        /// Group 3 denotes the trailer: block 3 in small sectors and block 15 in large ones. Other
        /// large-sector groups end four blocks after their start, e.g. group 1 ends at block 9.
        /// </summary>
        private static int LastBlockNumberForGroup(int sectorNumber, int blockGroup)
        {
            if (sectorNumber < 32) return blockGroup;
            return blockGroup == 3 ? 15 : blockGroup * 5 + 4;
        }

        /// <summary>
        /// Counts only data blocks: 2 for sector 0 (block 0 excluded), 3 for other sectors below
        /// 32, and 15 for sectors from 32 on (240 bytes).
        /// </summary>
        private static int SectorSizeInBytes(int sectorNumber)
        {
            if (sectorNumber == 0) return 2 * BlockSizeInBytes;
            return sectorNumber >= 32 ? 5 * BlockSizeInBytes * 3 : 3 * BlockSizeInBytes;
        }
    }
}
