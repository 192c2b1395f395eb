using System.Collections.ObjectModel;
using System.Threading.Channels;
using App.Mqtt;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Task = System.Threading.Tasks.Task;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Repository;
using System.Threading;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Lab.Desktop.Application.Presentation.Connector;

public sealed partial class ConnectorWorkspace : ObservableState, IDisposable
{
    /// <summary>Reload a broker from its durable state, unless a newer generation or a delete has overtaken it.</summary>
    private async Task<bool> ReloadMqttBrokerAsync(MqttBrokerNode broker, long generation)
    {
        // Checked before the storage read so an overtaken reload skips the scope and the load, and
        // checked again under the lock once the read returns.
        if (!IsCurrentBrokerGeneration(broker.Id, generation))
            return false;
        // A fresh async scope per reload, so the repository is never shared with another broker
        // operation.
        await using var scope = _scopeFactory.CreateAsyncScope();
        var repository = scope.ServiceProvider.GetRequiredService<IConfigRepository>();
        var record = await Lab.Desktop.Domain.Components.Communication.Entities.MqttBroker.LoadAsync(broker.Id, repository);
        ConnectorTreeSnapshot? snapshot = null;
        lock (_pendingBrokerSaveGate)
        {
            // The load awaited outside the lock, so a save, a delete or a newer reload may have
            // advanced the generation meanwhile; only the still-current reload may touch the node.
            if (!IsCurrentBrokerGenerationLocked(broker.Id, generation))
                return false;
            // The broker gate is taken before the tree gate; keeping that order everywhere is what
            // keeps the two from deadlocking.
            using (_treeGate.EnterScope())
            {
                if (record is not null)
                {
                    broker.ResetFrom(record);
                }
                else
                {
                    // The snapshot is taken before the broker leaves the tree, so listeners
                    // receive the tree as it stood before the removal.
                    snapshot = ConnectorTreeSnapshot.Of(_groups);
                    // A broker that is no longer in storage is marked deleted, which makes every
                    // later generation check for it fail until a failed delete reactivates it.
                    _deletedBrokers.Add(broker.Id);
                    var parentDriver = FindDriverOf(broker);
                    if (parentDriver is not null)
                    {
                        // The broker's devices are also the driver's devices, so they are taken
                        // out of the driver along with the broker.
                        var childIds = broker.Devices.Select(device => device.Id).ToHashSet();
                        parentDriver.SetDevices(parentDriver.Devices.Where(device => !childIds.Contains(device.Id)));
                        parentDriver.SetMqttBrokers(parentDriver.MqttBrokers.Where(candidate => candidate != broker));
                        parentDriver.RecalculateHealth();
                    }
                    // Both indexes still point at the removed devices and channels until they are
                    // rebuilt.
                    RebuildPollIndex();
                    RebuildTreeNodes();
                }
            }
        }
        // The event is raised after both locks are released, so a handler that reenters the
        // workspace cannot deadlock on them.
        if (snapshot is not null)
            TreeRebuilt?.Invoke(this, snapshot);
        return true;
    }

    /// <summary>
    /// Callers hold the broker gate; a gate is created on first use and then stays for every later
    /// operation on that broker.
    /// </summary>
    private SemaphoreSlim GetBrokerOperationGateLocked(Guid brokerId)
    {
        if (_brokerOperationGates.TryGetValue(brokerId, out var gate))
            return gate;
        gate = new SemaphoreSlim(1, 1);
        _brokerOperationGates.Add(brokerId, gate);
        return gate;
    }

    /// <summary>
    /// A missing entry counts as 0, so the first advance returns 1; every advance makes any earlier
    /// generation stale.
    /// </summary>
    private long AdvanceBrokerGenerationLocked(Guid brokerId)
    {
        var generation = _brokerGenerations.GetValueOrDefault(brokerId) + 1;
        _brokerGenerations[brokerId] = generation;
        return generation;
    }

