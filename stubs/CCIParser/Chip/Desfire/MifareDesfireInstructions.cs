// Stand-in for the MIFARE DESFire layout model of the outside CCIParser library that no registry
// serves.
using System.Collections.Generic;
using System.Text;
using CCIParser.Chip.MagnaCarta;
using CCIParser.Data;
using ChipEncoding.Cards.MifareDesfire;

namespace CCIParser.Chip.Desfire
{
    public enum EncryptionType
    {
        DES,
        ISO,
        AES
    }

    public enum KeyDiversificationType
    {
        None,
        AES,
        AES_CMAC
    }

    public enum KeyDiversificationInputType
    {
        StaticData,
        CardSerialNumber,
        CurrentApplication
    }

    /// <summary>
    /// Key numbers 0 to 13, then free access and no access, as DESFire encodes them.
    /// </summary>
    public enum DesfireFileAccess
    {
        Key0, Key1, Key2, Key3, Key4, Key5, Key6, Key7, Key8, Key9, Key10, Key11, Key12, Key13,
        Free,
        Never
    }

    public enum FileType
    {
        StandardDataFile,
        BackupDataFile,
        ValueFile,
        LinearRecordsDataFile,
        CyclicRecordsDataFile
    }

    public enum ApplicationOverwriteMode
    {
        ReplaceIfExists,
        AddIfNotExists,
        ReplaceContents
    }

    public class MifareDesfireInstructions : IEncodingInstructions
    {
        public IList<DesfireApplication> Applications { get; } = new List<DesfireApplication>();
        public PiccConfiguration PiccConfiguration { get; set; } = new PiccConfiguration();
        public bool ApplyCardSettings { get; set; }
        public IList<DesfireKey> ResetKeys { get; } = new List<DesfireKey>();
    }

    public class PiccConfiguration
    {
        public DesfireKey MagnaCartaTransportKey { get; set; }
        public DesfireKey CardMasterKey { get; set; }
        public bool KeyChangeable { get; set; }
        public bool KeyRequiredForDirectoryAccess { get; set; }
        public bool KeyRequiredForCreateDelete { get; set; }
        public bool ConfigurationChangeable { get; set; }
        public bool IsRandomCardIDEnabled { get; set; }
        public bool IsCardFormattingDisabled { get; set; }
    }

    public class DesfireKey
    {
        public EncryptionType Type { get; set; }
        public byte Version { get; set; }
        public KeyDiversificationType Diversification { get; set; }
        public IList<DiversificationInput> DiversificationInput { get; } = new List<DiversificationInput>();
        public DataElementCollection KeyValue { get; } = new DataElementCollection();
        public ByteOrder ByteOrder { get; set; } = ByteOrder.BigEndian;
    }

    public class DiversificationInput
    {
        public KeyDiversificationInputType Type { get; set; }

        /// <summary>
        /// Hex, used by StaticData inputs.
        /// </summary>
        public string StaticData { get; set; }
    }

    public class DesfireApplication
    {
        public MM10 MM10Data { get; set; }

        /// <summary>
        /// Three bytes in hex, for example "F51230".
        /// </summary>
        public string ApplicationID { get; set; }

        public IDictionary<int, DesfireFile> Files { get; } = new Dictionary<int, DesfireFile>();
        public IDictionary<int, DesfireKey> Keys { get; } = new Dictionary<int, DesfireKey>();
        public ApplicationOverwriteMode OverwriteMode { get; set; }
        public int NumberOfKeys { get; set; }
        public bool SupportsISOFileIDs { get; set; }
        public EncryptionType KeyType { get; set; }
        public int IsoFileID { get; set; }
        public string DfName { get; set; }
        public MifareDesfire.KeySettings ChangeKey { get; set; }
        public bool ApplicationKeyChangeable { get; set; }
        public bool KeyRequiredForDirectoryAccess { get; set; }
        public bool KeyRequiredForCreateDelete { get; set; }
        public bool KeySettingsChangeable { get; set; }
    }

    public class DesfireFile
    {
        public FileType Type { get; set; }
        public CommunicationMode FileCommMode { get; set; }
        public DesfireFileAccess ReadAccess { get; set; }
        public DesfireFileAccess WriteAccess { get; set; }
        public DesfireFileAccess ReadWriteAccess { get; set; }
        public DesfireFileAccess ChangeAccessRights { get; set; }
        public int SizeInBytes { get; set; }
        public int IsoFileID { get; set; }
        public DataElementCollection DataElements { get; } = new DataElementCollection();
        public int LowerLimit { get; set; }
        public int UpperLimit { get; set; }
        public bool IsLimitedCreditEnabled { get; set; }
        public bool IsGetValueFree { get; set; }
        public int RecordSize { get; set; }
        public int MaximumNumberOfRecords { get; set; }
        public IList<DesfireRecord> Records { get; } = new List<DesfireRecord>();
        public IList<ReadInstruction> ReadInstructions { get; } = new List<ReadInstruction>();
    }

    public class DesfireRecord
    {
        public DataElementCollection DataElements { get; } = new DataElementCollection();
    }

    /// <summary>
    /// Reads Length bytes at Offset of a file and renders them as Name.
    /// </summary>
    public class ReadInstruction
    {
        public string Name { get; set; }
        public int Offset { get; set; }
        public int Length { get; set; }
        public InputFormat InputFormat { get; set; }
        public DataFormat Format { get; set; }
        public ByteOrder ByteOrder { get; set; }
        public Encoding Encoding { get; set; } = Encoding.ASCII;
        public string DateFormat { get; set; }
    }
}
