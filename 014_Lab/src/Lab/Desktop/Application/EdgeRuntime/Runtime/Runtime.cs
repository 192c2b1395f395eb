/*
 * Kinds of published sample, and a publisher contract that announces devices, withdraws them by
 * name and publishes tag samples.
 */
using Opc.Ua.Edge.Translator.Models;

namespace Lab.Desktop.Application.EdgeRuntime.Runtime;

public enum PublishedSampleKind
{
    Reading = 0,
    Absence = 1,
    StandIn = 2,
}

public interface IConnectorPublisher
{
    void PublishDevice(ConnectorDevice device);

    void WithdrawDevice(string deviceName);

    void PublishSample(AssetTag tag, PublishedTagSample sample);
}
