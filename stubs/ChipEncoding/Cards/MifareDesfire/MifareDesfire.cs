// Stand-in for ChipEncoding.Cards.MifareDesfire.MifareDesfire, the MIFARE DESFire command set of the
// outside ChipEncoding library that no registry serves. It applies the chip's rules to the card on
// a reader stand-in; authentication compares keys, without the cryptographic exchange.
using System;
using System.Linq;
using ChipEncoding.CardReaders;

namespace ChipEncoding.Cards.MifareDesfire
{
    /// <summary>
    /// The DESFire status codes.
    /// </summary>
    public enum MifareDesfireResponseCode : uint
    {
        Success = 0x00,
        NoSuchKey = 0x40,
        LengthError = 0x7E,
        PermissionDenied = 0x9D,
        ParameterError = 0x9E,
        ApplicationNotFound = 0xA0,
        AuthenticationError = 0xAE,
        BoundaryError = 0xBE,
        DuplicateError = 0xDE,
        IntegrityError = 0x1E,
        FileNotFound = 0xF0
    }

    public class MifareDesfire
    {
        /// <summary>
        /// The change-key part of DESFire key settings: 0 to 13 name the key that changes all keys.
        /// </summary>
        public enum KeySettings
        {
            AllRightsForMasterKey = 0x0,
            ChangeAllKeysRequiresDifferentKeyNumbers = 0xE,
            AllKeysChangeableUsingAGiveSetOfKeys = 0xF
        }

        public enum EncryptionMethod
        {
            DES,
            ISO,
            AES
        }

        /// <summary>
        /// This stub accepts a communication mode in its read, write and create calls but never
        /// acts on it, so data always passes as given. On a DESFire card, a file's communication
        /// mode decides whether its data travels plain, with a MAC, or encrypted.
        /// </summary>
        public enum CommunicationMode
        {
            Plain,
            MAC,
            Encrypted
        }

        /// <summary>
        /// Key numbers 0 to 13, then free access, as DESFire encodes them.
        /// </summary>
        public enum FileAccessRights
        {
            Free = 0xE
        }

        public class Response<T>
        {
            public MifareDesfireResponseCode Status { get; }
            public T Data { get; }

            public Response(MifareDesfireResponseCode status, T data = default(T))
            {
                Status = status;
                Data = data;
            }
        }

        public class CardVersion
        {
            public byte[] CardSerialNumber { get; }

            public CardVersion(byte[] cardSerialNumber)
            {
                CardSerialNumber = cardSerialNumber;
            }
        }

        public class KeySettingsInfo
        {
            public bool IsMasterKeyChangeable { get; }
            public bool AreKeySettingsChangeable { get; }

            public KeySettingsInfo(byte keySettings)
            {
                IsMasterKeyChangeable = (keySettings & SimulatedDesfireApplication.MasterKeyChangeable) != 0;
                AreKeySettingsChangeable = (keySettings & SimulatedDesfireApplication.ConfigurationChangeable) != 0;
            }
        }

        private readonly SimulatedReaderBase _reader;

        public MifareDesfire(IMifareDesfireCardReader reader)
        {
            _reader = (SimulatedReaderBase)reader;
        }

        private SimulatedDesfireCard Card => _reader.ConnectedCard<SimulatedDesfireCard>();

        public MifareDesfireResponseCode SelectCardLevel()
        {
            Card.Select(0);
            return MifareDesfireResponseCode.Success;
        }

        public MifareDesfireResponseCode SelectApplication(int applicationId)
        {
            var card = Card;
            if (!card.Applications.ContainsKey(applicationId))
            {
                return MifareDesfireResponseCode.ApplicationNotFound;
            }

            card.Select(applicationId);
            return MifareDesfireResponseCode.Success;
        }

        public MifareDesfireResponseCode AuthenticateAES(byte keyNumber, byte[] key) => Authenticate(EncryptionMethod.AES, keyNumber, key);
        public MifareDesfireResponseCode AuthenticateISO(byte keyNumber, byte[] key) => Authenticate(EncryptionMethod.ISO, keyNumber, key);
        public MifareDesfireResponseCode Authenticate3DES(byte keyNumber, byte[] key) => Authenticate(EncryptionMethod.DES, keyNumber, key);

