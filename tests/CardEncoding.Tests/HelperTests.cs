/*
 * Unit tests that call the static encoding helpers directly with hand-built input and compare the
 * exact output. They cover bit packing, the merging of MAD sectors into the sector map, trailer
 * access bytes, rendering card data per format, building a MagnaCarta record, and iClass layout
 * lookups. Expected values are traced by hand below where they are not plain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CardEncoding;
using CardEncoding.MagnaCarta;
using CCIParser.Chip;
using CCIParser.Chip.Classic;
using CCIParser.Chip.IClass;
using CCIParser.Chip.MagnaCarta;
using CCIParser.Data;
using ChipEncoding;
using ChipEncoding.Cards;
using ChipEncoding.Cards.IClass;
using ChipEncoding.Cards.MifareClassic;
using Xunit;

namespace CardEncoding.Tests
{
    public class HelperTests
    {
        [Fact]
        public void BitBufferPacksBitsFromBitZeroInEitherBitOrder()
        {
            var buffer = new BitBuffer();
            // Trace: bits 0 to 3 of 0x81 give 1,0,0,0. Array bits 7 and 8 from the top are the low
            // bit of 0x01 and the high bit of 0x80, both 1. Next comes one more 1, then bits 4 to
            // 7 of 0xF0, all 1. Packed from bit zero, the first byte is 0x01 | 0x30 | 0x40 | 0x80
            // = 0xF1, and the last three ones spill into 0x07.
            buffer.AddBits(0x81, 0, 4);
            // Offsets count across the whole array, and Big counts bit positions from the top.
            buffer.AddBits(new byte[] { 0x01, 0x80 }, 7, 2, BitBuffer.Endianness.Big);
            buffer.AddBit(true);
            buffer.AddBits(0xF0, 4, 4);

            Assert.Equal(new byte[] { 0xF1, 0x07 }, buffer.ToByteArray());
            // Offset 5 plus 4 bits runs past the end of a byte, and 9 bits cannot come from a
            // one-byte array, so both are refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => buffer.AddBits(0xFF, 5, 4));
            Assert.Throws<ArgumentOutOfRangeException>(() => buffer.AddBits(new byte[] { 0xFF }, 0, 9));
        }

        [Fact]
        public void SectorsAreMergedWithMadSectorsAndACollisionFails()
        {
            var instructions = new MifareClassicInstructions();
            var sector1 = new Sector();
            var madSector = new Sector();
            instructions.Sectors[1] = sector1;
            instructions.Mad = new MadSettings();
            instructions.Mad.MadSectors.Add(new MadSector { PreferredSectorNumber = 2, Sector = madSector });

            // The result maps each sector number to its sector, with each MAD sector placed at its
            // preferred number. The instructions' own Sectors collection stays unchanged.
            var sectors = MifareEncodingHelper.GetSectorsFromEncodingInstructions(instructions);

            Assert.Equal(new[] { 1, 2 }, sectors.Keys.OrderBy(k => k));
            Assert.Same(madSector, sectors[2]);
            Assert.Single(instructions.Sectors);

            // An explicit sector already holds sector 1, so a MAD sector asking for it must fail
            // the whole merge with this exact message.
            instructions.Mad.MadSectors.Add(new MadSector { PreferredSectorNumber = 1, Sector = new Sector() });
            var exception = Assert.Throws<Exception>(() => MifareEncodingHelper.GetSectorsFromEncodingInstructions(instructions));
            Assert.Equal("MAD sector collision: sector 1 is already taken", exception.Message);
        }

        [Theory]
        [InlineData(SectorBlockAccess.KeyAB, SectorTrailerAccess.NonMacAuthKeyA, "FF0780")]
        [InlineData(SectorBlockAccess.NonMacAuthKeyB, SectorTrailerAccess.NonMacAuthKeyB, "787788")]
        public void SectorAccessSettingsMakeATrailerThatReadsBack(SectorBlockAccess blockAccess, SectorTrailerAccess trailerAccess, string accessBytes)
        {
            var settings = new SectorAccessSettings { KeyA = "A0A1A2A3A4A5", KeyB = "B0B1B2B3B4B5", GeneralPurposeByte = "69", TrailerAccessSettings = trailerAccess };
            for (var group = 0; group < 3; group++)
            {
                settings.BlockAccessSettings[group] = blockAccess;
            }

            // Access bytes follow the MIFARE layout ~C2 ~C1, C1 ~C3, C3 C2, with blocks 0 to 2 and
            // the trailer in nibble bits 0 to 3. FF0780 matches block code 000 and trailer code
            // 001, giving C1 = 0, C2 = 0 and C3 = 1000b. 787788 matches block code 100 and trailer
            // code 011.
            var configuration = MifareEncodingHelper.GetMifareClassicSectorAccessConfiguration(new Sector { AccessSettings = settings });
            var trailer = MifareClassicUtil.GetSectorTrailerData(configuration);

            Assert.Equal(("A0A1A2A3A4A5" + accessBytes + "69B0B1B2B3B4B5").HexStringToByteArray(), trailer);
            // Reading the codes back and mapping them to the CCI enums must give the settings
            // again. Block 2 stands for all three groups, since they are set alike.
            Assert.Equal(trailerAccess, MifareEncodingHelper.GetCciTrailerAccessCondition(MifareUtil.GetTrailerAccessCondition(trailer)));
            Assert.Equal(blockAccess, MifareEncodingHelper.GetCciBlockAccessCondition(MifareUtil.GetBlockAccessCondition(trailer, 2)));
        }

        /// <summary>
        /// Rows worth tracing: hexadecimal output shows the BCD value 1234 as 4D2, and 0xEF01 is
        /// 61185. The length byte 03 takes three BCD bytes and drops the FF, and 0x0001579A00 is
        /// 0xABCD (43981) shifted left by 9 bits. The row for 30413042 holds the ASCII text 0A0B.
        /// Empty ignores its data, and HexTextString ignores the little-endian order.
        /// </summary>
        [Theory]
        [InlineData(DataFormat.Empty, InputFormat.Decimal, ByteOrder.BigEndian, "41", "")]
        [InlineData(DataFormat.Ascii, InputFormat.Decimal, ByteOrder.BigEndian, "414243", "ABC")]
        [InlineData(DataFormat.Pcd, InputFormat.Decimal, ByteOrder.BigEndian, "1234", "1234")]
        [InlineData(DataFormat.Pcd, InputFormat.Hexadecimal, ByteOrder.BigEndian, "1234", "4D2")]
        [InlineData(DataFormat.PcdNoFivePacked, InputFormat.Decimal, ByteOrder.BigEndian, "123456789099", "1234567890")]
        [InlineData(DataFormat.Binary, InputFormat.Hexadecimal, ByteOrder.LittleEndian, "0102", "0201")]
        [InlineData(DataFormat.Binary, InputFormat.Decimal, ByteOrder.BigEndian, "EF01", "61185")]
        [InlineData(DataFormat.BCDPreceededByLength, InputFormat.Decimal, ByteOrder.BigEndian, "03123456FF", "123456")]
        [InlineData(DataFormat.Hid35BitCorporate1000, InputFormat.Decimal, ByteOrder.BigEndian, "0001579A00", "43981")]
        [InlineData(DataFormat.HexToDecimalText, InputFormat.Decimal, ByteOrder.BigEndian, "30413042", "0B0A")]
        [InlineData(DataFormat.HexTextString, InputFormat.Decimal, ByteOrder.LittleEndian, "0102", "0102")]
        public void CardDataIsRenderedInItsFormat(DataFormat format, InputFormat inputFormat, ByteOrder byteOrder, string cardData, string expected)
        {
            Assert.Equal(expected, MifareEncodingHelper.CardDataToString(inputFormat, format, byteOrder, Encoding.ASCII, cardData.HexStringToByteArray(), null));
        }

        [Fact]
        public void DatesAreRenderedAndAnUnknownFormatFails()
        {
            // DateTime.ToString follows the current culture, so the expected text is built the
            // same way instead of written out. The custom row parses ASCII text with the given
            // pattern.
            Assert.Equal(new DateTime(2024, 3, 5).ToString(), MifareEncodingHelper.CardDataToString(InputFormat.Decimal, DataFormat.PackedBCD, ByteOrder.BigEndian, Encoding.ASCII, new byte[] { 0x20, 0x24, 0x03, 0x05 }, null));
            Assert.Equal(new DateTime(2024, 3, 5).ToString(), MifareEncodingHelper.CardDataToString(InputFormat.Decimal, DataFormat.Custom, ByteOrder.BigEndian, Encoding.ASCII, Encoding.ASCII.GetBytes("05.03.2024"), "dd.MM.yyyy"));
            // Three bytes are one short of YYYYMMDD. xUnit's Assert.Throws requires exactly
            // ArgumentException, not a derived type.
            Assert.Throws<ArgumentException>(() => MifareEncodingHelper.CardDataToString(InputFormat.Decimal, DataFormat.PackedBCD, ByteOrder.BigEndian, Encoding.ASCII, new byte[3], null));
            var exception = Assert.Throws<NotImplementedException>(() => MifareEncodingHelper.CardDataToString(InputFormat.Decimal, (DataFormat)99, ByteOrder.BigEndian, Encoding.ASCII, new byte[1], null));
            Assert.Equal("Data format '99' is not supported.", exception.Message);
        }

        [Fact]
        public void MagnaCartaRecordTakesConstantsAndDatabaseFieldsAndSkipsMissingOnes()
        {
            var mm10 = new MM10();
            mm10.Mappings.Add(new MM10Mapping { MM10Field = MM10Field.Usergroup, ConstantData = "Staff" });
            mm10.Mappings.Add(new MM10Mapping { MM10Field = MM10Field.CardNumber, ConstantData = "1", DatabaseFieldName = "number" });
            mm10.Mappings.Add(new MM10Mapping { MM10Field = MM10Field.Surname, ConstantData = "Doe", DatabaseFieldName = "surname" });
            mm10.Mappings.Add(new MM10Mapping { MM10Field = MM10Field.ValidStart, ConstantData = "2024-03-05" });
            mm10.Mappings.Add(new MM10Mapping { MM10Field = MM10Field.Gender, ConstantData = "V" });
            mm10.Mappings.Add(new MM10Mapping { MM10Field = MM10Field.City, ConstantData = "Amsterdam" });
            var warnings = new List<string>();

            var record = MagnaCartaHelper.GetExtendedMagnaCartaData(mm10, new DictionaryDataContext(new Dictionary<string, string> { ["number"] = "12345" }, null, null), warnings.Add);

            Assert.Equal("Staff", record.Usergroup.TrimEnd('\0'));
            // A database field that is found wins over the constant 1 on the same mapping.
            Assert.Equal(12345u, record.CardNumber);
            // The missing surname field leaves the fixed 80 characters as NULs, with no fallback
            // to Doe, and gives one warning instead.
            Assert.Equal(new string('\0', 80), record.Surname);
            Assert.Equal("Variable data field 'surname', mapped to MM10 field 'Surname', could not be found!", Assert.Single(warnings));
            // Fields are fixed width and padded with NULs, so the ISO date becomes dd/MM/yyyy in
            // 15 characters.
            Assert.Equal("05/03/2024\0\0\0\0\0", record.ValidStart);
            Assert.Equal("f", record.Gender);
            Assert.Equal("Amsterdam", record.City.TrimEnd('\0'));
        }

        [Fact]
        public void IClassLayoutsGiveBookPageKeySlotAndBlockCount()
        {
            // Page numbers map differently by layout: in the advanced layout page 9 lands in book
            // 1, page 1, while the high security layout puts page 5 in book 5, page 0.
            Assert.Equal((5, 0), IClassCard.GetBookAndPage(IClassCardLayout.HighSecurityMode, 5));
            Assert.Equal((1, 1), IClassCard.GetBookAndPage(IClassCardLayout.HighSecurityModeAdvanced, 9));
            Assert.Equal((0, 3), IClassCard.GetBookAndPage(IClassCardLayout.SingleApplication, 3));

            Assert.Equal(OmnikeyKeyNumber.Page3Application2PrimaryKey, IClassCard.GetDefaultKeyNumber(3, IClassApplicationID.Application2));
            Assert.Equal(OmnikeyKeyNumber.AdvancedPageApplicationPrimaryKey, IClassCard.GetDefaultKeyNumber(8, IClassApplicationID.Application1));
            Assert.Equal(OmnikeyKeyNumber.Page0Application1PrimaryKey, IClassCard.GetDefaultKeyNumber(9, IClassApplicationID.Application1));

            // In the advanced layout page 7 has 32 blocks and page 8 has 256. Of the single
            // application layouts, only personalization mode gives 256.
            Assert.Equal(32, IClassCard.GetPageBlockCount(IClassCardLayout.HighSecurityModeAdvanced, 7));
            Assert.Equal(256, IClassCard.GetPageBlockCount(IClassCardLayout.HighSecurityModeAdvanced, 8));
            Assert.Equal(256, IClassCard.GetPageBlockCount(IClassCardLayout.SingleApplicationPersonalizationMode, 0));
            Assert.Equal(32, IClassCard.GetPageBlockCount(IClassCardLayout.SingleApplication, 0));

            Assert.Equal(DataEncryption.Encrypted, IClassCard.GetDataEncryption(IClassDataEncryption.Encrypted3DES));
            Assert.Equal(DataEncryption.EncryptedAES, IClassCard.GetDataEncryption(IClassDataEncryption.EncryptedAES));
            Assert.Equal(DataEncryption.None, IClassCard.GetDataEncryption(IClassDataEncryption.None));
        }
    }
}
