/*
 * Runs one encoding pass from a parsed CCI description. A CCI that reports errors is rejected.
 * Otherwise Yek data may first overlay Mifare Classic keys and access conditions, and a card
 * implementation is chosen to match the instruction type and the reader's capabilities. The pass
 * then connects, reads the serial number, and runs the read instructions before the write
 * instructions. The card is disposed when the pass ends, and any exception is logged and turned
 * into a failure result.
 */
using ChipEncoding;
using ChipEncoding.CardReaders;
using ChipEncoding.Cards;
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using TimeSpan = System.TimeSpan;
using CCIParser.Chip;
using CCIParser.Chip.Classic;
using CCIParser.Chip.Desfire;
using CCIParser.Chip.IClass;
using CCIParser.Chip.Plus;
using CCIParser.Chip.ProxCard;
using CCIParser.Chip.UhfGen2;
using YekParser;
using Sector = CCIParser.Chip.Classic.Sector;
using SectorAccessSettings = CCIParser.Chip.Classic.SectorAccessSettings;

namespace CardEncoding
{
    public static class CardEncoder
    {
        /// <summary>
        /// Returns Failure on CCI errors, on a failed connection when reentryCheck is off, on a
        /// failed reconnection or on any exception. Otherwise the result carries the serial number
        /// and is successful only if both reading and writing succeeded.
        /// </summary>
        public static EncodingResult EncodeCard(CCIParser.Chip.CCI cci, System.Collections.Generic.IDictionary<string, string> cardData, ICardReader cardReader, bool reentryCheck = false, Yek yekData = null, Action<EncodingLogLevel, string> logger = null)
        {
            try
            {
                if (cci.Errors().Any())
                {
                    logger?.Invoke(EncodingLogLevel.Info, $"Invalid CCI file: [{string.Join("\n", cci.Errors())}]");
                    return EncodingResult.Failure();
                }

                // The Yek overlay is applied before the card is created, so the updated keys and
                // access settings are already in place for the read and write instructions.
                if (cci.EncodingInstructions is MifareClassicInstructions classicInstructions
                    && yekData != null)
                {
                    UpdateMifareClassicKeysAndSettingsFromYek(classicInstructions, yekData);
                }

                // GetCardInstance throws when the reader does not fit the chip type, and the catch
                // below turns that into Failure.
                using (ICard card = GetCardInstance(cardReader, cci.EncodingInstructions, logger))
                {
                    // Connect to card
                    if (cardReader.ConnectToCard(TimeSpan.FromSeconds(10)) !=
                        CardConnectResult.Success)
                    {
                        // With reentryCheck set, a failed first connection is not fatal, because
                        // the block below disconnects and connects again anyway.
                        if (!reentryCheck)
                        {
                            return EncodingResult.Failure();
                        }
                    }

					if (reentryCheck)
					{
						// ICs like SLE68R21 take over 2 seconds before they become fully functional after connection
                        // So first disconnect then sleep for 4 seconds before connecting again.
                        cardReader.DisconnectFromCard();
                        Thread.Sleep(TimeSpan.FromSeconds(4));

                        if (cardReader.ConnectToCard(TimeSpan.FromSeconds(10)) !=
                        CardConnectResult.Success)
                        {
                            return EncodingResult.Failure();
                        }
					}

                    // Get serial number
                    byte[] cardSerialNumber = card.GetCardSerialNumber(cci.CardSerialNumberOrder == ByteOrder.BigEndian);

                    // Process read instructions
                    IDictionary<string, string> cardReadData = null;
                    // A null read result marks failure, but the write instructions below still
                    // run.
                    bool success = true;
                    if (cci.HasReadInstructions())
                    {
                        logger?.Invoke(EncodingLogLevel.Info, $"Processing read instructions");
                        cardReadData = card.ReadFromCard(cci);
                        success = success && cardReadData != null;
                    }

                    // Process write instructions
                    if (cci.HasWriteInstructions())
                    {
                        logger?.Invoke(EncodingLogLevel.Info, $"Processing write instructions");
                        // &= keeps an earlier read failure even when the write succeeds.
                        success &= card.EncodeCard(cci, cardData);
                    }

                    // cardReadData stays null when the CCI has no read instructions.
                    return new EncodingResult(success, cardSerialNumber, cci.CardSerialNumberOrder, cardReadData);
                }
            }
            catch (Exception exception)
            {
                logger?.Invoke(EncodingLogLevel.Error, $"Exception occurred during encoding: {exception}");
                return EncodingResult.Failure();
            }
        }

