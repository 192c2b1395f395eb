using System;
using System.Collections.Generic;
using System.Linq;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// One <see cref="Driver"/> in the connector tree, with its devices underneath. The page decides
/// what its branches hold.
/// </summary>
public sealed class DriverGroupNode
{
    /// <summary>
    /// Set only through SetAdded; IsAdded also turns true on its own once the branch holds anything
    /// to draw, so clearing this flag does not hide a branch with configuration or folders.
    /// </summary>
    private bool _added;

    /// <summary>
    /// The driver's folder nodes, keyed by folder path, handed to <see cref="DeviceFolderNode.Fold" />
    /// on every rebuild.
    /// </summary>
    private readonly Dictionary<string, DeviceFolderNode> _foldersByPath =
        new(DeviceFolderPath.Comparer);

    /// <summary>
    /// The folders the page laid out (<see cref="SetDeclaredFolders"/>), even ones that hold no
    /// device yet.
    /// </summary>
    private IReadOnlyList<string> _declaredFolders = [];

    /// <summary>Whether the driver could be resolved; when it could not, <see cref="ConnectorDriverText.MissingNotice" /> says so.</summary>
    public bool IsDriverAvailable { get; private set; } = true;

    /// <summary>The driver's devices.</summary>
    public IReadOnlyList<DeviceNode> Devices { get; private set; } = [];

    /// <summary>
    /// <see cref="Devices" /> gathered into folders. It is worked out when the devices or folders
    /// change, not on every read.
    /// </summary>
    public IReadOnlyList<DeviceFolderNode> Folders { get; private set; } = [];

    /// <summary>
    /// <see cref="Devices" /> that live in no folder. For a driver with transport parents this is
    /// all of <see cref="Devices" />.
    /// </summary>
    public IReadOnlyList<DeviceNode> RootDevices { get; private set; } = [];

    /// <summary>
    /// <see cref="Folders" /> and <see cref="RootDevices" /> joined, folders first. A row is a
    /// <see cref="DeviceFolderNode" /> or a <see cref="DeviceNode" />. For a driver with transport
    /// parents it holds <see cref="Devices" />.
    /// </summary>
    public IReadOnlyList<object> DeviceRows { get; private set; } = [];

    /// <summary>
    /// Serial lines first, then <see cref="DeviceRows" />, in one flat list.
    /// </summary>
    public IReadOnlyList<object> LineAndDeviceRows { get; private set; } = [];

    /// <summary>The driver's serial lines.</summary>
    public IReadOnlyList<SerialLineNode> SerialLines { get; private set; } = [];

    /// <summary>The MQTT brokers the driver's devices live behind.</summary>
    public IReadOnlyList<MqttBrokerNode> MqttBrokers { get; private set; } = [];

    /// <summary>Matter networks, for the Matter driver. Empty until the page sets them.</summary>
    public IReadOnlyList<MatterNetworkNode> MatterNetworks { get; private set; } = [];

    public DriverGroupNode(Driver driver, DiscoverySupport discoverySupport, bool available = true)
    {
        Driver = driver;
        Name = driver.DisplayName;
        DiscoverySupport = discoverySupport;
        IsDriverAvailable = available;
    }

    /// <summary>The driver this group was loaded from.</summary>
    public Driver Driver { get; }

    /// <summary>The driver's display name.</summary>
    public string Name { get; }

    /// <summary>The driver's tree glyph — <see cref="NodeGlyphs.Driver" />.</summary>
    public string Glyph => NodeGlyphs.Driver;

    /// <summary>Whether the driver can be asked what it sees on the network.</summary>
    public DiscoverySupport DiscoverySupport { get; private set; }

    /// <summary>
    /// Sets the discovery support to the given <paramref name="support" />.
    /// </summary>
    /// <param name="support">The resolved discovery support for this driver.</param>
    public void SetDiscoverySupport(DiscoverySupport support) => DiscoverySupport = support;

