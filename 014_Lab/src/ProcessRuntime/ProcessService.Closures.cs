/*
 * Holds the nested helper classes of ProcessService. Each one keeps captured values in public
 * fields and exposes instance methods for use as delegates: filters and projections over cache
 * entries and productivity rows, callbacks for the recipe and cycle run engines, and handlers that
 * record occurrences and show notifications. The helpers reach back into the service through their
 * Owner field to call its methods or use its evaluationEntries, eventJournal, notificationService
 * and localizer. Fields declared with null! hold nothing until the creator assigns them, so each
 * one must be set before any method runs. Several callbacks start work with Task.Run and return a
 * completed task at once, so the engine calling them never waits for that work or sees how it
 * ends.
 */
using Admission;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Notifications;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Events.Entities;
using Lab.Desktop.Domain.Features.Events.Primitives;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Productivity;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Repository;

namespace ProcessRuntime;

internal sealed partial class ProcessService : IProcessService, IRuntimeProcessLifecycle, IOccurrenceEpisodeReader, IOccurrenceWatcher, IAsyncDisposable
{
    /// <summary>
    /// Pairs the service with a cancellation source so that waiting for the pump can be handed
    /// around as a parameterless delegate. The token is read only when WaitForPumpAsync runs, not
    /// when the closure is filled in.
    /// </summary>
    private sealed class StartPumpClosure
    {
        public ProcessService Owner = null!;
        public CancellationTokenSource CancelSource = null!;

        internal Task WaitForPumpAsync()
            => Owner.WaitForPumpAsync(CancelSource.Token);
    }

    private sealed class ExpiredEntryFilter
    {
        public DateTimeOffset Cutoff;

        /// <summary>
        /// The comparison is inclusive, so an entry that expires exactly at Cutoff counts as
        /// expired. With Cutoff at 10:00, entries expiring at 09:59 or 10:00 pass and one at 10:01
        /// does not.
        /// </summary>
        internal bool IsExpired(KeyValuePair<Guid, UnitCacheEntry> entry)
            => entry.Value.NextExpirationAt <= Cutoff;
    }

    private sealed class ProductivityWindowClosure
    {
        public TimeSpan Window;
        public DateTimeOffset Cutoff;

        /// <summary>
        /// CompletedAt is dereferenced with the null-forgiving operator and .Value, so a row
        /// without a completion time throws InvalidOperationException. Only completed rows may be
        /// projected here; the result is the completion time moved by Window through
        /// AddWindowClamped.
        /// </summary>
        internal DateTimeOffset CompletionTimeOf(ProductivityProjectionRow row)
            => AddWindowClamped(row.CompletedAt!.Value, Window);

        /// <summary>
        /// The comparison is strict, so a value equal to Cutoff is left out.
        /// </summary>
        internal bool IsAfterCutoff(DateTimeOffset value)
            => value > Cutoff;
    }

    private sealed class PeriodClosure
    {
        public DateTimeOffset WindowStart;
        public DateTimeOffset WindowEnd;
        public Dictionary<(Guid, string), List<ProductivityProjectionRow>> RowsByKey = null!;
        public ProcessModel Model = null!;

        /// <summary>
        /// A row passes only when it is completed and has a completion time inside the window,
        /// counting both ends. A row marked completed with no CompletedAt is rejected.
        /// </summary>
        internal bool IsInWindow(ProductivityProjectionRow row)
            => row.IsCompleted
               && row.CompletedAt is { } completedAt
               && completedAt >= WindowStart
               && completedAt <= WindowEnd;

        /// <summary>
        /// The key is a procedure id plus an output-unit key. A key with no rows gets an empty
        /// list, which gives a quantity of zero and no latest row. The output unit comes from the
        /// model's ProductiveOutputUnit, trimmed, only when that unit is non-blank and NormalizeKey
        /// of it equals the key's unit. Otherwise the latest row's trimmed unit is used, or the
        /// key's unit when there are no rows. For example, with a model unit that normalizes
        /// differently from the key, the latest row's unit wins.
        /// </summary>
        internal ProcedureProductivitySnapshot BuildSnapshot((Guid, string) key)
        {
            RowsByKey.TryGetValue(key, out var rows);
            rows ??= new List<ProductivityProjectionRow>();
            // OrderBy is a stable sort, and rows with a null CompletedAt sort first, so
            // LastOrDefault picks the latest completion. Among rows with equal times it picks the
            // one that came last in the list.
            var latest = rows.OrderBy(row => row.CompletedAt).LastOrDefault();
            var procedure = Model.FindProcedure(key.Item1);
            var productiveUnit = procedure?.ProductiveOutputUnit;
            var outputUnit = string.IsNullOrWhiteSpace(productiveUnit) || NormalizeKey(productiveUnit) != key.Item2
                ? latest?.OutputUnit.Trim() ?? key.Item2
                : productiveUnit.Trim();
            // The name falls back in order: the model's procedure name, then the latest row's
            // name, then the procedure id formatted "N", which is 32 hex digits without hyphens.
            var procedureName = procedure?.Name ?? latest?.ProcedureName ?? key.Item1.ToString("N");
            return new ProcedureProductivitySnapshot(
                key.Item1,
                ProductivityAddressKey.Procedure(key.Item1, outputUnit),
                procedureName,
                outputUnit,
                rows.Sum(row => row.Quantity),
                CompleteSessions(rows),
                ArchiveUnitsAsync(rows));
        }
    }

