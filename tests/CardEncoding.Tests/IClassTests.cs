/*
 * Runs iCLASS encoding through CardEncoder against a simulated card in a simulated reader. Each
 * test builds page instructions with Page and Layout, then encodes, overwrites, resets or reads
 * the card. It then checks the simulated card's blocks and keys and the collected log. The card
 * starts with a fixed serial number and PACS bits, and xUnit builds a fresh instance for each
 * test, so no card state carries over. Encode and Card send every log message into _log, so tests
 * can match exact failure texts.
 */
using System.Collections.Generic;
using System.Linq;
using CCIParser.Chip;
using CCIParser.Chip.IClass;
using ChipEncoding.CardReaders;
using ChipEncoding.Cards.IClass;
using Xunit;
using static CardEncoding.Tests.Layouts;

namespace CardEncoding.Tests
{
    public class IClassTests
    {
        private static readonly byte[] SerialNumber = Hex("0102030405060708");
        private static readonly byte[] CustomKey = Hex("1122334455667788");

        /// <summary>
        /// The read test reports this serial number and these PACS bits as SerialNumber, Facility
        /// and CardNumber.
        /// </summary>
        private readonly SimulatedIClassCard _card = new SimulatedIClassCard(SerialNumber, Hex("09181C80"));
        private readonly SimulatedCardReader _reader = new SimulatedCardReader("Reader");
        /// <summary>
        /// Only the message text is kept; the level passed to the logger is dropped.
        /// </summary>
        private readonly List<string> _log = new List<string>();

        public IClassTests()
        {
            _reader.Card = _card;
        }

        /// <summary>
        /// Application 1 of the given size holds the name and has the given key; one encryption
        /// entry per block.
        /// </summary>
        private static IClassPage Page(int application1Size, byte[] key)
        {
            var application = new IClassApplication { Key = key };
            application.DataElements.Add(Field("name"));
            // BlockDataEncryption needs one entry per block of application 1, so its count follows
            // application1Size. A size of 27 still gets 27 entries; it is the size check during
            // encoding that rejects it.
            foreach (var _ in Enumerable.Range(0, application1Size))
            {
                application.BlockDataEncryption.Add(IClassDataEncryption.None);
            }

            return new IClassPage { Application1 = application, Application1Size = application1Size, ReadOnlyBlocks = 0x01, DisableKeyUpdates = false };
        }

        /// <summary>
        /// Each tuple stores its page under its number, so a repeated number keeps the later page.
        /// </summary>
        private static IClassInstructions Layout(IClassCardLayout layout, params (int Number, IClassPage Page)[] pages)
        {
            var instructions = new IClassInstructions { CardLayout = layout };
            foreach (var (number, page) in pages)
            {
                instructions.Pages[number] = page;
            }

            return instructions;
        }

        private static CCI Cci(IClassInstructions instructions) => new CCI { EncodingInstructions = instructions };

        /// <summary>
        /// The default name is exactly 20 ASCII bytes: two full 8-byte blocks and half of a third.
        /// </summary>
        private EncodingResult Encode(IClassInstructions instructions, string name = "Twenty bytes of data") =>
            CardEncoder.EncodeCard(Cci(instructions), new Dictionary<string, string> { ["name"] = name }, _reader, logger: (level, message) => _log.Add(message));

        private ICard Card(IClassInstructions instructions) => CardEncoder.GetCardInstance(_reader, instructions, (level, message) => _log.Add(message));

        [Fact]
        public void EncodingASinglePageCardWritesTheApplicationConfigurationAndKey()
        {
            // Block 8 is preset so the test can see that bytes past the written data survive. The
            // 20-byte name fills blocks 6 and 7 and the first half of block 8, which leaves
            // BBBBBBBB in place.
            _card.Pages[(0, 0)].Blocks[8] = Hex("AAAAAAAABBBBBBBB");

            Assert.True(Encode(Layout(IClassCardLayout.SingleApplication, (0, Page(10, CustomKey)))).Successful);

            var page = _card.Pages[(0, 0)];
            Assert.Equal(Ascii("Twenty bytes of data", 20).Concat(Hex("BBBBBBBB")), page.Blocks.Skip(6).Take(3).SelectMany(block => block));
            Assert.Equal(Hex("FFFFFFFFFFFFFFFF"), page.Blocks[9]);
            Assert.Equal(Hex("0FFFFFFE7F1FFFFF"), page.Blocks[1]);
            // Only the first key slot takes the custom key; the second keeps the simulated card's
            // factory key. No secured session is left open afterwards.
            Assert.Equal(CustomKey, page.Keys[0]);
            Assert.Equal(SimulatedIClassCard.FactoryKey, page.Keys[1]);
            Assert.False(_reader.IsSecuredSessionOpen);
        }

