using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Opc.Ua.Edge.Translator.Interfaces;

/// <summary>
/// Immutable live state of one process-wide shared transport.
/// </summary>
/// <param name="Id">The shared transport's identifier.</param>
/// <param name="Endpoint">The shared endpoint URL.</param>
/// <param name="State">The transport's health state.</param>
/// <param name="Diagnostic">A single-line diagnostic.</param>
public sealed record SharedTransportHealthSnapshot(Guid Id, string Endpoint, SharedTransportHealthState State, string Diagnostic);

/// <summary>
/// A decoded, application-boundary Sparkplug inbound metric.
/// </summary>
/// <param name="Name">The metric name.</param>
/// <param name="Value">The metric value (null for an absent value).</param>
public sealed record SparkplugInboundMetric(string Name, object? Value);

/// <summary>
/// An application-boundary Sparkplug inbound command: the inbound topic, the addressed device id,
/// the rebirth request flag, the decoded metrics and the message's MQTT retain flag.
/// </summary>
/// <param name="Topic">The raw inbound MQTT topic.</param>
/// <param name="DeviceId">The Edge Node / Device id addressed by the topic.</param>
/// <param name="Rebirth"><see langword="true"/> for a rebirth request.</param>
/// <param name="Metrics">The decoded inbound metrics and control values.</param>
/// <param name="Retained">The inbound message's MQTT retain flag.</param>
/// <param name="Undecodable">Whether the payload could not be structurally decoded.</param>
public sealed record SparkplugInboundCommand(string Topic, string DeviceId, bool Rebirth, IReadOnlyList<SparkplugInboundMetric> Metrics, bool Retained, bool Undecodable);

/// <summary>
/// An application-boundary Sparkplug metric typed with an OPC UA primitive type for native payload encoding,
/// carrying sample quality and SourceTimestamp.
/// </summary>
/// <param name="Name">The metric name.</param>
/// <param name="Type">The metric's OPC UA primitive type.</param>
/// <param name="Value">The metric value.</param>
/// <param name="Quality">The contributing item's normalized quality.</param>
/// <param name="Timestamp">The contributing item's SourceTimestamp.</param>
public sealed record SparkplugOutboundMetric(string Name, OpcUaDataType Type, object? Value, SparkplugMetricQuality Quality, DateTimeOffset Timestamp);

/// <summary>
/// The health state of one process-wide shared transport (a serial line or a shared connection),
/// as the driver that owns it reports it.
/// </summary>
public enum SharedTransportHealthState
{
    Unknown,
    Connecting,
    Online,
    Faulted,

    // The drivers name the same three live states in their own words; each word is the state it
    // names, so every reader that tells the states apart reads them alike.
    Opening = Connecting,
    Connected = Online,
    Ready = Online,
    Healthy = Online,
    Degraded = Faulted,
    Failed = Faulted
}

/// <summary>
/// A Sparkplug metric's normalized sample quality.
/// </summary>
public enum SparkplugMetricQuality
{
    Good,
    Uncertain,
    Bad
}
