using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Components.Layout;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Pages;

public partial class Connector : ObservingComponent
{
    #region SNMP scan scope
    private async Task<bool> FlushSnmpScanDeviceAsync()
    {
        // An empty id means no scan scope is open, so there is nothing to save and the scan may
        // proceed.
        if (_snmpScanDeviceId == Guid.Empty) return true;

        var device = SnmpScanDevices.FirstOrDefault(device => device.Id == _snmpScanDeviceId);
        // A device removed since the scope opened has nothing pending; returning true lets the
        // caller carry on.
        if (device is null) return true;

        return await State.FlushPendingDeviceSaveAsync(device);
    }

    private void ResetSnmpScanScope()
    {
        _snmpScanDeviceId = Guid.Empty;
        // 161 is the standard SNMP agent port, the default for a fresh scope.
        _snmpScanPort = 161;
        _snmpScanVersion = Lab.Desktop.Domain.Components.Communication.Primitives.SnmpVersion.V1;
        _snmpScanCommunity = string.Empty;
        _snmpScanSubtrees = SnmpDiscoveryOptions.DefaultSubtrees;
        _snmpScanExtraSubtree = string.Empty;
    }
    #endregion

    #region ServersFolder - Station broker

    [Inject]
    private StationBrokerWorkspace BrokerWorkspace { get; set; } = null!;

    [Inject]
    private IStringLocalizer<Lab.Desktop.Web.Resources.StationBrokerStrings> BrokerText { get; set; } = null!;

    [Inject]
    private IStringLocalizer<Lab.Desktop.Application.Resources.StationBrokerStrings> BrokerLayerText { get; set; } = null!;

    /// <summary>
    /// Both toolbar actions stay off while engineering is locked, whatever the broker's state.
    /// </summary>
    private bool CanEnableStationBroker => !BrokerWorkspace.Enabled && !EngineeringLocked;
    private bool CanDisableStationBroker => BrokerWorkspace.Enabled && !EngineeringLocked;

    /// <summary>
    /// A configuration refusal, when there is one, takes precedence over the on/off wording in the
    /// tooltip.
    /// </summary>
    private string StationBrokerEnableTooltip => ConfigureSituationReason
        ?? (BrokerWorkspace.Enabled ? BrokerText["Toolbar_AlreadyOn"].Value
                                    : BrokerText["Toolbar_EnableTooltip", BrokerWorkspace.Port].Value);
    private string StationBrokerDisableTooltip => ConfigureSituationReason
        ?? (BrokerWorkspace.Enabled ? BrokerText["Toolbar_DisableTooltip"].Value
                                    : BrokerText["Toolbar_AlreadyOff"].Value);

    private Task EnableStationBroker() => SetStationBrokerEnabledAsync(true);
    private Task DisableStationBroker() => SetStationBrokerEnabledAsync(false);

    private async Task SetStationBrokerEnabledAsync(bool enabled)
    {
        // Refused configuration returns before any call, so a locked station never reaches the
        // workspace.
        if (ConfigureRefused()) return;
        try
        {
            await BrokerWorkspace.SetEnabledAsync(enabled);
            Report(BrokerText[enabled ? "Feed_TurnedOn" : "Feed_TurnedOff"]);
        }
        catch (Exception exception)
        {
            // The failure is reported rather than rethrown, so a broker error never breaks the
            // page's event handler.
            ReportStationBrokerFailure(exception);
        }
    }

    // A broker the tree shows that this action list cannot remove - refuse it where Delete
    // is offered and where the removal is asked.
    public string? MqttBrokerDeleteReason(MqttBrokerNode? broker) => MqttBrokerSituationReason ?? (broker is null ? null : ThisStationDeleteReason(broker));

    // The two places dimmed down together, the one refusal they both say.
    public string? ThisStationDeleteReason(MqttBrokerNode broker) => broker.Id == StationBroker.ThisStationEntryId
        && BrokerWorkspace.Enabled
            ? ConnectorRefusalText.For(ConnectorRefusal.For(ConnectorRefusalReason.ThisStationStillOn, broker.Name), LayerText)
            : null;

