/*
 * Drives the card encoder against a simulated MIFARE Plus card on a simulated reader and checks
 * the bytes, keys and security level the card ends up with. Each test builds a layout with
 * `Layout`, puts a card on the shared reader with `Place`, runs `Encode`, and then reads the
 * card's sectors, sector keys and special keys directly. Between them the tests cover a Level 0
 * card that is personalized and raised to Level 3, a Level 3 card on default keys, and a Level 3
 * card that already holds the layout's keys. They also cover refusals, which are checked through
 * the messages collected in `_log`.
 */
using System.Collections.Generic;
using System.Linq;
using CCIParser.Chip;
using CCIParser.Chip.Classic;
using CCIParser.Chip.Plus;
using ChipEncoding.CardReaders;
using ChipEncoding.Cards;
using ChipEncoding.Cards.MifarePlus;
using Xunit;
using static CardEncoding.Tests.Layouts;

namespace CardEncoding.Tests
{
    public class MifarePlusTests
    {
        // Plain communication off, data blocks 000, trailer written with key B (011), GPB 69.
        private const string SectorTrailer = "0000000000" + "00" + "7F0788" + "69" + "000000000000";

        /// <summary>
        /// xUnit makes a new instance of the class for each test, so each Fact starts with a fresh
        /// reader and an empty log.
        /// </summary>
        private readonly SimulatedCardReader _reader = new SimulatedCardReader("Reader");
        /// <summary>
        /// Collects every message from every `Encode` call in a test, so an assertion can still
        /// find a message logged by an earlier call.
        /// </summary>
        private readonly List<string> _log = new List<string>();

        /// <summary>
        /// Repeats a one-byte hex pair 16 times. For example, `Key("10")` gives 32 hex digits,
        /// which is the 16-byte key length that personalization checks for.
        /// </summary>
        private static string Key(string b) => string.Concat(Enumerable.Repeat(b, 16));

        private static SectorAccessSettings Access(string keyA, string keyB)
        {
            // Trailer access `NonMacAuthKeyB` and GPB 69 are the settings that make sector 1's
            // trailer equal `SectorTrailer` in the tests.
            var settings = new SectorAccessSettings { KeyA = keyA, KeyB = keyB, TrailerAccessSettings = SectorTrailerAccess.NonMacAuthKeyB, GeneralPurposeByte = "69" };
            // Three groups cover data blocks 0 to 2, and block 3 is the trailer, which is why the
            // tests read the trailer at index 3.
            for (var group = 0; group < 3; group++)
            {
                settings.BlockAccessSettings[group] = SectorBlockAccess.KeyAB;
            }

            return settings;
        }

        /// <summary>
        /// Sector 1 holds the name under keys A1.. and B1..; the MAD lists sector 2 (AID 0103).
        /// </summary>
        private static MifarePlusInstructions Layout()
        {
            var instructions = new MifarePlusInstructions { MasterKey = Key("10"), ConfigurationKey = Key("20"), Level2SwitchKey = Key("30"), Level3SwitchKey = Key("40"), ApplyCardSettings = true };
            var sector = new Sector { AccessSettings = Access(Key("A1"), Key("B1")) };
            sector.DataElements.Add(Field("name", 0, 16));
            instructions.Sectors[1] = sector;
            instructions.Mad = new MadSettings();
            // The first MAD key set ends up on sector 0, with key A replaced by the public MAD
            // key. The second goes to sector 16, where key B becomes BF, as the first test
            // asserts.
            instructions.Mad.Keys.Add(Access(Key("A0"), Key("B0")));
            instructions.Mad.Keys.Add(Access(Key("A0"), Key("BF")));
            // Sector 2 gets keys A2/B2 written even though it holds no data elements.
            instructions.Mad.MadSectors.Add(new MadSector { PreferredSectorNumber = 2, AID = "0103", IsCardPublisher = true, Sector = new Sector { AccessSettings = Access(Key("A2"), Key("B2")) } });
            return instructions;
        }

        /// <summary>
        /// Returns the same card object it puts on the reader, so a test can inspect what the
        /// encoder wrote.
        /// </summary>
        private SimulatedMifarePlusCard Place(SimulatedMifarePlusCard card)
        {
            _reader.Card = card;
            return card;
        }

        /// <summary>
        /// Always supplies "Alice" as the `name` field, drops the log level and keeps only the
        /// message text.
        /// </summary>
        private bool Encode(MifarePlusInstructions instructions) =>
            CardEncoder.EncodeCard(new CCI { EncodingInstructions = instructions }, new Dictionary<string, string> { ["name"] = "Alice" }, _reader, logger: (level, message) => _log.Add(message)).Successful;