    private sealed class ProcedureIdFilter
    {
        public HashSet<Guid> ProcedureIds = null!;

        /// <summary>
        /// HashSet lookup keeps the membership test constant-time for each row.
        /// </summary>
        internal bool HasProcedureId(ProductivityProjectionRow row)
            => ProcedureIds.Contains(row.ProcedureId);
    }

    private sealed class OutputUnitFilter
    {
        public string OutputUnit = null!;

        /// <summary>
        /// Blank or whitespace units never match. The comparison with == is ordinal, so OutputUnit
        /// must already be in NormalizeKey form or nothing will match.
        /// </summary>
        internal bool MatchesOutputUnit(string unit)
            => !string.IsNullOrWhiteSpace(unit) && NormalizeKey(unit) == OutputUnit;
    }

    private sealed class OutcomeFilter
    {
        public ProductivityOutcome Outcome;

        internal bool HasOutcome(ProductivityProjectionRow row)
            => row.Outcome == Outcome;
    }

    private sealed class CommandFilter
    {
        public IReadOnlyList<ProcessRunCommand> Commands = null!;

        /// <summary>
        /// Enumerable.Contains on the list compares with the default equality of ProcessRunCommand,
        /// checking only the command of the pair's first item.
        /// </summary>
        internal bool HasCommand((UnitAutomationCommandSource, CommandSourceItem) pair)
            => Commands.Contains(pair.Item1.Command);
    }

    /// <summary>
    /// Callbacks for a recipe engine, all bound to one session, unit binding and acquisition store.
    /// Cycle, segment and hold callbacks run through StopSessionAsync, and finishing or failing the
    /// run is scheduled onto the thread pool.
    /// </summary>
    private sealed class RecipeRunEngine
    {
        public ProcessService Owner = null!;
        public ProcedureContext Binding = null!;
        public string? SourceTag;
        public DaqSession Session = null!;
        public IDaqAcquisitionStore Store = null!;

        /// <summary>
        /// Forwards the write with this binding's unit id, the session id and SourceTag, so every
        /// write from the engine is tied to this run.
        /// </summary>
        internal Task<LogicWriteOutcome> WriteChannelAsync(ProcessChannel channel, ChannelBinding binding, object value, LogicWriteKind kind, CancellationToken ct)
            => Owner.WriteChannelValueForUnit(Binding.Unit.Id, channel, binding, value, SourceTag!, Session.Id, kind, ct);

        /// <summary>
        /// Steps run in order: set the cycle index, load the cycle's run records, notify the
        /// session's evaluator if one is registered, call StopSessionAsync, then raise the state
        /// change. FailedCycleCount is copied after the notification has been awaited, so it
        /// includes any change that notification made; with no evaluator the count stays as it was.
        /// </summary>
        internal async Task RunCycleAsync(int cycleIndex)
        {
            Session.CurrentCycleIndex = cycleIndex;
            await Owner.LoadRunRecordsAsync(Session, Binding, Store, cycleIndex, CancellationToken.None);
            if (Owner.evaluationEntries.TryGetValue(Session.Id, out var evaluator))
            {
                await evaluator.NotifyCycleStarted(cycleIndex, default);
                Session.FailedCycleCount = evaluator.FailedCycleCount;
            }
            await Owner.StopSessionAsync(Session, CancellationToken.None);
            Owner.OnRunStateChanged(Session.Id);
        }

        internal async Task RunSegmentAsync(int segmentIndex)
        {
            Session.CurrentSegmentIndex = segmentIndex;
            // The segment index is set even when no evaluator is registered for the session; only
            // the notification is skipped.
            if (Owner.evaluationEntries.TryGetValue(Session.Id, out var evaluator))
                await evaluator.NotifySegmentChanged(segmentIndex, default);
            await Owner.StopSessionAsync(Session, CancellationToken.None);
        }

        internal async Task HoldRunAsync(string reason)
        {
            // The session is put on hold before StopSessionAsync and the state-change event, so
            // listeners see the held state.
            Session.Hold();
            await Owner.StopSessionAsync(Session, CancellationToken.None);
            Owner.OnRunStateChanged(Session.Id);
        }

