// Stand-in for a 125 kHz reader and the Prox or Hitag2 card on it, a device, which is not rebuilt.
namespace ChipEncoding.CardReaders
{
    /// <summary>
    /// A Prox card: its serial number and its card-number bits, most significant bit first. A
    /// Hitag2 card on this reader is a plain SimulatedCard.
    /// </summary>
    public class SimulatedProxCard : SimulatedCard
    {
        public byte[] CardNumberBits { get; set; }

        public SimulatedProxCard(byte[] serialNumber, byte[] cardNumberBits) : base(serialNumber)
        {
            CardNumberBits = cardNumberBits;
        }
    }

    public class SimulatedProxCardReader : SimulatedReaderBase, IProxCardReader
    {
        public SimulatedProxCardReader(string name, string readerSerialNumber = null, bool isContactless = true) : base(name, readerSerialNumber, isContactless)
        {
        }

        public byte[] GetCardNumber() => ConnectedCard<SimulatedProxCard>().CardNumberBits;
    }
}
