/*
 * Runs MIFARE DESFire encoding through CardEncoder against a simulated card. The Layout helper
 * builds one AES application with numbered files. Tests adjust PICC settings, keys, files and
 * overwrite modes, then encode, overwrite, reset or read. They then inspect the simulated PICC
 * keys, key settings, applications and file contents. Encodes are often repeated on the same card,
 * so later steps depend on what earlier ones wrote, such as the master key a previous encode
 * installed. Log messages are collected without their levels.
 */
using System.Collections.Generic;
using System.Linq;
using CCIParser.Chip;
using CCIParser.Chip.Desfire;
using CCIParser.Chip.MagnaCarta;
using ChipEncoding;
using ChipEncoding.CardReaders;
using ChipEncoding.Cards.MifareDesfire;
using Xunit;
using static CardEncoding.Tests.Layouts;

namespace CardEncoding.Tests
{
    public class MifareDesfireTests
    {
        private const string MasterKey = "00112233445566778899AABBCCDDEEFF";
        /// <summary>
        /// The numeric form of the "F51230" ID that Layout uses, and the key into the simulated
        /// card's Applications.
        /// </summary>
        private const int ApplicationId = 0xF51230;

        private readonly SimulatedDesfireCard _card = new SimulatedDesfireCard(Uid);
        private readonly SimulatedCardReader _reader = new SimulatedCardReader("Reader");
        private readonly List<string> _log = new List<string>();

        public MifareDesfireTests()
        {
            _reader.Card = _card;
        }

        private static DesfireKey Key(string hex, byte version = 0, EncryptionType type = EncryptionType.AES)
        {
            var key = new DesfireKey { Type = type, Version = version };
            // The key value is a single constant data element holding the hex.
            key.KeyValue.Add(Constant(hex));
            return key;
        }

        private static DesfireFile File(FileType type, int size, CCIParser.Data.DataElement element = null, DesfireFileAccess access = DesfireFileAccess.Free)
        {
            // In every file this helper makes, read and write share one setting, while read-write
            // and change-rights need key 0.
            var file = new DesfireFile { Type = type, SizeInBytes = size, ReadAccess = access, WriteAccess = access, ReadWriteAccess = DesfireFileAccess.Key0, ChangeAccessRights = DesfireFileAccess.Key0 };
            if (element != null)
            {
                file.DataElements.Add(element);
            }

            return file;
        }

        /// <summary>
        /// One AES application F51230 with key 0 1010.. and free key settings; card settings (master
        /// key 0011..FF, keys and settings changeable) are not applied unless a test turns them on.
        /// </summary>
        private static (MifareDesfireInstructions Instructions, DesfireApplication Application) Layout(params (int Number, DesfireFile File)[] files)
        {
            var instructions = new MifareDesfireInstructions();
            instructions.PiccConfiguration.CardMasterKey = Key(MasterKey, 1);
            instructions.PiccConfiguration.KeyChangeable = instructions.PiccConfiguration.ConfigurationChangeable = true;
            var application = new DesfireApplication { ApplicationID = "F51230", KeyType = EncryptionType.AES, NumberOfKeys = 1, ApplicationKeyChangeable = true, KeySettingsChangeable = true };
            application.Keys[0] = Key("10101010101010101010101010101010");
            foreach (var (number, file) in files)
            {
                application.Files[number] = file;
            }

            instructions.Applications.Add(application);
            return (instructions, application);
        }

        private EncodingResult Encode(MifareDesfireInstructions instructions, Dictionary<string, string> data = null) =>
            CardEncoder.EncodeCard(new CCI { EncodingInstructions = instructions }, data ?? new Dictionary<string, string> { ["name"] = "Alice" }, _reader, logger: (level, message) => _log.Add(message));

        private ICard Card(MifareDesfireInstructions instructions) => CardEncoder.GetCardInstance(_reader, instructions, (level, message) => _log.Add(message));

        private byte[] FileData(int file) => _card.Applications[ApplicationId].Files[(byte)file].Data;

