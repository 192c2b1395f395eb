using Admission;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Notifications;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Productivity;
using Lab.Desktop.Domain.Features.Process.Sessions;

namespace ProcessRuntime;

internal sealed partial class ProcessService : IProcessService, IRuntimeProcessLifecycle, IOccurrenceEpisodeReader, IOccurrenceWatcher, IAsyncDisposable
{
    private void ApplyStatusChanges(IReadOnlyList<DaqSession> sessions)
    {
        var pending = sessions
            .Where(DelegateCache.Instance.IsSessionLive)
            .GroupBy(DelegateCache.Instance.SelectSessionUnitId)
            .Select(group => DelegateCache.Instance.GetGroupKey(group))
            .Where(IsUnmapped)
            .ToList();
        // With no unmapped live unit there is nothing to chain, and the running pipeline is left
        // alone.
        if (pending.Count == 0) return;

        using (databaseRowsLock.EnterScope())
        {
            var previous = databaseRowsTask;
            // Each run is handed the task it replaces, so pipelines are chained rather than
            // overlapping. The swap happens under the lock so that two callers cannot both chain
            // onto the same predecessor.
            databaseRowsTask = Task.Run(() => RunPipeline(previous, pending));
        }
    }

    /// <summary>A unit whose last run is not yet recorded.</summary>
    private bool IsUnmapped(DaqSession session)
        => session.UnitId is Guid unitId && !lastRunSnapshots.ContainsKey(unitId);

    /// <summary>
    /// Rebuilds each unit's last-run record from its latest ended run, after the pipeline it
    /// replaces; a run whose file cannot be read keeps what the session itself holds.
    /// </summary>
    private async Task RunPipeline(Task previous, IReadOnlyList<DaqSession> pending)
    {
        try
        {
            await previous.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLog.For(LogSource.Process).Warning(ex, "An earlier last-run rebuild did not complete");
        }

        foreach (var session in pending)
        {
            RunSnapshot? record = null;
            try
            {
                await using var store = await daqStoreFactory.OpenAsync(session.DatabaseFileName, CancellationToken.None)
                    .ConfigureAwait(false);
                record = await LoadRunRecordAsync(store, session.Id).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AppLog.For(LogSource.Process).Warning(ex, "Run {Run} could not be opened to rebuild its unit's last-run record", session.Id);
            }

            CaptureLastRun(session, null, session.State, session.Verdict, record);
        }
    }

    /// <summary>A Logic action command of the trigger.</summary>
    private static bool IsTriggerCommand((ProcessAction Action, ProcessActionCommand Command) entry, ProcessActionTrigger trigger)
        => entry.Command.Kind == ProcessActionKind.LogicAction && entry.Command.Trigger == trigger;

    /// <summary>Without a verdict every action passes; with one, the action's filter decides.</summary>
    private static bool PassesVerdictFilter(ProcessActionEntry action, RunVerdict? verdict)
        => verdict is not { } judged || MatchesVerdictFilter(action.VerdictFilter, judged);

    /// <summary>An error key of the unit.</summary>
    private static bool IsMissingKey((Guid, Guid) key, Guid unitId) => key.Item2 == unitId;

    private string? FindProcedureName(Guid procedureId)
    {
        foreach (var model in processModels)
        {
            // The first model holding the procedure wins; null means no model has it.
            var procedure = model.Procedures.FirstOrDefault(candidate => candidate.Id == procedureId);
            if (procedure is not null) return procedure.Name;
        }
        return null;
    }

    #region Firing actions

    /// <summary>Completes once the actions last dispatched for the session's trigger have run.</summary>
    internal Task WaitForTriggerAsync(Guid sessionId, ProcessActionTrigger trigger, CancellationToken cancellationToken = default)
    {
        // With no action running for this pair there is nothing to wait on, and the call completes
        // at once.
        if (!actionTasks.TryGetValue((sessionId, trigger), out var task)) return Task.CompletedTask;
        // Cancellation ends only the wait; the actions keep running.
        return task.WaitAsync(cancellationToken);
    }

    private static TriggerContext BuildTriggerContext(ProcessModel model, Procedure procedure, Unit unit, ProcessActionTrigger trigger)
    {
        var actions = new List<ProcessActionEntry>();
        actions.AddRange(model.CommandsFor(procedure)
            .Where(entry => IsTriggerCommand(entry, trigger))
            .Select(pair => DelegateCache.Instance.AutomationId(pair)));
        return new TriggerContext(trigger, unit.Name, new ListReadOnlyWrapper<ProcessActionEntry>(actions));
    }

