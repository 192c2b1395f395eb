/*
 * Queues completed run productivity records per unit, saves them, and keeps per-unit productivity
 * snapshots current. Enqueue puts each completed record into a shared pending map and into its
 * unit's queue, and starts a worker for the unit when none is running. RunPumpAsync retries the
 * pending map and waits on each unit's drain signal. StartPump launches a 15-second refresh timer
 * and a projection loop under one cancellation source; ShutdownAsync cancels them and then makes a
 * final pump pass. Expired cache entries are rebuilt into today and rolling-window snapshots, with
 * shared maps touched only under snapshotLock and saving, worker starts and notifications done
 * outside it.
 */
using Admission;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Productivity;
using Lab.Desktop.Domain.Repository;

namespace ProcessRuntime;

internal sealed partial class ProcessService : IProcessService, IRuntimeProcessLifecycle, IOccurrenceEpisodeReader, IOccurrenceWatcher, IAsyncDisposable
{
    private void Enqueue(RunProductivityRecord record)
    {
        // Only completed records with a completion time are queued; anything else returns without
        // touching shared state.
        if (!record.IsCompleted || record.CompletedAt is null)
        {
            return;
        }

        // Records are keyed by session and occurrence, so a second record for the same occurrence
        // replaces the first in both the pending map and the unit queue instead of adding a
        // duplicate.
        var identity = new RunKey(record.SessionId, record.OccurrenceKey);
        var requiresWorker = false;
        ProductivityContext unitQueue;
        lock (snapshotLock)
        {
            // Checked under the same lock RemoveSessionRuns takes, so once a session is removed no
            // later record for it can be queued.
            if (removedSessions.Contains(record.SessionId))
            {
                return;
            }

            productivityRecords[identity] = record;
            if (!runCounters.TryGetValue(record.UnitId, out unitQueue))
            {
                unitQueue = new ProductivityContext();
                runCounters[record.UnitId] = unitQueue;
            }
            unitQueue.Queued[identity] = record;
            // Only the call that flips Running to true starts a worker, and it installs a fresh
            // drain signal first, so GetUnitDrainTask never hands out a signal from an earlier
            // run.
            if (!unitQueue.Running)
            {
                unitQueue.Running = true;
                unitQueue.Drained = CreateDrainSignal();
                requiresWorker = true;
            }
        }

        if (requiresWorker)
        {
            // Started after the lock is released; the captured unitQueue is the same context
            // object stored in runCounters.
            _ = Task.Run(() => DrainUnitAsync(record.UnitId, unitQueue));
        }
    }

    /// <summary>
    /// Returns the current drain signal while the unit's worker is running, otherwise a completed
    /// task, so callers awaiting it never block on an idle unit.
    /// </summary>
    private Task GetUnitDrainTask(Guid unitId)
    {
        lock (snapshotLock)
        {
            return runCounters.TryGetValue(unitId, out var queue) && queue.Running
                ? queue.Drained.Task
                : Task.CompletedTask;
        }
    }

    /// <summary>
    /// Retries every pending record until none remain or a pass saves none. After each pass it
    /// waits for the unit workers touched in that pass, since they may remove or re-add records.
    /// </summary>
    private async Task RunPumpAsync()
    {
        while (true)
        {
            KeyValuePair<RunKey, RunProductivityRecord>[] pending;
            lock (snapshotLock)
            {
                // Copied under the lock so saving can await without holding it, and Enqueue can
                // keep adding records meanwhile.
                pending = productivityRecords.ToArray();
            }

            // This loop exits when every pending record has been saved or removed, or after a pass
            // that saved none of them, so a store that refuses every save cannot hold it; records
            // still pending then stay unsaved here.
            if (pending.Length == 0)
            {
                return;
            }

            var saved = false;
            foreach (var entry in pending)
            {
                // Each record is saved on its own; a successful save removes its key from the
                // pending map, a failed one leaves it for the next pass.
                if (await SaveUnitRecordsAsync(entry.Value.UnitId, new[] { entry.Value }))
                {
                    saved = true;
                    lock (snapshotLock)
                    {
                        productivityRecords.Remove(entry.Key);
                    }
                }
            }

            var unitsWithPendingWork = pending.Select(entry => entry.Value.UnitId).Distinct();
            // Example: a pass over three records from units A, A and B waits once for A and once
            // for B, then loops to re-read the pending map.
            await Task.WhenAll(unitsWithPendingWork.Select(GetUnitDrainTask));
            if (!saved)
            {
                return;
            }
        }
    }

    private void RemoveSessionRuns(Guid sessionId)
    {
        lock (snapshotLock)
        {
            // Adding the session here makes later Enqueue calls for it return early; the loops
            // below drop what is already pending or queued for it in every unit.
            removedSessions.Add(sessionId);
            // Keys are materialised with ToArray before removal so the dictionary is not modified
            // while it is being enumerated.
            foreach (var key in productivityRecords.Keys.Where(key => key.SessionId == sessionId).ToArray())
            {
                productivityRecords.Remove(key);
            }

            foreach (var queue in runCounters.Values)
            {
                foreach (var key in queue.Queued.Keys.Where(key => key.SessionId == sessionId).ToArray())
                {
                    queue.Queued.Remove(key);
                }
            }
        }
    }

