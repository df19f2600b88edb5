// Stand-in for ChipEncoding.Cards.IClass.IClass, the iCLASS command set of the outside ChipEncoding
// library that no registry serves.
using System;
using System.Collections.Generic;
using ChipEncoding.CardReaders;

namespace ChipEncoding.Cards.IClass
{
    public enum IClassResponseCode
    {
        Success
    }

    public enum IClassApplicationID
    {
        Application1,
        Application2
    }

    public enum DataEncryption
    {
        None,
        Encrypted,
        EncryptedAES
    }

    /// <summary>
    /// Key slots of the reader.
    /// </summary>
    public enum OmnikeyKeyNumber
    {
        Page0Application1PrimaryKey,
        Page0Application2PrimaryKey,
        Page1Application1PrimaryKey,
        Page1Application2PrimaryKey,
        Page2Application1PrimaryKey,
        Page2Application2PrimaryKey,
        Page3Application1PrimaryKey,
        Page3Application2PrimaryKey,
        Page4Application1PrimaryKey,
        Page4Application2PrimaryKey,
        Page5Application1PrimaryKey,
        Page5Application2PrimaryKey,
        Page6Application1PrimaryKey,
        Page6Application2PrimaryKey,
        Page7Application1PrimaryKey,
        Page7Application2PrimaryKey,
        AdvancedPageApplicationPrimaryKey,
        TemporaryKey
    }

    public class IClass
    {
        public class ReadResponse
        {
            public IClassResponseCode Status { get; }
            public byte[] Data { get; }
        }

        public IClass(IIClassCardReader reader)
        {
        }

        public IClassResponseCode SelectSinglePage() => throw NotYet();
        public IClassResponseCode SelectPage(int book, int page) => throw NotYet();
        public IClassResponseCode Authenticate(OmnikeyKeyNumber keyNumber, IClassApplicationID applicationId) => throw NotYet();
        public IClassResponseCode LoadKey(OmnikeyKeyNumber keyNumber, bool volatile_, byte[] key) => throw NotYet();
        public ReadResponse Read(int blockNumber, DataEncryption encryption) => throw NotYet();
        public IClassResponseCode Write(int blockNumber, byte[] data, DataEncryption encryption) => throw NotYet();
        public IClassResponseCode UpdateCardKey(IClassApplicationID applicationId, OmnikeyKeyNumber keyNumber) => throw NotYet();

        private static Exception NotYet() => new NotImplementedException("Filled by issue 6 (iCLASS).");
    }
}