    /// <summary>
    /// Starts the actions that pass the verdict filter and remembers the running task per session and trigger
    /// until it has finished.
    /// </summary>
    private void DispatchActions(DaqSession session, TriggerContext context, RunVerdict? verdict)
    {
        var actions = context.Actions.Where(action => PassesVerdictFilter(action, verdict)).ToList();
        // When no action passes the filter, no task is stored, so a waiter for this trigger
        // returns at once.
        if (actions.Count == 0) return;

        var key = (session.Id, context.Trigger);
        var task = RunActionsAsync(session.Name, context, actions);
        actionTasks[key] = task;
        // Only the task stored by this dispatch is removed, so a newer one for the same key stays.
        task.ContinueWith(_ => actionTasks.TryRemove(new KeyValuePair<(Guid, ProcessActionTrigger), Task>(key, task)),
            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    #endregion Firing actions
    #region Monitor faults

    private void ReportMonitorFault(string monitorName, string detail, NotificationSeverity severity, Exception exception)
    {
        var notification = new Notification
        {
            Severity = severity,
            Title = monitorName,
            Message = localizer["Monitor_FaultCard", detail]
        };
        // Only one fault card is kept per monitor. While it stays undismissed, later faults are
        // neither logged nor shown, so a retrying monitor does not flood the log or the
        // notifications.
        if (!aliasIds.TryAdd(monitorName, notification.Id)) return;

        AppLog.For(LogSource.Process).Error(exception, "{Monitor} could not complete a pass; it will retry", monitorName);
        notificationService.Show(notification);
    }

    private void ReportMonitorRecovered(string monitorName)
    {
        // Only a monitor that raised a card logs recovery, so passes that keep succeeding stay
        // silent.
        if (!aliasIds.TryRemove(monitorName, out var notificationId)) return;

        AppLog.For(LogSource.Process).Information("{Monitor} completed a pass again", monitorName);
        notificationService.Dismiss(notificationId);
    }

    #endregion Monitor faults
    #region Evaluation-failure surfacing

    /// <summary>
    /// The evaluation failures currently held for the occurrence, one per unit it failed to
    /// evaluate on. A fresh list — subscribers may keep it.
    /// </summary>
    public IReadOnlyList<OccurrenceEvaluationDiagnostic> GetDiagnostics(Guid occurrenceId)
    {
        var diagnostics = new List<OccurrenceEvaluationDiagnostic>();
        // Sorted case-insensitively by unit name, then by error text, so the order stays stable
        // from call to call.
        diagnostics.AddRange(occurrenceErrors
            .Where(pair => pair.Key.Item1 == occurrenceId)
            .Select(pair => DelegateCache.Instance.GetCurrentObservation(pair))
            .OrderBy(DelegateCache.Instance.GetUnitName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(DelegateCache.Instance.GetErrorText, StringComparer.OrdinalIgnoreCase));
        return new ListReadOnlyWrapper<OccurrenceEvaluationDiagnostic>(diagnostics);
    }

    /// <summary>
    /// Records the pair's evaluation error — or clears the pair on <c>null</c> — and logs it once per change
    /// rather than once per sweep.
    /// </summary>
    private void RecordOccurrenceError(OccurrenceDefinition occurrence, Unit unit, OccurrenceConditionError? error)
    {
        var key = (occurrence.Id, unit.Id);
        if (error is null)
        {
            occurrenceErrors.TryRemove(key, out _);
            return;
        }

        var fresh = new EvaluationFailure(occurrence.Name, unit.Name, error);
        // Retries until this thread's add or update wins against a concurrent writer. A first
        // error or a changed error is logged exactly once.
        while (true)
        {
            if (!occurrenceErrors.TryGetValue(key, out var retained))
            {
                if (occurrenceErrors.TryAdd(key, fresh)) { LogOccurrenceError(fresh); return; }
                // Another thread added the key first, so the loop re-reads it instead of
                // overwriting it.
                continue;
            }
            if (retained.Error == error)
            {
                // Re-storing the same error swaps in the newer names without logging, so a
                // repeated sweep logs nothing. If another thread changed the entry in between, the
                // loop runs again.
                if (retained != fresh && !occurrenceErrors.TryUpdate(key, fresh, retained)) continue;
                return;
            }
            if (occurrenceErrors.TryUpdate(key, fresh, retained)) break;
        }
        LogOccurrenceError(fresh);
    }

    private void RemoveOccurrenceError(Guid occurrenceId, Guid unitId)
    {
        occurrenceErrors.TryRemove((occurrenceId, unitId), out _);
    }

    private void ClearUnitOccurrenceErrors(Guid unitId)
    {
        // Every key whose IsMissingKey check passes for the unit is removed. Removal while
        // enumerating the keys is tolerated by the concurrent dictionary.
        foreach (var key in occurrenceErrors.Keys.Where(candidate => IsMissingKey(candidate, unitId)))
            occurrenceErrors.TryRemove(key, out _);
    }

    private static void LogOccurrenceError(EvaluationFailure failure)
    {
        AppLog.For(LogSource.Process).Error(
            "Occurrence '{Occurrence}' could not be evaluated on '{Unit}': {Error}",
            failure.OccurrenceName, failure.UnitName, failure.Error.ToString());
    }

    #endregion Evaluation-failure surfacing
    #region Occurrence sweep

    /// <summary>The number of completed watcher passes, read without taking any lock.</summary>
    public long CompletedOccurrenceWatcherSweeps => Interlocked.Read(ref lastRunTicks);

    /// <summary>Raised once per completed occurrence-watcher pass.</summary>
    public event EventHandler? OccurrenceWatcherSweepCompleted;

    /// <summary>Makes one completed pass observable and tells its observers.</summary>
    private void RaiseSweepCompleted()
    {
        // The count is raised before observers run, so a handler already sees this pass as
        // completed.
        Interlocked.Increment(ref lastRunTicks);
        var observers = OccurrenceWatcherSweepCompleted;
        if (observers is null) return;

        // Each handler is called separately, so one that throws does not stop the rest from being
        // notified.
        foreach (EventHandler handler in observers.GetInvocationList())
        {
            try { handler(this, EventArgs.Empty); }
            catch (Exception exception)
            {
                AppLog.For(LogSource.Process).Warning(exception,
                    "An occurrence-watcher sweep observer failed; notifying the remaining observers");
            }
        }
    }

    private static DateTimeOffset LatestActivity(DateTimeOffset since, IEnumerable<DateTimeOffset> timestamps,
        IReadOnlyList<OccurrenceObservationSnapshot> observations)
    {
        // The result is never earlier than since. With no timestamps and no active observation,
        // since itself is returned.
        var latest = since;
        foreach (var timestamp in timestamps)
        {
            if (timestamp > latest) latest = timestamp;
        }
        foreach (var observation in observations)
        {
            // Observations that are not active carry no time and are skipped.
            if (observation.ActiveSince is { } activeSince && activeSince > latest) latest = activeSince;
        }
        return latest;
    }

    #endregion Occurrence sweep
    #region Unit productivity snapshots

    /// <summary>Raised with the unit's id whenever its productivity snapshot changed.</summary>
    public event EventHandler<Guid>? ProductivityChanged
    {
        add => productivityObservers += value;
        remove => productivityObservers -= value;
    }

    /// <summary>
    /// Returns the unit's cached productivity snapshot, rebuilding it from the cached rows once it has expired.
    /// </summary>
    public UnitProductivitySnapshot GetProductivitySnapshot(Guid unitId, ProductivityPeriod period)
    {
        var now = timeProvider.GetUtcNow();
        UnitProductivitySnapshot snapshot;
        var notifyProductivityChanged = false;
        lock (snapshotLock)
        {
            // Hot path intentionally reads only the cached value and never recalculates from the database.
            if (!snapshotCache.TryGetValue(unitId, out var retained))
                return UnitProductivitySnapshot.Unavailable(unitId, period);

            // A snapshot is rebuilt only when it has expired and is not waiting on a reload. It is
            // rebuilt from the rows already cached, and is kept as it is if the unit no longer
            // maps to a model.
            if (!retained.RequiresReload && retained.NextExpirationAt <= now
                && FindModelForUnit(unitId) is (var processModel, var unit))
            {
                retained = BuildUnitCacheEntry(processModel, unit, retained.Rows, now);
                snapshotCache[unitId] = retained;
                notifyProductivityChanged = true;
            }

            // Any period other than Today is served the rolling snapshot.
            snapshot = period == ProductivityPeriod.Today ? retained.Today : retained.Rolling;
        }
        // Observers are told outside the lock, so a handler that reads a snapshot again does not
        // run while the lock is held.
        if (notifyProductivityChanged) NotifyProductivityChanged(unitId);
        return snapshot;
    }

    public Task RefreshProductivitySnapshotsAsync(CancellationToken cancellationToken = default)
    {
        return ReleaseUnitsAsync(cancellationToken);
    }

    #endregion Unit productivity snapshots
}
