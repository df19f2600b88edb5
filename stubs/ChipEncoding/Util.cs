// Stand-in for ChipEncoding.Util, part of the outside ChipEncoding library that no registry serves:
// hex, bit and BCD helpers, written from the calls in src/.
using System;
using System.Linq;
using System.Numerics;

namespace ChipEncoding
{
    public static class Util
    {
        /// <summary>
        /// Reads two hex digits per byte. Null or empty text gives an empty array.
        /// </summary>
        public static byte[] HexStringToByteArray(this string hex)
        {
            var digits = hex ?? "";
            return Enumerable.Range(0, digits.Length / 2).Select(i => Convert.ToByte(digits.Substring(i * 2, 2), 16)).ToArray();
        }

        public static string ByteArrayToHexString(this byte[] bytes, string separator = "")
        {
            return string.Join(separator, bytes.Select(b => b.ToString("X2")));
        }

        public static byte[] MirrorBytes(this byte[] data)
        {
            return data.Reverse().ToArray();
        }

        /// <summary>
        /// The first argument is the most significant bit.
        /// </summary>
        public static byte BitsToByte(bool b7, bool b6, bool b5, bool b4, bool b3, bool b2, bool b1, bool b0)
        {
            return (byte)new[] { b7, b6, b5, b4, b3, b2, b1, b0 }.Aggregate(0, (value, bit) => (value << 1) | (bit ? 1 : 0));
        }

        /// <summary>
        /// Shifts the whole array left by one bit; the top bit of byte 0 is dropped.
        /// </summary>
        public static byte[] BitShiftLeft(byte[] data)
        {
            var result = new byte[data.Length];
            for (var i = 0; i < data.Length; i++)
            {
                var carry = i + 1 < data.Length ? data[i + 1] >> 7 : 0;
                result[i] = (byte)((data[i] << 1) | carry);
            }

            return result;
        }

        public static class Data
        {
            /// <summary>
            /// Each nibble is one decimal digit, most significant first: 12 34 gives 1234.
            /// </summary>
            public static BigInteger BcdToBigInteger(byte[] bcd)
            {
                var result = BigInteger.Zero;
                foreach (var digit in bcd.SelectMany(b => new[] { b >> 4, b & 0x0F }))
                {
                    result = result * 10 + digit;
                }

                return result;
            }

            /// <summary>
            /// The first four bytes are YYYYMMDD in BCD: 20 24 03 05 is 5 March 2024.
            /// </summary>
            public static DateTime BcdToDateTime(byte[] bcd)
            {
                var digits = (int)BcdToBigInteger(bcd.Take(4).ToArray());
                return new DateTime(digits / 10000, digits / 100 % 100, digits % 100);
            }
        }
    }
}