    /// <summary>
    /// <see langword="true" /> when the driver's library could not be resolved.
    /// </summary>
    public bool IsDriverMissing => !IsDriverAvailable;

    /// <summary>
    /// Marks the driver's library as found or missing, and its devices with it.
    /// </summary>
    /// <param name="available">
    /// <see langword="true" /> when the driver could be resolved; <see langword="false" /> when it could not.
    /// </param>
    public void SetDriverAvailable(bool available)
    {
        IsDriverAvailable = available;
        foreach (var device in Devices)
        {
            device.IsDriverAvailable = available;
        }
    }

    /// <summary>Whether the page offers a discover button for this driver.</summary>
    public bool ShowDiscover => DiscoverySupport == DiscoverySupport.Supported;

    /// <summary>
    /// The help line on the button that asks the driver what it sees.
    /// </summary>
    /// <param name="text">The localizer.</param>
    /// <returns>The tooltip.</returns>
    public static string DiscoverToolTip(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text["Driver_DiscoverTooltip"];
    }

    /// <summary>
    /// Whether the driver suggests a discovery target, so the tree shows a box for one.
    /// </summary>
    public bool TakesDiscoveryTarget => Driver.DiscoveryTargetHint is not null;

    /// <summary>
    /// The driver's placeholder for its discovery target, in the UI language.
    /// </summary>
    /// <param name="text">The localizer.</param>
    /// <returns>The placeholder, or <see langword="null" /> for a driver that takes no target at all.</returns>
    public string? DiscoveryTargetHint(IStringLocalizer text) =>
        ConnectorDriverText.DiscoveryTargetHint(Driver, text);

    /// <summary>
    /// The driver's <see cref="Driver.Kind" /> — how this branch of the tree behaves.
    /// </summary>
    public DriverKind Kind => Driver.Kind;

    /// <summary>Whether this is the Modbus RTU driver.</summary>
    public bool IsModbusRtu => Kind == DriverKind.ModbusRtu;

    /// <summary>Whether this is the MQTT driver.</summary>
    public bool IsMqtt => Kind == DriverKind.Mqtt;

    /// <summary>Whether this is the Serial-TCP driver.</summary>
    public bool IsGenericSerialTcp => Kind == DriverKind.GenericSerialTcp;

    /// <summary>Whether this is the SCPI driver.</summary>
    public bool IsScpi => Kind == DriverKind.Scpi;

    /// <summary>Whether this is the Omron driver.</summary>
    public bool IsOmron => Kind == DriverKind.Omron;

    /// <summary>
    /// Whether this driver holds serial lines beside devices — Serial-TCP, SCPI and Omron.
    /// </summary>
    public bool MixesLinesAndDevices => IsGenericSerialTcp || IsScpi || IsOmron;

    /// <summary>Whether this driver's branch carries serial-line parents at all.</summary>
    public bool CarriesSerialLines => IsModbusRtu || MixesLinesAndDevices;

    /// <summary>Whether this driver's branch carries a transport parent above its devices — a serial line, or a broker.</summary>
    public bool HasTransportParents => IsModbusRtu || IsMqtt;

    /// <summary>Whether <paramref name="device"/> is filed into folders — not for a driver with transport parents, nor for a device shown under a serial line.</summary>
    /// <param name="device">The device to test.</param>
    /// <returns><see langword="true" /> when the device is filed into a folder.</returns>
    public bool FilesInFolders(DeviceNode device)
    {
        ArgumentNullException.ThrowIfNull(device);
        return !HasTransportParents && !device.ShowSerialLine;
    }

