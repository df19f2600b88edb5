// Stand-in for ChipEncoding.Cards.MifareDesfire.MifareDesfire, the MIFARE DESFire command set of the
// outside ChipEncoding library that no registry serves.
using System;
using ChipEncoding.CardReaders;

namespace ChipEncoding.Cards.MifareDesfire
{
    public enum MifareDesfireResponseCode : uint
    {
        Success,
        PermissionDenied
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

        public enum CommunicationMode
        {
            Plain,
            MAC,
            Encrypted
        }

        /// <summary>
        /// Key numbers 0 to 13, then free access and no access, as DESFire encodes them.
        /// </summary>
        public enum FileAccessRights
        {
            Free = 0xE,
            Never = 0xF
        }

        public class Response<T>
        {
            public MifareDesfireResponseCode Status { get; }
            public T Data { get; }
        }

        public class CardVersion
        {
            public byte[] CardSerialNumber { get; }
        }

        public class KeySettingsInfo
        {
            public bool IsMasterKeyChangeable { get; }
            public bool AreKeySettingsChangeable { get; }
        }

        public MifareDesfire(IMifareDesfireCardReader reader)
        {
        }

        public MifareDesfireResponseCode SelectCardLevel() => throw NotYet();
        public MifareDesfireResponseCode SelectApplication(int applicationId) => throw NotYet();
        public Response<int[]> GetApplicationIDs() => throw NotYet();
        public Response<CardVersion> GetCardVersion() => throw NotYet();
        public Response<byte[]> GetCardUID() => throw NotYet();
        public Response<KeySettingsInfo> GetKeySettings() => throw NotYet();
        public Response<byte[]> GetFileIDs() => throw NotYet();
        public Response<byte[]> ReadData(byte fileNo, int offset, int length, CommunicationMode mode, FileAccessRights readAccess) => throw NotYet();
        public MifareDesfireResponseCode AuthenticateAES(byte keyNumber, byte[] key) => throw NotYet();
        public MifareDesfireResponseCode AuthenticateISO(byte keyNumber, byte[] key) => throw NotYet();
        public MifareDesfireResponseCode Authenticate3DES(byte keyNumber, byte[] key) => throw NotYet();
        public MifareDesfireResponseCode ChangeCardMasterKey(EncryptionMethod keyType, byte[] newKey, byte[] currentKey, byte? keyVersion) => throw NotYet();
        public MifareDesfireResponseCode ChangeCardKeySettings(bool keyChangeable, bool freeDirectoryAccess, bool freeCreateDelete, bool configurationChangeable) => throw NotYet();
        public MifareDesfireResponseCode SetConfiguration(bool disableFormatting, bool enableRandomId) => throw NotYet();
        public MifareDesfireResponseCode FormatCard() => throw NotYet();
        public MifareDesfireResponseCode ChangeKeySettings(KeySettings changeKey, bool changeKeyEnabled, bool keyRequiredForDirectoryAccessOperations, bool keyRequiredForCreateAndDeleteOperations, bool configurationChangeable) => throw NotYet();
        public MifareDesfireResponseCode DeleteApplication(int applicationId) => throw NotYet();
        public MifareDesfireResponseCode CreateApplication(int applicationId, KeySettings changeKey, bool changeKeyEnabled, bool freeDirectoryAccess, bool freeCreateDelete, bool configurationChangeable, int numberOfKeys, bool supportsIsoFileIds, EncryptionMethod keyType, int isoFileId, byte[] dfName) => throw NotYet();
        public MifareDesfireResponseCode ChangeKey(byte keyNumber, byte[] newKey, byte[] oldKey, KeySettings changeKeySettings, byte? keyVersion) => throw NotYet();
        public MifareDesfireResponseCode CreateStandardDataFile(byte fileNo, CommunicationMode mode, FileAccessRights read, FileAccessRights write, FileAccessRights readWrite, FileAccessRights change, int size, int isoFileId) => throw NotYet();
        public MifareDesfireResponseCode CreateBackupDataFile(byte fileNo, CommunicationMode mode, FileAccessRights read, FileAccessRights write, FileAccessRights readWrite, FileAccessRights change, int size, int isoFileId) => throw NotYet();
        public MifareDesfireResponseCode CreateValueFile(byte fileNo, CommunicationMode mode, FileAccessRights read, FileAccessRights write, FileAccessRights readWrite, FileAccessRights change, int lowerLimit, int upperLimit, int initialValue, bool limitedCreditEnabled, bool getValueFree, int isoFileId) => throw NotYet();
        public MifareDesfireResponseCode CreateLinearRecordFile(byte fileNo, CommunicationMode mode, FileAccessRights read, FileAccessRights write, FileAccessRights readWrite, FileAccessRights change, int recordSize, int maximumNumberOfRecords, int isoFileId) => throw NotYet();
        public MifareDesfireResponseCode CreateCyclicRecordFile(byte fileNo, CommunicationMode mode, FileAccessRights read, FileAccessRights write, FileAccessRights readWrite, FileAccessRights change, int recordSize, int maximumNumberOfRecords, int isoFileId) => throw NotYet();
        public MifareDesfireResponseCode WriteData(byte fileNo, int offset, byte[] data, CommunicationMode mode) => throw NotYet();
        public MifareDesfireResponseCode WriteRecord(byte fileNo, int offset, int length, byte[] data, CommunicationMode mode) => throw NotYet();
        public MifareDesfireResponseCode CommitTransaction() => throw NotYet();

        private static Exception NotYet() => new NotImplementedException("Filled by issue 4 (MIFARE DESFire).");
    }
}
