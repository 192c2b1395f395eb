/*
 * Maps each OPC UA data type to the CLR type its values read and write as, and sorts the numeric
 * types into integer and real groups, which IsNumeric joins.
 */
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>Which CLR type an OPC UA data type reads and writes as.</summary>
public static class OpcUaClrType
{
    /// <summary>
    /// An unlisted type falls to object instead of throwing, so every input yields a type.
    /// </summary>
    public static Type ClrType(OpcUaDataType type) => type switch
    {
        OpcUaDataType.Boolean => typeof(bool),
        OpcUaDataType.SByte => typeof(sbyte),
        OpcUaDataType.Byte => typeof(byte),
        OpcUaDataType.Int16 => typeof(short),
        OpcUaDataType.UInt16 => typeof(ushort),
        OpcUaDataType.Int32 => typeof(int),
        OpcUaDataType.UInt32 => typeof(uint),
        OpcUaDataType.Int64 => typeof(long),
        OpcUaDataType.UInt64 => typeof(ulong),
        OpcUaDataType.Float => typeof(float),
        OpcUaDataType.Double => typeof(double),
        OpcUaDataType.String => typeof(string),
        OpcUaDataType.DateTime => typeof(DateTime),
        OpcUaDataType.Guid => typeof(Guid),
        OpcUaDataType.ByteString => typeof(byte[]),
        // No CLR type of its own to name.
        _ => typeof(object),
    };

    /// <summary>
    /// The eight signed and unsigned types from one to eight bytes; Boolean does not count as an
    /// integer here.
    /// </summary>
    public static bool IsInteger(OpcUaDataType type) =>
        type is OpcUaDataType.SByte or OpcUaDataType.Byte
            or OpcUaDataType.Int16 or OpcUaDataType.UInt16
            or OpcUaDataType.Int32 or OpcUaDataType.UInt32
            or OpcUaDataType.Int64 or OpcUaDataType.UInt64;

    /// <summary>
    /// Only Float and Double count as real, so DateTime is neither integer nor real.
    /// </summary>
    public static bool IsReal(OpcUaDataType type) =>
        type is OpcUaDataType.Float or OpcUaDataType.Double;

    /// <summary>
    /// Boolean, String and every unlisted type return false.
    /// </summary>
    public static bool IsNumeric(OpcUaDataType type) => IsInteger(type) || IsReal(type);
}
