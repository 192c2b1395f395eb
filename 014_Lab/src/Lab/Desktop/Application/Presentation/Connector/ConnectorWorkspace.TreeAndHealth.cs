using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Connector;

public sealed partial class ConnectorWorkspace : ObservableState, IDisposable
{
    private async Task ReloadTreeAsync()
    {
        // Each reload takes a new version first; only the newest version to reach the tree lock
        // publishes, so an older reload that finishes late returns without touching the tree.
        var version = Interlocked.Increment(ref _treeVersion);
        await using var scope = _scopeFactory.CreateAsyncScope();
        var config = scope.ServiceProvider.GetRequiredService<IConfigRepository>();
        var devices = await Device.LoadAllAsync(config);
        var serialLines = await SerialLine.LoadAllAsync(config);
        var mqttBrokers = await MqttBroker.LoadAllAsync(config);
        var devicesByKind = devices.GroupBy(static device => device.DriverKind)
            .ToDictionary(static device => device.Key, static device => device.ToList());
        var configured = new HashSet<DriverKind>(devicesByKind.Keys);
        foreach (var serialLine in serialLines) configured.Add(serialLine.DriverKind);
        if (mqttBrokers.Count > 0) configured.Add(DriverKind.Mqtt);
        var listed = Driver.All.Select(static driver => driver.Kind)
            .ToHashSet();
        var declared = await ReadDeclaredFoldersAsync(listed);
        // Matter networks load only when the Matter driver is listed; otherwise an empty list
        // stands in.
        var matterNetworks = listed.Contains(DriverKind.Matter)
            ? await MatterNetwork.LoadAllAsync(config)
            : [];
        var holding = new HashSet<DriverKind>(configured);
        // A driver whose declared folders are all empty does not count as holding anything.
        holding.UnionWith(declared.Where(static folder => folder.Value.Count > 0).Select(static folder => folder.Key));
        var driverEdits = Volatile.Read(ref _driverEdits);
        var stored = await ReadAddedDriversAsync(scope.ServiceProvider);
        if (stored is not null)
        {
            await using var recording = _scopeFactory.CreateAsyncScope();
            // Drivers holding configuration but not yet stored are written back. This uses a scope
            // separate from the one the reads used.
            await RecordAddedDriversAsync(recording.ServiceProvider, holding.Except(stored));
        }
        ConnectorTreeSnapshot structureVersion;
        using (_treeGate.EnterScope())
        {
            // A newer reload already published; applying this one would put older data back over
            // it.
            if (version <= _publishedTreeVersion) return;
            _publishedTreeVersion = version;
            // The stored added-driver set replaces the in-memory one only if no driver edit
            // happened during the awaits above. Otherwise the edit is kept and only gets merged
            // with what is stored.
            if (stored is not null && driverEdits == _driverEdits)
            {
                _addedDrivers.Clear();
                _addedDrivers.UnionWith(stored);
            }
            // Every driver that has devices, lines, brokers or non-empty declared folders stays in
            // the added set, whether or not it was stored.
            _addedDrivers.UnionWith(holding);
            // The snapshot is taken before the groups are cleared, so TreeRebuilt receives the
            // structure as it was before this reload.
            structureVersion = ConnectorTreeSnapshot.Of(_groups);
            // Matter network nodes from the old tree are kept so they can be merged with the
            // freshly loaded ones further down.
            var matterNetworksBefore = _groups.FirstOrDefault(group => group.Kind == DriverKind.Matter)
                                            ?.MatterNetworks ?? [];
            // Errors raised by this workspace itself are captured before the clear and carried
            // onto the new nodes after the rebuild.
            var previousErrors = OwnErrorsOf(_groups);
            _groups.Clear();
            _channelsByTag.Clear();
            _devicesByAsset.Clear();
            foreach (var driver in Driver.All.OrderBy(static driver => driver.DisplayName))
            {
                var groupVm = new DriverGroupNode(driver,
                    _discovery.GetDiscoverySupport(driver.Kind),
                    _driverAvailability.IsAvailable(driver.Kind));
                if (declared.TryGetValue(driver.Kind, out var folders)) groupVm.SetDeclaredFolders(folders);
                if (devicesByKind.TryGetValue(driver.Kind, out var groupDevices))
                {
                    var deviceNodes = new List<DeviceNode>();
                    foreach (var device in groupDevices) deviceNodes.Add(new DeviceNode(device));
                    groupVm.SetDevices(deviceNodes);
                }
                if (SerialLine.Serves(driver.Kind))
                {
                    var lineNodes = serialLines.Where(line => line.DriverKind == driver.Kind)
                        .OrderBy(static line => line.SerialPort, StringComparer.OrdinalIgnoreCase)
                        .Select(line => new SerialLineNode(line))
                        .ToArray();
                    foreach (var line in lineNodes) line.SetDevices(groupVm.Devices.Where(device => device.SerialLineId == line.Id));
                    groupVm.SetSerialLines(lineNodes);
                }
                if (driver.Kind == DriverKind.Mqtt)
                {
                    var brokerNodes = mqttBrokers.OrderBy(static broker => broker.Name,
                            StringComparer.OrdinalIgnoreCase)
                        .Select(broker => new MqttBrokerNode(broker))
                        .ToArray();
                    foreach (var broker in brokerNodes) broker.SetDevices(groupVm.Devices.Where(device => device.MqttBrokerId == broker.Id));
                    groupVm.SetMqttBrokers(brokerNodes);
                }
                if (driver.Kind == DriverKind.Matter)
                {
                    // Sessions outlive one reload: connected state belongs to the shared service.
                    groupVm.SetMatterNetworks(MergeNetworks(matterNetworksBefore, matterNetworks));
                }
                groupVm.RecalculateHealth();
                _groups.Add(groupVm);
            }
            // Publishing, the poll index, carried errors and tree nodes all read the new _groups,
            // so they run in this order while the lock is still held.
            PublishGroups();
            RebuildPollIndex();
            CarryOwnErrorsLocked(previousErrors);
            RebuildTreeNodes();
        }
        // Health is applied after the tree lock is released because ApplyHealthSnapshot takes that
        // lock again itself.
        ApplyHealthSnapshot();
        using (_activationGate.EnterScope())
        {
            // A reload during selection must not leave health without a publisher.
            if (_activeViewers > 0) StartPollLoop();
        }
        _loaded = true;
        TreeRebuilt?.Invoke(this, structureVersion);
        Raise();
    }

