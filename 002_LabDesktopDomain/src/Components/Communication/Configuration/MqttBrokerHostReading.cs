using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>
/// Effective broker host of an MQTT Device address
/// (<c>mqtt://host:port?tls=true|false</c>): the host, the port when one is
/// named, the TLS flag when one is named, and the refusal when the address
/// was refused.
/// </summary>
public sealed record MqttBrokerHostReading(string Host, int? Port, bool? UseTls, ConnectorRefusal? Refusal)
{
    /// <summary>
    /// True when the address was refused; the host is then not usable as an
    /// effective host downstream.
    /// </summary>
    public bool IsRefused => Refusal is not null;
}
