/*
 * Encodes, overwrites, resets and reads iCLASS cards through the card reader, working page by page
 * from the IClassInstructions carried in a CCI. The three write operations share one shape. Each
 * opens a secured session unless one is already open, walks the instruction pages in ascending
 * order, selects each page and authenticates per application. It then writes or blanks the
 * application blocks, and encode and overwrite also rewrite the page configuration block. A
 * session the method opened itself is ended in a finally block, and any exception is logged and
 * turned into a false result. The static helpers turn a layout and page number into book and page
 * selections, block counts, default reader key slots and encryption modes, and collect the serial
 * number and card number fields used as data context.
 */
using CCIParser.Chip;
using CCIParser.Chip.IClass;
using CCIParser.Data;
using CCIParser.Util;
using ChipEncoding;
using ChipEncoding.CardReaders;
using ChipEncoding.Cards.IClass;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CardEncoding
{
    /// <summary>
    /// Every card operation dispatches on the CCI's encoding instructions, which must be
    /// IClassInstructions; any other type fails before the reader is touched.
    /// </summary>
    public class IClassCard : PCSCCardBase<IIClassCardReader>
    {
        /// <summary>
        /// Passes the reader and the log callback to the base class, which provides CardReader,
        /// LogInfo, LogWarning and Failed used below.
        /// </summary>
        public IClassCard(IIClassCardReader cardReader, Action<EncodingLogLevel, string> logger) : base(cardReader, logger) { }

        protected override bool DoEncodeCard(CCI cci, IDictionary<string, string> data)
        {
            LogInfo("Starting iCLASS encoding process.");

            if (!(cci.EncodingInstructions is IClassInstructions encodingInstructions))
            {
                return Failed("Incorrect iCLASS encoding instructions.");
            }

            try
            {
                // Remembers whether the caller already held a secured session, so the finally
                // block ends only a session this method started; an existing session is reused as
                // it is.
                bool sessionWasOpen = CardReader.IsSecuredSessionOpen;
                if (!sessionWasOpen)
                {
                    if (CardReader.StartSecuredSession(clearAuthenticationFlags: false) is var startResult &&
                        startResult != IClassResponseCode.Success)
                    {
                        return Failed($"Failed to start a secured session with the reader: {startResult}.");
                    }
                }

                try
                {
                    var iClass = new IClass(CardReader);
                    // A card number is read only when the instructions define a card number
                    // format; the resulting context (serial number plus card number fields) is
                    // combined with the caller's data to resolve the application data elements.
                    var readCardNumber = encodingInstructions.CardNumberFormat != null;
                    var context = GetCardContextData(CardReader, encodingInstructions, readCardNumber);
                    var dataContext = new DictionaryDataContext(data, context, LogInfo);
                    int previousPageNumber = -1;
                    // Pages are processed in ascending page number whatever the dictionary order,
                    // which the previousPageNumber check below relies on to detect the step just
                    // after page 0.
                    foreach (var kv in encodingInstructions.Pages.OrderBy(kv => kv.Key))
                    {
                        var pageNumber = kv.Key;
                        var page = kv.Value;

                        // A failed page selection ends the whole operation; pages already
                        // processed keep what was written to them, as nothing is rolled back.
                        if (SelectPage(iClass, encodingInstructions.CardLayout, pageNumber) is var selectResult &&
                            selectResult != IClassResponseCode.Success)
                        {
                            return Failed($"Failed to select page {pageNumber}: {selectResult}.");
                        }

                        // A fresh secured session is started before page 0 when the card number
                        // was read, and on the page that follows page 0 when page 0 has an
                        // application 1. Pages[0] is only looked up once previousPageNumber is 0,
                        // so page 0 is known to exist at that point.
                        if ((pageNumber == 0 && readCardNumber) || (previousPageNumber == 0 && encodingInstructions.Pages[0].Application1 != null))
                        {
                            if (!ReestablishSecuredSession())
                            {
                                return Failed("Failed to start a new secured session.");
                            }
                        }

                        // Application 2 fills the blocks after application 1: it starts at block 6
                        // + Application1Size and runs to the end of the page. For example, a
                        // 32-block page with Application1Size 10 gives application 1 blocks 6 to
                        // 15 and application 2 blocks 16 to 31, a count of 16. Application 2 is
                        // written before application 1 on each page.
                        if (page.Application2 != null)
                        {
                            var numBlocks = GetPageBlockCount(encodingInstructions.CardLayout, pageNumber) - 6 - page.Application1Size;
                            if (!WriteApplication(iClass, pageNumber, IClassApplicationID.Application2, page.Application2, 6 + page.Application1Size, numBlocks, dataContext))
                            {
                                return Failed($"Failed to write application 2 on page {pageNumber}.");
                            }
                        }

                        if (page.Application1 != null)
                        {
                            if (!WriteApplication(iClass, pageNumber, IClassApplicationID.Application1, page.Application1, 6, page.Application1Size, dataContext))
                            {
                                return Failed($"Failed to write application 1 on page {pageNumber}.");
                            }
                        }

                        // The configuration block is updated after both applications, so the block
                        // offsets used above come from the instructions, not from what the card
                        // currently reports.
                        if (!UpdatePageConfiguration(iClass, encodingInstructions.CardLayout, pageNumber, page))
                        {
                            return Failed($"Failed to update page {pageNumber} configuration.");
                        }

                        previousPageNumber = pageNumber;
                    }

                    return true;
                }
                finally
                {
                    // Only a session started above is ended; a caller-owned session stays open,
                    // including after early failure returns.
                    if (!sessionWasOpen)
                    {
                        CardReader.EndSecuredSession();
                    }
                }
            }
            catch (Exception exception)
            {
                // Exceptions from the reader or from data resolution, including the card number
                // length check in GetCardContextData, end the operation with false after a
                // warning.
                LogWarning($"Failed to encode iCLASS card: {exception.GetType().Name}: '{exception.Message}'.");
                return false;
            }
        }

        /// <summary>
        /// Follows the same page walk as DoEncodeCard, but each application first authenticates
        /// with the key it had under the old CCI, so a card carrying the old keys can be rewritten
        /// and given the new ones.
        /// </summary>
        protected override bool DoOverwriteCard(CCI oldCCI, CCI newCCI, IDictionary<string, string> data)
        {
            LogInfo("Starting iCLASS overwrite process.");

            if (!(oldCCI.EncodingInstructions is IClassInstructions oldEncodingInstructions &&
                  newCCI.EncodingInstructions is IClassInstructions encodingInstructions))
            {
                return Failed("Incorrect iCLASS encoding instructions.");
            }

            try
            {
                bool sessionWasOpen = CardReader.IsSecuredSessionOpen;
                if (!sessionWasOpen)
                {
                    if (CardReader.StartSecuredSession(clearAuthenticationFlags: false) is var startResult &&
                        startResult != IClassResponseCode.Success)
                    {
                        return Failed($"Failed to start a secured session with the reader: {startResult}.");
                    }
                }

                try
                {
                    var iClass = new IClass(CardReader);
                    var readCardNumber = encodingInstructions.CardNumberFormat != null;
                    var context = GetCardContextData(CardReader, encodingInstructions, readCardNumber);
                    var dataContext = new DictionaryDataContext(data, context, LogInfo);
                    int previousPageNumber = -1;
                    foreach (var kv in encodingInstructions.Pages.OrderBy(kv => kv.Key))
                    {
                        var pageNumber = kv.Key;
                        var page = kv.Value;

                        // oldPage stays null when the old instructions have no such page; the
                        // null-conditional key lookups then pass null and WriteApplication falls
                        // back to the new application's key.
                        oldEncodingInstructions.Pages.TryGetValue(pageNumber, out var oldPage);

                        if (SelectPage(iClass, encodingInstructions.CardLayout, pageNumber) is var selectResult &&
                            selectResult != IClassResponseCode.Success)
                        {
                            return Failed($"Failed to select page {pageNumber}: {selectResult}.");
                        }

                        if ((pageNumber == 0 && readCardNumber) || (previousPageNumber == 0 && encodingInstructions.Pages[0].Application1 != null))
                        {
                            if (!ReestablishSecuredSession())
                            {
                                return Failed("Failed to start a new secured session.");
                            }
                        }

                        if (page.Application2 != null)
                        {
                            var numBlocks = GetPageBlockCount(encodingInstructions.CardLayout, pageNumber) - 6 - page.Application1Size;
                            if (!WriteApplication(iClass, pageNumber, IClassApplicationID.Application2, page.Application2, 6 + page.Application1Size, numBlocks, dataContext, oldKey: oldPage?.Application2?.Key))
                            {
                                return Failed($"Failed to write application 2 on page {pageNumber}.");
                            }
                        }

                        if (page.Application1 != null)
                        {
                            if (!WriteApplication(iClass, pageNumber, IClassApplicationID.Application1, page.Application1, 6, page.Application1Size, dataContext, oldKey: oldPage?.Application1?.Key))
                            {
                                return Failed($"Failed to write application 1 on page {pageNumber}.");
                            }
                        }

                        if (!UpdatePageConfiguration(iClass, encodingInstructions.CardLayout, pageNumber, page))
                        {
                            return Failed($"Failed to update page {pageNumber} configuration.");
                        }

                        previousPageNumber = pageNumber;
                    }

                    return true;
                }
                finally
                {
                    if (!sessionWasOpen)
                    {
                        CardReader.EndSecuredSession();
                    }
                }
            }
            catch (Exception exception)
            {
                LogWarning($"Failed to overwrite iCLASS card: {exception.GetType().Name}: '{exception.Message}'.");
                return false;
            }
        }

        /// <summary>
        /// Blanks every application block listed in the instructions. Unlike encode and overwrite,
        /// it reads no card number, resolves no data and leaves the page configuration block
        /// untouched.
        /// </summary>
        protected override bool DoResetCard(CCI cci)
        {
            LogInfo("Starting iCLASS reset process.");

            if (!(cci.EncodingInstructions is IClassInstructions encodingInstructions))
            {
                return Failed("Incorrect iCLASS encoding instructions.");
            }

            try
            {
                bool sessionWasOpen = CardReader.IsSecuredSessionOpen;
                if (!sessionWasOpen)
                {
                    if (CardReader.StartSecuredSession(clearAuthenticationFlags: false) is var startResult &&
                        startResult != IClassResponseCode.Success)
                    {
                        return Failed($"Failed to start a secured session with the reader: {startResult}.");
                    }
                }

                try
                {
                    var iClass = new IClass(CardReader);
                    int previousPageNumber = -1;
                    foreach (var kv in encodingInstructions.Pages.OrderBy(kv => kv.Key))
                    {
                        var pageNumber = kv.Key;
                        var page = kv.Value;

                        if (SelectPage(iClass, encodingInstructions.CardLayout, pageNumber) is var selectResult &&
                            selectResult != IClassResponseCode.Success)
                        {
                            return Failed($"Failed to select page {pageNumber}: {selectResult}.");
                        }

                        // With no card number reading, the session is restarted only on the page
                        // after page 0, and only when page 0 has an application 1.
                        if (previousPageNumber == 0 && encodingInstructions.Pages[0].Application1 != null)
                        {
                            if (!ReestablishSecuredSession())
                            {
                                return Failed("Failed to start a new secured session.");
                            }
                        }

                        if (page.Application2 != null)
                        {
                            var numBlocks = GetPageBlockCount(encodingInstructions.CardLayout, pageNumber) - 6 - page.Application1Size;
                            if (!ResetApplication(iClass, pageNumber, IClassApplicationID.Application2, page.Application2, 6 + page.Application1Size, numBlocks))
                            {
                                return Failed($"Failed to write application 2 on page {pageNumber}.");
                            }
                        }

                        if (page.Application1 != null)
                        {
                            if (!ResetApplication(iClass, pageNumber, IClassApplicationID.Application1, page.Application1, 6, page.Application1Size))
                            {
                                return Failed($"Failed to write application 1 on page {pageNumber}.");
                            }
                        }

                        previousPageNumber = pageNumber;
                    }

                    return true;
                }
                finally
                {
                    if (!sessionWasOpen)
                    {
                        CardReader.EndSecuredSession();
                    }
                }
            }
            catch (Exception exception)
            {
                LogWarning($"Failed to reset iCLASS card: {exception.GetType().Name}: '{exception.Message}'.");
                return false;
            }
        }

        /// <summary>
        /// Reads the serial number and the card number fields named by the instructions without
        /// opening a secured session; a wrong instruction type or any exception yields an empty
        /// dictionary rather than an error.
        /// </summary>
        protected override IDictionary<string, string> DoReadFromCard(CCI cci)
        {
            LogInfo("Starting iCLASS reading process.");

            if (!(cci.EncodingInstructions is IClassInstructions encodingInstructions))
            {
                LogInfo("Incorrect iCLASS encoding instructions.");
                return new Dictionary<string, string>();
            }

            try
            {
                // Card number reading is requested here, though it still happens only when the
                // format has value components.
                var context = GetCardContextData(CardReader, encodingInstructions, true);
                LogInfo("Finished reading iCLASS card.");

                return context;
            }
            catch (Exception exception)
            {
                LogWarning($"Failed to read iCLASS card: {exception.GetType().Name}: '{exception.Message}'.");
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Builds the context as string pairs: the serial number as hex under the serial number
        /// key, then, when requested and the format has value components, each component decoded
        /// from the PACS bits. Components are stored with the indexer, so one whose key matches an
        /// earlier entry replaces it.
        /// </summary>
        public static Dictionary<string, string> GetCardContextData(IIClassCardReader cardReader, IClassInstructions instructions, bool readCardNumber)
        {
            var context = new Dictionary<string, string>();

            var serialNumber = cardReader.GetCardSerialNumber();
            context[CardContextProperties.SerialNumber] = serialNumber.ToHex();

            if (readCardNumber)
            {
                if (instructions.CardNumberFormat?.HasValueComponents == true)
                {
                    var cardNumberBits = cardReader.GetPACSBits();
                    // The reader returns whole bytes, so the available bit count is the byte count
                    // times eight: a 26-bit format fits in 4 bytes (32 bits), while a 40-bit
                    // format with 4 bytes throws here.
                    if (instructions.CardNumberFormat.TotalBitLength > cardNumberBits.Length * 8)
                    {
                        throw new Exception($"Unable to read card number: expected {instructions.CardNumberFormat.TotalBitLength} bits but found only {cardNumberBits.Length * 8}.");
                    }

                    foreach (var properties in instructions.CardNumberFormat.ReadComponents(cardNumberBits))
                    {
                        context[properties.Key] = properties.Value;
                    }
                }
            }

            return context;
        }

        /// <summary>
        /// Single-application layouts have one page to select; all other layouts first map the page
        /// number to a book and page.
        /// </summary>
        private static IClassResponseCode SelectPage(IClass iClass, IClassCardLayout cardLayout, int pageNumber)
        {
            if (IsSinglePageLayout(cardLayout))
            {
                return iClass.SelectSinglePage();
            }
            else
            {
                var (book, page) = GetBookAndPage(cardLayout, pageNumber);
                return iClass.SelectPage(book, page);
            }
        }

        /// <summary>
        /// Tries the reader's default key slot for this page and application first. Only if that
        /// fails and a non-empty custom key is given does it load the custom key into the volatile
        /// temporary slot and authenticate with it. The returned slot lets WriteApplication tell
        /// whether the default key was used. With no custom key, a failed default attempt is
        /// returned unchanged; a failed key load is returned with the temporary slot.
        /// </summary>
        private (IClassResponseCode, OmnikeyKeyNumber) AuthenticateForApplication(IClass iClass, int page, IClassApplicationID applicationID, byte[] applicationKey)
        {
            var defaultKeyNumber = GetDefaultKeyNumber(page, applicationID);
            var authenticationResult = iClass.Authenticate(defaultKeyNumber, applicationID);
            if (authenticationResult != IClassResponseCode.Success &&
                applicationKey != null &&
                applicationKey.Any())
            {
                LogInfo($"Authenticating with custom key for {applicationID} on page {page}.");
                if (iClass.LoadKey(OmnikeyKeyNumber.TemporaryKey, volatile_: true, key: applicationKey) is var result &&
                    result != IClassResponseCode.Success)
                {
                    LogInfo($"Failed to load key for {applicationID} on page {page}: {result}.");
                    return (result, OmnikeyKeyNumber.TemporaryKey);
                }
                else
                {
                    return (iClass.Authenticate(OmnikeyKeyNumber.TemporaryKey, applicationID), OmnikeyKeyNumber.TemporaryKey);
                }
            }

            return (authenticationResult, defaultKeyNumber);
        }

        /// <summary>
        /// Ends and then restarts the secured session, stopping at the first step that fails; on
        /// success the reader is left with an open session.
        /// </summary>
        private bool ReestablishSecuredSession()
        {
            if (CardReader.EndSecuredSession() is var endResult &&
                endResult != IClassResponseCode.Success)
            {
                return Failed($"Failed to end secured session: {endResult}.");
            }

            if (CardReader.StartSecuredSession(clearAuthenticationFlags: false) is var startResult &&
                startResult != IClassResponseCode.Success)
            {
                return Failed($"Failed to start a new secured session with the reader: {startResult}.");
            }

            return true;
        }

        /// <summary>
        /// Authenticates with oldKey when given, otherwise with the new key, then writes the
        /// resolved data in 8-byte blocks from firstBlock on. Data beyond blockCount blocks is not
        /// written, and blocks past the end of the data keep their current contents.
        /// </summary>
        private bool WriteApplication(IClass iClass, int page, IClassApplicationID applicationID, IClassApplication application, int firstBlock, int blockCount, IDataContext dataContext, byte[] oldKey = null)
        {
            LogInfo($"Writing to {applicationID} on page {page}.");

            var (authResult, keyNumber) = AuthenticateForApplication(iClass, page, applicationID, oldKey ?? application.Key);

            if (authResult != IClassResponseCode.Success)
            {
                return Failed($"Failed to authenticate for {applicationID}: {authResult}.");
            }

            var dataBytes = application.DataElements.Resolve(dataContext).ToByteArray(true);
            for (int blockNumber = 0; blockNumber < blockCount; ++blockNumber)
            {
                // Slices are taken by relative block number: 13 bytes of data give a full block 0
                // (bytes 0 to 7) and a 5-byte block 1, and the loop stops at block 2 because its
                // slice is empty.
                var blockData = dataBytes.Skip(blockNumber * 8).Take(8).ToArray();
                if (blockData.Length == 0)
                {
                    break;
                }
                else if (blockData.Length < 8)
                {
                    // A short last block is completed from the card: the existing block is read
                    // with the same encryption, and its bytes after the new data are kept, so with
                    // 5 new bytes the card's bytes 5 to 7 survive.
                    if (iClass.Read(firstBlock + blockNumber, GetDataEncryption(application.BlockDataEncryption[blockNumber])) is var readResult &&
                        readResult.Status != IClassResponseCode.Success)
                    {
                        return Failed($"Failed to read existing data for {applicationID} on page {page}, block {firstBlock + blockNumber}: {readResult.Status}.");
                    }

                    blockData = blockData.Concat(readResult.Data.Skip(blockData.Length)).ToArray();
                }

                // Encryption is chosen per block from BlockDataEncryption, indexed by the block's
                // position within the application rather than its block number on the card.
                if (iClass.Write(firstBlock + blockNumber, blockData, GetDataEncryption(application.BlockDataEncryption[blockNumber])) is var writeResult &&
                    writeResult != IClassResponseCode.Success)
                {
                    return Failed($"Failed to write to block {firstBlock + blockNumber} on page {page}: {writeResult}.");
                }
            }

            // A non-empty new key is written to the card when authentication used a default slot,
            // or when an old key was given that differs from the new one. If authentication
            // succeeded with the new key itself, or the old and new keys are equal, the card
            // already holds that key and no update is made.
            if (application.Key?.Any() == true)
            {
                if (keyNumber != OmnikeyKeyNumber.TemporaryKey || (oldKey != null && !oldKey.SequenceEqual(application.Key)))
                {
                    LogInfo($"Updating key for {applicationID} on page {page}.");

                    // Always load and update using the temporary key
                    if (iClass.LoadKey(OmnikeyKeyNumber.TemporaryKey, volatile_: true, key: application.Key) is var result &&
                        result != IClassResponseCode.Success)
                    {
                        return Failed($"Failed to load key for {applicationID} on page {page}: {result}.");
                    }

                    // UpdateCardKey takes the key from the temporary slot just loaded, so
                    // afterwards that slot holds the new key rather than the one used to
                    // authenticate.
                    if (iClass.UpdateCardKey(applicationID, OmnikeyKeyNumber.TemporaryKey) is var updateResult &&
                        updateResult != IClassResponseCode.Success)
                    {
                        return Failed($"Failed to update key for {applicationID} on page {page}: {updateResult}.");
                    }
                }
            }

            LogInfo($"Finished updating {applicationID} on page {page}.");
            return true;
        }

        /// <summary>
        /// Authenticates with the application key from the instructions, never an old key, and
        /// writes 0xFF to every block in the range whatever data the application defines.
        /// </summary>
        private bool ResetApplication(IClass iClass, int page, IClassApplicationID applicationID, IClassApplication application, int firstBlock, int blockCount)
        {
            LogInfo($"Resetting {applicationID} on page {page}.");

            var (authResult, _) = AuthenticateForApplication(iClass, page, applicationID, application.Key);

            if (authResult != IClassResponseCode.Success)
            {
                return Failed($"Failed to authenticate for {applicationID}: {authResult}.");
            }

            var data = Enumerable.Repeat((byte)0xff, 8).ToArray();
            for (int blockNumber = 0; blockNumber < blockCount; ++blockNumber)
            {
                if (iClass.Write(firstBlock + blockNumber, data, GetDataEncryption(application.BlockDataEncryption[blockNumber])) is var writeResult &&
                    writeResult != IClassResponseCode.Success)
                {
                    return Failed($"Failed to reset block {firstBlock + blockNumber} on page {page}: {writeResult}.");
                }
            }

            LogInfo($"Finished resetting {applicationID} on page {page}.");
            return true;
        }

        /// <summary>
        /// Reads block 1 unencrypted, sets the fields this page needs and writes the block back
        /// only if a byte changed, so an already configured page needs no authentication and no
        /// write.
        /// </summary>
        private bool UpdatePageConfiguration(IClass iClass, IClassCardLayout cardLayout, int pageNumber, IClassPage page)
        {
            if (iClass.Read(1, DataEncryption.None) is var readResult &&
                readResult.Status != IClassResponseCode.Success)
            {
                return Failed($"Failed to read page {pageNumber} configuration block: {readResult.Status}.");
            }

            var data = readResult.Data.ToArray();
            // Byte 0 holds the last block of application 1, Application1Size + 5: with size 10,
            // application 1 spans blocks 6 to 15 and the byte becomes 15. Byte 3 holds the
            // complement of ReadOnlyBlocks, so 0x03 is stored as 0xFC.
            data[0] = (byte)(page.Application1Size + 5);
            data[3] = (byte)~page.ReadOnlyBlocks;
            if (page.MakeConfigurationReadOnly)
            {
                // MakeConfigurationReadOnly clears bit 7 of byte 7 and DisableKeyUpdates clears
                // bit 3; bits already clear on the card stay clear, because nothing here sets
                // them.
                data[7] &= 0b01111111;
            }

            if (page.DisableKeyUpdates)
            {
                data[7] &= 0b11110111;
            }

            // The size is checked only when a write is needed; the upper limit is the page's block
            // count minus 6, so a 32-block page allows 0 to 26.
            if (!readResult.Data.SequenceEqual(data))
            {
                if (page.Application1Size < 0 || page.Application1Size > GetPageBlockCount(cardLayout, pageNumber) - 6)
                {
                    return Failed($"Invalid application 1 size: {page.Application1Size} for page {pageNumber}. Size must be between 0 and {GetPageBlockCount(cardLayout, pageNumber) - 6}.");
                }

                // The page's new application 1 key is the fallback here, because WriteApplication
                // may already have replaced that key on the card.
                if (AuthenticateForApplication(iClass, pageNumber, IClassApplicationID.Application1, page.Application1?.Key).Item1 != IClassResponseCode.Success)
                {
                    return Failed($"Failed to authenticate on page {pageNumber}, unable to configure application 1 size.");
                }

                if (iClass.Write(1, data, DataEncryption.None) is var writeResult &&
                    writeResult != IClassResponseCode.Success)
                {
                    return Failed($"Failed to configure application 1 size: {writeResult}.");
                }
            }

            return true;
        }
        /// <summary>
        /// Both single-application layouts count as single-page, so SelectPage skips book and page
        /// selection for them.
        /// </summary>
        public static bool IsSinglePageLayout(IClassCardLayout cardLayout)
        {
            return cardLayout == IClassCardLayout.SingleApplication || cardLayout == IClassCardLayout.SingleApplicationPersonalizationMode;
        }

        /// <summary>
        /// HighSecurityMode treats each page number as a book with page 0; HighSecurityModeAdvanced
        /// packs eight pages per book, so page 10 is book 1, page 2; other layouts use book 0 with
        /// the page number unchanged.
        /// </summary>
        public static (int, int) GetBookAndPage(IClassCardLayout cardLayout, int pageNumber)
        {
            if (cardLayout == IClassCardLayout.HighSecurityMode)
            {
                var book = pageNumber;
                var page = 0;
                return (book, page);
            }
            else if (cardLayout == IClassCardLayout.HighSecurityModeAdvanced)
            {
                var book = pageNumber / 8;
                var page = pageNumber % 8;
                return (book, page);
            }
            else
            {
                return (0, pageNumber);
            }
        }

        /// <summary>
        /// Pages 0 to 7 have a separate default slot for each application, and page 8 shares one
        /// slot between both applications. Any other page number falls back to the page 0 slots, so
        /// page 12 authenticates with the page 0 keys.
        /// </summary>
        public static OmnikeyKeyNumber GetDefaultKeyNumber(int page, IClassApplicationID applicationID)
        {
            var isApplication1 = applicationID == IClassApplicationID.Application1;

            switch (page)
            {
            case 0: return isApplication1 ? OmnikeyKeyNumber.Page0Application1PrimaryKey : OmnikeyKeyNumber.Page0Application2PrimaryKey;
            case 1: return isApplication1 ? OmnikeyKeyNumber.Page1Application1PrimaryKey : OmnikeyKeyNumber.Page1Application2PrimaryKey;
            case 2: return isApplication1 ? OmnikeyKeyNumber.Page2Application1PrimaryKey : OmnikeyKeyNumber.Page2Application2PrimaryKey;
            case 3: return isApplication1 ? OmnikeyKeyNumber.Page3Application1PrimaryKey : OmnikeyKeyNumber.Page3Application2PrimaryKey;
            case 4: return isApplication1 ? OmnikeyKeyNumber.Page4Application1PrimaryKey : OmnikeyKeyNumber.Page4Application2PrimaryKey;
            case 5: return isApplication1 ? OmnikeyKeyNumber.Page5Application1PrimaryKey : OmnikeyKeyNumber.Page5Application2PrimaryKey;
            case 6: return isApplication1 ? OmnikeyKeyNumber.Page6Application1PrimaryKey : OmnikeyKeyNumber.Page6Application2PrimaryKey;
            case 7: return isApplication1 ? OmnikeyKeyNumber.Page7Application1PrimaryKey : OmnikeyKeyNumber.Page7Application2PrimaryKey;
            case 8: return OmnikeyKeyNumber.AdvancedPageApplicationPrimaryKey;
            default:
                return isApplication1 ? OmnikeyKeyNumber.Page0Application1PrimaryKey : OmnikeyKeyNumber.Page0Application2PrimaryKey;
            }
        }

        /// <summary>
        /// Returns 32 blocks for SingleApplication and unlisted layouts and 256 for the
        /// personalization and high-security layouts. In HighSecurityModeAdvanced, pages 0 to 7
        /// have 32 blocks and pages from 8 on have 256. Callers subtract the 6 blocks that come
        /// before application 1.
        /// </summary>
        public static int GetPageBlockCount(IClassCardLayout cardLayout, int pageNumber)
        {
            switch (cardLayout)
            {
            case IClassCardLayout.SingleApplication:
                return 32;
            case IClassCardLayout.SingleApplicationPersonalizationMode:
                return 256;
            case IClassCardLayout.HighSecurityMode:
                return 256;
            case IClassCardLayout.HighSecurityModeAdvanced:
                return pageNumber < 8 ? 32 : 256;
            default:
                return 32;
            }
        }

        /// <summary>
        /// Maps the instruction encryption setting to the reader's: 3DES to Encrypted, AES to
        /// EncryptedAES, and any other value to no encryption.
        /// </summary>
        public static DataEncryption GetDataEncryption(IClassDataEncryption dataEncryption)
        {
            switch (dataEncryption)
            {
            case IClassDataEncryption.Encrypted3DES:
                return DataEncryption.Encrypted;
            case IClassDataEncryption.EncryptedAES:
                return DataEncryption.EncryptedAES;
            default:
                return DataEncryption.None;
            }
        }
    }
}