        /// <summary>
        /// The key of that number on the selected level must have the method's type and the given
        /// value. A failure ends any earlier authentication.
        /// </summary>
        private MifareDesfireResponseCode Authenticate(EncryptionMethod method, byte keyNumber, byte[] key)
        {
            var card = Card;
            card.AuthenticatedKey = null;
            var keys = card.SelectedLevel.Keys;
            if (keyNumber >= keys.Length)
            {
                return MifareDesfireResponseCode.NoSuchKey;
            }

            if (keys[keyNumber].Type != method || !keys[keyNumber].Value.SequenceEqual(key))
            {
                return MifareDesfireResponseCode.AuthenticationError;
            }

            card.AuthenticatedKey = keyNumber;
            return MifareDesfireResponseCode.Success;
        }

        /// <summary>
        /// The serial number reads as zeros while random ID is on.
        /// </summary>
        public Response<CardVersion> GetCardVersion()
        {
            var card = Card;
            return new Response<CardVersion>(MifareDesfireResponseCode.Success, new CardVersion(card.IsRandomIdEnabled ? new byte[card.Uid.Length] : card.Uid));
        }

        public Response<byte[]> GetCardUID()
        {
            var card = Card;
            return card.AuthenticatedKey == null
                ? new Response<byte[]>(MifareDesfireResponseCode.AuthenticationError)
                : new Response<byte[]>(MifareDesfireResponseCode.Success, card.Uid);
        }

        /// <summary>
        /// Lists from any level while the card level's directory is free, otherwise with the card
        /// master key.
        /// </summary>
        public Response<int[]> GetApplicationIDs()
        {
            var card = Card;
            return CardLevelAllows(card, SimulatedDesfireApplication.FreeDirectoryAccess)
                ? new Response<int[]>(MifareDesfireResponseCode.Success, card.Applications.Keys.ToArray())
                : new Response<int[]>(MifareDesfireResponseCode.AuthenticationError);
        }

        private static bool CardLevelAllows(SimulatedDesfireCard card, byte freeBit)
        {
            return (card.Picc.KeySettings & freeBit) != 0 || (card.SelectedApplication == 0 && card.AuthenticatedKey == 0);
        }

        public Response<KeySettingsInfo> GetKeySettings()
        {
            var status = CheckManage(null, SimulatedDesfireApplication.FreeDirectoryAccess);
            return new Response<KeySettingsInfo>(status, status == MifareDesfireResponseCode.Success ? new KeySettingsInfo(Card.SelectedLevel.KeySettings) : null);
        }

        public Response<byte[]> GetFileIDs()
        {
            var status = CheckManage(false, SimulatedDesfireApplication.FreeDirectoryAccess);
            return new Response<byte[]>(status, status == MifareDesfireResponseCode.Success ? Card.SelectedLevel.Files.Keys.ToArray() : null);
        }

        public MifareDesfireResponseCode ChangeCardMasterKey(EncryptionMethod keyType, byte[] newKey, byte[] currentKey, byte? keyVersion)
        {
            var status = CheckManage(true, 0);
            return status != MifareDesfireResponseCode.Success ? status : Card.ChangeKey(0, keyType, newKey, currentKey, keyVersion);
        }

        public MifareDesfireResponseCode ChangeKey(byte keyNumber, byte[] newKey, byte[] oldKey, KeySettings changeKeySettings, byte? keyVersion)
        {
            var card = Card;
            return card.ChangeKey(keyNumber, card.SelectedLevel.KeyType, newKey, oldKey, keyVersion);
        }

        public MifareDesfireResponseCode ChangeCardKeySettings(bool keyChangeable, bool freeDirectoryAccess, bool freeCreateDelete, bool configurationChangeable)
        {
            var status = CheckManage(true, 0);
            return status != MifareDesfireResponseCode.Success ? status : Card.SelectedLevel.ChangeKeySettings(KeySettings.AllRightsForMasterKey, keyChangeable, freeDirectoryAccess, freeCreateDelete, configurationChangeable);
        }

