// Stand-in for the iCLASS layout model of the outside CCIParser library that no registry serves.
using System.Collections.Generic;
using CCIParser.Data;

namespace CCIParser.Chip.IClass
{
    public enum IClassCardLayout
    {
        SingleApplication,
        SingleApplicationPersonalizationMode,
        HighSecurityMode,
        HighSecurityModeAdvanced
    }

    public enum IClassDataEncryption
    {
        None,
        Encrypted3DES,
        EncryptedAES
    }

    public class IClassInstructions : IEncodingInstructions
    {
        public CardNumberFormat CardNumberFormat { get; set; }
        public IDictionary<int, IClassPage> Pages { get; } = new Dictionary<int, IClassPage>();
        public IClassCardLayout CardLayout { get; set; }
    }

    public class IClassPage
    {
        public IClassApplication Application1 { get; set; }
        public IClassApplication Application2 { get; set; }
        public int Application1Size { get; set; }
        public byte ReadOnlyBlocks { get; set; }
        public bool MakeConfigurationReadOnly { get; set; }
        public bool DisableKeyUpdates { get; set; }
    }

    /// <summary>
    /// BlockDataEncryption holds one entry per block of the application.
    /// </summary>
    public class IClassApplication
    {
        public byte[] Key { get; set; }
        public DataElementCollection DataElements { get; } = new DataElementCollection();
        public IList<IClassDataEncryption> BlockDataEncryption { get; } = new List<IClassDataEncryption>();
    }
}
