namespace Opc.Ua.Edge.Translator.Interfaces
{
    /// <summary>
    /// Reports the outcome the broker claims for a publish.
    /// </summary>
    public enum MqttPublishReceiptStatus
    {
        /// <summary>
        /// The broker accepted the message.
        /// </summary>
        Delivered,

        /// <summary>
        /// The placement expected QoS 1 and the value was published at QoS 0.
        /// </summary>
        Downgraded,

        /// <summary>
        /// The broker refused the publish, typically an ACL denial, and the bytes did not go.
        /// </summary>
        Refused,

        /// <summary>
        /// The session was not connected, so nothing was sent.
        /// </summary>
        SkippedDisconnected
    }

    /// <summary>
    /// Carries the broker's answer to a write. Neither outcome means anything downstream has
    /// processed the bytes.
    /// </summary>
    /// <param name="Status">Delivered, downgraded, or refused.</param>
    /// <param name="Cause">Why the outcome is what it is, when known.</param>
    public readonly record struct MqttPublishReceipt(MqttPublishReceiptStatus Status, string? Cause)
    {
        /// <summary>
        /// Delivered with no downgrade to comment on.
        /// </summary>
        public static MqttPublishReceipt Delivered { get; } =
            new(MqttPublishReceiptStatus.Delivered, Cause: null);

        /// <summary>
        /// Gets a value indicating whether the receipt is <see cref="MqttPublishReceiptStatus.Delivered"/>.
        /// </summary>
        public bool IsDelivered => Status == MqttPublishReceiptStatus.Delivered;
    }
}