    /// <summary>
    /// Replaces the devices this driver holds, and re-gathers them into folders.
    /// </summary>
    /// <param name="devices">The driver's devices, in the order a page drew them.</param>
    public void SetDevices(IEnumerable<DeviceNode> devices)
    {
        Devices = [.. devices];

        // The devices follow the driver's availability.
        foreach (var device in Devices)
        {
            // New devices take the driver's current availability; without this a device added
            // after SetDriverAvailable(false) would still show as available.
            device.IsDriverAvailable = IsDriverAvailable;
        }

        // Folders, RootDevices and the row lists are derived from Devices, so they go stale unless
        // rebuilt after every replacement.
        RebuildFolders();
    }

    /// <summary>
    /// The folders the page laid out.
    /// </summary>
    public IReadOnlyList<string> DeclaredFolders => _declaredFolders;

    /// <summary>
    /// Replaces the folders the page laid out, and re-gathers the devices the same way
    /// <see cref="SetDevices" /> does.
    /// </summary>
    /// <param name="paths">The canonical folder paths, top-down.</param>
    public void SetDeclaredFolders(IEnumerable<string> paths)
    {
        _declaredFolders = [.. paths];
        // A declared folder shows even with no device in it, so changing the declared list alone
        // has to rebuild the rows.
        RebuildFolders();
    }

    /// <summary>
    /// Gathers <see cref="Devices" /> into folders, together with the folders
    /// <see cref="_declaredFolders" /> names, and rebuilds the row lists.
    /// </summary>
    private void RebuildFolders()
    {
        if (HasTransportParents)
        {
            // Modbus RTU files its devices under a serial line and MQTT under a broker, so there
            // are no folders.
            _foldersByPath.Clear();
            Folders = [];
            // RootDevices shares the same list instance as Devices here, and DeviceRows is a copy,
            // so every device shows flat with no folder rows.
            RootDevices = Devices;
            DeviceRows = [.. Devices];
            // This returns before LineAndDeviceRows is rebuilt; for Modbus RTU and MQTT that list
            // keeps whatever SetSerialLines last built.
            return;
        }

        // Devices shown under a serial line are held back from folders and from RootDevices, so
        // they appear only under their line.
        var filed = Devices.Where(FilesInFolders).ToList();
        (Folders, RootDevices) = DeviceFolderNode.Fold(filed, _declaredFolders, _foldersByPath);
        // Folders come first, then loose devices; a page that draws these rows relies on this
        // order.
        DeviceRows = [.. Folders, .. RootDevices];
        RebuildLineAndDeviceRows();
    }

    /// <summary>
    /// Rebuilds <see cref="LineAndDeviceRows" /> from the lines and <see cref="DeviceRows" />.
    /// </summary>
    private void RebuildLineAndDeviceRows()
    {
        // Must run after DeviceRows is rebuilt, since it copies the current DeviceRows;
        // SetSerialLines calls it again so a change of lines alone is seen.
        LineAndDeviceRows = [.. SerialLines, .. DeviceRows];
    }

    /// <summary>Replaces the serial lines this driver holds.</summary>
    /// <param name="lines">The driver's serial lines, in the order a page drew them.</param>
    public void SetSerialLines(IEnumerable<SerialLineNode> lines)
    {
        SerialLines = [.. lines];
        RebuildLineAndDeviceRows();
    }

    /// <summary>
    /// Replaces the MQTT brokers this driver's devices reach.
    /// </summary>
    /// <param name="brokers">The driver's brokers, in the order a page drew them.</param>
    public void SetMqttBrokers(IEnumerable<MqttBrokerNode> brokers) => MqttBrokers = [.. brokers];

    /// <summary>Whether this is the Matter driver.</summary>
    public bool IsMatter => Kind == DriverKind.Matter;

    /// <summary>
    /// Replaces the Matter networks this driver reaches its devices over.
    /// </summary>
    /// <param name="networks">The driver's Matter networks, in the order a page drew them.</param>
    public void SetMatterNetworks(IEnumerable<MatterNetworkNode> networks) => MatterNetworks = [.. networks];

