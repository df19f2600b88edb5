// Stand-in for enums of the outside ChipEncoding library that no registry serves.
namespace ChipEncoding
{
    public enum EncodingLogLevel
    {
        Debug,
        Info,
        Warning,
        Error,
        Critical
    }

    public enum CardConnectResult
    {
        Success,
        NoCardPresent
    }
}