    private bool IsCurrentBrokerGeneration(Guid brokerId, long generation)
    {
        lock (_pendingBrokerSaveGate)
            return IsCurrentBrokerGenerationLocked(brokerId, generation);
    }

    /// <summary>
    /// A broker with no recorded generation is never current, as is any broker in the deleted set.
    /// </summary>
    private bool IsCurrentBrokerGenerationLocked(Guid brokerId, long generation)
    {
        return !_deletedBrokers.Contains(brokerId)
            && _brokerGenerations.TryGetValue(brokerId, out var current)
            && current == generation;
    }

    /// <summary>
    /// Only the delete whose generation is still current clears the bookkeeping; a newer operation
    /// leaves it in place.
    /// </summary>
    private void CompleteBrokerDelete(Guid brokerId, long deleteGeneration)
    {
        lock (_pendingBrokerSaveGate)
        {
            if (!_brokerGenerations.TryGetValue(brokerId, out var current) || current != deleteGeneration)
                return;
            _brokerDeletesInProgress.Remove(brokerId);
            _dirtyBrokersDuringDelete.Remove(brokerId);
        }
    }

    /// <summary>
    /// Undoes a delete that failed. A save made while the delete was in progress is returned
    /// through dirtyBroker, or else the broker itself, together with a new generation, so the
    /// caller can save it again. Both stay null and 0 when a newer operation has overtaken the
    /// delete.
    /// </summary>
    private void ReactivateBrokerAfterFailedDelete(
        MqttBrokerNode broker,
        long deleteGeneration,
        out MqttBrokerNode? dirtyBroker,
        out long dirtyGeneration)
    {
        dirtyBroker = null;
        dirtyGeneration = 0;
        lock (_pendingBrokerSaveGate)
        {
            if (!_brokerGenerations.TryGetValue(broker.Id, out var current) || current != deleteGeneration)
                return;
            _deletedBrokers.Remove(broker.Id);
            _brokerDeletesInProgress.Remove(broker.Id);
            if (!_dirtyBrokersDuringDelete.Remove(broker.Id, out dirtyBroker))
                dirtyBroker = broker;
            // The new generation makes any reload or save started before the delete stale.
            dirtyGeneration = AdvanceBrokerGenerationLocked(broker.Id);
        }
    }

    /// <summary>
    /// Only the caller whose token source is still the registered one may remove it and dispose of
    /// it; a replaced source returns false and stays with whoever replaced it.
    /// </summary>
    private bool TryConsumePendingBrokerSave(Guid brokerId, CancellationTokenSource pending)
    {
        lock (_pendingBrokerSaveGate)
        {
            if (!_pendingBrokerSaves.TryGetValue(brokerId, out var current) || !ReferenceEquals(current, pending))
                return false;
            _pendingBrokerSaves.Remove(brokerId);
        }
        pending.Dispose();
        return true;
    }

    /// <summary>
    /// An empty or blank name becomes "New broker". Names compare without case, so if "Lab" and
    /// "lab 2" are taken, "LAB" yields "LAB 3".
    /// </summary>
    private static string UniqueBrokerName(DriverGroupNode driver, string desired)
    {
        var baseName = string.IsNullOrWhiteSpace(desired) ? "New broker" : desired.Trim();
        var existing = driver.MqttBrokers.Select(broker => broker.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!existing.Contains(baseName))
            return baseName;
        var index = 2;
        while (true)
        {
            var candidate = $"{baseName} {index}";
            if (!existing.Contains(candidate))
                return candidate;
            index++;
        }
    }

    /// <summary>
    /// An NI-DAQmx device's product type — the chassis's own name for what a module is. Read at
    /// the moment of the call; null for any other device.
    /// </summary>
    public string? DaqmxProductType(DeviceNode device)
    {
        ArgumentNullException.ThrowIfNull(device);
        if (!device.IsNiDaqmx)
            return null;
        // Null also when the DAQmx service is absent, and whatever the service returns at this
        // moment for the asset name.
        return _daqmx?.ProductTypeOf(device.AssetName);
    }