        /// <summary>
        /// Sets the key settings of the selected level. The three flags after changeKeyEnabled are
        /// stored as the card's bits: true lets directory access, create and delete, and
        /// configuration changes go without the master key.
        /// </summary>
        public MifareDesfireResponseCode ChangeKeySettings(KeySettings changeKey, bool changeKeyEnabled, bool keyRequiredForDirectoryAccessOperations, bool keyRequiredForCreateAndDeleteOperations, bool configurationChangeable)
        {
            var status = CheckManage(null, 0);
            return status != MifareDesfireResponseCode.Success ? status : Card.SelectedLevel.ChangeKeySettings(changeKey, changeKeyEnabled, keyRequiredForDirectoryAccessOperations, keyRequiredForCreateAndDeleteOperations, configurationChangeable);
        }

        /// <summary>
        /// Random ID and disabled formatting cannot be switched off again.
        /// </summary>
        public MifareDesfireResponseCode SetConfiguration(bool disableFormatting, bool enableRandomId)
        {
            var status = CheckManage(true, 0);
            if (status == MifareDesfireResponseCode.Success)
            {
                Card.IsFormattingDisabled |= disableFormatting;
                Card.IsRandomIdEnabled |= enableRandomId;
            }

            return status;
        }

        public MifareDesfireResponseCode FormatCard()
        {
            var status = CheckManage(true, 0);
            if (status == MifareDesfireResponseCode.Success)
            {
                if (Card.IsFormattingDisabled)
                {
                    return MifareDesfireResponseCode.PermissionDenied;
                }

                Card.Applications.Clear();
            }

            return status;
        }

        /// <summary>
        /// In this stub, dfName is only length-checked, and supportsIsoFileIds and isoFileId are
        /// dropped. A DESFire EV1 card stores an application's ISO file ID and DF name and lets the
        /// application be selected by them.
        /// </summary>
        public MifareDesfireResponseCode CreateApplication(int applicationId, KeySettings changeKey, bool changeKeyEnabled, bool freeDirectoryAccess, bool freeCreateDelete, bool configurationChangeable, int numberOfKeys, bool supportsIsoFileIds, EncryptionMethod keyType, int isoFileId, byte[] dfName)
        {
            var status = CheckManage(true, SimulatedDesfireApplication.FreeCreateDelete);
            if (status != MifareDesfireResponseCode.Success)
            {
                return status;
            }

            if (applicationId <= 0 || applicationId > 0xFFFFFF || numberOfKeys < 1 || numberOfKeys > 14 || dfName?.Length > 16)
            {
                return MifareDesfireResponseCode.ParameterError;
            }

            if (Card.Applications.ContainsKey(applicationId))
            {
                return MifareDesfireResponseCode.DuplicateError;
            }

            var application = new SimulatedDesfireApplication(keyType, numberOfKeys);
            application.ChangeKeySettings(changeKey, changeKeyEnabled, freeDirectoryAccess, freeCreateDelete, configurationChangeable);
            Card.Applications[applicationId] = application;
            return MifareDesfireResponseCode.Success;
        }

        /// <summary>
        /// Allowed from any level while the card level's create and delete are free, with the card
        /// master key, or with the master key of the selected application itself.
        /// </summary>
        public MifareDesfireResponseCode DeleteApplication(int applicationId)
        {
            var card = Card;
            if (!CardLevelAllows(card, SimulatedDesfireApplication.FreeCreateDelete) && !(card.SelectedApplication == applicationId && card.AuthenticatedKey == 0))
            {
                return MifareDesfireResponseCode.AuthenticationError;
            }

            return card.Applications.Remove(applicationId) ? MifareDesfireResponseCode.Success : MifareDesfireResponseCode.ApplicationNotFound;
        }

