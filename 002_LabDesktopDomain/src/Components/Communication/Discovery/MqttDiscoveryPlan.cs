using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Discovery;

/// <summary>
/// A validated MQTT scan: the broker it listens on (its connection and sign-in), how long, and what to
/// listen to — the plain topics under a filter, Sparkplug B births (in one group and edge node, or all of
/// them), or both.
/// </summary>
public sealed record MqttDiscoveryPlan : DeviceDiscoveryOptions
{
    /// <summary>The shortest listening time a scan takes, in seconds.</summary>
    public const int MinimumListenSeconds = 1;

    /// <summary>The longest listening time a scan takes, in seconds.</summary>
    public const int MaximumListenSeconds = 300;

    private MqttDiscoveryPlan(MqttEndpoint broker, string? username, string? password, MqttDiscoveryOptions options)
    {
        Broker = broker;
        Username = username;
        Password = password;
        ListenSeconds = options.ListenSeconds;
        TopicFilter = options.TopicFilter;
        // With no topic filter a scan listens for Sparkplug B births, in every group.
        ListensForSparkplug = options.ListensForSparkplug || options.TopicFilter is null;
        SparkplugGroupId = options.ListensForSparkplug ? options.SparkplugGroupId : null;
        SparkplugEdgeNodeId = options.ListensForSparkplug ? options.SparkplugEdgeNodeId : null;
    }

    /// <summary>The broker's connection, as a plain endpoint.</summary>
    public MqttEndpoint Broker { get; }

    public string? Username { get; }

    public string? Password { get; }

    public int ListenSeconds { get; }

    /// <summary>The plain topics listened to, or null for none.</summary>
    public string? TopicFilter { get; }

    public bool ListensForSparkplug { get; }

    /// <summary>The Sparkplug group listened to, or null for every group.</summary>
    public string? SparkplugGroupId { get; }

    /// <summary>The Sparkplug edge node listened to (within its group), or null for every edge node.</summary>
    public string? SparkplugEdgeNodeId { get; }

    /// <summary>The filter Sparkplug births are listened for with, or null when the scan listens for none.</summary>
    public string? SparkplugFilter => !ListensForSparkplug ? null
        : SparkplugGroupId is { Length: > 0 } group && SparkplugEdgeNodeId is { Length: > 0 } node
            ? MqttTopic.SparkplugEdgeNodeFilter(group, node)
            : SparkplugGroupId is { Length: > 0 } onlyGroup
                ? $"spBv1.0/{onlyGroup}/#"
                : MqttTopic.SparkplugAllFilter;

    /// <summary>Validates a scan of <paramref name="broker"/>; a refusal names what is wrong.</summary>
    /// <exception cref="ConnectorInputRefusalException">The options do not fit the broker or each other.</exception>
    public static MqttDiscoveryPlan Create(MqttBroker broker, MqttDiscoveryOptions options)
    {
        ArgumentNullException.ThrowIfNull(broker);
        ArgumentNullException.ThrowIfNull(options);

        if (broker.Id != options.BrokerId)
            throw Refused(ConnectorRefusalReason.MqttDiscoveryBrokerMismatch);
        if (options.ListenSeconds is < MinimumListenSeconds or > MaximumListenSeconds)
            throw Refused(ConnectorRefusalReason.MqttDiscoveryListenOutOfRange, MinimumListenSeconds, MaximumListenSeconds);
        if (options.TopicFilter is { } filter && !MqttTopic.IsTopicFilter(filter))
            throw Refused(ConnectorRefusalReason.MqttDiscoveryTopicFilterInvalid, filter);

        // The endpoint validates the broker's own settings (host, port, keep-alive, client id).
        var endpoint = MqttEndpoint.Create(broker.Id, broker.Host, broker.Port, broker.UseTls, broker.ClientId,
            broker.KeepAliveSeconds, MqttDeviceMode.Plain);
        return new MqttDiscoveryPlan(endpoint,
            string.IsNullOrWhiteSpace(broker.Username) ? null : broker.Username.Trim(),
            string.IsNullOrEmpty(broker.Password) ? null : broker.Password,
            options);
    }

    public override string ToString()
    {
        // The password is left out of the text form.
        return $"MqttDiscoveryPlan {{ Broker = {Broker}, UserName = {Username}, ListenSeconds = {ListenSeconds}, TopicFilter = {TopicFilter}, Sparkplug = {SparkplugFilter} }}";
    }

    private static ConnectorInputRefusalException Refused(ConnectorRefusalReason reason, params object[] arguments)
    {
        return new ConnectorInputRefusalException(ConnectorRefusal.For(reason, arguments));
    }
}
