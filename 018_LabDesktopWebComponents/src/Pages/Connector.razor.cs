using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Pairing;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Localization;
using System.Security.Claims;
using MatterNet = Lab.Desktop.Domain.Components.Communication.Primitives.MatterNetworkKind;

namespace Lab.Desktop.Web.Components.Pages;

/// <summary>
/// Page: communication connector (Modbus serial lines, MQTT brokers, OPC UA, SNMP, Matter networks and file devices).
/// Tree with folders and per-driver grouping; the inspector shows devices with their tags.
/// </summary>
public partial class Connector : ObservingComponent
{
    private bool _isRunningCommand;
    private DiscoveredDeviceItem? _deviceScan;
    private Guid? _deviceScanDeviceId;
    private IReadOnlyList<DiscoveryRefusal>? _discoveryRefusedChannels;
    private DiscoveryProgress _discoveryCut;
    private static readonly TimeSpan PrerequisiteScanPatience = TimeSpan.FromSeconds(10);
    private FileDeviceMode _fileScanMode;
    private FileContentFormat _fileScanFormat;
    private DeviceFolderNode? _renamingFolder;
    private DriverGroupNode? _renamingDriver;
    private object? _markedRow;
    private object? _revealRow;
    private bool _showMatterPairing;
    private bool _isPairingMatter;
    private bool _matterPairingCancellationRequested;
    private string? _matterPairingFolderPath;
    private Guid? _matterPairingNetworkId;
    private MatterNetworkKind _matterPairingKind;
    private MatterPairingProgress? _matterPairingProgress;
    private CancellationTokenSource? _matterPairingCts;
    private MatterNetworkNode? _selectedMatterNetwork;
    private Guid? _selectedModbusRowId;
    private string? _modbusPortRefusal;
    private int _modbusPortFieldRevision;
    private FirewallRuleState _modbusFirewallState;
    private bool _modbusFirewallBusy;
    private MqttBrokerNode? _selectedBroker;
    private Guid? _selectedPublishRowId;
    private Guid? _selectedOpcUaRowId;
    private string? _appliedLink;
    private string? _clientReviewFingerprint;
    private string? _equipmentReviewFingerprint;
    private bool _opcUaBusy;
    private static readonly TimeSpan DiscoveryCleanupNoticeDelay = TimeSpan.FromSeconds(2);
    private ConfirmDialog _confirm = default!;
    private ContextMenu _treeMenu = default!;
    private object? _selectedNode;
    private DeviceNode? _selectedDevice;
    private DriverGroupNode? _selectedDriver;
    private SerialLineNode? _selectedLine;
    private ChannelNode? _selectedTag;
    private SelectionContextType _selectionContext;
    private ConnectorTreeFilter _stateFilter;
    private bool _isDiscovering;
    private bool _hasDiscovered;
    private DriverKind? _discoveredForKind;
    private Guid? _discoveredForLineId;
    private string? _discoveryTarget;
    private CancellationTokenSource? _discoveryCts;
    private long _discoveryGeneration;
    private bool _discoveryCancellationRequested;
    private bool _awaitingDiscoveryDriverCleanup;
    private string? _discoveryProgressText;
    private int _modbusTcpMinimumTransactionIntervalMs;
    private ModbusTcpFraming _modbusTcpFraming;
    private bool _componentDisposed;
    private ChannelNode? _selectedReplacementTag;
    private bool _usagesLoaded;
    private bool _usagesFailed;
    private bool _activated;
    private SnmpVersion _snmpScanVersion;
    private ServersFolderNode? _serversFolder;
    private IReadOnlyList<object>? _treeRoots;
    private ITreeExpansion? _expansion;
    private static readonly string AddGlyph = char.ConvertFromUtf32(0xE00D);
    private static readonly string RefreshGlyph = char.ConvertFromUtf32(0xE16F);
    private static readonly string EnableGlyph = char.ConvertFromUtf32(0xEE5F);
    private static readonly string DisableGlyph = char.ConvertFromUtf32(0xF14F);
    private static readonly string DeleteGlyph = char.ConvertFromUtf32(0xE667);
    private static readonly string CopyGlyph = char.ConvertFromUtf32(0xE5D3);
    private static readonly string DiscoverGlyph = char.ConvertFromUtf32(0xEFA3);
    private static readonly string DismissGlyph = char.ConvertFromUtf32(0xE6CB);
    private static readonly string FolderGlyph = NodeGlyphs.Folder;
    private static readonly string OpenGlyph = char.ConvertFromUtf32(0xE48A);
    private static readonly string MoveGlyph = char.ConvertFromUtf32(0xE10F);
    private static readonly string RenameGlyph = char.ConvertFromUtf32(0xE82D);
    private static readonly string TestGlyph = char.ConvertFromUtf32(0xEE5F);

