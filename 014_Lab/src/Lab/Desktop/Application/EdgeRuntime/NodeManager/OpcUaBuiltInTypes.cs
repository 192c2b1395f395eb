/*
 * Maps each supported OPC UA data type to its numeric built-in type identifier, then formats that
 * identifier as a node id string in the base OPC UA namespace; any other enum value throws
 * NotSupportedException.
 */
using System;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.EdgeRuntime.NodeManager;

public static class OpcUaBuiltInTypes
{
    private const string BaseNamespaceUri = "http://opcfoundation.org/UA/";

    public static uint Identifier(OpcUaDataType type) => type switch
    {
        OpcUaDataType.Boolean => 1,
        OpcUaDataType.SByte => 2,
        OpcUaDataType.Byte => 3,
        OpcUaDataType.Int16 => 4,
        OpcUaDataType.UInt16 => 5,
        OpcUaDataType.Int32 => 6,
        OpcUaDataType.UInt32 => 7,
        OpcUaDataType.Int64 => 8,
        OpcUaDataType.UInt64 => 9,
        OpcUaDataType.Float => 10,
        OpcUaDataType.Double => 11,
        OpcUaDataType.String => 12,
        OpcUaDataType.DateTime => 13,
        OpcUaDataType.Guid => 14,
        OpcUaDataType.ByteString => 15,
        _ => throw new NotSupportedException($"Unmapped OPC UA data type '{type}'.")
    };

    public static string NodeId(OpcUaDataType type) =>
        $"nsu={BaseNamespaceUri};i={Identifier(type)}";
}
