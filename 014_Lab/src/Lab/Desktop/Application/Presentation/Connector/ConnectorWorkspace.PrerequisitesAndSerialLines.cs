using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Admission;
using Reporting;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>Drives the connector card, the tree of driver, device, channel that mirrors what each driver serves.</summary>
public sealed partial class ConnectorWorkspace : ObservableState, IDisposable
{
    /// <summary>
    /// Applies a presented reading to the channel of the given tag key and returns the error text its device shows
    /// for it, or an empty text when no channel carries that key.
    /// </summary>
    public string TagReadFailureText(string tagKey, TagSnapshot presented)
    {
        ArgumentNullException.ThrowIfNull(presented);
        if (string.IsNullOrEmpty(tagKey))
            return string.Empty;

        var readAt = DateTimeOffset.UtcNow;
        var resolved = _service.ResolveTagByKey(tagKey);
        // An unresolved key reads as not awaiting a first value.
        var awaitingFirstValue = resolved is not null && _service.IsAwaitingFirstDelivery(resolved);
        var reading = ChannelReadingSnapshot.Of(presented) with { AwaitingFirstValue = awaitingFirstValue, ReadAt = readAt };
        using (_treeGate.EnterScope())
        {
            // The first channel matching the key, case-insensitive, takes the reading; a duplicate
            // key on another device is never reached.
            foreach (var device in _groups.SelectMany(group => group.Devices))
            {
                var channel = device.Channels.FirstOrDefault(
                    candidate => string.Equals(candidate.TagKey, tagKey, StringComparison.OrdinalIgnoreCase));
                if (channel is not null)
                {
                    channel.Apply(reading);
                    return device.TagErrorText(channel, _text);
                }
            }
        }

        return string.Empty;
    }

    /// <summary>The error text of every device that has one, after the latest readings are applied to the tree.</summary>
    public IReadOnlyDictionary<Guid, string> DeviceErrorTexts()
    {
        // Rows are read before the tree lock is taken, so the service is not called while the lock
        // is held.
        var (tags, rows) = ReadRows(_service.IsRunning && _service.IsAvailable);
        using (_treeGate.EnterScope())
        {
            ApplyRowsLocked(rows, tags);
            var texts = new Dictionary<Guid, string>();
            foreach (var device in _groups.SelectMany(group => group.Devices))
            {
                var text = device.ErrorText(_text);
                if (!string.IsNullOrEmpty(text))
                    texts[device.Id] = text;
            }

            return texts;
        }
    }

    /// <summary>Stops the polling once the window that owns it is gone, a driver still comes and goes on the service afterwards.</summary>
    public void Dispose()
    {
        // A second Dispose does nothing; handlers come off once and the poll source is not
        // disposed twice.
        if (_disposed)
            return;
        _disposed = true;
        _service.LogRecorded -= OnLogRecorded;
        _health.Changed -= OnHealthChanged;
        if (_healthClock != null)
            _healthClock.Ticked -= OnHealthTicked;
        _provisioning.Changed -= OnProvisioningChanged;
        CancelAllPendingSaves();
        _pollCts?.Cancel();
        _pollCts?.Dispose();
    }

    /// <summary>
    /// What stands between a driver and going on, or <see langword="null"/> once it is there.
    /// </summary>
    /// <remarks>
    /// Only a driver that needs a prerequisite is answered, and only when <see cref="_prerequisites"/> reports it as
    /// not installed; an unknown answer counts as nothing missing.
    /// </remarks>
    public DriverPrerequisite? MissingPrerequisite(DriverKind kind)
    {
        var prerequisite = DriverPrerequisite.For(kind);
        // Compared with false so that a missing service and an unknown answer both count as
        // nothing missing.
        return prerequisite is not null && _prerequisites?.IsInstalled(kind) == false ? prerequisite : null;
    }

