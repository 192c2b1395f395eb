using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// A tree node's place in the connector tree (driver, serial line or MQTT broker,
/// device folder, device, channel), by which the node can be found again after the
/// tree's <see cref="DriverGroupNode"/> objects have been rebuilt.
/// </summary>
public sealed class ConnectorTreePlace
{
    /// <param name="row">The kind of node the place points to.</param>
    /// <param name="driver">The driver kind the place belongs to.</param>
    /// <param name="id">The line, broker or device Id (for a channel, the Id of the device holding it).</param>
    /// <param name="tagId">The channel's Id (channel places only).</param>
    /// <param name="path">The folder path (device folder places only).</param>
    private ConnectorTreePlace(SelectionContextType row, DriverKind driver, Guid id = default, Guid tagId = default, string? path = null)
    {
        Row = row;
        Driver = driver;
        Id = id;
        TagId = tagId;
        Path = path;
    }

    /// <summary>The kind of node the place points to.</summary>
    public SelectionContextType Row { get; }

    /// <summary>The driver kind the place belongs to.</summary>
    public DriverKind Driver { get; }

    /// <summary>The line, broker or device Id (for a channel, the Id of the device holding it).</summary>
    public Guid Id { get; }

    /// <summary>The channel's Id (channel places only).</summary>
    public Guid TagId { get; }

    /// <summary>The folder path (device folder places only).</summary>
    public string? Path { get; }

    /// <summary>
    /// The place chain of a node, the node first and then its parents up to its driver;
    /// empty when the node cannot be placed in <paramref name="groups"/>.
    /// </summary>
    public static IReadOnlyList<ConnectorTreePlace> ChainOf(object? node, IReadOnlyList<DriverGroupNode> groups)
    {
        ArgumentNullException.ThrowIfNull(groups);
        switch (node)
        {
            case DriverGroupNode group:
                return OfDriverChain(group.Kind);
            // The membership check keeps a line from a different tree from being placed by an Id
            // that happens to match.
            case SerialLineNode line when groups.Any(group => group.SerialLines.Contains(line)):
                return OfLineChain(line.DriverKind, line.Id);
            case MqttBrokerNode broker when groups.Any(group => group.MqttBrokers.Contains(broker)):
                return OfBrokerChain(broker.Id);
            // Folders are matched by identity through the whole sub-folder tree, since a folder
            // carries only its path and not its driver.
            case DeviceFolderNode folderNode:
                {
                    // The folder belongs to the driver group whose folder tree holds it.
                    var group = groups.FirstOrDefault(@group => Holds(@group.Folders, folderNode));
                    return group is null
                        ? Array.Empty<ConnectorTreePlace>()
                        : OfFolderChain(group.Kind, folderNode.Path);
                }
            case DeviceNode device when groups.Any(group => group.Devices.Contains(device)):
                return OfDeviceChain(device);
            case ChannelNode tag:
                {
                    // A channel is placed through the first device in any group that holds it; the
                    // holder's kind and Id become the place's Driver and Id.
                    var holder = groups.SelectMany(group => group.Devices).FirstOrDefault(device => device.Channels.Contains(tag));
                    return holder is null ? Array.Empty<ConnectorTreePlace>() : OfTagChain(tag, holder);
                }
        }
        // Kept nodes and unknown kinds land here; callers treat an empty chain as not placeable.
        return Array.Empty<ConnectorTreePlace>();
    }

    /// <summary>The chain of a driver group: its driver only.</summary>
    internal static IReadOnlyList<ConnectorTreePlace> OfDriverChain(DriverKind kind) =>
        [OfDriver(kind)];

    /// <summary>The chain of a serial line: the line, then its driver.</summary>
    internal static IReadOnlyList<ConnectorTreePlace> OfLineChain(DriverKind kind, Guid lineId) =>
        [OfLine(kind, lineId), OfDriver(kind)];

    /// <summary>The chain of an MQTT broker: the broker, then the MQTT client driver.</summary>
    internal static IReadOnlyList<ConnectorTreePlace> OfBrokerChain(Guid brokerId) =>
        [OfBroker(brokerId), OfDriver(DriverKind.Mqtt)];

    /// <summary>The chain of a device folder: the folder at <paramref name="path"/>, each of its ancestor folders, then its driver.</summary>
    internal static IReadOnlyList<ConnectorTreePlace> OfFolderChain(DriverKind kind, string path)
    {
        var chain = new List<ConnectorTreePlace>();
        AddFolders(chain, kind, path);
        chain.Add(OfDriver(kind));
        return chain;
    }

