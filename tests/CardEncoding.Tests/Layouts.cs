/*
 * Static helpers that the card test classes import with using static, to build data elements, a
 * 26-bit card number format and expected byte arrays in one line each.
 */
using System.Linq;
using System.Text;
using CCIParser.Chip;
using CCIParser.Data;
using ChipEncoding;

namespace CardEncoding.Tests
{
    /// <summary>
    /// Short ways to write the data elements and bytes of a test layout.
    /// </summary>
    internal static class Layouts
    {
        public static readonly byte[] Uid = Hex("04A1B2C3D4E5F6");

        /// <summary>
        /// Main context means the value is looked up by name in the data dictionary passed to the
        /// encoder, as the tests' "name" entries show.
        /// </summary>
        public static DataElement Field(string name, int offset = 0, int length = 0) =>
            new DataElement { Context = Context.Main, Name = name, Offset = offset, Length = length };

        /// <summary>
        /// Takes the card's own serial number, in hex, rather than a value from the data.
        /// </summary>
        public static DataElement SerialNumber(int offset = 0) =>
            new DataElement { Context = Context.Card, Name = CardContextProperties.SerialNumber, Format = DataElementFormat.Hex, Offset = offset };

        public static DataElement Constant(string hex, int offset = 0) =>
            new DataElement { Constant = hex, Offset = offset };

        public static byte[] Hex(string hex) => hex.HexStringToByteArray();

        /// <summary>
        /// A 26-bit format: parity, 8-bit facility, 16-bit card number, parity.
        /// </summary>
        public static CardNumberFormat Wiegand26()
        {
            var format = new CardNumberFormat();
            // Bits 0, 1 to 8, 9 to 24 and 25 cover 26 bits in all. Only the two fields with
            // HasValue show up in read results, as Facility and CardNumber.
            format.Fields.Add(new CardNumberField { Name = "Parity", Offset = 0, Length = 1 });
            format.Fields.Add(new CardNumberField { Name = "Facility", Offset = 1, Length = 8, HasValue = true });
            format.Fields.Add(new CardNumberField { Name = "CardNumber", Offset = 9, Length = 16, HasValue = true });
            format.Fields.Add(new CardNumberField { Name = "Parity2", Offset = 25, Length = 1 });
            return format;
        }

        /// <summary>
        /// Pads with zero bytes up to length: ("Bob", 8) gives 426F62 and five zeros. A text longer
        /// than length makes a negative array size and throws.
        /// </summary>
        public static byte[] Ascii(string text, int length) =>
            Encoding.ASCII.GetBytes(text).Concat(new byte[length - text.Length]).ToArray();
    }
}
