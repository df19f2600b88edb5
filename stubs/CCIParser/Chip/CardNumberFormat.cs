// Stand-in for the card-number format of the outside CCIParser library that no registry serves:
// named bit fields of a Prox or iCLASS card number.
using System.Collections.Generic;
using System.Linq;

namespace CCIParser.Chip
{
    public class CardNumberField
    {
        public string Name { get; set; }
        public int Offset { get; set; }
        public int Length { get; set; }

        /// <summary>
        /// False for fields such as parity bits, which are not read out.
        /// </summary>
        public bool HasValue { get; set; }
    }

    public class CardNumberFormat
    {
        public IList<CardNumberField> Fields { get; } = new List<CardNumberField>();

        public bool HasValueComponents => Fields.Any(component => component.HasValue);

        public int TotalBitLength => Fields.Select(component => component.Offset + component.Length).DefaultIfEmpty(0).Max();

        /// <summary>
        /// Each value field in decimal. Bits are counted from the most significant bit of byte 0,
        /// and bitOffset is added to every field's offset.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> ReadComponents(byte[] bits, int bitOffset = 0)
        {
            foreach (var field in Fields.Where(field => field.HasValue))
            {
                ulong value = 0;
                for (var bit = bitOffset + field.Offset; bit < bitOffset + field.Offset + field.Length; bit++)
                {
                    value = value << 1 | (uint)(bits[bit / 8] >> (7 - bit % 8) & 1);
                }

                yield return new KeyValuePair<string, string>(field.Name, value.ToString());
            }
        }
    }
}