        /// <summary>
        /// The change access right and isoFileId are not kept in this stub. A DESFire card stores
        /// the change right in the file settings, where it governs who may change those settings.
        /// </summary>
        public MifareDesfireResponseCode CreateStandardDataFile(byte fileNo, CommunicationMode mode, FileAccessRights read, FileAccessRights write, FileAccessRights readWrite, FileAccessRights change, int size, int isoFileId) =>
            CreateFile(fileNo, size > 0, new SimulatedDesfireFile(SimulatedDesfireFileType.StandardData, read, write, readWrite) { Data = new byte[size] });

        public MifareDesfireResponseCode CreateBackupDataFile(byte fileNo, CommunicationMode mode, FileAccessRights read, FileAccessRights write, FileAccessRights readWrite, FileAccessRights change, int size, int isoFileId) =>
            CreateFile(fileNo, size > 0, new SimulatedDesfireFile(SimulatedDesfireFileType.BackupData, read, write, readWrite) { Data = new byte[size] });

        /// <summary>
        /// In this stub, the value file keeps only its initial value: the limits,
        /// limitedCreditEnabled and getValueFree are checked once or dropped. A DESFire card keeps
        /// them and applies the limits to every credit and debit.
        /// </summary>
        public MifareDesfireResponseCode CreateValueFile(byte fileNo, CommunicationMode mode, FileAccessRights read, FileAccessRights write, FileAccessRights readWrite, FileAccessRights change, int lowerLimit, int upperLimit, int initialValue, bool limitedCreditEnabled, bool getValueFree, int isoFileId) =>
            CreateFile(fileNo, lowerLimit <= initialValue && initialValue <= upperLimit, new SimulatedDesfireFile(SimulatedDesfireFileType.Value, read, write, readWrite) { Value = initialValue });

        public MifareDesfireResponseCode CreateLinearRecordFile(byte fileNo, CommunicationMode mode, FileAccessRights read, FileAccessRights write, FileAccessRights readWrite, FileAccessRights change, int recordSize, int maximumNumberOfRecords, int isoFileId) =>
            CreateFile(fileNo, recordSize > 0 && maximumNumberOfRecords > 0, new SimulatedDesfireFile(SimulatedDesfireFileType.LinearRecord, read, write, readWrite) { RecordSize = recordSize, MaximumNumberOfRecords = maximumNumberOfRecords });

        public MifareDesfireResponseCode CreateCyclicRecordFile(byte fileNo, CommunicationMode mode, FileAccessRights read, FileAccessRights write, FileAccessRights readWrite, FileAccessRights change, int recordSize, int maximumNumberOfRecords, int isoFileId) =>
            CreateFile(fileNo, recordSize > 0 && maximumNumberOfRecords > 1, new SimulatedDesfireFile(SimulatedDesfireFileType.CyclicRecord, read, write, readWrite) { RecordSize = recordSize, MaximumNumberOfRecords = maximumNumberOfRecords });

        private MifareDesfireResponseCode CreateFile(byte fileNo, bool validSizes, SimulatedDesfireFile file)
        {
            var status = CheckManage(false, SimulatedDesfireApplication.FreeCreateDelete);
            if (status != MifareDesfireResponseCode.Success)
            {
                return status;
            }

            var files = Card.SelectedLevel.Files;
            if (fileNo > 31 || !validSizes)
            {
                return MifareDesfireResponseCode.ParameterError;
            }

            if (files.ContainsKey(fileNo))
            {
                return MifareDesfireResponseCode.DuplicateError;
            }

            files[fileNo] = file;
            return MifareDesfireResponseCode.Success;
        }

        /// <summary>
        /// Length 0 reads to the end of the file. A backup file reads its committed data.
        /// </summary>
        public Response<byte[]> ReadData(byte fileNo, int offset, int length, CommunicationMode mode, FileAccessRights readAccess)
        {
            var (status, file) = GetFile(fileNo, true, SimulatedDesfireFileType.StandardData, SimulatedDesfireFileType.BackupData);
            if (status != MifareDesfireResponseCode.Success)
            {
                return new Response<byte[]>(status);
            }

            length = length == 0 ? file.Data.Length - offset : length;
            return offset < 0 || length < 0 || offset + length > file.Data.Length
                ? new Response<byte[]>(MifareDesfireResponseCode.BoundaryError)
                : new Response<byte[]>(status, file.Data.Skip(offset).Take(length).ToArray());
        }

