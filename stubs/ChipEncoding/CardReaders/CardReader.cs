// Stand-in for the reader factory of the outside ChipEncoding library that no registry serves. It
// finds the reader stand-ins the caller created, by name.
using System;
using System.Collections.Generic;
using ChipEncoding.NativeCalls;

namespace ChipEncoding.CardReaders
{
    public static class CardReader
    {
        public static ICardReader GetCardReader(string name, EncodingType encodingType, Action<EncodingLogLevel, string> logger = null)
        {
            throw new NotImplementedException("Filled by issue 8 (CardReaderScanner).");
        }

        public static bool IsContactless(string cardReaderName)
        {
            throw new NotImplementedException("Filled by issue 8 (CardReaderScanner).");
        }
    }

    public static class PCSCCardReader
    {
        public static IList<string> GetPCSCCardReaderNames(IntPtr context, IWinSCard winSCard)
        {
            throw new NotImplementedException("Filled by issue 8 (CardReaderScanner).");
        }
    }
}