		/// <summary>
		/// Each instruction type needs the reader to implement the matching reader interface, or
		/// NotSupportedException is thrown. Hitag2 accepts any reader. Patterns are tested top to
		/// bottom, and the first matching type wins.
		/// </summary>
		public static ICard GetCardInstance(ICardReader cardReader, CCIParser.Chip.IEncodingInstructions instructions, Action<EncodingLogLevel, string> logger)
        {
            switch (instructions)
            {
                case MifarePlusInstructions plusInstructions:
                    if (!(cardReader is IMifarePlusCardReader mifarePlusCardReader))
                    {
                        throw new NotSupportedException($"Card reader '{cardReader?.Name}' does not support chip type '{instructions}'.");
                    }

                    return new MifarePlusCard(mifarePlusCardReader, logger);

                case MifareClassicInstructions classicInstructions:
                    if (!(cardReader is IMifareClassicCardReader mifareClassicCardReader))
                    {
                        throw new NotSupportedException($"Card reader '{cardReader?.Name}' does not support chip type '{instructions}'.");
                    }

                    return new MifareClassicCard(mifareClassicCardReader, logger);

                case MifareDesfireInstructions desfireInstructions:
                    if (!(cardReader is IMifareDesfireCardReader mifareDesfireCardReader))
                    {
                        throw new NotSupportedException($"Card reader '{cardReader?.Name}' does not support chip type '{instructions}'.");
                    }

                    return new MifareDesfireCard(mifareDesfireCardReader, logger);

                case UhfGen2Instructions uhfGen2Instructions:
                    if (!(cardReader is IUhfGen2TagReader uhfGen2TagReader))
                    {
                        throw new NotSupportedException($"Card reader '{cardReader?.Name}' does not support chip type '{instructions}'.");
                    }

                    return new UhfGen2Card(uhfGen2TagReader, logger);

                case IClassInstructions iclassInstructions:
                    if (!(cardReader is IIClassCardReader iClassCardReader))
                    {
                        throw new NotSupportedException($"Card reader '{cardReader?.Name}' does not support chip type '{instructions}'.");
                    }

                    return new IClassCard(iClassCardReader, logger);

                case Hitag2Instructions hitag2Instructions:
                    return new Hitag2Card(cardReader, logger);

                case ProxCardInstructions proxCardInstructions:
                    if (!(cardReader is IProxCardReader proxCardReader))
                    {
                        throw new NotSupportedException($"Card reader '{cardReader?.Name}' does not support chip type '{instructions}'.");
                    }

                    return new ProxCard(proxCardReader, logger);

                default:
                    // Instruction types not listed above, including null, end here.
                    throw new NotImplementedException($"Unknown chip type '{instructions}'.");
            }
        }

        /// <summary>
        /// Maps the instruction kind to how the reader talks to the chip. Types not listed,
        /// including null instructions, fall through to Wired.
        /// </summary>
        public static EncodingType GetEncodingType(CCIParser.Chip.CCI cci)
        {
            switch (cci.EncodingInstructions)
            {
                case MifareClassicInstructions classicInstructions:
                case MifarePlusInstructions classicPlusInstructions:
                case MifareDesfireInstructions desfireInstructions:
                case IClassInstructions iclassInstructions:
                    return EncodingType.Wired;

                case Hitag2Instructions hitag2Instructions:
                case ProxCardInstructions proxCardInstructions:
                    return EncodingType.None;

                case UhfGen2Instructions uhfGen2Instructions:
                    return EncodingType.Wireless;
            }

            return EncodingType.Wired;
        }

        /// <summary>
        /// For each Yek sector index, an existing CCI sector with the same index has its access
        /// settings replaced. Otherwise a new sector is stored under that index. CCI sectors at
        /// indices beyond the Yek sector count are left as they were.
        /// </summary>
        public static void UpdateMifareClassicKeysAndSettingsFromYek(MifareClassicInstructions classicInstructions, Yek yekData)
        {
            // The map is built once before the loop. Sectors added during the loop never clash
            // with it, because each index is visited only once.
            System.Collections.Generic.Dictionary<int, Sector> cciSectorMap = MifareEncodingHelper.GetSectorsFromEncodingInstructions(classicInstructions);

            for (int index = 0; index < yekData.Sectors.Length; ++index)
            {
                YekSector yekSector = yekData.Sectors[index];

                if (cciSectorMap.ContainsKey(index))
                {
                    UpdateCciSectorWithYekSector(cciSectorMap[index], yekSector);
                }
                else
                {
                    Sector cciSector = CreateCciSectorFromYekSector(yekSector);
                    classicInstructions.Sectors[index] = cciSector;
                }
            }
        }

        private static Sector CreateCciSectorFromYekSector(YekSector yekSector)
        {
            Sector cciSector = new Sector();
            UpdateCciSectorWithYekSector(cciSector, yekSector);

            return cciSector;
        }

        private static void UpdateCciSectorWithYekSector(Sector sector, YekSector yekSector)
        {
            // A fresh settings object replaces the sector's previous access settings entirely
            // rather than merging with them.
            SectorAccessSettings settings = new SectorAccessSettings();
            settings.KeyA = Util.ByteArrayToHexString(yekSector.KeyA);
            settings.KeyB = Util.ByteArrayToHexString(yekSector.KeyB);

            // Builds a trailer-shaped array: six zero bytes in place of key A, then the Yek access
            // bytes, then six zero bytes in place of key B. This puts the access bytes at offset
            // 6, as in a Mifare Classic sector trailer; with four access bytes the array is 16
            // long.
            byte[] accessBits = Enumerable.Repeat((byte)0x00, 6).Concat(yekSector.AccessBits).Concat(Enumerable.Repeat((byte)0x00, 6)).ToArray();
            // Indices 0 to 2 are the sector's data blocks, and the trailer block's conditions are
            // set separately below.
            for (int index = 0; index < 3; ++index)
            {
                settings.BlockAccessSettings[index] = MifareEncodingHelper.GetCciBlockAccessCondition(MifareUtil.GetBlockAccessCondition(accessBits, index));
            }

            settings.TrailerAccessSettings = MifareEncodingHelper.GetCciTrailerAccessCondition(MifareUtil.GetTrailerAccessCondition(accessBits));

            sector.AccessSettings = settings;
        }
    }
}
