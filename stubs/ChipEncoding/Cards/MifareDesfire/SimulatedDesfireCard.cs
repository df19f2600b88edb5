// Stand-in for a MIFARE DESFire card, a device, which is not rebuilt: the card's state, which
// MifareDesfire applies the chip's rules to.
using System.Collections.Generic;
using System.Linq;
using ChipEncoding.CardReaders;
using static ChipEncoding.Cards.MifareDesfire.MifareDesfire;

namespace ChipEncoding.Cards.MifareDesfire
{
    /// <summary>
    /// A factory card has the 3DES card master key of 16 zero bytes, all key settings open, no
    /// applications, and random ID and disabled formatting off.
    /// </summary>
    public class SimulatedDesfireCard : SimulatedCard
    {
        /// <summary>
        /// The card level: its one key is the card master key.
        /// </summary>
        public SimulatedDesfireApplication Picc { get; } = new SimulatedDesfireApplication(EncryptionMethod.DES, 1);
        public Dictionary<int, SimulatedDesfireApplication> Applications { get; } = new Dictionary<int, SimulatedDesfireApplication>();
        public bool IsRandomIdEnabled { get; set; }
        public bool IsFormattingDisabled { get; set; }

        internal int SelectedApplication { get; private set; }
        internal int? AuthenticatedKey { get; set; }
        internal SimulatedDesfireApplication SelectedLevel => SelectedApplication == 0 ? Picc : Applications[SelectedApplication];

        public SimulatedDesfireCard(byte[] uid) : base(uid)
        {
        }

        internal void Select(int applicationId)
        {
            SelectedApplication = applicationId;
            AuthenticatedKey = null;
        }

        protected internal override void EndSession()
        {
            Select(0);
        }

        /// <summary>
        /// Key 0 is changed with key 0 while the key settings allow it; another key with the key the
        /// change-key setting names (the key itself for 0xE, none for 0xF). A key other than the
        /// authenticated one needs its current value as oldKey. Changing the authenticated key ends
        /// the authentication.
        /// </summary>
        internal MifareDesfireResponseCode ChangeKey(byte keyNumber, EncryptionMethod keyType, byte[] newKey, byte[] oldKey, byte? keyVersion)
        {
            var level = SelectedLevel;
            if (keyNumber >= level.Keys.Length)
            {
                return MifareDesfireResponseCode.NoSuchKey;
            }

            var changeKey = level.KeySettings >> 4;
            var requiredKey = keyNumber == 0 ? 0 : changeKey == 0xE ? keyNumber : changeKey;
            if ((keyNumber == 0 && (level.KeySettings & SimulatedDesfireApplication.MasterKeyChangeable) == 0) || requiredKey == 0xF)
            {
                return MifareDesfireResponseCode.PermissionDenied;
            }

            if (AuthenticatedKey != requiredKey)
            {
                return MifareDesfireResponseCode.AuthenticationError;
            }

            if (AuthenticatedKey != keyNumber && !level.Keys[keyNumber].Value.SequenceEqual(oldKey))
            {
                return MifareDesfireResponseCode.IntegrityError;
            }

            if (!SimulatedDesfireKey.KeyLengths(keyType).Contains(newKey.Length))
            {
                return MifareDesfireResponseCode.LengthError;
            }

            level.Keys[keyNumber] = new SimulatedDesfireKey(keyType, newKey, keyVersion ?? 0);
            if (AuthenticatedKey == keyNumber)
            {
                AuthenticatedKey = null;
            }

            return MifareDesfireResponseCode.Success;
        }
    }

    public class SimulatedDesfireKey
    {
        public EncryptionMethod Type { get; }
        public byte[] Value { get; }
        public byte Version { get; }

        public SimulatedDesfireKey(EncryptionMethod type, byte[] value, byte version = 0)
        {
            Type = type;
            Value = value;
            Version = version;
        }

        /// <summary>
        /// DES keys are single (8 bytes) or double (16), ISO keys 3K3DES (24), AES keys 16.
        /// </summary>
        internal static int[] KeyLengths(EncryptionMethod type) =>
            type == EncryptionMethod.ISO ? new[] { 24 } : type == EncryptionMethod.DES ? new[] { 8, 16 } : new[] { 16 };
    }

    /// <summary>
    /// The card level or an application: its keys, starting as zeros of the key type, and its key
    /// settings byte (change key in the high nibble, then the four flags below).
    /// </summary>
    public class SimulatedDesfireApplication
    {
        public const byte MasterKeyChangeable = 0x01;
        public const byte FreeDirectoryAccess = 0x02;
        public const byte FreeCreateDelete = 0x04;
        public const byte ConfigurationChangeable = 0x08;

        public EncryptionMethod KeyType { get; }
        public SimulatedDesfireKey[] Keys { get; }
        public byte KeySettings { get; private set; } = 0x0F;
        public Dictionary<byte, SimulatedDesfireFile> Files { get; } = new Dictionary<byte, SimulatedDesfireFile>();

        public SimulatedDesfireApplication(EncryptionMethod keyType, int numberOfKeys)
        {
            KeyType = keyType;
            Keys = Enumerable.Range(0, numberOfKeys).Select(_ => new SimulatedDesfireKey(keyType, new byte[SimulatedDesfireKey.KeyLengths(keyType).Last()])).ToArray();
        }

        internal MifareDesfireResponseCode ChangeKeySettings(KeySettings changeKey, bool changeKeyEnabled, bool freeDirectoryAccess, bool freeCreateDelete, bool configurationChangeable)
        {
            if ((KeySettings & ConfigurationChangeable) == 0)
            {
                return MifareDesfireResponseCode.PermissionDenied;
            }

            KeySettings = (byte)((int)changeKey << 4
                | (changeKeyEnabled ? MasterKeyChangeable : 0)
                | (freeDirectoryAccess ? FreeDirectoryAccess : 0)
                | (freeCreateDelete ? FreeCreateDelete : 0)
                | (configurationChangeable ? ConfigurationChangeable : 0));
            return MifareDesfireResponseCode.Success;
        }
    }

    public enum SimulatedDesfireFileType
    {
        StandardData,
        BackupData,
        Value,
        LinearRecord,
        CyclicRecord
    }

    /// <summary>
    /// A data file (Data), a value file (Value) or a record file (Records). Backup
    /// data and records wait for a commit.
    /// </summary>
    public class SimulatedDesfireFile
    {
        public SimulatedDesfireFileType Type { get; }
        public FileAccessRights ReadAccess { get; }
        public FileAccessRights WriteAccess { get; }
        public FileAccessRights ReadWriteAccess { get; }
        public byte[] Data { get; set; }
        public int Value { get; set; }
        public int RecordSize { get; set; }
        public int MaximumNumberOfRecords { get; set; }
        public List<byte[]> Records { get; } = new List<byte[]>();

        internal byte[] PendingData { get; set; }
        internal List<byte[]> PendingRecords { get; } = new List<byte[]>();

        public SimulatedDesfireFile(SimulatedDesfireFileType type, FileAccessRights readAccess, FileAccessRights writeAccess, FileAccessRights readWriteAccess)
        {
            Type = type;
            ReadAccess = readAccess;
            WriteAccess = writeAccess;
            ReadWriteAccess = readWriteAccess;
        }

        /// <summary>
        /// A cyclic file drops its oldest records beyond its maximum.
        /// </summary>
        internal void Commit()
        {
            Data = PendingData ?? Data;
            PendingData = null;
            Records.AddRange(PendingRecords);
            PendingRecords.Clear();
            Records.RemoveRange(0, System.Math.Max(0, Records.Count - MaximumNumberOfRecords));
        }
    }
}
