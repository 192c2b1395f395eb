using System.Collections.Generic;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// One metric after the wire has been read, in CLR types.
///
/// A metric arrives with its data type because a Spark Plug payload is self-describing.
/// </summary>
internal sealed record SparkplugMetric(
    string? Name,
    ulong? Alias,
    ulong? TimestampMs,
    SparkplugDataType DataType,
    bool IsNull,
    bool IsHistorical,
    object? Value,
    IReadOnlyList<SparkplugProperty>? Properties = null);
