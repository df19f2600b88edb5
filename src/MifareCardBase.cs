/*
 * Manages one PC/SC (WinSCard) connection to a card in a named reader and offers encode,
 * overwrite, reset, read and serial-number operations whose card-specific work subclasses supply
 * through the protected abstract overloads. Each public operation first makes sure a connection
 * exists, waiting up to 10 s for a card, and then passes the reader, looked up by name, to its
 * overload. The context, card handle and active protocol are shared state. ConnectToCard creates
 * them, or UseConnection adopts them from a caller, and the onReconnect callback reports every
 * later change. Most failures become a logged warning plus a false or null result through Failed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using ChipEncoding;
using ChipEncoding.CardReaders;
using ChipEncoding.NativeCalls;
using CCIParser;

namespace CardEncoding
{
   // ReSharper disable once InconsistentNaming
   public abstract class MifareCardBase : ICard, IDisposable
   {
      /// <summary>
      /// These PC/SC result codes are compared against raw Int32 casts of WinSCard.Result.
      /// ScardETimeout also seeds the retry loops, so a loop that never runs reports a timeout.
      /// </summary>
      private const Int32 ScardETimeout = unchecked((Int32) 0x8010000A);
      private const Int32 ScardENotReady = unchecked((Int32) 0x80100010);
      private const Int32 ScardWRemovedCard = unchecked((Int32) 0x80100069);

      protected readonly String _cardReaderName;
      protected readonly Action<String> _logDelegate;
      protected readonly Action<String> _warningDelegate;
      
      /// <summary>
      /// Set only by UseConnection. While it is true, Dispose leaves the handles open because the
      /// caller owns them.
      /// </summary>
      private bool _connectionManagedExternally;
      /// <summary>
      /// Receives the new context, handle and protocol after a successful connect or reader reset,
      /// and three zero pointers after a disconnect, so an external owner stays in step.
      /// </summary>
      private Action<IntPtr, IntPtr, IntPtr> _onReconnect;
      private IntPtr _context;
      private IntPtr _cardHandle;
      private IntPtr _activeProtocol;

      protected bool IsConnected { get; private set; }

      protected IntPtr Context
      {
         get { return _context; }
      }
      protected IntPtr CardHandle
      {
         get { return _cardHandle; }
      }
      protected IntPtr ActiveProtocol
      {
         get { return _activeProtocol; }
      }

      protected MifareCardBase(String cardReaderName, Action<String> logDelegate,
                               Action<String> warningDelegate)
      {
         _cardReaderName = cardReaderName;
         _logDelegate = logDelegate;
         _warningDelegate = warningDelegate;
      }

      /// <summary>
      /// Closes a connection this object opened itself even when Dispose was never called.
      /// </summary>
      ~MifareCardBase()
      {
         Dispose();
      }

      /// <summary>
      /// Adopts an existing connection without calling SCardConnect. A later IsCardPresent still
      /// disconnects and releases these handles and then reconnects, with each step reported
      /// through onReconnect.
      /// </summary>
      public void UseConnection(IntPtr context, IntPtr cardHandle, IntPtr activeProtocol,
                                Action<IntPtr, IntPtr, IntPtr> onReconnect)
      {
         _context = context;
         _cardHandle = cardHandle;
         _activeProtocol = activeProtocol;
         _connectionManagedExternally = true;
         _onReconnect = onReconnect;
         IsConnected = true;
      }

      /// <summary>
      /// Check to see if the card is present
      /// </summary>
      /// <param name="timeout">The amount of time to wait for the cardto be present</param>
      /// <returns>Whether or not the card is present</returns>
      public bool IsCardPresent(TimeSpan? timeout = null)
      {
         // An open connection is dropped first, so presence is tested by a fresh connect rather
         // than a possibly stale handle. On success the new connection stays open for the
         // following operations.
         if (IsConnected)
            DisconnectFromCard();
         if (!IsConnected && !ConnectToCard(_cardReaderName, timeout))
            return false;
         return true;
      }

      public bool EncodeCard(CCI cci, IDictionary<String, String> data)
      {
         // Reuses an open connection. Otherwise it waits up to 10 s for a card before giving up
         // with false.
         if (!IsConnected && !ConnectToCard(_cardReaderName, TimeSpan.FromSeconds(10)))
            return false;
         return EncodeCard(CardReader.GetCardReader(_cardReaderName), cci, data);
      }

      public bool OverwriteCard(CCI oldCCI, CCI newCCI, IDictionary<String, String> data)
      {
         if (!IsConnected && !ConnectToCard(_cardReaderName, TimeSpan.FromSeconds(10)))
            return false;
         return OverwriteCard(CardReader.GetCardReader(_cardReaderName), oldCCI, newCCI, data);
      }

      public bool ResetCard(CCI cci)
      {
         if (!IsConnected && !ConnectToCard(_cardReaderName, TimeSpan.FromSeconds(10)))
            return false;
         return ResetCard(CardReader.GetCardReader(_cardReaderName), cci);
      }

      public Byte[] GetCardSerialNumber(Boolean mostSignificantByteFirst)
      {
         if (!IsConnected && !ConnectToCard(_cardReaderName, TimeSpan.FromSeconds(10)))
            return null;
         // The reader's byte order is converted by Util.MirrorBytes only when the caller asks for
         // the most significant byte first. Without a connection the method returns null rather
         // than an empty array.
         var serialNumber = CardReader.GetCardReader(_cardReaderName).GetCardSerialNumber(_cardHandle);
         if (mostSignificantByteFirst)
            serialNumber = Util.MirrorBytes(serialNumber);
         return serialNumber;
      }

      public IDictionary<String, String> ReadFromCard(CCI cci)
      {
         if (!IsConnected && !ConnectToCard(_cardReaderName, TimeSpan.FromSeconds(10)))
            return null;
         return ReadFromCard(CardReader.GetCardReader(_cardReaderName), cci);
      }

      protected abstract Boolean EncodeCard(ICardReader cardReader, CCI cci, IDictionary<String, String> data);
      protected abstract Boolean OverwriteCard(ICardReader cardReader, CCI oldCCI, CCI newCCI, IDictionary<String, String> data);
      protected abstract Boolean ResetCard(ICardReader cardReader, CCI cci);
      protected abstract IDictionary<String, String> ReadFromCard(ICardReader cardReader, CCI cci);

      public void Dispose()
      {
         // An adopted connection is left open here. A self-made one is closed, and the finalizer
         // is suppressed in both cases.
         if (IsConnected && !_connectionManagedExternally)
            DisconnectFromCard();
         GC.SuppressFinalize(this);
      }

      /// <summary>
      /// Establishes a system-scope context, checks that the reader is listed, optionally waits for
      /// a card, and then connects exclusively with T0 or T1. A null timeout skips the wait
      /// entirely. Already being connected returns true at once without checking the card.
      /// </summary>
      protected bool ConnectToCard(String cardReaderName, TimeSpan? timeout = null)
      {
         if (IsConnected)
            return true;
         try
         {
            // Zeroed first so the finally block can tell whether this attempt established a
            // context that now needs releasing.
            _context = IntPtr.Zero;
            var result = Native.WinSCard.SCardEstablishContext(WinSCard.Scope.SCARD_SCOPE_SYSTEM, IntPtr.Zero,
                                                               IntPtr.Zero, ref _context);
            if (result != WinSCard.Result.Success)
               return Failed(String.Format("Failed to establish context (0x{0:X8}, {1})",
                                           unchecked((UInt32) (Int32) result), result));

            var connectedCardReaderNames = CardReader.GetCardReaderNames(_context);
            if (!connectedCardReaderNames.Any())
               return Failed("No card readers detected");
            if (!connectedCardReaderNames.Contains(cardReaderName))
               return Failed("Specified card reader ({0}) could not be found", cardReaderName);

            try
            {
               // Uses EncodingHelper's wait, not this class's WaitUntilCardIsPresent. The message
               // formats the seconds part with milliseconds, so a 10 s timeout prints as 10.000.
               if (timeout != null && !EncodingHelper.WaitUntilCardIsPresent(timeout.Value, _context,
                                                                             cardReaderName, Log, LogWarning))
                  return Failed("No card present in card reader '{0}' after waiting {1:s\\.fff} s",
                                cardReaderName, timeout.Value);
               _cardHandle = IntPtr.Zero;
               _activeProtocol = IntPtr.Zero;
               WinSCard.Result scardConnectResult = 0;
               // Only a sharing violation is retried. Any other result, success included, ends the
               // loop, and after five violations the last one falls through to the generic failure
               // below.
               for (var i = 0; i < 5; i++) // 250 ms / 5 = avg 50 ms delay
               {
                  scardConnectResult = Native.WinSCard.SCardConnect(
                     _context, cardReaderName, WinSCard.Share.SCARD_SHARE_EXCLUSIVE,
                     WinSCard.Protocol.SCARD_PROTOCOL_T0 | WinSCard.Protocol.SCARD_PROTOCOL_T1,
                     ref _cardHandle, ref _activeProtocol);
                  // Both sides are compared as UInt32, so the negative Int32 result code matches
                  // the enum value regardless of sign.
                  if (unchecked((UInt32) (Int32) scardConnectResult) != (UInt32) WinSCard.Result.SharingViolation)
                     break;
                  Thread.Sleep(TimeSpan.FromMilliseconds(50));
               }
            
               // A removed card gets its own message so a missing card can be told apart from a
               // reader failure.
               if ((Int32) scardConnectResult == ScardWRemovedCard)
                  return Failed("No card present in card-reader {0}, SCardConnect returned 0x{1:X8}",
                                cardReaderName, unchecked((UInt32) (Int32) scardConnectResult));
               if (scardConnectResult != WinSCard.Result.Success)
                  return Failed("Failed to connect to card-reader {0}, SCardConnect returned 0x{1:X8}",
                                cardReaderName, unchecked((UInt32) (Int32) scardConnectResult));
               // IsConnected becomes true only here, after a successful connect, and the finally
               // block relies on that to decide whether to release the context.
               IsConnected = true;
               if (_onReconnect != null)
                  _onReconnect(_context, _cardHandle, _activeProtocol);
               return true;
            }
            catch (Exception ex)
            {
               DisconnectFromCard();
               return Failed("Failed to connect to card: {0}", ex.Message);
            }
         }
         catch (Exception ex)
         {
            DisconnectFromCard();
            return Failed("Failed to establish context: {0}", ex.Message);
         }
         finally
         {
            // DisconnectFromCard does nothing while not connected, so a failed attempt releases
            // the context it established here.
            if (!IsConnected && _context != IntPtr.Zero)
            {
               Native.WinSCard.SCardReleaseContext(_context);
               _context = IntPtr.Zero;
            }
         }
      }

      /// <summary>
      /// Leaves the card powered (SCARD_LEAVE_CARD), releases the context and reports zero handles
      /// to the owner. IsConnected is cleared in finally even if a native call throws, so a retry
      /// starts from scratch.
      /// </summary>
      protected void DisconnectFromCard()
      {
         if (!IsConnected)
            return;
         try
         {
            if (_cardHandle != IntPtr.Zero)
            {
               Native.WinSCard.SCardDisconnect(_cardHandle, WinSCard.Disposition.SCARD_LEAVE_CARD);
               _cardHandle = IntPtr.Zero;
               _activeProtocol = IntPtr.Zero;
            }
            if (_context != IntPtr.Zero)
            {
               Native.WinSCard.SCardReleaseContext(_context);
               _context = IntPtr.Zero;
            }
            if (_onReconnect != null)
               _onReconnect(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
         }
         catch (Exception ex)
         {
            LogWarning("Failed to disconnect from card: {0}", ex.Message);
         }
         finally
         {
            IsConnected = false;
         }
      }

      /// <summary>
      /// Needs a valid _context, which exists only while connected. Each SCardGetStatusChange call
      /// may block up to 5000 ms and elapsed time is checked only between calls. With a 1 s
      /// timeout, the wait can therefore last about 5 s plus the 100 ms sleep.
      /// </summary>
      protected bool WaitUntilCardIsPresent(TimeSpan timeout)
      {
         var rgReaderStates = new[] { new WinSCard.SCARD_READERSTATE { RdrName = _cardReaderName } };
         var timer = new Stopwatch();
         timer.Start();
         while (timer.ElapsedMilliseconds < timeout.TotalMilliseconds)
         {
            var result = Native.WinSCard.SCardGetStatusChange(_context, 5000,
                                                              rgReaderStates, (UInt32)rgReaderStates.Length);
            if (result != WinSCard.Result.Success)
               return Failed("Failed to get card-reader status update, SCardGetStatusChange returned 0x{0:X8}",
                             unchecked((uint)(int)result));
            // Success of the call alone is not enough; the reader's event state must carry the
            // Present flag.
            if (rgReaderStates[0].RdrEventState.HasFlag(WinSCard.SCARD_READERSTATE.EventState.Present))
               return true;
            
            Thread.Sleep(100);
         }
         return false;
      }

      /// <summary>
      /// Disconnects with SCARD_RESET_CARD and reconnects in direct share mode with T0 or T1, then
      /// resets the reader on the new handle. A removed-card result gets one retry with an
      /// undefined protocol. A not-ready result gets retries for up to 5 s through TryConnect.
      /// </summary>
      protected bool ResetCardReader(ICardReader cardReader)
      {
         var disconnectResult = Native.WinSCard.SCardDisconnect(_cardHandle, WinSCard.Disposition.SCARD_RESET_CARD);
         if (disconnectResult != WinSCard.Result.Success)
            return Failed("Failed to disconnect, SCardDisconnect returned 0x{0:X8}", unchecked((UInt32)(Int32)disconnectResult));
         WinSCard.Result scardConnectResult = Native.WinSCard.SCardConnect(
            _context, _cardReaderName, WinSCard.Share.SCARD_SHARE_DIRECT,
            WinSCard.Protocol.SCARD_PROTOCOL_T0 | WinSCard.Protocol.SCARD_PROTOCOL_T1,
            ref _cardHandle, ref _activeProtocol);
         if ((Int32)scardConnectResult == ScardWRemovedCard)
            scardConnectResult = Native.WinSCard.SCardConnect(
               _context, _cardReaderName, WinSCard.Share.SCARD_SHARE_DIRECT,
               WinSCard.Protocol.SCARD_PROTOCOL_UNDEFINED, ref _cardHandle, ref _activeProtocol);
         else if ((Int32)scardConnectResult == ScardENotReady)
            scardConnectResult = TryConnect(TimeSpan.FromSeconds(5), WinSCard.Share.SCARD_SHARE_DIRECT,
                                            WinSCard.Protocol.SCARD_PROTOCOL_UNDEFINED);
         if (scardConnectResult != WinSCard.Result.Success)
         {
            // The old handle is already closed, so the connection is dropped with it.
            _cardHandle = IntPtr.Zero;
            // After a failed reconnect the whole connection is dropped, so the next public call
            // reconnects from scratch.
            DisconnectFromCard();
            return Failed("Failed to connect, SCardConnect returned 0x{0:X8}", unchecked((UInt32)(Int32)scardConnectResult));
         }
         // The owner of an adopted connection gets the new handle, as after any reconnect.
         if (_onReconnect != null)
            _onReconnect(_context, _cardHandle, _activeProtocol);
         try
         {
            // Only CardReaderException becomes a false result; any other exception from the reader
            // propagates to the caller.
            cardReader.Reset(_cardHandle);
            return true;
         }
         catch (CardReaderException ex)
         {
            return Failed("Failed to reset card reader: {0}", ex.Message);
         }
      }

      /// <summary>
      /// Retries SCardReconnect on the current handle every 250 ms until it succeeds or the timeout
      /// passes, then returns the last result. A 1 s timeout allows about four attempts. A zero
      /// timeout makes no call and returns the timeout code.
      /// </summary>
      protected WinSCard.Result TryReconnect(TimeSpan timeout, UInt32 shareMode, UInt32 preferredProtocol,
                                             UInt32 initialization)
      {
         var stopwatch = Stopwatch.StartNew();
         WinSCard.Result reconnectResult = unchecked((WinSCard.Result)ScardETimeout);
         while (stopwatch.ElapsedMilliseconds < timeout.TotalMilliseconds)
         {
            // Each attempt overwrites _activeProtocol, so after success it holds the protocol the
            // reader actually chose.
            reconnectResult = Native.WinSCard.SCardReconnect(_cardHandle, shareMode, preferredProtocol,
                                                             initialization, out _activeProtocol);
            if (reconnectResult == WinSCard.Result.Success)
               return reconnectResult;
            Thread.Sleep(250);
         }
         return reconnectResult;
      }

      /// <summary>
      /// Works like TryReconnect but opens a new handle with SCardConnect on _context and the
      /// configured reader, overwriting _cardHandle and _activeProtocol on each attempt.
      /// </summary>
      protected WinSCard.Result TryConnect(TimeSpan timeout, UInt32 shareMode, UInt32 preferredProtocol)
      {
         var stopwatch = Stopwatch.StartNew();
         WinSCard.Result connectResult = unchecked((WinSCard.Result)ScardETimeout);
         while (stopwatch.ElapsedMilliseconds < timeout.TotalMilliseconds)
         {
            connectResult = Native.WinSCard.SCardConnect(
               _context, _cardReaderName, shareMode, preferredProtocol, ref _cardHandle, ref _activeProtocol);
            if (connectResult == WinSCard.Result.Success)
               return connectResult;
            Thread.Sleep(250);
         }
         return connectResult;
      }

      /// <summary>
      /// The message is formatted only when a delegate is set, so without a logger nothing is
      /// built.
      /// </summary>
      protected void Log(string format, params object[] args)
      {
         if (_logDelegate != null)
            _logDelegate(String.Format(format, args));
      }
      protected void LogWarning(string format, params object[] args)
      {
         if (_warningDelegate != null)
            _warningDelegate(String.Format(format, args));
      }

      /// <summary>
      /// Logs the message as a warning and returns false, letting callers report and fail in one
      /// return statement.
      /// </summary>
      protected Boolean Failed(String format, params object[] args)
      {
         LogWarning(format, args);
         return false;
      }
   }
}
