namespace Lab.Desktop.Domain.Components.Communication.Abstractions;

/// <summary>
///     One MQTT station-broker client (OQ-30) — the read-side twin of v1's <c>SignalConnection</c>, adapter-tailored
///     (§H18): the client identity, the remote address read at the connect moment, and the broker-observation instant.
///     <para>
///         The record rides the diagnostic shelf (<c>monitor.md</c> P3-D2) like the Modbus section.
///     </para>
/// </summary>
public sealed record StationBrokerClient(string ClientId, string Address, DateTimeOffset ConnectedAt);
