// Stand-in for the MIFARE Plus layout model of the outside CCIParser library that no registry serves.
using CCIParser.Chip.Classic;

namespace CCIParser.Chip.Plus
{
    /// <summary>
    /// The four special keys are 16-byte AES keys in hex.
    /// </summary>
    public class MifarePlusInstructions : MifareClassicPlusInstructions, IEncodingInstructions
    {
        public string MasterKey { get; set; }
        public string ConfigurationKey { get; set; }
        public string Level2SwitchKey { get; set; }
        public string Level3SwitchKey { get; set; }
        public bool ApplyCardSettings { get; set; }
    }
}