    /// <summary>
    /// The Matter networks usable for pairing, see <see cref="MatterNetworkNode.IsUsableForPairing" />.
    /// </summary>
    public IReadOnlyList<MatterNetworkNode> UsableMatterNetworks =>
        [.. MatterNetworks.Where(network => network.IsUsableForPairing)];

    /// <summary>Whether at least one of this driver's Matter networks is usable for pairing.</summary>
    public bool HasUsableMatterNetwork => MatterNetworks.Any(network => network.IsUsableForPairing);

    /// <summary>
    /// Whether the driver holds any of its own configuration below the driver branch — a serial
    /// line, an MQTT broker, or, for a driver with no transport level of its own, a device at all.
    /// </summary>
    public bool HasConfiguredChildren => IsModbusRtu
        ? SerialLines.Count > 0
        : IsMqtt
            ? MqttBrokers.Count > 0
            : MixesLinesAndDevices
                ? SerialLines.Count > 0 || Devices.Count > 0
                : Devices.Count > 0;

    /// <summary>Whether the driver holds anything that should draw — configuration or a folder.</summary>
    public bool HasDrawnChildren => HasConfiguredChildren || Folders.Count > 0;

    /// <summary>
    /// Whether this driver is listed — its library resolved, or it holds configuration.
    /// </summary>
    /// <seealso cref="StandsInTree" />
    public bool IsListed => IsDriverAvailable || HasConfiguredChildren;

    /// <summary>Whether the user has added this driver's branch, or it holds anything to draw.</summary>
    public bool IsAdded => _added || HasDrawnChildren;

    /// <summary>
    /// Marks (or unmarks) the branch as added by the user.
    /// </summary>
    /// <param name="added"><see langword="true" /> to add the branch; <see langword="false" /> to remove it.</param>
    public void SetAdded(bool added) => _added = added;

    /// <summary>
    /// Whether the driver stands in the tree: listed and added.
    /// </summary>
    public bool StandsInTree => IsListed && IsAdded;

    /// <summary>The driver's catalog line: its description, or the notice of what is missing when the driver could not be resolved.</summary>
    public string CatalogText(IStringLocalizer text) =>
        IsDriverMissing ? ConnectorDriverText.MissingNotice(text) : ConnectorDriverText.Description(Kind, text);

    /// <summary>
    /// The branch's text in the tree — the driver's name, followed by a count: serial lines for
    /// Modbus RTU, brokers for MQTT, devices for any other.
    /// </summary>
    public string Header()
    {
        if (IsModbusRtu)
        {
            // The count follows the branch's top level: for Modbus RTU lines and for MQTT brokers,
            // not devices.
            return $"{Name}  ({SerialLines.Count})";
        }

        if (IsMqtt)
        {
            return $"{Name}  ({MqttBrokers.Count})";
        }

        return $"{Name}  ({Devices.Count})";
    }

    /// <summary>
    /// The page's summary line for this driver, in the UI language: its devices, and — for a driver
    /// that carries serial-line parents — its serial lines.
    /// </summary>
    /// <param name="text">The localizer.</param>
    /// <returns>A line like <c>"2 devices on 1 serial line"</c>; for an MQTT driver <c>"1 broker and 3 devices"</c>.</returns>
    public string DeviceSummary(IStringLocalizer text)
    {
        var deviceCount = Devices.Count;
        // Any count but one, zero included, takes the plural text, e.g. 0 gives "0 devices".
        var devices = deviceCount == 1 ? text["Tree_OneDevice"] : text["Tree_ManyDevices", deviceCount];
        if (IsMqtt)
        {
            var brokerCount = MqttBrokers.Count;
            var brokers = brokerCount == 1 ? text["Tree_OneBroker"] : text["Tree_ManyBrokers", brokerCount];
            return text["Tree_BrokersAndDevices", brokers, devices];
        }

        // Only the devices for a driver without serial lines, or one that mixes lines and devices
        // but holds no line yet.
        if (!CarriesSerialLines || (MixesLinesAndDevices && SerialLines.Count == 0))
        {
            return devices;
        }

        var serialLines = SerialLines.Count == 1
            ? text["Tree_OneLine"]
            : text["Tree_ManyLines", SerialLines.Count];
        return text["Tree_LinesAndDevices", serialLines, devices];
    }