    // Exposed to the page: it has no other way to wait for the last recorded line to be placed.
    internal bool JournalDrained => _recordedLogs.IsEmpty && Volatile.Read(in _logDrainRunning) == 0;

    /// <summary>
    /// Only warnings and errors are queued; at most one drain runs, and the exchange starts it on
    /// the first line queued while none runs.
    /// </summary>
    private void OnLogRecorded(object? sender, Lab.Desktop.Domain.Components.Communication.Entities.Log entry)
    {
        if (entry.Severity < LogSeverity.Warning)
            return;
        _recordedLogs.Enqueue(entry);
        if (Interlocked.Exchange(ref _logDrainRunning, 1) == 0)
            _ = Task.Run(DrainRecordedLogs);
    }

    private void DrainRecordedLogs()
    {
        var changed = false;
        while (true)
        {
            while (_recordedLogs.TryDequeue(out var entry))
                changed = AssociateWithNode(entry) || changed;
            // Lines recorded while the last of them were being read had to wait for this flag.
            Interlocked.Exchange(ref _logDrainRunning, 0);
            // A line queued between the last dequeue and clearing the flag would otherwise wait in
            // the queue; the drain goes round again only if it wins back the flag, so a drain
            // started meanwhile is never doubled.
            if (_recordedLogs.IsEmpty || Interlocked.Exchange(ref _logDrainRunning, 1) != 0)
                break;
        }
        // One change notice per drain, however many lines were placed.
        if (changed)
            Raise();
    }

    internal static bool ConcernsADevice(Lab.Desktop.Domain.Components.Communication.Entities.Log entry)
        => entry.Severity >= LogSeverity.Warning
           && entry.Origin == LogSource.Connector
           && entry.AssetName is { Length: > 0 };

    private bool AssociateWithNode(Lab.Desktop.Domain.Components.Communication.Entities.Log entry)
    {
        if (!ConcernsADevice(entry))
            return false;
        // Placement reads the asset index and writes the rows, so it runs under the tree gate like
        // the rebuilds.
        using var _gate = _treeGate.EnterScope();
        var device = ResolveDevice(entry);
        if (device is null)
        {
            // A device that has no node yet: hold the line for the rebuild, which places it.
            HoldUnplacedDeviceLine(entry);
            return false;
        }
        // A driver component that failed to load colours no device row.
        if (device.IsDriverMissing)
            return false;
        var tagName = entry.TagName;
        if (string.IsNullOrEmpty(tagName))
        {
            // A line that predates the configuration the host now serves states a condition
            // that no longer holds.
            if (WrittenBeforeConfigurationApplied(device, entry.TimestampUtc))
                return false;
            device.RecordError(entry.Message, entry.TimestampUtc);
            return true;
        }
        var channel = ChannelFor(device, tagName);
        if (channel is null)
        {
            // A tag that has no node yet: its line is held for the rebuild too.
            HoldUnplacedDeviceLine(entry);
            return false;
        }
        channel.RecordError(entry.Message, entry.TimestampUtc, ReportsARead(entry));
        return true;
    }

    // A driver's message for a read names no "Read" token, and every driver phrases its own —
    // so the failed operation is the line's own field, not something quoted out of its text.
    private static bool ReportsARead(Lab.Desktop.Domain.Components.Communication.Entities.Log entry)
        => string.Equals(entry.Operation, "Read", StringComparison.Ordinal);

    // The tag name on a line is the gateway key, so the channel is matched by the same key and
    // without case.
    private static ChannelNode? ChannelFor(DeviceNode device, string tagName)
        => device.Channels.FirstOrDefault(c => string.Equals(RuntimeKey(device, c), tagName, StringComparison.OrdinalIgnoreCase));

    // What the process that binds this device's tags keys them by — see
    // TagAddressing.GatewayKey: a tag's Name alone is unique only within its asset.
    private static string RuntimeKey(DeviceNode device, ChannelNode channel)
        => TagAddressing.GatewayKey(device.AssetName, channel.Name);

