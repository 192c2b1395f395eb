/*
 * Re-arms latched stop interlocks, rebuilds each unit's last-run record from stored runs, and
 * reconciles sequential metadata counters. Re-arming checks the source reading, then the cached
 * latch state under syncRoot, then whether the unit is busy. It then reads the source again,
 * deletes the persisted latch in a fresh DI scope, and only after that clears the cached state and
 * records history. Cached interlock state is shared through cachedSettings guarded by syncRoot,
 * last-run records through lastRunSnapshots, and counter work is serialised by metadataGate.
 * isStopping makes re-arming refuse and makes the rebuild stop early.
 */
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Process;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Interlocks;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace ProcessRuntime;

internal sealed partial class ProcessService
{
    /// <summary>
    /// Re-arms a latched stop interlock once its source reads good and safe and the
    /// unit is idle, then clears the persisted latch and publishes the armed status.
    /// </summary>
    private async Task RearmStopInterlockWithActorAsync(Guid unitId, string comment, CancellationToken cancellationToken)
    {
        // Re-arming is refused during shutdown; the refusal reuses the run-start reason.
        if (isStopping)
        {
            throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.RuntimeStoppingRunStart));
        }

        var location = FindUnitLocation(unitId);
        if (!location.HasValue)
        {
            throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.UnitHasNoEnabledInterlock));
        }
        var (model, unit) = location.Value;
        var source = model.StopInterlockSourceFor(unit);

        var reading = ReadSource(source);
        // Only a good-quality boolean counts; a bad-quality or non-bool reading refuses rather
        // than being treated as safe.
        if (!reading.QualityGood || reading.Value is not bool value)
        {
            throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.InterlockSourceUnavailableForRearm));
        }
        // The source is safe only when its value differs from TripWhenTrue: with TripWhenTrue
        // true, a reading of true is still tripped.
        if (value == source.TripWhenTrue)
        {
            throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.InterlockSourceActiveForRearm));
        }

        lock (syncRoot)
        {
            // Only a latched interlock whose status is AwaitingReset can be re-armed.
            if (!cachedSettings.TryGetValue(unitId, out var state) || !state.Latched)
            {
                throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.UnitHasNoLatchedInterlock));
            }
            if (state.Status.State != StopInterlockState.AwaitingReset)
            {
                throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.InterlockNotAwaitingReset));
            }
        }

        if (IsUnitBusy(unitId))
        {
            throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.ModelDeleteUnitBusy));
        }

        // The source is read again because it can change while the earlier checks run; a trip in
        // that window refuses with the "became" reasons.
        reading = ReadSource(source);
        if (!reading.QualityGood || reading.Value is not bool recheckedValue)
        {
            throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.InterlockSourceBecameUnavailable));
        }
        if (recheckedValue == source.TripWhenTrue)
        {
            throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.InterlockSourceBecameActive));
        }

        // The persisted latch is deleted before the cached state is cleared, so if the delete
        // throws, the cached latch stays and re-arming can be retried.
        await using (var scope = scopeFactory.CreateAsyncScope())
        {
            await scope.ServiceProvider.GetRequiredService<IStopInterlockLatchRepository>()
                .DeleteAsync(unitId, cancellationToken);
        }

        StopInterlockStatus? pendingStatus;
        StopInterlockStatus status;
        lock (syncRoot)
        {
            // The settings entry is looked up again after the await because it may have been
            // removed meanwhile.
            if (!cachedSettings.TryGetValue(unitId, out var state))
            {
                throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.UnitHasNoEnabledInterlock));
            }
            // A safe status held back while latched is taken out here and recorded just before the
            // rearm entry.
            pendingStatus = state.PendingSourceSafeStatus;
            state.PendingSourceSafeStatus = null;
            state.Latched = false;
            state.LatchPersisted = false;
            state.HasSeenGood = true;
            // The new Normal status is built from the rechecked reading.
            status = BuildInterlockStatus(model, unit, reading, StopInterlockState.Normal);
            state.Status = status;
        }

        // Snapshot rebuild and history recording happen outside the lock.
        RebuildSnapshot();
        if (pendingStatus is not null)
        {
            RecordInterlockSafe(model, unit, pendingStatus);
        }
        RecordInterlockRearm(model, unit, status, comment);
    }

    /// <summary>
    /// Rebuilds the last-run record of every unit that has none yet from its run's
    /// acquisition store, falling back to what the history index holds.
    /// </summary>
    private async Task RebuildLastRunsAsync(IReadOnlyList<DaqSession> sessions)
    {
        foreach (var session in sessions)
        {
            if (isStopping)
            {
                return;
            }
            var unitId = session.UnitId.Value;
            // For each unit, the first session in the list wins; later sessions for that unit are
            // skipped.
            if (lastRunSnapshots.ContainsKey(unitId))
            {
                continue;
            }

            RunSnapshot? lastRun = null;
            try
            {
                // Opening is not cancellable here; on failure the warning is logged and lastRun
                // stays null, so the record falls back below.
                await using (var store = await daqStoreFactory.OpenAsync(session.DatabaseFileName, CancellationToken.None).ConfigureAwait(false))
                {
                    lastRun = await LoadRunRecordAsync(store, session.Id).ConfigureAwait(false);
                }
            }
            catch (Exception exception)
            {
                AppLog.For(LogSource.Process).Warning(exception, "Run {Run} could not be opened to rebuild its unit's last-run record; it keeps only what the history index holds", session.Id);
            }

            try
            {
                // Without a loaded run, the procedure name comes from FindProcedureName and
                // metadata and criteria are empty.
                var snapshot = LastRunSnapshot.From(
                    session,
                    lastRun?.ProcedureName ?? FindProcedureName(session.ProcedureId),
                    lastRun?.Metadata ?? Array.Empty<RunMetadataValue>(),
                    lastRun?.CriterionResults ?? Array.Empty<RunCriterionResult>());
                // TryAdd keeps a record that was added concurrently, and the event is raised only
                // when this record was stored.
                if (lastRunSnapshots.TryAdd(unitId, snapshot))
                {
                    RaiseLastRunChanged(snapshot);
                }
            }
            catch (Exception exception)
            {
                AppLog.For(LogSource.Process).Warning(exception, "Run {Run} could not rebuild its unit's last-run record", session.Id);
            }
        }
    }

    /// <summary>Reconciles one model's sequential metadata counters under the metadata gate.</summary>
    private async Task SeedCounterAsync(ISequentialMetadataCounterRepository counterRepository, Guid modelId, CancellationToken cancellationToken)
    {
        // Reconciliation runs before counter initialisation, under the gate, and the gate is
        // released in finally even if either step throws.
        await metadataGate.WaitAsync(cancellationToken);
        try
        {
            await counterRepository.ReconcileModelAsync(modelId, cancellationToken);
            await InitializeCountersAsync(counterRepository, cancellationToken);
        }
        finally
        {
            metadataGate.Release();
        }
    }
}
