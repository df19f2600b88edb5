/*
 * Checks that CardEncoder.GetEncodingType picks the encoding type from the kind of encoding
 * instructions a CCI carries, with one theory row per chip.
 */
using CCIParser.Chip;
using CCIParser.Chip.Classic;
using CCIParser.Chip.UhfGen2;
using ChipEncoding.CardReaders;
using Xunit;

namespace CardEncoding.Tests
{
    public class CardEncoderTests
    {
        /// <summary>
        /// The null row pins the fallback: a CCI without encoding instructions counts as Wired, not
        /// None, and does not throw.
        /// </summary>
        public static TheoryData<IEncodingInstructions, EncodingType> EncodingTypes => new TheoryData<IEncodingInstructions, EncodingType>
        {
            { new MifareClassicInstructions(), EncodingType.Wired },
            { new Hitag2Instructions(), EncodingType.None },
            { new UhfGen2Instructions(), EncodingType.Wireless },
            { null, EncodingType.Wired },
        };

        [Theory]
        [MemberData(nameof(EncodingTypes))]
        public void EncodingTypeFollowsTheChip(IEncodingInstructions instructions, EncodingType expected)
        {
            Assert.Equal(expected, CardEncoder.GetEncodingType(new CCI { EncodingInstructions = instructions }));
        }
    }
}