    public static bool IsThisStationEntry(MqttBrokerNode? broker) => broker is not null && broker.Id == StationBroker.ThisStationEntryId;

    /// <summary>
    /// Lookups run from the most general refusal text to the broker-specific one, ending with the
    /// raw message so every failure shows something.
    /// </summary>
    internal void ReportStationBrokerFailure(Exception exception)
        => Report(StationLockRefusalText.Of(exception, Vocabulary)         // shared and permanent
               ?? StationBrokerText.Of(exception, BrokerLayerText)         // station-broker refusals
               ?? exception.Message, true);                                // safety net
    #endregion

    [Inject]
    private IStringLocalizer<Lab.Desktop.Application.Resources.SharedStrings> Vocabulary { get; set; } = null!;

    /// <summary>
    /// Built once and cached; the three server nodes are taken from the workspaces at first use.
    /// </summary>
    private ServersFolderNode ServersFolder => _serversFolder ??= new ServersFolderNode(OpcUaWorkspace.Node, ModbusWorkspace.Node, BrokerWorkspace.Node);
    // The tree's roots - the drivers first, then the servers, never moving.
    private IReadOnlyList<object> TreeRoots => _treeRoots ??= [State.DriversFolder, ServersFolder];

    /// <summary>
    /// Must stay in step with HasChildrenOf case for case: the first matching DriverGroupNode
    /// pattern wins, so Modbus RTU is checked before MQTT and both before mixed layouts.
    /// </summary>
    private static IReadOnlyList<object> ChildrenOf(object node) => node switch
    {
        DriversFolderNode folder => folder.Drivers,                                        // Folders first, then the children that have its native protocol layout - drivers, lines, devices and tags
        ServersFolderNode folder => folder.Servers,
        DriverGroupNode { IsModbusRtu: true } driver => driver.SerialLines,
        DriverGroupNode { IsMqtt: true } driver => driver.MqttBrokers,
        DriverGroupNode { MixesLinesAndDevices: true } driver => driver.LineAndDeviceRows,
        DriverGroupNode driver => driver.DeviceRows,
        SerialLineNode line => line.Devices,
        MqttBrokerNode broker => broker.Devices,
        DeviceFolderNode folder => folder.Rows,
        DeviceNode device => device.Channels,
        _ => [],
    };

    // A cheap "does it have any children at all" - unlike ChildrenOf().Count it never builds someone else's list, and it counts a DeviceNode with no channels as having none.
    private static bool HasChildrenOf(object node) => node switch
    {
        // Folders first, then the children that have its native protocol - matches ChildrenOf layout
        DriversFolderNode folder => folder.Drivers.Count > 0,
        ServersFolderNode folder => folder.Servers.Count > 0,
        DriverGroupNode { IsModbusRtu: true } driver => driver.SerialLines.Count > 0,
        DriverGroupNode { IsMqtt: true } driver => driver.MqttBrokers.Count > 0,
        DriverGroupNode { MixesLinesAndDevices: true } driver => driver.LineAndDeviceRows.Count > 0,
        DriverGroupNode driver => driver.DeviceRows.Count > 0,
        SerialLineNode line => line.Devices.Count > 0,
        MqttBrokerNode broker => broker.Devices.Count > 0,
        DeviceFolderNode folder => folder.Rows.Count > 0,
        DeviceNode device => device.Channels.Count > 0,
        _ => false,
    };

    // A node that the filter may hide. A hidden node renders nothing at all in the tree.
    private bool IsVisibleNode(object node) => !_hidden.Contains(node);
    private bool IsExpandedNode(object node) => _expanded.Contains(node);

    private void SetExpandedNode(object node, bool expanded)
    {
        if (expanded)
        {
            _expanded.Add(node);
        }
        else
        {
            _expanded.Remove(node);
        }
    }