        [Fact]
        public void EncodingAFactoryCardSetsTheMasterKeySettingsApplicationsAndFiles()
        {
            var (instructions, application) = Layout(
                (0, File(FileType.StandardDataFile, 8, Field("name"), DesfireFileAccess.Key1)),
                (1, File(FileType.BackupDataFile, 4, Constant("CAFE"))),
                (2, File(FileType.ValueFile, 0, Field("balance"))),
                (3, File(FileType.LinearRecordsDataFile, 0)),
                (4, File(FileType.CyclicRecordsDataFile, 0)));
            // Card settings must be switched on for the PICC master key and settings to be
            // applied.
            instructions.ApplyCardSettings = true;
            var picc = instructions.PiccConfiguration;
            picc.KeyChangeable = picc.KeyRequiredForDirectoryAccess = picc.KeyRequiredForCreateDelete = picc.ConfigurationChangeable = picc.IsCardFormattingDisabled = true;
            application.NumberOfKeys = 2;
            application.Keys[1] = Key("20202020202020202020202020202020", 3);
            application.KeyRequiredForDirectoryAccess = application.KeyRequiredForCreateDelete = true;
            application.ChangeKey = MifareDesfire.KeySettings.ChangeAllKeysRequiresDifferentKeyNumbers;
            application.Files[2].LowerLimit = 0;
            application.Files[2].UpperLimit = 1000;
            foreach (var number in new[] { 3, 4 })
            {
                // Records are 4 bytes, and at most two fit. Each one-byte constant record is
                // padded, so 01 becomes 01000000.
                application.Files[number].RecordSize = 4;
                application.Files[number].MaximumNumberOfRecords = 2;
                // Three records go into two slots: linear file 3 cannot take the third, while
                // cyclic file 4 overwrites its oldest.
                foreach (var hex in new[] { "01", "02", "03" })
                {
                    var record = new DesfireRecord();
                    record.DataElements.Add(Constant(hex));
                    application.Files[number].Records.Add(record);
                }
            }

            var result = Encode(instructions, new Dictionary<string, string> { ["name"] = "Alice", ["balance"] = "250" });

            // The BoundaryError on file 3 fails the encode. What came before it stays on the card,
            // and file 4 is never created.
            Assert.False(result.Successful);
            Assert.Contains("Failed to write record data to file 3: BoundaryError.", _log);
            Assert.Equal(MifareDesfire.EncryptionMethod.AES, _card.Picc.Keys[0].Type);
            Assert.Equal(Hex(MasterKey), _card.Picc.Keys[0].Value);
            Assert.Equal(1, _card.Picc.Keys[0].Version);
            // 0x09 and 0xE9 share the low nibble because the PICC and the application set the same
            // four flags. The application's high nibble comes from its ChangeKey setting.
            Assert.Equal(0x09, _card.Picc.KeySettings);
            Assert.True(_card.IsFormattingDisabled);
            var card = _card.Applications[ApplicationId];
            Assert.Equal(0xE9, card.KeySettings);
            Assert.Equal(Hex("20202020202020202020202020202020"), card.Keys[1].Value);
            Assert.Equal(3, card.Keys[1].Version);
            Assert.Equal(Ascii("Alice", 8), card.Files[0].Data);
            // The 2-byte constant fills the 4-byte backup file from its start, and the rest is
            // zero.
            Assert.Equal(Hex("CAFE0000"), card.Files[1].Data);
            // The value file takes "balance" from the data as 250, within its 0 to 1000 limits.
            Assert.Equal(250, card.Files[2].Value);
            Assert.Equal(new[] { Hex("01000000"), Hex("02000000") }, card.Files[3].Records);
            Assert.False(card.Files.ContainsKey(4));

            // Without file 3 nothing stops the encode, and the cyclic file keeps the last two of
            // its three records.
            application.Files.Remove(3);
            _log.Clear();
            Assert.True(Encode(instructions, new Dictionary<string, string> { ["name"] = "Alice", ["balance"] = "250" }).Successful);
            Assert.Equal(new[] { Hex("02000000"), Hex("03000000") }, _card.Applications[ApplicationId].Files[4].Records);

            // A second existing application is replaced after the first one was recreated.
            var second = new DesfireApplication { ApplicationID = "F51231", KeyType = EncryptionType.AES, NumberOfKeys = 1 };
            second.Keys[0] = Key("30303030303030303030303030303030");
            instructions.Applications.Add(second);
            Assert.True(Encode(instructions, new Dictionary<string, string> { ["name"] = "Alice", ["balance"] = "250" }).Successful);
            Assert.True(Encode(instructions, new Dictionary<string, string> { ["name"] = "Alice", ["balance"] = "250" }).Successful);
            Assert.Equal(new[] { ApplicationId, 0xF51231 }, _card.Applications.Keys.OrderBy(id => id));
        }

