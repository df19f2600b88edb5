/*
 * Converts CCI encoding instructions into MIFARE Classic and Plus library settings, and decodes
 * raw card bytes into strings. Sector maps merge plain sectors with MAD sectors. Two tables
 * translate access enums in both directions. Sector settings are built from hex strings, and card
 * bytes are decoded by data format, with a bit extractor for Wiegand card numbers.
 */
using ChipEncoding.Cards.MifareClassic;
using static ChipEncoding.Cards.MifareUtil;
using ChipEncoding.Cards.MifarePlus;
using ChipEncoding.CardReaders;
using CCIParser;
using CCIParser.Chip;
using CCIParser.Chip.Classic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ChipEncoding;

namespace CardEncoding
{
    public static class MifareEncodingHelper
    {
        public static Dictionary<int, Sector> GetSectorsFromEncodingInstructions(MifareClassicPlusInstructions instructions)
        {
            // Copies the sectors into a new dictionary so that adding MAD sectors never changes
            // the instructions' own collection.
            var sectorNumber2Sector = instructions.Sectors
                .ToDictionary(kv => kv.Key, kv => kv.Value);

            if (instructions.Mad != null)
            {
                foreach (var madSector in instructions.Mad.MadSectors)
                {
                    // This check covers both plain sectors and MAD sectors added earlier in the
                    // loop. For example, with sectors 1 and 2 defined, a MAD sector preferring
                    // sector 2 throws.
                    if (sectorNumber2Sector.ContainsKey(madSector.PreferredSectorNumber))
                        throw new Exception(string.Format("MAD sector collision: sector {0} is already taken", madSector.PreferredSectorNumber));
                    sectorNumber2Sector[madSector.PreferredSectorNumber] = madSector.Sector;
                }
            }

            return sectorNumber2Sector;
        }

        /// <summary>
        /// All eight values are distinct, so the reverse lookup below finds at most one key. Note
        /// that AlwaysWithMacKeyB maps to MAC_KeyAB and AlwaysWithMacNoKey maps to Always.
        /// </summary>
        private static readonly Dictionary<SectorBlockAccess, BlockAccessCondition> BlockAccessMapping = new Dictionary<SectorBlockAccess, BlockAccessCondition>
        {
            { SectorBlockAccess.Never, BlockAccessCondition.Never },
            { SectorBlockAccess.NonMacAuthKeyA, BlockAccessCondition.Key_A },
            { SectorBlockAccess.NonMacAuthKeyB, BlockAccessCondition.Key_B },
            { SectorBlockAccess.KeyAB, BlockAccessCondition.Key_AB },
            { SectorBlockAccess.AlwaysWithMacKeyA, BlockAccessCondition.MAC_KeyA },
            { SectorBlockAccess.AlwaysWithMacAnyKey, BlockAccessCondition.MAC_AnyKey },
            { SectorBlockAccess.AlwaysWithMacKeyB, BlockAccessCondition.MAC_KeyAB },
            { SectorBlockAccess.AlwaysWithMacNoKey, BlockAccessCondition.Always },
        };

        public static BlockAccessCondition GetBlockAccessCondition(SectorBlockAccess blockAccess)
        {
            // The indexer throws KeyNotFoundException for any enum value that is missing from the
            // table.
            return BlockAccessMapping[blockAccess];
        }

        public static SectorBlockAccess GetCciBlockAccessCondition(BlockAccessCondition blockAccess)
        {
            // This is a linear reverse lookup. First throws InvalidOperationException when no
            // entry has this value.
            return BlockAccessMapping.First(mapping => mapping.Value == blockAccess).Key;
        }

        /// <summary>
        /// As with the block table, the eight trailer values are distinct, so the reverse lookup
        /// below is unambiguous.
        /// </summary>
        private static readonly Dictionary<SectorTrailerAccess, TrailerAccessCondition> TrailerAccessMapping = new Dictionary<SectorTrailerAccess, TrailerAccessCondition>
        {
            { SectorTrailerAccess.NonMacAuthKeyA, TrailerAccessCondition.Key_A },
            { SectorTrailerAccess.NonMacAuthKeyB, TrailerAccessCondition.Key_B },
            { SectorTrailerAccess.KeyAB, TrailerAccessCondition.Key_AB },
            { SectorTrailerAccess.AlwaysWithMacKeyA, TrailerAccessCondition.MAC_KeyA },
            { SectorTrailerAccess.AlwaysWithMacKeyB, TrailerAccessCondition.MAC_KeyAB },
            { SectorTrailerAccess.AlwaysWithMacAnyKey, TrailerAccessCondition.MAC_AnyKey },
            { SectorTrailerAccess.Never, TrailerAccessCondition.Never },
            { SectorTrailerAccess.AlwaysWithMacNoKey, TrailerAccessCondition.Always },
        };

