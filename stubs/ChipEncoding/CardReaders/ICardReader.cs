// Stand-in for the reader interfaces of the outside ChipEncoding library that no registry serves,
// with only the members src/ calls.
using System;
using ChipEncoding.Cards.MifarePlus;
using ChipEncoding.Cards.IClass;

namespace ChipEncoding.CardReaders
{
    public interface ICardReader : IDisposable
    {
        string Name { get; }
        bool IsConnectedToCard { get; }
        CardConnectResult ConnectToCard(TimeSpan timeout);
        void DisconnectFromCard();
        byte[] GetCardSerialNumber();
        string GetCardReaderSerialNumber();
    }

    public interface IProxCardReader : ICardReader
    {
        /// <summary>
        /// The card-number bits, most significant bit first in byte 0.
        /// </summary>
        byte[] GetCardNumber();
    }

    public interface IMifareClassicCardReader : ICardReader
    {
    }

    public interface IMifareDesfireCardReader : ICardReader
    {
    }

    public interface IMifarePlusCardReader : ICardReader
    {
        IMifarePlusConnection GetCardConnection(Action<EncodingLogLevel, string> logger);
        bool Reset();
        void BeginTransaction();
        void OpenGenericSession();
        void SwitchToProtocolISO_14443_A4();
        void CloseGenericSession();
    }

    public interface IIClassCardReader : ICardReader
    {
        bool IsSecuredSessionOpen { get; }
        IClassResponseCode StartSecuredSession(bool clearAuthenticationFlags);
        IClassResponseCode EndSecuredSession();
        byte[] GetPACSBits();
    }

    public interface IUhfGen2TagReader : ICardReader
    {
        void WriteToBank(UhfGen2Bank bank, byte[] data);
        void SetBankAccess(UhfGen2Bank bank, byte[] password, bool locked, bool permanent);
        void SetKillPassword(byte[] password);
        void SetAccessPassword(byte[] password);
    }

    public enum UhfGen2Bank
    {
        Reserved_Kill,
        Reserved_Access,
        EPC,
        TID,
        User
    }

    public enum EncodingType
    {
        None,
        Wired,
        Wireless
    }

    public class CardReaderException : Exception
    {
        public CardReaderException(string message) : base(message)
        {
        }
    }
}