        [Fact]
        public void ResetKeysFormatTheCardAndAnUnknownMasterKeyLeavesItUntouched()
        {
            var (instructions, _) = Layout((0, File(FileType.StandardDataFile, 8, Field("name"))));
            instructions.ApplyCardSettings = true;
            instructions.ResetKeys.Add(Key("99999999999999999999999999999999"));
            // This master key is neither the layout's master key nor a reset key. The encoder
            // cannot authenticate and leaves application 000001 in place.
            _card.Picc.Keys[0] = new SimulatedDesfireKey(MifareDesfire.EncryptionMethod.AES, Hex("88888888888888888888888888888888"));
            _card.Applications[0x000001] = new SimulatedDesfireApplication(MifareDesfire.EncryptionMethod.AES, 1);

            Assert.False(Encode(instructions).Successful);
            Assert.Contains("Card has unknown master key, unable to perform encoding.", _log);
            Assert.Equal(new[] { 0x000001 }, _card.Applications.Keys);

            // Once the card's master key is a reset key, the encoder formats the card, which
            // removes 000001. It then creates the layout's application and installs MasterKey.
            _card.Picc.Keys[0] = new SimulatedDesfireKey(MifareDesfire.EncryptionMethod.AES, Hex("99999999999999999999999999999999"));
            Assert.True(Encode(instructions).Successful);
            Assert.Equal(new[] { ApplicationId }, _card.Applications.Keys);
            Assert.Equal(Hex(MasterKey), _card.Picc.Keys[0].Value);
        }

        [Fact]
        public void WithoutCardSettingsTheMasterKeyStays()
        {
            var (instructions, _) = Layout((0, File(FileType.StandardDataFile, 8, Field("name"))));

            Assert.True(Encode(instructions).Successful);

            // ApplyCardSettings is off here, so the PICC master key keeps the simulated card's
            // initial value while the file is still written.
            Assert.Equal(new byte[16], _card.Picc.Keys[0].Value);
            Assert.Equal(Ascii("Alice", 8), FileData(0));
        }

        [Fact]
        public void ApplicationKeysAreDiversifiedAndMirrored()
        {
            // RFC 4493 example 3: the 40-byte message is UID, application ID and 30 static bytes.
            var card = new SimulatedDesfireCard(Hex("6BC1BEE22E409F"));
            _reader.Card = card;
            var (instructions, application) = Layout();
            application.ApplicationID = "96E93D";
            application.NumberOfKeys = 3;
            application.Keys[0] = Key("2B7E151628AED2A6ABF7158809CF4F3C");
            application.Keys[0].Diversification = KeyDiversificationType.AES_CMAC;
            application.Keys[0].DiversificationInput.Add(new DiversificationInput { Type = KeyDiversificationInputType.CardSerialNumber });
            application.Keys[0].DiversificationInput.Add(new DiversificationInput { Type = KeyDiversificationInputType.CurrentApplication });
            application.Keys[0].DiversificationInput.Add(new DiversificationInput { StaticData = "7E117393172AAE2D8A571E03AC9C9EB76FAC45AF8E5130C81C46A35CE411" });
            // FIPS-197 example: the key XOR this input is the example plain text.
            application.Keys[1] = Key("000102030405060708090A0B0C0D0E0F");
            application.Keys[1].Diversification = KeyDiversificationType.AES;
            application.Keys[1].DiversificationInput.Add(new DiversificationInput { StaticData = "00102030405060708090A0B0C0D0E0F0" });
            application.Keys[2] = Key("000102030405060708090A0B0C0D0E0F");
            // Key 2 has no diversification; little-endian order reverses its 16 bytes, so
            // 000102..0F becomes 0F0E..00.
            application.Keys[2].ByteOrder = ByteOrder.LittleEndian;

            Assert.True(Encode(instructions).Successful);

            var keys = card.Applications[0x96E93D].Keys;
            Assert.Equal(Hex("DFA66747DE9AE63030CA32611497C827"), keys[0].Value);
            Assert.Equal(Hex("69C4E0D86A7B0430D8CDB78070B4C55A"), keys[1].Value);
            Assert.Equal(Hex("0F0E0D0C0B0A09080706050403020100"), keys[2].Value);
        }

