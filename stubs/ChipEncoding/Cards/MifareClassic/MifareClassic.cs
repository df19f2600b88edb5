// Stand-in for ChipEncoding.Cards.MifareClassic.MifareClassic, the MIFARE Classic command set of the
// outside ChipEncoding library that no registry serves. It applies the chip's rules to the card on
// a reader stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using ChipEncoding.CardReaders;

namespace ChipEncoding.Cards.MifareClassic
{
    /// <summary>
    /// ErrorCode carries the matching status word: 9000, 6300, 6982, 6A82 or 6700.
    /// </summary>
    public enum MifareClassicResponseCode
    {
        Success = 0x9000,
        AuthenticationFailed = 0x6300,
        SecurityStatusNotSatisfied = 0x6982,
        BlockNotFound = 0x6A82,
        WrongLength = 0x6700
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
            public int ErrorCode => (int)Status;
            public byte[] Data { get; }

            public Response(MifareClassicResponseCode status, byte[] data = null)
            {
                Status = status;
                Data = data;
            }

            public override string ToString() => $"{Status} (0x{ErrorCode:X4})";
        }

        private readonly SimulatedReaderBase _reader;

        public MifareClassic(IMifareClassicCardReader reader)
        {
            _reader = (SimulatedReaderBase)reader;
        }

        private SimulatedMifareClassicCard Card => _reader.ConnectedCard<SimulatedMifareClassicCard>();

        /// <summary>
        /// Checks the key against the sector's current trailer; a failure ends any earlier
        /// authentication.
        /// </summary>
        public MifareClassicResponseCode Authenticate(int sectorNumber, int blockNumber, KeyType keyType, IEnumerable<byte> key)
        {
            var card = Card;
            card.Authenticated = null;
            if (!card.HasBlock(sectorNumber, blockNumber))
            {
                return MifareClassicResponseCode.BlockNotFound;
            }

            var trailer = card.Sectors[sectorNumber].Last();
            var cardKey = keyType == KeyType.MifareClassicKeyTypeA ? trailer.Take(6) : trailer.Skip(10);
            if (!cardKey.SequenceEqual(key))
            {
                return MifareClassicResponseCode.AuthenticationFailed;
            }

            card.Authenticated = (sectorNumber, keyType);
            return MifareClassicResponseCode.Success;
        }

        /// <summary>
        /// Needs an authentication of the sector. Key A of a trailer always reads as zeros.
        /// </summary>
        public Response ReadBinaryData(int sectorNumber, int blockNumber, int length)
        {
            var card = Card;
            var status = Check(card, sectorNumber, blockNumber, length);
            if (status != MifareClassicResponseCode.Success)
            {
                return new Response(status);
            }

            var data = card.Sectors[sectorNumber][blockNumber].ToArray();
            if (blockNumber == card.Sectors[sectorNumber].Length - 1)
            {
                Array.Clear(data, 0, 6);
            }

            return new Response(status, data.Take(length).ToArray());
        }

        /// <summary>
        /// Needs an authentication of the sector with a key the access bits let write the block;
        /// shorter data is padded with zeros to a whole block. A trailer with inconsistent access
        /// bits is refused, and block 0 of sector 0 is read-only.
        /// </summary>
        public Response WriteBinaryData(int sectorNumber, int blockNumber, byte[] data)
        {
            var card = Card;
            var status = Check(card, sectorNumber, blockNumber, data.Length);
            if (status != MifareClassicResponseCode.Success)
            {
                return new Response(status);
            }

            if (!MifareUtil.TryWriteBlock(card.Sectors, sectorNumber, blockNumber, data, card.Authenticated.Value.KeyType == KeyType.MifareClassicKeyTypeB))
            {
                return new Response(MifareClassicResponseCode.SecurityStatusNotSatisfied);
            }

            return new Response(status);
        }

        private static MifareClassicResponseCode Check(SimulatedMifareClassicCard card, int sectorNumber, int blockNumber, int length)
        {
            if (!card.HasBlock(sectorNumber, blockNumber))
            {
                return MifareClassicResponseCode.BlockNotFound;
            }

            if (card.Authenticated?.Sector != sectorNumber)
            {
                return MifareClassicResponseCode.SecurityStatusNotSatisfied;
            }

            return length < 0 || length > 16 ? MifareClassicResponseCode.WrongLength : MifareClassicResponseCode.Success;
        }
    }

    /// <summary>
    /// A MIFARE Classic 1K (16 sectors of 4 blocks) or 4K (32 sectors of 4 blocks, then 8 of 16)
    /// card; the last block of a sector is its trailer. A factory card has zero blocks, the UID in
    /// block 0, and trailers FF..FF FF 07 80 69 FF..FF.
    /// </summary>
    public class SimulatedMifareClassicCard : SimulatedCard
    {
        public byte[][][] Sectors { get; }

        internal (int Sector, MifareClassic.KeyType KeyType)? Authenticated { get; set; }

        public SimulatedMifareClassicCard(byte[] uid, bool fourK = false) : base(uid)
        {
            Sectors = MifareUtil.NewFactorySectors(fourK ? 40 : 16);
            Array.Copy(uid, Sectors[0][0], uid.Length);
        }

        internal bool HasBlock(int sectorNumber, int blockNumber)
        {
            return sectorNumber >= 0 && sectorNumber < Sectors.Length && blockNumber >= 0 && blockNumber < Sectors[sectorNumber].Length;
        }

        protected internal override void EndSession()
        {
            Authenticated = null;
        }
    }
}
