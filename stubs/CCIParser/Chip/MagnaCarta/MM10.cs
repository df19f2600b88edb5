// Stand-in for the MagnaCarta mapping model (MM10) of the outside CCIParser library that no registry
// serves.
using System.Collections.Generic;

namespace CCIParser.Chip.MagnaCarta
{
    public class MM10
    {
        public IList<MM10Mapping> Mappings { get; } = new List<MM10Mapping>();
    }

    /// <summary>
    /// A field takes the named database field when one is given, the constant otherwise.
    /// </summary>
    public class MM10Mapping
    {
        public string ConstantData { get; set; }
        public string DatabaseFieldName { get; set; }
        public MM10Field MM10Field { get; set; }
    }

    public enum MM10Field
    {
        Usergroup,
        CostAccount,
        CardNumber,
        ValidStart,
        ValidEnd,
        PersonIdCode,
        Name,
        Surname,
        Phone,
        Pin,
        AccountBalance,
        Address,
        Country,
        SecondName,
        Gender,
        CardExtra1,
        ExternalCardNumber,
        MobNr,
        CardholderExtra1,
        CardholderExtra2,
        CardholderExtra3,
        Postcode,
        City
    }
}
