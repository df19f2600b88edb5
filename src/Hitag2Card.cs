using System;
using System.Collections.Generic;
using CCIParser.Chip;
using ChipEncoding;
using ChipEncoding.CardReaders;

namespace CardEncoding
{
    public class Hitag2Card : PCSCCardBase<ICardReader>
    {
        public Hitag2Card(ICardReader cardReader, Action<EncodingLogLevel, string> logger) : base(cardReader, logger)
        {
        }

        /// <summary>
        /// Hitag2 encoding writes nothing and always reports success.
        /// </summary>
        protected override bool DoEncodeCard(CCI cci, IDictionary<string, string> data)
        {
            return true;
        }
    }
}