    // The tree's expansion, a <see cref="TreeExpansion{T}"/> over the node set this page renders - the children come from <see cref="ChildrenOf"/>, and "does it have any" from <see cref="HasChildrenOf"/>, which counts a <see cref="DeviceNode"/> with no tags as having none.
    private ITreeExpansion Expansion => _expansion ??= new TreeExpansion<object>(() => TreeRoots, ChildrenOf, HasChildrenOf, SetExpandedNode, StateHasChanged);

    private void OnSearchChanged(string? value)
    {
        _searchQuery = value;
        ApplyTreeFilter(expandMatches: true);
    }

    private void OnStateFilterChanged(ConnectorTreeFilter filter)
    {
        _stateFilter = filter;
        ApplyTreeFilter(expandMatches: true);
    }

    // False while nothing narrows the tree - the filter is then not applied at all, and everything shows.
    private bool IsFiltering => !string.IsNullOrEmpty(_searchQuery) || _stateFilter != ConnectorTreeFilter.All;

    // Applied after something that changes which nodes count (discovery, a tree import or a row created) so the new node is not left out by a filter.
    private void ReapplyFilterIfActive()
    {
        if (IsFiltering) ApplyTreeFilter(expandMatches: false);
    }

    // Reruns the filter over every node - the driver name row, then each driver's lines, devices, folders and tags - computing each node's Hide from its own source state: its text against the search, and the health state the Status select narrows on. Nothing filters by where the item sits in the tree, so a server sits as capable as a driver.
    private void ApplyTreeFilter(bool expandMatches)
    {
        // Whitespace-only search text counts as no query, so a lone space neither hides nor
        // expands anything.
        var query = _searchQuery?.Trim() ?? string.Empty;
        var hasQuery = query.Length > 0;
        // Narrowed is true when either the text or the Status select limits the tree;
        // auto-expansion only ever happens while narrowed.
        var narrowed = hasQuery || _stateFilter != ConnectorTreeFilter.All;
        // The scope is held for the whole sweep and released on return; taking the tree roots or
        // reading node lists outside it would reintroduce the modification race.
        using var treeScope = State.TreeGate.EnterScope();

        bool NameMatches(string text) => !hasQuery || TextSearch.Contains(text, query);

        // Under a lock of the state the background packer also rewrites - a sweep over a moving tree is the Collection.Modified race.
        DriversFolderNode driversFolder = State.DriversFolder;
        var driversFolderMatches = hasQuery && TextSearch.Contains(DriversFolderNode.Name(L), query);
        var anyDriverVisible = false;
        foreach (var driver in driversFolder.Drivers)
        {
            // A hit on the folder name or the driver name cascades down, so every child is then
            // judged only by its health bucket.
            var driverNameMatches = driversFolderMatches || hasQuery && TextSearch.Contains(driver.Name, query);
            var driverBranchMatched = false;
            var driverContentVisible = false;

            foreach (var line in driver.SerialLines)
            {
                // A line also matches on its physical tuple, so searching for a port or settings
                // text finds the line even when its name differs.
                var lineNameMatches = NameMatches(line.Name) || (hasQuery && TextSearch.Contains(line.PhysicalTuple, query));
                var lineBranchMatches = false;

                foreach (var device in line.Devices)
                {
                    // Devices inherit a match from the driver, or from their line only while a
                    // query is present; with no query the state filter alone decides.
                    var deviceMatched = ApplyDeviceFilter(device, driverNameMatches || (hasQuery && lineNameMatches), NameMatches, expandMatches, narrowed);
                    lineBranchMatches |= deviceMatched;
                    driverBranchMatched |= deviceMatched;
                }

                // Selected or marked nodes stay visible whatever the filter says, so the detail
                // pane never points at a row the tree has hidden.
                var lineVisible = ((driverNameMatches || lineNameMatches) && Passes(LineBucket(line))) || lineBranchMatches || IsSelectedOrMarked(line);

                SetHidden(line, !lineVisible);
                driverContentVisible |= lineVisible;

                if (expandMatches && narrowed && lineBranchMatches)
                {
                    _expanded.Add(line);
                }
            }

            foreach (var broker in driver.MqttBrokers)
            {
                // A broker also matches on its address, so searching a host name finds the broker
                // row.
                var brokerNameMatches = NameMatches(broker.Name) || (hasQuery && TextSearch.Contains(broker.Address, query));
                var brokerBranchMatches = false;

                foreach (var device in broker.Devices)
                {
                    var deviceMatched = ApplyDeviceFilter(device, driverNameMatches || (hasQuery && brokerNameMatches), NameMatches, expandMatches, narrowed);
                    brokerBranchMatches |= deviceMatched;
                    driverBranchMatched |= deviceMatched;
                }

                var brokerRowVisible = ((driverNameMatches || brokerNameMatches) && Passes(BrokerBucket(broker))) || brokerBranchMatches || IsSelectedOrMarked(broker);

                SetHidden(broker, !brokerRowVisible);
                driverContentVisible |= brokerRowVisible;

                if (expandMatches && narrowed && brokerBranchMatches)
                {
                    _expanded.Add(broker);
                }
            }

            // Root devices and folders are walked only for drivers without lines or brokers; for
            // transport drivers every device is reached through its line or broker above.
            if (!driver.HasTransportParents)
            {
                foreach (var device in driver.RootDevices)
                {
                    driverBranchMatched |= ApplyDeviceFilter(device, driverNameMatches, NameMatches, expandMatches, narrowed);
                }

                foreach (var folder in driver.Folders)
                {
                    driverBranchMatched |= ApplyFolderFilter(folder, driverNameMatches, hasQuery, NameMatches, expandMatches, narrowed);
                }
            }

            // A driver with nothing drawn under it stays visible only while the tree is not
            // narrowed at all; under any filter an empty driver hides unless its name matched.
            var driverRowVisible = driverBranchMatched || (driverContentVisible || driverNameMatches) || (!driver.HasDrawnChildren && !hasQuery && _stateFilter == ConnectorTreeFilter.All) || IsSelectedOrMarked(driver);

            SetHidden(driver, !driverRowVisible);
            anyDriverVisible |= driverRowVisible;

            if (expandMatches && narrowed && driverRowVisible)
            {
                _expanded.Add(driver);
            }
        }

        // An empty drivers folder shows with no narrowing, or when a query hits the folder's own
        // name; under a state filter alone it hides.
        var rootVisible = anyDriverVisible || (driversFolder.IsEmpty && (hasQuery ? driversFolderMatches : _stateFilter == ConnectorTreeFilter.All)) || _selectedNode == driversFolder;
        SetHidden(driversFolder, !rootVisible);

        if (expandMatches && narrowed && anyDriverVisible)
        {
            _expanded.Add(driversFolder);
        }

        var serversFolder = ServersFolder;
        // Each server matches on its own localized name or on the Servers folder name, so
        // searching the folder name lists all three servers that pass the state filter.
        var serversNameMatches = hasQuery && TextSearch.Contains(ServersFolderNode.Name(L), query);
        var opcUa = ApplyServerFilter(serversFolder.OpcUaServer, serversNameMatches || NameMatches(OpcUaServerNode.Name(OpcUaLayerText)), serversFolder.OpcUaServer.Filter);
        var modbus = ApplyServerFilter(serversFolder.ModbusServer, serversNameMatches || NameMatches(ModbusServerNode.Name(ModbusLayerText)), serversFolder.ModbusServer.Filter);
        var stationBroker = ApplyServerFilter(serversFolder.StationBroker, serversNameMatches || NameMatches(StationBrokerNode.Name(BrokerLayerText)), serversFolder.StationBroker.Filter);
        var anyServerVisible = opcUa || modbus || stationBroker;
        // The Servers folder hides once no server is left, unless it is the selected node itself.
        SetHidden(serversFolder, !anyServerVisible && _selectedNode != serversFolder);

        if (expandMatches && narrowed && anyServerVisible)
        {
            _expanded.Add(serversFolder);
        }
    }

