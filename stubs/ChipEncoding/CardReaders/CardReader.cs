// Stand-in for the reader factory of the outside ChipEncoding library that no registry serves. It
// finds the reader stand-ins that are connected, by name.
using System;
using System.Collections.Generic;
using System.Linq;
using ChipEncoding.NativeCalls;

namespace ChipEncoding.CardReaders
{
    public static class CardReader
    {
        public static ICardReader GetCardReader(string name, EncodingType encodingType, Action<EncodingLogLevel, string> logger = null)
        {
            return Find(name) ?? throw new CardReaderException($"No reader named '{name}' is connected.");
        }

        public static bool IsContactless(string cardReaderName)
        {
            return Find(cardReaderName)?.IsContactless ?? false;
        }

        private static SimulatedReaderBase Find(string name)
        {
            lock (SimulatedReaderBase.Connected)
            {
                return SimulatedReaderBase.Connected.FirstOrDefault(reader => reader.Name == name);
            }
        }
    }

    public static class PCSCCardReader
    {
        /// <summary>
        /// One name per slot: every connected reader stand-in is one slot.
        /// </summary>
        public static IList<string> GetPCSCCardReaderNames(IntPtr context, IWinSCard winSCard)
        {
            lock (SimulatedReaderBase.Connected)
            {
                return SimulatedReaderBase.Connected.Select(reader => reader.Name).ToList();
            }
        }
    }
}