    // A channel whose live tag is enabled and readable, yet neither communicating nor still
    // awaiting its first delivery.
    private bool StillFailsToRead(DeviceNode device, ChannelNode channel, IReadOnlyDictionary<string, Tag> liveTags)
        => liveTags.TryGetValue(RuntimeKey(device, channel), out var tag)
           && tag.Enabled
           && tag.AccessType != TagAccessType.WriteOnly
           && !tag.IsCommunicating()
           && !_service.IsAwaitingFirstDelivery(tag);

    // Whether health just climbed to Online, or to Partial from below it.
    private static bool Reconnected(ConnectionHealth before, ConnectionHealth now)
        => now == ConnectionHealth.Online && before != ConnectionHealth.Online
           || now == ConnectionHealth.Partial
               && before is not (ConnectionHealth.Partial or ConnectionHealth.Online);

    // A device's standing error is retired only when the device is Online and every enabled,
    // readable variable on it has delivered a good reading after that error was recorded.
    private bool DeviceAnsweredSince(DeviceNode device, ConnectionHealth health, IReadOnlyDictionary<string, Tag> liveTags)
    {
        // HasError is checked as well as the timestamp, so a timestamp left behind by an error
        // already cleared retires nothing.
        if (device.ErrorRecordedAt is not { } erroredAt || health != ConnectionHealth.Online || !device.HasError)
            return false;
        var enabled = 0;
        foreach (var channel in device.Channels)
        {
            if (!liveTags.TryGetValue(RuntimeKey(device, channel), out var tag)
                || !tag.Enabled || tag.AccessType == TagAccessType.WriteOnly)
                continue;
            // A variable still awaiting its first delivery has no reading to date, so it is no
            // evidence either way for a driver whose waiting is not silence.
            if (device.Driver.WaitingIsNotSilence && _service.IsAwaitingFirstDelivery(tag))
                continue;
            enabled++;
            var applied = tag.Snapshot().Reading.LastGoodApplicationTimestamp;
            if (applied is null || applied.Value <= erroredAt)
                return false;
        }
        // A device with no eligible variables never counts as answered, so its error stands.
        return enabled > 0;
    }

    // Retires each device's standing error once it predates the configuration now served, or
    // once the device has answered since. Called inside the gate, with the tags of this pass.
    private void ClearAnsweredDeviceErrorsLocked(IReadOnlyDictionary<string, Tag> liveTags)
    {
        // Each device is judged by the health it last reported, not the health on its row.
        foreach (var device in _groups.SelectMany(group => group.Devices))
            if (ErrorPredatesConfiguration(device) || DeviceAnsweredSince(device, device.ReportedHealth, liveTags))
                device.LastError = string.Empty;
    }

    private bool ErrorPredatesConfiguration(DeviceNode device)
        => device.ErrorRecordedAt is { } recordedAt && WrittenBeforeConfigurationApplied(device, recordedAt);

    /// <summary>
    /// Whether a line written at <paramref name="writtenAt"/> predates this device's configuration
    /// being served. False when the service cannot tell or no load has happened.
    /// </summary>
    private bool WrittenBeforeConfigurationApplied(DeviceNode device, DateTimeOffset writtenAt)
        => _service is IExpiryLookup direct
           && direct.GetExpiry(device.AssetName) is { } configuredAt
           && writtenAt < configuredAt;