    /// <summary>
    /// The names of this driver's serial lines, MQTT brokers and devices that carry an error, one
    /// sentence per kind. <see cref="ConnectorErrorSummary" /> owns the one-or-many framing.
    /// </summary>
    /// <param name="text">The localizer.</param>
    /// <returns>Up to three sentences — serial line errors first, then broker errors, then device errors; an empty list when none carries one.</returns>
    /// <exception cref="System.ArgumentNullException"><paramref name="text" /> is <see langword="null" />.</exception>
    public IReadOnlyList<string> ErrorSummary(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        string[] sentences =
        [
            ConnectorErrorSummary.Of(
                [.. SerialLines.Where(line => line.HasError).Select(line => line.Name)],
                "ErrorSummary_OneLine", "ErrorSummary_Lines", text),
            ConnectorErrorSummary.Of(
                [.. MqttBrokers.Where(broker => broker.HasError).Select(broker => broker.Name)],
                "ErrorSummary_OneBroker", "ErrorSummary_Brokers", text),
            ConnectorErrorSummary.Of(
                [.. Devices.Where(device => device.ErrorMark.Length > 0).Select(device => device.Name)],
                "ErrorSummary_OneDevice", "ErrorSummary_Devices", text),
        ];
        // ConnectorErrorSummary.Of yields an empty sentence for a kind with no errors; those are
        // dropped so the caller gets 0 to 3 sentences.
        return [.. sentences.Where(sentence => sentence.Length > 0)];
    }

    /// <summary>
    /// Whether the driver is reachable — the worst of what its serial lines, brokers or devices
    /// say, see <see cref="RecalculateHealth" />.
    /// </summary>
    public ConnectionHealth Health { get; set; }

    /// <summary>
    /// Recomputes the health of every node under this driver — lines, brokers and folders first,
    /// then the driver from those.
    /// </summary>
    public void RecalculateHealth()
    {
        if (IsModbusRtu)
        {
            foreach (var line in SerialLines)
            {
                line.RecalculateHealth();
            }

            // Only the lines feed the driver's health here; the devices sit under lines and reach
            // the driver through each line's own rollup.
            Health = ConnectionHealthRollup.Of(SerialLines.Select(line => line.Health));
            return;
        }

        // A driver carrying serial-line parents (Omron, Serial-TCP, SCPI) rolls up its lines and
        // the devices that are not shown under a line.
        if (MixesLinesAndDevices)
        {
            foreach (var line in SerialLines)
            {
                line.RecalculateHealth();
            }

            foreach (var folder in Folders)
            {
                folder.RecalculateHealth();
            }

            // Devices shown under a serial line are left out because their line already carries
            // them; counting them again would let one device weigh twice.
            Health = ConnectionHealthRollup.Of(
                SerialLines.Select(line => line.Health)
                    .Concat(Devices.Where(device => !device.ShowSerialLine).Select(device => device.Health)));
            return;
        }

        // MQTT devices have no connection of their own — the brokers under this driver are its leaves.
        if (IsMqtt)
        {
            foreach (var broker in MqttBrokers)
            {
                broker.RecalculateHealth();
            }

            // Device health is ignored for MQTT, so a device's own Health never changes the
            // driver's colour.
            Health = ConnectionHealthRollup.Of(MqttBrokers.Select(broker => broker.Health));
            return;
        }

        foreach (var folder in Folders)
        {
            folder.RecalculateHealth();
        }

        // The rollup reads every device, filed or not, so a folder's recalculated health never
        // feeds the driver's; the folders are refreshed only so they draw current health.
        Health = ConnectionHealthRollup.Of(Devices.Select(device => device.Health));
    }
}
