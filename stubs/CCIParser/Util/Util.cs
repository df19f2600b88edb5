// Stand-in for the CCIParser.Util helpers of the outside CCIParser library that no registry serves.
using System.Collections.Generic;
using System.Linq;

namespace CCIParser.Util
{
    public static class ByteExtensions
    {
        public static string ToHex(this byte[] bytes, string separator = "")
        {
            return ChipEncoding.Util.ByteArrayToHexString(bytes, separator);
        }

        public static byte[] ParseHex(this string hex)
        {
            return ChipEncoding.Util.HexStringToByteArray(hex);
        }

        /// <summary>
        /// The result is as long as the first array; where the second is shorter, the first's bytes
        /// stay as they are.
        /// </summary>
        public static byte[] XorBytes(this byte[] bytes, IEnumerable<byte> other)
        {
            var otherBytes = other.ToArray();
            return bytes.Select((b, i) => i < otherBytes.Length ? (byte)(b ^ otherBytes[i]) : b).ToArray();
        }
    }
}