    // A server stands as a node unto itself; the folder gathers those
    // that keep any.
    private bool ApplyServerFilter(object server, bool nameHit, ConnectorTreeFilter bucket)
    {
        // Unlike drivers and devices, a server is never kept by a mark; only selection overrides
        // the filter here.
        var visible = nameHit && Passes(bucket) || _selectedNode == server;
        SetHidden(server, !visible);
        return visible;
    }

    // Returns whether the folder stayed visible, the driver's own aggregate of that.
    private bool ApplyFolderFilter(DeviceFolderNode folder, bool driverHit, bool hasQuery, Func<string, bool> nameMatch, bool expandMatches, bool searching)
    {
        // A folder-name hit counts only with a query, and then cascades to subfolders and devices
        // just as a driver hit does.
        var cascades = driverHit || (hasQuery && nameMatch(folder.Name));
        var visibleBelow = false;

        foreach (var child in folder.Children)
        {
            visibleBelow |= ApplyFolderFilter(child, cascades, hasQuery, nameMatch, expandMatches, searching);
        }

        foreach (var device in folder.Devices)
        {
            visibleBelow |= ApplyDeviceFilter(device, cascades, nameMatch, expandMatches, searching);
        }

        // A folder with no devices anywhere beneath it behaves like an empty driver: shown when
        // unfiltered, or when its name or an ancestor matched the query.
        var visible = visibleBelow || ((folder.AllDevices.Count == 0) && (hasQuery ? cascades : _stateFilter == ConnectorTreeFilter.All)) || _selectedNode == folder;
        SetHidden(folder, !visible);

        if (expandMatches && searching && visibleBelow)
        {
            _expanded.Add(folder);
        }
        return visible;
    }

