/*
 * Builds a MIFARE Classic layout with one data element each in sectors 1 and 2 and encodes it onto
 * a simulated card through a simulated reader. The only input data is a dictionary mapping "name"
 * to "Alice", and a logger prints each encoder message to the console. NewSector gives each sector
 * the same keys and access settings. After encoding, Main prints the result and reads all four
 * blocks of both sectors directly from the card object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CardEncoding;
using CCIParser.Chip;
using CCIParser.Chip.Classic;
using CCIParser.Data;
using ChipEncoding;
using ChipEncoding.CardReaders;
using ChipEncoding.Cards.MifareClassic;

namespace EncodeCard
{
    /// <summary>
    /// Encodes a factory MIFARE Classic 1K card on a stand-in reader: sector 1 gets a name from the
    /// data, sector 2 the card serial number, and both get their own keys.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var card = new SimulatedMifareClassicCard(new byte[] { 0x04, 0xA1, 0xB2, 0xC3 });
            // The card is passed to the encoder only through this reader, so it must be attached
            // before EncodeCard runs.
            var reader = new SimulatedCardReader("Example reader") { Card = card };

            var instructions = new MifareClassicInstructions();
            // The Name "name" has to match the key in the dictionary passed to EncodeCard below.
            instructions.Sectors[1] = NewSector(new DataElement { Context = Context.Main, Name = "name" });
            instructions.Sectors[2] = NewSector(new DataElement { Context = Context.Card, Name = CardContextProperties.SerialNumber, Format = DataElementFormat.Hex });
            var cci = new CCI { EncodingInstructions = instructions, CardSerialNumberOrder = ByteOrder.BigEndian };

            var result = CardEncoder.EncodeCard(cci, new Dictionary<string, string> { ["name"] = "Alice" }, reader,
                logger: (level, message) => Console.WriteLine($"{level}: {message}"));

            Console.WriteLine($"Successful: {result.Successful}, card serial number: {result.CardSerialNumber.ByteArrayToHexString(" ")} ({result.CardSerialNumberByteOrder})");
            foreach (var sector in new[] { 1, 2 })
            {
                for (var block = 0; block < 4; block++)
                {
                    // A 1K sector has four blocks, and block 3 is the trailer that holds the keys
                    // and access bits.
                    Console.WriteLine($"Sector {sector} block {block}: {card.Sectors[sector][block].ByteArrayToHexString(" ")}");
                }
            }
        }

        private static Sector NewSector(DataElement element)
        {
            // Each key is 12 hex digits, which is the 6-byte MIFARE Classic key length. The
            // general purpose byte is one byte in hex.
            var access = new SectorAccessSettings { KeyA = "111111111111", KeyB = "222222222222", TrailerAccessSettings = SectorTrailerAccess.NonMacAuthKeyB, GeneralPurposeByte = "69" };
            // Groups 0 to 2 are the three data blocks; the trailer's access comes from
            // TrailerAccessSettings instead.
            foreach (var group in Enumerable.Range(0, 3))
            {
                access.BlockAccessSettings[group] = SectorBlockAccess.KeyAB;
            }

            // Each call builds new settings and sector objects, so the two sectors share no
            // instances.
            var sector = new Sector { AccessSettings = access };
            sector.DataElements.Add(element);
            return sector;
        }
    }
}