        [Theory]
        [InlineData(ApplicationOverwriteMode.AddIfNotExists, "1111111111111111", true)]
        [InlineData(ApplicationOverwriteMode.ReplaceContents, "1111AB1111111111", true)]
        [InlineData(ApplicationOverwriteMode.ReplaceIfExists, "0000AB0000000000", false)]
        public void AnExistingApplicationIsHandledByItsOverwriteMode(ApplicationOverwriteMode mode, string file0, bool file1Kept)
        {
            // The first encode leaves file 0 holding eight 11 bytes, and file 1 present.
            var (first, _) = Layout((0, File(FileType.StandardDataFile, 8, Constant("1111111111111111"))), (1, File(FileType.StandardDataFile, 4, Constant("22222222"))));
            Assert.True(Encode(first).Successful);
            // The second layout has only file 0, with the single byte AB at offset 2.
            var (second, application) = Layout((0, File(FileType.StandardDataFile, 8, Constant("AB", 2))));
            application.OverwriteMode = mode;

            Assert.True(Encode(second).Successful);

            // AddIfNotExists leaves the application as it was. ReplaceContents writes AB into the
            // existing file and keeps file 1. ReplaceIfExists recreates the application, so file 0
            // is zero apart from AB and file 1 is gone.
            Assert.Equal(Hex(file0), FileData(0));
            Assert.Equal(file1Kept, _card.Applications[ApplicationId].Files.ContainsKey(1));
        }

        [Fact]
        public void MagnaCartaMovesThroughTheTransportKeyAroundTheFpmCall()
        {
            var (instructions, _) = Layout((0, File(FileType.StandardDataFile, 8, Field("name"))));
            instructions.ApplyCardSettings = true;
            // With an MM10 application but no transport key, the encode stops and the master key
            // is left untouched.
            instructions.Applications.Add(new DesfireApplication { ApplicationID = "F51231", MM10Data = new MM10() });

            Assert.False(Encode(instructions).Successful);
            Assert.Contains("No transport card master key specified, unable to call FPM functions.", _log);
            Assert.Equal(new byte[16], _card.Picc.Keys[0].Value);

            instructions.PiccConfiguration.MagnaCartaTransportKey = Key("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA");
            // With a transport key, the encode succeeds and ends with MasterKey installed. The
            // simulated card lists only the Layout application.
            Assert.True(Encode(instructions).Successful);
            Assert.Contains("Calling FPM dll functions.", _log);
            Assert.Equal(Hex(MasterKey), _card.Picc.Keys[0].Value);
            Assert.Equal(new[] { ApplicationId }, _card.Applications.Keys);

            // An empty reader name makes the FPM step fail, which leaves the card on the transport
            // key it was moved to before the call.
            var unnamedReader = new SimulatedCardReader("") { Card = new SimulatedDesfireCard(Uid) };
            Assert.False(CardEncoder.EncodeCard(new CCI { EncodingInstructions = instructions }, new Dictionary<string, string> { ["name"] = "Alice" }, unnamedReader).Successful);
            Assert.Equal(Hex("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA"), ((SimulatedDesfireCard)unnamedReader.Card).Picc.Keys[0].Value);
        }