    public void OnActivated()
    {
        using (_activationGate.EnterScope())
        {
            // Viewers are counted, so with two views open, closing one keeps polling running.
            _activeViewers++;
            StartPollLoop();
        }
        if (_healthClock is not null) ScheduleLivePass();
    }

    public void OnDeactivated()
    {
        using (_activationGate.EnterScope())
        {
            // The count never goes below zero, so a stray extra deactivation cannot leave it
            // negative.
            if (_activeViewers > 0) _activeViewers--;
            if (_activeViewers == 0) StopPollLoop();
        }
    }

    private void OnHealthChanged(object? sender, EventArgs e)
    {
        // While viewers are open and a health clock exists, changes are only marked pending and
        // the next tick picks them up. This limits UI refreshes to the clock rate.
        if (_healthClock is not null
            && Volatile.Read(ref _activeViewers) > 0)
        {
            Volatile.Write(ref _healthChangePending, 1);
            return;
        }
        ApplyHealthSnapshot();
        Raise();
    }

    private void OnHealthTicked(object? sender, EventArgs e)
    {
        if (Volatile.Read(ref _activeViewers) > 0)
        {
            ScheduleLivePass();
            return;
        }
        // Exchange clears the flag as it reads it, so one pending change is applied exactly once,
        // even if ticks overlap.
        if (Interlocked.Exchange(ref _healthChangePending, 0) == 1)
        {
            ApplyHealthSnapshot();
            Raise();
        }
    }

    /// <summary>
    /// A new array is published each time, so readers of DriverGroups never see a list that is
    /// being changed.
    /// </summary>
    private void PublishGroups() => DriverGroups = [.. _groups];

    private void RaiseTreeChanged(ConnectorTreeSnapshot before)
    {
        TreeRebuilt?.Invoke(this, before);
        Raise();
    }

