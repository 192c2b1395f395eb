using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Primitives;

namespace Lab.Desktop.Web.Components.Pages;

public partial class Connector
{
    /// <summary>
    /// Devices and channels resolve to the line they sit under. A node that is neither a line nor
    /// below one gives null.
    /// </summary>
    private SerialLineNode LineOf(object node) => node switch
    {
        SerialLineNode line => line,
        DeviceNode device => State.FindLineOf(device),
        ChannelNode channel => State.FindLineOf(channel),
        _ => null,
    };

    private void SetSelection(object node)
    {
        // The driver kind and line or broker are captured before any selection field changes, so
        // the comparison below sees both the old and the new scan scope.
        var kindBefore = _selectedDriver?.Kind;
        var scopeBefore = _selectedLine?.Id ?? _selectedBroker?.Id;
        ClearMark();
        _selectedNode = node;
        _selectedTag = node as ChannelNode;
        _selectedDevice = node switch
        {
            DeviceNode device => device,
            ChannelNode channel => State.FindDeviceOf(channel),
            _ => null,
        };
        _selectedLine = LineOf(node);
        _selectedBroker = BrokerOf(node);
        _selectedDriver = DriverOf(node);
        _selectionContext = node switch
        {
            DriversFolderNode => SelectionContextType.DriversFolder,
            ModbusServerNode => SelectionContextType.ModbusServer,
            OpcUaServerNode => SelectionContextType.OpcUaServer,
            StationBrokerNode => SelectionContextType.StationBroker,
            DriverGroupNode => SelectionContextType.Driver,
            SerialLineNode => SelectionContextType.SerialLine,
            MqttBrokerNode => SelectionContextType.MqttBroker,
            DeviceFolderNode => SelectionContextType.DeviceFolder,
            DeviceNode => SelectionContextType.Device,
            ChannelNode => SelectionContextType.Tag,
            _ => SelectionContextType.None,
        };
        var kindAfter = _selectedDriver?.Kind;
        var scopeAfter = _selectedLine?.Id ?? _selectedBroker?.Id;
        // A running or finished discovery is dropped only when the driver kind or the line or
        // broker changes. Moving between devices or tags under the same scope keeps it.
        if (ChangesScanScope(kindAfter, scopeAfter, kindBefore, scopeBefore))
            CancelAndClearDiscovery(clearTarget: false);

        _replacementTags = State.ReplacementTagsFor(_selectedTag);
        _selectedReplacementTag = null;
        _usages = [];
        _usagesLoaded = false;
        _usagesFailed = false;
        // The usages load is not awaited, so selection stays synchronous. LoadUsagesAsync ignores
        // its own result when the selection has moved on by the time it completes.
        if (_selectedTag is { } tagNow) _ = LoadUsagesAsync(tagNow);
        // An active tree filter is applied again so that it reflects the new selection. No
        // announcement is made.
        if (IsFiltering) ApplyTreeFilter(expandMatches: false);
    }

    private void OnDeviceChannelsReplaced(object sender, DeviceNode device) =>
        // Raised off the render thread, so the update is marshalled onto it.
        InvokeAsync(() => { ReattachTo(device); StateHasChanged(); });

    private void ReattachTo(DeviceNode device)
    {
        // A selected tag on this device is looked up again by its id.
        if (_selectedTag is { } stale && ReferenceEquals(_selectedDevice, device))
        {
            var registered = device.Channels.FirstOrDefault(channel => channel.Id == stale.Id);
            // If the tag is no longer among the device's channels, the device itself becomes the
            // selection. SetSelection recomputes the replacement tags, so nothing more is needed
            // here.
            SetSelection((object)registered ?? device);
            return;
        }
        // When no tag on this device was selected, only the replacement list is refreshed. The
        // rest of the selection stays as it is.
        _replacementTags = State.ReplacementTagsFor(_selectedTag);
        // A replacement no longer among the offered tags cannot stay selected.
        var chosen = _selectedReplacementTag;
        if (chosen is not null && !_replacementTags.Any(tag => ReferenceEquals(tag, chosen)))
            _selectedReplacementTag = null;
    }