    /// <summary>
    /// RunContinuationsAsynchronously makes code awaiting the signal resume on the thread pool
    /// instead of inline inside the call that completes it.
    /// </summary>
    private static TaskCompletionSource<bool> CreateDrainSignal() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private void StartPump()
    {
        lock (snapshotLock)
        {
            // A second call while the pump exists is a no-op; the two loops share one cancellation
            // source stored in pumpCts.
            if (pumpTask is not null)
            {
                return;
            }

            var lifetime = new CancellationTokenSource();
            pumpCts = lifetime;
            pumpTask = Task.WhenAll(Task.Run(() => WaitForPumpAsync(lifetime.Token)),
                Task.Run(() => RunProductivityRefreshLoopAsync(lifetime.Token)));
        }
    }

    private async Task ShutdownAsync()
    {
        CancellationTokenSource? lifetime;
        Task? task;
        // Both fields are taken and cleared under the lock, so concurrent shutdown calls cancel
        // and await the loops once, and a later StartPump can start new ones.
        lock (snapshotLock)
        {
            lifetime = pumpCts;
            task = pumpTask;
            pumpCts = null;
            pumpTask = null;
        }

        if (lifetime is not null)
        {
            // Cancelling ends WaitForNextTickAsync with an OperationCanceledException, which the
            // catch below absorbs.
            await lifetime.CancelAsync();
        }

        if (task is not null)
        {
            try
            {
                await task;
            }
            catch (OperationCanceledException)
            {
                // The projection loop owns its cancellation lifetime.
            }
        }

        lifetime?.Dispose();
        // After the loops stop, one last pump pass tries to save whatever is still pending.
        await RunPumpAsync();
    }

    private async Task WaitForPumpAsync(CancellationToken cancellationToken)
    {
        // On each 15-second tick, every unit with a cache entry is checked for expiry; unit ids
        // are copied under the lock and refreshed outside it.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(15));
        while (await timer.WaitForNextTickAsync(cancellationToken))
        {
            Guid[] unitIds;
            lock (snapshotLock)
            {
                unitIds = snapshotCache.Keys.ToArray();
            }

            for (var index = 0; index < unitIds.Length; index++)
            {
                RefreshUnitCache(unitIds[index], DateTimeOffset.UtcNow);
            }
        }
    }

    private void RefreshUnitCache(Guid unitId, DateTimeOffset now)
    {
        // A unit with no model has its productivity removed instead of rebuilt.
        var definition = FindModelForUnit(unitId);
        if (definition is null)
        {
            RemoveProductivity(unitId);
            return;
        }

        var shouldPublish = false;
        lock (snapshotLock)
        {
            // Rebuilds only an existing entry that is not flagged for reload and whose expiration
            // has passed, reusing its cached rows; entries flagged for reload are left untouched
            // here.
            if (snapshotCache.TryGetValue(unitId, out var cacheEntry) &&
                !cacheEntry.RequiresReload &&
                cacheEntry.NextExpirationAt <= now)
            {
                snapshotCache[unitId] = BuildUnitCacheEntry(
                    definition.Value.Item1,
                    definition.Value.Item2,
                    cacheEntry.Rows,
                    now);
                shouldPublish = true;
            }
        }

        if (shouldPublish)
        {
            // Notification happens outside the lock and only when an entry was actually rebuilt.
            NotifyProductivityChanged(unitId);
        }
    }

    private UnitCacheEntry BuildUnitCacheEntry(
        ProcessModel definition,
        Unit unit,
        IReadOnlyList<ProductivityProjectionRow> rows,
        DateTimeOffset builtAt)
    {
        // Today covers local midnight up to builtAt; rolling covers builtAt minus the model's
        // window for this unit.
        var dayStart = StartOfLocalDay(builtAt);
        var window = GetProductivityWindow(definition, unit);
        var windowStart = SubtractWindow(builtAt, window);

        var today = BuildPeriodSnapshot(definition, unit, rows, ProductivityPeriod.Today, dayStart, builtAt);
        var rolling = BuildPeriodSnapshot(definition, unit, rows, ProductivityPeriod.Rolling, windowStart, builtAt);
        var nextExpiration = StartOfNextLocalDay(builtAt);
        // The entry expires at whichever comes first: next local midnight or the earliest moment a
        // completed row leaves the rolling window. Example: built at 10:00 with an 8-hour window,
        // rows completed at 01:00, 03:00 and 06:00 give 09:00 (already past, skipped), 11:00 and
        // 14:00, so the entry expires at 11:00. DefaultIfEmpty keeps Min from throwing when no row
        // qualifies.
        var nextRowExpiration = rows
            .Where(DelegateCache.Instance.HasCompletionTime)
            .Select(row => AddWindowClamped(row.CompletedAt!.Value, window))
            .Where(expiration => expiration > builtAt)
            .DefaultIfEmpty(DateTimeOffset.MaxValue)
            .Min();
        if (nextRowExpiration < nextExpiration)
        {
            nextExpiration = nextRowExpiration;
        }

        return new UnitCacheEntry(
            rows,
            today,
            rolling,
            nextExpiration,
            false);
    }

