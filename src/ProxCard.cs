/*
 * Reads proximity cards through a PCSC-based reader. DoReadFromCard checks that the CCI carries
 * proximity card instructions and passes them to the static GetCardContextData, which reads the
 * serial number and, when a card number format is defined, decodes the card number bits into named
 * values. A separate static helper derives an 8-byte signature from a key, a card ID and data with
 * AES-CBC and AES-CMAC.
 */
using ChipEncoding.CardReaders;
using CCIParser.Chip;
using CCIParser.Chip.ProxCard;

using CCIParser.Data;
using CCIParser.Util;
using ChipEncoding;
using System.Collections.Generic;
using System.Linq;

namespace CardEncoding
{
    public class ProxCard : PCSCCardBase<IProxCardReader>
    {
        public ProxCard(IProxCardReader cardReader, System.Action<EncodingLogLevel, string> logger) : base(cardReader, logger)
        {
        }

        protected override bool DoEncodeCard(CCI cci, IDictionary<string, string> data)
        {
            return true;
        }

        protected override bool DoOverwriteCard(CCI oldCCI, CCI newCCI, IDictionary<string, string> data)
        {
            return true;
        }

        protected override bool DoResetCard(CCI cci)
        {
            return true;
        }

        /// <summary>
        /// Both a wrong instruction type and any exception from the reader or the decoder give an
        /// empty dictionary rather than null, and the cause goes only to the log.
        /// </summary>
        protected override IDictionary<string, string> DoReadFromCard(CCI cci)
        {
            LogInfo("Starting proximity card reading process.");

            var instructions = cci.EncodingInstructions as ProxCardInstructions;

            if (instructions == null)
            {
                LogInfo("Incorrect proximity card encoding instructions.");
                return new Dictionary<string, string>();
            }

            try
            {
                var context = GetCardContextData(CardReader, instructions, true);

                LogInfo("Finished reading proximity card.");

                return context;
            }
            catch (System.Exception ex)
            {
                LogWarning($"Failed to read proximity card: {ex.GetType().Name}: '{ex.Message}'.");
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// The serial number is always read and stored as hex with no separator. The card number is
        /// read only when readCardNumber is set and the format has value components. Decoded
        /// components are copied in after the serial number, so a component with the same key would
        /// replace it.
        /// </summary>
        public static Dictionary<string, string> GetCardContextData(IProxCardReader cardReader, ProxCardInstructions instructions, bool readCardNumber)
        {
            var context = new Dictionary<string, string>();

            var id = cardReader.GetCardSerialNumber();
            context[CardContextProperties.SerialNumber] = id.ToHex("");

            if (readCardNumber)
            {
                if (instructions.CardNumberFormat?.HasValueComponents ?? false)
                {
                    // read using standard format
                    byte[] bits = cardReader.GetCardNumber();

                    // Example: a 35-bit format with 4 returned bytes (32 bits) throws, and
                    // DoReadFromCard turns that into an empty result, while a 26-bit format fits
                    // in those 4 bytes.
                    if (instructions.CardNumberFormat.TotalBitLength > bits.Length * 8)
                    {
                        throw new System.Exception($"Unable to read card number: expected {instructions.CardNumberFormat.TotalBitLength} bits but found only {bits.Length * 8}.");
                    }

                    foreach(var keyValuePair in instructions.CardNumberFormat.ReadComponents(bits, 0))
                    {
                        context[keyValuePair.Key] = keyValuePair.Value;
                    }
                }
            }

            return context;
        }
    }

    static class Signature
    {
        /// <summary>
        /// l is the encryption of a zero block. k1 and k2 are its two left-shift doublings, each
        /// with 0x87 XORed into the last byte when the top bit shifts out, as in the AES-CMAC
        /// subkey step.
        /// </summary>
        public static byte[] NXP_AN10957(byte[] cloningProtectionKey, byte[] cardID, byte[] data)
        {
            var l = Encryption.EncryptAES_CBC(cloningProtectionKey, new byte[16], new byte[16]);

            var k1 = ChipEncoding.Util.BitShiftLeft(l);

            if ((l[0] & 0x80) != 0)
            {
                k1[k1.Length - 1] ^= 0x87;
            }

            var k2 = ChipEncoding.Util.BitShiftLeft(k1);

            if ((k1[0] & 0x80) != 0)
            {
                k2[k2.Length - 1] ^= 0x87;
            }

            // The message is always 32 bytes: 0x01, the ID, 0x80, then zeros, so a 7-byte ID gives
            // 1+7+1+23. An ID over 30 bytes makes the repeat count negative and throws.
            var message = new byte[] { 0x01 }
                .Concat(cardID)
                .Concat(new byte[] { 0x80 })
                .Concat(Enumerable.Repeat<byte>(0x00, 32 - cardID.Length - 2))
                .ToArray();

            for (int i = 0; i < 16; i++)
            {
                message[i + 16] ^= k2[i];
            }

            var cbcOutput = Encryption.EncryptAES_CBC(cloningProtectionKey, new byte[16], message);

            // Only the second block was masked with k2, and the last 16 bytes of the CBC output
            // become the derived key.
            var derivedKey = cbcOutput.Skip(cbcOutput.Length - 16).ToArray();

            // The ID is padded to one 16-byte block, for example 7 bytes + 0x80 + 8 zeros. An ID
            // of 16 bytes or more throws here. Only the first 8 bytes of the CMAC are returned.
            var paddedCardID = cardID
                .Concat(new byte[] { 0x80 })
                .Concat(Enumerable.Repeat<byte>(0x00, 16 - cardID.Length - 1))
                .ToArray();

            return ChipEncoding.Encryption.AES_CMAC(derivedKey, paddedCardID, data).Take(8).ToArray();
        }
    }
}