    private async Task LoadUsagesAsync(ChannelNode tag)
    {
        _usagesFailed = false;
        _usagesLoaded = false;
        try
        {
            var found = await TagReferences.FindUsagesAsync(tag.TagKey, tag.Alias, default);
            // A slower read for a tag that is no longer selected must not overwrite the usages of
            // the newer selection.
            if (!ReferenceEquals(_selectedTag, tag)) return;
            _usages = found;
            _usagesLoaded = true;
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            AppLog.For(LogSource.Web, "Connector page").Warning(ex, "The cross-references of a tag could not be read.");
            // The same selection check applies on failure, so an old tag's error is not shown
            // against the new tag.
            if (!ReferenceEquals(_selectedTag, tag)) return;
            _usages = [];
            _usagesLoaded = false;
            _usagesFailed = true;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>Reads the cross-references of a tag again after a failed read.</summary>
    public Task RetryUsagesAsync(ChannelNode tag) => LoadUsagesAsync(tag);

    /// <summary>The device rename dialog's preview.</summary>
    public Task<ConfigurationRenamePreview> PreviewDeviceRenameAsync(DeviceNode device, string newName,
        System.Threading.CancellationToken cancellationToken) =>
        ConfigurationRenames.PreviewAsync(ConfigurationRenameKind.Device, device.Id, newName, cancellationToken);

    /// <summary>Renames a device wherever it is stored and reports how many references were updated.</summary>
    public async Task CommitDeviceRenameAsync(DeviceNode device, string newName)
    {
        if (ConfigureRefused()) return;
        // Pending device edits are saved before the rename.
        await FlushPendingDeviceEditsAsync(device);
        // Storage and the model both receive the trimmed name. For example, " Pump1 " becomes
        // "Pump1".
        var normalized = newName.Trim();
        var updated = await State.RunRenameAsync(device, () => ConfigurationRenames.RenameAsync(
            ConfigurationRenameKind.Device, device.Id, normalized, default));
        // The in-memory model is renamed only after the stored rename has completed. A thrown
        // rename leaves the model unchanged.
        State.ApplyRenamedDevice(device, normalized);
        Report(RenameResult("Device", updated), false);
    }

    /// <summary>The rename dialog's preview for a tag: every place the tag is referenced.</summary>
    public async Task<ConfigurationRenamePreview> PreviewTagRenameAsync(ChannelNode tag, string newName,
        System.Threading.CancellationToken cancellationToken)
    {
        var device = State.FindDeviceOf(tag);
        // A tag that is not stored yet only gets the name check.
        if (device is not null)
        {
            if (!await State.IsTagStoredAsync(device, tag))
            {
                State.ValidateTagNameOnNode(device, tag, newName);
                // A tag that is not stored yet has no references, so the preview reports 0 of
                // them.
                return new ConfigurationRenamePreview(0, true);
            }
            State.ValidateStoredTagNameOnDraft(device, tag, newName);
        }
        return await ConfigurationRenames.PreviewAsync(
            ConfigurationRenameKind.Tag, tag.Id, newName, cancellationToken);
    }

    /// <summary>
    /// Renames a tag wherever it is stored and reports how many other places
    /// were rewritten to keep pointing at it.
    /// </summary>
    public async Task CommitTagRenameAsync(ChannelNode tag, string newName)
    {
        if (ConfigureRefused()) return;
        var device = State.FindDeviceOf(tag)
            ?? throw new InvalidOperationException(L["Rename_TagNotOnDevice"]);
        // A tag that is not stored yet is renamed on the model alone.
        if (await State.TryRenameUnsavedTagAsync(device, tag, newName))
        {
            Report(RenameResult("Tag", 0), false);
            return;
        }
        // The name is checked before the pending edits are saved.
        State.ValidateStoredTagNameOnDraft(device, tag, newName);
        await FlushPendingDeviceEditsAsync(device);
        var normalized = newName.Trim();
        var updated = await State.RunRenameAsync(device, () => ConfigurationRenames.RenameAsync(
            ConfigurationRenameKind.Tag, tag.Id, normalized, default));
        // The tag node takes the trimmed name, the same value that was written to storage.
        State.ApplyRenamedTag(tag, normalized);
        // The usage list is read again after the rename, because its entries were just rewritten.
        if (ReferenceEquals(_selectedTag, tag)) await LoadUsagesAsync(tag);
        Report(RenameResult("Tag", updated), false);
    }

    /// <summary>
    /// Saves the device's pending edits before a rename; a valid device that
    /// could not be saved stops the rename.
    /// </summary>
    private async Task FlushPendingDeviceEditsAsync(DeviceNode device)
    {
        // Validity is read before saving. An invalid device that fails to save lets the rename go
        // ahead, while a valid one that fails stops it.
        var savable = device.IsValid;
        if (!await State.PersistDeviceAsync(device) && savable)
            throw new InvalidOperationException(L["Rename_PendingEditsNotSaved"]);
    }

    /// <summary>The outcome of a rename, as the operator is told it.</summary>
    private string RenameResult(string subject, int updated) => updated switch
    {
        0 => L[$"Rename_{subject}Done"],
        1 => L[$"Rename_{subject}DoneOne"],
        _ => L[$"Rename_{subject}DoneMany", updated],
    };

    /// <summary>The key of the current selection.</summary>
    private string DetailSelectionKey => ConnectorSelectionKey.Of(_selectedNode, _selectedDriver?.Kind);

    // ---------------------------------------------------------------
    //  Discovery
    // ---------------------------------------------------------------

    #region discovery — Siemens
    /// <summary>True when the selected driver is the Siemens S7 driver.</summary>
    public bool IsSiemensDiscovery => _selectedDriver?.Kind == DriverKind.Siemens;

    /// <summary>
    /// The saved device the scan starts from; empty to type an address instead.
    /// Changing it invalidates the previous scan scope.
    /// </summary>
    public Guid SiemensScanDeviceId
    {
        get => _siemensScanDeviceId;
        // An unchanged value returns early, so a re-bind of the same value does not discard the
        // current scan scope.
        set { if (_siemensScanDeviceId == value) return; _siemensScanDeviceId = value; InvalidateDiscoveryScope(); }
    }

    /// <summary>True while the scan starts from an address the operator typed.</summary>
    public bool SiemensScanIsTyped => _siemensScanDeviceId == Guid.Empty;

    /// <summary>The scan starts on offer: the typed address, then the driver's saved S7 devices.</summary>
    public IReadOnlyList<Guid> SiemensScanCpus
    {
        get
        {
            // Guid.Empty always comes first and stands for the typed address, not for a saved
            // device.
            var ids = new List<Guid> { Guid.Empty };
            ids.AddRange(SiemensScanDevices.Select(device => device.Id));
            return ids;
        }
    }

    /// <summary>The display name of a scan start entry.</summary>
    public string SiemensScanCpuName(Guid id) => id == Guid.Empty
        ? L["SiemensScan_TypedCpu"].Value
        : SiemensScanDevices.FirstOrDefault(device => device.Id == id)?.Name ?? string.Empty;

    /// <summary>The hint shown for a typed S7 address.</summary>
    public string SiemensScanHostHint =>
        ConnectorDriverText.DiscoveryTargetHint(Driver.For(DriverKind.Siemens), LayerText) ?? string.Empty;

    /// <summary>Why the current scan start cannot be scanned; null when it can.</summary>
    public string? SiemensScanRefusal => IsSiemensDiscovery && !TryGetSiemensOptions(out _, out var error) ? error : null;

    /// <summary>
    /// Only devices of the selected S7 driver that are S7 by name are offered, sorted by name
    /// ignoring case. Any other driver offers none.
    /// </summary>
    private IReadOnlyList<DeviceNode> SiemensScanDevices => _selectedDriver?.Kind == DriverKind.Siemens
        ? _selectedDriver.Devices.Where(device => device.IsS7ByName)
            .OrderBy(device => device.Name, StringComparer.CurrentCultureIgnoreCase).ToArray()
        : [];

    private bool TryGetSiemensOptions(out SiemensDiscoveryOptions options, out string? error)
    {
        if (_siemensScanDeviceId != Guid.Empty)
        {
            var cpu = SiemensScanDevices.FirstOrDefault(candidate => candidate.Id == _siemensScanDeviceId);
            // A saved start that has disappeared from the list, or has no host, is refused with
            // the same missing-host reason.
            if (cpu is null || string.IsNullOrWhiteSpace(cpu.Host))
            {
                options = null;
                error = ConnectorRefusalText.Of(new ConnectorInputRefusalException(
                    ConnectorRefusal.For(ConnectorRefusalReason.DiscoveryDeviceHostMissing)), LayerText);
                return false;
            }
            // A saved start is passed by its device id; its address stays on the device.
            options = new SiemensDiscoveryOptions(null, cpu.Id);
            error = null;
            return true;
        }
        // A typed address is checked only when no saved start is selected.
        if (!DiscoveryTargetFormat.IsAccepted(DriverKind.Siemens, _discoveryTarget))
        {
            options = null;
            error = ConnectorDriverText.DiscoveryTargetRequirement(DriverKind.Siemens, LayerText);
            return false;
        }
        options = new SiemensDiscoveryOptions(_discoveryTarget, null);
        error = null;
        return true;
    }

    /// <summary>Persists the selected saved scan start before its discovery reads it back.</summary>
    private async Task<bool> FlushSiemensScanDeviceAsync()
    {
        // Only a saved start that is still on offer is flushed. A typed address has nothing to
        // save, and counts as success.
        if (_siemensScanDeviceId != Guid.Empty &&
            SiemensScanDevices.FirstOrDefault(device => device.Id == _siemensScanDeviceId) is { } device)
        {
            // The scan reads the device back by id, so unsaved edits to its host would otherwise
            // be missed.
            return await State.FlushPendingDeviceSaveAsync(device);
        }
        return true;
    }

    /// <summary>Returns the scan start to the typed address.</summary>
    private void ResetSiemensScanScope() => _siemensScanDeviceId = Guid.Empty;
    #endregion

    #region discovery — SNMP
    /// <summary>True when the selected driver is the SNMP driver.</summary>
    public bool IsSnmpDiscovery => _selectedDriver?.Kind == DriverKind.Snmp;

    /// <summary>
    /// The saved agent the scan walks; empty to walk the typed address instead.
    /// Changing it invalidates the previous scan scope.
    /// </summary>
    public Guid SnmpScanDeviceId
    {
        get => _snmpScanDeviceId;
        set { if (_snmpScanDeviceId == value) return; _snmpScanDeviceId = value; InvalidateDiscoveryScope(); }
    }

    /// <summary>True while the agent the scan walks is one the operator typed.</summary>
    public bool SnmpScanIsTyped => _snmpScanDeviceId == Guid.Empty;

    /// <summary>The agents on offer: the typed address, then the driver's saved agents.</summary>
    public IReadOnlyList<Guid> SnmpScanAgents
    {
        get
        {
            var ids = new List<Guid> { Guid.Empty };
            ids.AddRange(SnmpScanDevices.Select(device => device.Id));
            return ids;
        }
    }

    /// <summary>The display name of a scan agent entry.</summary>
    public string SnmpScanAgentName(Guid id) => id == Guid.Empty
        ? L["SnmpScan_TypedAgent"].Value
        : SnmpScanDevices.FirstOrDefault(device => device.Id == id)?.Name ?? string.Empty;

    /// <summary>The port of a typed agent.</summary>
    public int SnmpScanPort
    {
        get => _snmpScanPort;
        set { if (_snmpScanPort == value) return; _snmpScanPort = value; InvalidateDiscoveryScope(); }
    }

    /// <summary>The SNMP version of a typed agent.</summary>
    public SnmpVersion SnmpScanVersion
    {
        get => _snmpScanVersion;
        set { if (_snmpScanVersion == value) return; _snmpScanVersion = value; InvalidateDiscoveryScope(); }
    }

    /// <summary>The community of a typed agent.</summary>
    public string SnmpScanCommunity
    {
        get => _snmpScanCommunity;
        set
        {
            // Null is stored as an empty community, so null and "" count as the same value and do
            // not invalidate the scope.
            var community = value ?? string.Empty;
            if (string.Equals(_snmpScanCommunity, community, StringComparison.Ordinal)) return;
            _snmpScanCommunity = community;
            InvalidateDiscoveryScope();
        }
    }

    /// <summary>True when the given built-in subtree is walked.</summary>
    public bool WalksSnmpSubtree(SnmpSubtrees subtree) => _snmpScanSubtrees.HasFlag(subtree);

    /// <summary>
    /// Toggles one built-in subtree; a change invalidates the previous scan scope.
    /// </summary>
    public void SetSnmpSubtree(SnmpSubtrees subtree, bool walked)
    {
        // Setting ORs the flag in and clearing masks it out. Setting a flag that is already set
        // leaves the value unchanged, and the early return below then skips invalidation.
        var next = walked ? _snmpScanSubtrees | subtree : _snmpScanSubtrees & ~subtree;
        if (next == _snmpScanSubtrees) return;
        _snmpScanSubtrees = next;
        InvalidateDiscoveryScope();
    }

    /// <summary>The built-in subtrees on offer, one checkbox each.</summary>
    public static IReadOnlyList<SnmpSubtrees> SnmpScanSubtreeChoices { get; } =
    [
        SnmpSubtrees.System,
        SnmpSubtrees.Interfaces,
        SnmpSubtrees.Ups,
        SnmpSubtrees.Sensors,
        SnmpSubtrees.HostResources,
    ];

    /// <summary>An extra subtree walked beside the built-in ones.</summary>
    public string SnmpScanExtraSubtree
    {
        get => _snmpScanExtraSubtree;
        set
        {
            // The value is trimmed before comparing, so a whitespace-only entry equals an empty
            // one.
            var subtree = value?.Trim() ?? string.Empty;
            if (string.Equals(_snmpScanExtraSubtree, subtree, StringComparison.Ordinal)) return;
            _snmpScanExtraSubtree = subtree;
            InvalidateDiscoveryScope();
        }
    }

    /// <summary>
    /// Why the current form cannot be scanned, by the same check the scan runs;
    /// null when it can.
    /// </summary>
    public string? SnmpScanRefusal =>
        IsSnmpDiscovery && !TryGetSnmpOptions(out _, out var error) ? error : null;

    /// <summary>Every device of the selected SNMP driver: each one a saved agent.</summary>
    private IReadOnlyList<DeviceNode> SnmpScanDevices =>
        _selectedDriver?.Kind == DriverKind.Snmp
            ? _selectedDriver.Devices
                .OrderBy(device => device.Name, StringComparer.CurrentCultureIgnoreCase).ToArray()
            : [];

    /// <summary>
    /// Composes the scan's options and checks them with the discovery plan;
    /// a refusal is returned as text.
    /// </summary>
    private bool TryGetSnmpOptions(out SnmpDiscoveryOptions options, out string error)
    {
        // An empty extra subtree is passed as null rather than as an empty string.
        var extra = _snmpScanExtraSubtree.Length == 0 ? null : _snmpScanExtraSubtree;
        try
        {
            if (_snmpScanDeviceId != Guid.Empty)
            {
                // A saved agent is passed by its device id; its settings stay on the device.
                var agent = SnmpScanDevices.FirstOrDefault(device => device.Id == _snmpScanDeviceId)
                    ?? throw new ConnectorInputRefusalException(
                        ConnectorRefusal.For(ConnectorRefusalReason.DiscoveryTargetMissing));
                // The typed port, version and community are not passed for a saved agent. The 161
                // and default version here do not come from the form.
                options = new SnmpDiscoveryOptions(null, 161, default, null, agent.Id, _snmpScanSubtrees, extra);
                // The plan is built only for its checks and its result is discarded. Any
                // ArgumentException it throws becomes the refusal text.
                SnmpDiscoveryPlan.ForDevice(agent.ToDevice(), options);
            }
            else
            {
                // The typed address is shared with the S7 form through _discoveryTarget.
                options = new SnmpDiscoveryOptions(_discoveryTarget, _snmpScanPort, _snmpScanVersion,
                    _snmpScanCommunity, null, _snmpScanSubtrees, extra);
                // A typed agent is checked with the form's own address, port, version and
                // community.
                SnmpDiscoveryPlan.ForAgent(options);
            }
            error = null;
            return true;
        }
        catch (ArgumentException ex)
        {
            options = null;
            error = ConnectorRefusalText.Of(ex, LayerText);
            return false;
        }
    }
    #endregion
}
