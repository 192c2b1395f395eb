namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// How a value is put into a tag.
/// </summary>
internal enum MatterValueChange
{
    /// <summary>
    /// The device reports it and nothing from outside changes it.
    /// </summary>
    ReadOnly,

    /// <summary>
    /// A cluster command sets it.
    /// </summary>
    Command,

    /// <summary>
    /// A write of the attribute itself.
    /// </summary>
    WritableAttribute,
}
