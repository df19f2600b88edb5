// Stand-in for the card readers and the cards on them: a reader with a card is a device, which is
// not rebuilt. These plain stand-ins hold the card's state; the chip classes (MifareClassic, ...)
// apply the chip's rules to it.
using System;
using System.Collections.Generic;
using System.Linq;
using ChipEncoding.Cards.IClass;
using ChipEncoding.Cards.MifarePlus;

namespace ChipEncoding.CardReaders
{
    /// <summary>
    /// A card as a reader sees it: its UID, and the session state a chip drops when the reader
    /// disconnects.
    /// </summary>
    public class SimulatedCard
    {
        public byte[] Uid { get; }

        public SimulatedCard(byte[] uid)
        {
            Uid = uid;
        }

        protected internal virtual void EndSession()
        {
        }
    }

    /// <summary>
    /// What every reader stand-in shares: a name, a reader serial number (null when it cannot be
    /// read), a contactless flag and the card now on it (null for none). A new reader counts as
    /// connected to the machine, so PC/SC lists it, until it is taken out of Connected.
    /// </summary>
    public abstract class SimulatedReaderBase : ICardReader
    {
        public static List<SimulatedReaderBase> Connected { get; } = new List<SimulatedReaderBase>();

        public string Name { get; }
        public string ReaderSerialNumber { get; }
        public bool IsContactless { get; }
        public SimulatedCard Card { get; set; }
        public bool IsConnectedToCard { get; private set; }

        protected SimulatedReaderBase(string name, string readerSerialNumber, bool isContactless)
        {
            Name = name;
            ReaderSerialNumber = readerSerialNumber;
            IsContactless = isContactless;
            lock (Connected)
            {
                Connected.Add(this);
            }
        }

        public CardConnectResult ConnectToCard(TimeSpan timeout)
        {
            IsConnectedToCard = Card != null;
            return IsConnectedToCard ? CardConnectResult.Success : CardConnectResult.NoCardPresent;
        }

        public void DisconnectFromCard()
        {
            IsConnectedToCard = false;
            Card?.EndSession();
        }

        public byte[] GetCardSerialNumber()
        {
            return ConnectedCard<SimulatedCard>().Uid.ToArray();
        }

        public string GetCardReaderSerialNumber()
        {
            return ReaderSerialNumber ?? throw new CardReaderException($"Reader '{Name}' did not report a serial number.");
        }

        public void Dispose()
        {
            DisconnectFromCard();
        }

        /// <summary>
        /// The connected card, which must be of the chip type a command is for.
        /// </summary>
        internal T ConnectedCard<T>() where T : SimulatedCard
        {
            if (!IsConnectedToCard)
            {
                throw new CardReaderException($"Reader '{Name}' is not connected to a card.");
            }

            return Card as T ?? throw new CardReaderException($"The card on reader '{Name}' does not answer {typeof(T).Name} commands.");
        }
    }

    /// <summary>
    /// A 13.56 MHz PC/SC reader for MIFARE Classic, Plus, DESFire and iCLASS cards.
    /// </summary>
    public class SimulatedCardReader : SimulatedReaderBase, IMifareClassicCardReader, IMifarePlusCardReader, IMifareDesfireCardReader, IIClassCardReader
    {
        public SimulatedCardReader(string name, string readerSerialNumber = null, bool isContactless = true) : base(name, readerSerialNumber, isContactless)
        {
        }

        public IMifarePlusConnection GetCardConnection(Action<EncodingLogLevel, string> logger) => new MifarePlusConnection(this);

        /// <summary>
        /// Resets the card in the field: a committed level 0 MIFARE Plus card comes back at level 1.
        /// </summary>
        public bool Reset()
        {
            Card?.EndSession();
            (Card as SimulatedMifarePlusCard)?.Reset();
            return IsConnectedToCard;
        }

        /// <summary>
        /// Exclusive access to the reader, which the stand-in always has.
        /// </summary>
        public void BeginTransaction()
        {
        }

        public void OpenGenericSession()
        {
        }

        public void SwitchToProtocolISO_14443_A4()
        {
            ConnectedCard<SimulatedMifarePlusCard>().IsIsoProtocol = true;
        }

        public void CloseGenericSession()
        {
        }

        /// <summary>
        /// The iCLASS key slots: the default slots hold the factory key.
        /// </summary>
        internal Dictionary<OmnikeyKeyNumber, byte[]> KeySlots { get; } = Enum.GetValues(typeof(OmnikeyKeyNumber)).Cast<OmnikeyKeyNumber>()
            .Where(slot => slot != OmnikeyKeyNumber.TemporaryKey)
            .ToDictionary(slot => slot, _ => SimulatedIClassCard.FactoryKey);

        public bool IsSecuredSessionOpen { get; private set; }

        public IClassResponseCode StartSecuredSession(bool clearAuthenticationFlags)
        {
            if (!(Card is SimulatedIClassCard) || !IsConnectedToCard)
            {
                return IClassResponseCode.NoCard;
            }

            IsSecuredSessionOpen = true;
            return IClassResponseCode.Success;
        }

        /// <summary>
        /// Ending the session ends every authentication.
        /// </summary>
        public IClassResponseCode EndSecuredSession()
        {
            if (!IsSecuredSessionOpen)
            {
                return IClassResponseCode.SessionNotOpen;
            }

            IsSecuredSessionOpen = false;
            Card?.EndSession();
            return IClassResponseCode.Success;
        }

        public byte[] GetPACSBits() => ConnectedCard<SimulatedIClassCard>().PacsBits;
    }
}
