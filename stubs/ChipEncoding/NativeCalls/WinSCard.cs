// Stand-in for the PC/SC layer (winscard) of the outside ChipEncoding library that no registry
// serves.
using System;

namespace ChipEncoding.NativeCalls
{
    public interface IWinSCard
    {
        WinSCard.Result SCardEstablishContext(WinSCard.Scope scope, IntPtr reserved1, IntPtr reserved2, out IntPtr context);
        WinSCard.Result SCardReleaseContext(IntPtr context);
    }

    public class WinSCard : IWinSCard
    {
        public enum Result : uint
        {
            Success = 0x00000000,
            InvalidHandle = 0x80100003
        }

        public enum Scope : uint
        {
            User = 0,
            Terminal = 1,
            System = 2
        }

        public Result SCardEstablishContext(Scope scope, IntPtr reserved1, IntPtr reserved2, out IntPtr context)
        {
            throw new NotImplementedException("Filled by issue 8 (CardReaderScanner).");
        }

        public Result SCardReleaseContext(IntPtr context)
        {
            throw new NotImplementedException("Filled by issue 8 (CardReaderScanner).");
        }
    }

    public static class Native
    {
        public static IWinSCard WinSCard { get; } = new WinSCard();
    }

    public class LoggingWinSCard : IWinSCard
    {
        private readonly Action<string> _logDelegate;

        public LoggingWinSCard(Action<string> logDelegate)
        {
            _logDelegate = logDelegate;
        }

        public WinSCard.Result SCardEstablishContext(WinSCard.Scope scope, IntPtr reserved1, IntPtr reserved2, out IntPtr context)
        {
            throw new NotImplementedException("Filled by issue 8 (CardReaderScanner).");
        }

        public WinSCard.Result SCardReleaseContext(IntPtr context)
        {
            throw new NotImplementedException("Filled by issue 8 (CardReaderScanner).");
        }
    }
}
