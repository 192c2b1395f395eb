/*
 * Keeps each unit's most recent finished run and tells listeners when it changes, turns a finished
 * session into a stored history record, and handles stopping the runtime and the run's
 * database-row writes. The LastRunChanged handler list lives in a field that is updated by
 * compare-and-swap. RaiseLastRunChanged reads that field once and calls each handler on its own,
 * so one failing handler does not stop the others. CaptureLastRun builds the snapshot, stores it
 * under its unit and then raises the event. StopAsync and ResendDatabaseRowAsync go through the
 * configuration gate, while the lifecycle interface stops the runtime directly.
 */
using Admission;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;

namespace ProcessRuntime;

internal sealed partial class ProcessService : IProcessService, IRuntimeProcessLifecycle, IOccurrenceEpisodeReader, IOccurrenceWatcher, IAsyncDisposable
{
    public event EventHandler<LastRunSnapshot>? LastRunChanged
    {
        add
        {
            // Lock-free subscribe. The loop reads the field, combines the new handler into it and
            // swaps the result in only if the field still holds what was read. If another thread
            // changed it first, CompareExchange returns the newer list and the loop retries with
            // that list, so no concurrent add or remove is lost.
            var current = lastRunChangedHandler;
            EventHandler<LastRunSnapshot>? observed;
            do
            {
                observed = current;
                var combined = (EventHandler<LastRunSnapshot>?)Delegate.Combine(observed, value);
                current = Interlocked.CompareExchange(ref lastRunChangedHandler, combined, observed);
            }
            while (!ReferenceEquals(current, observed));
        }
        remove
        {
            // Same retry loop as add. Removing a handler that is not subscribed leaves the list
            // unchanged, and removing the last one leaves the field null.
            var current = lastRunChangedHandler;
            EventHandler<LastRunSnapshot>? observed;
            do
            {
                observed = current;
                var remaining = (EventHandler<LastRunSnapshot>?)Delegate.Remove(observed, value);
                current = Interlocked.CompareExchange(ref lastRunChangedHandler, remaining, observed);
            }
            while (!ReferenceEquals(current, observed));
        }
    }

    private void OnAcquisitionRecorded(object? sender, AcquisitionRecordedEventArgs e)
    {
        // Only sessions that have a recorder get the acquisition submitted; the overload below
        // runs for every acquisition either way.
        if (recorders.TryGetValue(e.SessionId, out var wireup))
        {
            wireup.TrySubmit(e.Acquisition);
        }

        OnAcquisitionRecorded(e);
    }

