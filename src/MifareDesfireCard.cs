/*
 * Encodes, overwrites, resets and reads MIFARE DESFire cards by turning parsed CCI instructions
 * into commands on a MifareDesfire wrapper around the card reader. Each Do* override builds its
 * own wrapper and DictionaryDataContext, then stores the card serial number in that context before
 * any key is derived, because diversified keys read it back from there. Encoding and overwriting
 * work from the card level down: card master key, card key settings, then one application at a
 * time with its keys and files. Applications carrying MM10Data are not created here; the external
 * FPM library writes them, called with the reader disconnected between the card-level steps.
 * Configured key bytes all pass through GetKeyByteArray, and every card-level command is preceded
 * by SelectCardLevel because earlier steps may leave an application selected.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using CCIParser.Chip;
using CCIParser.Chip.Desfire;
using CCIParser.Data;
using CCIParser.Util;
using ChipEncoding;
using ChipEncoding.CardReaders;
using ChipEncoding.Cards.MifareDesfire;

namespace CardEncoding
{
    /// <summary>
    /// The only state kept between calls is the static KnownDefaultKeys list; the wrapper, data
    /// context and authentication state are rebuilt on every DoEncodeCard, DoOverwriteCard,
    /// DoResetCard or DoReadFromCard call, so no authentication carries over from one call to the
    /// next.
    /// </summary>
    public class MifareDesfireCard : PCSCCardBase<IMifareDesfireCardReader>
    {
        /// <summary>
        /// Keys tried at card level, key number 0, when neither the target master key nor anything
        /// else from the CCI has been tried yet. ChangeCardMasterKeyToTargetKey always uses
        /// Authenticate3DES for them, and holds one 16-byte entry. The list is static and shared by
        /// every instance.
        /// </summary>
        private static readonly List<byte[]> KnownDefaultKeys = new List<byte[]>
        {
            new byte[16]
        };

        /// <summary>
        /// The reader and logger go to the base class; the reader is later reached through
        /// CardReader and wrapped anew by each operation.
        /// </summary>
        public MifareDesfireCard(IMifareDesfireCardReader cardReader, Action<EncodingLogLevel, string> logger): base (cardReader, logger)
        {}

        /// <summary>
        /// Performs the encoding of a Mifare Desfire card.
        /// </summary>
        /// <param name="cci">An instance of the CCI class, containing the executable encoding instructions on how to encode the card.</param>
        /// <param name="data">A collection of encoding data that will be used to encode the card.</param>
        /// <returns>True/False indicating whether the process was successful or not.</returns>
        protected override bool DoEncodeCard(CCI cci, IDictionary<string, string> data)
        {
            LogInfo("Starting Desfire encoding process.");

            // The as cast yields null for any other instruction type, which is turned into a
            // failure instead of an exception.
            var instructions = cci.EncodingInstructions as CCIParser.Chip.Desfire.MifareDesfireInstructions;

            if (instructions == null)
            {
                return Failed("Incorrect Desfire encoding instructions.");
            }

            var mifareDesfire = new ChipEncoding.Cards.MifareDesfire.MifareDesfire(CardReader);

            // The input data is the first dictionary; the second starts empty. SetValue below adds
            // the card serial number to this same context, which GetKeyByteArray reads back for
            // serial-number diversification.
            var dataContext = new CCIParser.Data.DictionaryDataContext(data, new Dictionary<string, string>(), LogInfo);

            // Obtain the real card serial number;
            var cardSerialNumber = GetRealCardSerialNumber(mifareDesfire, instructions, dataContext);

            // Without a serial number no diversified key can be built, so encoding stops here
            // instead of failing later inside key derivation.
            if (cardSerialNumber == null)
            {
                return Failed("Failed to obtain card serial number.");
            }
                
            // Stored as a hex string; GetKeyByteArray turns it back into bytes with ParseHex when
            // a key lists CardSerialNumber as diversification input.
            dataContext.SetValue(
                Context.Card, 
                CardContextProperties.SerialNumber, 
                cardSerialNumber.ByteArrayToHexString());

            // True as soon as one application has MM10Data; such applications are written by the
            // FPM library, not by CreateOrRecreateApplication.
            var containsMagnacartaMapping = instructions.Applications.Any(application => application.MM10Data != null);

            // With MagnaCarta mapping the card must first carry the transport key, since the FPM
            // library authenticates with it; the final CardMasterKey is set only after FPM has
            // run.
            var cardMasterKey = containsMagnacartaMapping
                ? instructions.PiccConfiguration.MagnaCartaTransportKey
                : instructions.PiccConfiguration.CardMasterKey;

            // A transport key is mandatory in the mapping case; without it cardMasterKey would be
            // null and its Type would be dereferenced below.
            if (containsMagnacartaMapping && cardMasterKey == null)
            {
                return Failed("No transport card master key specified, unable to call FPM functions.");
            }

            // ChangeCardMasterKeyToTargetKey tries the target key, then KnownDefaultKeys, then the
            // reset keys, and leaves the card holding cardMasterKey on success.
            if (instructions.ApplyCardSettings)
            {
                // Make sure the card master key is our card master key is the transport key needed for FPM functions
                if (!ChangeCardMasterKeyToTargetKey(
                        mifareDesfire,
                        cardMasterKey,
                        instructions,
                        dataContext))
                {
                    return Failed(containsMagnacartaMapping
                        ? "Failed to change card master key to MagnaCarta transport key."
                        : "Failed to change card master key.");
                }
            }
            else
            {
                LogInfo("Card settings will not be overwritten.");
            }

            // We need to call FPM dll functions, do that before creating any applications, because
            // the FPM dll functions will connect to the card and authenticate using the master
            // card key.
            if (containsMagnacartaMapping)
            {
                LogInfo("CCI contains MagnaCarta mapping, calling FPM functions.");

                // CallFpmDllFunctions disconnects and reconnects the reader, so any card selection
                // or authentication made before it is gone afterwards.
                if (!CallFpmDllFunctions(mifareDesfire, instructions, dataContext))
                {
                    return Failed("Failure in FPM functions.");
                }

                // When card settings are not applied, the card master key is left as the transport
                // key set by whatever came before, and no change to CardMasterKey is attempted.
                if (instructions.ApplyCardSettings)
                {
                    // FPM functions might have connected to the card, so we have to select card before
                    // changing card master key
                    mifareDesfire.SelectCardLevel();

                    // Change card master key to target key
                    Authenticate(mifareDesfire, 0,
                        cardMasterKey.Type,
                        GetKeyByteArray(cardMasterKey, 0, dataContext));

                    // Only AES keys carry a version byte; for DES and ISO keys null is passed. For
                    // example an AES target key with Version 1 sends 1, a DES key sends nothing.
                    var targetCardMasterKey = instructions.PiccConfiguration.CardMasterKey;
                    var targetCardMasterKeyVersion = targetCardMasterKey.Type != EncryptionType.AES
                        ? null
                        : (byte?) targetCardMasterKey.Version;

                    // Arguments are new key type, new key bytes, the current key bytes, then the
                    // optional version; the current key here is the transport key just used for
                    // authentication.
                    var status = mifareDesfire.ChangeCardMasterKey(
                        GetKeyType(targetCardMasterKey.Type),
                        GetKeyByteArray(targetCardMasterKey, 0, dataContext),
                        GetKeyByteArray(cardMasterKey, 0, dataContext),
                        targetCardMasterKeyVersion);

                    if (status != MifareDesfireResponseCode.Success)
                    {
                        return Failed($"Failed to change card master key: {status}.");
                    }
                }
            }

            // Change card key settings so they match what we have in the cci
            if (instructions.ApplyCardSettings)
            {
                // Make sure we have proper auth status after the potential card master key change operation
                var authCardMasterKey = instructions.PiccConfiguration.CardMasterKey;
                // CardMasterKey is used here in every case: after the changes above it is the key
                // the card now holds, whether or not MagnaCarta mapping was present.
                if (Authenticate(mifareDesfire, 0,
                        authCardMasterKey.Type, GetKeyByteArray(authCardMasterKey, 0, dataContext)) != MifareDesfireResponseCode.Success)
                {
                    return Failed("Failed to authenticate for changing card key settings.");
                }

                // The CCI flags state whether a key is required, while the wrapper takes the
                // opposite sense, hence the negation: KeyRequiredForDirectoryAccess true is passed
                // as false.
                var keySettingsStatus = mifareDesfire.ChangeCardKeySettings(
                    instructions.PiccConfiguration.KeyChangeable,
                    !instructions.PiccConfiguration.KeyRequiredForDirectoryAccess,
                    !instructions.PiccConfiguration.KeyRequiredForCreateDelete,
                    instructions.PiccConfiguration.ConfigurationChangeable);

                if (keySettingsStatus != MifareDesfireResponseCode.Success)
                {
                    return Failed($"Failed to change card key settings: {keySettingsStatus}.");
                }

                // SetConfiguration is only sent when at least one option is requested; with both
                // flags false the card configuration is not touched.
                if (instructions.PiccConfiguration.IsRandomCardIDEnabled ||
                    instructions.PiccConfiguration.IsCardFormattingDisabled)
                {
                    var configurationStatus = mifareDesfire.SetConfiguration(
                        instructions.PiccConfiguration.IsCardFormattingDisabled,
                        instructions.PiccConfiguration.IsRandomCardIDEnabled);

                    if (configurationStatus != MifareDesfireResponseCode.Success)
                    {
                        return Failed($"Failed to set card configuration: {configurationStatus}.");
                    }
                }
            }

            // The existing IDs are read once, after all card-level changes, and this snapshot is
            // what CreateOrRecreateApplication checks each application against.
            var getApplicationIDsData = mifareDesfire.GetApplicationIDs();

            if (getApplicationIDsData.Status != MifareDesfireResponseCode.Success)
            {
                return Failed($"Failed to obtain existing application IDs: {getApplicationIDsData.Status}.");
            }

            var existingApplicationIDs = getApplicationIDsData.Data;

            // Applications are processed in CCI order and the first failure stops the loop;
            // applications already created stay on the card.
            foreach (var application in instructions.Applications)
            {
                // Being a Magnacarta's EMV application
                if (application.MM10Data != null)
                {
                    // Applications with MM10Data were written by the FPM library earlier and are
                    // skipped here.
                    continue;
                }

                if (!CreateOrRecreateApplication(mifareDesfire, instructions, application, existingApplicationIDs, dataContext))
                {
                    return Failed("Failed to encode card.");
                }
            }

            LogInfo("Finished encoding Desfire card.");

            return true;
        }

        /// <summary>
        /// Performs an overwrite operation on a Mifare Desfire card.
        /// </summary>
        /// <param name="oldCCI">An instance of the CCI class that was used to encode the card being reencoded.</param>
        /// <param name="newCCI">An instance of the CCI class, containing the executable encoding instructions on how to encode the card.</param>
        /// <param name="data">A collection of reencoding data that hold values newly read from the card.</param>
        /// <returns>True/False indicating whether the process was successful or not.</returns>
        protected override bool DoOverwriteCard(CCI oldCCI, CCI newCCI, IDictionary<string, string> data)
        {
            LogInfo("Starting Desfire overwriting process.");

            // Both CCIs must be DESFire instructions: the old one supplies the keys the card holds
            // now, the new one what the card should end up with.
            var oldInstructions = oldCCI.EncodingInstructions as CCIParser.Chip.Desfire.MifareDesfireInstructions;
            var newInstructions = newCCI.EncodingInstructions as CCIParser.Chip.Desfire.MifareDesfireInstructions;

            if (oldInstructions == null || newInstructions == null)
            {
                return Failed("Incorrect Desfire encoding instructions.");
            }

            var mifareDesfire = new ChipEncoding.Cards.MifareDesfire.MifareDesfire(CardReader);

            var dataContext = new CCIParser.Data.DictionaryDataContext(data, new Dictionary<string, string>(), LogInfo);

            // Obtain the real card serial number;
            var cardSerialNumber = GetRealCardSerialNumber(mifareDesfire, oldInstructions, dataContext);

            if (cardSerialNumber == null)
            {
                return Failed("Failed to obtain card serial number.");
            }

            dataContext.SetValue(
                Context.Card,
                CardContextProperties.SerialNumber,
                cardSerialNumber.ByteArrayToHexString());

            // Act like an encoding process
            var containsMagnacartaMapping = newInstructions.Applications.Any(application => application.MM10Data != null);

            // In the mapping case the old master key is replaced by the transport key before FPM
            // runs, because the FPM library authenticates with that key.
            if (containsMagnacartaMapping)
            {
                if (newInstructions.PiccConfiguration.MagnaCartaTransportKey == null)
                {
                    return Failed("No transport card master key specified, unable to call FPM functions.");
                }

                // Changing to the transport key is a card setting, so mapping without
                // ApplyCardSettings is refused rather than calling FPM with a key the card does
                // not have.
                if (!newInstructions.ApplyCardSettings)
                {
                    return Failed("Unable to call FPM functions, because card settings cannot be applied.");
                }

                // Change card master key to transport key
                mifareDesfire.SelectCardLevel();
                // Authentication with the old master key is what allows ChangeCardMasterKey to
                // replace it; the old key bytes are passed again as the current key below.
                var authStatus = Authenticate(
                    mifareDesfire,
                    0,
                    oldInstructions.PiccConfiguration.CardMasterKey.Type,
                    GetKeyByteArray(oldInstructions.PiccConfiguration.CardMasterKey, 0, dataContext));

                if (authStatus != MifareDesfireResponseCode.Success)
                {
                    return Failed($"Failed to authenticate with old card master key: {authStatus}.");
                }

                var transportKey = newInstructions.PiccConfiguration.MagnaCartaTransportKey;
                // Same version rule as elsewhere: only an AES transport key passes its Version,
                // other types pass null.
                var transportKeyVersion = transportKey.Type != EncryptionType.AES
                    ? null
                    : (byte?) transportKey.Version;
                var status = mifareDesfire.ChangeCardMasterKey(
                    GetKeyType(transportKey.Type),
                    GetKeyByteArray(transportKey, 0, dataContext),
                    GetKeyByteArray(oldInstructions.PiccConfiguration.CardMasterKey, 0, dataContext),
                    transportKeyVersion);

                if (status != MifareDesfireResponseCode.Success)
                {
                    return Failed($"Failed to change master key to MagnaCarta transport key: {status}.");
                }

                LogInfo("CCI contains MagnaCarta mapping, calling FPM functions.");

                // FPM runs with the new instructions and reconnects the reader afterwards, so the
                // card level is selected again below before anything else.
                if (!CallFpmDllFunctions(mifareDesfire, newInstructions, dataContext))
                {
                    return Failed("Failure in FPM functions.");
                }
            }

            if (newInstructions.ApplyCardSettings)
            {
                // The key the card holds at this point: the transport key if the mapping branch
                // ran, otherwise still the old card master key.
                var currentCardMasterKey = containsMagnacartaMapping
                    ? newInstructions.PiccConfiguration.MagnaCartaTransportKey
                    : oldInstructions.PiccConfiguration.CardMasterKey;

                mifareDesfire.SelectCardLevel();

                // Change to new card master key
                var authStatus = Authenticate(mifareDesfire, 0,
                    currentCardMasterKey.Type, GetKeyByteArray(currentCardMasterKey, 0, dataContext));

                if (authStatus != MifareDesfireResponseCode.Success)
                {
                    return Failed($"Failed to authenticate with current master key: {authStatus}.");
                }

                // The card master key is changed even if old and new keys are the same; the change
                // always uses the current key found above.
                var newCardMasterKey = newInstructions.PiccConfiguration.CardMasterKey;
                var newCardMasterKeyVersion = newCardMasterKey.Type != EncryptionType.AES
                    ? null
                    : (byte?) newCardMasterKey.Version;
                var masterKeyStatus = mifareDesfire.ChangeCardMasterKey(
                    GetKeyType(newCardMasterKey.Type),
                    GetKeyByteArray(newCardMasterKey, 0, dataContext),
                    GetKeyByteArray(currentCardMasterKey, 0, dataContext),
                    newCardMasterKeyVersion);

                if (masterKeyStatus != MifareDesfireResponseCode.Success)
                {
                    return Failed($"Failed to change master key to new master key: {masterKeyStatus}.");
                }

                // Make sure we have proper auth status after the potential card master key change operation
                var authCardMasterKey = newInstructions.PiccConfiguration.CardMasterKey;
                // Changing the master key ends the authenticated session with it, so the new key
                // is used to authenticate before the key settings change.
                if (Authenticate(mifareDesfire, 0,
                        authCardMasterKey.Type, GetKeyByteArray(authCardMasterKey, 0, dataContext)) != MifareDesfireResponseCode.Success)
                {
                    return Failed("Failed to authenticate for changing card key settings.");
                }

                // As in DoEncodeCard the two KeyRequired flags are negated because the wrapper
                // expects the opposite sense.
                var keySettingsStatus = mifareDesfire.ChangeCardKeySettings(
                    newInstructions.PiccConfiguration.KeyChangeable,
                    !newInstructions.PiccConfiguration.KeyRequiredForDirectoryAccess,
                    !newInstructions.PiccConfiguration.KeyRequiredForCreateDelete,
                    newInstructions.PiccConfiguration.ConfigurationChangeable);

                if (keySettingsStatus != MifareDesfireResponseCode.Success)
                {
                    return Failed($"Failed to change card key settings: {keySettingsStatus}.");
                }
            }
            else
            {
                LogInfo("Card settings will not be overwritten.");
            }

            // From here on the overwrite proceeds like an encoding: each non-MM10 application of
            // the new CCI is created, recreated or updated according to its OverwriteMode.
            var getApplicationIDsData = mifareDesfire.GetApplicationIDs();

            if (getApplicationIDsData.Status != MifareDesfireResponseCode.Success)
            {
                return Failed($"Failed to obtain existing application IDs: {getApplicationIDsData.Status}.");
            }

            var existingApplicationIDs = getApplicationIDsData.Data;

            foreach (var application in newInstructions.Applications)
            {
                if (application.MM10Data != null)
                {
                    continue;
                }

                if (!CreateOrRecreateApplication(
                    mifareDesfire, 
                    newInstructions, 
                    application, 
                    existingApplicationIDs, 
                    dataContext))
                {
                    return Failed("Failed to encode card.");
                }
            }

            LogInfo("Finished encoding Desfire card.");

            return true;
        }

        /// <summary>
        /// Resets a card and removes all the data from the card.
        /// </summary>
        /// <param name="cci">An instance of the CCI class, containing the executable encoding instructions on how to encode the card.</param>
        /// <returns>True/False indicating whether the process was successful or not.</returns>
        protected override bool DoResetCard(CCI cci)
        {
            // Resetting only needs the card master key: after authenticating with it, FormatCard
            // removes the applications and their files.
            LogInfo("Starting Desfire card reset process.");

            var instructions = cci.EncodingInstructions as CCIParser.Chip.Desfire.MifareDesfireInstructions;

            if (instructions == null)
            {
                return Failed("Incorrect Desfire encoding instructions.");
            }

            var mifareDesfire = new ChipEncoding.Cards.MifareDesfire.MifareDesfire(CardReader);

            // No input data is supplied, so only the serial number stored below is available to
            // key resolution and diversification.
            var dataContext = new CCIParser.Data.DictionaryDataContext(new Dictionary<string, string>(), new Dictionary<string, string>(), LogInfo);

            // Obtain the real card serial number;
            var cardSerialNumber = GetRealCardSerialNumber(mifareDesfire, instructions, dataContext);

            if (cardSerialNumber == null)
            {
                return Failed("Failed to obtain card serial number.");
            }

            dataContext.SetValue(
                Context.Card, 
                CardContextProperties.SerialNumber, 
                cardSerialNumber.ByteArrayToHexString());

            // Make sure we're working at the card level
            mifareDesfire.SelectCardLevel();
            // The card level is selected first so that key number 0 means the card master key and
            // not an application key.
            var status = Authenticate(mifareDesfire, 0,
                instructions.PiccConfiguration.CardMasterKey.Type,
                GetKeyByteArray(instructions.PiccConfiguration.CardMasterKey, 0, dataContext));

            if (status != MifareDesfireResponseCode.Success)
            {
                return Failed("Card has unknown master key, unable to perform encoding.");
            }

            // FormatCard needs the card-level authentication made just before it; a failing
            // authentication stops before any format attempt.
            var formatStatus = mifareDesfire.FormatCard();

            if (formatStatus != MifareDesfireResponseCode.Success)
            {
                return Failed($"Failed to format card: {formatStatus}.");
            }

            LogInfo("Finished Desfire card reset.");

            return true;
        }

        /// <summary>
        /// Reads data from a Mifare Desfire card.
        /// </summary>
        /// <param name="cci">An instance of the CCI class that was used to encode the card from the Newly read card data is to be logically compared against.</param>
        /// <returns>A collection of key value pairs holding read data elements.</returns>
        protected override IDictionary<string, string> DoReadFromCard(CCI cci)
        {
            LogInfo("Starting Desfire reading process.");

            // Reading never throws away the whole result for one problem: a bad instruction type
            // returns an empty dictionary and later problems only log and skip.
            var instructions = cci.EncodingInstructions as CCIParser.Chip.Desfire.MifareDesfireInstructions;
            if (instructions == null)
            {
                LogInfo("Incorrect Desfire encoding instructions.");
                return new Dictionary<string, string>();
            }

            var mifareDesfire = new ChipEncoding.Cards.MifareDesfire.MifareDesfire(CardReader);

            // A fresh context with no input data; it only gains the serial number, which
            // diversified read keys may need.
            var dataContext = new CCIParser.Data.DictionaryDataContext(new Dictionary<string, string>(), new Dictionary<string, string>(), LogInfo);

            // Obtain the real card serial number;
            var cardSerialNumber = GetRealCardSerialNumber(mifareDesfire, instructions, dataContext);

            // A missing serial only logs a warning; reads whose keys do not use serial-number
            // diversification can still succeed.
            if (cardSerialNumber == null)
            {
                LogWarning("Failed to obtain card serial number.");
            }
            else
            { 
                dataContext.SetValue(
                    Context.Card, 
                    CardContextProperties.SerialNumber, 
                    cardSerialNumber.ByteArrayToHexString());
            }

            // Keyed by read instruction Name; a failed read stores null, so callers can tell a
            // failed read from a name that was never attempted.
            var data = new Dictionary<string, string>();

            foreach (var application in instructions.Applications)
            {
                // Application IDs are hex strings in the CCI; for example "0A0B0C" becomes 658188
                // (0x0A0B0C).
                var applicationId = GetApplicationId(application.ApplicationID);

                // A failed selection skips every file of that application but continues with the
                // next application.
                var selectStatus = mifareDesfire.SelectApplication(applicationId);

                if (selectStatus != MifareDesfireResponseCode.Success)
                {
                    LogWarning($"Failed to select application: {selectStatus}.");
                    continue;
                }

                // Each read instruction of each file triggers its own authentication below, so a
                // file with three reads authenticates three times.
                foreach (var fileNumber in application.Files.Keys)
                {
                    var file = application.Files[fileNumber];

                    foreach (var readInstruction in file.ReadInstructions)
                    {
                        var communicationMode = GetCommunicationMode(file.FileCommMode);

                        // Free read access succeeds without authenticating, Never yields
                        // PermissionDenied, and any other value authenticates with the key whose
                        // number equals that access value.
                        var authStatus = AuthenticateForFileReadAccess(mifareDesfire, fileNumber, application, dataContext);
                        if (authStatus != MifareDesfireResponseCode.Success)
                        {
                            LogWarning($"Failed to authenticate for read access: {authStatus}.");
                            continue;
                        }

                        // The access rights are passed to ReadData together with the communication
                        // mode taken from the file definition.
                        var fileReadAccessRights = GetFileAccessRights(file.ReadAccess);
                        var result = mifareDesfire.ReadData((byte)fileNumber, readInstruction.Offset, readInstruction.Length, communicationMode, fileReadAccessRights);

                        // The warning is logged before the result is stored, and the later
                        // assignment overwrites the earlier value under the same name.
                        if (data.ContainsKey(readInstruction.Name))
                        {
                            LogWarning(
                                $"Duplicate read name: '{readInstruction.Name}', only the result of the last read operation will be used!");
                        }

                        if (result.Status == MifareDesfireResponseCode.Success)
                        {
                            // The raw bytes are formatted with the read instruction's input
                            // format, output format, byte order, encoding and date format.
                            var resultString = MifareEncodingHelper.CardDataToString(
                                readInstruction.InputFormat,
                                readInstruction.Format,
                                readInstruction.ByteOrder,
                                readInstruction.Encoding,
                                result.Data,
                                readInstruction.DateFormat);

                            data[readInstruction.Name] = resultString;
                        }
                        else
                        {
                            LogWarning(
                                $"Failed to read '{readInstruction.Name}' from card: {result.Status} (0x{(uint)result.Status:X8}).");

                            // The name is still recorded, with null, so the failure is visible in
                            // the returned dictionary.
                            data[readInstruction.Name] = null;
                        }
                    }
                }
            }

            LogInfo("Finished reading Desfire card.");

            return data;
        }

        /// <summary>
        /// Used for obtaining the real card serial number, which can differ from the serial number
        /// that we obtain during the select process on the card management level.
        /// </summary>
        private byte[] GetRealCardSerialNumber(
            ChipEncoding.Cards.MifareDesfire.MifareDesfire mifareDesfire,
            MifareDesfireInstructions instructions,
            IDataContext dataContext)
        {
            // The version information supplies the serial number first; only when it is unusable
            // does the method authenticate to ask for the UID.
            var cardVersionInformation = mifareDesfire.GetCardVersion();
            if (cardVersionInformation.Status != MifareDesfireResponseCode.Success)
            {
                LogWarning($"Failed to obtain card version information: {cardVersionInformation.Status}.");
                return null;
            }

            // A serial made only of zero bytes is not taken as the card's own serial, so the
            // method falls through to GetCardUID; any non-zero byte returns it as is.
            if (!cardVersionInformation.Data.CardSerialNumber.All(b => b == 0))
            {
                return cardVersionInformation.Data.CardSerialNumber;
            }

            // GetCardUID requires an authenticated session, so one of the CCI's undiversified keys
            // has to be accepted first.
            if (!AuthenticateForCardSerialNumberAccess(mifareDesfire, instructions, dataContext))
            {
                LogWarning("Failed to authenticate in order to obtain real card ID.");
                return null;
            }

            // The UID read here after authentication is returned as the real serial number; a
            // failure at any of the three steps returns null.
            var getUIDResult = mifareDesfire.GetCardUID();

            if (getUIDResult.Status != MifareDesfireResponseCode.Success)
            {
                LogWarning($"Failed to get real card ID: {getUIDResult.Status}.");
                return null;
            }

            return getUIDResult.Data;
        }

        /// <summary>
        /// Tries every undiversified key from the CCI until one authenticates: card master key,
        /// transport key and reset keys at card level, then every application key in its own
        /// application. Diversified keys are skipped because their derivation may need the serial
        /// number that is still being looked for.
        /// </summary>
        private bool AuthenticateForCardSerialNumberAccess(
            ChipEncoding.Cards.MifareDesfire.MifareDesfire mifareDesfire,
            MifareDesfireInstructions instructions,
            IDataContext dataContext)
        {
            // Check the non file keys at the card level
            foreach (var desfireKey in new DesfireKey[]
                {instructions.PiccConfiguration.CardMasterKey, instructions.PiccConfiguration.MagnaCartaTransportKey}
                .Concat(instructions.ResetKeys))
            {
                // The transport key may be absent, hence the null check; diversified keys are
                // skipped for the reason given above.
                if (desfireKey == null || desfireKey.Diversification != KeyDiversificationType.None)
                {
                    continue;
                }

                // Selection happens before each attempt because a failed authentication or a
                // previous application selection would otherwise affect which key number 0 refers
                // to; a selection failure is only logged.
                var selectCardResult = mifareDesfire.SelectCardLevel();

                if (selectCardResult != MifareDesfireResponseCode.Success)
                {
                    LogWarning($"Failed to select card level: {selectCardResult}.");
                }

                // Card-level keys use 0 as current application ID in GetKeyByteArray, and the
                // first success ends the search with true.
                var authStatus = Authenticate(mifareDesfire, 0, desfireKey.Type, GetKeyByteArray(desfireKey, 0, dataContext));
                if (authStatus == MifareDesfireResponseCode.Success)
                {
                    return true;
                }
            }

            // Check the non file keys at the application level
            foreach (var application in instructions.Applications)
            {
                foreach (var keyNo in application.Keys.Keys)
                {
                    var desfireKey = application.Keys[keyNo];

                    // Application keys are tried with their own key numbers, for example key 2 of
                    // application 0x0A0B0C authenticates as key 2 after selecting that
                    // application.
                    if (desfireKey.Diversification != KeyDiversificationType.None)
                    {
                        continue;
                    }

                    // A failed selection is only logged; the following authentication attempt then
                    // fails on its own and the loop moves on.
                    var selectApplicationResult = mifareDesfire.SelectApplication(GetApplicationId(application.ApplicationID));

                    if (selectApplicationResult != MifareDesfireResponseCode.Success)
                    {
                        LogWarning($"Failed to select application {application.ApplicationID}: {selectApplicationResult}.");
                    }

                    var authStatus = Authenticate(mifareDesfire, (byte)keyNo, desfireKey.Type, GetKeyByteArray(desfireKey, GetApplicationId(application.ApplicationID), dataContext));
                    if (authStatus == MifareDesfireResponseCode.Success)
                    {
                        return true;
                    }
                }
            }

            // False means no undiversified key of the CCI is accepted by the card.
            return false;
        }

        /// <summary>
        /// Returns true once the card's master key is targetKey, trying three sources of current
        /// key in order: the target key itself, then KnownDefaultKeys, then the reset keys, which
        /// also format the card. Failures go through Failed, so the caller only adds its own
        /// message.
        /// </summary>
        private bool ChangeCardMasterKeyToTargetKey(
            ChipEncoding.Cards.MifareDesfire.MifareDesfire mifareDesfire,
            DesfireKey targetKey,
            MifareDesfireInstructions instructions,
            IDataContext dataContext
            )
        {
            // Make sure we're working at the card level
            mifareDesfire.SelectCardLevel();

            // Try different card master keys to see if the card already contains our key or can be changed
            var authStatus =Authenticate(mifareDesfire, 0, targetKey.Type, GetKeyByteArray(targetKey, 0, dataContext));

            // If the target key already authenticates nothing is changed, which makes repeated
            // encodings of the same card skip the master key step.
            if (authStatus == MifareDesfireResponseCode.Success)
            {
                // Card master key is already our new card master key, nothing needs to be done
                return true;
            }

            // Try known default keys
            foreach (var defaultKey in KnownDefaultKeys)
            {
                // Each default key is tried as a 3DES key with key number 0, regardless of the
                // type of targetKey.
                authStatus = mifareDesfire.Authenticate3DES(0, defaultKey);
                if (authStatus == MifareDesfireResponseCode.Success)
                {
                    LogInfo("Card has factory key, changing key...");

                    var targetCardMasterKeyVersion = targetKey.Type != EncryptionType.AES
                        ? null
                        : (byte?) targetKey.Version;

                    // The default key bytes are passed unchanged as the current key, and the new
                    // key gets its version only if it is an AES key.
                    var status = mifareDesfire.ChangeCardMasterKey(
                        GetKeyType(targetKey.Type),
                        GetKeyByteArray(targetKey, 0, dataContext),
                        defaultKey,
                        targetCardMasterKeyVersion);

                    if (status != MifareDesfireResponseCode.Success)
                    {
                        return Failed($"Failed to change card master key: {status}.");
                    }

                    return true;
                }
            }

            // Try the reset key
            foreach (var resetKey in instructions.ResetKeys)
            {
                // Reset keys are tried in CCI order at card level; the first that authenticates is
                // used for formatting and for the master key change.
                authStatus = Authenticate(mifareDesfire, 0, resetKey.Type, GetKeyByteArray(resetKey, 0, dataContext));
                if (authStatus == MifareDesfireResponseCode.Success)
                {
                    LogInfo("Card contains reset key, formatting card...");

                    // Format card and change card master key to new card master key
                    var formatStatus = mifareDesfire.FormatCard();

                    // Formatting relies on the reset key authentication just made; if it fails,
                    // the master key is not changed.
                    if (formatStatus != MifareDesfireResponseCode.Success)
                    {
                        return Failed($"Failed to format card: {formatStatus}.");
                    }

                    LogInfo("Card has been formatted.");

                    // The key settings are read after formatting; if reading them fails the code
                    // goes on to change the master key anyway.
                    var keySettings = mifareDesfire.GetKeySettings();

                    // A master key marked not changeable can only be changed after the key
                    // settings are altered, which in turn requires the settings to be changeable.
                    if (keySettings.Status == MifareDesfireResponseCode.Success
                        && !keySettings.Data.IsMasterKeyChangeable)
                    {
                        // Card master key is frozen and cannot be changed, try changing key settings
                        if (!keySettings.Data.AreKeySettingsChangeable)
                        {
                            return Failed(
                                "Card master key cannot be changed, unable to change key settings.");
                        }

                        // The settings are rewritten with changeKeyEnabled true so the master key
                        // change below is allowed; the other flags take the CCI values, again
                        // negated for the two KeyRequired flags.
                        var changeKeySettingsStatus =
                            mifareDesfire.ChangeKeySettings(
                                MifareDesfire.KeySettings.AllRightsForMasterKey,
                                changeKeyEnabled: true,
                                keyRequiredForDirectoryAccessOperations:
                                !instructions.PiccConfiguration.KeyRequiredForDirectoryAccess,
                                keyRequiredForCreateAndDeleteOperations:
                                !instructions.PiccConfiguration.KeyRequiredForCreateDelete,
                                configurationChangeable: instructions.PiccConfiguration.ConfigurationChangeable);

                        if (changeKeySettingsStatus != MifareDesfireResponseCode.Success)
                        {
                            return Failed(
                                $"Failed to change key settings, unable to change card master key: {changeKeySettingsStatus}.");
                        }
                    }

                    var targetCardMasterKeyVersion = targetKey.Type != EncryptionType.AES
                        ? null
                        : (byte?) targetKey.Version;

                    // The current key passed is the reset key, which is still the card master key
                    // after formatting.
                    var changeMasterKeyStatus = mifareDesfire.ChangeCardMasterKey(
                        GetKeyType(targetKey.Type),
                        GetKeyByteArray(targetKey, 0, dataContext),
                        GetKeyByteArray(resetKey, 0, dataContext),
                        targetCardMasterKeyVersion);

                    if (changeMasterKeyStatus != MifareDesfireResponseCode.Success)
                    {
                        return Failed($"Failed to change card master key: {changeMasterKeyStatus}.");
                    }

                    return true;
                }
            }

            // Reached when no tried key authenticates; no command that changes the card has been
            // sent in that case.
            return Failed("Card has unknown master key, unable to perform encoding.");
        }

        /// <summary>
        /// Hands the card to the external FPM library: builds its data from the first application
        /// with MM10Data, disconnects the reader, lets the library write to card and database, and
        /// reconnects. Callers must select the card level again afterwards, since the reconnected
        /// session has no selection or authentication from before.
        /// </summary>
        private bool CallFpmDllFunctions(ChipEncoding.Cards.MifareDesfire.MifareDesfire mifareDesfire, MifareDesfireInstructions instructions, IDataContext dataContext)
        {
            LogInfo("Calling FPM dll functions.");

            // Only the first MM10Data found is used; a null argument is passed on if none exists,
            // which callers avoid by only calling this when mapping is present.
            var mmDataExtended = MagnaCarta.MagnaCartaHelper.GetExtendedMagnaCartaData(instructions.Applications.FirstOrDefault(application => application.MM10Data != null)?.MM10Data, dataContext, LogWarning);

            var mmData = new MagnaCarta.Fpm.MM_DATA(mmDataExtended);

            var cardDataAvailable = false;

            try
            {
                // Disconnect from card, because fpm dll will connect to it
                CardReader.DisconnectFromCard();

                // The reader is addressed by its Name, because the library opens its own
                // connection to the card.
                if (!MagnaCarta.Fpm.WriteMagnaCartaDataToCardAndDatabase(CardReader.Name, mmData, mmDataExtended, LogWarning))
                {
                    return Failed("Failure while calling FPM dll functions.");
                }
            }
            finally
            {
                // Connect back to card, we have to do this as FPM dll will now be in control 
                // of how the card is desconnected and if it does not function wall, we have
                // to try to connect to the card anyway
                cardDataAvailable = CardReader.ConnectToCard(TimeSpan.FromSeconds(10)) == CardConnectResult.Success;
            }

            // Only reached when the FPM write succeeded; a failed write returns from inside try,
            // after finally has already attempted the reconnect with its 10-second timeout.
            if (!cardDataAvailable)
            {
                return Failed("Failed to connect to card after calling FPM dll functions.");
            }

            return true;
        }

        /// <summary>
        /// Applies one application according to its OverwriteMode. AddIfNotExists leaves an
        /// existing application alone, ReplaceContents updates its files, and any other mode
        /// deletes and recreates it. Creation uses full master-key rights first so that keys and
        /// files can be set up, then applies the CCI key settings, then creates the files.
        /// </summary>
        private bool CreateOrRecreateApplication(
            ChipEncoding.Cards.MifareDesfire.MifareDesfire mifareDesfire,
            MifareDesfireInstructions instructions,
            DesfireApplication application,
            int[] existingApplicationIDs,
            IDataContext dataContext)
        {
            var applicationID = GetApplicationId(application.ApplicationID);

            LogInfo($"Starting to create application 0x{applicationID:X6}.");

            // existingApplicationIDs is the snapshot taken before the loop in the caller; an
            // application created in this run is not in it.
            if (existingApplicationIDs.Contains(applicationID))
            {
                if (application.OverwriteMode == ApplicationOverwriteMode.AddIfNotExists)
                {
                    LogInfo($"Application 0x{applicationID:X6} already exists, skipping.");
                    return true;
                }
                else if (application.OverwriteMode == ApplicationOverwriteMode.ReplaceContents)
                {
                    LogInfo($"Application 0x{applicationID:X6} already exists, updating file contents.");
                    // ReplaceContents never creates the application anew, so its keys and key
                    // settings stay as they are on the card.
                    return UpdateApplicationFileContents(mifareDesfire, instructions, application, dataContext);
                }
                else // ReplaceIfExists
                {
                    LogInfo($"Application 0x{applicationID:X6} already exists, removing it before recreating.");

                    // Deletion runs at card level. An application created before this one is
                    // still selected, so the card level is selected and, where create and delete
                    // need it, authenticated again.
                    mifareDesfire.SelectCardLevel();

                    // Authentication is only attempted when the card key settings require a key;
                    // the condition uses the same two flags as the creation step below.
                    if ((instructions.PiccConfiguration.KeyRequiredForCreateDelete || instructions.PiccConfiguration.KeyRequiredForDirectoryAccess)
                        && Authenticate(mifareDesfire, 0, instructions.PiccConfiguration.CardMasterKey.Type, GetKeyByteArray(instructions.PiccConfiguration.CardMasterKey, 0, dataContext)) != MifareDesfireResponseCode.Success)
                    {
                        return Failed("Failed to authenticate with card master key for application deletion access.");
                    }

                    // After deletion control falls through to the normal creation path with the
                    // same application ID.
                    var deleteStatus = mifareDesfire.DeleteApplication(applicationID);

                    if (deleteStatus != MifareDesfireResponseCode.Success)
                    {
                        return Failed($"Failed to remove existing application 0x{applicationID:X6}: {deleteStatus}.");
                    }
                }
            }

            // Make sure we're working on the card level
            mifareDesfire.SelectCardLevel();

            // Creation needs the card master key only when create/delete or directory access
            // require a key; otherwise the card accepts it without authentication.
            if (instructions.PiccConfiguration.KeyRequiredForCreateDelete || instructions.PiccConfiguration.KeyRequiredForDirectoryAccess)
            {
                // Authenticate for create/delete access
                var cardMasterKey = instructions.PiccConfiguration.CardMasterKey;
                var authStatus = Authenticate(mifareDesfire, 0, cardMasterKey.Type, GetKeyByteArray(cardMasterKey, 0, dataContext));
                if (authStatus != MifareDesfireResponseCode.Success)
                {
                    return Failed("Failed to authenticate with card master key for application creation access.");
                }
            }

            LogInfo($"Creating application 0x{applicationID:X6}.");

            // The application starts with AllRightsForMasterKey and every permission flag set true
            // so that UpdateApplicationKeys and file creation can run; the CCI settings replace
            // these after the keys are set. A DfName longer than 16 bytes is cut to its first 16
            // bytes.
            var status = mifareDesfire.CreateApplication(
                applicationID,
                MifareDesfire.KeySettings.AllRightsForMasterKey,
                true,
                true,
                true,
                true,
                application.NumberOfKeys,
                application.SupportsISOFileIDs,
                GetKeyType(application.KeyType),
                application.IsoFileID,
                application.DfName != null
                    ? application.DfName.HexStringToByteArray().Take(16).ToArray()
                    : null);

            if (status != MifareDesfireResponseCode.Success)
            {
                return Failed($"Failed to create application 0x{applicationID:X6}: {status}.");
            }

            // The new application must be selected so that the key numbers used below refer to its
            // keys.
            mifareDesfire.SelectApplication(applicationID);

            // The keys are changed under AllRightsForMasterKey, the settings the application was
            // just created with.
            if (!UpdateApplicationKeys(mifareDesfire, application, MifareDesfire.KeySettings.AllRightsForMasterKey, dataContext))
            {
                return Failed($"Failed to update application keys for application 0x{applicationID:X6}.");
            }

            // Key 0 must be present in application.Keys; after UpdateApplicationKeys it holds the
            // configured value, which is needed to change key settings.
            var authenticateStatus = Authenticate(mifareDesfire, 0, application.Keys[0].Type, GetKeyByteArray(application.Keys[0], applicationID, dataContext));
            if (authenticateStatus != MifareDesfireResponseCode.Success)
            {
                return Failed($"Failed to authenticate for key settings change access for application 0x{applicationID:X6}: {authenticateStatus}.");
            }

            // The CCI's ChangeKey choice and flags replace the creation-time settings; KeyRequired
            // flags are negated as elsewhere.
            var changeKeySettingsStatus = mifareDesfire.ChangeKeySettings(
                application.ChangeKey,
                application.ApplicationKeyChangeable,
                !application.KeyRequiredForDirectoryAccess,
                !application.KeyRequiredForCreateDelete,
                application.KeySettingsChangeable);
            if (changeKeySettingsStatus != MifareDesfireResponseCode.Success)
            {
                return Failed($"Failed to change application 0x{applicationID:X6} key settings: {changeKeySettingsStatus}.");
            }

            foreach (var fileNo in application.Files.Keys)
            {
                // When the new settings require a key for create/delete, key 0 authenticates
                // before every file, since writing a previous file may have authenticated with
                // another key.
                if (application.KeyRequiredForCreateDelete)
                {
                    // Authenticate for create/delete access
                    var authStatus = Authenticate(mifareDesfire, 0, application.KeyType, GetKeyByteArray(application.Keys[0], GetApplicationId(application.ApplicationID), dataContext));
                    if (authStatus != MifareDesfireResponseCode.Success)
                    {
                        return Failed($"Failed to authenticate for file creation access for application 0x{applicationID:X6}: {authStatus}.");
                    }
                }

                var file = application.Files[fileNo];
                if (!CreateFile(mifareDesfire, application, fileNo, file, dataContext))
                {
                    return Failed($"Failed to create file {fileNo} for application 0x{applicationID:X6}.");
                }
            }

            LogInfo($"Finished creating application 0x{applicationID:X6}.");

            return true;
        }

        /// <summary>
        /// Brings an existing application's files in line with the CCI without recreating it: files
        /// already on the card get their data rewritten, missing files are created. Value and
        /// record files that already exist make the update fail.
        /// </summary>
        private bool UpdateApplicationFileContents(
            ChipEncoding.Cards.MifareDesfire.MifareDesfire mifareDesfire,
            MifareDesfireInstructions instructions,
            DesfireApplication application,
            IDataContext dataContext)
        {
            // Selection is checked here because, unlike creation, this path relies on the
            // application already being on the card.
            var selectResult = mifareDesfire.SelectApplication(GetApplicationId(application.ApplicationID));
            if (selectResult != MifareDesfireResponseCode.Success)
            {
                return Failed($"Failed to select application {application.ApplicationID}: {selectResult}.");
            }

            // GetFileIDs needs authentication with key 0 when the application requires a key for
            // directory access.
            if (application.KeyRequiredForDirectoryAccess)
            {
                // Authenticate for directory access
                var authStatus = Authenticate(mifareDesfire, 0, application.KeyType, GetKeyByteArray(application.Keys[0], GetApplicationId(application.ApplicationID), dataContext));
                if (authStatus != MifareDesfireResponseCode.Success)
                {
                    return Failed($"Failed to authenticate for file ID access for application 0x{application.ApplicationID}: {authStatus}.");
                }
            }

            var fileIdsResult = mifareDesfire.GetFileIDs();

            if (fileIdsResult.Status != MifareDesfireResponseCode.Success)
            {
                return Failed($"Failed to retrieve file IDs: {fileIdsResult.Status}.");
            }

            foreach (var fileNo in application.Files.Keys)
            {
                var file = application.Files[fileNo];

                // File numbers are compared as bytes, as returned by GetFileIDs; for example file
                // 3 is updated if byte 3 is in the returned list.
                if (fileIdsResult.Data.Contains((byte) fileNo))
                {
                    if (!UpdateFileContent(mifareDesfire, application, fileNo, file, dataContext))
                    {
                        return Failed($"Failed to update content of file #{fileNo} in application 0x{application.ApplicationID}.");
                    }

                    // Everything OK, ready for next file
                    continue;
                }

                // A missing file is created just like in CreateOrRecreateApplication,
                // authenticating with key 0 first if create/delete requires a key.
                if (application.KeyRequiredForCreateDelete)
                {
                    // Authenticate for create/delete access
                    var authStatus = Authenticate(mifareDesfire, 0, application.KeyType, GetKeyByteArray(application.Keys[0], GetApplicationId(application.ApplicationID), dataContext));
                    if (authStatus != MifareDesfireResponseCode.Success)
                    {
                        return Failed($"Failed to authenticate for file creation access for application 0x{application.ApplicationID}: {authStatus}.");
                    }
                }

                if (!CreateFile(mifareDesfire, application, fileNo, file, dataContext))
                {
                    return Failed($"Failed to create file {fileNo} for application 0x{application.ApplicationID}.");
                }
            }

            return true;
        }

        /// <summary>
        /// Changes every key listed for the application to its configured value, in ascending key
        /// number. Each change first authenticates with the key that changeKeySettings designates
        /// as change key. Ascending order matters: key 0 is changed first, so when later keys
        /// authenticate with key 0 its new value from the CCI already holds.
        /// </summary>
        private bool UpdateApplicationKeys(
            ChipEncoding.Cards.MifareDesfire.MifareDesfire mifareDesfire,
            DesfireApplication application,
            MifareDesfire.KeySettings changeKeySettings,
            IDataContext dataContext)
        {
            LogInfo($"Updating application keys for application 0x{GetApplicationId(application.ApplicationID):X6}.");

            var applicationID = GetApplicationId(application.ApplicationID);
            // ISO keys are 24 bytes here, all other types 16; this array serves as authentication
            // key when the change key has not been changed yet, and as the old key in ChangeKey.
            var keyLength = application.KeyType == EncryptionType.ISO ? 24 : 16;
            var zeroKey = Enumerable.Repeat((byte)0, keyLength).ToArray();
            
            foreach (var keyNo in application.Keys.Keys.OrderBy(keyNo => keyNo))
            {
                // Under this setting only key 0 may be processed; any other key number makes the
                // whole update fail.
                if (changeKeySettings == MifareDesfire.KeySettings.AllKeysChangeableUsingAGiveSetOfKeys  && keyNo != 0 )
                {
                    return Failed($"Unable to change key {keyNo} for application 0x{applicationID:X6} because it is frozen.");
                }

                // Key number that authenticates before each change: 0 for AllRightsForMasterKey,
                // the key itself for ChangeAllKeysRequiresDifferentKeyNumbers, and otherwise the
                // numeric value of the settings enum.
                var changeKeyNo = 0;

                if (changeKeySettings == MifareDesfire.KeySettings.ChangeAllKeysRequiresDifferentKeyNumbers)
                {
                    changeKeyNo = keyNo;
                }
                else if (changeKeySettings != MifareDesfire.KeySettings.AllRightsForMasterKey)
                {
                    changeKeyNo = (int) changeKeySettings;
                }

                // A change key with a number at or above keyNo has not been changed yet in this
                // ascending pass, so the array built above is used. Example with
                // AllRightsForMasterKey: key 0 authenticates with that array, keys 1, 2 and on
                // authenticate with the configured key 0.
                var changeKey = changeKeyNo >= keyNo
                    ? zeroKey
                    : GetKeyByteArray(application.Keys[changeKeyNo], GetApplicationId(application.ApplicationID), dataContext);

                // The application's KeyType is used for authentication, not each key's own Type.
                var authenticateStatus = Authenticate(mifareDesfire, (byte) changeKeyNo, application.KeyType, changeKey);
                if (authenticateStatus != MifareDesfireResponseCode.Success)
                {
                    return Failed($"Failed to authenticate for key {keyNo} change access with change key {changeKeyNo} for application 0x{applicationID:X6}: {authenticateStatus}.");
                }

                var key = application.Keys[keyNo];
                // Only AES keys get their Version sent; other types pass null.
                var status = mifareDesfire.ChangeKey(
                    (byte) keyNo,
                    GetKeyByteArray(key, GetApplicationId(application.ApplicationID), dataContext),
                    zeroKey,
                    changeKeySettings,
                    application.KeyType == EncryptionType.AES ? (byte?) key.Version : null);

                if (status != MifareDesfireResponseCode.Success)
                {
                    return Failed($"Failed to change key {keyNo} for application 0x{applicationID:X6}: {status}.");
                }
            }

            return true;
        }

        /// <summary>
        /// Creates one file of the type given by the CCI and fills it: data files get their
        /// resolved data, record files their records, value files their initial value at creation.
        /// Writing needs authentication with the file's write key, done after creation because the
        /// file must exist first.
        /// </summary>
        private bool CreateFile(
            ChipEncoding.Cards.MifareDesfire.MifareDesfire mifareDesfire,
            DesfireApplication application,
            int fileNumber,
            DesfireFile file,
            IDataContext dataContext)
        {
            LogInfo($"Creating file {fileNumber}.");

            var applicationID = GetApplicationId(application.ApplicationID);

            // Standard and backup files are created from the same parameters; they differ in that
            // WriteDataToFile commits backup files afterwards.
            if (file.Type == FileType.StandardDataFile)
            {
                LogInfo($"Creating standard file {fileNumber} in application 0x{applicationID:X6}.");

                var createStdDataStatus = mifareDesfire.CreateStandardDataFile(
                    (byte)fileNumber,
                    GetCommunicationMode(file.FileCommMode),
                    GetFileAccessRights(file.ReadAccess),
                    GetFileAccessRights(file.WriteAccess),
                    GetFileAccessRights(file.ReadWriteAccess),
                    GetFileAccessRights(file.ChangeAccessRights),
                    file.SizeInBytes,
                    file.IsoFileID);

                if (createStdDataStatus != MifareDesfireResponseCode.Success)
                {
                    return Failed($"Failed to create standard file: {createStdDataStatus}.");
                }

                // Authenticate for file write access
                var writeAccessStatus = AuthenticateForFileWriteAccess(
                    mifareDesfire, fileNumber, application, dataContext);
                // A file whose write access is Never fails here with PermissionDenied even before
                // any data is written.
                if (writeAccessStatus != MifareDesfireResponseCode.Success)
                {
                    return Failed($"Failed to authenticate for write access: {writeAccessStatus}.");
                }

                return WriteDataToFile(mifareDesfire, fileNumber, file, dataContext);
            }
            else if (file.Type == FileType.BackupDataFile)
            {
                LogInfo($"Creating backup file {fileNumber} in application 0x{applicationID:X6}.");

                var createBackupDataStatus = mifareDesfire.CreateBackupDataFile(
                    (byte)fileNumber,
                    GetCommunicationMode(file.FileCommMode),
                    GetFileAccessRights(file.ReadAccess),
                    GetFileAccessRights(file.WriteAccess),
                    GetFileAccessRights(file.ReadWriteAccess),
                    GetFileAccessRights(file.ChangeAccessRights),
                    file.SizeInBytes,
                    file.IsoFileID);

                if (createBackupDataStatus != MifareDesfireResponseCode.Success)
                {
                    return Failed($"Failed to create backup file: {createBackupDataStatus}.");
                }

                // Authenticate for file write access
                var writeAccessStatus = AuthenticateForFileWriteAccess(
                    mifareDesfire, fileNumber, application, dataContext);

                if (writeAccessStatus != MifareDesfireResponseCode.Success)
                {
                    return Failed($"Failed to authenticate for write access: {writeAccessStatus}.");
                }

                if (!WriteDataToFile(mifareDesfire, fileNumber, file, dataContext))
                {
                    return false;
                }

                return true;
            }
            else if (file.Type == FileType.ValueFile)
            {
                LogInfo($"Creating value file {fileNumber} in application 0x{applicationID:X6}.");

                // Value files are not written after creation; their value is set once here, from
                // the first data element or 0 if there is none.
                var initialValue = 0;
                try
                {
                    var initialValueElement = file.DataElements.FirstOrDefault();
                    if (initialValueElement != null)
                        initialValue = initialValueElement.ResolveInt(dataContext);
                }
                catch (Exception e)
                {
                    // Any exception from resolving the value becomes a failure message naming the
                    // exception type and text.
                    return Failed("Failed to resolve a value for value file: " + e.GetType().Name + ": '" +
                                  e.Message + "'.");
                }

                // Creation uses the limits, initial value and flags from the CCI; a value outside
                // the limits is left for the card to reject.
                var createValueFileStatus = mifareDesfire.CreateValueFile(
                    (byte)fileNumber,
                    GetCommunicationMode(file.FileCommMode),
                    GetFileAccessRights(file.ReadAccess),
                    GetFileAccessRights(file.WriteAccess),
                    GetFileAccessRights(file.ReadWriteAccess),
                    GetFileAccessRights(file.ChangeAccessRights),
                    file.LowerLimit,
                    file.UpperLimit,
                    initialValue,
                    file.IsLimitedCreditEnabled,
                    file.IsGetValueFree,
                    file.IsoFileID);

                if (createValueFileStatus != MifareDesfireResponseCode.Success)
                {
                    return Failed($"Failed to create value file: {createValueFileStatus}.");
                }

                return true;
            }
            else if (file.Type == FileType.LinearRecordsDataFile)
            {
                LogInfo($"Creating linear record file {fileNumber} in application 0x{applicationID:X6}.");

                var createLinearRecordFileStatus = mifareDesfire.CreateLinearRecordFile(
                    (byte)fileNumber,
                    GetCommunicationMode(file.FileCommMode),
                    GetFileAccessRights(file.ReadAccess),
                    GetFileAccessRights(file.WriteAccess),
                    GetFileAccessRights(file.ReadWriteAccess),
                    GetFileAccessRights(file.ChangeAccessRights),
                    file.RecordSize,
                    file.MaximumNumberOfRecords,
                    file.IsoFileID);

                if (createLinearRecordFileStatus != MifareDesfireResponseCode.Success)
                {
                    return Failed($"Failed to create linear record file: {createLinearRecordFileStatus}.");
                }

                // Authenticate for file write access
                var writeAccessStatus = AuthenticateForFileWriteAccess(
                    mifareDesfire, fileNumber, application, dataContext);
                if (writeAccessStatus != MifareDesfireResponseCode.Success)
                {
                    return Failed($"Failed to authenticate for write access: {writeAccessStatus}.");
                }

                // Record files are filled one record per write, each committed separately by
                // WriteRecordsToFile.
                return WriteRecordsToFile(mifareDesfire, fileNumber, file, dataContext);
            }
            else if (file.Type == FileType.CyclicRecordsDataFile)
            {
                LogInfo($"Creating cyclic record file {fileNumber} in application 0x{applicationID:X6}.");

                var createCyclicRecordFileStatus = mifareDesfire.CreateCyclicRecordFile(
                    (byte)fileNumber,
                    GetCommunicationMode(file.FileCommMode),
                    GetFileAccessRights(file.ReadAccess),
                    GetFileAccessRights(file.WriteAccess),
                    GetFileAccessRights(file.ReadWriteAccess),
                    GetFileAccessRights(file.ChangeAccessRights),
                    file.RecordSize,
                    file.MaximumNumberOfRecords,
                    file.IsoFileID);

                if (createCyclicRecordFileStatus != MifareDesfireResponseCode.Success)
                {
                    return Failed($"Failed to create cyclic record file: {createCyclicRecordFileStatus}.");
                }

                // Authenticate for file write access
                var writeAccessStatus = AuthenticateForFileWriteAccess(mifareDesfire, fileNumber, application, dataContext);
                if (writeAccessStatus != MifareDesfireResponseCode.Success)
                {
                    return Failed($"Failed to authenticate for write access: {writeAccessStatus}.");
                }

                return WriteRecordsToFile(mifareDesfire, fileNumber, file, dataContext);
            }

            // Any other file type ends the creation of the whole application with this message.
            return Failed($"Unknown or unsupported file type '{file.Type}' for file {fileNumber} in application 0x{applicationID:X6}.");
        }

        /// <summary>
        /// Rewrites an existing data file after authenticating for write access, writing only the
        /// resolved segments; value and record files fail instead.
        /// </summary>
        private bool UpdateFileContent(
            ChipEncoding.Cards.MifareDesfire.MifareDesfire mifareDesfire,
            DesfireApplication application,
            int fileNumber,
            DesfireFile file,
            IDataContext dataContext)
        {
            // Authenticate for file write access
            var writeAccessStatus = AuthenticateForFileWriteAccess(mifareDesfire, fileNumber, application, dataContext);
            if (writeAccessStatus != MifareDesfireResponseCode.Success)
            {
                return Failed($"Failed to authenticate for write access: {writeAccessStatus}.");
            }

            switch (file.Type)
            {
                case FileType.StandardDataFile:
                    // true makes WriteDataToFile write each segment at its own offset, so file
                    // bytes outside the segments stay as they are.
                    return WriteDataToFile(mifareDesfire, fileNumber, file, dataContext, true);
                case FileType.BackupDataFile:
                    // Backup files use the same segmented write, and WriteDataToFile commits them.
                    if (!WriteDataToFile(mifareDesfire, fileNumber, file, dataContext, true))
                    {
                        return false;
                    }

                    return true;
                case FileType.ValueFile:
                    return Failed("Updating value file contents is not supported.");

                case FileType.LinearRecordsDataFile:
                case FileType.CyclicRecordsDataFile:
                    return Failed("Updating record file contents is not supported.");

                default:
                    // Any type not listed fails without logging a message.
                    return false;
            }
        }

        /// <summary>
        /// Free needs no authentication and Never is refused; any other access value is itself the
        /// key number. For example a WriteAccess value of 2 authenticates with application.Keys[2]
        /// as key 2.
        /// </summary>
        private MifareDesfireResponseCode AuthenticateForFileWriteAccess(
            ChipEncoding.Cards.MifareDesfire.MifareDesfire mifareDesfire,
            int fileNumber, 
            DesfireApplication application,
            IDataContext dataContext)
        {
            var file = application.Files[fileNumber];
            if (file.WriteAccess == DesfireFileAccess.Free)
            {
                return MifareDesfireResponseCode.Success;
            }

            if (file.WriteAccess == DesfireFileAccess.Never)
            {
                return MifareDesfireResponseCode.PermissionDenied;
            }

            // The key is looked up in application.Keys under that number, so every access key
            // referenced by a file must be present in the CCI's key list.
            var fileAccessKey = (byte)file.WriteAccess;
            return Authenticate(
                mifareDesfire, 
                fileAccessKey, 
                application.KeyType,
                GetKeyByteArray(application.Keys[fileAccessKey], GetApplicationId(application.ApplicationID), dataContext));
        }

        /// <summary>
        /// Same rule as AuthenticateForFileWriteAccess, applied to ReadAccess.
        /// </summary>
        private MifareDesfireResponseCode AuthenticateForFileReadAccess(
            ChipEncoding.Cards.MifareDesfire.MifareDesfire mifareDesfire,
            int fileNumber,
            DesfireApplication application,
            IDataContext dataContext)
        {
            var file = application.Files[fileNumber];

            if (file.ReadAccess == DesfireFileAccess.Free)
            {
                return MifareDesfireResponseCode.Success;
            }

            if (file.ReadAccess == DesfireFileAccess.Never)
            {
                return MifareDesfireResponseCode.PermissionDenied;
            }

            var fileAccessKey = (byte)file.ReadAccess;
            return Authenticate(
                mifareDesfire,
                fileAccessKey,
                application.KeyType,
                GetKeyByteArray(application.Keys[fileAccessKey], GetApplicationId(application.ApplicationID), dataContext));
        }

        /// <summary>
        /// Writes a data file's resolved data elements. Without skipEmptyFields the whole resolved
        /// data is written from offset 0; with it only the segments are written, each at its own
        /// offset. Backup files are committed afterwards, since their writes only take effect on
        /// commit.
        /// </summary>
        private bool WriteDataToFile(
            ChipEncoding.Cards.MifareDesfire.MifareDesfire mifareDesfire,
            int fileNumber,
            DesfireFile file,
            IDataContext dataContext,
            bool skipEmptyFields = false)
        {
            LogInfo($"Writing data to file {fileNumber}.");

            var segmentedData = file.DataElements.Resolve(dataContext);
            // Nothing resolved means nothing to write; this returns true before the backup commit,
            // so no transaction is committed either.
            if (segmentedData.Length == 0)
            {
                return true;
            }

            if (skipEmptyFields)
            {
                // No segments means no write and no commit.
                if (!segmentedData.Segments.Any())
                {
                    return true;
                }

                foreach (var segment in segmentedData.Segments)
                {
                    // Each segment is written separately and the first failing one stops the
                    // update, leaving earlier segments written.
                    var dataWriteStatus = mifareDesfire.WriteData((byte) fileNumber, segment.Offset, segment.Data, GetCommunicationMode(file.FileCommMode));
                    if (dataWriteStatus != MifareDesfireResponseCode.Success)
                    {
                        return Failed($"Failed to write data segment to file {fileNumber}: {dataWriteStatus}.");
                    }
                }
            }
            else
            {
                // The full-file path writes one block from offset 0, the layout used when the file
                // was just created.
                var fileData = segmentedData.ToByteArray(true);
                var dataWriteStatus = mifareDesfire.WriteData((byte) fileNumber, 0, fileData, GetCommunicationMode(file.FileCommMode));
                if (dataWriteStatus != MifareDesfireResponseCode.Success)
                {
                    return Failed($"Failed to write data to file {fileNumber}: {dataWriteStatus}.");
                }
            }

            // Only backup files need the commit; standard file writes take effect without it.
            if (file.Type == FileType.BackupDataFile)
            {
                var commitTransactionStatus = mifareDesfire.CommitTransaction();
                if (commitTransactionStatus != MifareDesfireResponseCode.Success)
                {
                    return Failed($"Failed to commit data to backup file {fileNumber}: {commitTransactionStatus}.");
                }
            }

            return true;
        }

        /// <summary>
        /// Writes each record of the file in CCI order, committing after every record so each one
        /// becomes visible on the card before the next is written.
        /// </summary>
        private bool WriteRecordsToFile(
            ChipEncoding.Cards.MifareDesfire.MifareDesfire mifareDesfire,
            int fileNumber, 
            DesfireFile file, 
            IDataContext dataContext)
        {
            LogInfo($"Writing records to file {fileNumber}.");

            foreach (var record in file.Records)
            {
                // Each record resolves its own data elements against the same context.
                var recordData = record.DataElements.Resolve(dataContext).ToByteArray(true);

                // Records resolving to no bytes are skipped, with no write and no commit.
                if (recordData.Length == 0)
                {
                    continue;
                }

                // The whole record is written at offset 0 with its full length as the write
                // length.
                var recordWriteStatus = mifareDesfire.WriteRecord((byte) fileNumber, 0, recordData.Length, recordData, GetCommunicationMode(file.FileCommMode));
                if (recordWriteStatus != MifareDesfireResponseCode.Success)
                {
                    return Failed($"Failed to write record data to file {fileNumber}: {recordWriteStatus}.");
                }

                var commitRecordStatus = mifareDesfire.CommitTransaction();
                if (commitRecordStatus != MifareDesfireResponseCode.Success)
                {
                    return Failed($"Failed to commit record data to file {fileNumber}: {commitRecordStatus}.");
                }
            }

            return true;
        }

        /// <summary>
        /// Chooses the authentication command from the key type: AES and ISO keys use their own
        /// commands, every other type uses Authenticate3DES.
        /// </summary>
        private static MifareDesfireResponseCode Authenticate(
            ChipEncoding.Cards.MifareDesfire.MifareDesfire mifareDesfire,
            byte keyNumber,
            EncryptionType keyType, 
            byte[] key)
        {
            if (keyType == EncryptionType.AES)
            {
                return mifareDesfire.AuthenticateAES(keyNumber, key);
            }

            if (keyType == EncryptionType.ISO)
            {
                return mifareDesfire.AuthenticateISO(keyNumber, key);
            }

            return mifareDesfire.Authenticate3DES(keyNumber, key);
        }

        /// <summary>
        /// Maps the CCI key type to the wrapper's encryption method for ChangeKey and
        /// CreateApplication; any type other than AES, DES or ISO throws ArgumentException.
        /// </summary>
        private static MifareDesfire.EncryptionMethod GetKeyType(EncryptionType encryptionType)
        {
            if (encryptionType == EncryptionType.AES)
            {
                return MifareDesfire.EncryptionMethod.AES;
            }

            if (encryptionType == EncryptionType.DES)
            {
                return MifareDesfire.EncryptionMethod.DES;
            }
           
            if (encryptionType == EncryptionType.ISO)
            {
                return MifareDesfire.EncryptionMethod.ISO;
            }

            throw new ArgumentException($"Unknown key type '{encryptionType}'.");
        }

        /// <summary>
        /// Maps the CCI communication mode to the wrapper's one; anything other than Plain, MAC or
        /// Encrypted throws ArgumentException.
        /// </summary>
        private static MifareDesfire.CommunicationMode GetCommunicationMode(CCIParser.Chip.CommunicationMode communicationMode)
        {
            if (communicationMode == CCIParser.Chip.CommunicationMode.Plain)
            {
                return MifareDesfire.CommunicationMode.Plain;
            }

            if (communicationMode == CCIParser.Chip.CommunicationMode.MAC)
            {
                return MifareDesfire.CommunicationMode.MAC;
            }

            if (communicationMode == CCIParser.Chip.CommunicationMode.Encrypted)
            {
                return MifareDesfire.CommunicationMode.Encrypted;
            }

            throw new ArgumentException($"Unknown communication mode '{communicationMode}'.");
        }

        /// <summary>
        /// A plain numeric cast, so both enums must share values; this is also why an access value
        /// can serve directly as a key number.
        /// </summary>
        private static MifareDesfire.FileAccessRights GetFileAccessRights(DesfireFileAccess fileAccess)
        {
            return (MifareDesfire.FileAccessRights) fileAccess;
        }

        /// <summary>
        /// Parses the ID as base-16; for example "0A0B0C" gives 658188. A string with non-hex
        /// characters throws FormatException.
        /// </summary>
        private static int GetApplicationId(string cciApplicationId)
        {
            return Convert.ToInt32(cciApplicationId, 16);
        }

        /// <summary>
        /// Resolves a key value from the context and, if diversification is set, derives the
        /// card-specific key from it; LittleEndian keys are passed through MirrorBytes last.
        /// currentApplicationID is used only by CurrentApplication input, and card-level callers
        /// pass 0.
        /// </summary>
        private static byte[] GetKeyByteArray(DesfireKey desfireKey, int currentApplicationID, IDataContext dataContext)
        {
            // The base key is resolved first; diversification below always starts from these
            // bytes.
            var keyBytes = desfireKey.KeyValue.Resolve(dataContext).ToByteArray(true);

            if (desfireKey.Diversification != KeyDiversificationType.None)
            {
                var diversificationInput = new List<byte>();

                // Inputs are appended in CCI order; for example a 7-byte serial followed by the
                // current application gives 7 + 3 = 10 bytes of input.
                foreach (var diversificationInputData in desfireKey.DiversificationInput)
                {
                    switch (diversificationInputData.Type)
                    {
                        // break leaves the switch and reaches the static data append below; the
                        // other cases use continue to skip it.
                        case KeyDiversificationInputType.StaticData: // This is handled in the default branch
                            break;

                        case KeyDiversificationInputType.CardSerialNumber:
                            // Depends on the serial number stored in the context by the caller
                            // beforehand.
                            var cardSerialNumber = dataContext.GetValue(Context.Card, CardContextProperties.SerialNumber).ParseHex();
                            diversificationInput.AddRange(cardSerialNumber);
                            continue;

                        case KeyDiversificationInputType.CurrentApplication:
                            // The ID is formatted as six hex digits and turned back into 3 bytes;
                            // 0x0A0B0C gives 0A 0B 0C, and card-level callers passing 0 give three
                            // zero bytes.
                            diversificationInput.AddRange(currentApplicationID.ToString("X6").HexStringToByteArray());
                            continue;
                    }

                    // StaticData inputs, and any input type not listed in the switch, add their
                    // StaticData hex string here.
                    diversificationInput.AddRange(diversificationInputData.StaticData.HexStringToByteArray());
                }

                // Only AES and AES_CMAC change the bytes; any other diversification type collects
                // input but returns the base key unchanged.
                if (desfireKey.Diversification == KeyDiversificationType.AES)
                {
                    // The base key and collected input are combined with XorBytes, and
                    // EncryptAES_CBC is called with the base key, a new 16-byte array and that
                    // combination.
                    var aes128DiversificationInput =  keyBytes.XorBytes(diversificationInput);
                    keyBytes = Encryption.EncryptAES_CBC(keyBytes, new byte[16], aes128DiversificationInput);
                }
                else if (desfireKey.Diversification == KeyDiversificationType.AES_CMAC)
                {
                    // The AES_CMAC variant calls AES_CMAC with the base key and the collected
                    // input array.
                    keyBytes = Encryption.AES_CMAC(keyBytes, diversificationInput.ToArray());
                }
            }


            // Byte order is applied after diversification, so diversification always works on the
            // bytes as they were resolved.
            if (desfireKey.ByteOrder == CCIParser.Chip.ByteOrder.LittleEndian)
            {
                return keyBytes.MirrorBytes();
            }

            return keyBytes;
        }
    }
}