    /// <summary>
    /// What stands between a device and going on, or <see langword="null"/> when the device needs nothing or is
    /// already online.
    /// </summary>
    public DriverPrerequisite? MissingPrerequisite(DeviceNode device)
    {
        ArgumentNullException.ThrowIfNull(device);
        if (!NeedsPrerequisite(device))
            return null;
        if (device.Health == ConnectionHealth.Online)
            return null;

        return MissingPrerequisite(device.Driver.Kind);
    }

    /// <summary>What stands between a driver and going on for the devices of it that need the prerequisite.</summary>
    public DriverPrerequisite? MissingPrerequisite(DriverGroupNode driver)
    {
        ArgumentNullException.ThrowIfNull(driver);
        // A camera driver whose devices are all non-VISA needs nothing; a driver with no devices
        // needs nothing either.
        if (driver.Kind == DriverKind.Scpi && !driver.Devices.Any(NeedsPrerequisite))
            return null;

        return MissingPrerequisite(driver.Kind);
    }

    /// <summary>
    /// Where the prerequisite stands, asked of the prerequisite service. An unknown answer makes no claim, and where no
    /// prerequisite or no service stands there is nothing to ask.
    /// </summary>
    public async Task<DriverPrerequisite?> LookForMissingPrerequisiteAsync(DriverKind kind, CancellationToken cancellationToken)
    {
        var prerequisite = DriverPrerequisite.For(kind);
        if (prerequisite is null || _prerequisites is null)
            return null;

        // Only a definite false counts as missing; true or an unknown answer gives null.
        return await _prerequisites.LookAsync(kind, cancellationToken).ConfigureAwait(false) is false ? prerequisite : null;
    }

    /// <summary>Whether a device needs its driver's prerequisite: every device but a camera, and a camera only over VISA.</summary>
    private static bool NeedsPrerequisite(DeviceNode device)
        => device.Kind != DriverKind.Scpi || device.IsScpiVisa;

    /// <summary>Whether a tag of a device is already written on the service.</summary>
    public async Task<bool> IsTagStoredAsync(DeviceNode device, ChannelNode tag)
    {
        var entry = device.ToDevice().Tags.FirstOrDefault(candidate => candidate.Id == tag.Id);
        // A tag not found on the device counts as stored, so an unsaved rename of it is refused.
        return entry is null || await LoadDeviceFromStoreAsync(device.Id).ConfigureAwait(false) is { } stored
            && stored.Tags.Any(candidate => candidate.Id == entry.Id);
    }

    /// <summary>
    /// Validates a new tag name against the device as the tree holds it now, with the tag already carrying the new
    /// name, and returns the normalized name.
    /// </summary>
    public string? ValidateTagNameOnNode(DeviceNode device, ChannelNode tag, string? newName)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(tag);

        var normalized = ValidationRules.ValidateConfigurationName(newName, "Tag");
        Device refreshedDevice;
        using (_treeGate.EnterScope())
            refreshedDevice = device.ToDevice();

        var target = refreshedDevice.Tags.FirstOrDefault(candidateTag => candidateTag.Id == tag.Id);
        if (target is not null)
            target.Name = normalized;

        // Throws when the device with the new name is invalid, for example a name already taken.
        ValidationRules.ValidateDevice(refreshedDevice, new SingleItemList<Device>(refreshedDevice), null);

