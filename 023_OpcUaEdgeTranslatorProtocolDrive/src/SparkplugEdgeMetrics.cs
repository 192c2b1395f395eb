using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.Interfaces;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// Turns what the translator publishes — its outbound data items, and a publish definition's own
/// scalars — into metrics on a Sparkplug node's wire.
/// <para>
/// Quality rides as a <c>Quality</c> Int32 property on every metric: 192 for Good, 64 for Uncertain
/// and 0 for Bad.
/// </para>
/// </summary>
internal static class SparkplugEdgeMetrics
{
    /// <summary>The property that carries a metric's quality.</summary>
    public const string QualityProperty = "Quality";

    /// <summary>Good.</summary>
    public const uint GoodQuality = 192;

    /// <summary>Uncertain.</summary>
    public const uint UncertainQuality = 64;

    /// <summary>Bad.</summary>
    public const uint BadQuality = 0;

    /// <summary>Sparkplug's type for a data item's kind; any kind without its own maps to String.</summary>
    public static SparkplugDataType TypeOf(OpcUaDataType type) => type switch
    {
        OpcUaDataType.Boolean => SparkplugDataType.Boolean,
        OpcUaDataType.SByte => SparkplugDataType.Int8,
        OpcUaDataType.Byte => SparkplugDataType.UInt8,
        OpcUaDataType.Int16 => SparkplugDataType.Int16,
        OpcUaDataType.UInt16 => SparkplugDataType.UInt16,
        OpcUaDataType.Int32 => SparkplugDataType.Int32,
        OpcUaDataType.UInt32 => SparkplugDataType.UInt32,
        OpcUaDataType.Int64 => SparkplugDataType.Int64,
        OpcUaDataType.UInt64 => SparkplugDataType.UInt64,
        OpcUaDataType.Float => SparkplugDataType.Float,
        OpcUaDataType.Double => SparkplugDataType.Double,
        OpcUaDataType.DateTime => SparkplugDataType.DateTime,
        OpcUaDataType.Guid => SparkplugDataType.Uuid,
        OpcUaDataType.ByteString => SparkplugDataType.Bytes,
        _ => SparkplugDataType.String
    };

    /// <summary>
    /// Any quality that is neither Good nor Uncertain, including values not named in the enum, is
    /// sent as Bad (0).
    /// </summary>
    public static uint QualityCode(SparkplugMetricQuality quality) => quality switch
    {
        SparkplugMetricQuality.Good => GoodQuality,
        SparkplugMetricQuality.Uncertain => UncertainQuality,
        _ => BadQuality
    };

    /// <summary>The wire metric a data item or a publish-definition scalar becomes, stamped with the moment the value is as of.</summary>
    public static SparkplugMetric MetricOf(SparkplugOutboundMetric metric)
    {
        ArgumentNullException.ThrowIfNull(metric);

        var type = TypeOf(metric.Type);
        // All timestamps are converted through UtcDateTime, so the milliseconds sent on the wire
        // never depend on the offset the value was recorded with.
        var timestamp = SparkplugValues.ToMilliseconds(metric.Timestamp.UtcDateTime);
        IReadOnlyList<SparkplugProperty> properties =
        [
            new SparkplugProperty(QualityProperty, SparkplugDataType.Int32, QualityCode(metric.Quality))
        ];
        // The value is first brought to the item's own OPC UA kind and then to the wire kind. A
        // null at either step makes the metric carry Null.
        var value = Wire(type, ValueConversion.CoerceToOpcUaType(metric.Value, metric.Type), metric.Name, timestamp);
        // The Null flag comes from the converted value, so a value that cannot be carried in its
        // kind is sent as Null instead of being dropped.
        return new SparkplugMetric(metric.Name, default, timestamp, type, IsNull: value is null,
            IsHistorical: false, value, properties);
    }

    /// <summary>The metric's value in Sparkplug's wire kind. Null when the item does not have one — a value that refused its kind — and that metric then carries Null rather than a stand-in.</summary>
    private static object? Wire(SparkplugDataType type, object? value, string name, ulong stamp)
    {
        if (value is null)
        {
            return null;
        }

        // An already-counted byte buffer needs no conversion, and the conversion would copy it for nothing.
        if (type == SparkplugDataType.Bytes)
        {
            // A Bytes metric whose value is not a byte[] becomes null, so it is sent as Null.
            return value as byte[];
        }

        try
        {
            // Only ArgumentException is caught. Any other exception from the conversion reaches
            // the caller of MetricOf.
            return SparkplugValues.ForWrite(name, type, value, stamp).Value;
        }
        catch (ArgumentException)
        {
            // The value cannot be carried in this kind. The metric says Null rather than carrying a
            // wrong number.
            return null;
        }
    }
}
