/*
 * Persists per-run productivity rows and session flags through short-lived DI scopes, and swaps in
 * new process models under the service's locks. SaveUnitRecordsAsync upserts rows and drops each
 * written row from the in-memory productivityRecords, then ArchiveUnitsAsync flags the touched
 * sessions so their projection counts as current. ProcessSessionsAsync and ApplyReplacementsAsync
 * both apply status changes, bump cycleCounter and publish the models inside the actionGates lock.
 * The replacement path also refreshes occurrences and interlocks and rebuilds the snapshot. The
 * remaining methods read the occurrence journal and a run's stored record, and re-arm a stop
 * interlock under the async gate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Admission;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Events.Entities;
using Lab.Desktop.Domain.Features.Events.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace ProcessRuntime;

internal sealed partial class ProcessService : IProcessService, IRuntimeProcessLifecycle, IOccurrenceEpisodeReader, IOccurrenceWatcher, IAsyncDisposable
{
    /// <summary>
    /// Writes the productivity rows in a scope of their own and disposes the scope with
    /// the writes. False when a write failed.
    /// </summary>
    private async Task<bool> SaveUnitRecordsAsync(Guid unitId, IReadOnlyList<RunProductivityRecord> rows)
    {
        try
        {
            await using var scope = scopeFactory.CreateAsyncScope();
            var projection = scope.ServiceProvider.GetRequiredService<IProductivityProjectionRepository>();
            foreach (var row in rows)
            {
                await projection.UpsertAsync(row, CancellationToken.None).ConfigureAwait(false);
                // A row leaves the in-memory pending set only after its upsert returns. If a later
                // row throws, the earlier rows stay removed while the method still returns false.
                lock (snapshotLock) productivityRecords.Remove(new RunKey(row.SessionId, row.OccurrenceKey));
            }
            // Runs only after every upsert succeeded. A failure while flagging sessions also lands
            // in the catch, so the rows can be written and the method still returns false.
            await ArchiveUnitsAsync(rows.Select(r => r.SessionId).Distinct()).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            AppLog.For(LogSource.Process).Warning(ex, "Productivity projection for Unit {UnitId} will retry from canonical evidence", unitId);
            return false;
        }
    }

    /// <summary>
    /// Marks each session's productivity projection as current once its rows are written, so a
    /// later start does not rebuild it.
    /// </summary>
    private async Task ArchiveUnitsAsync(IEnumerable<Guid> sessionIds)
    {
        await using var scope = scopeFactory.CreateAsyncScope();
        var repository = scope.ServiceProvider.GetRequiredService<IDaqSessionRepository>();
        foreach (var sessionId in sessionIds)
        {
            // A live session object is preferred, so the flag is set on the instance the service
            // already holds; the repository is read only for sessions not in memory.
            var session = sessions.TryGetValue(sessionId, out var live)
                ? live
                : await repository.GetAsync(sessionId, CancellationToken.None).ConfigureAwait(false);
            // Sessions already marked current are skipped, which avoids a redundant save.
            if (session is null || session.IsProductivityProjectionCurrent)
                continue;
            session.IsProductivityProjectionCurrent = true;
            await repository.SaveAsync(session, CancellationToken.None).ConfigureAwait(false);
        }
    }

    private async Task ProcessSessionsAsync(IReadOnlyList<ProcessModel> models, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            ApplyStatusChanges(models);
            lock (actionGates)
            {
                // checked makes an overflow of the counter throw instead of wrapping. The models
                // are assigned only after the increment succeeds.
                cycleCounter = checked(cycleCounter + 1);
                processModels = models;
            }
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task ApplyReplacementsAsync(IReadOnlyDictionary<string, string> overrides, List<Guid> affectedUnitIds, CancellationToken ct)
    {
        var models = await GetModelsAsync(ct);
        ApplyStatusChanges(models);
        lock (actionGates)
        {
            cycleCounter = checked(cycleCounter + 1);
            processModels = models;
            // Occurrences are refreshed only while polling is running (a poll cancellation source
            // exists) and no stop is in progress. The models are published either way.
            if (pollCancellation != null && !isStopping)
            {
                RefreshOccurrences(models, overrides);
            }
        }
        // Unit ids from the interlock refresh are appended to the caller's list, so the caller
        // sees every affected unit.
        affectedUnitIds.AddRange(RefreshInterlocks());
        RebuildSnapshot();
    }

    public async Task<List<OccurrenceEvent>> QueryOccurrenceEventsAsync(Guid unitId, Guid? observationId, int offset, int limit, CancellationToken ct)
    {
        var entries = await eventJournal.QueryAsync(new EventHistoryQuery
        {
            Kind = EventJournalKind.Occurrence,
            UnitId = unitId,
            Scope = null,
            ObservationId = observationId,
            Offset = offset,
            Limit = limit,
        }, ct).ConfigureAwait(false);
        // Offset and limit are applied by the journal before this type and global-scope filter, so
        // a page can hold fewer than limit events.
        return entries.OfType<OccurrenceEvent>().Where(DelegateCache.Instance.IsScopeGlobal).ToList();
    }

    private static async Task<RunSnapshot?> LoadRunRecordAsync(IDaqAcquisitionStore store, Guid runId)
    {
        try
        {
            var history = await store.GetHistoryAsync(CancellationToken.None).ConfigureAwait(false);
            var metadata = await store.GetMetadataAsync(CancellationToken.None).ConfigureAwait(false);
            var criteria = await store.GetCriterionResultsAsync(CancellationToken.None).ConfigureAwait(false);
            // A missing history yields a null procedure name rather than a failure. Any exception
            // from the three reads returns null instead.
            return new RunSnapshot(history?.ProcedureName, metadata, criteria);
        }
        catch (Exception ex)
        {
            AppLog.For(LogSource.Process).Warning(ex, "Run {Run} could not be read for the unit's last-run record; it keeps only what the history index holds", runId);
            return null;
        }
    }

    private async Task RearmStopInterlockCoreAsync(Guid unitId, string key, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            await RearmStopInterlockWithActorAsync(unitId, key, ct);
        }
        finally
        {
            gate.Release();
        }
        // Sessions are completed after the gate is released, so CompleteSessions does not run
        // while the gate is held.
        CompleteSessions(new SingleItemList<Guid>(unitId));
    }
}
