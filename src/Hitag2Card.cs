/*
 * Adapts the PC/SC card base for Hitag2 cards by overriding its encode, overwrite, reset and read
 * hooks. Each write-side hook reports success without sending any command, and reading returns a
 * new empty dictionary, so callers of the base class get no card data back.
 */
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

        protected override bool DoEncodeCard(CCI cci, IDictionary<string, string> data)
        {
            return true;
        }

        protected override bool DoOverwriteCard(CCI oldCCI, CCI newCCI, IDictionary<string, string> data)
        {
            return true;
        }

        protected override bool DoResetCard(CCI cci)
        {
            return true;
        }

        protected override IDictionary<string, string> DoReadFromCard(CCI cci)
        {
            return new Dictionary<string, string>();
        }
    }
}
