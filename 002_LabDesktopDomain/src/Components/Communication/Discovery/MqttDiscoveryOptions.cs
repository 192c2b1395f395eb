namespace Lab.Desktop.Domain.Components.Communication.Discovery;

/// <summary>
/// The options of an MQTT discovery: the broker listened on, for how long, and the topic filter
/// (null listens to everything, or to the Sparkplug B scope when <see cref="ListensForSparkplug"/>).
/// </summary>
public sealed record MqttDiscoveryOptions(Guid BrokerId, int ListenSeconds, string? TopicFilter = null) : DeviceDiscoveryOptions
{
    public bool ListensForSparkplug { get; init; }
    public string? SparkplugGroupId { get; init; }
    public string? SparkplugEdgeNodeId { get; init; }
}
