using System.Collections.Generic;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// One Spark Plug payload: its timestamp, its sequence number and its metrics.
/// </summary>
internal sealed record SparkplugPayload(
    ulong? TimestampMs,
    ulong? Sequence,
    IReadOnlyList<SparkplugMetric> Metrics);