        public static TrailerAccessCondition GetTrailerAccessCondition(SectorTrailerAccess trailerAccess)
        {
            return TrailerAccessMapping[trailerAccess];
        }

        public static SectorTrailerAccess GetCciTrailerAccessCondition(TrailerAccessCondition trailerAccess)
        {
            return TrailerAccessMapping.First(mapping => mapping.Value == trailerAccess).Key;
        }

        /// <summary>
        /// Parses both keys from hex strings. BlockAccessSettings must have at least three entries.
        /// If the general purpose hex string yields no bytes, FirstOrDefault makes that byte 0.
        /// </summary>
        public static MifareClassicUtil.SectorAccessConfiguration GetMifareClassicSectorAccessConfiguration(Sector sector)
        {
            var accessSettings = sector.AccessSettings;
            var accessConfig = new MifareClassicUtil.SectorAccessConfiguration();

            accessConfig.KeyA = ChipEncoding.Util.HexStringToByteArray(accessSettings.KeyA);
            accessConfig.KeyB = ChipEncoding.Util.HexStringToByteArray(accessSettings.KeyB);
            // Only indices 0 to 2 get block conditions here; the trailer condition is set
            // separately after the loop.
            for (var blockIndex = 0; blockIndex < 3; blockIndex++)
            {
                accessConfig.BlockAccessConditions[blockIndex] = MifareEncodingHelper.GetBlockAccessCondition(accessSettings.BlockAccessSettings[blockIndex]);
            }
            accessConfig.TrailerAccessCondition = MifareEncodingHelper.GetTrailerAccessCondition(accessSettings.TrailerAccessSettings);
            accessConfig.GeneralPurposeByte = ChipEncoding.Util.HexStringToByteArray(sector.AccessSettings.GeneralPurposeByte).FirstOrDefault();

            return accessConfig;
        }

        /// <summary>
        /// Unlike the Classic version, this sets no keys. Index 3 of the loop carries the trailer
        /// condition, while indices 0 to 2 carry block conditions.
        /// </summary>
        public static MifarePlusUtil.SectorAccessConfiguration GetMifarePlusSectorAccessConfiguration(Sector sector)
        {
            var accessSettings = sector.AccessSettings;
            var accessConfig = new MifarePlusUtil.SectorAccessConfiguration();

            for (var blockIndex = 0; blockIndex < 4; blockIndex++)
            {
                if (blockIndex == 3)
                {
                    accessConfig.TrailerAccessCondition = MifareEncodingHelper.GetTrailerAccessCondition(accessSettings.TrailerAccessSettings);
                }
                else
                {
                    accessConfig.BlockAccessConditions[blockIndex] = MifareEncodingHelper.GetBlockAccessCondition(accessSettings.BlockAccessSettings[blockIndex]);
                }

                // Plain-communication flags are copied only for indices present in the settings,
                // including trailer index 3. Absent indices keep the configuration object's
                // defaults.
                if (accessSettings.PlainCommunications.ContainsKey(blockIndex))
                {
                    accessConfig.PlainCommunications[blockIndex] = accessSettings.PlainCommunications[blockIndex];
                }
            }
            accessConfig.GeneralPurposeByte = ChipEncoding.Util.HexStringToByteArray(sector.AccessSettings.GeneralPurposeByte).FirstOrDefault();

            return accessConfig;
        }