        [Fact]
        public void EncodingAMultiPageLayoutSelectsBookAndPage()
        {
            _card.Pages[(0, 1)] = new SimulatedIClassPage(32);
            _card.Pages[(1, 1)] = new SimulatedIClassPage(256);
            // In this layout, page numbers 0, 1 and 9 land on (book 0, page 0), (0, 1) and (1, 1),
            // as the asserts below show. Page 9's 200-block application needs the 256-block page
            // added above.
            var instructions = Layout(IClassCardLayout.HighSecurityModeAdvanced, (0, Page(10, CustomKey)), (1, Page(2, null)), (9, Page(200, CustomKey)));
            instructions.CardNumberFormat = Wiegand26();

            Assert.True(Encode(instructions, "Page data").Successful);

            // Every page gets the name, but one 8-byte block only holds "Page dat" of the 9-byte
            // value.
            Assert.Equal(Ascii("Page dat", 8), _card.Pages[(0, 0)].Blocks[6]);
            Assert.Equal(Ascii("Page dat", 8), _card.Pages[(0, 1)].Blocks[6]);
            // Page 1 was given a null key, so its key slot keeps the factory key.
            Assert.Equal(SimulatedIClassCard.FactoryKey, _card.Pages[(0, 1)].Keys[0]);
            Assert.Equal(Ascii("Page dat", 8), _card.Pages[(1, 1)].Blocks[6]);
            Assert.Equal(205, _card.Pages[(1, 1)].Blocks[1][0]);
            Assert.Equal(CustomKey, _card.Pages[(1, 1)].Keys[0]);
        }

        [Fact]
        public void OverwritingAuthenticatesWithTheOldKeyAndInstallsTheNewOne()
        {
            var oldInstructions = Layout(IClassCardLayout.SingleApplication, (0, Page(10, CustomKey)));
            Assert.True(Encode(oldInstructions).Successful);
            var newKey = Hex("8877665544332211");
            var newInstructions = Layout(IClassCardLayout.SingleApplication, (0, Page(12, newKey)));

            using (var card = Card(newInstructions))
            {
                Assert.True(card.OverwriteCard(Cci(oldInstructions), Cci(newInstructions), new Dictionary<string, string> { ["name"] = "New" }));
            }

            var page = _card.Pages[(0, 0)];
            Assert.Equal(newKey, page.Keys[0]);
            // The 3-byte name replaces only its own bytes, so the tail of the earlier 20-byte name
            // remains: "New" followed by "nty b".
            Assert.Equal(Ascii("Newnty b", 8), page.Blocks[6]);
            // Byte 0 of block 1 is 0x0F after a size-10 encode and 17 here after size 12, so it
            // follows the new application 1 size.
            Assert.Equal(17, page.Blocks[1][0]);
        }

        [Fact]
        public void ResettingFillsTheApplicationWithFF()
        {
            var instructions = Layout(IClassCardLayout.SingleApplication, (0, Page(10, CustomKey)));
            Assert.True(Encode(instructions).Successful);

            using (var card = Card(instructions))
            {
                Assert.True(card.ResetCard(Cci(instructions)));
                // This key differs from the installed custom key, so authentication fails, the
                // reset returns false and nothing is written. The FF blocks checked below come
                // from the first reset.
                Assert.False(card.ResetCard(Cci(Layout(IClassCardLayout.SingleApplication, (0, Page(10, Hex("0000000000000000")))))));
            }

            // All ten blocks of application 1, from block 6 on, are filled.
            Assert.All(_card.Pages[(0, 0)].Blocks.Skip(6).Take(10), block => Assert.Equal(Hex("FFFFFFFFFFFFFFFF"), block));
            Assert.Contains("Failed to authenticate for Application1: AuthenticationFailed.", _log);
        }

        [Fact]
        public void ReadingGivesTheSerialAndTheCardNumberFields()
        {
            // No pages, only a card number format, so encoding just reads the serial and the
            // Wiegand 26 fields that have values.
            var instructions = new IClassInstructions { CardNumberFormat = Wiegand26() };

            var result = Encode(instructions);

            Assert.True(result.Successful);
            Assert.Equal(new Dictionary<string, string> { ["SerialNumber"] = "0102030405060708", ["Facility"] = "18", ["CardNumber"] = "12345" }, result.ReadData);

            // Three bytes give only 24 PACS bits, fewer than the 26 the format needs. The read
            // fails, returns an empty result and logs the reason.
            _card.PacsBits = Hex("09181C");
            using (var card = Card(instructions))
            {
                Assert.Empty(card.ReadFromCard(Cci(instructions)));
            }

            Assert.Contains("Failed to read iCLASS card: Exception: 'Unable to read card number: expected 26 bits but found only 24.'.", _log);
        }

        [Fact]
        public void AnApplication1SizeOutOfRangeFails()
        {
            Assert.False(Encode(Layout(IClassCardLayout.SingleApplication, (0, Page(27, CustomKey)))).Successful);

            Assert.Contains("Invalid application 1 size: 27 for page 0. Size must be between 0 and 26.", _log);
            // Block 1 still holds the value the simulated card started with, so no configuration
            // reached the card.
            Assert.Equal(Hex("12FFFFFF7F1FFFFF"), _card.Pages[(0, 0)].Blocks[1]);
        }
    }
}
