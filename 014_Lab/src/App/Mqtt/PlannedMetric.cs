using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace App.Mqtt;

/// <summary>
/// One planned metric with its declared birth type.
/// </summary>
internal sealed record PlannedMetric(
    MqttPublishEntry Row, string DeviceId, string Name, OpcUaDataType Type, string? AlarmMember = null)
{
    /// <summary>Whether the peer may write this metric (true only for writable entries whose kind takes writes).</summary>
    public bool TakesWrites => AlarmMember is null && Row is not null && Row.Writable && Row.KindTakesWrites;
}
