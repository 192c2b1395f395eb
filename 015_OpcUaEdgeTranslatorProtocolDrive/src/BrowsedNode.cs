using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// One readable variable a browse of the server found: where it stands in the address space, its
/// node id in a form valid in any session, and the types and access a Thing Description gives it.
/// </summary>
internal sealed class BrowsedNode
{
    public required string BrowsePath { get; init; }

    public required string ExpandedNodeId { get; init; }

    public TypeEnum WoTType { get; init; }

    public TypeString XsdType { get; init; }

    /// <summary>The DataType node id of the built-in type, e.g. "i=11"; null when the type is unknown.</summary>
    public string? OpcUaType { get; init; }

    public bool ReadOnly { get; init; }
}