    // Returns whether the device itself stayed visible - there is no separate HasChildren probe, because the same Read that decides whether channels stay also says whether they are all filtered out (a device with none at all hides under its state like any other).
    private bool ApplyDeviceFilter(DeviceNode device, bool driverHit, Func<string, bool> nameMatch, bool expandMatches, bool searching)
    {
        var anyChannelVisible = false;

        foreach (var channel in device.Channels)
        {
            // A tag needs both a text hit (its own or inherited) and the Status bucket; a selected
            // or marked tag is the only exception.
            var visible = ((driverHit || nameMatch(channel.Name)) && Passes(TagBucket(device, channel))) || IsSelectedOrMarked(channel);
            SetHidden(channel, !visible);
            anyChannelVisible |= visible;
        }

        // A visible tag keeps its device visible even when the device itself fails the text or
        // state test, so a tag never floats without its parent.
        var deviceVisible = (((driverHit || nameMatch(device.Name)) && Passes(DeviceBucket(device))) || anyChannelVisible) || IsSelectedOrMarked(device);

        SetHidden(device, !deviceVisible);

        // Only a device with a visible tag is expanded, so a device matching by name alone stays
        // collapsed.
        if (expandMatches && searching && anyChannelVisible)
        {
            _expanded.Add(device);
        }
        return deviceVisible;
    }

    private bool IsSelectedOrMarked(object node) => _selectedNode == node || _markedRow == node;

    private void SetHidden(object node, bool hidden)
    {
        if (hidden)
        {
            _hidden.Add(node);
        }
        else
        {
            _hidden.Remove(node);
        }
    }

    /// <summary>
    /// The All filter lets every bucket through; any other value keeps only exact bucket matches.
    /// </summary>
    private bool Passes(ConnectorTreeFilter bucket) => _stateFilter == ConnectorTreeFilter.All || bucket == _stateFilter;

    // A device's place in the Status filter.
    internal static ConnectorTreeFilter DeviceBucket(DeviceNode device) => !device.IsOperationallyEnabled
        ? ConnectorTreeFilter.Off
        : device.IsAwaitingAddress
            ? ConnectorTreeFilter.Ok
            : device.Health is ConnectionHealth.Offline or ConnectionHealth.Unknown
                ? ConnectorTreeFilter.Issues
                : ConnectorTreeFilter.Ok;

