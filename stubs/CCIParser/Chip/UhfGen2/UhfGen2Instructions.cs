// Stand-in for the UHF Gen2 layout model of the outside CCIParser library that no registry serves.
using System.Collections.Generic;
using CCIParser.Data;

namespace CCIParser.Chip.UhfGen2
{
    public enum ReadAccess
    {
        Accessible,
        NotAccessible,
        PermanentlyAccessible,
        PermanentlyNotAccessible
    }

    /// <summary>
    /// File 0 is the user memory bank.
    /// </summary>
    public class UhfGen2Instructions : IEncodingInstructions
    {
        public byte[] AccessPassword { get; set; }
        public byte[] KillPassword { get; set; }
        public DataElementCollection ElectronicProductCode { get; } = new DataElementCollection();
        public IDictionary<int, UhfGen2File> Files { get; } = new Dictionary<int, UhfGen2File>();
        public bool ApplyBankSettings { get; set; }
        public ReadAccess KillPasswordAccess { get; set; }
        public ReadAccess AccessPasswordAccess { get; set; }
        public ReadAccess EpcAccess { get; set; }
        public ReadAccess TidAccess { get; set; }
        public ReadAccess UserMemoryAccess { get; set; }
    }

    public class UhfGen2File
    {
        public DataElementCollection DataElements { get; } = new DataElementCollection();
    }
}
