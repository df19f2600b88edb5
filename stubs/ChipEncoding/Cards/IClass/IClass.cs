// Stand-in for ChipEncoding.Cards.IClass.IClass, the iCLASS command set of the outside ChipEncoding
// library that no registry serves. It applies the chip's rules to the card on a reader stand-in,
// through the reader's key slots and secured session; authentication compares keys.
using System.Linq;
using ChipEncoding.CardReaders;

namespace ChipEncoding.Cards.IClass
{
    public enum IClassResponseCode
    {
        Success,
        NoCard,
        SessionNotOpen,
        PageNotFound,
        BlockNotFound,
        WrongLength,
        KeyNotLoaded,
        AuthenticationFailed,
        NotAuthenticated,
        Locked
    }

    public enum IClassApplicationID
    {
        Application1,
        Application2
    }

    public enum DataEncryption
    {
        None,
        Encrypted,
        EncryptedAES
    }

    /// <summary>
    /// Key slots of the reader.
    /// </summary>
    public enum OmnikeyKeyNumber
    {
        Page0Application1PrimaryKey,
        Page0Application2PrimaryKey,
        Page1Application1PrimaryKey,
        Page1Application2PrimaryKey,
        Page2Application1PrimaryKey,
        Page2Application2PrimaryKey,
        Page3Application1PrimaryKey,
        Page3Application2PrimaryKey,
        Page4Application1PrimaryKey,
        Page4Application2PrimaryKey,
        Page5Application1PrimaryKey,
        Page5Application2PrimaryKey,
        Page6Application1PrimaryKey,
        Page6Application2PrimaryKey,
        Page7Application1PrimaryKey,
        Page7Application2PrimaryKey,
        AdvancedPageApplicationPrimaryKey,
        TemporaryKey
    }

    public class IClass
    {
        public class ReadResponse
        {
            public IClassResponseCode Status { get; }
            public byte[] Data { get; }

            public ReadResponse(IClassResponseCode status, byte[] data = null)
            {
                Status = status;
                Data = data;
            }
        }

        private readonly SimulatedCardReader _reader;

        public IClass(IIClassCardReader reader)
        {
            _reader = (SimulatedCardReader)reader;
        }

        private SimulatedIClassCard Card => _reader.ConnectedCard<SimulatedIClassCard>();

        public IClassResponseCode SelectSinglePage() => SelectPage(0, 0);

        public IClassResponseCode SelectPage(int book, int page)
        {
            var card = Card;
            if (!card.Pages.ContainsKey((book, page)))
            {
                return IClassResponseCode.PageNotFound;
            }

            card.EndSession();
            card.SelectedPage = (book, page);
            return IClassResponseCode.Success;
        }

        /// <summary>
        /// Needs the secured session; the slot's key must be the selected page's key of the
        /// application.
        /// </summary>
        public IClassResponseCode Authenticate(OmnikeyKeyNumber keyNumber, IClassApplicationID applicationId)
        {
            var card = Card;
            card.AuthenticatedApplications.Remove(applicationId);
            if (!_reader.IsSecuredSessionOpen)
            {
                return IClassResponseCode.SessionNotOpen;
            }

            if (!_reader.KeySlots.TryGetValue(keyNumber, out var key))
            {
                return IClassResponseCode.KeyNotLoaded;
            }

            if (!card.Page.Keys[(int)applicationId].SequenceEqual(key))
            {
                return IClassResponseCode.AuthenticationFailed;
            }

            card.AuthenticatedApplications.Add(applicationId);
            return IClassResponseCode.Success;
        }

        public IClassResponseCode LoadKey(OmnikeyKeyNumber keyNumber, bool volatile_, byte[] key)
        {
            if (key.Length != 8)
            {
                return IClassResponseCode.WrongLength;
            }

            _reader.KeySlots[keyNumber] = key;
            return IClassResponseCode.Success;
        }

        /// <summary>
        /// Blocks 0 to 2 (serial number, configuration, e-purse) read freely in the session; other
        /// blocks need their application authenticated.
        /// </summary>
        public ReadResponse Read(int blockNumber, DataEncryption encryption)
        {
            var status = Check(blockNumber, blockNumber <= 2);
            return new ReadResponse(status, status == IClassResponseCode.Success ? Card.Page.Blocks[blockNumber].ToArray() : null);
        }

        /// <summary>
        /// Writes 8 bytes to a block of an authenticated application (block 1 belongs to
        /// application 1). Block 0 and the key blocks 3 and 4 cannot be written, nor block 1 once
        /// bit 7 of its byte 7 is cleared.
        /// </summary>
        public IClassResponseCode Write(int blockNumber, byte[] data, DataEncryption encryption)
        {
            var status = Check(blockNumber, false);
            if (status != IClassResponseCode.Success)
            {
                return status;
            }

            var page = Card.Page;
            if (blockNumber == 0 || blockNumber == 3 || blockNumber == 4 || (blockNumber == 1 && !page.IsConfigurationWritable))
            {
                return IClassResponseCode.Locked;
            }

            if (data.Length != 8)
            {
                return IClassResponseCode.WrongLength;
            }

            page.Blocks[blockNumber] = data.ToArray();
            return IClassResponseCode.Success;
        }

        /// <summary>
        /// Sets the application's key on the selected page from a slot, while the application is
        /// authenticated and bit 3 of configuration byte 7 allows key updates.
        /// </summary>
        public IClassResponseCode UpdateCardKey(IClassApplicationID applicationId, OmnikeyKeyNumber keyNumber)
        {
            var card = Card;
            if (!card.AuthenticatedApplications.Contains(applicationId))
            {
                return IClassResponseCode.NotAuthenticated;
            }

            if (!card.Page.AreKeyUpdatesEnabled)
            {
                return IClassResponseCode.Locked;
            }

            if (!_reader.KeySlots.TryGetValue(keyNumber, out var key))
            {
                return IClassResponseCode.KeyNotLoaded;
            }

            card.Page.Keys[(int)applicationId] = key;
            return IClassResponseCode.Success;
        }

        private IClassResponseCode Check(int blockNumber, bool free)
        {
            var card = Card;
            if (!_reader.IsSecuredSessionOpen)
            {
                return IClassResponseCode.SessionNotOpen;
            }

            if (card.SelectedPage == null)
            {
                return IClassResponseCode.PageNotFound;
            }

            if (blockNumber < 0 || blockNumber >= card.Page.Blocks.Length)
            {
                return IClassResponseCode.BlockNotFound;
            }

            return free || card.AuthenticatedApplications.Contains(card.Page.ApplicationOf(blockNumber))
                ? IClassResponseCode.Success
                : IClassResponseCode.NotAuthenticated;
        }
    }
}
