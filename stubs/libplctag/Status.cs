// Stand-in for libplctag (the .NET wrapper of the libplctag C library): the status codes the callers name.
namespace libplctag;

/// <summary>A tag's status, as the native library numbers it: zero is success, negative values are errors.</summary>
public enum Status
{
    Ok = 0,
    ErrorBadConnection = -3,
    ErrorBadReply = -8,
    ErrorBadParam = -7,
    ErrorNotAllowed = -18,
    ErrorNotFound = -19,
    ErrorOutOfBounds = -27,
    ErrorRemoteErr = -29,
    ErrorTimeout = -32,
    ErrorTooLarge = -33,
    ErrorTooSmall = -34,
    ErrorUnsupported = -35,
}

/// <summary>The controller type a tag is read as.</summary>
public enum PlcType
{
    ControlLogix,
    Plc5,
    Slc500,
    MicroLogix,
    Micro800,
    Omron,
}

/// <summary>The protocol a tag speaks.</summary>
public enum Protocol
{
    ab_eip,
}

/// <summary>A failing status, raised; the message is the status's name.</summary>
public class LibPlcTagException : Exception
{
    public LibPlcTagException(Status status)
        : base(status.ToString())
    {
    }
}
