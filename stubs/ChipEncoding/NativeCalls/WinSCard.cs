// Stand-in for the PC/SC layer (winscard) of the outside ChipEncoding library that no registry
// serves: contexts for listing the reader stand-ins.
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
            Success = 0x00000000
        }

        public enum Scope : uint
        {
            System = 2
        }

        private static long _lastContext;

        /// <summary>
        /// Unlike PC/SC, which can fail (for example when no smart card service is running), this
        /// stub ignores the scope and reserved arguments, always succeeds and hands out the next
        /// counter value as the handle.
        /// </summary>
        public Result SCardEstablishContext(Scope scope, IntPtr reserved1, IntPtr reserved2, out IntPtr context)
        {
            context = new IntPtr(++_lastContext);
            return Result.Success;
        }

        public Result SCardReleaseContext(IntPtr context)
        {
            return Result.Success;
        }
    }

    public static class Native
    {
        public static IWinSCard WinSCard { get; } = new WinSCard();
    }

    /// <summary>
    /// Passes each call on to Native.WinSCard and reports it, with its result, to the log delegate.
    /// </summary>
    public class LoggingWinSCard : IWinSCard
    {
        private readonly Action<string> _logDelegate;

        public LoggingWinSCard(Action<string> logDelegate)
        {
            _logDelegate = logDelegate;
        }

        public WinSCard.Result SCardEstablishContext(WinSCard.Scope scope, IntPtr reserved1, IntPtr reserved2, out IntPtr context)
        {
            var result = Native.WinSCard.SCardEstablishContext(scope, reserved1, reserved2, out context);
            _logDelegate($"SCardEstablishContext({scope}) = {result}, context 0x{context.ToInt64():X}");
            return result;
        }

        public WinSCard.Result SCardReleaseContext(IntPtr context)
        {
            var result = Native.WinSCard.SCardReleaseContext(context);
            _logDelegate($"SCardReleaseContext(0x{context.ToInt64():X}) = {result}");
            return result;
        }
    }
}
