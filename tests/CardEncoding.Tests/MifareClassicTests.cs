/*
 * Runs MIFARE Classic encoding through CardEncoder against a simulated 1K or 4K card. Tests build
 * sector layouts, MAD directories, key files and MagnaCarta settings, then encode, overwrite or
 * reset and compare raw blocks byte for byte. Trailers are compared as key A, three access bytes,
 * the general-purpose byte and key B. MAD directories are checked entry by entry together with
 * their CRC. The last tests cover CardEncoder's failure paths, waiting for a late card with
 * reentryCheck, and the native FPM entry points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using CardEncoding.MagnaCarta;
using CCIParser.Chip;
using CCIParser.Chip.Classic;
using CCIParser.Chip.MagnaCarta;
using ChipEncoding;
using ChipEncoding.CardReaders;
using ChipEncoding.Cards;
using ChipEncoding.Cards.MifareClassic;
using Xunit;
using static CardEncoding.Tests.Layouts;

namespace CardEncoding.Tests
{
    public class MifareClassicTests
    {
        private const string PublicKeyA = "A0A1A2A3A4A5";
        /// <summary>
        /// The trailer of a sector no encode has touched, as sector 3 still shows after the first
        /// test.
        /// </summary>
        private const string FactoryTrailer = "FFFFFFFFFFFFFF078069FFFFFFFFFFFF";

        // Data blocks read and written with A or B (000), trailer written with key B (011).
        private const string KeyBTrailerAccess = "7F0788";

        private readonly SimulatedMifareClassicCard _card = new SimulatedMifareClassicCard(Uid);
        private readonly SimulatedCardReader _reader = new SimulatedCardReader("Reader");
        /// <summary>
        /// Keeps the level as well as the message, because some asserts check that a failure was
        /// logged as an error.
        /// </summary>
        private readonly List<(EncodingLogLevel Level, string Message)> _log = new List<(EncodingLogLevel, string)>();

        public MifareClassicTests()
        {
            _reader.Card = _card;
        }

        private static SectorAccessSettings Access(string keyA, string keyB, SectorBlockAccess blocks = SectorBlockAccess.KeyAB, SectorTrailerAccess trailer = SectorTrailerAccess.NonMacAuthKeyB)
        {
            // GeneralPurposeByte 69 is the byte that appears between the access bits and key B in
            // every expected layout trailer.
            var settings = new SectorAccessSettings { KeyA = keyA, KeyB = keyB, TrailerAccessSettings = trailer, GeneralPurposeByte = "69" };
            // Groups 0 to 2 are the three data block groups; trailer access is set on its own.
            for (var group = 0; group < 3; group++)
            {
                settings.BlockAccessSettings[group] = blocks;
            }

            return settings;
        }

        private static Sector NewSector(SectorAccessSettings access, params CCIParser.Data.DataElement[] elements)
        {
            var sector = new Sector { AccessSettings = access };
            sector.DataElements.AddRange(elements);
            return sector;
        }

        private static CCI Layout(MifareClassicInstructions instructions, ByteOrder order = ByteOrder.LittleEndian) =>
            new CCI { EncodingInstructions = instructions, CardSerialNumberOrder = order };

        /// <summary>
        /// Sector 1 holds a name from the data, sector 2 the card serial; both get keys 11.. and 22...
        /// </summary>
        private static MifareClassicInstructions TwoSectors()
        {
            var instructions = new MifareClassicInstructions();
            instructions.Sectors[1] = NewSector(Access("111111111111", "222222222222"), Field("name"));
            instructions.Sectors[2] = NewSector(Access("111111111111", "222222222222"), SerialNumber());
            return instructions;
        }

        /// <summary>
        /// A MAD layout: sector 0 (the directory, keyed like the MAD key record), sector 1 listed
        /// in the MAD with AID 0103 as card publisher, and on 4K sector 17 with AID 0104.
        /// </summary>
        private static MifareClassicInstructions MadLayout(string privateKey, bool fourK = false)
        {
            var instructions = new MifareClassicInstructions { CardSize = fourK ? MifareClassicCardSize.FourK : MifareClassicCardSize.OneK };
            instructions.Mad = new MadSettings { IsMultiApplicationsCard = true };
            instructions.Mad.Keys.Add(Access(PublicKeyA, privateKey));
            instructions.Mad.MadSectors.Add(new MadSector { PreferredSectorNumber = 1, AID = "0103", IsCardPublisher = true, Sector = NewSector(Access("111111111111", privateKey), Field("name")) });
            instructions.Sectors[0] = NewSector(Access(PublicKeyA, privateKey));
            if (fourK)
            {
                instructions.Mad.Keys.Add(Access(PublicKeyA, privateKey));
                instructions.Mad.MadSectors.Add(new MadSector { PreferredSectorNumber = 17, AID = "0104", Sector = NewSector(Access("111111111111", privateKey)) });
            }

            return instructions;
        }

        private static Dictionary<string, string> Data(string name = "Alice") => new Dictionary<string, string> { ["name"] = name };

        private EncodingResult Encode(CCI cci, Dictionary<string, string> data = null, YekParser.Yek yek = null) =>
            CardEncoder.EncodeCard(cci, data ?? Data(), _reader, yekData: yek, logger: (level, message) => _log.Add((level, message)));

        /// <summary>
        /// For sector 0 it skips block 0 and returns blocks 1 and 2 (32 bytes); for any other
        /// sector it returns blocks 0 to 2 (48 bytes). Byte 0 is the CRC, byte 1 the info byte, and
        /// each following pair is one sector's entry, so sector 1's entry is bytes 2 and 3.
        /// </summary>
        private byte[] Directory(int sector) => _card.Sectors[sector].Skip(sector == 0 ? 1 : 0).Take(sector == 0 ? 2 : 3).SelectMany(block => block).ToArray();

        [Theory]
        [InlineData(ByteOrder.LittleEndian, "04A1B2C3D4E5F6")]
        [InlineData(ByteOrder.BigEndian, "F6E5D4C3B2A104")]
        public void EncodingAFactoryCardWritesDataThenReplacesTheTrailers(ByteOrder order, string serialNumber)
        {
            var instructions = TwoSectors();
            // The 20 constant bytes start at block 1 of sector 0: block 1 takes the first 16, and
            // block 2 gets the last 4 followed by zeros.
            instructions.Sectors[0] = NewSector(Access("111111111111", "222222222222"), Constant("0102030405060708090A0B0C0D0E0F1011121314"));

            var result = Encode(Layout(instructions, order));

            Assert.True(result.Successful);
            // Only the reported serial follows the byte order; sector 2 receives the UID bytes in
            // stored order in both cases.
            Assert.Equal(Hex(serialNumber), result.CardSerialNumber);
            Assert.Equal(order, result.CardSerialNumberByteOrder);
            Assert.Equal(Ascii("Alice", 16), _card.Sectors[1][0]);
            Assert.Equal(Uid.Concat(new byte[9]), _card.Sectors[2][0]);
            Assert.Equal(Hex("11121314").Concat(new byte[12]), _card.Sectors[0][2]);
            // Sectors 0 to 2 get the layout trailer after their data. Sector 3 is not in the
            // layout and keeps the factory trailer.
            Assert.All(new[] { 0, 1, 2 }, sector => Assert.Equal(Hex("111111111111" + KeyBTrailerAccess + "69222222222222"), _card.Sectors[sector][3]));
            Assert.Equal(Hex(FactoryTrailer), _card.Sectors[3][3]);
        }

        [Fact]
        public void EncodingAKeyedCardUsesTheWriteKeysAndSkipsGroupsWithoutWriteAccess()
        {
            var access = Access("111111111111", "222222222222");
            access.BlockAccessSettings[0] = SectorBlockAccess.NonMacAuthKeyB;
            access.BlockAccessSettings[2] = SectorBlockAccess.Never;
            var instructions = new MifareClassicInstructions();
            // Three 16-byte fields at offsets 0, 16 and 32 map one each onto blocks 0, 1 and 2 of
            // the sector.
            instructions.Sectors[1] = NewSector(access, Field("name", 0, 16), Field("name", 16, 16), Field("name", 32, 16));
            // Group 0 written with key B (100), group 1 with A or B (000), group 2 never (111).
            var trailer = Hex("111111111111" + "3A53CC" + "69222222222222");
            _card.Sectors[1][3] = trailer;
            _card.Sectors[1][2] = Ascii("kept", 16);

            Assert.True(Encode(Layout(instructions), Data("Bob")).Successful);

            Assert.Equal(Ascii("Bob", 16), _card.Sectors[1][0]);
            Assert.Equal(Ascii("Bob", 16), _card.Sectors[1][1]);
            // Block 2 is in the Never group, so it keeps "kept" and the skip is logged without
            // failing the encode.
            Assert.Equal(Ascii("kept", 16), _card.Sectors[1][2]);
            Assert.Equal(trailer, _card.Sectors[1][3]);
            Assert.Contains(_log, entry => entry.Message == "Skipping sector 1, block group 2: no write access.");
        }

        [Fact]
        public void EncodingWithAKeyOtherThanTheCardsFails()
        {
            // The card's sector 1 keys are not the layout's keys, so authentication fails for it.
            _card.Sectors[1][3] = Hex("333333333333" + KeyBTrailerAccess + "69444444444444");

            Assert.False(Encode(Layout(TwoSectors())).Successful);

            // Nothing reached block 0 of sector 1.
            Assert.Equal(new byte[16], _card.Sectors[1][0]);
            Assert.Contains(_log, entry => entry.Message.StartsWith("Failed to authenticate for sector 1, block group 0: AuthenticationFailed"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EncodingWithMadWritesTheDirectoryAndItsTrailers(bool fourK)
        {
            // Replaces the default card on the reader so that the 4K case can reach sector 16.
            var card = new SimulatedMifareClassicCard(Uid, fourK);
            _reader.Card = card;

            Assert.True(Encode(Layout(MadLayout("B0B1B2B3B4B5", fourK))).Successful);

            var directory = card.Sectors[0][1].Concat(card.Sectors[0][2]).ToArray();
            Assert.Equal(Hex("0103"), directory.Skip(2).Take(2));
            // Sector 2 is not in the MAD layout, and its entry holds 0200, the same value a freed
            // entry gets in the reset test. The info byte 1 matches the card publisher sector.
            Assert.Equal(Hex("0200"), directory.Skip(4).Take(2));
            Assert.Equal(1, directory[1]);
            // The CRC covers every directory byte after itself, so any entry change needs a new
            // CRC.
            Assert.Equal(MAD.Crc8(directory.Skip(1)), directory[0]);
            // Public key A, data blocks 000, trailer written with key B, multi-application MAD
            // version 1 (1K) or 2 (4K), private key B.
            Assert.Equal(Hex(PublicKeyA + KeyBTrailerAccess + (fourK ? "C2" : "C1") + "B0B1B2B3B4B5"), card.Sectors[0][3]);
            Assert.Equal(Ascii("Alice", 16), card.Sectors[1][0]);
            Assert.Equal(Hex("111111111111" + KeyBTrailerAccess + "69B0B1B2B3B4B5"), card.Sectors[1][3]);
            if (fourK)
            {
                // On 4K, sector 16 holds the second directory in blocks 0 to 2. Sector 17 is its
                // first listed sector, so AID 0104 sits at bytes 2 and 3.
                var directory2 = card.Sectors[16].Take(3).SelectMany(block => block).ToArray();
                Assert.Equal(1, directory2[1]);
                Assert.Equal(Hex("0104"), directory2.Skip(2).Take(2));
                Assert.Equal(MAD.Crc8(directory2.Skip(1)), directory2[0]);
                Assert.Equal(Hex(PublicKeyA + KeyBTrailerAccess + "00B0B1B2B3B4B5"), card.Sectors[16][3]);
            }
        }

        [Fact]
        public void KeyFileKeysAndAccessBitsEndUpInTheTrailers()
        {
            // Key file entries apply by index: entry 0 to sector 0 and entry 1 to sector 1. Sector
            // 2 has no entry and gets its layout trailer.
            var yek = new YekParser.Yek
            {
                Sectors = new[]
                {
                    new YekParser.YekSector { KeyA = Hex("A1A1A1A1A1A1"), KeyB = Hex("B1B1B1B1B1B1"), AccessBits = Hex("787788") },
                    new YekParser.YekSector { KeyA = Hex("A2A2A2A2A2A2"), KeyB = Hex("B2B2B2B2B2B2"), AccessBits = Hex(KeyBTrailerAccess) },
                }
            };

            Assert.True(Encode(Layout(TwoSectors()), yek: yek).Successful);

            // Key file trailers carry general-purpose byte 00 rather than the layout's 69. Sector
            // 0 gets one even though TwoSectors leaves it out.
            Assert.Equal(Hex("A1A1A1A1A1A1" + "787788" + "00B1B1B1B1B1B1"), _card.Sectors[0][3]);
            Assert.Equal(Hex("A2A2A2A2A2A2" + KeyBTrailerAccess + "00B2B2B2B2B2B2"), _card.Sectors[1][3]);
            Assert.Equal(Ascii("Alice", 16), _card.Sectors[1][0]);
            Assert.Equal(Hex("111111111111" + KeyBTrailerAccess + "69222222222222"), _card.Sectors[2][3]);
        }

        [Fact]
        public void MagnaCartaSectorsHoldTheSectionLaidOutFromTheRecord()
        {
            var instructions = new MifareClassicInstructions();
            var mm10 = new MM10();
            mm10.Mappings.Add(new MM10Mapping { MM10Field = MM10Field.CardNumber, DatabaseFieldName = "number" });
            mm10.Mappings.Add(new MM10Mapping { MM10Field = MM10Field.Usergroup, ConstantData = "Staff" });
            // The MagnaCarta section spans sectors 4 and 5. The CardNumber mapping reads "number"
            // from the data, and the Usergroup mapping uses its constant.
            instructions.MagnaCartaData = new MagnaCartaSettings { MM10Data = mm10, StartSector = 4, SectorCount = 2 };
            instructions.Sectors[4] = NewSector(Access("111111111111", "222222222222"), Field("name"));
            instructions.Sectors[5] = NewSector(Access("111111111111", "222222222222"));

            Assert.True(Encode(Layout(instructions), new Dictionary<string, string> { ["number"] = "305419896", ["name"] = "Alice" }).Successful);

            // Card number 0x12345678, PIN and balance zero, then the user group.
            Assert.Equal(Hex("12345678" + "0000" + "00000000").Concat(Ascii("Staff", 6)), _card.Sectors[4][0]);
            // Sector 4's block 0 holds the section, not the name field listed for that sector.
            // Sector 5's data stays zero, but its trailer still comes from its layout.
            Assert.Equal(new byte[16], _card.Sectors[5][0]);
            Assert.Equal(Hex("111111111111" + KeyBTrailerAccess + "69222222222222"), _card.Sectors[5][3]);
        }

        [Fact]
        public void OverwritingMovesTheTrailersToTheNewKeysAndUpdatesTheMad()
        {
            // The first encode leaves the card as the old layout describes it, so the overwrite
            // can authenticate with the old keys.
            var oldInstructions = MadLayout("B0B1B2B3B4B5");
            Assert.True(Encode(Layout(oldInstructions)).Successful);
            var newInstructions = MadLayout("C0C1C2C3C4C5");
            newInstructions.Mad.MadSectors[0].AID = "0105";
            newInstructions.Mad.MadSectors[0].Sector.AccessSettings = Access("777777777777", "888888888888");
            // Sector 3 is not in the old layout, so it still has its factory trailer.
            newInstructions.Sectors[3] = NewSector(Access("777777777777", "888888888888"), Field("name"));

            using (var card = CardEncoder.GetCardInstance(_reader, newInstructions, null))
            {
                // The overwrite writes the new data, MAD entry and trailers.
                Assert.True(card.OverwriteCard(Layout(oldInstructions), Layout(newInstructions), Data("Carol")));
            }

            var directory = Directory(0);
            // Sector 1's entry now holds the new AID 0105, with a recomputed CRC.
            Assert.Equal(Hex("0105"), directory.Skip(2).Take(2));
            Assert.Equal(MAD.Crc8(directory.Skip(1)), directory[0]);
            Assert.Equal(Hex("777777777777" + KeyBTrailerAccess + "69888888888888"), _card.Sectors[1][3]);
            Assert.Equal(Ascii("Carol", 16), _card.Sectors[1][0]);
            // Sector 0 keeps public key A and MAD version byte C1, but now carries the new key B.
            Assert.Equal(Hex(PublicKeyA + KeyBTrailerAccess + "C1C0C1C2C3C4C5"), _card.Sectors[0][3]);
            Assert.Equal(Hex("777777777777" + KeyBTrailerAccess + "69888888888888"), _card.Sectors[3][3]);
            Assert.Equal(Ascii("Carol", 16), _card.Sectors[3][0]);
        }

        [Fact]
        public void ResettingZeroesTheSectorsAndFreesTheirMadEntries()
        {
            var instructions = MadLayout("B0B1B2B3B4B5");
            // The directory sector need not be listed among the sectors.
            instructions.Sectors.Remove(0);
            Assert.True(Encode(Layout(instructions)).Successful);

            using (var card = CardEncoder.GetCardInstance(_reader, instructions, null))
            {
                Assert.True(card.ResetCard(Layout(instructions)));
            }

            var directory = Directory(0);
            // Freeing sector 1 turns its entry into 0200, while the info byte stays 1 and the
            // first data block is zeroed.
            Assert.Equal(Hex("0200"), directory.Skip(2).Take(2));
            Assert.Equal(1, directory[1]);
            Assert.Equal(MAD.Crc8(directory.Skip(1)), directory[0]);
            Assert.Equal(new byte[16], _card.Sectors[1][0]);
        }

        [Fact]
        public void CardEncoderFailsOnAnInvalidLayoutAMissingCardAndAnException()
        {
            // A CCI with no encoding instructions fails validation and is logged at Info level.
            Assert.False(Encode(new CCI()).Successful);
            Assert.Contains((EncodingLogLevel.Info, "Invalid CCI file: [The CCI holds no encoding instructions.]"), _log);

            // An empty data dictionary makes the "name" lookup throw KeyNotFoundException. That is
            // logged as an error, and sector 1 is left unwritten.
            Assert.False(Encode(Layout(TwoSectors()), new Dictionary<string, string>()).Successful);
            Assert.Contains(_log, entry => entry.Level == EncodingLogLevel.Error && entry.Message.Contains("KeyNotFoundException"));
            Assert.Equal(new byte[16], _card.Sectors[1][0]);

            _reader.Card = null;
            Assert.False(Encode(Layout(TwoSectors())).Successful);
        }

        [Fact]
        public async Task ReentryCheckReconnectsAfterTheWait()
        {
            _reader.Card = null;
            // The card appears about one second later on a pool thread, while EncodeCard runs on
            // this one.
            var cardArrives = Task.Delay(1000).ContinueWith(_ => _reader.Card = _card);

            var result = Encode(Layout(TwoSectors()));
            Assert.False(result.Successful);
            // Awaiting the first delayed task makes sure it cannot put the card back after the
            // reader is emptied again below.
            await cardArrives;
            _reader.Card = null;
            cardArrives = Task.Delay(1000).ContinueWith(_ => _reader.Card = _card);
            // With reentryCheck, the same layout succeeds once the card arrives.
            result = CardEncoder.EncodeCard(Layout(TwoSectors()), Data(), _reader, reentryCheck: true);

            Assert.True(result.Successful);
            Assert.Equal(Ascii("Alice", 16), _card.Sectors[1][0]);
        }

        /// <summary>
        /// Native export of fpm.dll, used to compare the stored record count before and after a
        /// failed write.
        /// </summary>
        [DllImport("fpm.dll")]
        private static extern int StoredRecordCount();

        [Fact]
        public void FpmReportsTheCardWriteAndTheDatabaseUpdate()
        {
            var extendedData = new Fpm.MM_DATA_EXT { IdValue = "", Name = "Alice" };
            var warnings = new List<string>();

            // With a named reader and an empty IdValue, the write gives no warnings; the callback
            // receives each warning text.
            Assert.True(Fpm.WriteMagnaCartaDataToCardAndDatabase("Reader", new Fpm.MM_DATA(extendedData), extendedData, warnings.Add));
            Assert.Empty(warnings);

            var storedRecords = StoredRecordCount();
            // An empty reader name fails at the card write, and the unchanged count shows that no
            // database record was added.
            Assert.False(Fpm.WriteMagnaCartaDataToCardAndDatabase("", new Fpm.MM_DATA(extendedData), extendedData, warnings.Add));
            Assert.Equal("FPM failed to write to card: 'No card reader found for the given name.'", warnings.Last());
            Assert.Equal(storedRecords, StoredRecordCount());

            extendedData.Version = 1;
            Assert.False(Fpm.WriteMagnaCartaDataToCardAndDatabase("Reader", new Fpm.MM_DATA(extendedData), extendedData, warnings.Add));
            Assert.Equal("FPM failed to update card info: 'Unsupported record version.' (DataExtVersionError)", warnings.Last());
        }
    }
}
