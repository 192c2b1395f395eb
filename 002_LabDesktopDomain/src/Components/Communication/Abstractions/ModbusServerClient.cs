namespace Lab.Desktop.Domain.Components.Communication.Abstractions;

/// <summary>
///     One ModbusTcpSlave client connection (OQ-30) — the adapter-collected read-side twin of v1's
///     <c>SignalConnection</c>: remote address and the connect instant the session's age derives from
///     (v1 <c>ConnectedOn</c>). The collector holds the live record; the monitor's section reads the snapshot list
///     through the read-only surface, so this type carries no collection internals.
/// </summary>
public sealed record ModbusServerClient(string Address, DateTimeOffset ConnectedAt);