    private static UnitProductivitySnapshot BuildPeriodSnapshot(
        ProcessModel definition,
        Unit unit,
        IReadOnlyList<ProductivityProjectionRow> rows,
        ProductivityPeriod period,
        DateTimeOffset windowStart,
        DateTimeOffset generatedAt)
    {
        // The period closure keeps completed rows inside the window and builds one snapshot per
        // procedure and normalized output unit.
        var window = new PeriodClosure { WindowStart = windowStart, WindowEnd = generatedAt, Model = definition };
        var scopedRows = rows.Where(window.IsInWindow).ToList();
        window.RowsByKey = scopedRows
            .GroupBy(DelegateCache.Instance.ToOutputKey)
            .ToDictionary(group => group.Key, group => group.ToList());

        // Productive procedures from the model with no rows still appear, with empty figures.
        var procedures = window.RowsByKey.Keys
            .Concat(definition.Procedures
                .Where(DelegateCache.Instance.HasProductiveOutput)
                .Select(DelegateCache.Instance.ToProductiveOutputKey))
            .Distinct()
            .Select(window.BuildSnapshot)
            .OrderBy(DelegateCache.Instance.GetProcedureName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(DelegateCache.Instance.GetSnapshotOutputUnit, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Quantities use the same scoped rows and the sorted procedure snapshots, which serve as
        // the quantities when the unit has no indicators.
        var quantities = BuildQuantitySnapshots(
            definition,
            unit,
            scopedRows,
            procedures);
        return new UnitProductivitySnapshot(
            unit.Id,
            period,
            windowStart,
            generatedAt,
            true,
            ArchiveUnitsAsync(scopedRows),
            quantities,
            procedures);
    }

    private static IReadOnlyList<ProductivityQuantitySnapshot> BuildQuantitySnapshots(
        ProcessModel definition,
        Unit unit,
        IReadOnlyList<ProductivityProjectionRow> rows,
        IReadOnlyList<ProcedureProductivitySnapshot> procedures)
    {
        var indicators = definition.QuantityIndicatorsFor(unit);
        if (indicators.Count == 0)
        {
            // With no indicators each procedure snapshot becomes one quantity, ordered
            // case-insensitively by name and then by output unit.
            return procedures.Select(DelegateCache.Instance.ToQuantitySnapshot)
                .OrderBy(quantity => quantity.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(quantity => quantity.OutputUnit, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        var quantities = new List<ProductivityQuantitySnapshot>();
        foreach (var indicator in indicators)
        {
            // Each indicator pools rows from its source procedures, grouped by exact (ordinal)
            // output unit text.
            var sources = indicator.Sources.Select(source => source.ProcedureId).ToHashSet();
            var rowsByOutput = rows
                .Where(row => sources.Contains(row.ProcedureId))
                .GroupBy(row => row.OutputUnit, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.Ordinal);
            // Outputs are the union of output units seen in rows and the productive output units
            // of source procedures found in the model, a missing unit counting as an empty string,
            // so a source with no rows still yields a quantity of zero.
            foreach (var output in rowsByOutput.Keys.Concat(sources
                         .Select(definition.FindProcedure)
                         .Where(procedure => procedure is not null)
                         .Select(procedure => procedure!.ProductiveOutputUnit ?? string.Empty))
                     .Distinct(StringComparer.Ordinal)
                     .Order(StringComparer.Ordinal))
            {
                rowsByOutput.TryGetValue(output, out var outputRows);
                outputRows ??= [];
                var latest = outputRows.OrderBy(row => row.CompletedAt).LastOrDefault();
                var sourceLabel = sources.Select(definition.FindProcedure)
                    .Select(procedure => procedure?.ProductiveOutputUnit)
                    .FirstOrDefault(label => string.Equals(label?.Trim(), output, StringComparison.OrdinalIgnoreCase));
                // The label prefers a source procedure's unit that matches the output once trimmed
                // and compared case-insensitively, then the trimmed unit of the latest-completed
                // row, then the raw key. Example: output "kg" with a source labelled "kg "
                // resolves to "kg".
                var resolvedOutput = string.IsNullOrWhiteSpace(sourceLabel)
                    ? latest?.OutputUnit.Trim() ?? output
                    : sourceLabel.Trim();
                // The quantity is the sum of the rows' quantities, which is 0 when the output has
                // no rows.
                quantities.Add(new ProductivityQuantitySnapshot(
                    indicator.Id,
                    ProductivityAddressKey.Output(indicator.Id, resolvedOutput),
                    indicator.Name,
                    resolvedOutput,
                    outputRows.Sum(row => row.Quantity),
                    CompleteSessions(outputRows)));
            }
        }

        return quantities;
    }
}
