namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>The VISA constants this driver works with.</summary>
internal static class VisaConstants
{
    // ----- Status ------------------------------------------------------------------

    public const int Success = 0;

    /// <summary>The read ended because the termination character arrived.</summary>
    public const int SuccessTermChar = unchecked((int)0x3FFF0005);

    /// <summary>The read ended because its count ran out.</summary>
    public const int SuccessMaxCount = unchecked((int)0x3FFF0006);

    /// <summary>The operation's timeout ran out.</summary>
    public const int ErrorTimeout = unchecked((int)0xBFFF0015);

    public const int ErrorResourceNotFound = unchecked((int)0xBFFF0011);

    /// <summary>The connection was lost; the session is gone.</summary>
    public const int ErrorConnectionLost = unchecked((int)0xBFFF00A6);

    /// <summary>
    /// Negative codes are errors; warnings and completions such as SuccessMaxCount are positive.
    /// </summary>
    public static bool IsError(int status) => status < 0;

    // ----- Attributes --------------------------------------------------------------

    public const uint AttributeTimeout = 0x3FFF001A;

    /// <summary>The termination character.</summary>
    public const uint AttributeTermChar = 0x3FFF0018;

    public const uint AttributeTermCharEnabled = 0x3FFF0038;

    /// <summary>Whether a read ignores END and stops only at the termination character.</summary>
    public const uint AttributeSuppressEndEnabled = 0x3FFF0036;

    /// <summary>
    /// 0 makes an operation fail with a timeout at once instead of waiting.
    /// </summary>
    public const uint TimeoutImmediate = 0;

    // ----- Open --------------------------------------------------------------------

    /// <summary>The resource class of a raw socket.</summary>
    public const string SocketClass = "::SOCKET";

    public const uint NoLock = 0;

    /// <summary>
    /// The attribute value for an enabled flag.
    /// </summary>
    public const ulong True = 1;

    /// <summary><c>VI_FIND_BUFLEN</c>.</summary>
    public const int DescriptionLength = 256;

    /// <summary>The find expression for every instrument the host can see.</summary>
    public const string EveryInstrument = "?*INSTR";
}
