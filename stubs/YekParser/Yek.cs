// Stand-in for the key file model of the outside YekParser library that no registry serves.
namespace YekParser
{
    /// <summary>
    /// One entry per MIFARE Classic sector, indexed by sector number.
    /// </summary>
    public class Yek
    {
        public YekSector[] Sectors { get; set; }
    }

    /// <summary>
    /// AccessBits are the trailer's three access bytes (bytes 6 to 8).
    /// </summary>
    public class YekSector
    {
        public byte[] KeyA { get; set; }
        public byte[] KeyB { get; set; }
        public byte[] AccessBits { get; set; }
    }
}
