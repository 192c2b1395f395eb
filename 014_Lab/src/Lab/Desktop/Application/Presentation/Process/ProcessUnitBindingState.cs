/*
 * Keeps the binding editor rows for one or more units of a process model, one row per ordered
 * channel per unit. While the view is active, it polls the live bound value of every row every 500
 * ms. Track, RefreshIfCurrent and OnActivated rebuild rows under the shared lock, publish them as
 * one flat Rows list and restart polling; Untrack, OnDeactivated and Dispose stop it. Edits go
 * through TryApplyCurrentEdit, which changes a row only while the same selection generation,
 * model, unit, row and binding are still tracked. The model is then saved through the workspace
 * outside the lock. The selection generation invalidates edits captured earlier, and the monitor
 * generation retires an older polling loop.
 */
using Admission;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>The unit View's binding editor as observable state.</summary>
public sealed class ProcessUnitBindingState : ObservableState, IDisposable
{
    private readonly ProcessWorkspaceState _workspace;
    private readonly IProcessService _procedures;
    private readonly ICommunicationService _communication;
    private readonly IActionFeed _feed;
    private readonly ILocalizationService? _localization;
    private readonly IStringLocalizer<ProcessStrings> _text;
    private readonly IStringLocalizer<SharedStrings> _vocabulary;
    /// <summary>
    /// Guards the tracked model and units, Rows, both generation counters, the active and disposed
    /// flags and each row's CurrentDisplay; Raise and the workspace save are called outside it.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly List<TrackedUnit> _tracked = [];
    private ProcessModel? _trackedModel;
    private CancellationTokenSource? _monitorCts;
    private Task? _monitorLoop;
    /// <summary>
    /// Bumped whenever rows are rebuilt, retargeted or dropped, so an edit that read an older value
    /// is treated as stale.
    /// </summary>
    private long _selectionGeneration;
    /// <summary>
    /// Numbers each monitor loop; StopMonitorCore bumps it so a loop from an earlier start sees a
    /// mismatch and exits.
    /// </summary>
    private long _monitorGeneration;
    private bool _active;
    private bool _disposed;
    /// <summary>
    /// Set on the first monitor fault and never cleared, so one instance logs at most one warning
    /// however many reads fail.
    /// </summary>
    private bool _monitorFaultJournaled;

    /// <summary>The view's resolved rows; empty until <see
    /// cref="Track"/> targets a unit.</summary>
    public IReadOnlyList<BindingRow> Rows { get; private set; } = [];

    public ProcessUnitBindingState(
        ProcessWorkspaceState workspace,
        IProcessService procedures,
        ICommunicationService communication,
        IActionFeed feed,
        IStringLocalizer<ProcessStrings> text,
        IStringLocalizer<SharedStrings> vocabulary,
        ILocalizationService? localization = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(vocabulary);
        _workspace = workspace;
        _procedures = procedures;
        _communication = communication;
        _feed = feed;
        _text = text;
        _vocabulary = vocabulary;
        _localization = localization;
    }

    /// <summary>
    /// Finds the unit by reference; an untracked unit gives an empty list.
    /// </summary>
    public IReadOnlyList<BindingRow> RowsFor(Unit unit)
    {
        lock (_gate)
            return FindCore(unit)?.Rows ?? [];
    }

    public void Track(ProcessModel model, Unit unit)
    {
        ArgumentNullException.ThrowIfNull(unit);
        Track(model, [unit]);
    }