        internal Task ScheduleRunAsync(string reason)
        {
            // Runs FinishRunAsync on the thread pool and discards the task. The engine gets a
            // completed task straight away and never sees whether finishing failed.
            _ = Task.Run(FinishRunAsync);
            return Task.CompletedTask;
        }

        internal Task FinishRunAsync()
            => Owner.ApplyUnitStateAsync(Session.Id, true);

        internal Task OnFaultAsync(Exception ex)
        {
            // Logs the fault first, then hands failure handling to the thread pool with the
            // RecipeEngine cause, so the faulting engine is not blocked by teardown.
            AppLog.For(LogSource.Process).Error(ex, "Recipe engine for run {Run} faulted; scheduling failed teardown", Session.Id);
            _ = Task.Run(FailRunAsync);
            return Task.CompletedTask;
        }

        internal Task FailRunAsync()
            => Owner.HandleRunFailureAsync(Session.Id, RunFailureCause.RecipeEngine);

        /// <summary>
        /// Like ScheduleRunAsync, but passes false to ApplyUnitStateAsync instead of true.
        /// </summary>
        internal Task ScheduleTeardownAsync()
        {
            _ = Task.Run(CompleteRunAsync);
            return Task.CompletedTask;
        }

        internal Task CompleteRunAsync()
            => Owner.ApplyUnitStateAsync(Session.Id, false);

        /// <summary>
        /// Saves rather than loads the run records for the given cycle index.
        /// </summary>
        internal Task RunCycleStepAsync(int cycleIndex)
            => Owner.SaveRunRecordsAsync(Session, Binding, Store, cycleIndex, CancellationToken.None);