    /// <summary>The chain of a device (see <see cref="AddDevice"/>).</summary>
    internal static IReadOnlyList<ConnectorTreePlace> OfDeviceChain(DeviceNode device)
    {
        var chain = new List<ConnectorTreePlace>();
        AddDevice(chain, device);
        return chain;
    }

    /// <summary>The chain of a channel: the channel (Id = the holding device's Id, TagId = the channel's Id), then the device's chain.</summary>
    internal static IReadOnlyList<ConnectorTreePlace> OfTagChain(ChannelNode tag, DeviceNode holder)
    {
        // The channel place stores the holder's Id in Id and its own in TagId, because FindIn
        // reaches a channel only through its device.
        var chain = new List<ConnectorTreePlace> { new(SelectionContextType.Tag, holder.Kind, holder.Id, tag.Id) };
        AddDevice(chain, holder);
        return chain;
    }

    /// <summary>
    /// Searches the node the place points to in <paramref name="groups"/> — null,
    /// when there is no longer one.
    /// </summary>
    public object? FindIn(IReadOnlyList<DriverGroupNode> groups)
    {
        ArgumentNullException.ThrowIfNull(groups);
        // Every place is resolved from its driver group first; when the driver group itself is
        // gone, nothing under it can be found.
        var group = groups.FirstOrDefault(group => group.Kind == Driver);
        if (group is null)
        {
            return null;
        }
        return Row switch
        {
            SelectionContextType.Driver => group,
            SelectionContextType.SerialLine => group.SerialLines.FirstOrDefault(line => line.Id == Id),
            SelectionContextType.MqttBroker => group.MqttBrokers.FirstOrDefault(broker => broker.Id == Id),
            SelectionContextType.DeviceFolder => FindFolder(group.Folders, Path),
            SelectionContextType.Device => group.Devices.FirstOrDefault(device => device.Id == Id),
            SelectionContextType.Tag => group.Devices.FirstOrDefault(device => device.Id == Id)?.Channels.FirstOrDefault(tag => tag.Id == TagId),
            _ => null,
        };
    }

    private static ConnectorTreePlace OfDriver(DriverKind kind) => new(SelectionContextType.Driver, kind);

    private static ConnectorTreePlace OfLine(DriverKind kind, Guid lineId) => new(SelectionContextType.SerialLine, kind, lineId);

    /// <summary>A broker place under the MQTT client driver.</summary>
    private static ConnectorTreePlace OfBroker(Guid brokerId) => new(SelectionContextType.MqttBroker, DriverKind.Mqtt, brokerId);

    /// <summary>
    /// Adds a device's place to <paramref name="chain"/>, then its serial line when it
    /// shows one, else its MQTT broker for an MQTT client device, else its folders, and
    /// last its driver.
    /// </summary>
    private static void AddDevice(List<ConnectorTreePlace> chain, DeviceNode device)
    {
        chain.Add(new ConnectorTreePlace(SelectionContextType.Device, device.Kind, device.Id));
        // The branches mirror where the tree shows the device: under its serial line, under its
        // broker, or in its folders. A device with ShowSerialLine but no line Id gets no parent
        // besides its driver, and the same holds for an MQTT device without a broker.
        if (device.ShowSerialLine)
        {
            if (device.SerialLineId is { } lineId)
            {
                chain.Add(OfLine(device.Kind, lineId));
            }
        }
        else if (device.Kind == DriverKind.Mqtt)
        {
            if (device.MqttBrokerId is { } brokerId)
            {
                chain.Add(OfBroker(brokerId));
            }
        }
        else
        {
            AddFolders(chain, device.Kind, device.FolderPath);
        }
        // The driver always ends the chain, so a device whose parents are all gone still falls
        // back to its driver group.
        chain.Add(OfDriver(device.Kind));
    }

    /// <summary>
    /// Adds a folder place for <paramref name="path"/> and for each of its ancestors,
    /// childmost first, so a folder that is gone can still fall back to its nearest
    /// surviving ancestor.
    /// </summary>
    private static void AddFolders(List<ConnectorTreePlace> chain, DriverKind kind, string path)
    {
        // The loop stops at a blank path, so a device at the root adds no folder places; "A/B"
        // adds "A/B" and then whatever DeviceFolderPath.Parent yields until it gives a blank path.
        for (var folder = path; !string.IsNullOrWhiteSpace(folder); folder = DeviceFolderPath.Parent(folder))
        {
            chain.Add(new ConnectorTreePlace(SelectionContextType.DeviceFolder, kind, path: folder));
        }
    }

