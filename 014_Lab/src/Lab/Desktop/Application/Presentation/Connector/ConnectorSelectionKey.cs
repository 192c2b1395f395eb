using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// Identifies a connector tree node across rebuilds of the tree, so the page can tell whether the node
/// the operator has open has changed. Nodes are rebuilt as new objects, so the key is drawn from what
/// each node stands for: its id, its path or its kind.
/// </summary>
public static class ConnectorSelectionKey
{
    /// <summary>
    /// The key of a node; a folder is keyed by its driver's kind and its path, since the same path can
    /// stand under two drivers. Null when nothing is selected.
    /// </summary>
    public static string? Of(object? node, DriverKind? driverKind) => node switch
    {
        null => null,
        DriversFolderNode => "drivers",
        ServersFolderNode => "servers",
        OpcUaServerNode => "opcua-server",
        ModbusServerNode => "modbus-server",
        StationBrokerNode => "station-broker",
        DriverGroupNode driver => "driver:" + driver.Kind,
        SerialLineNode line => "line:" + line.Id,
        MqttBrokerNode broker => "broker:" + broker.Id,
        DeviceFolderNode folder => $"folder:{driverKind}:{folder.Path}",
        DeviceNode device => "device:" + device.Id,
        ChannelNode tag => "tag:" + tag.Id,
        _ => node.GetType().Name,
    };
}
