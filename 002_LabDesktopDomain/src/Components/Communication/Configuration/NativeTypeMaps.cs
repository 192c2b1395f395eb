using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>
/// The native spellings of <see cref="OpcUaDataType"/> — the type names each
/// protocol's own dialect uses for a value.
/// </summary>
public static class NativeTypeMaps
{
    /// <summary>The S7 spelling of <paramref name="type"/> — for a string, its
    /// single-byte <c>STRING</c> (the overload taking a text flavour gives
    /// <c>WSTRING</c>).</summary>
    public static string S7Type(OpcUaDataType type)
    {
        // Every type not listed, String included, falls to STRING, so a new enum member silently
        // maps there.
        return type switch
        {
            OpcUaDataType.Boolean => "BOOL",
            OpcUaDataType.SByte => "SINT",
            OpcUaDataType.Byte => "USINT",
            OpcUaDataType.Int16 => "INT",
            OpcUaDataType.UInt16 => "UINT",
            OpcUaDataType.Int32 => "DINT",
            OpcUaDataType.UInt32 => "UDINT",
            OpcUaDataType.Int64 => "LINT",
            OpcUaDataType.UInt64 => "ULINT",
            OpcUaDataType.Float => "REAL",
            OpcUaDataType.Double => "LREAL",
            OpcUaDataType.DateTime => "DTL",
            _ => "STRING",
        };
    }

    /// <summary>The S7 spelling, honouring a string's text flavour.</summary>
    public static string S7Type(OpcUaDataType type, S7StringType? textType)
    {
        // A flavour other than WString, or none, keeps the single-byte STRING.
        return type == OpcUaDataType.String && textType == S7StringType.WString
            ? "WSTRING"
            : S7Type(type);
    }

    /// <summary>The EtherNet/IP (XML data access) spelling.</summary>
    public static string EipType(OpcUaDataType type)
    {
        // No DateTime entry here, unlike S7: a date maps to xsd:STRING.
        return type switch
        {
            OpcUaDataType.Boolean => "xsd:BOOL",
            OpcUaDataType.SByte => "xsd:SINT",
            OpcUaDataType.Byte => "xsd:USINT",
            OpcUaDataType.Int16 => "xsd:INT",
            OpcUaDataType.UInt16 => "xsd:UINT",
            OpcUaDataType.Int32 => "xsd:DINT",
            OpcUaDataType.UInt32 => "xsd:UDINT",
            OpcUaDataType.Int64 => "xsd:LINT",
            OpcUaDataType.UInt64 => "xsd:ULINT",
            OpcUaDataType.Float => "xsd:REAL",
            OpcUaDataType.Double => "xsd:LREAL",
            _ => "xsd:STRING",
        };
    }
}
