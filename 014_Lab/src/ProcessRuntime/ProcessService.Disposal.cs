/*
 * Tears down process runtime state: it deletes run sessions, discards an unmaterialized store,
 * stops and awaits a run, drains pending background tasks and disposes the service. Deleting a
 * session is refused while it holds an acquisition store, is active, has a rename lease or is
 * being materialized. Otherwise it waits for the session's unit to drain, then removes the runs,
 * the repository record, the database file and the export name reservation. The metadataSync,
 * pendingSync and stateLock locks guard the shared dictionaries and the task list that these
 * methods read and prune.
 */
using Admission;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Process;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ProcessRuntime;

internal sealed partial class ProcessService : IProcessService, IRuntimeProcessLifecycle, IOccurrenceEpisodeReader, IOccurrenceWatcher, IAsyncDisposable
{
    private async Task DeleteSessionCoreAsync(DaqSession session, CancellationToken cancellationToken)
    {
        if (acquisitionStores.ContainsKey(session.Id) || session.IsActive || HasActiveRenameLease(session.Id))
            throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.SessionDeleteRunHoldsLocks));

        // The materializations map is only checked under metadataSync, so it gets a separate check
        // from the unlocked guards above.
        lock (metadataSync)
        {
            if (materializations.ContainsKey(session.Id))
                throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.SessionDeleteRunHoldsLocks));
        }

        if (session.UnitId is { } drainingUnitId)
            await GetUnitDrainTask(drainingUnitId);

        // Cancellation is honoured only up to this point. Every later step passes
        // CancellationToken.None, so once runs start being removed the deletion is carried through
        // instead of stopping halfway.
        cancellationToken.ThrowIfCancellationRequested();
        RemoveSessionRuns(session.Id);

        // The drain and the run removal are repeated after the first pass. The session's UnitId is
        // read again, so the removal waits on the unit's current drain task.
        if (session.UnitId is { } remainingUnitId)
            await GetUnitDrainTask(remainingUnitId);

        RemoveSessionRuns(session.Id);

        await using (var scope = scopeFactory.CreateAsyncScope())
        {
            await scope.ServiceProvider
                .GetRequiredService<IDaqSessionRepository>()
                .DeleteAsync(session.Id, CancellationToken.None);
        }

        await daqStoreFactory.DeleteAsync(session.DatabaseFileName, CancellationToken.None);

        try
        {
            // A failure here is only logged, because the record and the database file are already
            // gone and cannot be restored.
            await exportNames.RemoveSessionUnlessItsDocumentsRemainAsync(session.Id, CancellationToken.None);
        }
        catch (Exception exception)
        {
            AppLog.For(LogSource.Process).Warning(exception, "Run {Run} was deleted but its export name reservation could not be released", session.Id);
        }

        if (session.UnitId is { } unitId)
            await RefreshUnitAsync(unitId, CancellationToken.None);
    }

    /// <summary>
    /// Closes the store, then deletes its file. Each step logs its own failure, so deletion is
    /// still attempted when closing throws.
    /// </summary>
    private async Task InitializeStoreAsync(DaqAcquisitionStoreHandle handle)
    {
        try
        {
            await ((IAsyncDisposable)handle.Store).DisposeAsync();
        }
        catch (Exception exception)
        {
            AppLog.For(LogSource.Process).Warning(exception, "Unmaterialized run store {File} could not be closed after metadata persistence failed", handle.DatabaseFileName);
        }

        try
        {
            await daqStoreFactory.DeleteAsync(handle.DatabaseFileName, CancellationToken.None);
        }
        catch (Exception exception)
        {
            AppLog.For(LogSource.Process).Warning(exception, "Unmaterialized run store {File} could not be removed after metadata persistence failed", handle.DatabaseFileName);
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            await StopRuntime(CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            // Unsubscribing sits in finally, so the worker stops calling back into this service
            // even if StopRuntime throws.
            dataAcquisitionWorker.AcquisitionRecorded -= OnAcquisitionRecorded;
            dataAcquisitionWorker.SessionFaulted -= OnSessionFaulted;
        }
    }

    private async Task SetMaterializationStateAsync(Guid runId, bool shouldRun, RunPreparationToken record)
    {
        // When shouldRun is false, nothing is marked or stopped.
        if (!shouldRun)
            return;

        // The session is marked completed before the interlock stop is awaited.
        MarkSessionCompleted(record, runId);
        await InterlockStopInternalAsync(runId);
    }

    private async Task DrainPendingWorkAsync()
    {
        // Tasks can be added while earlier ones are awaited, so the list is snapshotted again
        // until a pass finds none incomplete. A faulted task makes Task.WhenAll throw and ends the
        // loop.
        while (true)
        {
            Task[] pending;
            lock (pendingSync)
            {
                pending = pendingTasks.Where(task => !task.IsCompleted).ToArray();
                pendingTasks.RemoveAll(task => task.IsCompleted);
            }

            if (pending.Length == 0)
                return;

            await Task.WhenAll(pending);
        }
    }

    private async Task StopSessionAsync(
        Guid runId,
        RunOutcome outcome,
        RunActor actor,
        RunFailureCause? failureCause,
        CancellationToken cancellationToken)
    {
        ActiveRun request;
        lock (stateLock)
        {
            if (!activeSessionHandles.TryGetValue(runId, out request))
            {
                if (isDisposed)
                    return;
                // When no handle exists and the service is not disposed, one is created so that
                // the stop is recorded even for a run not yet tracked.
                request = activeSessionHandles.GetOrAdd(runId, CreateRunActor);
            }
            request.Stop(outcome, actor, failureCause);
        }

        var completion = request.Completion.Value;
        try
        {
            await completion.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // If the wait was cancelled before the run finished, WaitAsync threw and the handle is
            // removed only when completion later arrives, so a live run keeps its entry.
            if (completion.IsCompleted)
                RemoveRunActor(runId, request);
            else
                completion.ContinueWith(
                    _ => RemoveRunActor(runId, request),
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
        }
    }
}
