using Lab.Desktop.Domain.Features.Logic.Definitions;

namespace Lab.Desktop.Application.EdgeRuntime.Serving;

/// <summary>
/// One alarm in the served process image: its definition, its node identifier, and the browse path the
/// operator sees.
/// </summary>
/// <param name="Alarm">The alarm's definition.</param>
/// <param name="NodeId">The OPC UA alarm's node identifier.</param>
/// <param name="Folders">The browse path, root first.</param>
public sealed record OpcUaServedAlarm(
    AlarmDefinition Alarm,
    string NodeId,
    IReadOnlyList<OpcUaServedFolder> Folders)
{
    /// <summary>
    /// What this alarm contributes to the served set's shape: its node identifier, name and browse path.
    /// </summary>
    public string Shape => $"{NodeId}|{Alarm.Name}|{string.Join('/', Folders.Select(folder => folder.NodeId + "=" + folder.Name))}";
}
