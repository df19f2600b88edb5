/*
 * Declares the operations a disposable card object offers: reading its serial number, and
 * encoding, overwriting, resetting or reading data given a CCI.
 */
using CCIParser.Chip;
using System;
using System.Collections.Generic;

namespace CardEncoding
{
    public interface ICard : IDisposable
    {
        byte[] GetCardSerialNumber(bool mostSignificantByteFirst);
        bool EncodeCard(CCI cci, IDictionary<string, string> data);
        bool OverwriteCard(CCI oldCCI, CCI newCCI, IDictionary<string, string> data);
        bool ResetCard(CCI cci);
        IDictionary<string, string> ReadFromCard(CCI cci);
    }
}
