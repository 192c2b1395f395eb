namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>Everything wrong with a generic device's connection, at save time: a request the connection could not carry, a terminator, a framing rule asked for without its operand, a length, a gap or a timeout out of range, or a checksum that cannot be checked against what its message would hold.</summary>
public enum GenericDeviceFault
{
    /// <summary>
    /// None is the default, so an unset fault means the connection can be saved.
    /// </summary>
    None,
    PortRequired,
    StartMarkerUnreadable,
    TerminatorRequired,
    TerminatorUnreadable,
    MessageLengthOutOfRange,
    SilenceGapOutOfRange,
    ResponseTimeoutOutOfRange,
    ChecksumSkipOutOfRange,
    /// <summary>
    /// A checksum placed after the end needs a terminator to stand after.
    /// </summary>
    ChecksumAfterEndNeedsTerminator,
    /// <summary>
    /// A checksum longer than the message it would be counted over.
    /// </summary>
    ChecksumLongerThanMessage,
    SilenceTimeoutOutOfRange
}
