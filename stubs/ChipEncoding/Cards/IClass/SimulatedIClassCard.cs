// Stand-in for an iCLASS card, a device, which is not rebuilt: the card's state, which IClass and
// the reader stand-in apply the chip's rules to.
using System.Collections.Generic;
using System.Linq;
using ChipEncoding.CardReaders;

namespace ChipEncoding.Cards.IClass
{
    /// <summary>
    /// The serial number, the PACS bits (the card number, most significant bit first) and the pages
    /// by book and page number. A new card has page 0 of book 0 with 32 blocks.
    /// </summary>
    public class SimulatedIClassCard : SimulatedCard
    {
        /// <summary>
        /// The key of both applications on every page of a factory card, which the reader's default
        /// slots hold.
        /// </summary>
        public static byte[] FactoryKey => new byte[] { 0xF0, 0xE1, 0xD2, 0xC3, 0xB4, 0xA5, 0x96, 0x87 };

        public byte[] PacsBits { get; set; }
        public Dictionary<(int Book, int Page), SimulatedIClassPage> Pages { get; } = new Dictionary<(int, int), SimulatedIClassPage>();

        internal (int Book, int Page)? SelectedPage { get; set; }
        internal SimulatedIClassPage Page => Pages[SelectedPage.Value];
        internal HashSet<IClassApplicationID> AuthenticatedApplications { get; } = new HashSet<IClassApplicationID>();

        public SimulatedIClassCard(byte[] serialNumber, byte[] pacsBits = null) : base(serialNumber)
        {
            PacsBits = pacsBits;
            Pages[(0, 0)] = new SimulatedIClassPage(32);
        }

        protected internal override void EndSession()
        {
            AuthenticatedApplications.Clear();
        }
    }

    /// <summary>
    /// Blocks of 8 bytes and the keys of applications 1 and 2. Configuration block 1: byte 0 is the
    /// last block of application 1, byte 3 the read-only bits (inverted), byte 7 the lock bits (bit
    /// 7 clear: configuration read-only, bit 3 clear: no key updates). A factory page has
    /// configuration 12 FF FF FF 7F 1F FF FF and FF in every other block.
    /// </summary>
    public class SimulatedIClassPage
    {
        public byte[][] Blocks { get; }
        public byte[][] Keys { get; } = { SimulatedIClassCard.FactoryKey, SimulatedIClassCard.FactoryKey };

        public SimulatedIClassPage(int blockCount)
        {
            Blocks = Enumerable.Range(0, blockCount).Select(_ => Enumerable.Repeat((byte)0xFF, 8).ToArray()).ToArray();
            Blocks[1] = "12FFFFFF7F1FFFFF".HexStringToByteArray();
        }

        internal bool IsConfigurationWritable => (Blocks[1][7] & 0x80) != 0;
        internal bool AreKeyUpdatesEnabled => (Blocks[1][7] & 0x08) != 0;

        internal IClassApplicationID ApplicationOf(int blockNumber) =>
            blockNumber <= Blocks[1][0] ? IClassApplicationID.Application1 : IClassApplicationID.Application2;
    }
}
