namespace Lab.Desktop.Application.EdgeRuntime.Serving;

/// <summary>
/// One folder on a served browse path: its node identifier and its display name.
/// </summary>
public sealed record OpcUaServedFolder(string NodeId, string Name);
