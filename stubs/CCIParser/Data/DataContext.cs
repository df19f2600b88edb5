// Stand-in for the data contexts of the outside CCIParser library that no registry serves.
using System;
using System.Collections.Generic;

namespace CCIParser.Data
{
    public enum Context
    {
        Main,
        Card
    }

    public static class CardContextProperties
    {
        public const string SerialNumber = "SerialNumber";
    }

    public interface IDataContext
    {
        /// <summary>
        /// Throws KeyNotFoundException when the context holds no value of that name.
        /// </summary>
        string GetValue(Context context, string name);
    }

    /// <summary>
    /// Context.Main answers from the data dictionary, Context.Card from the card dictionary. Both
    /// are copied, so SetValue never changes the caller's dictionaries.
    /// </summary>
    public class DictionaryDataContext : IDataContext
    {
        private readonly Dictionary<Context, Dictionary<string, string>> _values;
        private readonly Action<string> _log;

        public DictionaryDataContext(IDictionary<string, string> data, IDictionary<string, string> cardData, Action<string> log)
        {
            _values = new Dictionary<Context, Dictionary<string, string>>
            {
                [Context.Main] = new Dictionary<string, string>(data ?? new Dictionary<string, string>()),
                [Context.Card] = new Dictionary<string, string>(cardData ?? new Dictionary<string, string>())
            };
            _log = log;
        }

        public string GetValue(Context context, string name)
        {
            if (!_values[context].TryGetValue(name, out var value))
            {
                _log?.Invoke($"No value named '{name}' in the {context} data.");
                throw new KeyNotFoundException($"No value named '{name}' in the {context} data.");
            }

            return value;
        }

        public void SetValue(Context context, string name, string value)
        {
            _values[context][name] = value;
        }
    }
}
