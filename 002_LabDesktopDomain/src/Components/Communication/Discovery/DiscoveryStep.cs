namespace Lab.Desktop.Domain.Components.Communication.Discovery;

/// <summary>One line of the exploration history — its own step of the probe</summary>
/// <remarks>0.2.l — <see cref="TcpProbeEvent"/> tells which endpoint was attempted and what became of it; this line is the interpretation the operator reads — "why Standard starts before Extended", "53 SNMP selectors that do not exist were charged off".</remarks>
public sealed record DiscoveryStep
    (
        Domain.Components.Communication.Primitives.DiscoveryStepKind Kind,
        string? Target = null,
        int? UnitId = null,
        int? Hosts = null,
        int? UnitIds = null
    )
{
    /// <summary>True when the step is so serious that the vendor will not send the list</summary>
    public bool CutsTheList => Kind is Domain.Components.Communication.Primitives.DiscoveryStepKind.ScpiVisaAbsent
        or Domain.Components.Communication.Primitives.DiscoveryStepKind.SnmpWalkLimited
        or Domain.Components.Communication.Primitives.DiscoveryStepKind.SnmpBulkNotSupported
        or Domain.Components.Communication.Primitives.DiscoveryStepKind.SnmpTableTruncated;
}