    /// <summary>Whether <paramref name="folder"/> sits anywhere under <paramref name="folders"/> (identity).</summary>
    private static bool Holds(IReadOnlyList<DeviceFolderNode> folders, DeviceFolderNode folder) =>
        folders.Any(row => ReferenceEquals(row, folder) || Holds(row.Children, folder));

    /// <summary>The folder the <paramref name="path"/> names, searched through the sub-folder tree (null, when there isn't one).</summary>
    private static DeviceFolderNode? FindFolder(IReadOnlyList<DeviceFolderNode> folders, string? path)
    {
        // A blank path never names a folder, so a place without a path finds nothing.
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }
        foreach (var folder in folders)
        {
            // Paths are compared with DeviceFolderPath.Comparer, the same rule the folder tree
            // uses, not with ordinal equality.
            if (DeviceFolderPath.Comparer.Equals(folder.Path, path))
            {
                return folder;
            }
            // Depth first: a folder is checked before its children, and the first match in tree
            // order wins.
            if (FindFolder(folder.Children, path) is { } nested)
            {
                return nested;
            }
        }
        return null;
    }
}

/// <summary>
/// The place chains of every node of a tree, taken before a rebuild, so that nodes no
/// longer in the rebuilt tree can still be placed (see
/// <see cref="ConnectorTreeMemory.Capture(object?, IEnumerable{object}, ConnectorTreeSnapshot, IReadOnlyList{DriverGroupNode})"/>).
/// Nodes are looked up by reference.
/// </summary>
public sealed class ConnectorTreeSnapshot
{
    private readonly Dictionary<object, IReadOnlyList<ConnectorTreePlace>> _chains;

    private ConnectorTreeSnapshot(Dictionary<object, IReadOnlyList<ConnectorTreePlace>> chains)
    {
        _chains = chains;
    }

    /// <summary>Takes the place chains of all nodes in <paramref name="groups"/>.</summary>
    public static ConnectorTreeSnapshot Of(IReadOnlyList<DriverGroupNode> groups)
    {
        ArgumentNullException.ThrowIfNull(groups);
        // Reference equality is needed because the rebuilt nodes may compare equal to the old ones
        // by value, and only the exact old objects must be looked up here.
        var chains = new Dictionary<object, IReadOnlyList<ConnectorTreePlace>>(ReferenceEqualityComparer.Instance);
        foreach (var group in groups)
        {
            // The indexer overwrites, so an object seen twice keeps the chain from its last visit.
            chains[group] = ConnectorTreePlace.OfDriverChain(group.Kind);
            foreach (var line in group.SerialLines)
            {
                chains[line] = ConnectorTreePlace.OfLineChain(line.DriverKind, line.Id);
            }
            foreach (var broker in group.MqttBrokers)
            {
                chains[broker] = ConnectorTreePlace.OfBrokerChain(broker.Id);
            }
            AddFolders(chains, group.Kind, group.Folders);
            foreach (var device in group.Devices)
            {
                chains[device] = ConnectorTreePlace.OfDeviceChain(device);
                foreach (var tag in device.Channels)
                {
                    chains[tag] = ConnectorTreePlace.OfTagChain(tag, device);
                }
            }
        }
        return new ConnectorTreeSnapshot(chains);
    }

    /// <summary>The node's chain in the snapshot; an empty list when the node was not in it.</summary>
    public IReadOnlyList<ConnectorTreePlace> ChainOf(object? node) =>
        node is not null && _chains.TryGetValue(node, out var chain) ? chain : Array.Empty<ConnectorTreePlace>();

    private static void AddFolders(Dictionary<object, IReadOnlyList<ConnectorTreePlace>> chains, DriverKind kind, IReadOnlyList<DeviceFolderNode> folders)
    {
        foreach (var folder in folders)
        {
            // Each folder takes its own chain and then recurses, so nested folders at any depth
            // are known to the snapshot.
            chains[folder] = ConnectorTreePlace.OfFolderChain(kind, folder.Path);
            AddFolders(chains, kind, folder.Children);
        }
    }
}
