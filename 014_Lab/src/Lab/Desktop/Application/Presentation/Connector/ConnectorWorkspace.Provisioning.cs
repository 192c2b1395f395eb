using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Settings;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;
using Reporting;

namespace Lab.Desktop.Application.Presentation.Connector;

public sealed partial class ConnectorWorkspace
{
    /// <summary>
    /// Reconnects a listed device when it is running. Runs serially with the configuration writes.
    /// </summary>
    public Task<DeviceReconnectResult> ReconnectAsync(DeviceNode device)
        => _configurationMutations.RunSerializedAsync(() => ReconnectCoreAsync(device), CancellationToken.None);

    private Task<DeviceReconnectResult> ReconnectCoreAsync(DeviceNode device)
    {
        ArgumentNullException.ThrowIfNull(device);

        var live = _service.Connector.Devices.FirstOrDefault(candidate => candidate.Id == device.Id);
        return live is null
            ? Task.FromResult(DeviceReconnectResult.Failed(_text["Device_NotRunningYet"]))
            : _service.ReconnectDeviceAsync(live);
    }

    /// <summary>
    /// Asks the running device to carry out one of its commands. Refused when the device is not
    /// running, still awaits its configuration, or does not run the command. A command does not
    /// change the configuration, so this does not take the configuration gate.
    /// </summary>
    public Task<DeviceCommandResult> InvokeCommandAsync(
        DeviceNode device,
        DeviceCommand command,
        string? input)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(command);

        var live = _service.Connector.Devices.FirstOrDefault(candidate => candidate.Id == device.Id);
        if (live is null)
            return Task.FromResult(DeviceCommandResult.Failed(_text["Device_NotRunningYet"]));
        if (DeviceAwaitStatus.IsAwaitingConfiguration(live))
            return Task.FromResult(DeviceCommandResult.Failed(_text["Device_CommandNeedsAddress"]));