        public static string CardDataToString(InputFormat inputFormat, DataFormat dataFormat, ByteOrder byteOrder, Encoding encoding, byte[] cardData, string dateFormat)
        {
            switch (dataFormat)
            {
                case DataFormat.Empty:
                    return "";
                case DataFormat.Ascii:
                case DataFormat.AsciiBitmap:
                case DataFormat.AsciiHexText:
                case DataFormat.Hid37Bit:
                case DataFormat.Hid40BitWiegand:
                case DataFormat.Iso26BitWiegand:
                    // These formats are decoded as text in the given encoding, and byteOrder and
                    // inputFormat play no part.
                    return encoding.GetString(cardData);
                case DataFormat.Pcd:
                case DataFormat.PcdNoSix:
                case DataFormat.PcdNoFivePacked:
                    // For PcdNoFivePacked, a 7-byte input is cut to its first 5 bytes before
                    // decoding.
                    if (dataFormat == DataFormat.PcdNoFivePacked && cardData.Length > 5)
                    {
                        cardData = cardData.Take(5).ToArray();
                    }
                    var number = ChipEncoding.Util.Data.BcdToBigInteger(cardData);
                    // Hexadecimal input gives an uppercase hex result; for example, 1234 becomes
                    // "4D2".
                    return inputFormat == InputFormat.Hexadecimal ? number.ToString("X") : number.ToString();
                case DataFormat.PackedBCD:
                    // At least 4 bytes are required, and longer input is accepted. The date is
                    // rendered with DateTime.ToString in the current culture.
                    if (cardData.Length < 4) throw new ArgumentException(string.Format("BCD-formatted dates must be 4 bytes long, but only {0} bytes were provided.", cardData.Length));
                    return ChipEncoding.Util.Data.BcdToDateTime(cardData).ToString();
                case DataFormat.Binary:
                    {
                        if (byteOrder == ByteOrder.LittleEndian)
                        {
                            // Little-endian bytes are reversed so that the most significant byte
                            // comes first. For example, {0x01, 0x02} gives "0201", which is 513 in
                            // decimal.
                            cardData = cardData.Reverse().ToArray();
                        }
                        var strHex = string.Join("", cardData.Select(b => b.ToString("X2")));
                        // The leading "0" keeps BigInteger.Parse from reading a set top bit as a
                        // sign: "FF" would parse as -1, but "0FF" parses as 255. Empty data gives
                        // "0", which is 0.
                        return inputFormat == InputFormat.Hexadecimal ? strHex : System.Numerics.BigInteger.Parse("0" + strHex, System.Globalization.NumberStyles.HexNumber).ToString();
                    }
                // An empty array yields a length of 0. A length byte larger than the remaining
                // data takes only the bytes that exist, because Take stops at the end.
                case DataFormat.BCDPreceededByLength:
                    // The first byte gives the number of BCD bytes that follow it.
                    return ChipEncoding.Util.Data.BcdToBigInteger(cardData.Skip(1).Take(cardData.FirstOrDefault()).ToArray()).ToString();
                case DataFormat.Hid35BitCorporate1000:
                    // Bits are counted from the most significant bit of byte 0. This format reads
                    // bits 15 to 30, the 36-bit format bits 17 to 39, and the 48-bit format bits 1
                    // to 54.
                    return GetWiegandCardNumber(cardData, 15, 16).ToString();
                case DataFormat.Hid36Bit:
                    return GetWiegandCardNumber(cardData, 17, 23).ToString();
                case DataFormat.HidCorporate1000_48:
                    return GetWiegandCardNumber(cardData, 1, 54).ToString();
                case DataFormat.HexToDecimalText:
                case DataFormat.HexTextString:
                    if (dataFormat == DataFormat.HexToDecimalText)
                    {
                        // For HexToDecimalText, the bytes are first read as hex text and turned
                        // into the bytes that text spells out; both formats then output hex text.
                        cardData = ChipEncoding.Util.HexStringToByteArray(encoding.GetString(cardData));
                    }
                    if (byteOrder == ByteOrder.BigEndian)
                    {
                        // Here it is big-endian data that gets reversed, the opposite of the
                        // Binary case. For example, {0x12, 0x34} gives "3412".
                        cardData = cardData.Reverse().ToArray();
                    }
                    return string.Join("", cardData.Select(b => b.ToString("X2")));
                case DataFormat.Custom:
                    // Throws FormatException when the text does not match dateFormat in the
                    // current culture.
                    return DateTime.ParseExact(encoding.GetString(cardData), dateFormat, System.Globalization.CultureInfo.CurrentCulture).ToString();
                default:
                    throw new NotImplementedException(string.Format("Data format '{0}' is not supported.", dataFormat));
            }
        }

        /// <summary>
        /// Extracts a big-endian bit field. It masks off the leading bits of the first byte,
        /// appends whole bytes up to the byte holding the last bit, then shifts right to drop the
        /// bits after the field. For offset 15 and length 16: startByte is 1 and endByte is 3, the
        /// mask 0xFF &gt;&gt; 7 keeps one bit, bytes 2 and 3 add 16 bits, and a shift of 1 leaves
        /// 16 bits.
        /// </summary>
        private static long GetWiegandCardNumber(byte[] wiegandData, int bitOffset, int bitLength)
        {
            if (bitOffset < 0) throw new ArgumentOutOfRangeException("bitOffset");
            // This range check runs before the bitLength check, so a zero length still requires
            // byte (bitOffset - 1) / 8 to exist.
            if ((bitOffset + bitLength - 1) / 8 >= wiegandData.Length) throw new ArgumentOutOfRangeException("bitLength");
            if (bitLength <= 0) return 0;

            var startByte = bitOffset / 8;
            var endByte = (bitOffset + bitLength - 1) / 8;

            long result = wiegandData[startByte] & (0xFF >> (bitOffset % 8));
            for (int byteNo = startByte + 1; byteNo <= endByte; byteNo++)
            {
                // The accumulated bytes must fit in a long. The 54-bit format spans 7 bytes, which
                // is 56 bits before masking.
                result = (result << 8) | wiegandData[byteNo];
            }
            // Shifting by 7 minus the position of the last bit within its byte drops the trailing
            // bits. For the 54-bit case, the last bit is 54, 54 % 8 = 6, so the shift is 1.
            result >>= (7 - ((bitOffset + bitLength - 1) % 8));

            return result;
        }

    }
}