    /// <summary>Adds a device under a driver: an RTU driver gets a serial line, an MQTT driver a broker, and a Matter driver
    /// opens pairing.</summary>
    private async Task AddDeviceToDriver(DriverGroupNode driver, string? folderPath = null)
    {
        // The configure check comes first, so a refused user gets that reason instead of the
        // pairing or discovery notice.
        if (ConfigureRefused()) return;
        if (_isPairingMatter)
        {
            Report(L["Crud_WaitPairingBeforeAddDevice"]);
            return;
        }

        if (_isDiscovering)
        {
            Report(L["Crud_CancelDiscoveryBeforeAddDevice"]);
            return;
        }

        // The driver kind decides the path in this order: RTU serial line, then MQTT broker, then
        // Matter pairing. Only the remaining kinds create a device directly.
        if (driver.IsModbusRtu)
        {
            await AddSerialLineToDriver(driver);
            return;
        }

        if (driver.IsMqtt)
        {
            await AddMqttBrokerToDriver(driver);
            return;
        }

        if (driver.Kind == DriverKind.Matter)
        {
            // The driver is selected before pairing opens, so the pairing panel belongs to this
            // driver.
            SelectDriverGroup(driver);
            OpenMatterPairing(folderPath);
            return;
        }

        // The progress text names the folder when one was given, and otherwise the driver.
        Report(L["Crud_AddingDeviceTo", folderPath ?? driver.Name]);

        var created = await State.AddDeviceAsync(driver, folderPath: folderPath);
        if (created is not null)
        {
            LandOn(created);
            Report(L["Crud_DeviceAdded", created.Name]);
        }
    }

    /// <summary>Moving a device rewrites its folder and reports how many references moved along.</summary>
    private async Task MoveDeviceAsync(DeviceNode device, string? folderPath)
    {
        if (ConfigureRefused()) return;
        if (_isDiscovering)
        {
            Report(L["Crud_CancelDiscoveryBeforeMove"]);
            return;
        }
        // Captured before the await, since the selection can change while the move runs.
        var wasSelected = ReferenceEquals(_selectedNode, device);
        var references = await State.RefileDeviceAsync(device, folderPath);
        // A null result means the move did not happen, so nothing is reported.
        if (references is not { } relocated) return;

        // A selected device keeps its selection, so the tree is asked to reveal it in its new place.
        if (wasSelected) _treeReveal.Raise();
        // The count picks the wording. 0 names only the device, 1 uses the singular text, and 2 or
        // more passes the number, for example "moved with 3 references".
        var moved = folderPath is null
            ? relocated switch
            {
                0 => L["Crud_MovedOut", device.Name],
                1 => L["Crud_MovedOutOneReference", device.Name],
                _ => L["Crud_MovedOutReferences", device.Name, relocated]
            }
            : relocated switch
            {
                0 => L["Crud_MovedIn", device.Name, folderPath],
                1 => L["Crud_MovedInOneReference", device.Name, folderPath],
                _ => L["Crud_MovedInReferences", device.Name, folderPath, relocated]
            };
        Report(moved);
        // Moving changes which rows match, so an active filter is run again.
        ReapplyFilterIfActive();
    }

