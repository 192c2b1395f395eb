using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;

namespace Lab.Desktop.Application.EdgeRuntime.Runtime;

/// <summary>
/// One device the connector publishes: its name, its description, the driver that reads it, and its points.
/// </summary>
public sealed class ConnectorDevice(string name, ThingDescription description, IProtocolDriver driver, IReadOnlyList<ConnectorDevicePoint> points)
{
    public string Name { get; } = name;

    public ThingDescription Description { get; } = description;

    public IProtocolDriver Driver { get; } = driver;

    public IReadOnlyList<ConnectorDevicePoint> Points { get; } = points;
}
