namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// How a value is typed on a Matter cluster.
/// </summary>
internal enum MatterValueType
{
    /// <summary>
    /// A true or false.
    /// </summary>
    Boolean,

    /// <summary>
    /// An unsigned byte.
    /// </summary>
    Unsigned8,

    /// <summary>
    /// An unsigned sixteen bit number.
    /// </summary>
    Unsigned16,

    /// <summary>
    /// A signed sixteen bit number.
    /// </summary>
    Signed16,
}