    // Every device's own error and health, and every failing channel's error, keyed by id.
    private static (Dictionary<Guid, (string Error, DateTimeOffset? RecordedAt, ConnectionHealth Health)> Devices,
             Dictionary<Guid, (string Error, DateTimeOffset? RecordedAt, bool ReportsARead)> Channels) OwnErrorsOf(
        IEnumerable<DriverGroupNode> groups)
    {
        var devices = new Dictionary<Guid, (string, DateTimeOffset?, ConnectionHealth)>();
        var channels = new Dictionary<Guid, (string, DateTimeOffset?, bool)>();
        foreach (var device in groups.SelectMany(group => group.Devices))
        {
            // TryAdd keeps the first device with a given id when the same id appears under more
            // than one group.
            devices.TryAdd(device.Id, (device.LastError, device.ErrorRecordedAt, device.ReportedHealth));
            foreach (var channel in device.Channels)
                if (channel.HasError)
                    channels.TryAdd(channel.Id, (channel.LastError, channel.ErrorRecordedAt, channel.ErrorReportsARead));
        }
        return (devices, channels);
    }

    private void CarryOwnErrorsLocked((Dictionary<Guid, (string Error, DateTimeOffset? RecordedAt, ConnectionHealth Health)> Devices,
                                      Dictionary<Guid, (string Error, DateTimeOffset? RecordedAt, bool ReportsARead)> Channels) carried)
    {
        foreach (var device in _groups.SelectMany(group => group.Devices))
        {
            if (!carried.Devices.TryGetValue(device.Id, out var own))
                continue;
            // Health is carried back even when the error is not.
            device.ApplyReportedHealth(own.Health);
            // A carried error is restored unless it names a state that predates the
            // configuration now served.
            if (!device.IsDriverMissing && own.Error.Length > 0 && device.LastError.Length == 0)
            {
                // An error with no timestamp cannot be dated against the configuration, so it is
                // restored as it is.
                if (own.RecordedAt is not { } recorded)
                    device.LastError = own.Error;
                else if (!WrittenBeforeConfigurationApplied(device, recorded))
                    device.RecordError(own.Error, recorded);
            }
            foreach (var channel in device.Channels)
                if (carried.Channels.TryGetValue(channel.Id, out var ownChannel) && !channel.HasError)
                {
                    if (ownChannel.RecordedAt is { } recorded)
                        channel.RecordError(ownChannel.Error, recorded, ownChannel.ReportsARead);
                    else
                        channel.LastError = ownChannel.Error;
                }
        }
    }

    // A line about an asset or a tag that has no node yet is held until a rebuild places it.
    private void HoldUnplacedDeviceLine(Lab.Desktop.Domain.Components.Communication.Entities.Log entry)
    {
        // Only lines with an asset name are held: a device-level line under its asset, a tag's line
        // under its tag's gateway key.
        if (entry.AssetName is not { Length: > 0 })
            return;
        var asset = string.IsNullOrEmpty(entry.TagName) ? entry.AssetName : entry.TagName;
        var now = DateTimeOffset.UtcNow;
        // Aged lines are dropped first, so they do not count against the cap.
        DropAgedUnplacedLines(now);
        // One slot per device or tag; a newer line replaces an older one and the cap bounds the map
        // against a host that serves assets the database does not have.
        if (_unplacedDeviceLines.TryGetValue(asset, out var held)
            && held.Log.TimestampUtc > entry.TimestampUtc)
            return;
        // A full map still accepts replacements for assets it already holds, but no new assets.
        if (!_unplacedDeviceLines.ContainsKey(asset)
            && _unplacedDeviceLines.Count >= UnplacedLineCapacity)
            return;
        _unplacedDeviceLines[asset] = (entry, now);
    }

    // A held line is placed on its device once the device has a node, unless it predates the
    // configuration now served or the device already carries a newer error.
    private void PlaceHeldDeviceLines()
    {
        if (_unplacedDeviceLines.Count == 0)
            return;
        DropAgedUnplacedLines(DateTimeOffset.UtcNow);
        // A copy is iterated because placed entries are removed during the loop.
        foreach (var (asset, (entry, _)) in _unplacedDeviceLines.ToArray())
        {
            if (!_devicesByAsset.TryGetValue(entry.AssetName!, out var device))
                continue;
            if (!string.IsNullOrEmpty(entry.TagName))
            {
                // A tag's line waits on until its tag has a node, and is then placed as a live one.
                if (ChannelFor(device, entry.TagName) is not { } channel)
                    continue;
                _unplacedDeviceLines.Remove(asset);
                if (!device.IsDriverMissing)
                    channel.RecordError(entry.Message, entry.TimestampUtc, ReportsARead(entry));
                continue;
            }
            _unplacedDeviceLines.Remove(asset);
            // When the service cannot tell when the configuration was served, the line is placed.
            if (!device.IsDriverMissing && WrittenAfterConfigurationApplied(device, entry.TimestampUtc)
                && (device.ErrorRecordedAt is not { } already || already < entry.TimestampUtc))
                device.RecordError(entry.Message, entry.TimestampUtc);
        }
    }

