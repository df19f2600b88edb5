/*
 * Runs the card encoder against simulated UHF Gen2, proximity and 125 kHz readers and checks what
 * each chip type writes, reads or refuses. UHF tests check that the EPC and user banks are
 * written, then the passwords and locks, and that skipping bank settings leaves passwords and
 * locks untouched. They also check that overwrite, reset and read are refused. The prox test reads
 * a serial and decoded card number. Hitag2 writes nothing but reports the serial in the requested
 * byte order. The last test covers chip types that a reader cannot handle or that are unknown.
 * Messages from every encode in a test collect in `_log`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CCIParser.Chip;
using CCIParser.Chip.Classic;
using CCIParser.Chip.ProxCard;
using CCIParser.Chip.UhfGen2;
using ChipEncoding.CardReaders;
using Xunit;
using static CardEncoding.Tests.Layouts;

namespace CardEncoding.Tests
{
    public class UhfProxHitag2Tests
    {
        private readonly List<string> _log = new List<string>();

        /// <summary>
        /// Returns the whole `EncodingResult` so tests can check the serial number and `ReadData`,
        /// not just success.
        /// </summary>
        private EncodingResult Encode(IEncodingInstructions instructions, ICardReader reader) =>
            CardEncoder.EncodeCard(new CCI { EncodingInstructions = instructions }, new Dictionary<string, string> { ["name"] = "Alice" }, reader, logger: (level, message) => _log.Add(message));

        private static UhfGen2Instructions UhfLayout()
        {
            // The kill password is two bytes, and the tag's kill bank ends up as 05060000, padded
            // to four bytes.
            var instructions = new UhfGen2Instructions
            {
                AccessPassword = Hex("01020304"),
                KillPassword = Hex("0506"),
                ApplyBankSettings = true,
                KillPasswordAccess = ReadAccess.NotAccessible,
                AccessPasswordAccess = ReadAccess.PermanentlyNotAccessible,
                EpcAccess = ReadAccess.NotAccessible,
                UserMemoryAccess = ReadAccess.PermanentlyNotAccessible
            };
            // This 6-byte constant replaces the tag's initial 300000000000 EPC.
            instructions.ElectronicProductCode.Add(Constant("3000AABBCCDD"));
            instructions.Files[0] = new UhfGen2File();
            // "Alice" is five bytes, an odd length, which produces the multiple-of-2 message in
            // the log, while the user bank still ends up holding the five bytes.
            instructions.Files[0].DataElements.Add(Field("name"));
            return instructions;
        }

        [Fact]
        public void EncodingATagWritesTheBanksThenSetsThePasswordsThenLocks()
        {
            var tag = new SimulatedUhfTag(Uid, Hex("300000000000"));
            var reader = new SimulatedUhfTagReader("UHF") { Card = tag };

            var result = Encode(UhfLayout(), reader);

            Assert.True(result.Successful);
            Assert.Equal(Uid, result.CardSerialNumber);
            Assert.Equal(Hex("3000AABBCCDD"), tag.Banks[UhfGen2Bank.EPC]);
            Assert.Equal(Ascii("Alice", 5), tag.Banks[UhfGen2Bank.User]);
            Assert.Contains("Memory bank data length must be a multiple of 2.", _log);
            Assert.Equal(Hex("05060000"), tag.Banks[UhfGen2Bank.Reserved_Kill]);
            Assert.Equal(Hex("01020304"), tag.Banks[UhfGen2Bank.Reserved_Access]);
            // The second value of each lock pair is true only for banks set to
            // `PermanentlyNotAccessible`. TID is not configured and stays unlocked.
            Assert.Equal((true, false), tag.Locks[UhfGen2Bank.EPC]);
            Assert.Equal((true, true), tag.Locks[UhfGen2Bank.User]);
            Assert.Equal((true, true), tag.Locks[UhfGen2Bank.Reserved_Access]);
            Assert.Equal((false, false), tag.Locks[UhfGen2Bank.TID]);

            // The locks now hold: the access password is set, so the zero password no longer works.
            Assert.False(Encode(UhfLayout(), reader).Successful);
            Assert.Contains(_log, message => message.StartsWith("Failed to encode UHF Gen2 tag: CardReaderException: 'The EPC bank is locked.'"));
        }

        [Fact]
        public void WithoutBankSettingsLocksAndPasswordsStay()
        {
            var tag = new SimulatedUhfTag(Uid, Hex("300000000000"));
            var instructions = UhfLayout();
            instructions.ApplyBankSettings = false;

            Assert.True(Encode(instructions, new SimulatedUhfTagReader("UHF") { Card = tag }).Successful);

            Assert.Equal(Hex("3000AABBCCDD"), tag.Banks[UhfGen2Bank.EPC]);
            // With bank settings off, the access password bank stays at four zero bytes.
            Assert.Equal(new byte[4], tag.Banks[UhfGen2Bank.Reserved_Access]);
            Assert.All(tag.Locks.Values, state => Assert.Equal((false, false), state));
            Assert.Contains("Bank access settings and passwords will not be applied.", _log);
        }

        [Fact]
        public void UhfOverwriteResetAndReadAreNotSupported()
        {
            var cci = new CCI { EncodingInstructions = UhfLayout() };
            var reader = new SimulatedUhfTagReader("UHF") { Card = new SimulatedUhfTag(Uid, Hex("3000")) };

            // `GetCardInstance` returns a disposable card object for the reader, and `using`
            // disposes it after the three calls.
            using (var card = CardEncoder.GetCardInstance(reader, cci.EncodingInstructions, (level, message) => _log.Add(message)))
            {
                Assert.False(card.OverwriteCard(cci, cci, new Dictionary<string, string>()));
                Assert.False(card.ResetCard(cci));
                Assert.Empty(card.ReadFromCard(cci));
            }

            // Filtering on the suffix leaves the three refusals, in the order the calls were made.
            Assert.Equal(new[] { "Overwriting UHF Gen2 tags is not supported.", "Resetting UHF Gen2 tags is not supported.", "Reading UHF Gen2 tags is not supported." }, _log.Where(message => message.EndsWith("not supported.")));
        }

        [Fact]
        public void ProxEncodingReadsTheSerialAndCardNumber()
        {
            var card = new SimulatedProxCard(Hex("0A0B0C0D"), Hex("09181C80"));
            var reader = new SimulatedProxCardReader("Prox") { Card = card };
            var instructions = new ProxCardInstructions { CardNumberFormat = Wiegand26() };

            var result = Encode(instructions, reader);

            Assert.True(result.Successful);
            // Nothing is written to a prox card. The serial comes back as a hex string, next to
            // the facility and card number decoded with the `Wiegand26` format.
            Assert.Equal(new Dictionary<string, string> { ["SerialNumber"] = "0A0B0C0D", ["Facility"] = "18", ["CardNumber"] = "12345" }, result.ReadData);

            // Two bytes are only 16 bits, fewer than the 26 the format needs. The failure is
            // logged and `ReadData` comes back empty instead of an exception escaping.
            card.CardNumberBits = Hex("0918");
            Assert.Empty(Encode(instructions, reader).ReadData);
            Assert.Contains("Failed to read proximity card: Exception: 'Unable to read card number: expected 26 bits but found only 16.'.", _log);
        }

        [Fact]
        public void Hitag2WritesNothingAndSucceeds()
        {
            var reader = new SimulatedProxCardReader("125 kHz") { Card = new SimulatedCard(Hex("11223344")) };
            var cci = new CCI { EncodingInstructions = new Hitag2Instructions(), CardSerialNumberOrder = ByteOrder.BigEndian };

            // Hitag2 needs no field data, so null is passed and no logger is given.
            var result = CardEncoder.EncodeCard(cci, null, reader);
            Assert.True(result.Successful);
            // With `BigEndian` order the reported serial is the reader's bytes reversed: 11223344
            // becomes 44332211.
            Assert.Equal(Hex("44332211"), result.CardSerialNumber);
        }

        /// <summary>
        /// Implements the interface with no members, so `GetCardInstance` has no chip type to match
        /// it to.
        /// </summary>
        private class UnknownInstructions : IEncodingInstructions
        {
        }

        [Fact]
        public void AReaderWithoutTheChipsInterfaceIsRefused()
        {
            var reader = new SimulatedUhfTagReader("UHF") { Card = new SimulatedUhfTag(Uid, Hex("3000")) };

            // Asking a UHF reader for Classic instructions throws straight out of
            // `GetCardInstance`, naming the reader.
            var exception = Assert.Throws<NotSupportedException>(() => CardEncoder.GetCardInstance(reader, new MifareClassicInstructions(), null));
            Assert.StartsWith("Card reader 'UHF' does not support chip type", exception.Message);
            Assert.Throws<NotImplementedException>(() => CardEncoder.GetCardInstance(reader, new UnknownInstructions(), null));
            // Through `EncodeCard` the same kind of mismatch is caught: the result is unsuccessful
            // and the exception type shows up in the log.
            Assert.False(Encode(new ProxCardInstructions(), reader).Successful);
            Assert.Contains(_log, message => message.Contains("NotSupportedException"));
        }
    }
}
