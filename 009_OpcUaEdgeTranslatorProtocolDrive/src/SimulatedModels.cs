using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// A simulated data channel: its name, signal kind, data type, whether it is
/// writable, its default value, optional allowed values and polling interval.
/// </summary>
internal sealed record SimChannel(
    string Name,
    SimulatedSignalKind Kind,
    OpcUaDataType DataType,
    bool Writable = false,
    object? Default = null,
    string[]? Values = null,
    int PollingMs = 1000);

/// <summary>
/// A simulated model: its slug, display name, default instance and channels.
/// </summary>
internal sealed record SimModel(
    string Slug,
    string DisplayName,
    string DefaultInstance,
    SimChannel[] Channels);