    private void DropAgedUnplacedLines(DateTimeOffset now)
    {
        foreach (var (asset, (_, heldSince)) in _unplacedDeviceLines.ToArray())
            if (now - heldSince > UnplacedLineLifetime)
                _unplacedDeviceLines.Remove(asset);
    }

    /// <summary>
    /// Whether a line written at <paramref name="writtenAt"/> postdates this device's configuration
    /// reaching its process. True when the service cannot tell; false when no load has happened.
    /// </summary>
    private bool WrittenAfterConfigurationApplied(DeviceNode device, DateTimeOffset writtenAt)
        => _service is not IExpiryLookup direct
        || direct.GetExpiry(device.AssetName) is { } configuredAt
           && writtenAt >= configuredAt;

    private DeviceNode? ResolveDevice(Lab.Desktop.Domain.Components.Communication.Entities.Log entry)
        => entry.AssetName is { Length: > 0 } asset && _devicesByAsset.TryGetValue(asset, out var device) ? device : null;

    public IAsyncEnumerable<Lab.Desktop.Domain.Components.Communication.Entities.Device> DiscoverAsync(
        DeviceDiscoveryRequest request,
        IProgress<DiscoveryProgress>? progress = null,
        CancellationToken cancellationToken = default)
        => _discovery.DiscoverAsync(request, progress, cancellationToken);

    private void StartPollLoop()
    {
        // A running health clock stands in for the poll, and a poll already running is not started
        // twice.
        if (_healthClock is not null || _pollLoop is not null)
            return;
        _pollCts = new CancellationTokenSource();
        _pollLoop = Task.Run(() => PollAsync(_pollCts.Token), CancellationToken.None);
    }

    private void StopPollLoop()
    {
        _pollCts?.Cancel();
        // The loop ends at its next cancellation check or delay, so a new loop may overlap one
        // final pass of the old one.
        _pollCts?.Dispose();
        _pollCts = null;
        _pollLoop = null;
    }