    /// <summary>
    /// Flattens the session and its model, procedure and unit into one history record. IntervalMs
    /// is 0 when the run has no datalog, and SavedAt is the current UTC time, not the finish time.
    /// </summary>
    private static DaqHistory BuildHistory(
        DaqSession session, ProcedureContext run, DaqSessionState ending, RunActor? stoppedBy = null)
    {
        var model = run.Model;
        var procedure = run.Procedure;
        var unit = run.Unit;
        var history = new DaqHistory
        {
            SessionId = session.Id,
            ModelId = model.Id,
            ProcedureId = procedure.Id,
            UnitId = unit.Id,
            Origin = session.Origin,
            StartedBy = session.StartedBy,
            StoppedBy = stoppedBy,
            Name = session.Name,
            Notes = procedure.Notes,
            ModelName = model.Name,
            ModelRevision = model.Revision,
            UnitName = unit.Name,
            UnitCode = unit.Code,
            ProcedureName = procedure.Name,
            ProcedureCode = procedure.Code,
            TerminalState = ending,
            Verdict = session.Verdict,
            TerminationReason = session.TerminationReason,
            IntervalMs = run.Datalog?.IntervalMs ?? 0,
            StartedAt = session.StartedAt,
            FinishedAt = session.FinishedAt,
            SavedAt = DateTimeOffset.UtcNow
        };
        // Only readable channels feed the bands and chart layout. Every ordered channel still gets
        // a channel snapshot below.
        var ordered = (run.Datalog?.OrderedChannels ?? [])
            .Select(channel => model.FindChannel(channel.ChannelId))
            .OfType<ProcessChannel>()
            .ToList();
        var channels = ordered.Where(channel => channel.Role.IsReadable()).ToList();
        var bands = ChannelChartAppearance.Bands(channels);
        var chart = ChannelChartAppearance.Chart(channels);
        // The primary Y axis comes first and the lower plots' axes follow in plot order, the same
        // order as the bands, so a band's unit is read from the axis at its index.
        var axes = new List<ChartAxisPresentation> { chart.PrimaryYAxis }
            .Concat(chart.LowerPlots.Select(plot => plot.YAxis)).ToList();
        // A band whose index has no matching axis gets a null unit. For example, three bands but
        // only two axes leaves the third band's EngineeringUnit null.
        history.Groups = [.. bands.Select((title, index) => new DaqGroupSnapshot
        {
            Name = title,
            EngineeringUnit = index < axes.Count ? axes[index].EngineeringUnit : null,
            Order = index
        })];
        // Order and ChannelIndex are the position in OrderedChannels, starting at 0, which is the
        // channel's column in the run's samples. The first channel gets 0 and the third gets 2.
        history.Channels = [.. ordered.Select((channel, index) => new DaqChannelSnapshot
        {
            Name = channel.Name,
            ChartGroup = ChannelChartAppearance.GroupOf(channel),
            ChannelIndex = index,
            TagKey = unit.Bindings.FirstOrDefault(binding => binding.ChannelId == channel.Id)?.TagKey,
            ChannelNumber = channel.Number,
            Alias = channel.Alias,
            EngineeringUnit = channel.EngineeringUnit,
            Color = ChannelChartAppearance.Ink(model, channel),
            VisibleOnChart = channel.Role.IsReadable(),
            Order = index
        })];
        return history;
    }

    /// <summary>
    /// Runs StopRuntime inside the configuration gate's station mutation, whereas StopRuntimeAsync
    /// below calls it without the gate.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken = default)
        => configurationGate.RunStationMutationAsync(
            () => StopRuntime(cancellationToken),
            cancellationToken);

    Task IRuntimeProcessLifecycle.StopRuntimeAsync(CancellationToken ct)
        => StopRuntime(ct);

    private Task StopRuntime(CancellationToken ct)
    {
        Task shutdown;
        lock (cacheSync)
        {
            using (stateLock.EnterScope())
            {
                // The flag is set under stateLock while cacheSync is also held, so the stop state
                // and the shutdown task are set together.
                isStopping = true;
            }
            // ??= starts RunShutdown only on the first call; every later call gets the same task
            // back.
            shutdown = secondaryTask ??= RunShutdown();
        }

        // Cancelling the token ends only this caller's wait; the shared shutdown task keeps
        // running.
        return ct.CanBeCanceled ? shutdown.WaitAsync(ct) : shutdown;
    }

