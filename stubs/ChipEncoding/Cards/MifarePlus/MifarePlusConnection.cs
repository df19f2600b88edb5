// Stand-in for the MIFARE Plus card connection of the outside ChipEncoding library that no registry
// serves.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ChipEncoding.Cards.MifarePlus
{
    public enum SecurityLevel
    {
        Level0,
        Level1,
        Level2,
        Level3
    }

    public enum SectorKeyType
    {
        KeyA,
        KeyB
    }

    public enum SpecialKeyType
    {
        Master,
        Configuration,
        Level2Switch,
        Level3Switch
    }

    public enum MifarePlusResponseCode
    {
        Success
    }

    public interface IMifarePlusConnection
    {
        bool CanWriteLevel2SwitchKey { get; }
        SecurityLevel DetectSecurityLevel(byte[] masterKey);
        MifarePlusResponseCode AuthenticateAES(int sectorNumber, SectorKeyType keyType, byte[] key);
        MifarePlusResponseCode AuthenticateAES(SpecialKeyType keyType, byte[] key);
        MifarePlusResponseCode WriteSectorKey(int sectorNumber, SectorKeyType keyType, byte[] key);
        MifarePlusResponseCode WriteSpecialKey(SpecialKeyType keyType, byte[] key);
        MifarePlusResponseCode WriteBlock(int sectorNumber, int blockNumber, byte[] data);
        MifarePlusConnection.BlockResponse ReadBlock(int sectorNumber, int blockNumber, int blockCount);
        MifarePlusResponseCode WritePersonalizationSpecialKey(SpecialKeyType keyType, byte[] key);
        MifarePlusResponseCode WritePersonalizationBlock(int sectorNumber, int blockNumber, byte[] data);
        MifarePlusResponseCode CommitPersonalization();
    }

    public class MifarePlusConnection : IMifarePlusConnection
    {
        /// <summary>
        /// The AES key a factory card holds in every sector and special key.
        /// </summary>
        public static IEnumerable<byte[]> KnownDefaultKeys => new[] { Enumerable.Repeat((byte)0xFF, 16).ToArray() };

        /// <summary>
        /// The public MAD key A, A0 to A7 twice.
        /// </summary>
        public static byte[] PublicMADSectorKey => new byte[] { 0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5, 0xA6, 0xA7, 0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5, 0xA6, 0xA7 };

        public class BlockResponse
        {
            public MifarePlusResponseCode Status { get; }
            public byte[] Data { get; }
        }

        public bool CanWriteLevel2SwitchKey => throw NotYet();
        public SecurityLevel DetectSecurityLevel(byte[] masterKey) => throw NotYet();
        public MifarePlusResponseCode AuthenticateAES(int sectorNumber, SectorKeyType keyType, byte[] key) => throw NotYet();
        public MifarePlusResponseCode AuthenticateAES(SpecialKeyType keyType, byte[] key) => throw NotYet();
        public MifarePlusResponseCode WriteSectorKey(int sectorNumber, SectorKeyType keyType, byte[] key) => throw NotYet();
        public MifarePlusResponseCode WriteSpecialKey(SpecialKeyType keyType, byte[] key) => throw NotYet();
        public MifarePlusResponseCode WriteBlock(int sectorNumber, int blockNumber, byte[] data) => throw NotYet();
        public BlockResponse ReadBlock(int sectorNumber, int blockNumber, int blockCount) => throw NotYet();
        public MifarePlusResponseCode WritePersonalizationSpecialKey(SpecialKeyType keyType, byte[] key) => throw NotYet();
        public MifarePlusResponseCode WritePersonalizationBlock(int sectorNumber, int blockNumber, byte[] data) => throw NotYet();
        public MifarePlusResponseCode CommitPersonalization() => throw NotYet();

        private static Exception NotYet() => new NotImplementedException("Filled by issue 5 (MIFARE Plus).");
    }
}