        /// <summary>
        /// A backup file keeps the write until CommitTransaction.
        /// </summary>
        public MifareDesfireResponseCode WriteData(byte fileNo, int offset, byte[] data, CommunicationMode mode)
        {
            var (status, file) = GetFile(fileNo, false, SimulatedDesfireFileType.StandardData, SimulatedDesfireFileType.BackupData);
            if (status != MifareDesfireResponseCode.Success)
            {
                return status;
            }

            if (offset < 0 || offset + data.Length > file.Data.Length)
            {
                return MifareDesfireResponseCode.BoundaryError;
            }

            var target = file.Type == SimulatedDesfireFileType.BackupData ? file.PendingData = file.PendingData ?? file.Data.ToArray() : file.Data;
            Array.Copy(data, 0, target, offset, data.Length);
            return status;
        }

        /// <summary>
        /// The record is kept until CommitTransaction; a full linear file takes no more records.
        /// </summary>
        public MifareDesfireResponseCode WriteRecord(byte fileNo, int offset, int length, byte[] data, CommunicationMode mode)
        {
            var (status, file) = GetFile(fileNo, false, SimulatedDesfireFileType.LinearRecord, SimulatedDesfireFileType.CyclicRecord);
            if (status != MifareDesfireResponseCode.Success)
            {
                return status;
            }

            if (data.Length != length)
            {
                return MifareDesfireResponseCode.LengthError;
            }

            if (offset < 0 || offset + length > file.RecordSize
                || (file.Type == SimulatedDesfireFileType.LinearRecord && file.Records.Count + file.PendingRecords.Count >= file.MaximumNumberOfRecords))
            {
                return MifareDesfireResponseCode.BoundaryError;
            }

            var record = new byte[file.RecordSize];
            Array.Copy(data, 0, record, offset, length);
            file.PendingRecords.Add(record);
            return status;
        }

        public MifareDesfireResponseCode CommitTransaction()
        {
            foreach (var file in Card.SelectedLevel.Files.Values)
            {
                file.Commit();
            }

            return MifareDesfireResponseCode.Success;
        }

        /// <summary>
        /// Whether the selected level may be managed: it must be the card level (true), an
        /// application (false) or either (null), and the level's master key must be authenticated
        /// unless the level's key settings set freeBit.
        /// </summary>
        private MifareDesfireResponseCode CheckManage(bool? cardLevel, byte freeBit)
        {
            var card = Card;
            if (cardLevel != null && cardLevel != (card.SelectedApplication == 0))
            {
                return MifareDesfireResponseCode.PermissionDenied;
            }

            return (card.SelectedLevel.KeySettings & freeBit) != 0 || card.AuthenticatedKey == 0
                ? MifareDesfireResponseCode.Success
                : MifareDesfireResponseCode.AuthenticationError;
        }

        /// <summary>
        /// A file of one of the given types in the selected application, with free access or the
        /// authenticated key for reading (read or read-write right) or writing (write or read-write).
        /// </summary>
        private (MifareDesfireResponseCode, SimulatedDesfireFile) GetFile(byte fileNo, bool read, params SimulatedDesfireFileType[] types)
        {
            var card = Card;
            if (!card.SelectedLevel.Files.TryGetValue(fileNo, out var file) || !types.Contains(file.Type))
            {
                return (MifareDesfireResponseCode.FileNotFound, null);
            }

            var rights = new[] { read ? file.ReadAccess : file.WriteAccess, file.ReadWriteAccess };
            return rights.Any(right => right == FileAccessRights.Free || (int)right == card.AuthenticatedKey)
                ? (MifareDesfireResponseCode.Success, file)
                : (MifareDesfireResponseCode.PermissionDenied, null);
        }
    }
}
