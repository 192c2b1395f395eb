/*
 * Gives each OPC UA data type a name in the WoT scheme and one in XSD. A type that a switch does
 * not list falls back to the string form of that scheme.
 */
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>Maps an OPC UA data type onto the WoT and XSD type names.</summary>
public static class WotTypeMap
{
    /// <summary>
    /// Every integer width collapses to "integer" and both floating types to "number"; DateTime and
    /// any unlisted type become "string".
    /// </summary>
    public static string WotType(OpcUaDataType type) => type switch
    {
        OpcUaDataType.Boolean => "boolean",
        OpcUaDataType.SByte or OpcUaDataType.Byte or
        OpcUaDataType.Int16 or OpcUaDataType.UInt16 or
        OpcUaDataType.Int32 or OpcUaDataType.UInt32 or
        OpcUaDataType.Int64 or OpcUaDataType.UInt64 => "integer",
        OpcUaDataType.Float or OpcUaDataType.Double => "number",
        _ => "string"
    };

    /// <summary>
    /// Keeps more of the width than WotType: UInt16 and Int32 share xsd:integer, UInt32 and Int64
    /// share xsd:long, and DateTime gets xsd:dateTime.
    /// </summary>
    public static string XsdType(OpcUaDataType type) => type switch
    {
        OpcUaDataType.Boolean => "xsd:boolean",
        OpcUaDataType.SByte or OpcUaDataType.Byte => "xsd:byte",
        OpcUaDataType.Int16 => "xsd:short",
        OpcUaDataType.UInt16 or OpcUaDataType.Int32 => "xsd:integer",
        OpcUaDataType.UInt32 or OpcUaDataType.Int64 => "xsd:long",
        OpcUaDataType.UInt64 => "xsd:unsignedLong",
        OpcUaDataType.Float => "xsd:float",
        OpcUaDataType.Double => "xsd:double",
        OpcUaDataType.DateTime => "xsd:dateTime",
        _ => "xsd:string"
    };
}