        [Fact]
        public void OverwritingChangesTheMasterKeyAndResettingFormatsTheCard()
        {
            var (oldInstructions, _) = Layout((0, File(FileType.StandardDataFile, 8, Field("name"))));
            oldInstructions.ApplyCardSettings = true;
            // The old layout installs MasterKey, which the overwrite below has to authenticate
            // with.
            Assert.True(Encode(oldInstructions).Successful);
            var (newInstructions, _) = Layout((0, File(FileType.StandardDataFile, 8, Field("name"))));
            newInstructions.ApplyCardSettings = true;
            newInstructions.PiccConfiguration.CardMasterKey = Key("77777777777777777777777777777777", 2);

            using (var card = Card(newInstructions))
            {
                Assert.True(card.OverwriteCard(new CCI { EncodingInstructions = oldInstructions }, new CCI { EncodingInstructions = newInstructions }, new Dictionary<string, string> { ["name"] = "Bob" }));
                Assert.Equal(Hex("77777777777777777777777777777777"), _card.Picc.Keys[0].Value);
                Assert.Equal(Ascii("Bob", 8), FileData(0));

                // A reset with the old layout fails because the card's master key has changed. The
                // new layout's reset formats the card, leaving no applications.
                Assert.False(card.ResetCard(new CCI { EncodingInstructions = oldInstructions }));
                Assert.True(card.ResetCard(new CCI { EncodingInstructions = newInstructions }));
            }

            Assert.Empty(_card.Applications);
        }

        [Fact]
        public void ReadInstructionsAreReadBeforeTheWrite()
        {
            // The first encode stores "Alice" in the key-0 file; the read instructions are added
            // only afterwards.
            var (instructions, application) = Layout((0, File(FileType.StandardDataFile, 8, Field("name"), DesfireFileAccess.Key0)));
            Assert.True(Encode(instructions).Successful);
            var file = application.Files[0];
            file.ReadInstructions.Add(new ReadInstruction { Name = "name", Length = 5, Format = DataFormat.Ascii });
            file.ReadInstructions.Add(new ReadInstruction { Name = "number", Offset = 6, Length = 2, Format = DataFormat.Binary, InputFormat = InputFormat.Decimal, ByteOrder = ByteOrder.BigEndian });
            // Offset 6 plus length 4 runs past the 8-byte file, so "beyond" reads as null.
            file.ReadInstructions.Add(new ReadInstruction { Name = "beyond", Offset = 6, Length = 4, Format = DataFormat.Ascii });
            file.DataElements.Add(Constant("0102", 6));

            var result = Encode(instructions, new Dictionary<string, string> { ["name"] = "Bob" });

            Assert.True(result.Successful);
            // The values are read before the write: "Alice", and bytes 6 and 7 still zero, so
            // number is 0.
            Assert.Equal(new Dictionary<string, string> { ["name"] = "Alice", ["number"] = "0", ["beyond"] = null }, result.ReadData);
            // After the write, the file holds "Bob", then zeros, then the 0102 constant at offset
            // 6.
            Assert.Equal(Hex("426F620000000102"), FileData(0));
            using (var card = Card(instructions))
            {
                // Big-endian 01 02 read as a decimal gives 1 * 256 + 2 = 258.
                Assert.Equal("258", card.ReadFromCard(new CCI { EncodingInstructions = instructions })["number"]);
            }
        }

        [Fact]
        public void ARandomIdCardGivesItsRealUidAfterAuthentication()
        {
            var (instructions, _) = Layout((0, File(FileType.StandardDataFile, 8, SerialNumber())));
            instructions.ApplyCardSettings = true;
            Assert.True(Encode(instructions).Successful);
            // With random ID on, the second encode still writes the real 7-byte UID plus one zero
            // byte into the 8-byte file.
            _card.IsRandomIdEnabled = true;

            Assert.True(Encode(instructions).Successful);

            Assert.Equal(Uid.Concat(new byte[1]), FileData(0));
        }
    }
}
