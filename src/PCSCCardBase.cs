/*
 * Wraps a card reader so that each public card operation first makes sure a card is connected,
 * waiting up to ten seconds, and then hands the work to an abstract step that a subclass
 * implements. If the connection fails, the serial number and read calls return null, and encode,
 * overwrite and reset return false. Log messages go to an optional delegate. Dispose disconnects
 * an open connection and stops the finalizer from running.
 */
using System;
using System.Collections.Generic;
using CCIParser.Chip;
using ChipEncoding;
using ChipEncoding.CardReaders;

namespace CardEncoding
{
    public abstract class PCSCCardBase<TCardReader> : ICard, IDisposable where TCardReader : class, ICardReader
    {
        protected TCardReader CardReader { get; }
        protected Action<EncodingLogLevel, string> Logger { get; }

        protected PCSCCardBase(TCardReader cardReader, Action<EncodingLogLevel, string> logger)
        {
            CardReader = cardReader;
            Logger = logger;
        }

        /// <summary>
        /// The finalizer calls Dispose, so the card is disconnected even when callers never dispose
        /// explicitly. The reader may already be finalized by then, and an exception on the
        /// finalizer thread would end the process, so a failure is ignored.
        /// </summary>
        ~PCSCCardBase() { try { Dispose(); } catch (Exception) { } }

        public void Dispose()
        {
            // The connection check lets Dispose run more than once, for example explicitly and
            // then from the finalizer, without disconnecting twice.
            if (CardReader.IsConnectedToCard)
                CardReader.DisconnectFromCard();

            GC.SuppressFinalize(this);
        }

        public byte[] GetCardSerialNumber(bool mostSignificantByteFirst)
        {
            // A new connection is made only when none is open, and it stays open after the call
            // returns until Dispose closes it.
            if (!CardReader.IsConnectedToCard && CardReader.ConnectToCard(TimeSpan.FromSeconds(10)) != CardConnectResult.Success)
                return null;
            var serialNumber = CardReader.GetCardSerialNumber();
            // When the flag is false, the bytes are returned in the order the reader gives them.
            if (mostSignificantByteFirst)
                serialNumber = Util.MirrorBytes(serialNumber);
            return serialNumber;
        }

        public bool EncodeCard(CCI cci, IDictionary<string, string> data)
        {
            if (!CardReader.IsConnectedToCard && CardReader.ConnectToCard(TimeSpan.FromSeconds(10)) != CardConnectResult.Success)
                return false;

            return DoEncodeCard(cci, data);
        }
        
        public bool OverwriteCard(CCI oldCCI, CCI newCCI, IDictionary<string, string> data)
        {
            if (!CardReader.IsConnectedToCard && CardReader.ConnectToCard(TimeSpan.FromSeconds(10)) != CardConnectResult.Success)
                return false;

            return DoOverwriteCard(oldCCI, newCCI, data);
        }

        public bool ResetCard(CCI cci)
        {
            if (!CardReader.IsConnectedToCard && CardReader.ConnectToCard(TimeSpan.FromSeconds(10)) != CardConnectResult.Success)
                return false;
            return DoResetCard(cci);
        }

        public IDictionary<string, string> ReadFromCard(CCI cci)
        {
            if (!CardReader.IsConnectedToCard && CardReader.ConnectToCard(TimeSpan.FromSeconds(10)) != CardConnectResult.Success)
                return null;

            return DoReadFromCard(cci);
        }

        /// <summary>
        /// The base class calls these only when a card was already connected or ConnectToCard
        /// returned Success.
        /// </summary>
        protected abstract bool DoEncodeCard(CCI cci, IDictionary<string, string> data);
        protected abstract bool DoOverwriteCard(CCI oldCCI, CCI newCCI, IDictionary<string, string> data);
        protected abstract bool DoResetCard(CCI cci);
        protected abstract IDictionary<string, string> DoReadFromCard(CCI cci);
        
        protected void LogDebug(string message) => Log(EncodingLogLevel.Debug, message);
        protected void LogInfo(string message) => Log(EncodingLogLevel.Info, message);
        protected void LogWarning(string message) => Log(EncodingLogLevel.Warning, message);
        protected void LogCritical(string message) => Log(EncodingLogLevel.Critical, message);
        /// <summary>
        /// If no logger was given, every logging helper does nothing.
        /// </summary>
        protected void Log(EncodingLogLevel level, string message) =>Logger?.Invoke(level, message);

        /// <summary>
        /// Subclass steps can log a warning and report failure in one statement, as in return
        /// Failed(message).
        /// </summary>
        protected bool Failed(string message)
        {
            LogWarning(message);
            return false;
        }
    }
}