        internal Task SetPendingSetpointsAsync(IReadOnlyList<string> channels)
        {
            // An ordinal, order-sensitive comparison avoids raising a state change when nothing
            // changed. ["A","B"] against ["A","B"] returns early, but ["B","A"] counts as
            // different and is stored by reference.
            if (Session.PendingSetpointChannels.SequenceEqual(channels, StringComparer.Ordinal))
                return Task.CompletedTask;
            Session.PendingSetpointChannels = channels;
            Owner.OnRunStateChanged(Session.Id);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Runs the same cycle sequence as RecipeRunEngine. Completion always passes false, segment
    /// callbacks save records under the given index, and faults are reported with the CycleTiming
    /// cause.
    /// </summary>
    private sealed class CycleRunBuilder
    {
        public DaqSession Session = null!;
        public ProcessService Owner = null!;
        public ProcedureContext Binding = null!;
        public IDaqAcquisitionStore Store = null!;

        internal async Task RunCycleAsync(int cycleIndex)
        {
            Session.CurrentCycleIndex = cycleIndex;
            await Owner.LoadRunRecordsAsync(Session, Binding, Store, cycleIndex, CancellationToken.None);
            if (Owner.evaluationEntries.TryGetValue(Session.Id, out var evaluator))
            {
                await evaluator.NotifyCycleStarted(cycleIndex, default);
                Session.FailedCycleCount = evaluator.FailedCycleCount;
            }
            await Owner.StopSessionAsync(Session, CancellationToken.None);
            Owner.OnRunStateChanged(Session.Id);
        }

        internal Task ScheduleRunAsync()
        {
            _ = Task.Run(CompleteRunAsync);
            return Task.CompletedTask;
        }

        internal Task CompleteRunAsync()
            => Owner.ApplyUnitStateAsync(Session.Id, false);

        internal Task RunSegmentAsync(int cycleIndex)
            => Owner.SaveRunRecordsAsync(Session, Binding, Store, cycleIndex, CancellationToken.None);

        internal Task OnFaultAsync(Exception ex)
        {
            AppLog.For(LogSource.Process).Error(ex, "Window engine for run {Run} faulted; scheduling failed teardown", Session.Id);
            _ = Task.Run(FailRunAsync);
            return Task.CompletedTask;
        }

        internal Task FailRunAsync()
            => Owner.HandleRunFailureAsync(Session.Id, RunFailureCause.CycleTiming);
    }

    /// <summary>
    /// Turns a run's occurrence events into journal entries with Run scope, filling model, unit and
    /// procedure details from RunContext and the run id from Session.
    /// </summary>
    private sealed class OccurrenceRecorder
    {
        public ProcessService Owner = null!;
        public ProcedureContext RunContext = null!;
        public DaqSession Session = null!;

        internal void RecordOccurrenceEvent(OccurrenceDefinition definition, RunOccurrenceEvent occurrence)
        {
            // ReferencedChannelIds is copied with ToList, so the journal entry holds its own list
            // and later changes to the source sequence do not reach it.
            Owner.eventJournal.RecordOccurrence(new OccurrenceEvent
            {
                Id = occurrence.Id,
                OccurrenceId = occurrence.OccurrenceId,
                ObservationId = occurrence.ObservationId,
                ObservationSequence = occurrence.ObservationSequence,
                ObservationStartedAt = occurrence.ObservationStartedAt,
                ObservationReason = occurrence.ObservationReason,
                OccurrenceName = occurrence.OccurrenceName,
                ModelId = RunContext.Model.Id,
                ModelName = RunContext.Model.Name,
                UnitId = RunContext.Unit.Id,
                UnitName = RunContext.Unit.Name,
                Scope = OccurrenceEventScope.Run,
                RunId = Session.Id,
                ProcedureName = RunContext.Procedure.Name,
                Message = occurrence.Message,
                Severity = occurrence.Severity,
                Condition = occurrence.Condition,
                OnDelayMs = occurrence.OnDelayMs,
                OffDelayMs = occurrence.OffDelayMs,
                ReferencedChannelIds = occurrence.ReferencedChannelIds.ToList(),
                EventKind = occurrence.Kind,
                At = occurrence.At,
            });

            // Activated events notify the system and post an update, then return. Because of that
            // early return, only Cleared events reach PostOccurrenceEvent below; any other kind is
            // only journaled.
            if (occurrence.Kind == OccurrenceEventKind.Activated)
            {
                Owner.NotifySystemOfOccurrence(occurrence, RunContext.Unit.Name);
                Owner.PostOccurrenceUpdate(definition, RunContext.Unit.Name);
                return;
            }

            if (occurrence.Kind is OccurrenceEventKind.Activated or OccurrenceEventKind.Cleared)
                Owner.PostOccurrenceEvent(definition, RunContext.Unit.Name, occurrence.Kind, occurrence.Message);
        }

        internal void ReportConditionError(OccurrenceDefinition definition, OccurrenceConditionError error)
            => Owner.RecordOccurrenceError(definition, RunContext.Unit, error);
    }

    private sealed class OccurrenceNotifier
    {
        public ProcessService Owner = null!;
        public OccurrenceDefinition Definition = null!;
        public string UnitName = null!;

        /// <summary>
        /// Maps Warning to a warning, Critical to an error and anything else to info. The message
        /// is the definition name alone when its Message is blank, otherwise "Name: Message". The
        /// title is localized with the unit name, and the notification dismisses itself after eight
        /// seconds.
        /// </summary>
        internal void ShowNotification()
        {
            Owner.notificationService.Show(new Notification
            {
                Severity = Definition.Severity switch
                {
                    OccurrenceSeverity.Warning => NotificationSeverity.Warning,
                    OccurrenceSeverity.Critical => NotificationSeverity.Error,
                    _ => NotificationSeverity.Info,
                },
                Title = Owner.localizer["Occurrence_NotificationTitle", UnitName],
                Message = string.IsNullOrWhiteSpace(Definition.Message)
                    ? Definition.Name
                    : Definition.Name + ": " + Definition.Message,
                AutoDismiss = TimeSpan.FromSeconds(8),
            });
        }
    }

    private sealed class OccurrenceEventPoster
    {
        public ProcessService Owner = null!;
        public OccurrenceEventKind Kind;
        public string SignalName = null!;
        public OccurrenceDefinition Definition = null!;
        public string Detail = null!;

        internal void ShowSignalNotification()
        {
            Owner.notificationService.Show(new Notification
            {
                Severity = Kind == OccurrenceEventKind.Activated
                    ? NotificationSeverity.Warning
                    : NotificationSeverity.Info,
                Title = Owner.localizer["Occurrence_SignalNotificationTitle", SignalName],
                Message = Definition.Name + ": " + Detail,
                AutoDismiss = TimeSpan.FromSeconds(8),
            });
        }
    }

    private sealed class PollingStarter
    {
        public ProcessService Owner = null!;
        public CancellationTokenSource CancelSource = null!;

        /// <summary>
        /// Binds the service's polling loop to this source's token, so the loop can be started as a
        /// parameterless delegate.
        /// </summary>
        internal Task RunPollingAsync()
            => Owner.RunPollingAsync(CancelSource.Token);
    }

    private sealed partial class LabelResolver
    {
        /// <summary>
        /// Lookups use whatever key comparer the supplied dictionary was built with.
        /// </summary>
        public IReadOnlyDictionary<string, string> Labels = null!;

        /// <summary>The label of an identifier, or the identifier itself when it has none.</summary>
        internal string Resolve(string identifier)
            => Labels.TryGetValue(identifier, out var label) ? label : identifier;
    }
}