    /// <summary>Inspector button: adds to the selected serial line or broker when there is one, else to the driver.</summary>
    private Task AddDeviceToSelectedDriver()
    {
        var driver = _selectedDriver;
        // A selected line takes precedence over a selected broker, and both take precedence over
        // adding at driver level. With no selected driver nothing happens.
        if (driver is not null && driver.CarriesSerialLines && _selectedLine is { } line) return AddDeviceToLine(driver, line);
        if (driver is not null && driver.IsMqtt && _selectedBroker is { } broker) return AddDeviceToBroker(driver, broker);
        return driver is not null ? AddDeviceToDriver(driver) : Task.CompletedTask;
    }

    /// <summary>Adds a device on a serial line of the driver.</summary>
    private async Task AddDeviceToLine(DriverGroupNode driver, SerialLineNode line)
    {
        if (ConfigureRefused()) return;
        if (_isPairingMatter)
        {
            Report(L["Crud_WaitPairingBeforeAddDevice"]);
            return;
        }

        if (_isDiscovering)
        {
            Report(L["Crud_CancelDiscoveryBeforeAddDevice"]);
            return;
        }

        Report(L["Crud_AddingDeviceTo", line.Name]);
        var created = await State.AddDeviceAsync(driver, line);
        if (created is not null)
        {
            LandOn(created);
            Report(L["Crud_DeviceAddedOnLine", created.Name, line.Name]);
        }
    }

    /// <summary>Inspector button: adds a serial line when the selected driver carries serial lines.</summary>
    private Task AddSerialLineToSelectedDriver()
    {
        var driver = _selectedDriver;
        // A driver without serial lines turns the button into a no-op instead of an error.
        return driver is not null && driver.CarriesSerialLines ? AddSerialLineToDriver(driver) : Task.CompletedTask;
    }

