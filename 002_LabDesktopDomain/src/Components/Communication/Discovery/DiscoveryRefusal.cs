namespace Lab.Desktop.Domain.Components.Communication.Discovery;

/// <summary>A refused-type histogram line — "16 of them: object"</summary>
/// <remarks>The aggregation is reason + OPC UA type; an <see cref="Domain.Components.Communication.Primitives.DiscoveryRefusalReason.UnsupportedType"/> refusal always carries its type,
/// so the operator can see what to request from the vendor.</remarks>
/// <param name="Reason">The reason the values were refused.</param>
/// <param name="Type">The OPC UA built-in type of the refused values, when the vendor said.</param>
/// <param name="Count">The number of values refused with this reason and type.</param>
public sealed record DiscoveryRefusal(Domain.Components.Communication.Primitives.DiscoveryRefusalReason Reason, Domain.Components.Communication.Primitives.OpcUaDataType? Type, int Count);
