// Stand-in for ChipEncoding.Cards.MifareClassic.MifareClassic, the MIFARE Classic command set of the
// outside ChipEncoding library that no registry serves.
using System;
using System.Collections.Generic;
using ChipEncoding.CardReaders;

namespace ChipEncoding.Cards.MifareClassic
{
    public enum MifareClassicResponseCode
    {
        Success
    }

    public class MifareClassic
    {
        public enum KeyType
        {
            MifareClassicKeyTypeA,
            MifareClassicKeyTypeB
        }

        public class Response
        {
            public MifareClassicResponseCode Status { get; }
            public int ErrorCode { get; }
            public byte[] Data { get; }
        }

        public MifareClassic(IMifareClassicCardReader reader)
        {
        }

        public MifareClassicResponseCode Authenticate(int sectorNumber, int blockNumber, KeyType keyType, IEnumerable<byte> key)
        {
            throw new NotImplementedException("Filled by issue 3 (MIFARE Classic).");
        }

        public Response ReadBinaryData(int sectorNumber, int blockNumber, int length)
        {
            throw new NotImplementedException("Filled by issue 3 (MIFARE Classic).");
        }

        public Response WriteBinaryData(int sectorNumber, int blockNumber, byte[] data)
        {
            throw new NotImplementedException("Filled by issue 3 (MIFARE Classic).");
        }
    }
}