    private void ApplyHealthSnapshot()
    {
        using var _ = _treeGate.EnterScope();
        ApplyHealthSnapshotLocked();
    }
    private void ApplyHealthSnapshotLocked()
    {
        // ToDictionary throws if the health report holds the same id twice.
        var byDevice = _health.Devices.ToDictionary(static d => d.Id);
        var bySerialLine = _health.SerialLines.ToDictionary(static line => line.Id);
        var byMqttBroker = _health.MqttBrokers.ToDictionary(static broker => broker.Id);
        // The live tag index is built lazily, at most once per pass, and only when some device
        // needs it.
        IReadOnlyDictionary<string, Tag>? tagsByName = null;
        foreach (var group in _groups)
        {
            foreach (var device in group.Devices)
            {
                if (byDevice.TryGetValue(device.Id, out var health))
                {
                    var current = health.Health;
                    device.AwaitingCertificateFingerprint = health.AwaitingCertificateFingerprint ?? string.Empty;
                    // A device still waiting for an address has its own errors and its channels'
                    // errors cleared. The reconnect and error-age checks are skipped for it.
                    if (health.AwaitingAddress)
                    {
                        device.LastError = string.Empty;
                        foreach (var withError in device.Channels)
                        {
                            withError.LastError = string.Empty;
                        }
                        device.ApplyReportedHealth(current);
                        NoteEquipmentConnection(device, current);
                        continue;
                    }

                    // On reconnection, a channel error clears only if that tag no longer fails to
                    // read according to the live index.
                    if (Reconnected(device.ReportedHealth, current))
                    {
                        device.LastError = string.Empty;
                        foreach (var tag in device.Channels)
                        {
                            if (!tag.HasError) continue;
                            tagsByName ??= BuildLiveTagIndex(_service.IsRunning && _service.IsAvailable);
                            if (!StillFailsToRead(device, tag, tagsByName)) tag.LastError = string.Empty;
                        }
                    }
                    else if (ErrorPredatesConfiguration(device))
                    {
                        device.LastError = string.Empty;
                    }
                    else if (device.ErrorRecordedAt is { } recorded && current == ConnectionHealth.Online)
                    {
                        tagsByName ??= BuildLiveTagIndex(_service.IsRunning && _service.IsAvailable);
                        if (DeviceAnsweredSince(device, current, tagsByName))
                        {
                            device.LastError = string.Empty;
                        }
                    }
                    device.ApplyReportedHealth(current);
                    NoteEquipmentConnection(device, current);
                }
                else
                {
                    // A device missing from the report keeps its own derived health and is not
                    // treated as reported.
                    device.RecalculateHealth();
                }
            }
            foreach (var line in group.SerialLines)
            {
                if (bySerialLine.TryGetValue(line.Id, out var health))
                {
                    line.ApplyPhysicalHealth(health.Health, health.State, health.Diagnostic);
                }
                else
                {
                    // A line missing from the report is reset to Idle with no health and no
                    // diagnostic.
                    line.ApplyPhysicalHealth(null, SerialLineState.Idle, null);
                }
                // Group health below reads these node flags, so every fact lands first.
            }
            foreach (var broker in group.MqttBrokers)
            {
                if (byMqttBroker.TryGetValue(broker.Id, out var health))
                {
                    broker.ApplySessionHealth(health.Health, health.State, health.Diagnostic);
                }
                else
                {
                    broker.ApplySessionHealth(null, MqttBrokerState.Idle, null);
                }
            }
            // Group health is derived last, from the node values set above.
            group.RecalculateHealth();
        }
    }

    public void SetDeviceEnabled(DeviceNode device, bool enabled)
    {
        ArgumentNullException.ThrowIfNull(device);
        using (_treeGate.EnterScope())
        {
            device.Enabled = enabled;
            device.RecalculateHealth();
            FindDriverOf(device)?.RecalculateHealth();
        }

        // The save and Raise run outside the tree lock, so the lock is never held during
        // persistence.
        ScheduleSave(device);
        Raise();
    }

    /// <summary>Re-derives one line's health after enabling changes, so the panel shows it at ONE place.</summary>
    public void RecalculateSerialLineHealth(SerialLineNode line)
    {
        ArgumentNullException.ThrowIfNull(line);
        using (_treeGate.EnterScope())
        {
            foreach (var device in line.Devices) device.RecalculateHealth();
            line.RecalculateHealth();
            FindDriverOf(line)?.RecalculateHealth();
        }
    }

    /// <summary>Lock refusal names the gesture, the lock and the levels held against it; else the generic write vocabulary.</summary>
    private string WriteRefusalText(Exception exception)
        => LockRefusalText(exception) ?? ConnectorRefusalText.Of(exception, _text);

    /// <summary>Null off another operator (a single-operator lock, or none); the caller then keeps its own wording.</summary>
    private string? LockRefusalText(Exception exception)
        => _vocabulary is null ? null : StationLockRefusalText.Of(exception, _vocabulary);

