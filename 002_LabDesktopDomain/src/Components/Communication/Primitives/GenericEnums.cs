namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>How a message's end is marked: by its terminator, by a set number of characters, or simply by falling quiet for a while.</summary>
public enum GenericMessageEnd
{
    /// <summary>
    /// Terminator is the default way a message ends.
    /// </summary>
    Terminator,
    FixedLength,
    SilenceGap
}

/// <summary>How a device's checksum is counted: adding the bytes up, cutting that down to a byte, XORing them, or one of the two CRCs its message type names.</summary>
public enum GenericChecksumKind
{
    /// <summary>
    /// None is the default, so an unset kind means the message carries no checksum.
    /// </summary>
    None,
    Sum,
    SumTwosComplement,
    SumTwosComplement7Bit,
    Xor,
    Crc16Modbus,
    Crc16Ccitt
}

/// <summary>Where a device's checksum stands in its message: right before the message's end, or right after it.</summary>
public enum GenericChecksumPlacement
{
    /// <summary>
    /// BeforeEnd is the default place of the checksum.
    /// </summary>
    BeforeEnd,
    AfterEnd
}

/// <summary>How a device's checksum appears on the wire: as text read as hexadecimal, or as the raw bytes themselves.</summary>
public enum GenericChecksumFormat
{
    /// <summary>
    /// HexText is the default form of the checksum on the wire.
    /// </summary>
    HexText,
    Raw
}

/// <summary>How a tag picks its value out of a message: the whole of it, the characters at a position, the field that falls at one number in a series cut apart by a separator, or what a regular expression captures.</summary>
public enum GenericExtraction
{
    /// <summary>
    /// WholeMessage is the default, so a tag takes the whole message unless told otherwise.
    /// </summary>
    WholeMessage,
    FixedPosition,
    Separator,
    RegularExpression
}

/// <summary>How a tag chooses which of a query's replies is its own: the first one at all, or the first one that begins the same way or that reads as the same way.</summary>
public enum GenericMessageFilter
{
    /// <summary>
    /// Any is the default, so a tag takes the first reply unless it names a filter.
    /// </summary>
    Any,
    StartsWith,
    Matches
}

/// <summary>How a message's own text is read when it is looked at: as the characters themselves, or as what they are — byte after byte in hexadecimal.</summary>
public enum GenericNotation
{
    /// <summary>
    /// Text is the default way a message is read.
    /// </summary>
    Text,
    Hex
}

/// <summary>Why the field that names what one tag asks or carries on a generic device's exchange is worth nothing as written.</summary>
public enum GenericTagFault
{
    None,
    RequestRequired,
    RequestUnreadable,
    /// <summary>
    /// A request set on a transport that only listens over UDP, where no request can be sent.
    /// </summary>
    RequestOverUdp,
    FilterTextRequired,
    FilterTextUnreadable,
    FilterPatternInvalid,
    StartOutOfRange,
    LengthOutOfRange,
    /// <summary>
    /// A start and length that reach past the end of a fixed-length message.
    /// </summary>
    PositionOutsideMessage,
    SeparatorRequired,
    SeparatorUnreadable,
    FieldOutOfRange,
    PatternRequired,
    PatternInvalid,
    PatternNeedsOneGroup,
    WriteTemplateRequired,
    WriteTemplateUnreadable,
    WriteTemplateNeedsValue,
    WriteFormatInvalid,
    /// <summary>
    /// A write set on a transport that only listens over UDP, where nothing can be sent.
    /// </summary>
    WriteOverUdp,
    AcknowledgementUnreadable
}

/// <summary>How a tag exchanges its message: asking for the value and taking the device's own reply, or waiting for the device to send one unasked.</summary>
public enum GenericTagMode
{
    /// <summary>
    /// RequestResponse is the default, so a tag asks for its value unless set to listen.
    /// </summary>
    RequestResponse,
    Listen
}

/// <summary>How a generic device reaches its device: as a client of it over TCP, as the only device on a serial line, or over UDP — here as the one that listens.</summary>
public enum GenericTransport
{
    /// <summary>
    /// TcpClient is the default transport.
    /// </summary>
    TcpClient,
    SerialLine,
    UdpListen
}
