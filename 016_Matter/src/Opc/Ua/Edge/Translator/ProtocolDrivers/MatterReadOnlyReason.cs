namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// Why a Matter tag is offered for reading only.
/// </summary>
internal enum MatterReadOnlyReason
{
    /// <summary>
    /// The tag is not read-only.
    /// </summary>
    None,

    /// <summary>
    /// The value is not one the table knows how to write.
    /// </summary>
    UnknownValue,

    /// <summary>
    /// The device reports the value and nothing from outside sets it.
    /// </summary>
    ReportedOnly,

    /// <summary>
    /// The device does not accept the command or write that would change it.
    /// </summary>
    NotAccepted,
}
