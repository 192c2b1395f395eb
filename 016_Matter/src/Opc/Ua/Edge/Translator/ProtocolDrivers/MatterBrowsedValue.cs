using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// One value a browse offers as a tag: its attribute path, the names of its cluster and of the value (with the
/// localization key of the name where the value table knows it), the type it is published as, and whether and why
/// not it is written; a scaled value carries its multiplier and unit.
/// </summary>
internal sealed record MatterBrowsedValue(
    ushort Endpoint,
    uint Cluster,
    uint Attribute,
    string ClusterName,
    string Name,
    string? NameKey,
    OpcUaDataType? Type,
    bool Writable,
    MatterReadOnlyReason ReadOnlyReason,
    double? Scale = null,
    string? Unit = null);
