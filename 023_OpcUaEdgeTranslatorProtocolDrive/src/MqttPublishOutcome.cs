using Lab.Desktop.Domain.Components.Communication.Definitions;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// The result of the write path's MQTT publish.
    /// </summary>
    /// <remarks>
    /// A publish the broker accepted is <see cref="Accepted"/>. One that was refused or never
    /// arrived answers through <see cref="Coded"/> with a <see cref="WriteRefusal"/>, carrying
    /// the detail in <see cref="Refusal"/>.
    /// </remarks>
    /// <param name="Delivered">
    /// <see langword="true"/> when the publish was accepted by the broker.
    /// </param>
    /// <param name="Refusal">
    /// Why the publish failed. A delivered outcome leaves it <see langword="null"/>.
    /// </param>
    /// <param name="Coded">The domain refusal reported for a failed publish.</param>
    internal readonly record struct MqttPublishOutcome(bool Delivered, string? Refusal, WriteRefusal? Coded = null)
    {
        /// <summary>The outcome of a publish the broker accepted.</summary>
        public static MqttPublishOutcome Accepted { get; } = new(true, null);

        /// <summary>
        /// A refused outcome always carries both a reason text and a domain code; only Accepted
        /// leaves both null.
        /// </summary>
        public static MqttPublishOutcome Refused(string reason, WriteRefusal coded) => new(false, reason, coded);
    }
}