    /// <summary>
    /// Waits until every pending database-row write of the session has finished; completes at
    /// once when none is pending.
    /// </summary>
    public Task WaitForDatabaseRowsAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        // Takes a snapshot of the pending tasks whose key starts with this session id; tasks added
        // after this point are not awaited.
        var delivered = pendingActionTasks
            .Where(pair => pair.Key.Item1 == sessionId)
            .Select(pair => pair.Value)
            .ToArray();
        // The token cancels only the wait, not the writes themselves.
        return delivered.Length == 0
            ? Task.CompletedTask
            : Task.WhenAll(delivered).WaitAsync(cancellationToken);
    }

    public Task<RunDatabaseRowAttempt> ResendDatabaseRowAsync(
        DaqSession session, Guid rowId, CancellationToken cancellationToken = default)
        => configurationGate.RunStationMutationAsync(
            () => ResendDatabaseRowCore(session, rowId, cancellationToken),
            cancellationToken);

    private static void LogRowAttempt(
        string run, string group, string table, string device, RunDatabaseRowAttempt attempt, bool replay)
    {
        // Three outcomes: a written resend and a normal write are both logged as information with
        // different text, and any other status is logged as a warning with attempt.Error.
        if (attempt.Status == DatabaseRowAttemptStatus.Written && replay)
        {
            AppLog.For(LogSource.App).Information(
                "The row of action {Group} for run {Run} was sent again by hand and written to {Table} through {Device}",
                group, run, table, device);
            return;
        }

        if (attempt.Status == DatabaseRowAttemptStatus.Written)
        {
            AppLog.For(LogSource.App).Information(
                "Action {Group} wrote the row of run {Run} to {Table} through {Device}",
                group, run, table, device);
            return;
        }

        AppLog.For(LogSource.App).Warning(
            "The row of action {Group} for run {Run} was not written to {Table} through {Device}: {Reason}. It stays recorded in the run and can be sent again from Histories",
            group, run, table, device, attempt.Error);
    }

    /// <summary>
    /// Returns null when no run has been captured for the unit.
    /// </summary>
    public LastRunSnapshot? FindLastRun(Guid unitId)
        => lastRunSnapshots.GetValueOrDefault(unitId);

    public FrozenRunMetadata FindRunningMetadata(Guid unitId)
    {
        // Returns FrozenRunMetadata.Empty when the unit has no running session or that session has
        // no stored metadata.
        if (!unitToSession.TryGetValue(unitId, out var sessionId)
            || !frozenMetadata.TryGetValue(sessionId, out var metadata))
        {
            return FrozenRunMetadata.Empty;
        }

        return metadata;
    }

    internal Task GetDatabaseRowsTask()
    {
        lock (databaseRowsLock)
        {
            return databaseRowsTask;
        }
    }

    /// <summary>
    /// Replaces any metadata stored earlier for the same session.
    /// </summary>
    private void StoreFrozenMetadata(Guid sessionId, IEnumerable<RunMetadataValue> values)
        => frozenMetadata[sessionId] = FrozenRunMetadata.From(values);

    private LastRunSnapshot? CaptureLastRun(
        DaqSession session, ProcedureContext? run, DaqSessionState ending, RunVerdict verdict, RunSnapshot? record)
    {
        // Sessions with no unit, and imported sessions, never replace the last run and raise no
        // event.
        if (session is null || !session.UnitId.HasValue || session.ImportedAt is not null)
        {
            return null;
        }

        try
        {
            // Values from the record win. The procedure name falls back to the run's procedure,
            // and metadata and criterion results fall back to empty arrays. Status and Verdict are
            // then overwritten with the ending state and verdict passed in.
            var snapshot = LastRunSnapshot.From(
                session,
                record?.ProcedureName ?? run?.Procedure.Name,
                record?.Metadata ?? Array.Empty<RunMetadataValue>(),
                record?.CriterionResults ?? Array.Empty<RunCriterionResult>()) with
            {
                Status = ending,
                Verdict = verdict
            };
            // Stores the snapshot before raising the event, so a handler that calls FindLastRun
            // already sees the new snapshot.
            lastRunSnapshots[snapshot.UnitId] = snapshot;
            RaiseLastRunChanged(snapshot);
            return snapshot;
        }
        catch (Exception ex)
        {
            // Any failure while building or storing the snapshot is logged and yields null, so
            // ending the run is not interrupted.
            AppLog.For(LogSource.App).Warning(
                ex,
                "Run {Run} ended but the unit's last-run record could not be replaced",
                session.Id);
            return null;
        }
    }

    private void RaiseLastRunChanged(LastRunSnapshot snapshot)
    {
        // Reads the field once, so a handler added or removed during this pass does not change who
        // is notified.
        var observers = lastRunChangedHandler;
        if (observers is null)
        {
            return;
        }

        // Each handler runs in its own try, so an exception from one is logged and the remaining
        // handlers are still called.
        foreach (EventHandler<LastRunSnapshot> observer in observers.GetInvocationList())
        {
            try
            {
                observer(this, snapshot);
            }
            catch (Exception ex)
            {
                AppLog.For(LogSource.App).Warning(
                    ex,
                    "Last-run observer failed for run {Run}; notifying the remaining observers",
                    snapshot.RunId);
            }
        }
    }
}
