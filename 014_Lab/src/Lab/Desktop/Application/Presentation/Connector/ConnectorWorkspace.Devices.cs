/*
 * Device-level work on the connector tree: computing a shared Modbus TCP pacing interval per
 * endpoint, matching discovered candidates to devices already configured, and adding, copying and
 * deleting devices. Reads of the group tree happen inside `_treeGate` scopes, while additions also
 * hold `_deviceAddGate`, so choosing a name or unit and appending the node cannot interleave with
 * another addition. Each mutation saves to `_provisioning` first, inside a `MarkSelfMutation`
 * scope for the device id. Only after the save succeeds does it rewrite the node arrays under the
 * tree gate, rebuild the poll index and tree nodes, and raise a change notification outside the
 * lock. Failures go to `_feed` with the device's credentials redacted, and the method returns null
 * or false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Application.Services.Configuration;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Microsoft.Extensions.Localization;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Opc.Ua.Edge.Translator.Models;

namespace Lab.Desktop.Application.Presentation.Connector;

public sealed partial class ConnectorWorkspace : ObservableState, IDisposable
{
    #region Tree and health state

    /// <summary>Computes the slowest enabled address-specific Modbus TCP transport budget in one revision.</summary>
    public int EffectiveMinimumTransactionIntervalMs(DeviceNode device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // The query below is lazy and is only enumerated inside the resolve call, so this gate
        // scope must stay open until the return for `_groups` to be read under the lock.
        using var _ = _treeGate.EnterScope();
        var devices = _groups
            .Where(group => group.Kind == DriverKind.ModbusTcp)
            .SelectMany(group => group.Devices);

        // For example, if two enabled, addressed TCP devices share an endpoint with intervals 50
        // and 200 ms, either device resolves to 200.
        return ResolveEffectiveMinimumTransactionIntervalMs(device, devices);
    }

    /// <summary>Keeps one endpoint's transport budget conservative across simultaneous editor revisions.</summary>
    internal static int ResolveEffectiveMinimumTransactionIntervalMs(DeviceNode device, IEnumerable<DeviceNode> configuredDevices)
    {
        // A device that is not Modbus TCP, is disabled, is still awaiting an address, or has no
        // endpoint key gets no shared budget and yields 0.
        if (device.Kind != DriverKind.ModbusTcp
            || device.Enabled is false
            || device.IsAwaitingAddress
            || EndpointKeyOf(device) is not string endpointKey)
        {
            return 0;
        }

        // The maximum is taken over every enabled, addressed Modbus TCP device whose endpoint key
        // matches by ordinal comparison, and the given device is counted only if it appears in the
        // list. `DefaultIfEmpty(0)` keeps `Max` from throwing when nothing matches.
        return configuredDevices
            .Where(candidate => candidate.Kind == DriverKind.ModbusTcp
                                && candidate.Enabled
                                && candidate.IsAwaitingAddress is false)
            .Where(candidate => string.Equals(EndpointKeyOf(candidate), endpointKey, StringComparison.Ordinal))
            .Select(candidate => candidate.MinimumTransactionIntervalMs)
            .DefaultIfEmpty(0)
            .Max();
    }

    /// <summary>Finds the existing device matching discovery identity before offering a fresh addition.</summary>
    public DeviceNode? FindExistingDiscoveryDevice(
        DriverGroupNode driver,
        Device candidate,
        SerialLineNode? serialLine = null,
        MqttBrokerNode? broker = null)
    {
        ArgumentNullException.ThrowIfNull(driver);
        ArgumentNullException.ThrowIfNull(candidate);
        // A candidate of another driver kind can never match here.
        if (candidate.DriverKind != driver.Kind)
            return null;

        using var _ = _treeGate.EnterScope();
        IReadOnlyList<DeviceNode> devices;
        // This picks the container to search. Serial lines apply to RTU groups, or to mixed groups
        // when a line is given, and that line must belong to this driver. Non-MQTT groups use
        // their own devices, and MQTT groups use the given broker only if it belongs to the
        // driver. A foreign or missing container gives an empty list, so the result is null rather
        // than a match elsewhere.
        if (driver.IsModbusRtu || (driver.MixesLinesAndDevices && serialLine is not null))
            devices = serialLine is not null && driver.SerialLines.Contains(serialLine)
                ? serialLine.Devices
                : Array.Empty<DeviceNode>();
        else if (!driver.IsMqtt)
            devices = driver.Devices;
        else
            devices = broker is not null && driver.MqttBrokers.Contains(broker)
                ? broker.Devices
                : Array.Empty<DeviceNode>();
        // Each device is compared through its `ToDevice()` form, and the first match in list order
        // wins.
        return devices.FirstOrDefault(device => DeviceDiscoveryIdentity.Matches(candidate, device.ToDevice()));
    }

    /// <summary>Copies a rematch decision back into the retained rows on the UI executable.</summary>
    public bool RematchDiscovered(
        IEnumerable<DiscoveredDeviceItem> results,
        DriverGroupNode? driver,
        Guid? scopeId = null)
    {
        ArgumentNullException.ThrowIfNull(results);
        SerialLineNode? serialLine = null;
        MqttBrokerNode? broker = null;
        // The scope id is resolved against both the driver's lines and its brokers while holding
        // the tree gate, so either may end up set.
        if (driver is not null && scopeId.HasValue)
        {
            var container = scopeId.GetValueOrDefault();
            using var _ = _treeGate.EnterScope();
            serialLine = driver.SerialLines.FirstOrDefault(candidate => candidate.Id == container);
            broker = driver.MqttBrokers.FirstOrDefault(candidate => candidate.Id == container);
        }

        // When a scope id was given but names no line or broker of this driver, every result is
        // rematched against null, so existing matches are cleared instead of being matched outside
        // the scope.
        var missingScope = scopeId.HasValue && serialLine == null && broker == null;
        var changed = false;
        foreach (var result in results)
        {
            var existing = driver is null || missingScope
                ? null
                : FindExistingDiscoveryDevice(driver, result.Source, serialLine, broker);
            // `|=` keeps the loop going over all results, and the method returns true if any
            // single row changed.
            changed |= result.Rematch(existing);
        }

        return changed;
    }

    #endregion

    #region Mutations

    /// <summary>Options for replacement tag sources (not the same tag).</summary>
    public IReadOnlyList<ChannelNode> ReplacementTagsFor(ChannelNode? current)
    {
        // A null current channel gives an empty list.
        if (current is null)
            return [];
        using var _ = _treeGate.EnterScope();
        // Every indexed channel except the current instance (by reference) is returned, sorted by
        // alias ignoring case.
        return _channelsByTag.Values
            .Where(t => !ReferenceEquals(t, current))
            .OrderBy(t => t.Alias, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Creates a device with the kind's sensible defaults and saves it; null when it could not be saved.</summary>
    public Task<DeviceNode?> AddDeviceAsync(DriverGroupNode driver, string? desiredName = null, string? folderPath = null)
        => AddDeviceAsync(driver, null, desiredName, folderPath);

    /// <summary>Adds a device to the group or, when the group mixes lines and devices, under a specific line.</summary>
    public Task<DeviceNode?> AddDeviceAsync(DriverGroupNode driver, SerialLineNode? serialLine,
        string? desiredName = null, string? folderPath = null)
        => AddDeviceCoreAsync(driver, serialLine, null, desiredName, folderPath);

    /// <summary>Adds an acquisition device under an MQTT broker node.</summary>
    public Task<DeviceNode?> AddDeviceUnderBrokerAsync(
        DriverGroupNode driver, MqttBrokerNode broker, string? desiredName = null)
        => AddDeviceCoreAsync(driver, null, broker, desiredName, folderPath: null);

    /// <summary>Saves an independent device created from a discovered candidate and adds it to the tree.</summary>
    public async Task<DeviceNode?> AddDiscoveredDeviceAsync(DriverGroupNode driver, Device candidate, string name, IReadOnlyList<Tag> selectedTags,
        SerialLineNode? serialLine = null, MqttBrokerNode? broker = null)
    {
        ArgumentNullException.ThrowIfNull(driver);
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(selectedTags);
        if (candidate.DriverKind != driver.Kind)
            return null;

        // Nothing is saved when the driver kind is unavailable. The refusal is reported and null
        // returned.
        if (!_driverAvailability.IsAvailable(driver.Kind))
        {
            _feed.Report(_text["Device_DiscoveredNotAdded", ConnectorDriverText.MissingNotice(_text)], isError: true);
            return null;
        }

        // RTU additions require a line owned by this driver, and MQTT additions require a broker
        // owned by this driver. Otherwise the call returns null without a report.
        if (driver.IsModbusRtu && (serialLine is null || driver.SerialLines.Contains(serialLine) is false))
            return null;

        if (driver.IsMqtt && (broker is null || driver.MqttBrokers.Contains(broker) is false))
            return null;

        // The add gate is held from name choice through save and tree append, so two concurrent
        // additions cannot compute the same unique name from the same device list.
        await _deviceAddGate.WaitAsync();
        try
        {
            string uniqueName;
            using (var _ = _treeGate.EnterScope())
                uniqueName = UniqueDeviceName(driver, name);

            // The candidate is cloned with only the selected tags and a zero transaction interval,
            // so the discovery result itself is left unchanged.
            var domain = CopyDiscoveredCandidate(candidate, uniqueName, selectedTags);

            using (MarkSelfMutation(domain.Id))
            {
                if (serialLine is not null)
                {
                    // A unit id already used on the line is refused before saving, so nothing is
                    // persisted for the clash.
                    if (serialLine.Devices.Any(device => device.UnitId == domain.UnitId))
                    {
                        _feed.Report(_text["Device_UnitTaken", domain.UnitId, serialLine.Name], isError: true);
                        return null;
                    }

                    domain.SerialLineId = serialLine.Id;
                    domain.SerialLine = serialLine.ToDomain();
                }
                if (broker is not null)
                {
                    domain.MqttBrokerId = broker.Id;
                    domain.MqttBroker = broker.ToDeviceContext();
                }

                try
                {
                    // The save happens before any tree change. If it throws, the tree is left as
                    // it was.
                    await _provisioning.SaveDeviceAsync(domain);
                }
                catch (Exception exception)
                {
                    // The device's username, password and bearer token are removed from the
                    // exception text before it reaches the feed.
                    var redactor = new AssetCredentials(domain.Username, domain.Password, domain.BearerToken);
                    _feed.Report(
                        _text["Device_DiscoveredNotAdded", redactor.Redact(WriteRefusalText(exception))],
                        isError: true);
                    return null;
                }

                DeviceNode node;
                using (var _ = _treeGate.EnterScope())
                {
                    node = new DeviceNode(domain);
                    // The node is added to the driver and also to its line or broker when present.
                    // Each list is replaced with a new array rather than edited in place.
                    driver.SetDevices(driver.Devices.Append(node).ToArray());
                    serialLine?.SetDevices(serialLine.Devices.Append(node).ToArray());
                    broker?.SetDevices(broker.Devices.Append(node).ToArray());
                    driver.RecalculateHealth();
                    RebuildPollIndex();
                    RebuildTreeNodes();
                }
                // The notification is raised after the tree gate scope has closed.
                Raise();
                return node;
            }
        }
        finally
        {
            _deviceAddGate.Release();
        }
    }

    /// <summary>Copies a device's address, acquisition/publication controls, and declared points.</summary>
    public async Task<DeviceNode?> CopyDeviceAsync(DeviceNode source)
    {
        ArgumentNullException.ThrowIfNull(source);
        DriverGroupNode? driver;
        SerialLineNode? serialLine;
        MqttBrokerNode? broker;
        // The source's driver, line and broker are found once under the gate and reused after
        // awaits.
        using (var _ = _treeGate.EnterScope())
        {
            driver = FindDriverOf(source);
            serialLine = FindLineOf(source);
            broker = FindBrokerOf(source);
        }
        // A source that belongs to no driver cannot be copied.
        if (driver is null)
            return null;

        if (!_driverAvailability.IsAvailable(driver.Kind))
        {
            _feed.Report(_text["Device_NotCopied", ConnectorDriverText.MissingNotice(_text)], isError: true);
            return null;
        }

        await _deviceAddGate.WaitAsync();
        try
        {
            Device domain;
            string? refusal = null;
            using (var _ = _treeGate.EnterScope())
            {
                // The copy is built from a snapshot of the source with a new driver-local name and
                // no folder.
                var data = source.ToDevice();
                domain = new Device(data)
                {
                    Name = CopyDeviceName(driver, data.Name),
                    FolderPath = null
                };
                // Tags and commands are rebuilt so they point at the new device id rather than the
                // source's.
                domain.Tags = data.Tags.Select(tag => new Tag(tag) { DeviceId = domain.Id }).ToList();
                domain.Commands = data.Commands.Select(command => new DeviceCommand
                {
                    DeviceId = domain.Id,
                    Name = command.Name,
                    Path = command.Path,
                    InputName = command.InputName,
                    Enabled = command.Enabled
                }).ToList();

                // On Omron lines, units 0 to 31 are searched. Projecting to `int?` lets
                // `FirstOrDefault` return null when all are taken, because 0 is itself a usable
                // unit. For example, with units 0 and 1 used, the copy gets 2.
                if (serialLine is not null && serialLine.IsModbus is false
                    && serialLine.DriverKind == DriverKind.Omron)
                {
                    var usedUnits = serialLine.Devices.Select(device => device.UnitId).ToHashSet();
                    var unit = Enumerable.Range(0, 32).Where(unit => usedUnits.Contains((byte)unit) is false)
                        .Select<int, int?>(unit => unit).FirstOrDefault();
                    if (unit.HasValue)
                    {
                        domain.UnitId = (byte)unit.GetValueOrDefault();
                    }
                    else
                    {
                        // The refusal is only recorded here and is reported after the tree gate is
                        // released.
                        refusal = _text["Device_LineFull", serialLine.Name];
                    }
                    domain.SerialLineId = serialLine.Id;
                    domain.SerialLine = serialLine.ToDomain();
                }
                else if (serialLine is not null && serialLine.IsModbus is false)
                {
                    domain.SerialLineId = serialLine.Id;
                    domain.SerialLine = serialLine.ToDomain();
                }
                else if (serialLine is not null)
                {
                    // Modbus lines search units 1 to 247, so a result of 0 can only mean the line
                    // is full. For example, with units 1 to 3 used, the copy gets 4.
                    var usedUnits = serialLine.Devices.Select(device => device.UnitId).ToHashSet();
                    var unit = Enumerable.Range(1, 247).FirstOrDefault(unit => usedUnits.Contains((byte)unit) is false);
                    if (unit == 0)
                    {
                        refusal = _text["Device_LineFull", serialLine.Name];
                    }
                    else
                    {
                        domain.UnitId = (byte)unit;
                        domain.SerialLineId = serialLine.Id;
                        domain.SerialLine = serialLine.ToDomain();
                    }
                }
                if (broker is not null)
                {
                    domain.MqttBrokerId = broker.Id;
                    domain.MqttBroker = broker.ToDeviceContext();
                    // The Sparkplug identity is renumbered against the devices already on the
                    // broker.
                    NumberSparkplugIdentity(
                        domain,
                        broker.Devices.Select(device => device.ToDevice()).ToList());
                }
            }

            // A full line stops the copy before anything is saved.
            if (refusal is not null)
            {
                _feed.Report(refusal, isError: true);
                return null;
            }

            using (MarkSelfMutation(domain.Id))
            {
                try
                {
                    await _provisioning.SaveDeviceAsync(domain);
                }
                catch (Exception exception)
                {
                    var redactor = new AssetCredentials(domain.Username, domain.Password, domain.BearerToken);
                    _feed.Report(
                        _text["Device_NotCopied", redactor.Redact(WriteRefusalText(exception))],
                        isError: true);
                    return null;
                }

                ConnectorTreeSnapshot before;
                DeviceNode node;
                using (var _ = _treeGate.EnterScope())
                {
                    // The tree state before the change is captured so `RaiseTreeChanged` can
                    // compare it with the state after.
                    before = ConnectorTreeSnapshot.Of(_groups);
                    node = new DeviceNode(domain);
                    driver.SetDevices(driver.Devices.Append(node).ToArray());
                    serialLine?.SetDevices(serialLine.Devices.Append(node).ToArray());
                    broker?.SetDevices(broker.Devices.Append(node).ToArray());
                    driver.RecalculateHealth();
                    RebuildPollIndex();
                    RebuildTreeNodes();
                }
                RaiseTreeChanged(before);
                return node;
            }
        }
        finally
        {
            _deviceAddGate.Release();
        }
    }

    /// <summary>Produces a driver-local name for a copied acquisition device without changing its definition.</summary>
    internal static string CopyDeviceName(DriverGroupNode driver, string sourceName)
    {
        // Names are compared ignoring case, and every suffix is built from the source name, so
        // names do not nest. For example, with "Pump" and "pump (2)" present, the copy becomes
        // "Pump (3)".
        var names = driver.Devices.Select(device => device.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var candidate = sourceName;
        for (var suffix = 2; names.Contains(candidate); suffix++)
            candidate = $"{sourceName} ({suffix})";

        return candidate;
    }

    /// <summary>Keeps a copied Sparkplug identity unique on its broker.</summary>
    internal static void NumberSparkplugIdentity(Device copy, IReadOnlyCollection<Device> onBroker)
    {
        ArgumentNullException.ThrowIfNull(copy);
        ArgumentNullException.ThrowIfNull(onBroker);

        // Only MQTT devices in Sparkplug B mode are renumbered.
        if (copy.DriverKind is not DriverKind.Mqtt || copy.MqttMode is not MqttDeviceMode.SparkplugB)
            return;

        // The device id is renumbered when it is set (not blank). Otherwise the edge node id is
        // renumbered.
        var deviceScoped = string.IsNullOrWhiteSpace(copy.SparkplugDeviceId) is false;
        var source = deviceScoped ? copy.SparkplugDeviceId : copy.SparkplugEdgeNodeId;
        // A blank source gives an empty base, so candidates become " (2)", " (3)" and so on.
        var baseName = string.IsNullOrWhiteSpace(source) ? string.Empty : source.Trim();
        // The collision check runs again after each rename and skips the copy itself by id. For
        // example, "Line A" becomes "Line A (2)", and becomes "Line A (3)" if that is also taken.
        for (var suffix = 2; onBroker.Any(device => device.Id != copy.Id
            && DeviceDiscoveryIdentity.SameSparkplugDevice(device, copy)); suffix++)
        {
            var candidate = $"{baseName} ({suffix})";
            if (deviceScoped)
                copy.SparkplugDeviceId = candidate;
            else
                copy.SparkplugEdgeNodeId = candidate;
        }
    }

    /// <summary>Creates independent acquisition configuration without mutating the discovered candidate.</summary>
    internal static Device CopyDiscoveredCandidate(Device source, string name, IReadOnlyList<Tag> selectedTags)
    {
        // Line and broker references are carried over explicitly, and the pacing interval is reset
        // to 0.
        var copy = new Device(source)
        {
            Name = name,
            MinimumTransactionIntervalMs = 0,
            SerialLineId = source.SerialLineId,
            SerialLine = source.SerialLine,
            MqttBrokerId = source.MqttBrokerId,
            MqttBroker = source.MqttBroker
        };
        // Only the selected tags are cloned, each pointed at the copy's id.
        copy.Tags = new List<Tag>(selectedTags.Select(tag => new Tag(tag) { DeviceId = copy.Id }));

        return copy;
    }

    /// <summary>Deletes the device from the store and the tree.</summary>
    public async Task<bool> DeleteDeviceAsync(DeviceNode device)
    {
        CancelPendingSave(device.Id);
        // The self-mutation scope stays open through the store delete and the tree update.
        using var markRestart = MarkSelfMutation(device.Id);
        try
        {
            // The store delete and `MarkDeviceRemoved` run together on the configuration
            // serializer. If the delete throws, the removal mark is skipped and the tree is left
            // untouched.
            await _configurationMutations.RunSerializedAsync(async () =>
            {
                await _provisioning.DeleteDeviceAsync(device.Id);
                MarkDeviceRemoved(device.Id);
            }, CancellationToken.None);
        }
        catch (Exception exception)
        {
            var redactor = new AssetCredentials(device.Username, device.Password, device.BearerToken);
            _feed.Report(_text["Device_NotDeleted", redactor.Redact(WriteRefusalText(exception))], isError: true);
            return false;
        }

        ConnectorTreeSnapshot before;
        using (var _ = _treeGate.EnterScope())
        {
            before = ConnectorTreeSnapshot.Of(_groups);
            // When no owning driver is found, the poll index and tree nodes are still rebuilt and
            // the change is still raised.
            var driver = FindDriverOf(device);
            if (driver is not null)
            {
                // The device is removed by reference from the driver and from whichever line and
                // broker contain it.
                driver.SetDevices(driver.Devices.Where(d => !(ReferenceEquals(d, device))).ToArray());
                var line = driver.SerialLines.FirstOrDefault(candidate => candidate.Devices.Contains(device));
                line?.SetDevices(line.Devices.Where(candidate => !ReferenceEquals(candidate, device)).ToArray());
                var broker = driver.MqttBrokers.FirstOrDefault(candidate => candidate.Devices.Contains(device));
                broker?.SetDevices(broker.Devices.Where(candidate => !ReferenceEquals(candidate, device)).ToArray());
                driver.RecalculateHealth();
            }
            RebuildPollIndex();
            RebuildTreeNodes();
        }
        RaiseTreeChanged(before);
        return true;
    }

    /// <summary>The public load used by the page: runs it on the configuration-mutation gate, so
    /// it can never trample a concurrent save or exploration import.</summary>
    public Task RefreshAsync() => _configurationMutations.RunSerializedAsync(LoadAsync, CancellationToken.None);

    #endregion
}
