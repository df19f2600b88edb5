/*
 * Tests how CardReaderScanner.GetCardReaders turns simulated reader slots into reader entries.
 * Slots that share a real serial number become one reader, and every other slot becomes an entry
 * of its own. The readers are found through the static SimulatedReaderBase.Connected list, so the
 * tests build them with new and keep no reference.
 */
using System.Collections.Generic;
using System.Linq;
using ChipEncoding.CardReaders;
using Xunit;

namespace CardEncoding.Tests
{
    public class CardReaderScannerTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so this empties the shared list of readers
        /// left by earlier tests before every test.
        /// </summary>
        public CardReaderScannerTests()
        {
            SimulatedReaderBase.Connected.Clear();
        }

        /// <summary>
        /// Reduces a reader to its ordered (name, contactless) pairs so Assert.Equal can compare
        /// them with tuple arrays.
        /// </summary>
        private static IEnumerable<(string Name, bool IsContactless)> Slots(CardReaderInfo reader) =>
            reader.Slots.Select(slot => (slot.Name, slot.IsContactless));

        [Fact]
        public void SlotsOfAReaderWithARealSerialNumberAreGrouped()
        {
            new SimulatedCardReader("Reader 0", "A1B2", isContactless: true);
            new SimulatedCardReader("Reader 1", "A1B2", isContactless: false);
            new SimulatedCardReader("Other 0", "C3D4", isContactless: false);
            new SimulatedProxCardReader("Other 1", "C3D4", isContactless: false);

            var readers = CardReaderScanner.GetCardReaders();

            Assert.Equal(new[] { "A1B2", "C3D4" }, readers.Select(reader => reader.SerialNumber));
            Assert.All(readers, reader => Assert.True(reader.HasRealSerialNumber && !reader.UnableToDetermineSerialNumber));
            Assert.Equal(new[] { ("Reader 0", true), ("Reader 1", false) }, Slots(readers[0]));
            // No slot of the second reader says contactless, so every slot counts as contactless.
            Assert.Equal(new[] { ("Other 0", true), ("Other 1", true) }, Slots(readers[1]));
        }

        [Fact]
        public void ReadersWithoutARealSerialNumberGetAnEntryPerSlot()
        {
            new SimulatedCardReader("Unknown 0", null, isContactless: false);
            new SimulatedUhfTagReader("Unknown 1", null);
            new SimulatedCardReader("Lowercase 0", "a1b2");

            var readers = CardReaderScanner.GetCardReaders();

            Assert.Equal(3, readers.Count);
            Assert.All(readers, reader => Assert.False(reader.HasRealSerialNumber));
            // A null serial number cannot be determined, while lowercase a1b2 is known but not
            // real, so it gives false here and its text is kept as given.
            Assert.Equal(new[] { true, true, false }, readers.Select(reader => reader.UnableToDetermineSerialNumber));
            // Unknown 0 keeps its false flag, so the all-contactless rule for grouped readers does
            // not apply to a single ungrouped slot.
            Assert.Equal(new[] { ("Unknown 0", false), ("Unknown 1", true), ("Lowercase 0", true) }, readers.SelectMany(Slots));
            Assert.Equal("a1b2", readers[2].SerialNumber);
        }

        [Fact]
        public void NoReadersGiveAnEmptyListAndTheCallsAreLogged()
        {
            var log = new List<string>();

            Assert.Empty(CardReaderScanner.GetCardReaders(log.Add));

            Assert.Equal(2, log.Count);
            Assert.StartsWith("SCardEstablishContext(System) = Success, context 0x", log[0]);
            // The last word of the first entry is the context handle, so this checks that the
            // release call got the handle that was established.
            Assert.Equal($"SCardReleaseContext({log[0].Split(' ').Last()}) = Success", log[1]);
        }

        [Theory]
        [InlineData("A1B2", true)]
        [InlineData("a1b2", false)]
        [InlineData(null, false)]
        public void OnlyDigitsAndUppercaseLettersMakeARealSerialNumber(string serialNumber, bool isReal)
        {
            Assert.Equal(isReal, CardReaderScanner.IsSerialNumberReal(serialNumber));
        }
    }
}
