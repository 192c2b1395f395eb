/*
 * Tears down the process runtime in a fixed order. It stops the interlock and automation monitors,
 * the shutdown step and the poll loop, then waits for outstanding database and session work. Next
 * it marks the service disposed under stateLock and waits for each active run's completion. It
 * then releases pending seats, runs the pump once more, stops each acquisition pipeline, suspends
 * evaluators and disposes run stores, logging per-run failures instead of aborting. Finally it
 * clears the shared collections, releasing rename leases and source locks after leaving the locks
 * that guard them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Admission;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;

namespace ProcessRuntime {

    internal sealed partial class ProcessService : IProcessService, IRuntimeProcessLifecycle, global::Lab.Desktop.Application.Services.Process.IOccurrenceEpisodeReader, IOccurrenceWatcher, IAsyncDisposable
    {

        #region Lebenszyklus

        /// <summary>
        /// Exceptions from the monitor stops, ShutdownAsync, the database and session tasks, seat
        /// release or the pump are not caught here, so they end the method and skip all later
        /// cleanup; only the per-run steps further down are guarded.
        /// </summary>
        private async Task RunShutdown()
        {
            await StopInterlockMonitorAsync().ConfigureAwait(false);
            await StopAutomationMonitorAsync().ConfigureAwait(false);
            await ShutdownAsync().ConfigureAwait(false);
            if (pollCancellation != null)
            {
                // Cancellation comes before awaiting pollTask so the loop can see the token; the
                // resulting OperationCanceledException is expected and swallowed, while any other
                // fault propagates.
                await pollCancellation.CancelAsync();
                if (pollTask != null)
                {
                    try { await pollTask.ConfigureAwait(false); }
                    catch (OperationCanceledException) { }
                }
                // Nulling the fields makes a later call skip this block instead of touching a
                // disposed token source.
                pollCancellation.Dispose();
                pollCancellation = null;
                pollTask = null;
            }

            await GetDatabaseRowsTask().ConfigureAwait(false);

            var backgroundWork = GetActiveSessionTasksLocked();
            if (backgroundWork.Length > 0)
            {
                // WhenAll faults if any session task faulted, and that exception is not caught
                // here.
                await Task.WhenAll(backgroundWork).ConfigureAwait(false);
            }

            ActiveRun[] detached;
            lock (stateLock)
            {
                // Setting isDisposed and taking the snapshot of handles in one lock gives a single
                // consistent set of runs to wait on.
                isDisposed = true;
                detached = activeSessionHandles.Values.ToArray();
            }
            if (detached.Length > 0)
            {
                // A failure in one or more finalizers produces a single warning, and shutdown
                // continues.
                try { await Task.WhenAll(detached.Select(run => run.Completion.Value)).ConfigureAwait(false); }
                catch (Exception error)
                {
                    global::Lab.Desktop.Application.Diagnostics.AppLog.For(global::Lab.Desktop.Domain.Components.Communication.Primitives.LogSource.App)
                        .Warning(error, "One or more run finalizers failed while Process was stopping");
                }
            }

            foreach (var runId in pendingRuns.Keys.ToList())
            {
                // TryRemove skips a seat that another thread took after the key snapshot, so each
                // seat is released at most once here.
                if (!pendingRuns.TryRemove(runId, out var seat)) continue;
                await seat.ReleaseAsync().ConfigureAwait(false);
            }

            await RunPumpAsync().ConfigureAwait(false);

            List<Guid> runIds;
            lock (stateLock)
            {
                // Distinct stops each run once even if it appears in several sources, e.g. a run
                // with a store, a recorder and a running worker session gets one
                // StopAcquisitionAsync call.
                runIds = acquisitionStores.Keys
                    .Concat(recorders.Keys)
                    .Concat(dataAcquisitionWorker.RunningSessionIds)
                    .Distinct()
                    .ToList();
            }

            foreach (var runId in runIds)
            {
                try { await StopAcquisitionAsync(runId).ConfigureAwait(false); }
                catch (Exception error)
                {
                    global::Lab.Desktop.Application.Diagnostics.AppLog.For(global::Lab.Desktop.Domain.Components.Communication.Primitives.LogSource.App)
                        .Error(error, "Run {Run} could not close its acquisition pipeline while Process was stopping", runId);
                }
            }

            foreach (var (runId, _) in evaluationEntries.ToArray())
            {
                // Removing the entry before suspending means a failed suspend is logged but the
                // evaluator is still dropped.
                if (!evaluationEntries.TryRemove(runId, out var evaluator)) continue;
                try { await evaluator.SuspendAsync(CancellationToken.None).ConfigureAwait(false); }
                catch (Exception error)
                {
                    global::Lab.Desktop.Application.Diagnostics.AppLog.For(global::Lab.Desktop.Domain.Components.Communication.Primitives.LogSource.App)
                        .Error(error, "Run {Run} could not suspend its evaluation while Process was stopping", runId);
                }
            }

            foreach (var (runId, _) in acquisitionStores.ToArray())
            {
                if (!acquisitionStores.TryRemove(runId, out var store)) continue;
                try { await store.DisposeAsync().ConfigureAwait(false); }
                catch (Exception error)
                {
                    global::Lab.Desktop.Application.Diagnostics.AppLog.For(global::Lab.Desktop.Domain.Components.Communication.Primitives.LogSource.App)
                        .Error(error, "Run {Run} could not close its run file while Process was stopping", runId);
                }
            }

            activeRuns.Clear();
            sessions.Clear();
            flaggedUnits.Clear();
            recorders.Clear();
            evaluationEvidence.Clear();
            frozenMetadata.Clear();

            List<DeferredAction> leases;
            lock (stateLock)
            {
                unitToSession.Clear();
                // Leases are gathered inside the lock and released after it, so Release never runs
                // while stateLock is held; OfType drops null leases.
                leases = renameLeases.Values
                    .Select(lease => lease.EngineeringLease)
                    .OfType<DeferredAction>()
                    .ToList();
                renameLeases.Clear();
                activeSessionHandles.Clear();
            }
            foreach (var lease in leases)
            {
                lease.Release();
            }

            lock (actionGates)
            {
                actionGates.Clear();
                trackedOccurrenceKeys.Clear();
                observationReasons.Clear();
                lastSettings.Clear();
                nextCounterValues.Clear();
            }

            List<Guid> materialized;
            lock (metadataSync)
            {
                // Unit ids are copied under metadataSync and released outside it, for the same
                // reason as the leases.
                materialized = materializations.Keys.ToList();
                materializations.Clear();
            }
            foreach (var unitId in materialized)
            {
                sourceLockRegistry.Release(unitId);
            }
            // An empty array leaves no interlock write blocks in the registry.
            sourceLockRegistry.ReplaceInterlockBlocks(Array.Empty<SourceWriteBlock>());
        }

        private async Task ReleaseUnitAsync(Guid unitId)
        {
            // GetOrAdd reuses a startup task already present for the unit or creates one. The
            // finally block removes the entry only if it is still this same instance, so a newer
            // task added concurrently survives. A failed task is removed too, so the next call
            // builds a fresh one.
            var pending = lazyTasks.GetOrAdd(unitId, CreateStartupTask);
            try
            {
                await pending.Value.ConfigureAwait(false);
            }
            finally
            {
                if (lazyTasks.TryGetValue(unitId, out var current) && ReferenceEquals(current, pending))
                {
                    lazyTasks.TryRemove(unitId, out _);
                }
            }
        }

        private async Task StopAcquisitionAsync(Guid runId)
        {
            try
            {
                await dataAcquisitionWorker.StopAsync(runId).ConfigureAwait(false);
            }
            finally
            {
                // The finally block still removes and awaits the recorder when the worker stop
                // throws; the worker's exception is rethrown after that wait.
                if (recorders.TryRemove(runId, out var recorder))
                {
                    await recorder.WaitForCompletionAsync(CancellationToken.None).ConfigureAwait(false);
                }
            }
        }

        private async Task StopInterlockMonitorAsync()
        {
            // Returns at once when the monitor was never started or was already stopped.
            if (interlockMonitorCancellation == null) return;

            await interlockMonitorCancellation.CancelAsync();
            if (interlockMonitorTask != null)
            {
                try { await interlockMonitorTask; }
                catch (OperationCanceledException) { }
            }
            interlockMonitorCancellation.Dispose();
            interlockMonitorCancellation = null;
            interlockMonitorTask = null;
        }

        #endregion
    }
}
