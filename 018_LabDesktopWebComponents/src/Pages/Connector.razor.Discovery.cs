/*
 * Implements the Connector page's command editing and running, and its discovery features: the
 * database scan scope, per-device tag scans, adding the tags a scan found, and cancelling or
 * clearing a scan. Edits pass a ConfigureRefused guard before they touch a device, and each change
 * goes through ScheduleSave, which rebuilds State's indexes before it schedules the save.
 * Discovery state lives in shared fields: _isDiscovering, _discoveryCts, _discoveryGeneration,
 * _deviceScan and _deviceScanDeviceId, the recorded kind and line, and the cut facts. Any change
 * to the database scan scope calls InvalidateDiscoveryScope, which abandons the current run and
 * its result. TryBuildDiscoveryRequest turns the selected driver's scope fields into a
 * DeviceDiscoveryRequest, and CanDiscover depends on it.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Components.Shared;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Pages;

public partial class Connector : ObservingComponent
{
    /// <summary>
    /// Adds a command to the device and points both the marked row and the reveal row at the new
    /// entry. It then schedules the save and reports the new command's name.
    /// </summary>
    public void AddCommandCommand(Application.Presentation.Connector.DeviceNode device)
    {
        // The null check comes first, so ConfigureRefused is never consulted for a null device. A
        // refusal returns without adding anything.
        if (device is null || ConfigureRefused()) return;
        DeviceCommand entry = device.AddCommand(LayerText);
        _markedRow = entry;
        _revealRow = entry;
        ScheduleSave(device);
        Report(L["Command_Added", entry.Name], false);
    }

    public void DeleteCommandCommand(Application.Presentation.Connector.DeviceNode device, DeviceCommand command)
    {
        if (device is null || command is null || ConfigureRefused()) return;
        // The name is captured before removal, and the report uses this captured value.
        string name = command.Name;
        device.RemoveCommand(command);
        // _commandInputs is keyed by command id. Removing the entry drops any input text kept for
        // the deleted command.
        _commandInputs.Remove(command.Id);
        ScheduleSave(device);
        Report(L["Command_Deleted", name], false);
    }

    /// <summary>The reason a displayed Run button is disabled (<see langword="null"/> when it works).</summary>
    public string? RunCommandBlockReason(DeviceCommand command)
    {
        // The checks run in a fixed order and the first match wins. For example, a disabled
        // command whose path is addressable reports Command_Off even while another run is in
        // flight.
        if (ConfigureSituationReason is { } configure) return configure;
        if (command is null || !command.IsAddressable) return L["Command_NoPath"];
        if (!command.Enabled) return L["Command_Off"];
        return _isRunningCommand ? L["Command_InFlight"].Value : null;
    }

    /// <summary>Runs one user command and reports the acknowledgement verbatim.</summary>
    public async Task RunCommandAsync(Application.Presentation.Connector.DeviceNode device, DeviceCommand command)
    {
        // While _isRunningCommand is set, a second run request returns silently, so the page
        // issues one command at a time.
        if (device is null || command is null || _isRunningCommand) return;
        if (ConfigureRefused()) return;
        // Input is read only when the command declares an InputName. Otherwise null is passed to
        // InvokeCommandAsync.
        string? input = string.IsNullOrWhiteSpace(command.InputName) ? null : CommandInput(command);
        // The flag is set before the await and cleared in the finally block, so a thrown exception
        // still re-enables running.
        _isRunningCommand = true;
        Report(L["Command_Issuing", command.Name, device.Name], false);
        try
        {
            DeviceCommandResult result = await State.InvokeCommandAsync(device, command, input);
            // There are three outcomes. An issued command with a blank answer reports
            // Command_CarriedOut, and one with an answer reports Command_Answered with that text.
            // A command that was not issued reports Command_Failed with Cause, or an empty string
            // when Cause is null, and only this case is flagged as an error.
            Report(result.Issued
                ? string.IsNullOrWhiteSpace(result.Answer) ? L["Command_CarriedOut", command.Name].Value : L["Command_Answered", command.Name, result.Answer!].Value
                : L["Command_Failed", command.Name, result.Cause ?? string.Empty].Value,
                !result.Issued);
        }
        catch (Exception ex)
        {
            // Exceptions from InvokeCommandAsync are reported as failures that carry the exception
            // message, flagged as errors.
            Report(L["Command_Failed", command.Name, ex.Message].Value, true);
        }
        finally
        {
            _isRunningCommand = false;
        }
    }

    /// <summary>Rebuilds the indexes after a connector edit, then schedules the device's save.</summary>
    public void ScheduleSave(Application.Presentation.Connector.DeviceNode device)
    {
        // The indexes are rebuilt before the save is scheduled, so State sees the edited structure
        // when it saves.
        if (ConfigureRefused()) return;
        State.RebuildIndexes();
        State.ScheduleSave(device);
    }

    /// <summary>Applies a tag's changed OPC UA type and saves the device.</summary>
    public void OnTagTypeChanged(Application.Presentation.Connector.DeviceNode device, Application.Presentation.Connector.ChannelNode tag)
    {
        if (ConfigureRefused()) return;
        // The tag applies its type change before the save, so the scheduled save covers the
        // updated tag.
        tag.OnOpcUaTypeChanged();
        ScheduleSave(device);
    }

    public bool IsDatabaseDiscovery => _selectedDriver?.Kind == DriverKind.Database;

    /// <summary>
    /// With no explicit choice (Guid.Empty), the getter falls back to the first device in name
    /// order without storing it. For example, devices "beta" and "Alpha" yield Alpha's id. The
    /// setter invalidates the scan scope only when the value actually changes.
    /// </summary>
    public Guid DatabaseScanDeviceId
    {
        get
        {
            // A stored id that matches no current device is returned unchanged.
            // TryGetDatabaseOptions then reports it as a refusal.
            if (_databaseScanDeviceId == Guid.Empty && DatabaseScanDeviceNodes.Count > 0)
                return DatabaseScanDeviceNodes[0].Id;
            return _databaseScanDeviceId;
        }
        set
        {
            if (_databaseScanDeviceId == value) return;
            _databaseScanDeviceId = value;
            InvalidateDiscoveryScope();
        }
    }

    public IReadOnlyList<Guid> DatabaseScanDevices
    {
        get
        {
            // Ids come out in the same case-insensitive name order as DatabaseScanDeviceNodes.
            return [.. DatabaseScanDeviceNodes.Select(static device => device.Id)];
        }
    }

    public bool HasDatabaseScanDevice => DatabaseScanDeviceNodes.Count > 0;

    /// <summary>
    /// An id that matches no database device yields an empty string.
    /// </summary>
    public string DatabaseScanDeviceName(Guid id)
        => DatabaseScanDeviceNodes.FirstOrDefault(device => device.Id == id)?.Name ?? string.Empty;

    public string DatabaseScanTables
    {
        get => _databaseScanTables;
        set
        {
            // Null becomes empty, and surrounding whitespace is dropped before the ordinal
            // comparison. Setting "  orders " when "orders" is stored is therefore no change and
            // does not invalidate the scope.
            string text = value?.Trim() ?? string.Empty;
            if (string.Equals(_databaseScanTables, text, StringComparison.Ordinal)) return;
            _databaseScanTables = text;
            InvalidateDiscoveryScope();
        }
    }

    public string? DatabaseScanRefusal
    {
        get
        {
            // The refusal text is produced only for a database driver. Each read reruns the full
            // validation in TryGetDatabaseOptions.
            return IsDatabaseDiscovery && !TryGetDatabaseOptions(out _, out string? error) ? error : null;
        }
    }

    /// <summary>
    /// The list is recomputed and re-sorted on every access. It is empty whenever the selected
    /// driver is not a database driver.
    /// </summary>
    private IReadOnlyList<DeviceNode> DatabaseScanDeviceNodes
        => _selectedDriver?.Kind == DriverKind.Database
            ? [.. _selectedDriver.Devices.OrderBy(static device => device.Name, StringComparer.CurrentCultureIgnoreCase)]
            : [];

    /// <summary>
    /// Finds the selected scan device, validates the scope by building a DatabaseDiscoveryPlan, and
    /// returns options holding the device id and table text. An ArgumentException raised on the way
    /// becomes localized error text through ConnectorRefusalText.Of.
    /// </summary>
    private bool TryGetDatabaseOptions(
        out DatabaseDiscoveryOptions? options,
        out string? error)
    {
        try
        {
            DeviceNode device = DatabaseScanDeviceNodes.FirstOrDefault(candidate => candidate.Id == DatabaseScanDeviceId)
                ?? throw new ConnectorInputRefusalException(
                    ConnectorRefusal.For(ConnectorRefusalReason.ConnectionProfileMustMatchDriver));
            // Empty table text is passed on as null, both to the plan and to the options.
            string? tables = _databaseScanTables.Length == 0 ? null : _databaseScanTables;
            // This call only validates. The plan it returns is discarded.
            DatabaseDiscoveryPlan.ForDevice(device.ToDevice(), tables);
            options = new(device.Id, tables);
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

    private async Task<bool> FlushDatabaseScanDeviceAsync()
    {
        DeviceNode? device = DatabaseScanDeviceNodes.FirstOrDefault(candidate => candidate.Id == DatabaseScanDeviceId);
        // Having no selected device counts as success. Otherwise the result is whatever flushing
        // that device's pending save returns.
        return device is null || await State.FlushPendingDeviceSaveAsync(device);
    }

    private void ResetDatabaseScanScope()
    {
        // Resetting the id to Guid.Empty brings back the first-device fallback in
        // DatabaseScanDeviceId.
        _databaseScanDeviceId = Guid.Empty;
        _databaseScanTables = string.Empty;
    }

    /// <summary>Whether the per-device "Tags" button is offered for this device.</summary>
    public bool OffersDiscoverTags(DeviceNode device)
        => CanConfigureConnector && State.OffersDeviceTagScan(device!);

    /// <summary>
    /// True only while a discovery runs whose per-device target is this device.
    /// </summary>
    public bool IsScanningDevice(DeviceNode? device)
        => _isDiscovering && device is not null && _deviceScanDeviceId == device.Id;

    /// <summary>The reason a displayed "Tags" button is disabled (<see langword="null"/> when it works).</summary>
    public string? DiscoverTagsBlockReason(DeviceNode device)
    {
        ArgumentNullException.ThrowIfNull(device, nameof(device));
        // The first non-null reason wins, in this order: the configure situation, the driver being
        // busy, a missing address, then the device's validation hint.
        return ConfigureSituationReason
            ?? DriverBusyReason(_isDiscovering, IsPairingMatter, false, L)
            ?? (device.IsAwaitingAddress ? L["DeviceScan_AwaitsAddress", device.AwaitingAddressText(LayerText)].Value : null)
            ?? (device.IsValid ? null : device.ValidationHint(LayerText));
    }

    /// <summary>The open per-device browse result, or null when this device has no result to show.</summary>
    public DiscoveredDeviceItem? DeviceScanOffer(DeviceNode? device)
    {
        // A result is offered only when both the stored id and the result's ExistingDevice
        // reference match this device. Each read calls DropTaken before counting, and null is
        // returned when no tags remain.
        if (device is null || _deviceScan is null || _deviceScanDeviceId != device.Id || _deviceScan.ExistingDevice != device) return null;
        _deviceScan.DropTaken();
        return _deviceScan.Tags.Count > 0 ? _deviceScan : null;
    }

    /// <summary>The progress text of a running per-device browse.</summary>
    public string? DeviceScanProgressText(DeviceNode device)
        => IsScanningDevice(device) ? _discoveryProgressText : null;

    /// <summary>The reason a point list under one device stops short.</summary>
    public string? DeviceScanCutText(DeviceNode device)
        => DeviceScanOffer(device) is null ? null : DiscoveryCutText;

    /// <summary>
    /// Per-device results reuse the same add-block rules as the general discovery list.
    /// </summary>
    public string? DeviceScanAddBlockReason(DiscoveredDeviceItem? offer)
        => AddDiscoveredTagsBlockReason(offer);

    public Task DiscoverTagsCommand(DeviceNode device) => RunDeviceScanAsync(device);

    public Task AddDeviceScanTagsCommand(DeviceNode? device) => AddDeviceScanTagsAsync(device);

    /// <summary>
    /// Dismissal is ignored while a scan runs. Otherwise it clears the result, its device id, the
    /// cut and the refused channels together.
    /// </summary>
    public void DismissDeviceScanCommand()
    {
        if (_isDiscovering) return;
        _deviceScan = null;
        _deviceScanDeviceId = null;
        _discoveryCut = null;
        _discoveryRefusedChannels = null;
    }

    private void AdoptDiscoveryFacts(DiscoveryScanFacts facts)
    {
        // Copies the cut and the refused channels from the scan facts, which replace the previous
        // values.
        _discoveryCut = facts.Cut;
        _discoveryRefusedChannels = facts.RefusedChannels;
    }

    private void RematchDiscovered()
    {
        // Rematching is skipped while scanning, when no devices were found, or when no driver kind
        // was recorded. If no driver group has that kind, a null group is passed on.
        if (_isDiscovering || _discoveredDevices.Count is 0 || _discoveredForKind is not { } kind) return;
        DriverGroupNode? group = State.DriverGroups.FirstOrDefault(group => group.Kind == kind);
        State.RematchDiscovered(_discoveredDevices, group, _discoveredForLineId);
    }

    public string? DiscoveryCutText => DescribeCut(_discoveryCut, L);

    private bool CanDiscover
    {
        get
        {
            DriverGroupNode? driver = _selectedDriver;
            // Each read also builds a full discovery request, so an invalid scope disables
            // discovery. Modbus RTU additionally needs a discoverable line, and MQTT a
            // discoverable broker.
            return driver is { ShowDiscover: true }
                && !_isDiscovering
                && !_isPairingMatter
                && (!driver.IsModbusRtu || _selectedLine is { CanDiscover: true })
                && (!driver.IsMqtt || _selectedBroker is { CanDiscover: true })
                && TryBuildDiscoveryRequest(driver, out _, out _);
        }
    }

    /// <summary>
    /// Passes null for an ordinary scan. DiscoverPairedAsync passes the paired device instead.
    /// </summary>
    private Task DiscoverAsync() => DiscoverCoreAsync(null);

    private Task DiscoverPairedAsync(DeviceNode paired) => DiscoverCoreAsync(paired);

    internal static DeviceDiscoveryRequest PairedDeviceScan(DeviceNode paired)
    {
        ArgumentNullException.ThrowIfNull(paired, nameof(paired));
        // A paired scan is always a Rockwell request that targets the paired device's endpoint.
        return new DeviceDiscoveryRequest(DriverKind.Rockwell, new TargetDiscoveryOptions(paired.Endpoint));
    }

    internal static string PairedScanClosing(string deviceName, bool offersTags, IStringLocalizer text)
        => offersTags ? text["Discovery_PairedChooseTags", deviceName].Value : text["Discovery_PairedNoValues", deviceName].Value;

    /// <summary>The closing status text of a per-device scan.</summary>
    internal static string DeviceScanClosing(string deviceName, DiscoveredDeviceItem? offer, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text, nameof(text));
        // Example traces: a null offer or an OfferedCount of 0 gives NothingFound. An OfferedCount
        // of 5 with no tags left gives NothingNew, and 3 tags left gives FoundMany with 3.
        if (offer is null || offer.OfferedCount <= 0)
            return text["DeviceScan_NothingFound", deviceName].Value;
        return offer.Tags.Count == 0
            ? text["DeviceScan_NothingNew", deviceName].Value
            : offer.Tags.Count == 1
                ? text["DeviceScan_FoundOne", deviceName].Value
                : text["DeviceScan_FoundMany", deviceName, offer.Tags.Count].Value;
    }

    /// <summary>Adds the chosen points of this device's scan result.</summary>
    private async Task AddDeviceScanTagsAsync(DeviceNode? device)
    {
        // Configure refusal, pairing and a running scan are checked in that order. The last two
        // report their own wait messages.
        if (ConfigureRefused()) return;
        if (_isPairingMatter)
        {
            Report(L["Discovery_WaitPairingBeforeUsingResults"], false);
            return;
        }
        if (_isDiscovering)
        {
            Report(L["Discovery_WaitScanBeforeAddingTags"], false);
            return;
        }
        DiscoveredDeviceItem? offer = DeviceScanOffer(device);
        // The _addingDiscovered.Add check makes a repeat request during the await return silently.
        // This early return sits outside the try block, so it never removes the entry that the
        // first call holds.
        if (offer is null || offer.SelectedCount == 0 || !_addingDiscovered.Add(offer))
            return;
        try
        {
            // device is non-null here, because DeviceScanOffer returns an offer only for a
            // non-null device.
            if (!device!.IsValid)
            {
                Report(L["Discovery_TagsNotAdded", device.Name, device.ValidationHint(LayerText)], true);
                return;
            }
            Report(L["Discovery_AddingTags", device.Name], false);
            IReadOnlyList<ChannelNode>? added = await State.AddDiscoveredTagsAsync(device, offer.SelectedTags, offer.Source.BrowsedNamespaceUris);
            // A null result from State ends the add without dropping the selection or reporting
            // anything.
            if (added is null) return;
            offer.DropSelected();
            // Once every tag is taken and this is still the open scan, the per-device result is
            // closed.
            if (offer.Tags.Count == 0 && _deviceScan == offer) _deviceScan = null;
            ReapplyFilterIfActive();
            if (added.Count > 0)
            {
                // The view lands on the first added tag, and every added tag is marked.
                LandOn(added[0]);
                _markedRows.UnionWith(added);
            }
            // A count of 0 means every chosen tag already existed on the device.
            Report(added.Count switch
            {
                0 => L["Discovery_TagsAlreadyThere", device.Name].Value,
                1 => L["Discovery_TagsAddedOne", device.Name].Value,
                _ => L["Discovery_TagsAddedMany", device.Name, added.Count].Value
            }, false);
        }
        finally
        {
            _addingDiscovered.Remove(offer);
        }
    }

    private void RequestDiscoveryCancellation()
    {
        // Does nothing unless a scan is running with a token source and no cancellation has been
        // requested yet. Unlike CancelAndClearDiscovery, it keeps the results and does not bump
        // the generation.
        if (!_isDiscovering || _discoveryCts is not { } cts || _discoveryCancellationRequested) return;

        _discoveryCancellationRequested = true;
        _awaitingDiscoveryDriverCleanup = false;
        _discoveryProgressText = L["Discovery_Canceling"];
        cts.Cancel();
        ShowDelayedDiscoveryCleanupStatusAsync(_discoveryGeneration, cts);
    }

    /// <summary>The endpoint scope is about to change: abandon any run and its result.</summary>
    private void InvalidateDiscoveryScope()
    {
        // Gesture is called on every scope change, even when there is nothing to clear. The early
        // return skips clearing when no kind, line, result or progress text is recorded.
        _scanScopeNote.Gesture();
        if (_discoveredForKind is null && _discoveredForLineId is null && !_hasDiscovered && _discoveryProgressText is null) return;
        CancelAndClearDiscovery(clearTarget: false);
    }

    private void ClearDiscovered()
    {
        // Clearing is refused during pairing and reports a wait message instead.
        if (_isPairingMatter)
        {
            Report(L["Discovery_WaitPairingBeforeResults"], false);
            return;
        }
        CancelAndClearDiscovery(clearTarget: false);
    }

    private void CancelAndClearDiscovery(bool clearTarget)
    {
        CancellationTokenSource? running = _discoveryCts;
        // The generation is bumped on every clear, whether or not a run exists.
        _discoveryGeneration++;
        // With no run, the discovery flags and progress text are reset at once. With a run,
        // _isDiscovering is left set, cancellation is requested, and the progress text shows
        // Discovery_Canceling.
        if (running is null)
        {
            _isDiscovering = false;
            _discoveryCancellationRequested = false;
            _awaitingDiscoveryDriverCleanup = false;
            _discoveryProgressText = null;
        }
        else
        {
            _discoveryCancellationRequested = true;
            _awaitingDiscoveryDriverCleanup = false;
            _discoveryProgressText = L["Discovery_Canceling"];
            running.Cancel();
            ShowDelayedDiscoveryCleanupStatusAsync(_discoveryGeneration, running);
        }
        _discoveredDevices.Clear();
        _discoveryCut = null;
        _hasDiscovered = false;
        _discoveredForKind = null;
        _discoveredForLineId = null;
        _deviceScan = null;
        _deviceScanDeviceId = null;
        // With clearTarget, the scope fields are also restored to defaults: port 502, unit ids
        // "1", a 0 ms interval, MBAP framing, RTU units 1 to 32, a 10 s MQTT listen time, an empty
        // topic filter, and each driver's own scope reset. The callers shown here pass false.
        if (clearTarget)
        {
            _discoveryTarget = null;
            _scanScopeNote.Reset();
            _modbusTcpPort = 502;
            _modbusTcpUnitIds = "1";
            _modbusTcpMinimumTransactionIntervalMs = 0;
            _modbusTcpFraming = ModbusTcpFraming.Mbap;
            _modbusRtuStartUnitId = 1;
            _modbusRtuEndUnitId = 32;
            _mqttListenSeconds = 10;
            _mqttTopicFilter = string.Empty;
            ResetSnmpScanScope();
            ResetSiemensScanScope();
            ResetFileScanScope();
            ResetDatabaseScanScope();
        }
    }

    /// <summary>
    /// Dispatches on the driver kind. Each listed kind validates its own scope first and returns
    /// that error with a null request. Any other kind falls back to a plain target string checked
    /// by DiscoveryTargetFormat.
    /// </summary>
    private bool TryBuildDiscoveryRequest(
        DriverGroupNode driver,
        out DeviceDiscoveryRequest? request,
        out string? error)
    {
        if (driver.Kind == DriverKind.ModbusTcp)
        {
            if (!TryGetModbusTcpPlan(out _, out error))
            {
                request = null;
                return false;
            }

            // The validated Modbus TCP plan is discarded. The options are parsed again from the
            // raw fields.
            ModbusTcpDiscoveryOptions options = ModbusTcpDiscoveryOptions.Parse(
                _discoveryTarget,
                _modbusTcpPort,
                _modbusTcpUnitIds,
                _modbusTcpMinimumTransactionIntervalMs,
                _modbusTcpFraming);
            request = new DeviceDiscoveryRequest(driver.Kind, options);
            return true;
        }

        if (driver.Kind == DriverKind.ModbusRtu)
        {
            if (!TryGetModbusRtuPlan(out _, out error))
            {
                request = null;
                return false;
            }

            request = new DeviceDiscoveryRequest(driver.Kind, BuildModbusRtuOptions());
            return true;
        }

        if (driver.Kind == DriverKind.Mqtt)
        {
            if (!TryGetMqttPlan(out _, out error))
            {
                request = null;
                return false;
            }

            request = new DeviceDiscoveryRequest(driver.Kind, BuildMqttOptions());
            return true;
        }

        if (driver.Kind == DriverKind.Snmp)
        {
            if (!TryGetSnmpOptions(out SnmpDiscoveryOptions? snmpOptions, out error))
            {
                request = null;
                return false;
            }

            // The null-forgiving operator relies on TryGetSnmpOptions having succeeded. The same
            // pattern applies to the Siemens, file and database branches.
            request = new DeviceDiscoveryRequest(driver.Kind, snmpOptions!);
            return true;
        }

        if (driver.Kind == DriverKind.Siemens)
        {
            if (!TryGetSiemensOptions(out SiemensDiscoveryOptions? siemensOptions, out error))
            {
                request = null;
                return false;
            }

            request = new DeviceDiscoveryRequest(driver.Kind, siemensOptions!);
            return true;
        }

        if (driver.Kind == DriverKind.File)
        {
            if (!TryGetFileOptions(out FileDiscoveryOptions? fileOptions, out error))
            {
                request = null;
                return false;
            }

            request = new DeviceDiscoveryRequest(driver.Kind, fileOptions!);
            return true;
        }

        if (driver.Kind == DriverKind.Database)
        {
            if (!TryGetDatabaseOptions(out DatabaseDiscoveryOptions? databaseOptions, out error))
            {
                request = null;
                return false;
            }

            request = new DeviceDiscoveryRequest(driver.Kind, databaseOptions!);
            return true;
        }

        // This is the fallback for kinds without a dedicated scope. A target that fails the format
        // check yields the driver's target requirement text as the error.
        if (!DiscoveryTargetFormat.IsAccepted(driver.Kind, _discoveryTarget))
        {
            error = ConnectorDriverText.DiscoveryTargetRequirement(driver.Kind, LayerText);
            request = null;
            return false;
        }

        error = null;
        request = new DeviceDiscoveryRequest(driver.Kind, new TargetDiscoveryOptions(_discoveryTarget));
        return true;
    }
}