    public void Track(ProcessModel model, IReadOnlyList<Unit> units)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(units);
        lock (_gate)
        {
            ThrowIfDisposed();
            // Same model, same units in the same order and rows still matching the model's ordered
            // channels: no rebuild, no generation bump and no notification.
            if (TracksCurrentCore(model, units))
                return;
            // Invalidates edits begun against the old rows before they are replaced.
            _selectionGeneration++;
            StopMonitorCore();
            _trackedModel = model;
            RebuildCore(model, units);
            // Polling starts only if the view is active and at least one unit is tracked.
            StartMonitorCore();
        }
        // Raised after the lock is released, so handlers run without holding it.
        Raise();
    }

    public void Untrack()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            _selectionGeneration++;
            StopMonitorCore();
            _trackedModel = null;
            _tracked.Clear();
            Rows = [];
        }
        Raise();
    }

    public void OnActivated()
    {
        // Refreshed outside the lock and before the rebuild below.
        _workspace.RefreshBindingCatalogs();
        lock (_gate)
        {
            ThrowIfDisposed();
            // A second activation without a deactivation in between does nothing and raises no
            // notification.
            if (_active)
                return;
            _active = true;
            if (_trackedModel is { } model)
            {
                // Rebuilds the same units in their tracked order, so rows follow the model's
                // current ordered channels and each unit's current bindings.
                var units = _tracked.Select(entry => entry.Unit).ToArray();
                _selectionGeneration++;
                RebuildCore(model, units);
            }
            StartMonitorCore();
        }
        Raise();
    }

    public void OnDeactivated()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            // No notification here: rows stay as they were, only polling stops.
            _active = false;
            StopMonitorCore();
        }
    }

    public async Task<bool> SelectSourceAsync(
        ProcessModel model,
        Unit unit,
        BindingRow row,
        string sourceKey,
        IStationMutationBoundary? connection = null)
    {
        // A stale edit is reported to the action feed and returns false; a source the row refuses
        // returns false silently; nothing is saved in either case.
        if (!TryApplyCurrentEdit(
            model,
            unit,
            row,
            candidate => candidate.TrySelectSource(sourceKey),
            out var stale))
        {
            return stale ? RejectStaleEdit() : false;
        }
        // Saved outside the lock once the row has accepted the change; the optional connection is
        // handed on to the workspace.
        await _workspace.SaveModelAsync(model, connection);
        return true;
    }

    public async Task<bool> SetAliasAsync(
        ProcessModel model,
        Unit unit,
        BindingRow row,
        string? alias,
        IStationMutationBoundary? connection = null)
    {
        if (!TryApplyCurrentEdit(
            model,
            unit,
            row,
            candidate =>
            {
                // Any alias, null included, is accepted, so this edit fails only when stale.
                candidate.Alias = alias;
                return true;
            },
            out var stale))
        {
            return stale ? RejectStaleEdit() : false;
        }
        await _workspace.SaveModelAsync(model, connection);
        return true;
    }

    public async Task<bool> ClearRowAsync(
        ProcessModel model,
        Unit unit,
        BindingRow row,
        IStationMutationBoundary? connection = null)
    {
        if (!TryApplyCurrentEdit(
            model,
            unit,
            row,
            candidate =>
            {
                // Nothing to clear: the lambda returns false and the call below succeeds without
                // saving.
                if (candidate.Binding is null)
                    return false;
                candidate.TagKey = null;
                candidate.VariableKey = null;
                return true;
            },
            out var stale))
        {
            // Unlike the other edits, a refused change counts as success, because it only means
            // the row had no binding.
            return stale ? RejectStaleEdit() : true;
        }
        await _workspace.SaveModelAsync(model, connection);
        return true;
    }

    public void RefreshIfCurrent(ProcessModel model, Unit unit)
    {
        lock (_gate)
        {
            // Only a unit of the tracked model that the workspace still owns is refreshed;
            // anything else returns silently without a notification.
            if (_disposed
                || !ReferenceEquals(_trackedModel, model)
                || FindCore(unit) is not { } tracked
                || !_workspace.OwnsAggregate(model, unit))
            {
                return;
            }
            _selectionGeneration++;
            StopMonitorCore();
            // Only this unit's row objects are replaced; PublishRowsCore then rebuilds the flat
            // list, and the other units keep theirs.
            tracked.Rows = BuildRows(model, unit);
            PublishRowsCore();
            StartMonitorCore();
        }
        Raise();
    }

    private bool TracksCurrentCore(ProcessModel model, IReadOnlyList<Unit> units)
    {
        // Every comparison is by reference and by position: the same two units swapped, or a
        // channel inserted into the model, gives false and forces a rebuild.
        if (!ReferenceEquals(_trackedModel, model)
            || _tracked.Count != units.Count)
        {
            return false;
        }
        var channels = model.OrderedChannels;
        for (var unitIndex = 0; unitIndex < units.Count; unitIndex++)
        {
            var tracked = _tracked[unitIndex];
            if (!ReferenceEquals(tracked.Unit, units[unitIndex])
                || tracked.Rows.Count != channels.Count)
            {
                return false;
            }
            for (var channelIndex = 0; channelIndex < channels.Count; channelIndex++)
            {
                if (!ReferenceEquals(
                    tracked.Rows[channelIndex].Channel,
                    channels[channelIndex]))
                {
                    return false;
                }
            }
        }
        return true;
    }

    private void RebuildCore(ProcessModel model, IReadOnlyList<Unit> units)
    {
        // Replaces every tracked unit with fresh rows, in the order the units were given.
        _tracked.Clear();
        foreach (var unit in units)
        {
            _tracked.Add(new TrackedUnit(unit)
            {
                Rows = BuildRows(model, unit),
            });
        }
        PublishRowsCore();
    }

    private void PublishRowsCore()
    {
        // Concatenates each tracked unit's rows in tracking order into a new list, so a Rows value
        // already handed out is not altered by later rebuilds.
        var rows = new List<BindingRow>();
        rows.AddRange(_tracked.SelectMany(tracked => tracked.Rows));
        Rows = new ListReadOnlyWrapper<BindingRow>(rows);
    }

    private TrackedUnit? FindCore(Unit unit)
        => _tracked.FirstOrDefault(tracked => ReferenceEquals(tracked.Unit, unit));

    private IReadOnlyList<BindingRow> BuildRows(ProcessModel model, Unit unit)
    {
        var rows = new List<BindingRow>();
        // One row per channel in model order; e.g. three channels and a unit bound only to the
        // second give three rows, two with no existing binding.
        foreach (var channel in model.OrderedChannels)
        {
            // If a unit holds several bindings for one channel, the first is used.
            var existing = unit.Bindings.FirstOrDefault(candidate =>
                candidate.ChannelId == channel.Id);
            // The factory adds a binding to the unit only when the row calls it, and sources and
            // shared writers are read from the workspace on each call, not captured here.
            rows.Add(new BindingRow(
                channel,
                existing,
                () => CreateBinding(channel, unit.Id, unit.Bindings),
                _text,
                _vocabulary,
                ResolveTagType,
                () => _workspace.AvailableSources,
                row => _workspace.ComputeSharedWriters(row, unit),
                ResolveVariableType));
        }
        return rows;
    }

    private bool TryApplyCurrentEdit(
        ProcessModel model,
        Unit unit,
        BindingRow row,
        Func<BindingRow, bool> apply,
        out bool stale)
    {
        // Check, apply and re-check all run under one lock hold, so no rebuild or dispose can
        // interleave; the re-check reports stale if the edit left the row's binding outside the
        // unit's bindings.
        lock (_gate)
        {
            var generation = _selectionGeneration;
            if (!IsCurrentEditCore(model, unit, row, generation)
                || !_workspace.OwnsAggregate(model, unit))
            {
                // stale tells callers whether to report a configuration change (true) or just a
                // refused value (false).
                stale = true;
                return false;
            }
            if (!apply(row))
            {
                stale = false;
                return false;
            }
            stale = !IsCurrentEditCore(model, unit, row, generation)
                || !_workspace.OwnsAggregate(model, unit);
            return !stale;
        }
    }

    private bool IsCurrentEditCore(
        ProcessModel model,
        Unit unit,
        BindingRow row,
        long generation)
    {
        // Current means: not disposed, no rebuild since the generation was read, the model and
        // unit still tracked, the row one of that unit's rows and its channel still in the model.
        if (_disposed
            || _selectionGeneration != generation
            || !ReferenceEquals(_trackedModel, model)
            || FindCore(unit) is not { } tracked
            || !tracked.Rows.Any(candidate => ReferenceEquals(candidate, row))
            || !model.Channels.Any(channel => ReferenceEquals(channel, row.Channel)))
        {
            return false;
        }
        // A row with no binding yet passes; a bound row passes only if that binding object is
        // still in unit.Bindings.
        var binding = row.Binding;
        return binding is null || unit.Bindings.Any(candidate => ReferenceEquals(candidate, binding));
    }

    private bool RejectStaleEdit()
    {
        // Reports the localized configuration-changed message as an error, then raises a change
        // notification.
        _feed.Report(_text["Binding_ConfigurationChanged"], isError: true);
        Raise();
        return false;
    }

    private static ChannelBinding CreateBinding(
        ProcessChannel channel,
        Guid unitId,
        ICollection<ChannelBinding> owner)
    {
        // The new binding is keyed to the channel and unit and added to the unit's collection
        // before it is returned.
        ChannelBinding binding = new()
        {
            ChannelId = channel.Id,
            UnitId = unitId,
        };
        owner.Add(binding);
        return binding;
    }

    private OpcUaDataType? ResolveTagType(string? tagKey)
    {
        // Blank keys and keys the communication service does not resolve both give null.
        if (string.IsNullOrWhiteSpace(tagKey))
            return null;
        return _communication.ResolveTagByKey(tagKey)?.OpcUaType;
    }

    private ApplicationDataType? ResolveVariableType(string? variableKey)
    {
        // Matches the key ordinally against the workspace's variables; the first match wins, and a
        // blank or unmatched key gives null.
        if (!string.IsNullOrWhiteSpace(variableKey))
        {
            return _workspace.AvailableVariables
                .FirstOrDefault(variable => string.Equals(
                    variable.Key,
                    variableKey,
                    StringComparison.Ordinal))
                ?.OutputType;
        }
        return null;
    }

    private void StartMonitorCore()
    {
        // At most one loop: none while inactive, none with no tracked units, none while a loop is
        // already recorded.
        if (!_active || _tracked.Count == 0 || _monitorLoop is not null)
        {
            return;
        }
        var cts = new CancellationTokenSource();
        // The loop captures its own generation and token source; it disposes that source itself
        // when it ends.
        var generation = ++_monitorGeneration;
        _monitorCts = cts;
        _monitorLoop = Task.Run(() => MonitorAsync(generation, cts), CancellationToken.None);
    }

    private void StopMonitorCore()
    {
        // Cancels without waiting or disposing: the old loop owns its token source and exits on
        // the cancelled delay or the generation mismatch.
        _monitorGeneration++;
        _monitorCts?.Cancel();
        _monitorCts = null;
        _monitorLoop = null;
    }

    private async Task MonitorAsync(
        long generation,
        CancellationTokenSource cts)
    {
        try
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    var changedAny = false;
                    // With communication unavailable no reads happen, but the loop keeps its 500
                    // ms cadence.
                    if (_communication.IsAvailable)
                    {
                        BindingRow[] rows;
                        lock (_gate)
                        {
                            if (!IsCurrentMonitorCore(generation))
                                return;
                            // A snapshot of the flat rows, so the reads below run outside the
                            // lock.
                            rows = Rows.ToArray();
                        }
                        foreach (var row in rows)
                        {
                            // The read runs without the lock; the generation is checked again
                            // before its result is written.
                            var raw = _procedures.ReadBoundValue(row.Binding, row.DataType);
                            lock (_gate)
                            {
                                // Ends this pass; the check after the loop then ends the task.
                                if (!IsCurrentMonitorCore(generation))
                                    break;
                                var rendered = row.ReadingText(raw, localization: _localization);
                                if (!string.Equals(
                                    row.CurrentDisplay,
                                    rendered,
                                    StringComparison.Ordinal))
                                {
                                    row.CurrentDisplay = rendered;
                                    changedAny = true;
                                }
                            }
                        }
                    }
                    lock (_gate)
                    {
                        if (!IsCurrentMonitorCore(generation))
                            return;
                    }
                    // At most one notification per pass, and only when some display text changed.
                    if (changedAny)
                        Raise();
                }
                catch (Exception ex)
                {
                    // A failed pass is swallowed and retried after the delay; only the first fault
                    // is logged.
                    if (!_monitorFaultJournaled)
                    {
                        _monitorFaultJournaled = true;
                        AppLog.For(LogSource.App, "Unit bindings").Warning(
                            ex,
                            "A live read of the unit bindings failed; the monitor keeps running.");
                    }
                }
                try
                {
                    // Cancellation from StopMonitorCore or Dispose ends the loop here.
                    await Task.Delay(TimeSpan.FromMilliseconds(500), cts.Token)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }
        finally
        {
            // Runs whichever way the loop ends, so each token source is disposed exactly once, by
            // its own loop.
            cts.Dispose();
        }
    }

    private bool IsCurrentMonitorCore(long generation)
        => !_disposed && _active && _monitorGeneration == generation;

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(ProcessUnitBindingState));
    }

    public void Dispose()
    {
        // Calling it again does nothing; it drops all tracking and stops polling but, unlike
        // Untrack, raises no notification.
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            _active = false;
            _selectionGeneration++;
            StopMonitorCore();
            _trackedModel = null;
            _tracked.Clear();
            Rows = [];
        }
    }

    /// <summary>
    /// Pairs a tracked unit with its rows; RefreshIfCurrent replaces Rows as a whole.
    /// </summary>
    private sealed class TrackedUnit(Unit unit)
    {
        public Unit Unit { get; } = unit;
        public IReadOnlyList<BindingRow> Rows { get; set; } = [];
    }
}
