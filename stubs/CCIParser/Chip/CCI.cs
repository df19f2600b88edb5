// Stand-in for the card layout model ("CCI") of the outside CCIParser library that no registry
// serves.
using System.Collections.Generic;
using System.Linq;
using CCIParser.Chip.Classic;
using CCIParser.Chip.Desfire;
using CCIParser.Chip.IClass;
using CCIParser.Chip.ProxCard;
using CCIParser.Chip.UhfGen2;

namespace CCIParser.Chip
{
    public interface IEncodingInstructions
    {
    }

    public class CCI
    {
        public IEncodingInstructions EncodingInstructions { get; set; }
        public ByteOrder CardSerialNumberOrder { get; set; }

        public IEnumerable<string> Errors()
        {
            if (EncodingInstructions == null)
            {
                yield return "The CCI holds no encoding instructions.";
            }
        }

        /// <summary>
        /// DESFire read instructions, and the card-number format of a Prox or iCLASS card.
        /// </summary>
        public bool HasReadInstructions()
        {
            switch (EncodingInstructions)
            {
                case MifareDesfireInstructions desfire:
                    return desfire.Applications.Any(application => application.Files.Values.Any(file => file.ReadInstructions.Any()));
                case ProxCardInstructions prox:
                    return prox.CardNumberFormat != null;
                case IClassInstructions iClass:
                    return iClass.CardNumberFormat != null;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Sectors, MAD or MagnaCarta data, applications, pages, an EPC or UHF files.
        /// </summary>
        public bool HasWriteInstructions()
        {
            switch (EncodingInstructions)
            {
                case MifareClassicPlusInstructions classicPlus:
                    return classicPlus.Sectors.Any() || classicPlus.Mad?.MadSectors.Any() == true
                        || (classicPlus as MifareClassicInstructions)?.MagnaCartaData != null;
                case MifareDesfireInstructions desfire:
                    return desfire.Applications.Any();
                case IClassInstructions iClass:
                    return iClass.Pages.Any();
                case UhfGen2Instructions uhf:
                    return uhf.ElectronicProductCode.Any() || uhf.Files.Any();
                default:
                    return false;
            }
        }
    }

    public enum ByteOrder
    {
        LittleEndian,
        BigEndian
    }

    public enum CommunicationMode
    {
        Plain,
        MAC,
        Encrypted
    }

    /// <summary>
    /// Which key may write a block group. B2 is its own value, which GetWriteKeyName never returns.
    /// </summary>
    public enum SectorKeyName
    {
        None,
        A,
        B,
        AB,
        B2
    }

    public class Hitag2Instructions : IEncodingInstructions
    {
    }

    public enum InputFormat
    {
        Decimal,
        Hexadecimal
    }

    public enum DataFormat
    {
        Empty,
        Ascii,
        AsciiBitmap,
        AsciiHexText,
        Hid37Bit,
        Hid40BitWiegand,
        Iso26BitWiegand,
        Pcd,
        PcdNoSix,
        PcdNoFivePacked,
        PackedBCD,
        Binary,
        BCDPreceededByLength,
        Hid35BitCorporate1000,
        Hid36Bit,
        HidCorporate1000_48,
        HexToDecimalText,
        HexTextString,
        Custom
    }
}
