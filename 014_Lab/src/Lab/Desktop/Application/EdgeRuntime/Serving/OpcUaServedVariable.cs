using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Definitions;

namespace Lab.Desktop.Application.EdgeRuntime.Serving;

/// <summary>
/// One declared variable in the served process image: its definition, its node identifier, the browse path the
/// operator sees, its serving type, and whether writes from a client are allowed.
/// </summary>
/// <param name="Variable">The variable's definition.</param>
/// <param name="NodeId">The OPC UA variable's node identifier.</param>
/// <param name="Folders">The browse path, root first.</param>
/// <param name="Type">The type this variable is served at.</param>
/// <param name="Writable">True when a client may write the variable.</param>
public sealed record OpcUaServedVariable(
    VariableDefinition Variable,
    string NodeId,
    IReadOnlyList<OpcUaServedFolder> Folders,
    OpcUaDataType Type,
    bool Writable)
{
    /// <summary>
    /// What this variable contributes to the served set's shape: its node identifier, name, served type,
    /// writability and browse path.
    /// </summary>
    public string Shape => $"{NodeId}|{Variable.Name}|{Type}|{Writable}|{string.Join('/', Folders.Select(folder => folder.NodeId + "=" + folder.Name))}";
}
