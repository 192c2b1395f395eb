using Opc.Ua.Edge.Translator.Models;

namespace Lab.Desktop.Application.EdgeRuntime.Runtime;

/// <summary>
/// One point the connector publishes: the property name it publishes under, and the tag to read it with.
/// </summary>
public sealed record ConnectorDevicePoint(string PropertyName, AssetTag Tag);
