using System;

namespace Opc.Ua.Edge.Translator.Interfaces
{
    /// <summary>
    /// Carries one MQTT message received after the bridge has accepted its subscription.
    /// </summary>
    /// <param name="Topic">The publisher-supplied, case-sensitive topic.</param>
    /// <param name="Payload">The message body, possibly empty.</param>
    /// <param name="Retained">Whether the publisher marked the message retained.</param>
    /// <param name="ArrivedUtc">The bridge's UTC arrival timestamp.</param>
    public sealed record MqttInboundMessage(
        string Topic,
        ReadOnlyMemory<byte> Payload,
        bool Retained,
        DateTime ArrivedUtc);
}
