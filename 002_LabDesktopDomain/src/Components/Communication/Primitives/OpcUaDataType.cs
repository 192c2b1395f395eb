namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>The types a served OPC UA variable carries: the scalar kinds a plant device reports.</summary>
public enum OpcUaDataType
{
    /// <summary>
    /// Boolean is the default type.
    /// </summary>
    Boolean,
    SByte,
    Byte,
    Int16,
    UInt16,
    Int32,
    UInt32,
    Int64,
    UInt64,
    Float,
    Double,
    String,
    DateTime,
    Guid,
    ByteString
}
