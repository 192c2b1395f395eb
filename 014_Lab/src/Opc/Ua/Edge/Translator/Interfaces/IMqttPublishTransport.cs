using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.Interfaces
{
    /// <summary>
    /// A protocol driver that lends the station its pooled broker sessions for publishing, plainly or
    /// as a Sparkplug B edge node.
    /// </summary>
    public interface IMqttPublishTransport
    {
        /// <summary>Holds a pooled session on the broker for publishing.</summary>
        IMqttPublishLease HoldForPublishing(string brokerAddress, AssetCredentials? credentials);

        /// <summary>Holds a pooled session on the broker as the Sparkplug B edge node the group and node ids name.</summary>
        ISparkplugEdgeNodeLease HoldAsSparkplugEdgeNode(string brokerAddress, AssetCredentials? credentials, string groupId, string edgeNodeId);
    }

    /// <summary>A held broker session for plain publishing; disposing it gives the session back to the pool.</summary>
    public interface IMqttPublishLease : IDisposable
    {
        /// <summary>Whether the session is connected to the broker now.</summary>
        bool IsConnected { get; }

        /// <summary>Since when the session is connected; null while it is not.</summary>
        DateTime? ConnectedSinceUtc { get; }

        /// <summary>Publishes the payload retained on the topic.</summary>
        Task<MqttPublishReceipt> PublishRetainedAsync(string topic, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken);

        /// <summary>Listens on the topics (replacing the earlier set) and hands each message over.</summary>
        Task ListenAsync(IReadOnlyCollection<string> topics, Action<MqttInboundMessage> onMessage, CancellationToken cancellationToken);
    }

    /// <summary>A held broker session that publishes as one Sparkplug B edge node.</summary>
    public interface ISparkplugEdgeNodeLease : IAsyncDisposable, IDisposable
    {
        /// <summary>The Sparkplug group id.</summary>
        string GroupId { get; }

        /// <summary>The Sparkplug edge node id.</summary>
        string EdgeNodeId { get; }

        /// <summary>Whether the session is connected and carries this node's will.</summary>
        bool IsConnected { get; }

        /// <summary>Since when this node's connection stands; null while it does not.</summary>
        DateTime? ConnectedSinceUtc { get; }

        Task<MqttPublishReceipt> PublishNodeBirthAsync(IReadOnlyList<SparkplugOutboundMetric> metrics, CancellationToken cancellationToken);

        Task<MqttPublishReceipt> PublishDeviceBirthAsync(string deviceId, IReadOnlyList<SparkplugOutboundMetric> metrics, CancellationToken cancellationToken);

        Task<MqttPublishReceipt> PublishNodeDataAsync(IReadOnlyList<SparkplugOutboundMetric> metrics, CancellationToken cancellationToken);

        Task<MqttPublishReceipt> PublishDeviceDataAsync(string deviceId, IReadOnlyList<SparkplugOutboundMetric> metrics, CancellationToken cancellationToken);

        Task<MqttPublishReceipt> PublishDeviceDeathAsync(string deviceId, CancellationToken cancellationToken);

        /// <summary>Listens for the node's and these devices' commands and hands each over.</summary>
        Task ListenForCommandsAsync(IReadOnlyCollection<string> deviceIds, Action<SparkplugInboundCommand> onCommand, CancellationToken cancellationToken);
    }
}
