/*
 * Builds the extended data record from an MM10's mappings. Each mapping yields a value, either its
 * constant data or, when a database field name is set, that field's value from the Main context.
 * The value is passed to the setter stored for its MM10Field in a static table; fields with no
 * entry are ignored, and lookups that fail are reported and skipped.
 */
using CCIParser.Chip.MagnaCarta;
using CCIParser.Data;
using System;
using System.Collections.Generic;
using CardEncoding.MagnaCarta;
using System.Globalization;

namespace CardEncoding.MagnaCarta
{
    public static class MagnaCartaHelper
    {
        /// <summary>
        /// Lowercases the value using the current culture and maps "v" to "f": "V" gives "f", "M"
        /// gives "m".
        /// </summary>
        private static string GetGender(string value)
        {
            var result = value.ToLower();
            switch (result)
            {
                case "v":
                    return "f";
                default:
                    return result;
            }
        }

        public static Fpm.MM_DATA_EXT GetExtendedMagnaCartaData(MM10 mm10Data, IDataContext dataContext, Action<string>? warningDelegate = null)
        {
            // Version, IdType and IdValue have no setter below, so these values stay; anything
            // unmapped keeps its zero or zero-filled default.
            var result = new Fpm.MM_DATA_EXT()
            {
                Version = 0,
                IdType = 0,
                IdValue = ""
            };

            foreach (var mapping in mm10Data.Mappings)
            {
                string? value = mapping.ConstantData;
                // A database field overrides the constant; without one, ConstantData is used,
                // which may be null.
                if (!string.IsNullOrEmpty(mapping.DatabaseFieldName))
                {
                    try
                    {
                        value = dataContext.GetValue(CCIParser.Data.Context.Main, mapping.DatabaseFieldName);
                    }
                    catch (KeyNotFoundException)
                    {
                        warningDelegate?.Invoke($"Variable data field '{mapping.DatabaseFieldName}', mapped to MM10 field '{mapping.MM10Field}', could not be found!");
                        // Skips the setter, so the field keeps whatever an earlier mapping or the
                        // default left in it.
                        continue;
                    }
                }

                // If two mappings name the same field, the later one wins.
                if (_extendedDataSetters.ContainsKey(mapping.MM10Field))
                    _extendedDataSetters[mapping.MM10Field](result, value);
            }

            return result;
        }

        /// <summary>
        /// Exceptions from a setter are not caught: uint.Parse and ushort.Parse throw on
        /// non-numeric text or out-of-range numbers, so a PIN above 65535 fails, and dates must
        /// parse under the invariant culture. Dates are written as day/month/four-digit year with
        /// quoted, literal slashes, ten characters in a fifteen-character field.
        /// </summary>
        private static Dictionary<MM10Field, Action<Fpm.MM_DATA_EXT, string>> _extendedDataSetters = new Dictionary<MM10Field, Action<Fpm.MM_DATA_EXT, string>>()
        {
            { MM10Field.Usergroup, (data, value) => data.Usergroup = value },
            { MM10Field.CostAccount, (data, value) => data.CostAccount = value },
            { MM10Field.CardNumber, (data, value) => data.CardNumber = uint.Parse(value) },
            { MM10Field.ValidStart, (data, value) => data.ValidStart = Convert.ToDateTime(value, CultureInfo.InvariantCulture).ToString("dd'/'MM'/'yyyy") },
            { MM10Field.ValidEnd, (data, value) => data.ValidEnd = Convert.ToDateTime(value, CultureInfo.InvariantCulture).ToString("dd'/'MM'/'yyyy") },
            { MM10Field.PersonIdCode, (data, value) => data.PersonIdCode = value },
            { MM10Field.Name, (data, value) => data.Name = value },
            { MM10Field.Surname, (data, value) => data.Surname = value },
            { MM10Field.Phone, (data, value) => data.Phone = value },
            { MM10Field.Pin, (data, value) => data.PinCode = ushort.Parse(value) },
            { MM10Field.AccountBalance, (data, value) => data.Balance = uint.Parse(value) },
            { MM10Field.Address, (data, value) => data.Address = value },
            { MM10Field.Country, (data, value) => data.Country = value },
            { MM10Field.SecondName, (data, value) => data.Middle = value },
            { MM10Field.Gender, (data, value) => data.Gender = GetGender(value) },
            { MM10Field.CardExtra1, (data, value) => data.CardExtra1 = value },
            { MM10Field.ExternalCardNumber, (data, value) => data.ExternalCardNumber = value },
            { MM10Field.MobNr, (data, value) => data.Phone2 = value},
            { MM10Field.CardholderExtra1, (data, value) => data.CardholderExtra1 = value},
            { MM10Field.CardholderExtra2, (data, value) => data.CardholderExtra2 = value},
            { MM10Field.CardholderExtra3, (data, value) => data.CardholderExtra3 = value},
            { MM10Field.Postcode, (data, value) => data.Postcode = value},
            { MM10Field.City, (data, value) => data.City = value},
        };
    }
}
