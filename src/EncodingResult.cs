/*
 * Holds the outcome of one card operation: a success flag, the card serial number with its byte
 * order, and data read from the card. ReadData is never null, because a null argument becomes an
 * empty dictionary.
 */
using CCIParser.Chip;
using System.Collections.Generic;

namespace CardEncoding
{
    public class EncodingResult
    {
        public bool Successful { get; }
        public byte[] CardSerialNumber { get; }
        public ByteOrder CardSerialNumberByteOrder { get; }
        public IDictionary<string, string> ReadData { get; }

        public EncodingResult(bool successful, byte[] cardSerialNumber, ByteOrder cardSerialNumberByteOrder, IDictionary<string, string> readData)
        {
            Successful = successful;
            CardSerialNumber = cardSerialNumber;
            CardSerialNumberByteOrder = cardSerialNumberByteOrder;
            ReadData = readData ?? new Dictionary<string, string>();
        }

        public static EncodingResult Failure()
        {
            // A failure has no serial number and uses LittleEndian as its byte order; the
            // constructor's null check turns ReadData into an empty dictionary.
            return new EncodingResult(false, null, ByteOrder.LittleEndian, null);
        }
    }
}