    private async Task PollAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try { PollOnce(); }
            catch (Exception ex) { JournalLivePassFault(ex); }
            // The floor of 50 ms keeps a zero or negative interval from turning the loop into a
            // busy spin.
            try { await Task.Delay(Math.Max(50, PollIntervalMs), cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// The live tag of every driver-served device, keyed exactly as the processes bind them — see
    /// <see cref="TagAddressing.GatewayKey"/>. Empty while not active.
    /// </summary>
    internal IReadOnlyDictionary<string, Tag> BuildLiveTagIndex(bool active)
        => active ? TagAddressing.IndexByGatewayKey(_service.Connector.Devices) : ReadOnlyDictionary<string, Tag>.Empty;

    private void JournalLivePassFault(Exception ex)
    {
        // Only the first fault is logged, so a pass that keeps failing does not flood the log;
        // later faults are dropped.
        if (_pollFaultJournaled)
            return;
        _pollFaultJournaled = true;
        AppLog.For(LogSource.App, "Connector page").Warning(ex, "A live poll of the Connector tree failed; the poll keeps running.");
    }

    private void PollOnce()
    {
        LivePass(false);
        Raise();
    }

    private void ScheduleLivePass()
    {
        // Passes are coalesced; a request while one is running is not queued, but a health change
        // stays in its pending slot until a later pass consumes it.
        if (Interlocked.Exchange(ref _livePassRunning, 1) == 0)
            _ = Task.Run(RunScheduledLivePass);
    }

    private void RunScheduledLivePass()
    {
        // The pending flag is cleared before the pass, so a health change that arrives during the
        // pass is kept for the next one.
        var healthChanged = Interlocked.Exchange(ref _healthChangePending, 0) == 1;
        var completed = false;
        try
        {
            LivePass(healthChanged);
            completed = true;
        }
        catch (Exception ex)
        {
            // A health change whose pass threw must stay visible: back onto its slot, where the
            // next scheduled pass carries it again.
            if (healthChanged)
                Volatile.Write(ref _healthChangePending, 1);
            JournalLivePassFault(ex);
        }
        finally
        {
            // The running flag is cleared even when the pass throws, so later scheduling is not
            // blocked.
            Volatile.Write(ref _livePassRunning, 0);
        }
        if (completed)
            Raise();
    }

    private void LivePass(bool applyHealth)
    {
        // Values are read only while the service both runs and is available; otherwise every row
        // receives an empty reading.
        var serving = _service.IsRunning;
        var available = _service.IsAvailable;
        foreach (var group in DriverGroups)
        {
            group.SetDiscoverySupport(_discovery.GetDiscoverySupport(group.Kind));
            group.SetDriverAvailable(_driverAvailability.IsAvailable(group.Kind));
        }
        // Structural refresh first; the gate keeps it from meeting a rebuild on another thread.
        using (_treeGate.EnterScope())
            RebuildTreeNodes();
        // Reading happens outside the gate, because refreshing tags goes through the service and
        // may take a while.
        var (liveTags, readings) = ReadRows(serving && available);
        // The gate is taken again to apply the rows; a rebuild in between may have removed
        // channels, which the apply skips.
        using var _gate = _treeGate.EnterScope();
        if (applyHealth)
            ApplyHealthSnapshotLocked();
        ApplyRowsLocked(readings, liveTags);
    }

    private (IReadOnlyDictionary<string, Tag> LiveTags, List<(string Key, ChannelReadingSnapshot Reading)> Readings) ReadRows(bool serving)
    {
        var liveTags = BuildLiveTagIndex(serving);
        string[] keys;
        using (_treeGate.EnterScope())
            keys = _channelsByTag.Keys.ToArray();
        var readings = new List<(string Key, ChannelReadingSnapshot Reading)>(keys.Length);
        foreach (var key in keys)
            readings.Add((key, serving ? ReadChannel(key, liveTags) : ChannelReadingSnapshot.Empty));
        return (liveTags, readings);
    }

    private void ApplyRowsLocked(IEnumerable<(string Key, ChannelReadingSnapshot Reading)> readings, IReadOnlyDictionary<string, Tag> liveTags)
    {
        foreach (var (key, reading) in readings)
            if (_channelsByTag.TryGetValue(key, out var channel))
                channel.Apply(reading);
        // After every channel of this pass carries its state, standing device errors that the
        // pass disproves are retired.
        ClearAnsweredDeviceErrorsLocked(liveTags);
    }

    internal ChannelReadingSnapshot ReadChannel(string key, IReadOnlyDictionary<string, Tag> liveTags)
    {
        // A key missing from the index may still resolve through the service by its own key.
        var tag = liveTags.TryGetValue(key, out var live) ? live : _service.ResolveTagByKey(key);
        if (tag is null)
            return ChannelReadingSnapshot.Empty;
        // The tag is refreshed before its snapshot, so the reading reflects this pass.
        _service.RefreshTag(tag);
        // The pass's own instant rides in with the row.
        var readAt = DateTimeOffset.UtcNow;
        return ChannelReadingSnapshot.Of(tag.Snapshot()) with
        {
            AwaitingFirstValue = _service.IsAwaitingFirstDelivery(tag),
            ReadAt = readAt,
        };
    }

}