        var live_command = live.Commands.FirstOrDefault(candidate => candidate.Id == command.Id);
        return live_command is null
            ? Task.FromResult(DeviceCommandResult.Failed(_text["Device_CommandNotRunningYet"]))
            : InvokeCommandCoreAsync(live, live_command, input);
    }

    private async Task<DeviceCommandResult> InvokeCommandCoreAsync(Device live, DeviceCommand command, string? input)
    {
        var request = input is null ? Array.Empty<object?>() : new[] { (object?)input };
        var handled = await _logicWrites.InvokeDeviceCommandAsync(
            live.AssetName,
            command.Name?.Trim() ?? string.Empty,
            request,
            "Operator").ConfigureAwait(false);
        return CommandResult(handled, _text);
    }

    /// <summary>
    /// What a handled command's refusal means on the panel that asked for it.
    /// </summary>
    internal static DeviceCommandResult CommandResult(
        LogicCommandOutcome outcome,
        Microsoft.Extensions.Localization.IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        return outcome.Status switch
        {
            LogicCommandStatus.Issued => DeviceCommandResult.Answered(outcome.Answer),
            LogicCommandStatus.RuntimeUnavailable => DeviceCommandResult.Failed(text["Runtime_NotRunningNoCommand"]),
            LogicCommandStatus.Refused => DeviceCommandResult.Failed(text["Command_RefusedStopped"]),
            LogicCommandStatus.Cancelled => DeviceCommandResult.Failed(text["Command_Cancelled"]),
            _ => DeviceCommandResult.Failed(string.IsNullOrWhiteSpace(outcome.Cause)
                ? text["Command_NotCarriedOut"]
                : outcome.Cause),
        };
    }

    /// <summary>
    /// Whether the page offers a TagScan against this device: the driver must be present and
    /// offer discovery, and the scan must be able to read the device.
    /// </summary>
    public bool OffersDeviceTagScan(DeviceNode device)
    {
        ArgumentNullException.ThrowIfNull(device);
        return !device.IsDriverMissing
            && FindDriverOf(device) is { ShowDiscover: true }
            && DeviceTagScan.Reads(new Device
            {
                Name = device.Name,
                DriverKind = device.Kind,
                ControllerFamily = device.ControllerFamily,
                S7Access = device.S7Access,
                ResourcePath = device.ResourcePath,
            });
    }

    /// <summary>
    /// The discovery request for a tag scan of this device: its driver and a
    /// <see cref="DeviceTagScanOptions"/> naming the device.
    /// </summary>
    public static DeviceDiscoveryRequest DeviceTagScanRequest(DeviceNode device)
    {
        ArgumentNullException.ThrowIfNull(device);
        return new DeviceDiscoveryRequest(device.Kind, new DeviceTagScanOptions(device.Id));
    }

    /// <summary>
    /// Adds discovered points to a device and returns the added nodes, or <see langword="null" />
    /// when the device is not valid or the device cannot be saved. The points are re-rooted on
    /// the device and given free names, and a point already on the device is skipped.
    /// </summary>
    /// <param name="namespaceUris">
    /// The namespaces the offered points are compared against, when the caller has them on hand.
    /// </param>
    public async Task<IReadOnlyList<ChannelNode>?> AddDiscoveredTagsAsync(
        DeviceNode device,
        IReadOnlyList<Tag> offered,
        IReadOnlyList<string>? namespaceUris = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(offered);

        if (!device.IsValid)
            return null;

        IReadOnlyList<ChannelNode> added;
        // The tree gate is held only while the tree is edited and the poll index rebuilt, never
        // across the save that follows, so other tree readers are not blocked during a store
        // round-trip.
        using (_treeGate.EnterScope())
        {
            // Names already on the device are gathered once, and FreeName picks against this set
            // for every offered tag, so two offered tags with the same name get distinct names in
            // the same batch.
            var taken = MatterDevicePoints.TakenNames(device.Channels);
            // Tags already on the device are filtered out before renaming, so a rescan of the same
            // device adds only what is new; each kept tag is copied and re-rooted on this device
            // rather than moved.
            var accepted = DevicePointIdentity
                .NotYetOn(offered, device.ToDevice(), namespaceUris)
                .Select(tag => new Tag(tag) { DeviceId = device.Id, Name = MatterDevicePoints.FreeName(tag.Name, taken) })
                .ToList();
            // Nothing new means nothing to save: an empty list, unlike null, tells the caller the
            // scan succeeded with no additions.
            if (accepted.Count == 0)
                return [];

            added = device.AddChannels(accepted);
            RebuildPollIndex();
        }

        // The save runs outside the gate; if it fails, the channels just added are taken back out
        // so the drawn tree never shows tags the store does not hold.
        if (await PersistDeviceAsync(device).ConfigureAwait(false))
            return added;

        // The save refused. Undo under the gate.
        using (_treeGate.EnterScope())
        {
            foreach (var channel in added) device.RemoveChannel(channel);
            // The poll index is rebuilt after the removal as well, so it never keeps polling
            // channels that were undone.
            RebuildPollIndex();
        }
        // Raise is called here because this path changed the tree twice and the caller receives
        // null, not the added nodes, to act on.
        Raise();
        return null;
    }

    /// <summary>
    /// Adds a protocol to the station, refused while no adapter in this build speaks it. An
    /// already-added protocol is left as it is. The record is written serially with the
    /// configuration writes, then the tree is redrawn with the protocol shown added.
    /// </summary>
    public async Task<bool> AddDriverAsync(DriverGroupNode driver)
    {
        ArgumentNullException.ThrowIfNull(driver);

        // Availability is checked before the added flag, so a protocol with no adapter in this
        // build is reported as refused even when the record already lists it.
        if (!_driverAvailability.IsAvailable(driver.Kind))
        {
            _feed.Report(_text["Driver_NotAdded", ConnectorDriverText.MissingNotice(_text)], isError: true);
            return false;
        }

        if (driver.IsAdded) return true;

        // The store write finishes before the tree is touched; when it throws, the tree and the
        // added set stay as they were and only the feed reports the refusal.
        try { await _configurationMutations.RunSerializedAsync(() => StoreDriverAsync(driver.Kind, added: true)); }
        catch (Exception exception)
        {
            _feed.Report(_text["Driver_NotAdded", WriteRefusalText(exception)], isError: true);
            return false;
        }

        ConnectorTreeSnapshot before;
        using (_treeGate.EnterScope())
        {
            // The snapshot is taken before the edit, so RaiseTreeChanged can compare the old tree
            // against the redrawn one.
            before = ConnectorTreeSnapshot.Of(_groups);
            _addedDrivers.Add(driver.Kind);
            // The edit counter is bumped under the tree gate together with the set change, so a
            // reader that sees the new count also sees the new set.
            Interlocked.Increment(ref _driverEdits);
            RebuildTreeNodes();
        }

        AppLog.For(LogSource.Connector).Information("Added the driver {Driver} to the station", driver.Name);
        RaiseTreeChanged(before);
        return true;
    }

    /// <summary>
    /// Removes a protocol from the station, refused while its folder still draws something.
    /// A protocol that is not added is left as it is. The record is written serially with the
    /// configuration writes, like the adoption.
    /// </summary>
    public async Task<bool> RemoveDriverAsync(DriverGroupNode driver)
    {
        ArgumentNullException.ThrowIfNull(driver);

        // A protocol whose folder still draws a device, line or broker cannot be removed, because
        // RebuildTreeNodes would mark it added again at once.
        if (driver.HasDrawnChildren)
        {
            _feed.Report(_text["Driver_NotRemoved", _text["Driver_RemoveHasChildren"]], isError: true);
            return false;
        }

        if (!driver.IsAdded) return true;

        try { await _configurationMutations.RunSerializedAsync(() => StoreDriverAsync(driver.Kind, added: false)); }
        catch (Exception exception)
        {
            _feed.Report(_text["Driver_NotRemoved", WriteRefusalText(exception)], isError: true);
            return false;
        }

        ConnectorTreeSnapshot before;
        using (_treeGate.EnterScope())
        {
            before = ConnectorTreeSnapshot.Of(_groups);
            _addedDrivers.Remove(driver.Kind);
            Interlocked.Increment(ref _driverEdits);
            RebuildTreeNodes();
        }

        AppLog.For(LogSource.Connector).Information("Removed the driver {Driver} from the station", driver.Name);
        RaiseTreeChanged(before);
        return true;
    }

    /// <summary>
    /// Marks each protocol group added or not; <see cref="_addedDrivers"/> must already carry
    /// this edit. A protocol drawing something that the record does not carry is shown added
    /// and recorded in the background.
    /// </summary>
    private void RebuildTreeNodes()
    {
        List<DriverKind>? unrecorded = null;
        foreach (var group in _groups)
        {
            // HashSet.Add returns false for a kind already recorded, so only protocols newly
            // implied by drawn children are queued for the background save.
            if (group.HasDrawnChildren && _addedDrivers.Add(group.Kind))
                (unrecorded ??= []).Add(group.Kind);
            // The added flag is set from the set after the implied kinds are merged, so a group
            // with drawn children is always shown added.
            group.SetAdded(_addedDrivers.Contains(group.Kind));
        }

        DriversFolder.SetDrivers(_groups);

        // The record is written off the caller's path: this runs under the tree gate, so
        // awaiting the store here would hold the gate across a save.
        if (unrecorded is not null)
            ImpliedDriversRecorded = Task.Run(() => RecordImpliedDriversAsync(unrecorded));
    }

    private async Task StoreDriverAsync(DriverKind kind, bool added)
    {
        // A fresh async scope gives each driver write its own repository instance, disposed once
        // the write completes.
        await using var scope = _scopeFactory.CreateAsyncScope();
        // Without a registered repository the write is silently skipped and the caller treats the
        // edit as stored.
        if (scope.ServiceProvider.GetService<IStationDriverRepository>() is { } repository)
        {
            if (added) await StationDriver.AddAsync(kind, repository);
            else await StationDriver.RemoveAsync(kind, repository);
        }
    }

    private static async Task<IReadOnlySet<DriverKind>?> ReadAddedDriversAsync(IServiceProvider services)
    {
        var repository = services.GetService<IStationDriverRepository>();
        // A null result, whether no repository is registered or the read failed, means the added
        // set is unknown rather than empty.
        if (repository is null) return null;
        try { return await StationDriver.LoadAddedAsync(repository); }
        catch (Exception exception)
        {
            AppLog.For(LogSource.Connector, "Connector page").Error(exception,
                "The drivers added to the station could not be read; the tree draws the ones holding something.");
            return null;
        }
    }

    private static async Task RecordAddedDriversAsync(IServiceProvider services, IEnumerable<DriverKind> kinds)
    {
        var repository = services.GetService<IStationDriverRepository>();
        if (repository is null) return;

        // Each kind is saved on its own with its own catch, so one failing save leaves the kinds
        // before and after it recorded.
        foreach (var kind in kinds)
        {
            try
            {
                await StationDriver.AddAsync(kind, repository);
                AppLog.For(LogSource.Connector).Information(
                    "Added the driver {Driver} to the station, which holds something configured under it", kind);
            }
            catch (Exception exception)
            {
                AppLog.For(LogSource.Connector, "Connector page").Warning(exception,
                    "The driver {Driver} holds something configured but could not be recorded as added.", kind);
            }
        }
    }

    /// <summary>
    /// Records the drivers that hold configuration the record does not carry as added. Each
    /// kind is its own save, so one that fails leaves the others recorded. A failure never
    /// reaches the caller: it is logged.
    /// </summary>
    private async Task RecordImpliedDriversAsync(IReadOnlyList<DriverKind> kinds)
    {
        try
        {
            await using var scope = _scopeFactory.CreateAsyncScope();
            await RecordAddedDriversAsync(scope.ServiceProvider, kinds);
        }
        catch (Exception exception)
        {
            AppLog.For(LogSource.Connector, "Connector page").Warning(exception,
                "The drivers holding something configured could not be recorded as added.");
        }
    }

    /// <summary>
    /// The refused equipment settings of this device, with their subjects named by the device's
    /// own tag names. Empty when no settings are known or the device is not operationally enabled.
    /// </summary>
    public IReadOnlyList<EquipmentSettingFinding> EquipmentSettingsOf(DeviceNode device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // Findings are offered only for operationally enabled devices; a disabled device always
        // yields an empty list, even when settings are refused.
        return _equipmentSettings is null || !device.IsOperationallyEnabled
            ? []
            : Said(_equipmentSettings.RefusedSettingsOf(device.Kind, device.AssetName), device);
    }

    /// <summary>
    /// The refused equipment setting concerning one of the device's tags, or
    /// <see langword="null" /> when nothing refuses it.
    /// </summary>
    public EquipmentSettingFinding? EquipmentSettingOf(DeviceNode device, ChannelNode tag)
    {
        ArgumentNullException.ThrowIfNull(tag);
        return Concerning(EquipmentSettingsOf(device), tag.Name);
    }

    /// <summary>
    /// The first finding, among <paramref name="findings"/>, that either is not traced to any tag,
    /// which refuses the device as a whole, or traces the tag — then a copy carrying only the
    /// subject that traced it.
    /// </summary>
    internal static EquipmentSettingFinding? Concerning(
        IReadOnlyList<EquipmentSettingFinding> findings,
        string tagName)
    {
        foreach (var finding in findings)
        {
            // A finding with no subjects refuses the whole device, so it concerns every tag and is
            // returned at once; since findings are scanned in order, such a finding ahead of a
            // tag-specific one wins.
            if (finding.Subjects.Count == 0) return finding;
            foreach (var subject in finding.Subjects)
            {
                if (subject.Tags.Contains(tagName, StringComparer.Ordinal))
                    return finding with { Subjects = [subject] };
            }
        }
        return null;
    }

    /// <summary>
    /// Names the findings' subject tags by the device's tag names rather than their keys, sorted.
    /// A finding not traced to any tag is kept as it is; a subject with none of the device's
    /// tags is dropped, and a finding left without subjects with it.
    /// </summary>
    internal static IReadOnlyList<EquipmentSettingFinding> Said(
        IReadOnlyList<EquipmentSettingFinding> findings,
        DeviceNode device)
    {
        if (findings.Count == 0) return [];

        var namesByKey = new Dictionary<string, string>(StringComparer.Ordinal);
        // TryAdd keeps the first channel for a repeated tag key, so a duplicate key never throws
        // and maps to one name.
        foreach (var channel in device.Channels) namesByKey.TryAdd(channel.TagKey, channel.Name);

        var said = new List<EquipmentSettingFinding>(findings.Count);
        foreach (var finding in findings)
        {
            if (finding.Subjects.Count == 0)
            {
                said.Add(finding);
                continue;
            }

            List<EquipmentSettingSubject>? subjects = null;
            foreach (var subject in finding.Subjects)
            {
                // Keys not on the device map to null and are dropped by OfType; the remaining
                // names are sorted for display, ignoring case in the current culture. For example,
                // keys k1 and k2 naming "b" and "A" become ["A", "b"].
                var names = subject.Tags
                    .Select(key => namesByKey.GetValueOrDefault(key))
                    .OfType<string>()
                    .Order(StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
                // The subject list is created only when a subject keeps a name, so a finding whose
                // subjects all vanish stays null and is dropped at the check below.
                if (names.Count > 0) (subjects ??= []).Add(subject with { Tags = names });
            }
            if (subjects is not null) said.Add(finding with { Subjects = subjects });
        }
        return said;
    }

    /// <summary>
    /// A committed change reported by the port. This workspace's own changes are left alone;
    /// everything else is applied to the drawn tree.
    /// </summary>
    private void OnProvisioningChanged(object? sender, ConnectorProvisioningChange change)
    {
        // Changes arriving before the first load are ignored, because the load itself reads the
        // committed state; changes whose subject this workspace is itself writing are skipped so
        // its own edits are not applied twice.
        if (change is null || !_loaded || IsSelfMutating(change.SubjectId)) return;
        // ExternalChangeApplied holds the latest application so it can be awaited; the safe
        // wrapper logs every failure, so an event handler never throws.
        ExternalChangeApplied = ApplyExternalChangeSafelyAsync(change);
    }

    private async Task ApplyExternalChangeSafelyAsync(ConnectorProvisioningChange change)
    {
        try { await ApplyExternalChangeAsync(change).ConfigureAwait(false); }
        catch (Exception exception)
        {
            AppLog.For(LogSource.Connector, "Connector page")
                .Error(exception, "A {Subject} change committed elsewhere could not be applied to the open tree.",
                    change.Subject);
        }
    }

    private async Task ApplyExternalChangeAsync(ConnectorProvisioningChange change)
    {
        if (change.Subject == ConnectorProvisioningSubject.MatterNetworks)
        {
            await ReloadMatterNetworksAsync().ConfigureAwait(false);
            return;
        }

        if (change.Subject != ConnectorProvisioningSubject.Device)
        {
            // A removal that is not a broker is treated as a serial line removal; any other
            // non-device change just reloads the tree.
            if (change.Removed && change.Subject == ConnectorProvisioningSubject.MqttBroker)
                await ForgetExternalBrokerAsync(change.SubjectId).ConfigureAwait(false);
            else if (change.Removed)
                await ForgetExternalSerialLineAsync(change.SubjectId).ConfigureAwait(false);

            // The tree is reloaded after forgetting the pending saves, so a cancelled save does
            // not write the removed line or broker back.
            await ReloadTreeAsync().ConfigureAwait(false);
            return;
        }

        // A device change that reports removal, or whose device is no longer in the store, is
        // handled as a removal.
        var stored = change.Removed ? null : await LoadDeviceFromStoreAsync(change.SubjectId).ConfigureAwait(false);
        if (stored is null)
        {
            RemoveExternalDevice(change.SubjectId);
            return;
        }

        // When the stored device cannot be patched into the drawn tree in place, the whole tree is
        // reloaded instead.
        if (!TryApplyExternalDevice(stored)) await ReloadTreeAsync().ConfigureAwait(false);
    }

    private async Task ForgetExternalSerialLineAsync(Guid lineId)
    {
        await using (var scope = _scopeFactory.CreateAsyncScope())
        {
            // A line still stored was not removed; its pending settings stay.
            if (await SerialLine.LoadAsync(
                    lineId,
                    scope.ServiceProvider.GetRequiredService<IConfigRepository>()).ConfigureAwait(false) is not null) return;
        }

        CancellationTokenSource? pending;
        using (_pendingLineSaveGate.EnterScope())
        {
            // The pending save is taken out and the line marked deleted under one gate, so a save
            // starting concurrently sees either the pending entry or the deletion mark.
            _pendingLineSaves.Remove(lineId, out pending);
            _deletedSerialLines.Add(lineId);
        }
        // The token is cancelled and disposed outside the gate so cancellation callbacks never run
        // while the gate is held.
        CancelAndDispose(pending);
    }

    private async Task ForgetExternalBrokerAsync(Guid brokerId)
    {
        await using (var scope = _scopeFactory.CreateAsyncScope())
        {
            // A broker still stored was not removed; its pending settings stay.
            if (await MqttBroker.LoadAsync(
                    brokerId,
                    scope.ServiceProvider.GetRequiredService<IConfigRepository>()).ConfigureAwait(false) is not null) return;
        }

        CancellationTokenSource? pending;
        using (_pendingBrokerSaveGate.EnterScope())
        {
            _pendingBrokerSaves.Remove(brokerId, out pending);
            _deletedBrokers.Add(brokerId);
        }
        CancelAndDispose(pending);
    }

    private void RemoveExternalDevice(Guid deviceId)
    {
        // The device is marked removed before the tree edit, even when it is not drawn.
        MarkDeviceRemoved(deviceId);

        ConnectorTreeSnapshot? before = null;
        using (_treeGate.EnterScope())
        {
            foreach (var driver in _groups)
            {
                var node = driver.Devices.FirstOrDefault(device => device.Id == deviceId);
                if (node is null) continue;
                // The snapshot is taken only once the device is found; a null before afterwards
                // means nothing was drawn and no event is raised.
                before = ConnectorTreeSnapshot.Of(_groups);

                // Nodes are matched by reference, so only this node is dropped from the driver,
                // its serial line and its broker.
                driver.SetDevices(driver.Devices.Where(device => !ReferenceEquals(device, node)));
                var line = driver.SerialLines.FirstOrDefault(candidate => candidate.Devices.Contains(node));
                line?.SetDevices(line.Devices.Where(candidate => !ReferenceEquals(candidate, node)));
                var broker = driver.MqttBrokers.FirstOrDefault(candidate => candidate.Devices.Contains(node));
                broker?.SetDevices(broker.Devices.Where(candidate => !ReferenceEquals(candidate, node)));
                driver.RecalculateHealth();
                break;
            }

            if (before is not null)
            {
                RebuildPollIndex();
                // RebuildTreeNodes runs after the device is gone, so a protocol left without drawn
                // children keeps its recorded added state rather than being implied.
                RebuildTreeNodes();
            }
        }

        if (before is not null)
        {
            // Events are raised after the gate is left so handlers can read the tree without
            // deadlocking on the gate.
            TreeRebuilt?.Invoke(this, before);
            Raise();
        }
    }
}