        return normalized;
    }

    /// <summary>Validates a tag rename on a device that is not yet valid; a valid device is left alone.</summary>
    public void ValidateStoredTagNameOnDraft(DeviceNode device, ChannelNode tag, string? newName)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(tag);

        if (device.IsValid)
            return;

        ValidateTagNameOnNode(device, tag, newName);
    }

    /// <summary>Renames a tag not written on the service, scoped to its device.</summary>
    public async Task<bool> TryRenameUnsavedTagAsync(DeviceNode device, ChannelNode tag, string? newName)
    {
        // A stored tag is left to the caller, who renames it on the service instead.
        if (await IsTagStoredAsync(device, tag))
            return false;

        var normalized = ValidateTagNameOnNode(device, tag, newName);
        ApplyRenamedTag(tag, normalized);
        // A device still invalid is not written; the renamed tag stays in the tree.
        if (device.IsValid)
            await PersistDeviceAsync(device);
        return true;
    }

    /// <summary>
    /// Runs a rename for a device. On a device that is not yet valid the rename is marked as the workspace's own change,
    /// so the change notice it causes is not taken for a change made elsewhere.
    /// </summary>
    public async Task<T> RunRenameAsync<T>(DeviceNode device, Func<Task<T>> rename)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(rename);
        if (device.IsValid)
            return await rename();

        // Scoped across the await, so the mark covers the change notice the rename causes and is
        // released afterwards.
        using var _ = MarkSelfMutation(device.Id);
        return await rename();
    }

    /// <summary>The identity the instrument catalogue holds for an SCPI device, or <see langword="null"/> for any other.</summary>
    public string? InstrumentIdentity(DeviceNode device)
    {
        ArgumentNullException.ThrowIfNull(device);
        return device.IsScpi ? _instruments?.IdentityOf(device.AssetName) : null;
    }

    /// <summary>
    /// Adds a serial line under a driver that carries lines, with a name none of its lines takes and a port no line
    /// takes yet, saves it disabled and rebuilds the tree so the line shows under its driver.
    /// </summary>
    public async Task<SerialLineNode?> AddSerialLineAsync(
        DriverGroupNode driver,
        string? desiredName = null,
        string? serialPort = null)
    {
        if (driver is null || !driver.CarriesSerialLines)
            return null;

        // Adds run one at a time, so two concurrent adds cannot pick the same name or port.
        await _serialLineAddGate.WaitAsync();
        try
        {
            string name;
            string port;
            using (_treeGate.EnterScope())
            {
                name = UniqueSerialLineName(driver, desiredName ?? _text["Line_DefaultName"].Value);
                port = string.IsNullOrWhiteSpace(serialPort)
                    ? UniqueSerialPort(_groups.SelectMany(group => group.SerialLines).Concat(driver.SerialLines))
                    : serialPort.Trim();
            }

            var domain = new SerialLine
            {
                Name = name,
                DriverKind = driver.Kind,
                SerialPort = port,
                SerialFormat = SerialLine.DefaultFormatFor(driver.Kind),
                Enabled = false
            };

            // The new line's id is marked before saving, so the change notice from the save is
            // taken as the workspace's own.
            using var _ = MarkSelfMutation(domain.Id);
            try
            {
                await _provisioning.SaveSerialLineAsync(domain);
            }
            catch (Exception ex)
            {
                _feed.Report(_text["Line_NotAdded", WriteRefusalText(ex)].Value, true);
                return null;
            }

            var line = new SerialLineNode(domain);
            using (_treeGate.EnterScope())
            {
                // Lines stay sorted by name, case-insensitive, after the add.
                driver.SetSerialLines(driver.SerialLines.Append(line).OrderBy(candidate => candidate.Name, StringComparer.OrdinalIgnoreCase));
                driver.RecalculateHealth();
                RebuildTreeNodes();
            }

            Raise();
            return line;
        }
        finally
        {
            _serialLineAddGate.Release();
        }
    }

    /// <summary>
    /// Schedules a serial line's configurations to be written after the caller stops editing it.
    /// </summary>
    public void ScheduleSave(SerialLineNode line)
    {
        var pending = new CancellationTokenSource();
        var token = pending.Token;
        CancellationTokenSource? previous;
        SemaphoreSlim? operationGate;
        long generation;
        using (_pendingLineSaveGate.EnterScope())
        {
            // Replaces any earlier timer of the line, so only the last edit within the debounce is
            // written.
            _pendingLineSaves.Remove(line.Id, out previous);
            if (_deletedSerialLines.Contains(line.Id))
            {
                // A save of a line being removed writes nothing now; while the delete runs the line is remembered,
                // so a failed delete can still write it.
                if (_serialLineDeletesInProgress.Contains(line.Id))
                    _dirtySerialLinesDuringDelete[line.Id] = line;

                operationGate = null;
                generation = 0;
            }
            else
            {
                _pendingLineSaves[line.Id] = pending;
                operationGate = GetSerialLineOperationGateLocked(line.Id);
                generation = AdvanceSerialLineGenerationLocked(line.Id);
            }
        }

        // Cancelled outside the lock; the earlier timer then returns without writing.
        CancelAndDispose(previous);
        if (operationGate is null)
        {
            pending.Dispose();
            return;
        }

        _ = SaveLineAfterDelayAsync(line, pending, token, operationGate, generation);
    }

    /// <summary>
    /// Writes the current line without waiting out the editing debounce and waits until that write
    /// has finished before its caller continues.
    /// </summary>
    public Task<bool> FlushPendingSerialLineSaveAsync(SerialLineNode line)
    {
        ArgumentNullException.ThrowIfNull(line);
        return PersistSerialLineAsync(line);
    }

    private async Task SaveLineAfterDelayAsync(
        SerialLineNode line, CancellationTokenSource pending, CancellationToken token,
        SemaphoreSlim operationGate, long generation)
    {
        try { await Task.Delay(SaveDebounceMs, token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        if (!TryConsumePendingLineSave(line.Id, pending))
            return;

        // An incomplete line is not written, its hint is shown as the refusal.
        if (!line.IsValid)
            _feed.ReportRefusal(line.ValidationHint(_text), line.Id);
        // The gate and generation were taken when the save was scheduled, so a flush or delete
        // that came in between makes this write a no-op through the generation check.
        await PersistSerialLineWithinBoundaryAsync(line, operationGate, generation);
    }

    public Task<bool> PersistSerialLineAsync(SerialLineNode line)
    {
        CancellationTokenSource? previous;
        SemaphoreSlim? operationGate;
        long generation;
        using (_pendingLineSaveGate.EnterScope())
        {
            _pendingLineSaves.Remove(line.Id, out previous);
            if (_deletedSerialLines.Contains(line.Id))
            {
                operationGate = null;
                generation = 0;
            }
            else
            {
                operationGate = GetSerialLineOperationGateLocked(line.Id);
                generation = AdvanceSerialLineGenerationLocked(line.Id);
            }
        }

        CancelAndDispose(previous);
        return operationGate is null
            ? Task.FromResult(false)
            : PersistSerialLineWithinBoundaryAsync(line, operationGate, generation);
    }

    private async Task<bool> PersistSerialLineWithinBoundaryAsync(
        SerialLineNode line, SemaphoreSlim operationGate, long generation)
    {
        await operationGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Checked under the line's gate, after any earlier write or delete of the line has
            // finished; a newer schedule, flush or delete has advanced the generation, and this
            // write yields to it.
            if (!IsCurrentSerialLineGeneration(line.Id, generation))
                return false;

            return line.IsValid && await SaveSerialLineAsync(line, generation).ConfigureAwait(false);
        }
        finally
        {
            operationGate.Release();
        }
    }

    /// <summary>Deletes a serial line on the service, then takes it and its devices off the tree.</summary>
    /// <param name="line">The serial line to delete.</param>
    /// <param name="cascadeDevices">Whether the devices of the line are deleted with it.</param>
    /// <returns>True when the service accepted the removal, otherwise false.</returns>
    public async Task<bool> DeleteSerialLineAsync(SerialLineNode line, bool cascadeDevices)
    {
        SemaphoreSlim? operationGate;
        long deleteGeneration;
        CancellationTokenSource? pending;
        using (_pendingLineSaveGate.EnterScope())
        {
            _pendingLineSaves.Remove(line.Id, out pending);
            if (_deletedSerialLines.Contains(line.Id))
            {
                operationGate = null;
                deleteGeneration = 0;
            }
            else
            {
                operationGate = GetSerialLineOperationGateLocked(line.Id);
                deleteGeneration = AdvanceSerialLineGenerationLocked(line.Id);
                // Marked deleted before the write, so no save of the line runs while the delete does.
                _deletedSerialLines.Add(line.Id);
                _serialLineDeletesInProgress.Add(line.Id);
            }
        }

        CancelAndDispose(pending);
        if (operationGate is null)
            return false;

        foreach (var device in line.Devices)
            CancelPendingSave(device.Id);

        var edits = new List<Guid> { line.Id };
        edits.AddRange(line.Devices.Select(device => device.Id));
        // The line and every device of it are marked, since the cascade can raise change notices
        // for each of them.
        var mark = MarkSelfMutation(edits.ToArray());
        try
        {
            Exception? deleteError = null;
            SerialLineNode? dirtyLine = null;
            long dirtyGeneration = 0;
            // Waits for a write of the line that is still running, so the delete never overlaps a
            // save of the same line.
            await operationGate.WaitAsync().ConfigureAwait(false);
            try
            {
                try { await _provisioning.DeleteSerialLineAsync(line.Id, cascadeDevices); }
                catch (Exception ex) { deleteError = ex; }
                // Clears the in-progress marks only if no later operation advanced the generation;
                // the deleted mark stays, so the line is never saved again.
                if (deleteError is null)
                    CompleteSerialLineDelete(line.Id, deleteGeneration);
            }
            finally
            {
                operationGate.Release();
            }

            if (deleteError is not null)
            {
                // The line stays, and a save made while the delete ran is written now.
                ReactivateSerialLineAfterFailedDelete(line, deleteGeneration, out dirtyLine, out dirtyGeneration);
                _feed.Report(_text["Line_NotDeleted", WriteRefusalText(deleteError)].Value, true);
                if (dirtyLine is not null)
                    await PersistSerialLineWithinBoundaryAsync(dirtyLine, operationGate, dirtyGeneration).ConfigureAwait(false);
                return false;
            }

            foreach (var device in line.Devices)
                MarkDeviceRemoved(device.Id);

            ConnectorTreeSnapshot before;
            using (_treeGate.EnterScope())
            {
                // Close the view after the store, for the tree and groups and the pool of polled ports shrink together.
                before = ConnectorTreeSnapshot.Of(_groups);
                if (FindDriverOf(line) is { } driver)
                {
                    // A device of the line is carried by the driver itself, so besides the line the devices go.
                    var deletedDeviceIds = line.Devices.Select(device => device.Id).ToHashSet();
                    driver.SetDevices(driver.Devices.Where(device => !deletedDeviceIds.Contains(device.Id)));
                    driver.SetSerialLines(driver.SerialLines.Where(candidate => !ReferenceEquals(candidate, line)));
                    driver.RecalculateHealth();
                }

                RebuildPollIndex();
                RebuildTreeNodes();
            }
            RaiseTreeChanged(before);
            return true;
        }
        finally
        {
            if (mark != null)
                mark.Dispose();
        }
    }

    /// <summary>
    /// Loads the line back from the store, so the node shows what was stored; a line no longer stored is taken off
    /// the tree together with its devices.
    /// </summary>
    private async Task<bool> ReloadSerialLineAsync(SerialLineNode line, long generation)
    {
        // Checked before the store is read and again under the lock after it, since a newer save
        // or delete can come in while the load is awaited.
        if (!IsCurrentSerialLineGeneration(line.Id, generation))
            return false;

        await using var scope = _scopeFactory.CreateAsyncScope();
        var repository = scope.ServiceProvider.GetRequiredService<IConfigRepository>();
        var domain = await SerialLine.LoadAsync(line.Id, repository);
        ConnectorTreeSnapshot? before = null;
        // The save gate is taken before the tree gate; other paths that hold both must keep this
        // order.
        using (_pendingLineSaveGate.EnterScope())
        {
            if (!IsCurrentSerialLineGenerationLocked(line.Id, generation))
                return false;

            using (_treeGate.EnterScope())
            {
                if (domain is not null)
                    line.ResetFrom(domain);
                else
                {
                    before = ConnectorTreeSnapshot.Of(_groups);
                    // A line missing from the store is marked deleted, so every pending or later
                    // save of it returns false.
                    _deletedSerialLines.Add(line.Id);
                    if (FindDriverOf(line) is { } driver)
                    {
                        // A device of the line is carried by the driver itself; left on the driver, a device under
                        // a vanished line would stay on screen.
                        var childIds = line.Devices.Select(device => device.Id).ToHashSet();
                        driver.SetDevices(driver.Devices.Where(device => !childIds.Contains(device.Id)));
                        driver.SetSerialLines(driver.SerialLines.Where(candidate => !ReferenceEquals(candidate, line)));
                        driver.RecalculateHealth();
                    }

                    RebuildPollIndex();
                    RebuildTreeNodes();
                }
            }
        }

        if (before is not null)
            TreeRebuilt?.Invoke(this, before);
        return true;
    }

    private SemaphoreSlim GetSerialLineOperationGateLocked(Guid lineId)
    {
        // One gate per line id, created on first use; every write and delete of the same line
        // serializes on it.
        if (_serialLineOperationGates.TryGetValue(lineId, out var gate))
            return gate;

        gate = new SemaphoreSlim(1, 1);
        _serialLineOperationGates.Add(lineId, gate);
        return gate;
    }

    /// <summary>
    /// Advances the generation of a line, so a save or delete parked under an earlier one sees it is no longer current.
    /// </summary>
    private long AdvanceSerialLineGenerationLocked(Guid lineId)
    {
        // A line never seen starts at 0, so its first generation is 1; generation 0 is never
        // current, which the deleted branches rely on.
        var generation = _serialLineGenerations.GetValueOrDefault(lineId) + 1;
        _serialLineGenerations[lineId] = generation;
        return generation;
    }

    private bool IsCurrentSerialLineGeneration(Guid lineId, long generation)
    {
        using (_pendingLineSaveGate.EnterScope())
        {
            return IsCurrentSerialLineGenerationLocked(lineId, generation);
        }
    }

    /// <summary>
    /// A deleted line is never current, whatever its generation.
    /// </summary>
    private bool IsCurrentSerialLineGenerationLocked(Guid lineId, long generation)
        => !_deletedSerialLines.Contains(lineId)
           && _serialLineGenerations.TryGetValue(lineId, out var current)
           && current == generation;

    private void CompleteSerialLineDelete(Guid lineId, long deleteGeneration)
    {
        using (_pendingLineSaveGate.EnterScope())
        {
            // Skipped when a later operation took over the line; that operation then owns the
            // in-progress and dirty marks.
            if (!_serialLineGenerations.TryGetValue(lineId, out var current) || current != deleteGeneration)
                return;

            _serialLineDeletesInProgress.Remove(lineId);
            _dirtySerialLinesDuringDelete.Remove(lineId);
        }
    }

    private void ReactivateSerialLineAfterFailedDelete(
        SerialLineNode line, long deleteGeneration, out SerialLineNode? dirtyLine, out long dirtyGeneration)
    {
        dirtyLine = null;
        dirtyGeneration = 0;
        using (_pendingLineSaveGate.EnterScope())
        {
            if (!_serialLineGenerations.TryGetValue(line.Id, out var current) || current != deleteGeneration)
                return;

            _deletedSerialLines.Remove(line.Id);
            _serialLineDeletesInProgress.Remove(line.Id);
            // Without a save made during the delete, the line as it stood is written again, so
            // edits made before the delete are not lost.
            if (!_dirtySerialLinesDuringDelete.Remove(line.Id, out dirtyLine))
                dirtyLine = line;

            dirtyGeneration = AdvanceSerialLineGenerationLocked(line.Id);
        }
    }

    private bool TryConsumePendingLineSave(Guid lineId, CancellationTokenSource pending)
    {
        using (_pendingLineSaveGate.EnterScope())
        {
            // Compared by reference, so a timer replaced by a newer ScheduleSave cannot consume
            // the newer entry.
            if (!_pendingLineSaves.TryGetValue(lineId, out var current) || !ReferenceEquals(current, pending))
                return false;

            _pendingLineSaves.Remove(lineId);
        }

        // Disposed outside the lock; the removal above means no other path cancels or disposes
        // this source any more.
        pending.Dispose();
        return true;
    }

    /// <summary>
    /// A name under a driver not taken by another of its lines, numbered from 2 when the desired one is taken.
    /// </summary>
    private static string UniqueSerialLineName(DriverGroupNode driver, string desired)
    {
        // An empty or blank desired name falls back to a fixed base; e.g. with "Line" and "Line 2"
        // taken, "Line" gives "Line 3".
        var baseName = string.IsNullOrWhiteSpace(desired) ? "New line" : desired.Trim();
        var taken = driver.SerialLines.Select(line => line.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(baseName))
            return baseName;

        var number = 2;
        while (true)
        {
            var candidate = $"{baseName} {number}";
            if (!taken.Contains(candidate))
                return candidate;

            number++;
        }
    }

    /// <summary>
    /// The first COM port that none of the given lines carries.
    /// </summary>
    private static string UniqueSerialPort(IEnumerable<SerialLineNode> lines)
    {
        // Ports compare trimmed and case-insensitive, so " com1" counts as COM1; with COM1 and
        // COM3 taken this gives COM2.
        var taken = lines.Select(line => line.SerialPort.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var number = 1;
        while (true)
        {
            var candidate = $"COM{number}";
            if (!taken.Contains(candidate))
                return candidate;

            number++;
        }
    }

    /// <summary>
    /// Writes a device at once if a save for it is waiting out its delay; without one there is nothing to write.
    /// </summary>
    public Task<bool> FlushPendingDeviceSaveAsync(DeviceNode device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // With nothing pending the device counts as written and true is returned without a write.
        if (!HasPendingSave(device.Id))
            return Task.FromResult(true);

        CancelPendingSave(device.Id);
        return PersistDeviceAsync(device);
    }

    /// <summary>
    /// Adds the tags an SNMP scan offered to a device, those not yet on it, under free names, and saves the device.
    /// </summary>
    /// <param name="device">The SNMP device that takes the tags.</param>
    /// <param name="offered">The tags the scan found.</param>
    /// <returns>The channels added, or <see langword="null"/> when the device is not valid or the save failed.</returns>
    public async Task<IReadOnlyList<ChannelNode>?> AddDiscoveredSnmpTagsAsync(DeviceNode device, IReadOnlyList<Tag> offered)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(offered);
        if (device.Kind != DriverKind.Snmp)
            throw new ArgumentException("Only an SNMP device takes the points its scan found.", nameof(device));
        if (!device.IsValid)
            return null;

        IReadOnlyList<ChannelNode> added;
        using (_treeGate.EnterScope())
        {
            var taken = MatterDevicePoints.TakenNames(device.Channels);
            // Names already on the device are reserved, so each new tag gets a name that no
            // channel or earlier new tag holds.
            var fresh = SnmpDevicePoints.NotYetOn(offered, device.Channels).Select(tag => new Tag(tag)
            {
                DeviceId = device.Id,
                Name = MatterDevicePoints.FreeName(tag.Name, taken)
            }).ToList();
            if (fresh.Count == 0)
                return [];

            added = device.AddChannels(fresh);
            RebuildPollIndex();
        }
        if (await PersistDeviceAsync(device).ConfigureAwait(false))
            return added;

        using (_treeGate.EnterScope())
        {
            foreach (var channel in added)
                device.RemoveChannel(channel);

            RebuildPollIndex();
        }
        Raise();
        return null;
    }
}
