using System.Linq;
using CardEncoding;
using CCIParser.Chip;
using CCIParser.Chip.Classic;
using CCIParser.Chip.Desfire;
using CCIParser.Chip.IClass;
using CCIParser.Chip.Plus;
using CCIParser.Chip.ProxCard;
using CCIParser.Chip.UhfGen2;
using CCIParser.Data;
using ChipEncoding;
using ChipEncoding.CardReaders;
using Xunit;
using YekParser;

namespace CardEncoding.Tests
{
    public class CardEncoderTests
    {
        public static TheoryData<IEncodingInstructions, EncodingType> EncodingTypes => new TheoryData<IEncodingInstructions, EncodingType>
        {
            { new MifareClassicInstructions(), EncodingType.Wired },
            { new MifarePlusInstructions(), EncodingType.Wired },
            { new MifareDesfireInstructions(), EncodingType.Wired },
            { new IClassInstructions(), EncodingType.Wired },
            { new Hitag2Instructions(), EncodingType.None },
            { new ProxCardInstructions(), EncodingType.None },
            { new UhfGen2Instructions(), EncodingType.Wireless },
            { null, EncodingType.Wired },
        };

        [Theory]
        [MemberData(nameof(EncodingTypes))]
        public void EncodingTypeFollowsTheChip(IEncodingInstructions instructions, EncodingType expected)
        {
            Assert.Equal(expected, CardEncoder.GetEncodingType(new CCI { EncodingInstructions = instructions }));
        }

        [Fact]
        public void KeyFileUpdatesListedSectorsAndAddsMissingOnes()
        {
            var instructions = new MifareClassicInstructions();
            var sector1 = new Sector { AccessSettings = new SectorAccessSettings { KeyA = "000000000000" } };
            sector1.DataElements.Add(new DataElement { Constant = "01" });
            instructions.Sectors[1] = sector1;
            var yek = new Yek
            {
                Sectors = new[]
                {
                    new YekSector { KeyA = "A0A1A2A3A4A5".HexStringToByteArray(), KeyB = "B0B1B2B3B4B5".HexStringToByteArray(), AccessBits = "787788".HexStringToByteArray() },
                    new YekSector { KeyA = "111111111111".HexStringToByteArray(), KeyB = "222222222222".HexStringToByteArray(), AccessBits = "FF0780".HexStringToByteArray() },
                }
            };

            CardEncoder.UpdateMifareClassicKeysAndSettingsFromYek(instructions, yek);

            var added = instructions.Sectors[0].AccessSettings;
            Assert.Equal("A0A1A2A3A4A5", added.KeyA);
            Assert.Equal("B0B1B2B3B4B5", added.KeyB);
            Assert.Equal(SectorTrailerAccess.NonMacAuthKeyB, added.TrailerAccessSettings);
            Assert.All(Enumerable.Range(0, 3), group => Assert.Equal(SectorBlockAccess.NonMacAuthKeyB, added.BlockAccessSettings[group]));

            Assert.Same(sector1, instructions.Sectors[1]);
            Assert.Single(sector1.DataElements);
            Assert.Equal("111111111111", sector1.AccessSettings.KeyA);
            Assert.Equal(SectorTrailerAccess.NonMacAuthKeyA, sector1.AccessSettings.TrailerAccessSettings);
            Assert.Equal(SectorBlockAccess.KeyAB, sector1.AccessSettings.BlockAccessSettings[2]);
        }
    }
}