    private async Task AddSerialLineToDriver(DriverGroupNode driver)
    {
        if (ConfigureRefused()) return;
        if (_isPairingMatter)
        {
            Report(L["Crud_WaitPairingBeforeAddLine"]);
            return;
        }

        if (_isDiscovering)
        {
            Report(L["Crud_CancelDiscoveryBeforeAddLine"]);
            return;
        }

        // The new line takes the first available port that no other line of the driver uses.
        var usedPorts = driver.SerialLines.Select(line => line.SerialPort.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Ports are compared trimmed and case-insensitively. With lines on "COM1" and " com2 " and
        // available ports COM1, COM2, COM3, the new line gets COM3. When every port is taken,
        // spare is null and the line is created without a port.
        var spare = _availableSerialPorts.FirstOrDefault(candidate => !usedPorts.Contains(candidate.Trim()));
        Report(L["Crud_AddingLine"]);

        var created = await State.AddSerialLineAsync(driver, serialPort: spare);
        if (created is not null)
        {
            LandOn(created);
            Report(L["Crud_LineAdded", created.Name]);
        }
    }

    private Task DeleteSelectedSerialLineAsync()
    {
        // With no selected line there is nothing to delete and no confirmation is shown.
        return _selectedLine is { } line ? DeleteSerialLineCoreAsync(line, leaveSelection: false) : Task.CompletedTask;
    }

    private Task DeleteSerialLineRowAsync(SerialLineNode line)
    {
        // Deleting a line that is not selected must not move the selection.
        return DeleteSerialLineCoreAsync(line, leaveSelection: !ReferenceEquals(_selectedLine, line));
    }

    /// <summary>Serial-line deletion asks for confirmation naming how many devices go along with the line, then lands on
    /// the line's parent.</summary>
    private async Task DeleteSerialLineCoreAsync(SerialLineNode line, bool leaveSelection)
    {
        if (ConfigureRefused()) return;
        if (_isDiscovering)
        {
            Report(L["Crud_CancelDiscoveryBeforeDeleteDevice"]);
            return;
        }
        // Counted before confirming, so the dialog and the final report use the same number even
        // after the line is gone.
        var childCount = line.Devices.Count;
        var chain = childCount switch
        {
            0 => L["Crud_LineNoDevices"].Value,
            1 => L["Crud_LineOneDevice"].Value,
            _ => L["Crud_LineDevices", childCount].Value
        };
        if (!await _confirm.ConfirmAsync(L["Crud_DeleteLineTitle"], ConfirmDialog.DeleteMessage(line.Name, chain, SharedText)))
            return;

        // The name and the landing are captured before the delete removes the line.
        var name = line.Name;
        var parents = ParentsOf(line);
        Report(L["Crud_DeletingLine", name]);
        // The flag passed along tells the delete whether the line still had devices when the user
        // confirmed.
        if (!await State.DeleteSerialLineAsync(line, childCount > 0))
        {
            // A failed delete must not claim success.
            Report(L["Crud_DeleteLineFailed", name], isError: true);
            return;
        }

        // A row delete of a line that was not selected keeps the selection. It lands on the parent
        // only if the line is the selected one by now.
        if (!leaveSelection || ReferenceEquals(_selectedLine, line)) LandOnParent(parents);
        Report(childCount switch
        {
            0 => L["Crud_DeletedLine", name],
            1 => L["Crud_DeletedLineAndDevice", name],
            var count => L["Crud_DeletedLineAndDevices", name, count]
        });
    }

    private async Task DeleteSelectedDeviceAsync()
    {
        if (_selectedDevice is { } device)
        {
            await DeleteDeviceCoreAsync(device, leaveSelection: false);
        }
    }

    private async Task DeleteDeviceRowAsync(DeviceNode device)
    {
        // The same delete as the inspector button, from the row menu. Deleting a device that is not selected must
        // not move the selection.
        await DeleteDeviceCoreAsync(device, leaveSelection: !ReferenceEquals(_selectedDevice, device));
    }

    /// <summary>Device deletion asks for confirmation; once deleted, the selection lands on the device's parent.</summary>
    private async Task DeleteDeviceCoreAsync(DeviceNode device, bool leaveSelection)
    {
        if (ConfigureRefused()) return;
        if (_isDiscovering)
        {
            Report(L["Crud_CancelDiscoveryBeforeDeleteDevice"]);
            return;
        }
        if (!await _confirm.ConfirmAsync(L["Crud_DeleteDeviceTitle"],
                ConfirmDialog.DeleteMessage(device.Name, L["Crud_DeleteDeviceDetail"], SharedText)))
            return;
        // The landing is captured before the delete.
        var name = device.Name;
        // Parents are resolved before the delete, when the device is still in the tree.
        var parents = ParentsOf(device);
        Report(L["Crud_DeletingDevice", name]);
        if (!await State.DeleteDeviceAsync(device))
        {
            // A failed delete must not claim success.
            Report(L["Crud_DeleteDeviceFailed", name], isError: true);
            return;
        }

        // Same rule as for serial lines: the selection moves only for an inspector delete or when
        // the deleted device is the selected one.
        if (!leaveSelection || ReferenceEquals(_selectedDevice, device)) LandOnParent(parents);
        Report(L["Crud_DeletedDevice", name]);
    }

    /// <summary>Copies the selected device and lands on the copy.</summary>
    private async Task CopySelectedDeviceAsync()
    {
        // Without a selected device the copy is skipped before the configure check, so no refusal
        // is reported.
        if (_selectedDevice is not { } device)
        {
            return;
        }

        if (ConfigureRefused()) return;
        // A null copy means the copy did not happen, and the selection stays where it was.
        if (await State.CopyDeviceAsync(device) is { } copy)
        {
            LandOn(copy);
            Report(L["Crud_DeviceCopied", device.Name, copy.Name]);
        }
    }

    private async Task RefreshAsync()
    {
        if (_isPairingMatter)
        {
            Report(L["Crud_WaitPairingBeforeRefresh"]);
            return;
        }

        Report(L["Crud_Refreshing"]);
        // Reload with a visible confirmation; a reload that fails reports why instead of confirming.
        try
        {
            await State.RefreshAsync();
            Report(L["Crud_Refreshed"]);
        }
        catch (Exception error)
        {
            // A station-lock refusal is reported in the workspace's own wording. Any other failure
            // shows the exception message.
            Report(L["Crud_ChangeFailed", StationLockRefusalText.Of(error, Vocabulary) ?? error.Message], isError: true);
        }
    }

    /// <summary>The workspace raises this after replacing its tree objects: the column is captured under the tree gate and
    /// restored on the component's dispatcher.</summary>
    private void OnTreeRebuilt(object? sender, ConnectorTreeSnapshot before)
        => InvokeAsync(() =>
        {
            // A rebuild event can arrive after the page is gone. Once disposed, nothing is
            // captured or rendered.
            if (_componentDisposed) return;
            ConnectorTreeMemory column;
            // The snapshot is taken while holding the tree gate, so the selection, the expanded
            // rows and the new driver groups are all read from one tree generation.
            using (State.TreeGate.EnterScope()) column = ConnectorTreeMemory.Capture(_selectedNode, _expanded, before, State.DriverGroups);
            RestoreColumn(column);
            StateHasChanged();
        });

    /// <summary>Applies a captured column to the current tree generation: selection still in the tree is kept, else the panel
    /// returns to the drivers folder; expansion translates through the snapshot and drops what no longer exists.</summary>
    private void RestoreColumn(ConnectorTreeMemory column)
    {
        object? selection;
        IReadOnlyList<object> expanded;
        using (State.TreeGate.EnterScope())
        {
            selection = column.SelectionIn(State.DriversFolder.Drivers);
            expanded = column.ExpandedIn(State.DriversFolder.Drivers);
        }
        // The drivers folder is the fallback only when something was selected before. A page with
        // no selection stays that way instead of suddenly showing the drivers folder.
        if (selection is null && _selectedNode is not null) selection = State.DriversFolder;

        // Expansion is replaced wholesale with the translated set. Rows that no longer exist drop
        // out, and the hidden set is emptied for the filter to refill below.
        _expanded.Clear();
        _expanded.UnionWith(expanded);
        _hidden.Clear();
        // SetSelection runs only when the object actually changed, so a rebuild that keeps the
        // same node does not reset the inspector.
        if (!ReferenceEquals(selection, _selectedNode)) SetSelection(selection);

        // A tree that lost its last driver lands back on the Catalog: its kinds are the way to add one.
        OpenOnTheCatalogWhenNoDriverIsAdded();

        // A filter applied before the rebuild must hide rows of the rebuilt tree too.
        ReapplyFilterIfActive();
    }

    private async Task ReconnectSelectedDeviceAsync()
    {
        // Unlike the delete commands, a reconnect during discovery is dropped silently.
        if (_selectedDevice is not { } device || _isDiscovering)
        {
            return;
        }

        if (ConfigureRefused()) return;
        Report(L["Crud_Reconnecting", device.Name]);
        // A reconnect that throws reports the failure instead of escaping the button handler.
        try
        {
            var result = await State.ReconnectAsync(device);
            // A reconnect that did not succeed but did not throw reports its cause, or an empty
            // cause when none was given.
            if (result.Reconnected) Report(L["Crud_Reconnected", device.Name]);
            else Report(L["Crud_ReconnectFailed", device.Name, result.Cause ?? string.Empty], true);
        }
        catch (Exception error)
        {
            Report(L["Crud_ChangeFailed", StationLockRefusalText.Of(error, Vocabulary) ?? error.Message], isError: true);
        }
    }

    /// <summary>Inspector toggles for the selected device.</summary>
    private void EnableSelectedDevice() => SetDeviceEnabled(_selectedDevice, true);
    private void DisableSelectedDevice() => SetDeviceEnabled(_selectedDevice, false);

    /// <summary>Row-menu toggle: the same act as the inspector's Enable/Disable buttons, from that device's menu.</summary>
    private void EnableDeviceRow(DeviceNode device) => SetDeviceEnabled(device, true);
    private void DisableDeviceRow(DeviceNode device) => SetDeviceEnabled(device, false);

    private void SetDeviceEnabled(DeviceNode? device, bool enabled)
    {
        // Asking for the state a device already has does nothing, and during discovery the request
        // is ignored without a report.
        if (_isDiscovering || device is null || device.Enabled == enabled)
        {
            return;
        }

        if (ConfigureRefused()) return;
        State.SetDeviceEnabled(device, enabled);
    }

    private bool CanEnableDevice => _selectedDevice is { Enabled: false };
    private bool CanDisableDevice => _selectedDevice is { Enabled: true };

    /// <summary>Serial line toggles persist the flag and recompute the line's health.</summary>
    private Task EnableSelectedSerialLine() => SetSerialLineEnabled(_selectedLine, true);
    private Task DisableSelectedSerialLine() => SetSerialLineEnabled(_selectedLine, false);

    private async Task SetSerialLineEnabled(SerialLineNode? line, bool enabled)
    {
        if (_isDiscovering || line is null || line.Enabled == enabled)
        {
            return;
        }

        if (ConfigureRefused()) return;
        // The flag is set on the node before persisting. The save writes the toggled value, not
        // the old one.
        line.Enabled = enabled;
        State.RecalculateSerialLineHealth(line);
        await State.PersistSerialLineAsync(line);
        // Health is recomputed before the save so the row reflects the new flag while the await
        // runs. It is computed again afterwards so it matches the line as it stands once the save
        // returns.
        State.RecalculateSerialLineHealth(line);
    }

    /// <summary>
    /// Enabling also requires a valid line, while disabling is always offered for an enabled line.
    /// </summary>
    private bool CanEnableSerialLine => _selectedLine is { Enabled: false, IsValid: true };
    private bool CanDisableSerialLine => _selectedLine is { Enabled: true };

    private async Task AddTagAsync()
    {
        if (_selectedDevice is not { } device)
        {
            return;
        }

        if (ConfigureRefused()) return;
        await AddTagCoreAsync(device);
    }

    /// <summary>Adds a tag to the device and lands on it; a valid device is saved right away.</summary>
    private async Task AddTagCoreAsync(DeviceNode device)
    {
        if (device.AddTagRefusal(LayerText) is { } refusal)
        {
            Report(refusal);
            return;
        }

        var created = device.AddNewChannel(LayerText);
        // Indexes are rebuilt before landing, so the new channel can be found when the tree
        // selects and reveals it.
        State.RebuildIndexes();
        LandOn(created);
        // Only a valid device is persisted here. An invalid one keeps the tag in memory until it
        // is completed.
        if (device.IsValid)
        {
            if (!await State.PersistDeviceAsync(device))
            {
                // A refused save goes back to the device so its state stays readable.
                SetSelection(device);
                ReportUnsavedDevice(device);
            }
            else Report(L["Crud_TagAdded", device.Name]);
        }
        else
        {
            // An invalid device is not saved, so the report asks to fill it in.
            Report(L["Crud_TagAddedFillIn", device.Name]);
        }
    }

    private async Task DeleteSelectedTagAsync()
    {
        if (_selectedTag is { } tag && _selectedDevice is { } device)
        {
            await DeleteTagCoreAsync(device, tag, leaveSelection: false);
        }
    }

    /// <summary>Row-menu delete of a tag.</summary>
    private async Task DeleteTagRowAsync(ChannelNode tag)
    {
        if (State.FindDeviceOf(tag) is { } device)
        {
            // A row delete always passes leaveSelection. RemoveTagAsync still selects the device
            // afterwards.
            await DeleteTagCoreAsync(device, tag, leaveSelection: true);
        }
    }

    /// <summary>Tag deletion asks for confirmation naming the tag and its device. Confirmed, the delete runs and the
    /// selection lands on the device.</summary>
    private async Task DeleteTagCoreAsync(DeviceNode device, ChannelNode tag, bool leaveSelection)
    {
        if (ConfigureRefused()) return;
        if (_isDiscovering)
        {
            Report(L["Crud_CancelDiscoveryBeforeDeleteTag"]);
            return;
        }
        if (!await _confirm.ConfirmAsync(L["Crud_DeleteTagTitle"],
                ConfirmDialog.DeleteMessage(tag.Name, L["Crud_DeleteTagDetail", device.Name], SharedText)))
            return;

        await RemoveTagAsync(device, tag);
    }

    private async Task RemoveTagAsync(DeviceNode device, ChannelNode tag)
    {
        device.RemoveChannel(tag);
        State.RebuildIndexes();
        // The device is selected before the save is awaited, so the inspector never shows the
        // removed tag while the save runs.
        SetSelection(device);
        // The reveal request refreshes the tree so the deleted tag's row goes away.
        _treeReveal.Raise();
        if (await State.PersistDeviceAsync(device))
        {
            Report(L["Crud_DeletedTag", tag.Name]);
        }
        else
        {
            // A failed save must not read "Tag deleted".
            ReportUnsavedDevice(device);
        }
    }

    /// <summary>A failed device save must not read as saved: an invalid device reports its validation hint.</summary>
    private void ReportUnsavedDevice(DeviceNode device)
    {
        // A valid device that failed to save reports nothing here. Only a validation hint is
        // surfaced, and only when the hint is not empty.
        if (device.IsValid) return;
        var hint = device.ValidationHint(LayerText);
        if (!string.IsNullOrEmpty(hint)) Feed.ReportRefusal(hint, device.Id);
    }

    private void EnableTagRow(ChannelNode tag) => SetTagEnabled(tag, true);
    private void DisableTagRow(ChannelNode tag) => SetTagEnabled(tag, false);

    /// <summary>Tag enable toggles mirror device ones and stay available during discovery.</summary>
    private void EnableSelectedTag() => SetTagEnabled(_selectedTag, true);
    private void DisableSelectedTag() => SetTagEnabled(_selectedTag, false);

    private void SetTagEnabled(ChannelNode? tag, bool enabled)
    {
        if (tag is null || tag.Enabled == enabled)
        {
            return;
        }

        // A tag whose device cannot be found is left untouched, so no change is made that could
        // not be saved.
        if (State.FindDeviceOf(tag) is not { } device)
        {
            return;
        }

        if (ConfigureRefused()) return;
        tag.Enabled = enabled;
        // Tag toggles use a scheduled save instead of an awaited persist. Several quick toggles on
        // the same device can share one save.
        State.ScheduleSave(device);
    }

    private bool CanEnableTag => _selectedTag is { Enabled: false };
    private bool CanDisableTag => _selectedTag is { Enabled: true };

    /// <summary>Copies the selected tag's displayed value to the clipboard.</summary>
    private async Task CopyTagValueAsync()
    {
        if (_selectedTag is not { } tag)
        {
            return;
        }

        var copied = await CopyToClipboardAsync(tag.DisplayValue);
        // The second argument marks a refused clipboard write as an error.
        Report(copied ? L["Crud_ValueCopied", tag.Name] : L["Crud_ValueCopyRefused", tag.Name], !copied);
    }

    public string CommandInput(DeviceCommand command)
        => command is not null && _commandInputs.TryGetValue(command.Id, out var value) ? value : string.Empty;

    public void SetCommandInput(DeviceCommand command, string value)
    {
        if (command is not null)
        {
            // Null input is stored as empty, so CommandInput never returns null for a known
            // command.
            _commandInputs[command.Id] = value ?? string.Empty;
        }
    }

    /// <summary>Why adding a command is blocked; empty when it is not.</summary>
    public string? AddCommandBlockReason
        => ConfigureSituationReason;
}