    /// <summary>
    /// Adds a database device's scanned values to its channel list as one batch.
    /// They are objects like any other: enabled, polled, reported alike.
    /// Null when the save is refused or lost its race; the device is then as it was.
    /// </summary>
    public async Task<IReadOnlyList<ChannelNode>?> AddDiscoveredDatabaseTagsAsync(
        DeviceNode device, IReadOnlyList<Tag> offered)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(offered);
        if (device.Kind != DriverKind.Database)
            throw new ArgumentException("Only a device of the database driver takes the values its scan found.",
                nameof(device));
        // An invalid device gets null, the same as a refused save, and nothing is added.
        if (!device.IsValid) return null;

        IReadOnlyList<ChannelNode> added;
        using (_treeGate.EnterScope())
        // Taken against the device's CURRENT channels, under the lock the
        // tree mutates under, so scanned names can never collide with a
        // point added seconds earlier.
        {
            var taken = MatterDevicePoints.TakenNames(device.Channels);
            // Fresh Ids through the copy constructor: this Tag instance holds the
            // catalog row the scan ran against and must never itself join a list.
            var fresh = DatabaseDevicePoints.NotYetOn(offered, device).Select(tag => new Tag(tag)
            {
                DeviceId = device.Id,
                Name = MatterDevicePoints.FreeName(tag.Name, taken),
                // Only a table column can be written, so nothing else reaches the driver.
                AccessType = TagAccessType.ReadOnly,
                DatabaseWriteMode = null,
                DatabaseCommand = null
            }).ToList();
            // If every offered value is already on the device, the result is empty rather than
            // null, and nothing is saved.
            if (fresh.Count == 0) return [];
            added = device.AddChannels(fresh);
            RebuildPollIndex();
        }

        // Persisting happens outside the lock. If it fails, exactly the channels added here are
        // removed again, which restores the device's earlier channel list.
        if (await PersistDeviceAsync(device).ConfigureAwait(false)) return added;

        using (_treeGate.EnterScope())
        {
            foreach (var tag in added) device.RemoveChannel(tag);
            RebuildPollIndex();
        }
        Raise();
        return null;
    }

    /// <summary>What an operator may say about a device; null for kinds without identity.</summary>
    public DeviceIdentity? DeviceIdentityOf(DeviceNode device)
    {
        ArgumentNullException.ThrowIfNull(device);
        return _identities?.IdentityOf(device.Kind, device.AssetName);
    }

    /// <summary>
    /// The prerequisite finding to show under a device's everyday status, or
    /// null. This is deliberately narrower than MissingFor(): the panel already
    /// states availability and offline separately; this only explains the same
    /// missing manual prerequisite while the device is Offline. All membership,
    /// lifecycle and display odds stay in the pure driver catalog.
    /// </summary>
    public DevicePrerequisiteFinding? MissingPrerequisiteFinding(DeviceNode device)
    {
        ArgumentNullException.ThrowIfNull(device);

        // Offline, enabled, with a per-device prerequisite and a non-empty endpoint.
        // Only when all four hold is the endpoint passed to the lookup.
        var explains = device.Health is ConnectionHealth.Offline
                       && device.IsOperationallyEnabled
                       && DriverPrerequisite.For(device.Kind) is { PerDevice: true }
                       && device.Endpoint is { Length: > 0 } endpoint
            ? endpoint
            : null;
        return explains is null
            ? null
            : _prerequisites?.MissingFor(device.Kind, explains);
    }

    public DriverGroupNode? FindDriverOf(DeviceNode device)
        => DriverGroups.FirstOrDefault(p => p.Devices.Contains(device));

    /// <summary>The driver group that shows this line.</summary>
    public DriverGroupNode? FindDriverOf(SerialLineNode line)
        => DriverGroups.FirstOrDefault(group => group.SerialLines.Contains(line));

    /// <summary>The line a device is connected through (null when it is not one's device).</summary>
    public SerialLineNode? FindLineOf(DeviceNode device)
        => DriverGroups.SelectMany(static group => group.SerialLines)
            .FirstOrDefault(line => line.Devices.Contains(device));

    /// <summary>The line feeding this tag's device, whatever the driver running it (null when there is none).</summary>
    public SerialLineNode? FindLineOf(ChannelNode tag)
    {
        var device = FindDeviceOf(tag);
        return device is null ? null : FindLineOf(device);
    }

    public SerialLineNode? FindLine(Guid lineId)
        => DriverGroups.SelectMany(static group => group.SerialLines)
            .FirstOrDefault(line => line.Id == lineId);

    public DeviceNode? FindDeviceOf(ChannelNode tag)
        => DriverGroups.SelectMany(static p => p.Devices).FirstOrDefault(d => d.Channels.Contains(tag));
}
