using App.Mqtt;
using Lab.Desktop.Application.EdgeRuntime.Drivers;
using Lab.Desktop.Application.Workers;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.Interfaces;

namespace EdgeRuntime.Serving.OpcUaServedList;

/// <summary>
/// Finds the publish transport of whichever driver is currently loaded, rather than holding one that a reload would replace.
/// </summary>
internal sealed class MqttTransportProvider : IMqttPublishSource
{
    private readonly ConnectorWorker worker;

    public MqttTransportProvider(ConnectorWorker worker)
    {
        this.worker = worker ?? throw new ArgumentNullException(nameof(worker));
    }

    /// <summary>
    /// Looked up on every read, so a reload that replaces the driver is picked up; null when no
    /// hosted MQTT driver is loaded or it has no publish transport.
    /// </summary>
    public IMqttPublishTransport? Current =>
        worker.FindProtocolDriver(Driver.For(DriverKind.Mqtt).Scheme)?.Item1 as IMqttPublishTransport;
}