    /// <summary>
    /// Unknown health counts as a fault, so a line not yet heard from appears under Fault rather
    /// than Online.
    /// </summary>
    private static ConnectorTreeFilter LineBucket(SerialLineNode line) => !line.Enabled
        ? ConnectorTreeFilter.Off
        : line.Health is ConnectionHealth.Offline or ConnectionHealth.Unknown
            ? ConnectorTreeFilter.Issues
            : ConnectorTreeFilter.Ok;

    // A broker connection is settled by the MQTT client layer, so the station health stays Unknown until DeviceNode.OnEngineState maps the broker to Failing/Operational.
    private static ConnectorTreeFilter BrokerBucket(MqttBrokerNode broker) => !broker.Enabled
        ? ConnectorTreeFilter.Off
        : broker.Health is ConnectionHealth.Offline or ConnectionHealth.Unknown
            ? ConnectorTreeFilter.Issues
            : ConnectorTreeFilter.Ok;

    // A tag is live only when its own device reads it, and a device reads nothing once the device itself is off.
    internal static ConnectorTreeFilter TagBucket(DeviceNode device, ChannelNode channel) => !channel.Enabled
        ? ConnectorTreeFilter.Off
        : ReadsTagsOf(device)
            ? channel.NeedsAttention ? ConnectorTreeFilter.Issues : channel.IsLive ? ConnectorTreeFilter.Ok : channel.AccessType is TagAccessType.WriteOnly || (channel.IsAwaitingFirstValue && device.Driver.WaitingIsNotSilence) ? ConnectorTreeFilter.Ok : ConnectorTreeFilter.Issues
            : DeviceBucket(device);

    // Whether the driver's own read loop runs over a device's tags at all: it is on, and it has an address to read at.
    internal static bool ReadsTagsOf(DeviceNode device) => device.IsOperationallyEnabled && !device.IsAwaitingAddress;

    // What the station's read loop makes of one tag - the device's not reading, or the tag being switched off.
    internal static bool ReadsTag(DeviceNode? device, ChannelNode tag) => tag.Enabled && (device is null || ReadsTagsOf(device));

    private DeviceNode? DeviceOfRow(ChannelNode tag)
    {
        // The map is rebuilt in full on a miss, so a tag added after the last build is found on
        // its first lookup; a tag in no device still yields null, which ReadsTag then treats as
        // read.
        if (_deviceOfTag.TryGetValue(tag, out var device)) return device;
        // Cleared first so devices removed since the last build do not linger as stale entries.
        _deviceOfTag.Clear();
        foreach (var group in State.DriverGroups)
            foreach (var drv in group.Devices)
                foreach (var row in drv.Channels) _deviceOfTag[row] = drv;
        return _deviceOfTag.GetValueOrDefault(tag);
    }

    internal bool StationReads(ChannelNode tag) => ReadsTag(DeviceOfRow(tag), tag);

    #region ServersFolder - Tree interaction
    private async Task OnTreeContextMenu((object Node, double X, double Y) e)
    {
        // Pairing and discovery each block context actions, and pairing is checked first, so its
        // message wins when both run.
        if (_isPairingMatter)
        {
            Report(L["Tree_WaitPairingBeforeActions"]);
            return;
        }

        if (_isDiscovering)
        {
            Report(L["Tree_CancelDiscoveryBeforeActions"]);
            return;
        }

        // The node is selected before the menu is built, so the menu's actions and the detail pane
        // refer to the same node.
        SelectNode(e.Node);
        var menu = BuildContextMenu(e.Node);

        if (menu is not null)
        {
            _treeMenu.ShowAt(e.X, e.Y, menu);
        }

        await Task.CompletedTask;
    }
    #endregion
    #region Navigate

    private void OpenDriver(DriverGroupNode driver)
    {
        // A refused selection leaves the current selection as it is.
        if (SelectionRefused(driver)) return;
        SelectDriverGroup(driver);
    }
    #endregion
}
