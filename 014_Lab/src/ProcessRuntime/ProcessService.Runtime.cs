/*
 * Runs the per-unit productivity pipeline and the background loops around it. Pending run records
 * are moved into a unit's lane and saved in batches, and then the unit's cached figures are
 * rebuilt from the productivity projection. A one-second loop also rebuilds or reloads cache
 * entries once they expire. The same file holds the monitor tick loop, the Logic actions fired for
 * process actions, and the start-of-run label and report steps. The snapshotLock guards
 * productivityRecords, snapshotCache and each lane's Queued set, and every read or change of them
 * here happens under it; saves, reloads and awaits run outside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Notifications;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Repository;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Microsoft.Extensions.DependencyInjection;

namespace ProcessRuntime;

internal sealed partial class ProcessService
{
    /// <summary>A pending record of the unit whose run was not removed.</summary>
    private bool IsUnitOutsideSessions(RunProductivityRecord record, Guid unitId)
        => record.UnitId == unitId && !removedSessions.Contains(record.SessionId);

    /// <summary>
    /// Collects the unit's pending records and hands them to Enqueue, then waits on the task
    /// GetUnitDrainTask returns for the unit. With no pending record, it goes straight to a store
    /// reload instead.
    /// </summary>
    private async Task FlushUnitProductivityAsync(Guid unitId, CancellationToken cancellationToken)
    {
        RunProductivityRecord[] pending;
        // The records are copied to an array inside the lock, so Enqueue and the await run without
        // holding it.
        lock (snapshotLock)
        {
            pending = productivityRecords.Values
                .Where(record => IsUnitOutsideSessions(record, unitId))
                .ToArray();
        }

        if (pending.Length == 0)
        {
            // Nothing is queued for the unit, so its figures are read back from the store
            await RefreshUnitAsync(unitId, cancellationToken).ConfigureAwait(false);
            return;
        }

        foreach (RunProductivityRecord record in pending)
        {
            Enqueue(record);
        }

        await GetUnitDrainTask(unitId).ConfigureAwait(false);
    }

    /// <summary>
    /// Each entry is handled on its own: a missing Logic id, an unknown action, a failed result and
    /// a thrown exception are all logged, and the loop goes on to the next entry.
    /// </summary>
    private async Task RunActionsAsync(string runLabel, TriggerContext context, IReadOnlyList<ProcessActionEntry> actions)
    {
        foreach (ProcessActionEntry action in actions)
        {
            if (action.LogicActionId is not Guid actionId)
            {
                AppLog.For(LogSource.Process).Warning(
                    "Action {Group} names no Logic action; run {Run} fired nothing for it at {Trigger}",
                    action.GroupName, runLabel, context.Trigger);
                continue;
            }

            // A null result means no Logic action with this id is registered any more.
            ActionDefinition logicAction = ((ILogicActionRegistry)logicRuntime).ResolveActionById(actionId);
            if (logicAction is null)
            {
                AppLog.For(LogSource.Process).Warning(
                    "The Logic action {ActionId} that action {Group} names no longer exists; run {Run} skipped it at {Trigger}",
                    actionId, action.GroupName, runLabel, context.Trigger);
                continue;
            }

            string origin = "Process · " + context.UnitName + " · " + action.GroupName;
            // This is the run time from before the call, kept for the comparison after it.
            DateTimeOffset? previousRunAt = logicAction.LastRunAt;
            try
            {
                // The run gets CancellationToken.None, because this method takes no token and an
                // action once started is not cut short.
                ActionRunResult result = await ((ILogicActionRegistry)logicRuntime)
                    .RunActionAsync(logicAction, origin, CancellationToken.None)
                    .ConfigureAwait(false);
                // A failure that still moved the last run time was already reported by the action itself
                if (!result.Success && logicAction.LastRunAt == previousRunAt)
                {
                    AppLog.For(LogSource.Process).Warning(
                        "Run {Run} could not run the Logic action {Action} for action {Group} at {Trigger}: {Reason}",
                        runLabel, logicAction.Name, action.GroupName, context.Trigger, result.Error);
                }
            }
            catch (Exception ex)
            {
                AppLog.For(LogSource.Process).Warning(
                    ex,
                    "Run {Run} could not run the Logic action {Action} for action {Group} at {Trigger}",
                    runLabel, logicAction.Name, action.GroupName, context.Trigger);
            }
        }
    }

    /// <summary>
    /// PeriodicTimer first fires one interval after the loop starts, not at once. Each successful
    /// tick reports the monitor as recovered. A tick that throws while no cancellation is pending
    /// is reported as a fault, and the loop keeps going.
    /// </summary>
    private async Task RunMonitorPassAsync(
        string monitorName,
        string source,
        NotificationSeverity severity,
        TimeSpan interval,
        Func<CancellationToken, Task> tick,
        CancellationToken cancellationToken)
    {
        try
        {
            try
            {
                using PeriodicTimer timer = new(interval);
                // On cancellation the wait throws OperationCanceledException, and the outer catch
                // ends the loop quietly.
                while (await timer.WaitForNextTickAsync(cancellationToken))
                {
                    try
                    {
                        await tick(cancellationToken);
                        ReportMonitorRecovered(monitorName);
                    }
                    catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                    {
                        // If cancellation was already requested, the filter lets the exception
                        // pass outward. An OperationCanceledException is then swallowed, and any
                        // other type is logged as an unexpected stop.
                        ReportMonitorFault(monitorName, source, severity, ex);
                    }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                AppLog.For(LogSource.Process).Error(ex, "{Monitor} stopped unexpectedly", monitorName);
            }
        }
        finally
        {
            // Recovery is reported on every exit, so a stopped monitor does not keep showing its
            // last fault.
            ReportMonitorRecovered(monitorName);
        }
    }

    /// <summary>
    /// The timer follows timeProvider rather than the system clock. Each second, the keys of
    /// entries that ExpiredEntryFilter.IsExpired accepts for the current time are gathered under
    /// the lock.
    /// </summary>
    private async Task RunProductivityRefreshLoopAsync(CancellationToken cancellationToken)
    {
        using PeriodicTimer timer = new(TimeSpan.FromSeconds(1), timeProvider);
        while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
        {
            DateTimeOffset now = timeProvider.GetUtcNow();
            Guid[] unitIds;
            lock (snapshotLock)
            {
                unitIds = snapshotCache
                    .Where(new ExpiredEntryFilter { Cutoff = now }.IsExpired)
                    .Select(entry => entry.Key)
                    .ToArray();
            }

            foreach (Guid unitId in unitIds)
            {
                bool requiresReload;
                lock (snapshotLock)
                {
                    // The entry is read again under the lock, because it may have changed since
                    // the keys were gathered. A missing entry gives false, so it goes to
                    // RefreshUnitCache.
                    requiresReload = snapshotCache.TryGetValue(unitId, out var cached) && cached.RequiresReload;
                }

                if (requiresReload)
                {
                    await RefreshUnitAsync(unitId, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    RefreshUnitCache(unitId, now);
                }
            }
        }
    }

    /// <summary>
    /// Repeats one pass until the lane stays empty: take and clear all queued records, save them,
    /// and reload the unit once no new record has arrived. On every exit, Running is cleared and
    /// Drained is completed, so anyone awaiting the lane is released.
    /// </summary>
    private async Task DrainUnitAsync(Guid unitId, ProductivityContext lane)
    {
        bool needsRetry = false;
        bool finished = false;
        try
        {
            try
            {
                while (true)
                {
                    RunProductivityRecord[] batch;
                    lock (snapshotLock)
                    {
                        batch = lane.Queued.Values.ToArray();
                        lane.Queued.Clear();
                    }

                    // An empty batch skips the save; a save that returns false ends the drain with
                    // needsRetry set.
                    if (batch.Length != 0 && !await SaveUnitRecordsAsync(unitId, batch).ConfigureAwait(false))
                    {
                        needsRetry = true;
                        return;
                    }

                    lock (snapshotLock)
                    {
                        if (lane.Queued.Count > 0)
                        {
                            // Records that arrived during the save go back to the top, and the
                            // reload is put off until the queue is empty.
                            continue;
                        }
                    }

                    // The reload's result is ignored, because RefreshUnitAsync marks the unit
                    // unavailable itself when it fails.
                    await RefreshUnitAsync(unitId, CancellationToken.None).ConfigureAwait(false);

                    // A record queued during the reload starts another pass instead of being left behind
                    lock (snapshotLock)
                    {
                        if (lane.Queued.Count == 0)
                        {
                            // Running is cleared in the same lock as the empty check. Code that
                            // also takes snapshotLock therefore cannot add a record between the
                            // check and the flag change.
                            lane.Running = false;
                            lane.Drained.TrySetResult(true);
                            finished = true;
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                needsRetry = true;
                SetUnavailableProductivity(unitId);
                AppLog.For(LogSource.Process).Warning(ex, "Productivity projection worker for Unit {UnitId} will retry", unitId);
            }
        }
        finally
        {
            // This covers the early return after a failed save and the exception path.
            // TrySetResult does not throw if Drained was already completed.
            if (!finished)
            {
                lock (snapshotLock)
                {
                    lane.Running = false;
                    lane.Drained.TrySetResult(true);
                }
            }

            if (needsRetry)
            {
                SetUnavailableProductivity(unitId);
            }
        }
    }

    /// <summary>
    /// Runs the Start label actions, then queues the Start reports; a failure in either is logged
    /// and the run carries on. actionsCompleted is set in the finally, so anything awaiting it is
    /// released even if queuing the reports throws.
    /// </summary>
    private async Task CompleteStartAsync(ProcedureContext definition, DaqSession session, TaskCompletionSource<bool> actionsCompleted)
    {
        try
        {
            // The acquisition store is passed only when one is registered for this session's id,
            // otherwise null.
            await labelService.RunProcessActionsAsync(
                    definition.Model,
                    definition.Procedure,
                    definition.Unit,
                    session,
                    ProcessActionTrigger.Start,
                    acquisitionStores.TryGetValue(session.Id, out IDaqAcquisitionStore? store) ? store : null,
                    CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLog.For(LogSource.Process).Warning(ex, "Start label actions failed for run {Run}; run execution continues", session.Name);
        }

        try
        {
            try
            {
                await QueueStartReportsAsync(definition, session).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AppLog.For(LogSource.Process).Warning(ex, "Start report actions failed for run {Run}; run execution continues", session.Name);
            }
        }
        finally
        {
            actionsCompleted.TrySetResult(true);
        }
    }

    /// <summary>
    /// Reads the unit's completed rows back from the productivity projection and rebuilds its
    /// cached figures. False when the read failed; the unit then shows unavailable figures that
    /// expire soon, so a later pass reads it again.
    /// </summary>
    private async Task<bool> RefreshUnitAsync(Guid unitId, CancellationToken cancellationToken)
    {
        // When no model and unit match the id, the unit's figures are dropped. This counts as
        // success, since nothing failed to read.
        if (FindModelForUnit(unitId) is not (var model, var unit))
        {
            RemoveProductivity(unitId);
            return true;
        }

        DateTimeOffset now = timeProvider.GetUtcNow();
        // The read covers both periods: the rolling window and the local day, whichever starts
        // earlier.
        DateTimeOffset windowStart = SubtractWindow(now, GetProductivityWindow(model, unit));
        DateTimeOffset dayStart = StartOfLocalDay(now);
        // Example: with windowStart at 22:00 the previous day and dayStart at 00:00 today, from is
        // 22:00 the previous day; with windowStart at 03:00 today, from is 00:00 today.
        DateTimeOffset from = windowStart < dayStart ? windowStart : dayStart;
        try
        {
            IReadOnlyList<ProductivityProjectionRow> rows;
            // A fresh scope is used for each read, and the repository is disposed asynchronously
            // when the block ends.
            await using (AsyncServiceScope scope = scopeFactory.CreateAsyncScope())
            {
                rows = await scope.ServiceProvider.GetRequiredService<IProductivityProjectionRepository>()
                    .QueryAsync(unitId, from, now.AddTicks(1), cancellationToken)
                    .ConfigureAwait(false);
            }

            lock (snapshotLock)
                snapshotCache[unitId] = BuildUnitCacheEntry(model, unit, rows, now);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            AppLog.For(LogSource.Process).Warning(ex, "Productivity of Unit {UnitId} could not be read back; it shows as unavailable until the next read", unitId);
            SetUnavailableProductivity(unitId);
            return false;
        }

        // Listeners are notified only after the cache entry was rebuilt, not on removal or
        // failure.
        NotifyProductivityChanged(unitId);
        return true;
    }
}
