using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// What the connector tree's New menu offers, decided apart from the dropdown —
/// which drivers are still to add, which verbs each node takes, and what a
/// branch holds.
/// </summary>
public static class ConnectorNewMenu
{
    public static IReadOnlyList<DriverGroupNode> DriversToAdd(DriversFolderNode folder)
    {
        ArgumentNullException.ThrowIfNull(folder);
        // Only drivers that are available and not yet added are offered, sorted by driver
        // category.
        return DriverCategories.InOrder(
            folder.Catalog.Where(driver => driver.IsDriverAvailable && !driver.IsAdded),
            driver => driver.Driver);
    }

    /// <summary>Every added driver, in the order it sits in the tree.</summary>
    public static IReadOnlyList<DriverGroupNode> Drivers(DriversFolderNode folder)
    {
        ArgumentNullException.ThrowIfNull(folder);
        return folder.Drivers;
    }

    /// <summary>What a node's New menu offers, trimmed to what this node takes.</summary>
    public static IReadOnlyList<ConnectorNewMenuVerb> VerbsOf(DriverGroupNode driver, object node)
    {
        ArgumentNullException.ThrowIfNull(driver);
        ArgumentNullException.ThrowIfNull(node);

        // The driver argument is read only when the node is the driver itself; other nodes get a
        // fixed list or none.
        return node switch
        {
            DriverGroupNode => DriverVerbs(driver),
            SerialLineNode or MqttBrokerNode => [ConnectorNewMenuVerb.NewDevice],
            DeviceFolderNode folder => FolderVerbs(folder),
            DeviceNode => [ConnectorNewMenuVerb.NewTag],
            _ => [],
        };
    }

    private static IReadOnlyList<ConnectorNewMenuVerb> FolderVerbs(DeviceFolderNode folder)
    {
        List<ConnectorNewMenuVerb> verbs = [ConnectorNewMenuVerb.NewDevice];
        // Subfolders are offered only while the folder's path depth is below two, which caps how
        // deep folders nest.
        if (DeviceFolderPath.Depth(folder.Path) < 2)
            verbs.Add(ConnectorNewMenuVerb.NewSubfolder);
        return verbs;
    }

    /// <summary>What a node's branches hold, in the order the tree draws them.</summary>
    public static IReadOnlyList<object> BranchesOf(object node)
    {
        ArgumentNullException.ThrowIfNull(node);
        // Driver arms are tried in order, so a Modbus RTU driver shows only its serial lines and
        // an MQTT driver only its brokers, before the mixed and plain row lists.
        return node switch
        {
            DriverGroupNode driver when driver.IsModbusRtu => [.. driver.SerialLines],
            DriverGroupNode driver when driver.IsMqtt => [.. driver.MqttBrokers],
            DriverGroupNode driver when driver.MixesLinesAndDevices => driver.LineAndDeviceRows,
            DriverGroupNode driver => driver.DeviceRows,
            SerialLineNode line => [.. line.Devices],
            MqttBrokerNode broker => [.. broker.Devices],
            DeviceFolderNode folder => folder.Rows,
            _ => [],
        };
    }

    private static IReadOnlyList<ConnectorNewMenuVerb> DriverVerbs(DriverGroupNode driver)
    {
        List<ConnectorNewMenuVerb> verbs = [];
        // Devices are added directly only to drivers without transport parents; Matter devices are
        // paired instead of created.
        if (!driver.HasTransportParents && !driver.IsMatter)
            verbs.Add(ConnectorNewMenuVerb.NewDevice);
        if (driver.CarriesSerialLines)
            verbs.Add(ConnectorNewMenuVerb.NewSerialLine);
        if (driver.IsMqtt)
            verbs.Add(ConnectorNewMenuVerb.NewBroker);
        if (driver.IsMatter)
            verbs.Add(ConnectorNewMenuVerb.PairDevice);
        // Folders are likewise offered only when devices hang directly on the driver.
        if (!driver.HasTransportParents)
            verbs.Add(ConnectorNewMenuVerb.NewFolder);
        return verbs;
    }
}