        [Fact]
        public void ALevel0CardIsPersonalizedRaisedToLevel3AndKeyed()
        {
            var card = Place(new SimulatedMifarePlusCard(Uid, SecurityLevel.Level0, supportsLevel2: true));
            var layout = Layout();
            // This 4-byte constant, with length 16, lands in block 1 after the 16-byte name. It is
            // padded with 12 zero bytes, the 24 hex zeros in the assertion.
            layout.Sectors[1].DataElements.Add(Constant("0A0B0C0D", 16));

            Assert.True(Encode(layout));

            Assert.Equal(SecurityLevel.Level3, card.SecurityLevel);
            Assert.Equal(Hex(Key("10")), card.SpecialKeys[SpecialKeyType.Master]);
            Assert.Equal(Hex(Key("30")), card.SpecialKeys[SpecialKeyType.Level2Switch]);
            Assert.Equal(Ascii("Alice", 16), card.Sectors[1][0]);
            Assert.Equal(Hex("0A0B0C0D" + new string('0', 24)), card.Sectors[1][1]);
            Assert.Equal(new[] { Hex(Key("A1")), Hex(Key("B1")) }, card.SectorKeys[1]);
            Assert.Equal(Hex(SectorTrailer), card.Sectors[1][3]);
            Assert.Equal(new[] { Hex(Key("A2")), Hex(Key("B2")) }, card.SectorKeys[2]);

            // The MAD spans blocks 1 and 2 of sector 0. Byte 0 is a CRC over all the bytes after
            // it, and each sector has a two-byte entry, so sector 2's AID sits at offsets 4 and 5.
            var directory = card.Sectors[0][1].Concat(card.Sectors[0][2]).ToArray();
            Assert.Equal(Hex("02"), directory.Skip(1).Take(1));
            Assert.Equal(Hex("0103"), directory.Skip(4).Take(2));
            Assert.Equal(MAD.Crc8(directory.Skip(1)), directory[0]);
            Assert.Equal(new[] { MifarePlusConnection.PublicMADSectorKey, Hex(Key("B0")) }, card.SectorKeys[0]);
            // Plain communication on, data blocks 000, trailer written with key B, MAD version 2.
            Assert.Equal(Hex("0000000000" + "0F" + "7F0788" + "82" + "000000000000"), card.Sectors[0][3]);
            // Sector 16's trailer uses the same access bytes as sector 0 but has GPB 00.
            Assert.Equal(Hex("0000000000" + "0F" + "7F0788" + "00" + "000000000000"), card.Sectors[16][3]);
            Assert.Equal(Hex(Key("BF")), card.SectorKeys[16][1]);
        }

        [Fact]
        public void ALevel3CardOnDefaultKeysGetsItsKeysMadAndData()
        {
            var card = Place(new SimulatedMifarePlusCard(Uid, SecurityLevel.Level3));

            Assert.True(Encode(Layout()));

            Assert.Equal(new[] { Hex(Key("A1")), Hex(Key("B1")) }, card.SectorKeys[1]);
            Assert.Equal(Hex(SectorTrailer), card.Sectors[1][3]);
            Assert.Equal(Hex("0103"), card.Sectors[0][1].Skip(4).Take(2));
            Assert.Equal(Hex(Key("10")), card.SpecialKeys[SpecialKeyType.Master]);
            Assert.Equal(Hex(Key("20")), card.SpecialKeys[SpecialKeyType.Configuration]);
            Assert.Equal(Ascii("Alice", 16), card.Sectors[1][0]);
        }

        [Fact]
        public void ALevel3CardOnTheLayoutsKeysOnlyGetsTheData()
        {
            var card = Place(new SimulatedMifarePlusCard(Uid, SecurityLevel.Level3));
            // Pre-keys the card with the layout's master key, sector keys and sector 1 trailer, so
            // encoding only has data left to write.
            card.SpecialKeys[SpecialKeyType.Master] = Hex(Key("10"));
            card.SectorKeys[1] = new[] { Hex(Key("A1")), Hex(Key("B1")) };
            card.SectorKeys[2] = new[] { Hex(Key("A2")), Hex(Key("B2")) };
            card.Sectors[1][3] = Hex(SectorTrailer);
            card.SectorKeys[0] = new[] { Hex(Key("A0")), Hex(Key("B0")) };
            var layout = Layout();
            // Here sector 0 also carries data. The 20-byte constant fills block 1 and the first 4
            // bytes of block 2, and the remaining 12 bytes of block 2 stay zero.
            layout.Sectors[0] = new Sector { AccessSettings = Access(Key("A0"), Key("B0")) };
            layout.Sectors[0].DataElements.Add(Constant("0102030405060708090A0B0C0D0E0F1011121314"));

            Assert.True(Encode(layout));

            Assert.Equal(Ascii("Alice", 16), card.Sectors[1][0]);
            Assert.Equal(Hex("0102030405060708090A0B0C0D0E0F10"), card.Sectors[0][1]);
            Assert.Equal(Hex("11121314").Concat(new byte[12]), card.Sectors[0][2]);
            Assert.Equal(Hex(Key("A0")), card.SectorKeys[0][0]);

            // Changing the card's key B for sector 1 makes authentication fail at the first block
            // group, and the whole encode reports failure.
            card.SectorKeys[1][1] = Hex(Key("EE"));
            Assert.False(Encode(Layout()));
            Assert.Contains("Failed to authenticate for sector 1, block group 0: AuthenticationError.", _log);
        }

        [Fact]
        public void PersonalizationStopsOnAWrongKeyLengthOrACardPastLevel0()
        {
            var card = Place(new SimulatedMifarePlusCard(Uid));
            var instructions = Layout();
            // "4040" is two bytes instead of 16, so the encoder refuses before writing anything:
            // the card stays at Level 0 and block 0 of sector 1 stays zero.
            instructions.Level3SwitchKey = "4040";

            Assert.False(Encode(instructions));
            Assert.Contains("Master, configuration and/or level 2 or 3 switch key does not have the correct length.", _log);
            Assert.Equal(SecurityLevel.Level0, card.SecurityLevel);
            Assert.Equal(new byte[16], card.Sectors[1][0]);

            // A fresh card at Level 1 is refused because personalization needs Level 0. The log
            // still holds the earlier message, so `Contains` checks for the new one.
            Place(new SimulatedMifarePlusCard(Uid, SecurityLevel.Level1));
            Assert.False(Encode(Layout()));
            Assert.Contains("Card is in Level1 instead of security level 0, can't perform personalization.", _log);
        }
    }
}
