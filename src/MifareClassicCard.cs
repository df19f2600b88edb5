/*
 * Encodes, overwrites and blanks MifareClassic cards through a card reader, using parsed encoding
 * instructions and a field dictionary. Encoding and overwriting first resolve one byte buffer per
 * sector, optionally replaced by MagnaCarta section 2 output, and then run a fixed order of steps
 * over the application directory (MAD) sectors, the data blocks and the sector trailers. Encoding
 * takes a factory-key path, which rewrites trailers last, or a configured-key path, which leaves
 * trailers alone. Overwriting rewrites trailers first with the old keys, so that later writes
 * authenticate with the new ones. Static helpers map sector numbers to block groups, trailer
 * blocks and byte sizes for the 1K and 4K layouts.
 */
using CCIParser.Chip;
using CCIParser.Chip.Classic;
using CCIParser.Data;
using CardEncoding.MagnaCarta;
using ChipEncoding;
using ChipEncoding.CardReaders;
using ChipEncoding.Cards;
using ChipEncoding.Cards.MifareClassic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CardEncoding
{
    /// <summary>
    /// Encodes MifareClassic (1K or 4K, with or without MAD sectors) smart cards with given
    /// encoding instructions and data.
    /// </summary>
    public class MifareClassicCard : PCSCCardBase<IMifareClassicCardReader>
    {
        /// <summary>
        /// One MifareClassic block. It is the unit for every read and write here, and the divisor
        /// that turns byte offsets into block numbers. In DoResetCard the same value 16 also marks
        /// where sector 0's directory slots end and sector 16's begin.
        /// </summary>
        private const int BlockSizeInBytes = 16;

        /// <summary>
        /// Expression-bodied properties build a new array on every access, so a caller that changes
        /// a returned key cannot alter what the next caller gets.
        /// </summary>
        private static byte[] NXPFactoryKeyA => new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
        private static byte[] NXPFactoryKeyB => new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };

        private static byte[] InfineonFactoryKeyA => new byte[] { 0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5 };
        private static byte[] InfineonFactoryKeyB => new byte[] { 0xB0, 0xB1, 0xB2, 0xB3, 0xB4, 0xB5 };

        /// <summary>
        /// The pairs are tried in this order, both when detecting a factory card in DoEncodeCard
        /// and when no old key is known in OverwriteOldKeysAndAccessBits. The first pair that
        /// matches wins.
        /// </summary>
        private static IEnumerable<(byte[] FactoryKeyA, byte[] FactoryKeyB)> FactoryKeyPairs => new[] 
        {
            (NXPFactoryKeyA, NXPFactoryKeyB),
            (InfineonFactoryKeyA, InfineonFactoryKeyB),
        };

        /// <summary>
        /// Key A for the directory sectors. It is used to read those sectors, it is written as key
        /// A into every directory trailer, and it replaces the configured key A for sector 0 when
        /// no factory key is given.
        /// </summary>
        private static byte[] PublicMADKey => new byte[] { 0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5 };

        /// <summary>
        /// The reader and logger go to the base class. CardReader, Failed and the Log methods used
        /// below come from there.
        /// </summary>
        public MifareClassicCard(
            IMifareClassicCardReader cardReader,
            Action<EncodingLogLevel, string> logger)
            : base(cardReader, logger)
        {
        }

        /// <summary>
        /// Returns true only when every step succeeds. Each failure returns the result of Failed
        /// with a message, and the remaining steps are not run. Exceptions from MagnaCarta data
        /// preparation are not caught here. If the card accepts a factory key pair, the MAD sectors
        /// and data are written with the factory keys and the trailers are replaced at the end.
        /// Otherwise the MAD sectors and data are written with the keys from the instructions, and
        /// the trailers are not touched.
        /// </summary>
        protected override bool DoEncodeCard(CCI cci, IDictionary<string, string> data)
        {
            LogInfo("Starting MifareClassic encoding process.");

            var encodingInstructions = cci.EncodingInstructions as MifareClassicInstructions;

            if (encodingInstructions == null)
            {
                return Failed("Incorrect MifareClassic encoding instructions.");
            }

            // A new wrapper over the shared reader is made for each call, and all later
            // authenticate, read and write calls in this method go through it.
            var mifareClassic = new MifareClassic(CardReader);

            var dataContext = new DictionaryDataContext(
                data,
                new Dictionary<string, string>(),
                LogInfo);

            // The serial number is read before any sector data is resolved, because it is stored
            // in the data context below, where data elements can draw on it.
            var serialNumberBytes = GetCardSerialNumber(false);

            if (serialNumberBytes == null)
            {
                return Failed("Failed to obtain card serial number.");
            }

            // The serial number is stored as a hex string with an empty separator under the card
            // context, for example three bytes become a six-character string.
            dataContext.SetValue(Context.Card, CardContextProperties.SerialNumber, Util.ByteArrayToHexString(serialNumberBytes, ""));

            // The sector buffers are built once, before any key is tried, so the factory path and
            // the configured path write the same bytes.
            var allData = PrepareSectorData(encodingInstructions, dataContext);

            // Try the factory keys for NXP and Infineon
            foreach (var (factoryKeyA, factoryKeyB) in FactoryKeyPairs)
            {
                // The check may return true without touching the card when no sector has a key A
                // different from this factory key A. In that case the first pair in
                // FactoryKeyPairs is used.
                if (IsCardInFactoryConfiguration(encodingInstructions, mifareClassic, factoryKeyA))
                {
                    LogInfo("Card has default keys.");

                    // The MAD sectors are written before the data sectors, passing the factory
                    // keys so that the directory trailers can be authenticated while they still
                    // hold factory keys.
                    var madWritingSucceeded = WriteMADSectors(mifareClassic, encodingInstructions, factoryKeyA, factoryKeyB);

                    if (!madWritingSucceeded)
                    {
                        return Failed("Failed to write MAD sectors, canceling encoding process.");
                    }

                    // Write data with the default factory key
                    var factoryWriteSucceeded = WriteDataToCard(mifareClassic, encodingInstructions, allData, factoryKeyA);

                    if (!factoryWriteSucceeded)
                    {
                        return Failed("Failed to write data to card, canceling encoding process.");
                    }

                    // Trailers are replaced last, because the MAD and data writes above
                    // authenticate with the factory keys that this step removes from the card.
                    var keyOverwriteSucceeded = OverwriteDefaultKeysAndAccessBits(mifareClassic, encodingInstructions, factoryKeyA, factoryKeyB);

                    if (!keyOverwriteSucceeded)
                    {
                        return Failed("Failed to overwrite default keys, canceling encoding process.");
                    }

                    LogInfo("Finished encoding.");
                    return true;
                }
            }

            // None of the factory pairs matched. The card is treated as already keyed, so the
            // directory and data are written with keys taken from the instructions, and the sector
            // trailers stay as they are.
            var madWriteSucceeded = WriteMADSectors(mifareClassic, encodingInstructions);

            if (!madWriteSucceeded)
            {
                return Failed("Failed to write MAD sectors, canceling encoding process.");
            }

            var dataWriteSucceeded = WriteDataToCard(mifareClassic, encodingInstructions, allData);

            if (!dataWriteSucceeded)
            {
                return Failed("Failed to write data to card, canceling encoding process.");
            }

            LogInfo("Finished encoding.");
            return true;
        }

        /// <summary>
        /// Moves a card from the old instructions' layout to the new one. Trailers are rewritten
        /// first with the old or factory keys, then the existing directory is read, patched with
        /// the new application IDs and written back, and finally the data is written with the new
        /// keys. Any failed step stops the process and returns the result of Failed.
        /// </summary>
        protected override bool DoOverwriteCard(
            CCI oldCCI,
            CCI newCCI,
            IDictionary<string, string> data)
        {
            LogInfo("Starting MifareClassic overwriting process.");

            // Both instruction sets must be MifareClassic instructions. The old set supplies the
            // current keys and the new set supplies everything that gets written.
            var oldEncodingInstructions = oldCCI.EncodingInstructions as MifareClassicInstructions;
            var newEncodingInstructions = newCCI.EncodingInstructions as MifareClassicInstructions;

            if (oldEncodingInstructions == null
                || newEncodingInstructions == null)
            {
                return Failed("Incorrect MifareClassic encoding instructions.");
            }

            var mifareClassic = new MifareClassic(CardReader);

            var dataContext = new DictionaryDataContext(
                data,
                new Dictionary<string, string>(),
                LogInfo);

            var serialNumberBytes = GetCardSerialNumber(false);

            if (serialNumberBytes == null)
            {
                return Failed("Failed to obtain card serial number.");
            }

            dataContext.SetValue(Context.Card, CardContextProperties.SerialNumber, Util.ByteArrayToHexString(serialNumberBytes, ""));

            // The data comes from the new instructions only. The old instructions are used just to
            // find keys that authenticate on the current card.
            var allData = PrepareSectorData(newEncodingInstructions, dataContext);

            // This step must come first, because the MAD and data writes below authenticate with
            // keys from the new instructions, and those keys are only valid once the trailers have
            // been replaced.
            var overwriteKeyAccessSucceeded = OverwriteOldKeysAndAccessBits(mifareClassic, oldEncodingInstructions, newEncodingInstructions);

            if (!overwriteKeyAccessSucceeded)
            {
                return Failed("Failed to overwrite old keys and access settings, canceling overwriting process.");
            }

            if (HasMAD(newEncodingInstructions))
            {
                // Get MAD sectors and adjust AIDs in them according to CCI.
                var madSectorNumbers = newEncodingInstructions.CardSize == MifareClassicCardSize.OneK ? new[] { 0 } : new[] { 0, 16 };
                // The buffer holds the directory blocks of both sectors back to back. A 1K card
                // has 32 bytes, which are blocks 1 and 2 of sector 0. A 4K card has 80 bytes: the
                // same 32, followed by blocks 0 to 2 of sector 16 at offset 32.
                var madData = new byte[newEncodingInstructions.CardSize == MifareClassicCardSize.OneK ? 32 : 80];

                foreach (var madSectorNumber in madSectorNumbers)
                {
                    // The first readable directory block is block 1 in sector 0, because block 0
                    // is skipped, and block 0 in sector 16. Both reads and authentication start
                    // there.
                    var madBlockNumber = FirstWriteableBlockForSector(madSectorNumber);

                    // MAD sectors are always authenticated with the public key
                    if (mifareClassic.Authenticate(
                            madSectorNumber,
                            madBlockNumber,
                            MifareClassic.KeyType.MifareClassicKeyTypeA,
                            PublicMADKey) != MifareClassicResponseCode.Success)
                    {
                        return Failed($"Failed to authenticate for MAD sector {madSectorNumber}.");
                    }

                    var madSectorSize = SectorSizeInBytes(madSectorNumber);

                    // The loop reads one block per pass. That is 2 passes for sector 0 (32 bytes)
                    // and 3 passes for sector 16 (48 bytes), with each block at madBlockNumber
                    // plus i divided by 16.
                    for (var i = 0; i < madSectorSize; i += BlockSizeInBytes)
                    {
                        var response = mifareClassic.ReadBinaryData(
                            madSectorNumber,
                            madBlockNumber + (i / BlockSizeInBytes),
                            BlockSizeInBytes);

                        if (response.Status != MifareClassicResponseCode.Success)
                        {
                            return Failed($"Failed to read MAD sector {madSectorNumber}: 0x{response.ErrorCode:X8}.");
                        }

                        // Sector 16's bytes go after the 32 bytes of sector 0. For example, its
                        // second block (i = 16) lands at offsets 48 to 63 of madData.
                        Array.Copy(response.Data, 0, madData, (madSectorNumber == 0 ? 0 : 32) + i, response.Data.Length);
                    }
                }

                // Slots that the new instructions do not name keep the values read from the card.
                // The publisher byte at offset 1 is not changed here either.
                foreach (var madSector in newEncodingInstructions.Mad.MadSectors)
                {
                    // Sector numbers index the combined buffer directly, two bytes per sector. For
                    // example, sector 3 writes offsets 6 and 7, and sector 17 writes offsets 34
                    // and 35, which are bytes 2 and 3 of sector 16's part.
                    var index = madSector.PreferredSectorNumber;
                    var aid = Util.HexStringToByteArray(madSector.AID); // The AIDs in MadSectors are already in correct order.
                    madData[index * 2] = aid[0];
                    madData[index * 2 + 1] = aid[1];
                }

                // Byte 0 holds the checksum over the other 31 bytes of sector 0's part, so it must
                // be recomputed after the patch above.
                madData[0] = MAD.Crc8(madData.Skip(1).Take(31));

                if (newEncodingInstructions.CardSize != MifareClassicCardSize.OneK)
                {
                    // For 4K, byte 32 holds the checksum over bytes 33 to 79, which are the
                    // remaining 47 bytes of sector 16's part.
                    madData[32] = MAD.Crc8(madData.Skip(33).Take(47));
                }

                // No default keys are passed, so WriteMADSectors authenticates with the new
                // instructions' directory keys, the ones the trailers written above now hold.
                var madWriteSucceeded = WriteMADSectors(mifareClassic, newEncodingInstructions, madBuffer: madData);

                if (!madWriteSucceeded)
                {
                    return Failed("Failed to write MAD sectors, canceling overwriting process.");
                }
            }

            // No default key is passed, so each block group authenticates with its write key from
            // the new access settings.
            var dataWriteSucceeded = WriteDataToCard(mifareClassic, newEncodingInstructions, allData);

            if (!dataWriteSucceeded)
            {
                return Failed("Failed to write data to card, canceling overwriting process.");
            }

            LogInfo("Finished overwriting MifareClassic card.");
            return true;
        }

        /// <summary>
        /// Clears the data blocks of every sector listed in the instructions and marks the
        /// instructions' directory slots as empty. Keys and access bits are left unchanged. It
        /// returns the result of Failed on the first error and true otherwise.
        /// </summary>
        protected override bool DoResetCard(CCI cci)
        {
            LogInfo("Starting MifareClassic card reset process.");

            var encodingInstructions = cci.EncodingInstructions as MifareClassicInstructions;

            if (encodingInstructions == null)
            {
                return Failed("Incorrect MifareClassic encoding instructions.");
            }

            var mifareClassic = new MifareClassic(CardReader);

            var dataToWrite = new Dictionary<int, byte[]>();

            foreach (var sectorNumber in MifareEncodingHelper.GetSectorsFromEncodingInstructions(encodingInstructions).Keys)
            {
                // Each buffer is all zeros and exactly one sector long, so WriteDataToCard
                // overwrites every data block of the sector: 32 bytes for sector 0, 48 for sectors
                // 1 to 31, and 240 above that.
                dataToWrite[sectorNumber] = new byte[SectorSizeInBytes(sectorNumber)];
            }

            if (HasMAD(encodingInstructions))
            {
                // Sector 0 holds the directory on every card. 4K cards also have sector 16.
                var madSectorNumbers = encodingInstructions.CardSize == MifareClassicCardSize.OneK ? new[] { 0 } : new[] { 0, 16 };

                foreach (var madSectorNumber in madSectorNumbers)
                {
                    var madBlockNumber = FirstWriteableBlockForSector(madSectorNumber);

                    // MAD sectors are always authenticated with the public key
                    if (mifareClassic.Authenticate(
                            madSectorNumber,
                            madBlockNumber,
                            MifareClassic.KeyType.MifareClassicKeyTypeA,
                            PublicMADKey) != MifareClassicResponseCode.Success)
                    {
                        return Failed($"Failed to authenticate for MAD sector {madSectorNumber}.");
                    }

                    var madSectorSize = SectorSizeInBytes(madSectorNumber);

                    // The read data replaces any zero buffer for a directory sector, so a listed
                    // directory sector is rewritten with its edited directory and is not cleared.
                    dataToWrite[madSectorNumber] = new byte[madSectorSize];

                    for (var i = 0; i < madSectorSize; i += BlockSizeInBytes)
                    {
                        var response = mifareClassic.ReadBinaryData(
                            madSectorNumber,
                            madBlockNumber + (i / BlockSizeInBytes),
                            BlockSizeInBytes);

                        if (response.Status != MifareClassicResponseCode.Success)
                        {
                            return Failed($"Failed to read MAD sector {madSectorNumber}: 0x{response.ErrorCode:X8}.");
                        }

                        // Unlike the overwrite path, each directory sector here has its own
                        // buffer, so the offset i is taken from that sector's first data block.
                        Array.Copy(response.Data, 0, dataToWrite[madSectorNumber], i, response.Data.Length);
                    }
                }

                foreach (var madSector in encodingInstructions.Mad.MadSectors)
                {
                    var index = madSector.PreferredSectorNumber;
                    // Slots below 16 are in sector 0 and the rest are in sector 16, shifted down
                    // by 16. For example, sector 18 becomes slot 2 of sector 16, at bytes 4 and 5
                    // of that buffer.
                    var madSectorNumber = index < BlockSizeInBytes ? 0 : BlockSizeInBytes;
                    var adjustedIndex = index < BlockSizeInBytes ? index : index - BlockSizeInBytes;
                    // This is the same value pair that PrepareMADData uses as its default for a
                    // sector with no application.
                    dataToWrite[madSectorNumber][adjustedIndex * 2] = 0x02;
                    dataToWrite[madSectorNumber][adjustedIndex * 2 + 1] = 0x00;
                }

                foreach (var madSectorNumber in madSectorNumbers)
                {
                    // Byte 0 of each directory buffer is its checksum over all following bytes: 31
                    // bytes for sector 0 and 47 bytes for sector 16.
                    dataToWrite[madSectorNumber][0] = MAD.Crc8(dataToWrite[madSectorNumber].Skip(1));
                }

                // The directory sectors need not be listed among the sectors that WriteDataToCard
                // writes, so the edited directory is written here, as overwriting does.
                var madWriteSucceeded = WriteMADSectors(mifareClassic, encodingInstructions, madBuffer: madSectorNumbers.SelectMany(madSectorNumber => dataToWrite[madSectorNumber]).ToArray());

                if (!madWriteSucceeded)
                {
                    return Failed("Failed to write MAD sectors, canceling card reset process.");
                }
            }

            // No default key is passed, so each group is written with the configured write key.
            // Groups without write access are skipped and keep their contents.
            var dataWriteSucceeded = WriteDataToCard(mifareClassic, encodingInstructions, dataToWrite);

            if (!dataWriteSucceeded)
            {
                return Failed("Failed to overwrite data on card, canceling card reset process.");
            }

            LogInfo("Finished MifareClassic card reset.");

            return true;
        }

        /// <summary>
        /// Makes no card access. It logs a warning and returns an empty dictionary.
        /// </summary>
        protected override IDictionary<string, string> DoReadFromCard(CCI cci)
        {
            LogWarning("Reading MifareClassic cards is not supported.");
            return new Dictionary<string, string>();
        }

        /// <summary>
        /// Builds one byte buffer per sector number. When MagnaCarta data is configured, its
        /// sectors replace any buffer resolved from the sector's own data elements.
        /// </summary>
        private IDictionary<int, byte[]> PrepareSectorData(
            MifareClassicInstructions instructions,
            IDataContext dataContext)
        {
            var allData = new Dictionary<int, byte[]>();

            var sectors = MifareEncodingHelper.GetSectorsFromEncodingInstructions(instructions);

            foreach (var sectorNumber in sectors.Keys)
            {
                var sector = sectors[sectorNumber];

                // The sector's data elements are resolved against the context, which holds the
                // input fields and the serial number, and are then turned into bytes. Length is
                // not checked here. WriteDataToCard rejects buffers longer than their sector.
                allData[sectorNumber] = sector.DataElements.Resolve(dataContext).ToByteArray(true);
            }

            // MagnaCarta data needs both the mapping and its MM10 part. Without both, only the
            // buffers resolved above are used.
            if (instructions.MagnaCartaData != null && instructions.MagnaCartaData.MM10Data != null)
            {
                var mcData = PrepareMagnaCartaSectorData(instructions, dataContext);

                foreach (var sectorNumber in mcData.Keys)
                {
                    allData[sectorNumber] = mcData[sectorNumber];
                }
            }

            return allData;
        }

        /// <summary>
        /// Builds section 2 MagnaCarta data across a contiguous run of sectors and splits it into
        /// one buffer per sector. It throws InvalidOperationException when creating section 2
        /// fails.
        /// </summary>
        private IDictionary<int, byte[]> PrepareMagnaCartaSectorData(
            MifareClassicInstructions instructions,
            IDataContext dataContext)
        {
            LogInfo("CCI contains MagnaCarta mapping, creating MagnaCarta data for sectors.");

            var extendedData = MagnaCartaHelper.GetExtendedMagnaCartaData(
                instructions.MagnaCartaData.MM10Data,
                dataContext,
                LogWarning);

            // The extended field values, which have been logged as warnings where a value is
            // missing, become the input structure that section 2 is built from.
            var magnaCartaData = new CardEncoding.MagnaCarta.Fpm.MM_DATA(extendedData);

            // The buffer spans all covered sectors. For example, StartSector 1 with SectorCount 3
            // gives 3 × 48 = 144 bytes. Including sector 0 adds 32 bytes, and each sector from 32
            // up adds 240.
            var bufferSize = (ushort)Enumerable.Range(
                instructions.MagnaCartaData.StartSector,
                instructions.MagnaCartaData.SectorCount).Sum(sectorNumber => SectorSizeInBytes(sectorNumber));

            var buffer = new byte[bufferSize];
            Exception section2Exception = null;

            // Create section 2 MagnaCarta data in a separate STA thread.
            var section2Thread = new Thread(() =>
            {
                try
                {
                    // Section 2 data is written into the shared buffer from the worker thread.
                    // bufferSize is passed by reference.
                    var result = CardEncoding.MagnaCarta.Fpm.CreateSection2(magnaCartaData, buffer, ref bufferSize);

                    LogInfo($"CreateSection2 returned: '{result}'.");
                }
                catch (Exception ex)
                {
                    LogWarning($"Exception thrown when calling CreateSection2: {ex.GetType().Name}: '{ex.Message}'.");
                    // The exception is kept in a captured local, so it reaches the calling thread
                    // after Join and is rethrown there as the inner exception.
                    section2Exception = ex;
                }
            });
            // The apartment state must be set before Start. Join blocks the caller until the
            // buffer is filled or the exception is recorded.
            section2Thread.SetApartmentState(ApartmentState.STA);
            section2Thread.Start();
            section2Thread.Join();

            // Without section 2 the buffer holds no valid data, so the covered sectors must not be
            // written.
            if (section2Exception != null)
            {
                throw new InvalidOperationException("Failed to create MagnaCarta section 2 data.", section2Exception);
            }

            var allData = new Dictionary<int, byte[]>();

            // Running offset into the buffer. It advances by each sector's size, so with
            // StartSector 1, sector 1 gets bytes 0 to 47 and sector 2 gets bytes 48 to 95.
            var start = 0;

            for (var i = instructions.MagnaCartaData.StartSector; i < instructions.MagnaCartaData.StartSector + instructions.MagnaCartaData.SectorCount; i++)
            {
                var sectorSize = SectorSizeInBytes(i);

                var sectorBuffer = buffer.Skip(start).Take(sectorSize).ToArray();

                allData[i] = sectorBuffer;

                start += sectorSize;
            }

            return allData;
        }

        /// <summary>
        /// Decides whether the card still uses this factory key A. It picks the first configured
        /// sector whose target key A differs from it and checks whether the factory key still opens
        /// that sector.
        /// </summary>
        private bool IsCardInFactoryConfiguration(
            MifareClassicInstructions instructions,
            MifareClassic mifareClassic,
            byte[] factoryKeyA)
        {
            // Sectors whose target key A equals the factory key are skipped, because a successful
            // authentication there would not show whether the card has been keyed yet.
            var firstSectorWithKeys = MifareEncodingHelper.GetSectorsFromEncodingInstructions(instructions).FirstOrDefault(
                kv => kv.Value.AccessSettings != null
                    && !Util.HexStringToByteArray(kv.Value.AccessSettings.KeyA).SequenceEqual(factoryKeyA));

            // FirstOrDefault on a dictionary returns a default pair with a null Value when no
            // sector matches, and this is how that case is detected.
            if (firstSectorWithKeys.Value == null)
            {
                // Can't be determined, assume yes.
                return true;
            }

            var sectorNumber = firstSectorWithKeys.Key;

            // One authentication against block 0 of that sector decides the result. Any response
            // other than Success is treated as not in factory configuration.
            return mifareClassic.Authenticate(sectorNumber, 0, MifareClassic.KeyType.MifareClassicKeyTypeA, factoryKeyA)
                == MifareClassicResponseCode.Success;
        }

        /// <summary>
        /// Leaves the session authenticated with whichever key may write the sector trailer. It
        /// first authenticates with key A, reads the trailer and decodes its access condition. If
        /// that condition needs key B, it authenticates again with key B. It returns the result of
        /// Failed when authentication, the read or the access check fails.
        /// </summary>
        private bool AuthenticateWithWriteKeyForSectorTrailer(
            MifareClassic mifareClassic,
            int sectorNumber,
            byte[] keyA,
            byte[] keyB)
        {
            var authenticationKeyType = MifareClassic.KeyType.MifareClassicKeyTypeA;

            // Key A must be able to read the trailer, because the access bits are read from the
            // trailer itself. A card where key A cannot read it fails at the read step.
            var authResult = mifareClassic.Authenticate(
                sectorNumber,
                LastBlockNumberForGroup(sectorNumber, 3),
                authenticationKeyType,
                keyA);

            if (authResult != MifareClassicResponseCode.Success)
            {
                return Failed($"Failed to authenticate for trailer block in sector {sectorNumber}: {authResult}.");
            }

            var trailerReadResponse = mifareClassic.ReadBinaryData(
                sectorNumber,
                LastBlockNumberForGroup(sectorNumber, 3),
                BlockSizeInBytes);

            // The access bits decoded below come from this response, so a failed read stops the
            // method before any condition is checked.
            if (trailerReadResponse.Status != MifareClassicResponseCode.Success)
            {
                return Failed($"Failed to read trailer block from sector {sectorNumber}: {trailerReadResponse}.");
            }
            
            var sectorKeyType = MifareClassic.KeyType.MifareClassicKeyTypeA;

            // Get info about access to sectortrailer; are we allowed to write using keyA or keyB? Or both. 
            var trailerAccess = MifareUtil.GetTrailerAccessCondition(trailerReadResponse.Data);

            // Only three trailer conditions are accepted. Any other condition, including one where
            // no key may write the trailer, ends the method with a failure.
            if (trailerAccess == MifareUtil.TrailerAccessCondition.ReadKeyAWriteKeyA)
            {
                sectorKeyType = MifareClassic.KeyType.MifareClassicKeyTypeA;
            }
            else if (trailerAccess == MifareUtil.TrailerAccessCondition.ReadKeyAWriteKeyB
                || trailerAccess == MifareUtil.TrailerAccessCondition.ReadKeyABWriteKeyB)
            {
                sectorKeyType = MifareClassic.KeyType.MifareClassicKeyTypeB;
            }
            else
            {
                return Failed($"No write access for trailer block in sector {sectorNumber}.");
            }

            // Authenticate with the write key if needed.
            if (authenticationKeyType != sectorKeyType)
            {
                // Only key B is reached here, because key A needs no second authentication. The
                // keyB argument is used only on this path.
                var key = sectorKeyType == MifareClassic.KeyType.MifareClassicKeyTypeA ? keyA : keyB;

                var writeKeyAuthResult = mifareClassic.Authenticate(
                    sectorNumber,
                    LastBlockNumberForGroup(sectorNumber, 3),
                    sectorKeyType,
                    key);

                if (writeKeyAuthResult != MifareClassicResponseCode.Success)
                {
                    return Failed($"Failed to authenticate with default write key for trailer block in sector {sectorNumber}: {writeKeyAuthResult}.");
                }
            }

            return true;
        }

        /// <summary>
        /// Writes the directory trailer and data for sector 0, and for sector 16 on 4K cards. When
        /// no buffer is passed, a new directory is built from the instructions. The default keys,
        /// when given, are used only to open the existing trailer. Afterwards both trailers hold
        /// the public key A and the record's private key B.
        /// </summary>
        private bool WriteMADSectors(
            MifareClassic mifareClassic,
            MifareClassicInstructions instructions,
            byte[] defaultKeyA = null,
            byte[] defaultKeyB = null,
            byte[] madBuffer = null)
        {
            LogInfo("Starting to write MAD sectors.");

            if (!HasMAD(instructions))
            {
                LogInfo("No MAD sectors defined, skipping MAD sector writing.");

                return true;
            }

            // Prepare MAD sector data.
            madBuffer = madBuffer ?? PrepareMADData(instructions);

            // 1K cards have one directory sector and 4K cards have two. The buffer passed in must
            // match: 32 or 80 bytes.
            var madSectorNumbers = instructions.CardSize == MifareClassicCardSize.OneK ? new[] { 0 } : new[] { 0, 16 };

            foreach (var madSectorNumber in madSectorNumbers)
            {
                // Dividing by 16 maps sector 0 to key record 0 and sector 16 to key record 1.
                var keyA = defaultKeyA ?? Util.HexStringToByteArray(instructions.Mad.Keys[madSectorNumber / BlockSizeInBytes].KeyA);

                // Sector 0's configured key A is replaced only when no factory key is given. A
                // given default key A is used as is.
                if (madSectorNumber == 0 && defaultKeyA == null)
                {
                    // Regular A-key for MAD sectors is public, reset to public key if card has been configured to different A-key.
                    keyA = PublicMADKey;
                }

                var keyB = defaultKeyB ?? Util.HexStringToByteArray(instructions.Mad.Keys[madSectorNumber / BlockSizeInBytes].KeyB);

                // Any failure in this call ends the method. No data of this or any later directory
                // sector is written after it.
                var keyAuthSucceeded = AuthenticateWithWriteKeyForSectorTrailer(mifareClassic, madSectorNumber, keyA, keyB);

                if (!keyAuthSucceeded)
                {
                    return Failed($"Failed to authenticate with write key for MAD sector {madSectorNumber}, canceling writing MAD sectors.");
                }

                // Get the private key from the key record of this MAD sector.
                var keyRecordWithPrivateKeyB = madSectorNumber == 0 ? instructions.Mad.Keys.FirstOrDefault() : instructions.Mad.Keys.Skip(1).FirstOrDefault();

                // The record that supplies key B here is the same one as above, taken as the first
                // or second entry. A missing record or an empty key B stops the write before the
                // trailer is changed.
                if (keyRecordWithPrivateKeyB == null || string.IsNullOrEmpty(keyRecordWithPrivateKeyB.KeyB))
                {
                    return Failed($"No private MAD key found for MAD sector {madSectorNumber}, canceling writing MAD sectors.");
                }

                // The trailer is written before the data. The new trailer only allows data writes
                // with the private key B, so the method authenticates with that key afterwards.
                var madTrailerWriteSucceeded = WriteMADSectorTrailer(mifareClassic, instructions, madSectorNumber, keyRecordWithPrivateKeyB);

                if (!madTrailerWriteSucceeded)
                {
                    return Failed($"Failed to write MAD sector trailer, canceling writing MAD sectors.");
                }

                // Authenticate with private key to write MAD.
                var authResult = mifareClassic.Authenticate(
                    madSectorNumber,
                    LastBlockNumberForGroup(madSectorNumber, 3),
                    MifareClassic.KeyType.MifareClassicKeyTypeB,
                    Util.HexStringToByteArray(keyRecordWithPrivateKeyB.KeyB));

                // The new key B must now open the sector. If it does not, the trailer has been
                // changed but the directory blocks have not been written.
                if (authResult != MifareClassicResponseCode.Success)
                {
                    return Failed($"Failed to authenticate with private write key for MAD sector {madSectorNumber}: {authResult}, canceling writing MAD sectors.");
                }

                var start = FirstWriteableBlockForSector(madSectorNumber);

                // Sector 0 takes the first 32 bytes and sector 16 takes everything after them.
                // With an 80-byte buffer that is 48 bytes, or three blocks.
                var madDataForSector = madSectorNumber == 0 ? madBuffer.Take(32).ToArray() : madBuffer.Skip(32).ToArray();

                // Integer division drops any trailing partial block. Sector 0 gets blocks 1 and 2,
                // and sector 16 gets blocks 0 to 2.
                for (var i = 0; i < madDataForSector.Length / BlockSizeInBytes; i++)
                {
                    // Write 16 bytes at a time.
                    var response = mifareClassic.WriteBinaryData(
                        madSectorNumber,
                        start + i,
                        madDataForSector.Skip(i * BlockSizeInBytes).Take(BlockSizeInBytes).ToArray());

                    if (response.Status != MifareClassicResponseCode.Success)
                    {
                        return Failed($"Failed to write MAD data to sector {madSectorNumber}: 0x{response.ErrorCode:X4}, canceling writing MAD sectors.");
                    }
                }
            }

            LogInfo("Finished writing MAD sectors.");

            return true;
        }

        /// <summary>
        /// Builds and writes a directory sector trailer with the public key A and the record's key
        /// B. Both keys may read it and only key B may write it. The caller must already be
        /// authenticated for writing this sector's trailer.
        /// </summary>
        private bool WriteMADSectorTrailer(
            MifareClassic mifareClassic,
            MifareClassicInstructions instructions,
            int sectorNumber,
            SectorAccessSettings sectorKeySettings)
        {
            // For sector 0 according to the spec the access condition for block 0 might be something else than the default.
            // Handle that condition, use write access conditions as they are defined in the given key record.
            var block0AccessCondition = MifareUtil.BlockAccessCondition.ReadKeyABWriteKeyAB;

            if (sectorNumber == 0)
            {
                // Only sector 0 takes its block 0 access condition from the key record. In every
                // other directory sector, all three data groups get read and write access with
                // either key.
                block0AccessCondition = MifareEncodingHelper.GetBlockAccessCondition(sectorKeySettings.BlockAccessSettings[0]);
            }

            var hasMAD = instructions.Mad.IsMultiApplicationsCard;
            var madVersion = instructions.CardSize == MifareClassicCardSize.OneK ? 1 : 2;

            // Only sector 0 gets a general purpose byte built from flags: one always set, the
            // multi-application flag from the instructions, and the directory version, which is 1
            // for 1K and 2 otherwise. Sector 16 gets zero.
            var generalPurposeByte = sectorNumber == 0 ? Util.BitsToByte(true, hasMAD, false, false, false, false, madVersion == 2, madVersion == 1) : (byte)0x00;

            var madTrailerData = MifareClassicUtil.GetSectorTrailerData(
                PublicMADKey,
                Util.HexStringToByteArray(sectorKeySettings.KeyB),
                block0AccessCondition,
                MifareUtil.BlockAccessCondition.ReadKeyABWriteKeyAB,
                MifareUtil.BlockAccessCondition.ReadKeyABWriteKeyAB,
                MifareUtil.TrailerAccessCondition.ReadKeyABWriteKeyB,
                generalPurposeByte
            );

            // The trailer is written to the sector's last block: block 3 here, because directory
            // sectors are below 32.
            var madTrailerWriteResponse = mifareClassic.WriteBinaryData(
                sectorNumber,
                LastBlockNumberForGroup(sectorNumber, 3),
                madTrailerData);

            if (madTrailerWriteResponse.Status != MifareClassicResponseCode.Success)
            {
                return Failed($"Failed to write trailer for MAD sector {sectorNumber}: 0x{madTrailerWriteResponse.ErrorCode:X4}.");
            }

            return true;
        }

        /// <summary>
        /// Builds a new directory for the instructions: 32 bytes for 1K and 80 for 4K. Unnamed
        /// slots hold the no-application default. The publisher byte is set, and one checksum byte
        /// is written per directory sector.
        /// </summary>
        private byte[] PrepareMADData(MifareClassicInstructions instructions)
        {
            var madBuffer = instructions.CardSize == MifareClassicCardSize.OneK ? new byte[32] : new byte[80];

            // Default to no application present for all sectors
            for (var i = 0; i < madBuffer.Length; i += 2)
            {
                // The loop sets every even offset, including 0 and 32, which are overwritten by
                // checksums below. The odd offsets stay zero.
                madBuffer[i] = 0x02;
            }

            foreach (var madSector in instructions.Mad.MadSectors)
            {
                // Order of bytes in AID is the order of bytes in buffer.
                var aid = Util.HexStringToByteArray(madSector.AID);

                // Each sector number indexes two bytes in the combined buffer. For example, sector
                // 5 writes bytes 10 and 11, and sector 20 writes bytes 40 and 41, which lie in
                // sector 16's part.
                madBuffer[madSector.PreferredSectorNumber * 2] = aid[0];
                madBuffer[madSector.PreferredSectorNumber * 2 + 1] = aid[1];
            }

            var cardPublisherMadSector = instructions.Mad.MadSectors.FirstOrDefault(
                madSector => madSector.IsCardPublisher);

            // The publisher byte is the publisher's sector number, or 0 when no MAD sector is
            // marked as the card publisher. If several are marked, the first one is used.
            var sectorAndApplicationCode = (byte)(cardPublisherMadSector == null ? 0 : cardPublisherMadSector.PreferredSectorNumber);

            // Card publisher application field
            madBuffer[1] = sectorAndApplicationCode;

            // 1K and 4K both have at least 1 data block of which the CRC has to be calculated.
            madBuffer[0] = MAD.Crc8(madBuffer.Skip(1).Take(31).ToArray());

            if (madBuffer.Length > 32)
            {
                // 4K also has a second data block.
                madBuffer[33] = sectorAndApplicationCode;

                // The second checksum covers bytes 33 to 79, so it must follow the publisher byte
                // written at 33.
                madBuffer[32] = MAD.Crc8(madBuffer.Skip(33).ToArray());
            }

            return madBuffer;
        }

        /// <summary>
        /// Writes each configured sector's buffer into its data block groups, never into the
        /// trailer group. With a default key A, every group authenticates with it. Without one,
        /// each group uses its configured write key, and groups without write access are skipped.
        /// It returns the result of Failed on the first error.
        /// </summary>
        private bool WriteDataToCard(
            MifareClassic mifareClassic,
            MifareClassicInstructions instructions,
            IDictionary<int, byte[]> data,
            IEnumerable<byte> defaultKeyA = null)
        {
            LogInfo("Starting to write data to card.");

            var sectors = MifareEncodingHelper.GetSectorsFromEncodingInstructions(instructions);

            foreach (var sectorNumber in sectors.Keys)
            {
                var sector = sectors[sectorNumber];

                if (sector.AccessSettings == null)
                {
                    return Failed($"No keys specified for sector {sectorNumber}, canceling writing data to card.");
                }

                // The buffer is looked up by sector number from the instructions, so the data
                // dictionary must have an entry for every sector they list.
                var sectorData = data[sectorNumber];
                var firstWriteableBlock = FirstWriteableBlockForSector(sectorNumber);
                var sectorSize = SectorSizeInBytes(sectorNumber);

                // A buffer may be shorter than the sector but not longer. For example, 33 bytes
                // for sector 0, which holds 32, fails before anything is written to that sector.
                if (sectorData.Length > sectorSize)
                {
                    return Failed($"Too much data for sector {sectorNumber}, expected at most {sectorSize}, got {sectorData.Length} bytes, canceling writing data to card.");
                }

                var accessSettings = sector.AccessSettings;

                // Groups 0 to 2 are the data groups, and group 3, the trailer, is never written
                // here. In sector 0 the loop starts at group 1, because block 0 is not writeable.
                for (var blockGroup = firstWriteableBlock; blockGroup < 3; blockGroup++)
                {
                    var firstBlockInGroup = FirstBlockNumberForGroup(sectorNumber, blockGroup);

                    // Stops once the data does not reach the start of this group, counted from the
                    // first writeable block. For example, 20 bytes in sector 1 cover group 0 and
                    // part of group 1, and the loop stops at group 2 (offset 32 > 20).
                    if (sectorData.Count() <= (firstBlockInGroup - firstWriteableBlock) * BlockSizeInBytes)
                    {
                        // No more data for this sector.
                        break;
                    }

                    // If defaultKeyA is specified all blocks at this stage should be writeable.
                    if (defaultKeyA == null)
                    {
                        // A group without a write key is skipped with continue, not break, so
                        // later groups in the same sector are still written.
                        if (!accessSettings.BlockAccessSettings.ContainsKey(blockGroup)
                            || accessSettings.GetWriteKeyName(blockGroup) == SectorKeyName.None)
                        {
                            LogInfo($"Skipping sector {sectorNumber}, block group {blockGroup}: no write access.");

                            continue;
                        }

                        var writeKeyName = accessSettings.GetWriteKeyName(blockGroup);

                        // When both keys may write, key A is used.
                        if (writeKeyName == SectorKeyName.AB)
                        {
                            writeKeyName = SectorKeyName.A;
                        }

                        var writeKeyType = writeKeyName == SectorKeyName.A ? MifareClassic.KeyType.MifareClassicKeyTypeA : MifareClassic.KeyType.MifareClassicKeyTypeB;

                        // Indexing always with the A-key name.
                        var key = Util.HexStringToByteArray(accessSettings.GetKey(writeKeyName, SectorKeyName.A));

                        // Authentication is repeated for each group, with the group number as the
                        // block argument. Below sector 32 this is the group's only block.
                        var authResult = mifareClassic.Authenticate(sectorNumber, blockGroup, writeKeyType, key);

                        if (authResult != MifareClassicResponseCode.Success)
                        {
                            return Failed($"Failed to authenticate for sector {sectorNumber}, block group {blockGroup}: {authResult}, canceling writing data to card.");
                        }
                    }
                    else
                    {
                        // Each block group needs authentication it seems.
                        var authResult = mifareClassic.Authenticate(
                            sectorNumber,
                            blockGroup,
                            MifareClassic.KeyType.MifareClassicKeyTypeA,
                            defaultKeyA);

                        if (authResult != MifareClassicResponseCode.Success)
                        {
                            return Failed($"Failed to authenticate with default key for sector {sectorNumber}, block group {blockGroup}: {authResult}, canceling writing data to card.");
                        }
                    }

                    for (var blockNumber = FirstBlockNumberForGroup(sectorNumber, blockGroup); blockNumber <= LastBlockNumberForGroup(sectorNumber, blockGroup); blockNumber++)
                    {
                        // Offsets count from the first writeable block. In sector 0, block 1 takes
                        // bytes 0 to 15. In sector 1 with 20 bytes, block 0 takes 16 bytes and
                        // block 1 takes the remaining 4, which are passed on as is.
                        var blockData = sectorData.Skip((blockNumber - firstWriteableBlock) * BlockSizeInBytes).Take(BlockSizeInBytes).ToArray();

                        // An empty slice means the buffer ended inside this group, so the rest of
                        // the group's blocks are left untouched.
                        if (!blockData.Any())
                        {
                            // No more data for this sector.
                            break;
                        }

                        var writeResponse = mifareClassic.WriteBinaryData(sectorNumber, blockNumber, blockData);

                        if (writeResponse.Status != MifareClassicResponseCode.Success)
                        {
                            return Failed($"Failed to write data to sector {sectorNumber}, block {blockNumber}: 0x{writeResponse.ErrorCode:X4}, canceling writing data to card.");
                        }
                    }
                }
            }

            LogInfo("Finished writing data to card.");

            return true;
        }

        /// <summary>
        /// Replaces the trailer of every configured non-directory sector with the keys and access
        /// bits from the instructions. Each trailer is opened with the factory key pair. The
        /// directory sectors are skipped when the instructions have a directory, because
        /// WriteMADSectors has already set their trailers.
        /// </summary>
        private bool OverwriteDefaultKeysAndAccessBits(
            MifareClassic mifareClassic,
            MifareClassicInstructions instructions,
            byte[] defaultKeyA,
            byte[] defaultKeyB)
        {
            LogInfo("Starting to overwrite default keys and access bits.");

            var newKeysAndAccessOnlySectors = MifareEncodingHelper.GetSectorsFromEncodingInstructions(instructions);

            foreach (var sectorNumber in newKeysAndAccessOnlySectors.Keys)
            {
                // Without a directory in the instructions, sectors 0 and 16 are treated like any
                // other sector and get their trailer from their own access settings.
                if (HasMAD(instructions) && IsMadSector(sectorNumber))
                {
                    // Skip MAD sectors.
                    continue;
                }

                var newSector = newKeysAndAccessOnlySectors[sectorNumber];

                if (newSector.AccessSettings == null)
                {
                    return Failed($"No keys configured for sector {sectorNumber}, canceling overwriting default keys and access bits.");
                }

                // Must use the default write key.
                var authResult = AuthenticateWithWriteKeyForSectorTrailer(
                    mifareClassic,
                    sectorNumber,
                    defaultKeyA,
                    defaultKeyB);

                if (!authResult)
                {
                    return Failed($"Failed to authenticate with default write key for trailer block in sector {sectorNumber}, canceling overwriting default keys and access bits.");
                }

                // The whole 16-byte trailer is built from the sector's configured keys and access
                // conditions, then written to block 3, or to block 15 from sector 32 up.
                var sectorTrailerData = MifareClassicUtil.GetSectorTrailerData(MifareEncodingHelper.GetMifareClassicSectorAccessConfiguration(newSector));

                var writeTrailerResponse = mifareClassic.WriteBinaryData(sectorNumber, LastBlockNumberForGroup(sectorNumber, 3), sectorTrailerData);

                if (writeTrailerResponse.Status != MifareClassicResponseCode.Success)
                {
                    return Failed($"Failed to write sector trailer for sector {sectorNumber}: 0x{writeTrailerResponse.ErrorCode:X4}, canceling overwriting default keys and access bits.");
                }
            }

            LogInfo("Overwritten default sector keys.");

            return true;
        }

        /// <summary>
        /// Replaces trailers using whatever keys open the card now. The directory trailers are
        /// rewritten first, using old keys from the old sectors or old directory records, or else
        /// factory keys. Every other configured sector is then opened with its old key pair, or
        /// with a factory pair when the old layout lacks that sector, and rewritten from the new
        /// settings.
        /// </summary>
        private bool OverwriteOldKeysAndAccessBits(
            MifareClassic mifareClassic,
            MifareClassicInstructions oldInstructions,
            MifareClassicInstructions newInstructions)
        {
            LogInfo("Starting to overwrite old keys and access bits.");

            var oldSectors = MifareEncodingHelper.GetSectorsFromEncodingInstructions(oldInstructions);
            var newKeysAndAccessOnlySectors = MifareEncodingHelper.GetSectorsFromEncodingInstructions(newInstructions);

            // In case this was a NDEF/MAD card and not all sectors are defined in sector array of the new instructions,
            // then MAD sector trailers need to be overwritten too.
            if (HasMAD(newInstructions))
            {
                var madSectorNumbers = newInstructions.CardSize == MifareClassicCardSize.OneK ? new[] { 0 } : new[] { 0, 16 };

                foreach (var madSectorNumber in madSectorNumbers)
                {
                    // From the original instructions, either fetch from the sector itself or from mad comp keys.
                    byte[] oldKeyB = null;

                    if (oldSectors.ContainsKey(madSectorNumber))
                    {
                        var accessSettings = oldSectors[madSectorNumber].AccessSettings;

                        // The old trailer write key is looked up through GetKey with the A-key
                        // name, as in WriteDataToCard.
                        oldKeyB = Util.HexStringToByteArray(accessSettings.GetKey(accessSettings.GetWriteKeyName(3), SectorKeyName.A));
                    }
                    else if (HasMAD(oldInstructions))
                    {
                        // Sector 0 uses old key record 0 and sector 16 uses record 1.
                        oldKeyB = Util.HexStringToByteArray(oldInstructions.Mad.Keys[madSectorNumber == 0 ? 0 : 1].KeyB);
                    }

                    // In some cases we may have to use the factory keys, we'll just blindly try with both regardless of autodetect results.
                    var canOverwriteMADSector = false;

                    if (oldKeyB == null)
                    {
                        foreach (var (factoryKeyA, factoryKeyB) in FactoryKeyPairs)
                        {
                            // Each factory key is tried on block 3 as key A and then as key B. Any
                            // success counts, and the trailer write below fails later if the key
                            // cannot actually write.
                            if (mifareClassic.Authenticate(
                                    madSectorNumber,
                                    3,
                                    MifareClassic.KeyType.MifareClassicKeyTypeA,
                                    factoryKeyA) == MifareClassicResponseCode.Success
                                || mifareClassic.Authenticate(
                                    madSectorNumber,
                                    3,
                                    MifareClassic.KeyType.MifareClassicKeyTypeB,
                                    factoryKeyB) == MifareClassicResponseCode.Success)
                            {
                                canOverwriteMADSector = true;
                                break;
                            }
                        }
                    }
                    else
                    {
                        // The old key is tried as key A and then as key B, and the first type that
                        // authenticates is used for the trailer write.
                        var keyTypes = new[] { MifareClassic.KeyType.MifareClassicKeyTypeA, MifareClassic.KeyType.MifareClassicKeyTypeB };

                        foreach (var keyType in keyTypes)
                        {
                            if (mifareClassic.Authenticate(
                                    madSectorNumber,
                                    3,
                                    keyType,
                                    oldKeyB) == MifareClassicResponseCode.Success)
                            {
                                canOverwriteMADSector = true;
                                break;
                            }
                        }
                    }

                    if (!canOverwriteMADSector)
                    {
                        return Failed($"Failed to authenticate for write access for MAD sector {madSectorNumber} trailer, canceling overwriting old keys.");
                    }

                    // The new trailer takes its key B and sector 0's block 0 condition from the
                    // new instructions' record for this directory sector.
                    var success = WriteMADSectorTrailer(
                        mifareClassic,
                        newInstructions,
                        madSectorNumber,
                        newInstructions.Mad.Keys[madSectorNumber == 0 ? 0 : 1]);

                    if (!success)
                    {
                        return Failed($"Failed to overwrite MAD sector {madSectorNumber} trailer, canceling overwriting old keys.");
                    }
                }
            }

            foreach (var sectorNumber in newKeysAndAccessOnlySectors.Keys)
            {
                // Directory sectors are skipped because their trailers were rewritten above.
                if (HasMAD(newInstructions) && IsMadSector(sectorNumber))
                {
                    continue;
                }

                var newSector = newKeysAndAccessOnlySectors[sectorNumber];

                if (newSector.AccessSettings == null)
                {
                    return Failed($"No keys configured for sector {sectorNumber}, canceling overwriting old keys and access bits.");
                }

                // A sector missing from the old layout is treated as still holding factory keys.
                var oldSector = oldSectors.ContainsKey(sectorNumber) ? oldSectors[sectorNumber] : null;

                // A sector the old layout does not hold still has a factory trailer, with either
                // factory key pair.
                var oldKeyPairs = oldSector == null
                    ? FactoryKeyPairs
                    : new[] { (Util.HexStringToByteArray(oldSector.AccessSettings.KeyA), Util.HexStringToByteArray(oldSector.AccessSettings.KeyB)) };

                // Authenticate with the write key of the original card, not that of the new file.
                var authResult = oldKeyPairs.Any(oldKeys => AuthenticateWithWriteKeyForSectorTrailer(
                    mifareClassic,
                    sectorNumber,
                    oldKeys.Item1,
                    oldKeys.Item2));

                // Any stops at the first pair whose authentication succeeds. A failed attempt is
                // still reported through Failed before the next pair is tried.
                if (!authResult)
                {
                    return Failed($"Failed to authenticate with old write key for trailer block in sector {sectorNumber}, canceling overwriting old keys and access bits.");
                }

                // The trailer is built from the new sector's settings, exactly as in
                // OverwriteDefaultKeysAndAccessBits.
                var sectorTrailerData = MifareClassicUtil.GetSectorTrailerData(MifareEncodingHelper.GetMifareClassicSectorAccessConfiguration(newSector));

                var writeTrailerResponse = mifareClassic.WriteBinaryData(sectorNumber, LastBlockNumberForGroup(sectorNumber, 3), sectorTrailerData);

                if (writeTrailerResponse.Status != MifareClassicResponseCode.Success)
                {
                    return Failed($"Failed to overwrite sector trailer for sector {sectorNumber}: 0x{writeTrailerResponse.ErrorCode:X4}, canceling overwriting old keys and access bits.");
                }
            }

            LogInfo("Overwritten old sector keys.");

            return true;
        }

        /// <summary>
        /// A directory counts only when the Mad section exists and names at least one sector. A Mad
        /// section with keys but no sectors is treated as no directory.
        /// </summary>
        private static bool HasMAD(MifareClassicInstructions instructions)
        {
            return instructions.Mad != null && instructions.Mad.MadSectors.Any();
        }

        /// <summary>
        /// This is the block that reads, writes and directory authentication start from in each
        /// sector.
        /// </summary>
        private static int FirstWriteableBlockForSector(int sectorNumber)
        {
            // Block 0 of sector 0 holds manufacturer data and is never writeable.
            if (sectorNumber == 0)
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Below sector 32, a group is one block, so its number is also its first block. From
        /// sector 32 up, groups are five blocks long: group 1 starts at block 5 and group 3, the
        /// trailer, at block 15.
        /// </summary>
        private static int FirstBlockNumberForGroup(int sectorNumber, int blockGroup)
        {
            // See topic 7.5.3.5 in MF1S70yyX_V1 data sheet for details on block groups.

            if (sectorNumber < 32)
            {
                // Sectors 0-31. First block group start from first block number.
                return blockGroup;
            }

            // Sectors 32-39. Each block group holds 5 blocks.
            // MF1ICS70 (4K) cards have sectors 32-39 that are each 16 blocks large.
            return blockGroup * 5;
        }

        /// <summary>
        /// From sector 32 up, a data group ends four blocks after its start, for example group 2
        /// ends at block 14. Group 3 is the single trailer block 15, which is why it is handled
        /// separately from the formula, which would give 19.
        /// </summary>
        private static int LastBlockNumberForGroup(int sectorNumber, int blockGroup)
        {
            if (sectorNumber < 32)
            {
                return blockGroup;
            }

            if (blockGroup == 3)
            {
                return 15;
            }

            return blockGroup * 5 + 4;
        }

        /// <summary>
        /// Fixed directory sector numbers. Callers also check HasMAD, since sectors 0 and 16 are
        /// treated as directory sectors only when the instructions define a directory.
        /// </summary>
        private static bool IsMadSector(int sectorNumber)
        {
            return sectorNumber == 0 || sectorNumber == 16;
        }

        /// <summary>
        /// Returns data bytes only, never trailer bytes. For example, sector 0 gives 32, sector 5
        /// gives 48 and sector 35 gives 240. These sizes cap buffers in WriteDataToCard and add up
        /// to the MagnaCarta buffer size.
        /// </summary>
        private static int SectorSizeInBytes(int sectorNumber)
        {
            if (sectorNumber == 0)
            {
                // Sector 0 is special, has 2 blocks for user data and 1 block for admin data (keys etc).
                return 2 * BlockSizeInBytes;
            }

            if (sectorNumber < 32)
            {
                // Sectors 1-31 (regardless of 1K or 4K cards) have 3 blocks for user data and 1 block for keys and access settings.
                return 3 * BlockSizeInBytes;
            }

            // Sectors 32-39 (only in 4K cards) have 15 blocks for data (these sectors have 16 blocks in total).
            return 15 * BlockSizeInBytes;
        }
    }
}
