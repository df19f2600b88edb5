// Stand-in for ChipEncoding.Encryption, part of the outside ChipEncoding library that no registry
// serves: AES-CBC without padding and AES-CMAC (RFC 4493) over System.Security.Cryptography.
using System.Linq;
using System.Security.Cryptography;

namespace ChipEncoding
{
    public static class Encryption
    {
        /// <summary>
        /// The data must be a whole number of 16-byte blocks; no padding is added.
        /// </summary>
        public static byte[] EncryptAES_CBC(byte[] key, byte[] iv, byte[] data)
        {
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.None;
                using (var encryptor = aes.CreateEncryptor(key, iv))
                {
                    return encryptor.TransformFinalBlock(data, 0, data.Length);
                }
            }
        }

        public static byte[] AES_CMAC(byte[] key, byte[] data)
        {
            return AES_CMAC(key, new byte[16], data);
        }

        /// <summary>
        /// RFC 4493 CMAC whose CBC chain starts from the given vector instead of zeros.
        /// </summary>
        public static byte[] AES_CMAC(byte[] key, byte[] iv, byte[] data)
        {
            var k1 = Subkey(EncryptAES_CBC(key, new byte[16], new byte[16]));
            var k2 = Subkey(k1);

            var complete = data.Length > 0 && data.Length % 16 == 0;
            var padded = complete ? data.ToArray() : data.Concat(new byte[] { 0x80 }).Concat(new byte[15 - data.Length % 16]).ToArray();
            var last = padded.Length - 16;
            var subkey = complete ? k1 : k2;
            for (var i = 0; i < 16; i++)
            {
                padded[last + i] ^= subkey[i];
            }

            return EncryptAES_CBC(key, iv, padded).Skip(last).ToArray();
        }

        private static byte[] Subkey(byte[] value)
        {
            var result = Util.BitShiftLeft(value);
            if ((value[0] & 0x80) != 0)
            {
                result[15] ^= 0x87;
            }

            return result;
        }
    }
}
