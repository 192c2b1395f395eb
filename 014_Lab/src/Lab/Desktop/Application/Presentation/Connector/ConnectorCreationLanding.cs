using Lab.Desktop.Application.Shell;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// Where the tree lands after a branch is created — on the branch itself, with
/// it and every branch above it opened.
/// </summary>
public static class ConnectorCreationLanding
{
    /// <summary>
    /// Null when the created object is not a known node type or cannot be found under any added
    /// driver; the caller then has nowhere to land.
    /// </summary>
    public static ConnectorLanding? Of(DriversFolderNode drivers, object created)
    {
        ArgumentNullException.ThrowIfNull(drivers);
        ArgumentNullException.ThrowIfNull(created);

        // Order matters only for readability here; each arm matches a distinct node type, and a
        // tag needs both its device and that device's driver found.
        return created switch
        {
            DriverGroupNode driver when drivers.Catalog.Contains(driver) || drivers.Drivers.Contains(driver)
                => new ConnectorLanding(drivers, driver, [drivers]),
            SerialLineNode line when DriverOf(drivers, line) is { } driver
                => new ConnectorLanding(driver, line, [drivers, driver]),
            MqttBrokerNode broker when DriverOf(drivers, broker) is { } driver
                => new ConnectorLanding(driver, broker, [drivers, driver]),
            DeviceNode device when DriverOf(drivers, device) is { } driver
                => DeviceLanding(drivers, driver, device),
            ChannelNode tag when DeviceOf(drivers, tag) is { } device
                               && DriverOf(drivers, device) is { } driver
                => TagLanding(drivers, driver, device, tag),
            _ => null,
        };
    }

    /// <summary>
    /// A device lands under whichever branch it was created in — the line it
    /// hangs on, the broker it subscribes to, or the folder it sits in.
    /// </summary>
    private static ConnectorLanding DeviceLanding(
        DriversFolderNode drivers, DriverGroupNode driver, DeviceNode device)
    {
        // The chain always starts with the folder list and driver, so its last entry is the
        // nearest branch, or the driver itself when the device sits in no line, broker or folder.
        var open = ChainAbove(drivers, driver, device);
        return new ConnectorLanding(open[^1], device, open);
    }

    /// <summary>
    /// A tag lands inside its device, the device inside the branch above it.
    /// </summary>
    private static ConnectorLanding TagLanding(
        DriversFolderNode drivers, DriverGroupNode driver, DeviceNode device, ChannelNode tag)
    {
        // The tag's own page is the device, so the device is opened too, after everything above
        // it.
        List<object> open = [.. ChainAbove(drivers, driver, device), device];
        return new ConnectorLanding(device, tag, open);
    }

    /// <summary>
    /// Everything above the device, top down — the folder list, the driver,
    /// then whichever branch holds it.
    /// </summary>
    private static List<object> ChainAbove(
        DriversFolderNode drivers, DriverGroupNode driver, DeviceNode device)
    {
        var chain = new List<object> { drivers, driver };
        // Serial lines are checked before brokers, then folders; the first branch holding the
        // device wins.
        if (driver.SerialLines.FirstOrDefault(line => line.Devices.Contains(device)) is { } line)
            chain.Add(line);
        else if (driver.MqttBrokers.FirstOrDefault(broker => broker.Devices.Contains(device)) is { } broker)
            chain.Add(broker);
        else
            chain.AddRange(FolderChain(driver.Folders, device));
        return chain;
    }

    /// <summary>The folders a device hangs beneath, outermost first.</summary>
    private static IReadOnlyList<DeviceFolderNode> FolderChain(
        IReadOnlyList<DeviceFolderNode> folders, DeviceNode device)
    {
        // Depth-first search; the first folder containing the device, directly or through a child,
        // ends the walk.
        foreach (var folder in folders)
        {
            if (folder.Devices.Contains(device))
                return [folder];

            var inChildren = FolderChain(folder.Children, device);
            if (inChildren.Count > 0)
                return [folder, ..inChildren];
        }
        // Empty when no folder holds the device, so the chain then ends at the driver.
        return [];
    }

    private static DriverGroupNode? DriverOf(DriversFolderNode drivers, SerialLineNode line) =>
        drivers.Drivers.FirstOrDefault(driver => driver.SerialLines.Contains(line));

    private static DriverGroupNode? DriverOf(DriversFolderNode drivers, MqttBrokerNode broker) =>
        drivers.Drivers.FirstOrDefault(driver => driver.MqttBrokers.Contains(broker));

    private static DriverGroupNode? DriverOf(DriversFolderNode drivers, DeviceNode device) =>
        drivers.Drivers.FirstOrDefault(driver => driver.Devices.Contains(device));

    /// <summary>
    /// Searches every device of every driver, so a tag whose device is not under an added driver
    /// yields null.
    /// </summary>
    private static DeviceNode? DeviceOf(DriversFolderNode drivers, ChannelNode tag) =>
        drivers.Drivers.SelectMany(driver => driver.Devices)
            .FirstOrDefault(device => device.Channels.Contains(tag));
}
