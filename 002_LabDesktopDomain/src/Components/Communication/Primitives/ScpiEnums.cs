namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>Everything wrong with an SCPI device's connection, at save time.</summary>
public enum ScpiDeviceFault
{
    /// <summary>
    /// None is the default, so an unset fault means the connection can be saved.
    /// </summary>
    None,
    PortOutOfRange,
    VisaResourceRequired,
    VisaResourceInvalid,
    TimeoutOutOfRange,
    SetupCommandInvalid,
    /// <summary>
    /// A setup text longer than allowed.
    /// </summary>
    SetupTooLong
}

/// <summary>Everything wrong with one SCPI tag's query or write command.</summary>
public enum ScpiTagFault
{
    /// <summary>
    /// None is the default, so an unset fault means the tag's commands are usable.
    /// </summary>
    None,
    QueryRequired,
    QueryInvalid,
    FieldOutOfRange,
    WriteCommandRequired,
    WriteCommandInvalid,
    /// <summary>
    /// A write command with no place for the value.
    /// </summary>
    WriteCommandNeedsValue,
    WriteFormatInvalid
}

/// <summary>How an SCPI message ends its line.</summary>
public enum ScpiTerminator
{
    /// <summary>
    /// Lf is the default terminator.
    /// </summary>
    Lf,
    CrLf,
    Cr
}

/// <summary>How an SCPI device is reached: over TCP, a serial line, or VISA.</summary>
public enum ScpiTransport
{
    /// <summary>
    /// Tcp is the default transport.
    /// </summary>
    Tcp,
    SerialLine,
    Visa
}

/// <summary>How a write to an SCPI device is checked afterwards.</summary>
public enum ScpiWriteCheck
{
    /// <summary>
    /// ErrorQueue is the default check, and None, last, turns checking off.
    /// </summary>
    ErrorQueue,
    CompletionAndErrorQueue,
    None
}
