/*
 * Small delegate targets and capture classes used by ProcessService in LINQ queries and deferred
 * calls. The nested cache class groups the selectors, predicates and key builders for sessions,
 * occurrences, productivity rows, procedures, actions and interlock state. Two of its selectors
 * are stored in fields on first use through ??=. Each capture class gets its fields assigned
 * first; its method is then run as a delegate that forwards those values to a ProcessService
 * method such as SaveCopiedModel, RunPinnedAliasSet or SetMetadataCounterNextValueCoreAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Admission;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Models;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Events.Entities;
using Lab.Desktop.Domain.Features.Events.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Interlocks;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Productivity;
using Lab.Desktop.Domain.Features.Process.Sessions;

namespace ProcessRuntime;

internal sealed partial class ProcessService : IProcessService, IRuntimeProcessLifecycle, IOccurrenceEpisodeReader, IOccurrenceWatcher, IAsyncDisposable
{
    private sealed partial class DelegateCache
    {
        /// <summary>
        /// Picks one session per group: the latest StartedAt wins, and equal start times fall back
        /// to the larger Id. For example, two sessions both started at 10:00 resolve to the one
        /// with the higher Guid. The ??= assignments create each key delegate once and reuse it on
        /// later calls. First would throw on an empty sequence, but GroupBy groups always hold at
        /// least one element.
        /// </summary>
        internal DaqSession GetGroupKey(IGrouping<Guid, DaqSession> sessions) =>
            sessions
                .OrderByDescending(SessionStartTime ??= Instance.GetStartedAt)
                .ThenByDescending(IdSelector ??= Instance.GetSessionId)
                .First();

        internal DateTimeOffset GetStartedAt(DaqSession session) => session.StartedAt;

        internal Guid GetSessionId(DaqSession session) => session.Id;

        /// <summary>
        /// The entry's Id, LogicActionId and VerdictFilter come from the command (Item2), and only
        /// the Name comes from the action (Item1).
        /// </summary>
        internal ProcessActionEntry AutomationId((ProcessAction, ProcessActionCommand) pair) =>
            new ProcessActionEntry(pair.Item2.Id, pair.Item1.Name, pair.Item2.LogicActionId, pair.Item2.VerdictFilter);

        /// <summary>
        /// The (Guid, Guid) key is dropped, so the diagnostic keeps only the failing unit's name
        /// and its error.
        /// </summary>
        internal OccurrenceEvaluationDiagnostic GetCurrentObservation(KeyValuePair<(Guid, Guid), EvaluationFailure> pair) =>
            new OccurrenceEvaluationDiagnostic(pair.Value.UnitName, pair.Value.Error);

        internal string GetUnitName(OccurrenceEvaluationDiagnostic diagnostic) => diagnostic.UnitName;

        /// <summary>
        /// The error is turned into display text through its own ToString.
        /// </summary>
        internal string GetErrorText(OccurrenceEvaluationDiagnostic diagnostic) => diagnostic.Error.ToString();

        internal DateTimeOffset GetEventTime(RunOccurrenceEvent occurrence) => occurrence.At;

        internal OccurrenceObservationSnapshot GetCurrentObservation(KeyValuePair<(Guid, Guid), OccurrenceJudge> pair) =>
            pair.Value.CurrentObservation;

        /// <summary>
        /// A snapshot counts only if it is active and its condition is also confirmed; an active
        /// but unconfirmed snapshot returns false.
        /// </summary>
        internal bool IsConfirmedActive(OccurrenceObservationSnapshot snapshot) =>
            snapshot.HasConfirmedCondition && snapshot.IsActive;

        /// <summary>
        /// Only Activated events pass, so every other event kind is filtered out.
        /// </summary>
        internal bool IsProcessEvent(OccurrenceEvent occurrence) => occurrence.EventKind == OccurrenceEventKind.Activated;

        internal DateTimeOffset GetOccurrenceTime(OccurrenceEvent occurrence) => occurrence.At;

        internal DateTimeOffset GetOccurrenceAt(OccurrenceEvent occurrence) => occurrence.At;

        /// <summary>
        /// True for events raised outside a run (scope OutsideRun).
        /// </summary>
        internal bool IsScopeGlobal(OccurrenceEvent occurrence) => occurrence.Scope == OccurrenceEventScope.OutsideRun;

        /// <summary>
        /// Guards GetCycleIndex and GetCycleIndexValue, which read CycleIndex.Value and throw when
        /// it is null. Filter with this before projecting.
        /// </summary>
        internal bool HasCycleIndex(RunProductivityRecord record) => record.IsCompleted && record.CycleIndex.HasValue;

        internal int GetCycleIndex(RunProductivityRecord record) => record.CycleIndex.Value;

        /// <summary>
        /// A record counts as a successful cycle only if it is completed, has a cycle index and has
        /// an Ok outcome. An unfinished record returns false even when its outcome is Ok.
        /// </summary>
        internal bool IsSuccessfulCycle(RunProductivityRecord record) =>
            record.IsCompleted && record.CycleIndex.HasValue && record.Outcome == ProductivityOutcome.Ok;

        internal int GetCycleIndexValue(RunProductivityRecord record) => record.CycleIndex.Value;

        internal bool IsRecordCompleted(RunProductivityRecord record) => record.IsCompleted;

        internal bool IsRunning(ProductivityContext context) => context.Running;

        internal Task<bool> GetDrainedTask(ProductivityContext context) => context.Drained.Task;

        /// <summary>
        /// A rebuild is needed only when all three hold: the projection is stale, the session was
        /// never imported, and it names a database file. An imported session is skipped even if its
        /// projection is stale.
        /// </summary>
        internal bool NeedsProductivityRebuild(DaqSession session) =>
            !session.IsProductivityProjectionCurrent && session.ImportedAt is null && !string.IsNullOrWhiteSpace(session.DatabaseFileName);

        internal bool IsRecordDone(RunProductivityRecord record) => record.IsCompleted;

        internal Guid GetRecordSessionId(RunProductivityRecord record) => record.SessionId;

        internal IEnumerable<Unit> GetModelUnits(ProcessModel model) => model.Units;

        internal Guid GetUnitId(Unit unit) => unit.Id;

        internal Guid GetCurrentObservation(KeyValuePair<Guid, UnitCacheEntry> entry) => entry.Key;

        internal bool HasCompletionTime(ProductivityProjectionRow row) => row.IsCompleted && row.CompletedAt.HasValue;

        /// <summary>
        /// Pairs the procedure id with the output unit after NormalizeKey. ToProductiveOutputKey
        /// builds procedure keys the same way, so the two sides can be matched on equal tuples.
        /// </summary>
        internal (Guid, string) ToOutputKey(ProductivityProjectionRow row) =>
            (row.ProcedureId, NormalizeKey(row.OutputUnit));

        internal (Guid, string) GetGroupKey(IGrouping<(Guid, string), ProductivityProjectionRow> group) => group.Key;

        internal List<ProductivityProjectionRow> GetGroupName(IGrouping<(Guid, string), ProductivityProjectionRow> group) =>
            group.ToList();

        /// <summary>
        /// Reads procedure members directly, so the procedure must not be null.
        /// IsProductivityTracked is the null-tolerant form.
        /// </summary>
        internal bool HasProductiveOutput(Procedure procedure) =>
            procedure.ProductivityEnabled && !string.IsNullOrWhiteSpace(procedure.ProductiveOutputUnit);

        internal (Guid, string) ToProductiveOutputKey(Procedure procedure) =>
            (procedure.Id, NormalizeKey(procedure.ProductiveOutputUnit));

        internal DateTimeOffset? GetCompletionTime(ProductivityProjectionRow row) => row.CompletedAt;

        internal double GetQuantity(ProductivityProjectionRow row) => row.Quantity;

        internal string GetProcedureName(ProcedureProductivitySnapshot snapshot) => snapshot.Name;

        internal string GetSnapshotOutputUnit(ProcedureProductivitySnapshot snapshot) => snapshot.OutputUnit;

        internal ProductivityQuantitySnapshot ToQuantitySnapshot(ProcedureProductivitySnapshot snapshot) =>
            new ProductivityQuantitySnapshot(
                snapshot.ProcedureId,
                ProductivityAddressKey.Output(snapshot.ProcedureId, snapshot.OutputUnit),
                snapshot.Name,
                snapshot.OutputUnit,
                snapshot.Quantity,
                snapshot.RatePerHour);

        internal string GetQuantityName(ProductivityQuantitySnapshot snapshot) => snapshot.Name;

        internal string GetQuantityOutputUnit(ProductivityQuantitySnapshot snapshot) => snapshot.OutputUnit;

        internal Guid GetIndicatorProcedureId(QuantityIndicatorSource source) => source.ProcedureId;

        internal string GetOutputUnitName(ProductivityProjectionRow row) => NormalizeKey(row.OutputUnit);

        internal string GetGroupKey(IGrouping<string, ProductivityProjectionRow> group) => group.Key;

        internal List<ProductivityProjectionRow> GetGroupName(IGrouping<string, ProductivityProjectionRow> group) =>
            group.ToList();

        /// <summary>
        /// The ?. together with == true makes a null procedure yield false instead of throwing.
        /// </summary>
        internal bool IsProductivityTracked(Procedure procedure) =>
            procedure?.ProductivityEnabled == true && !string.IsNullOrWhiteSpace(procedure.ProductiveOutputUnit);

        internal string GetProductiveUnitName(Procedure procedure) => NormalizeKey(procedure.ProductiveOutputUnit);

        internal DateTimeOffset? GetCompletionTimeOrNull(ProductivityProjectionRow row) => row.CompletedAt;

        /// <summary>
        /// Returns null for a null procedure.
        /// </summary>
        internal string GetProductiveOutputUnit(Procedure procedure) => procedure?.ProductiveOutputUnit;

        internal double GetRowQuantity(ProductivityProjectionRow row) => row.Quantity;

        /// <summary>
        /// Both the rate and the duration must be present and strictly positive. A null rate fails
        /// the is &gt; 0d pattern. This guards GetDurationHours and GetQuantityPerRate, which read
        /// .Value and divide by the rate.
        /// </summary>
        internal bool HasPositiveRate(ProductivityProjectionRow row) =>
            row.ReferenceOutputRatePerHour is > 0d
            && row.Duration is { } duration
            && duration > TimeSpan.Zero;

        internal double GetDurationHours(ProductivityProjectionRow row) => row.Duration.Value.TotalHours;

        /// <summary>
        /// Gives the hours the reference rate would need for this quantity. For example, 30 units
        /// at 60 per hour gives 0.5.
        /// </summary>
        internal double GetQuantityPerRate(ProductivityProjectionRow row) =>
            row.Quantity / row.ReferenceOutputRatePerHour.Value;

        /// <summary>
        /// Returns false only for the Aborted outcome, so that outcome is left out of counts.
        /// </summary>
        internal bool IsCountedOutcome(ProductivityProjectionRow row) =>
            row.Outcome is not (ProductivityOutcome.Aborted or ProductivityOutcome.Aborted);

        internal TimeSpan? GetDuration(ProductivityProjectionRow row) => row.Duration;

        /// <summary>
        /// A zero duration is accepted and a null one is rejected. This guards GetDurationValue,
        /// which reads .Value.
        /// </summary>
        internal bool IsNonNegativeDuration(TimeSpan? duration) =>
            duration.HasValue && duration.Value >= TimeSpan.Zero;

        internal TimeSpan GetDurationValue(TimeSpan? duration) => duration.Value;

        /// <summary>
        /// A missing duration adds 0 hours instead of throwing.
        /// </summary>
        internal double GetDurationHoursOrZero(ProductivityProjectionRow row) => row.Duration?.TotalHours ?? 0d;

        internal double GetQuantityValue(ProductivityProjectionRow row) => row.Quantity;

        /// <summary>
        /// A definition passes only when its armed mode is Always and it is enabled. Any other
        /// armed mode fails even when enabled.
        /// </summary>
        internal bool IsArmedAndEnabled(OccurrenceDefinition definition) =>
            definition.ArmedMode == OccurrenceArmedMode.Always && definition.Enabled;

        /// <summary>
        /// Builds the channel reference from the channel's id, its name passed through
        /// ChannelIdentifiers.Sanitize, and its data type. ToChannelDescriptor builds the same
        /// value.
        /// </summary>
        internal OccurrenceJudge.ChannelReference ToChannelIdentity(ProcessChannel channel) =>
            new OccurrenceJudge.ChannelReference(channel.Id, ChannelIdentifiers.Sanitize(channel.Name), channel.DataType);

        internal string GetIdentifier(OccurrenceJudge.ChannelReference reference) => reference.Identifier;

        internal OccurrenceJudge.ChannelReference ToChannelDescriptor(ProcessChannel channel) =>
            new OccurrenceJudge.ChannelReference(channel.Id, ChannelIdentifiers.Sanitize(channel.Name), channel.DataType);

        internal bool IsUnbound(DaqColumn column) => !column.IsBound;

        /// <summary>
        /// Returns true for Report commands, whatever the action is.
        /// </summary>
        internal bool FormatCommandLabel((ProcessAction, ProcessActionCommand) pair) =>
            pair.Item2.Kind == ProcessActionKind.Report;

        internal string GetActionKeyName((ProcessAction, ProcessActionCommand) pair) => GetActionFileName(pair.Item1);

        /// <summary>
        /// True when two or more actions share one file-name key. Count() walks the whole group.
        /// </summary>
        internal bool GetGroupKey(IGrouping<string, (ProcessAction, ProcessActionCommand)> group) => group.Count() > 1;

        internal string GetGroupName(IGrouping<string, (ProcessAction, ProcessActionCommand)> group) => group.Key;

        /// <summary>
        /// The counter scope key comes from the field and depends on both the unit id and the
        /// procedure id. The field's initial and maximum values are carried into the request
        /// unchanged.
        /// </summary>
        internal SequentialMetadataCounterRequest AutomationId((ProcedureContext, MetadataField) target) =>
            new SequentialMetadataCounterRequest(
                target.Item2.Id,
                target.Item2.CounterScopeKey(target.Item1.Unit.Id, target.Item1.Procedure.Id),
                target.Item2.InitialCounterValue,
                target.Item2.MaximumCounterValue);

        /// <summary>
        /// Orders ascending by Order, fitting the Comparison&lt;T&gt; shape used by List.Sort.
        /// </summary>
        internal int CompareByOrder(RunMetadataValue left, RunMetadataValue right) => left.Order.CompareTo(right.Order);

        internal ProcessActionCommand GetActionCommand((ProcessAction, ProcessActionCommand) pair) => pair.Item2;

        internal bool HasReportTemplate(ProcessActionCommand command) =>
            command.Kind == ProcessActionKind.Report && command.ReportTemplateId.HasValue;

        /// <summary>
        /// Start triggers map to 0 and every other trigger to 1, so in an ascending sort start
        /// commands come first.
        /// </summary>
        internal int GetTriggerOrder(ProcessActionCommand command) =>
            command.Trigger == ProcessActionTrigger.Start ? 0 : 1;

        /// <summary>
        /// Matches sessions that completed but have not been imported.
        /// </summary>
        internal bool IsStoppedNotImported(DaqSession session) =>
            session.State == DaqSessionState.Completed && session.ImportedAt is null;

        internal bool CanResume(DaqSession session) => session.IsResumable;

        internal Guid? GetUnitIdOrNull(DaqSession session) => session.UnitId;

        internal DateTimeOffset GetStartTime(DaqSession session) => session.StartedAt;

        internal Guid GetSessionIdentity(DaqSession session) => session.Id;

        internal DateTimeOffset GetStartTimestamp(DaqSession session) => session.StartedAt;

        internal Guid GetSessionGuid(DaqSession session) => session.Id;

        /// <summary>
        /// Reads UnitId.Value, which throws when the session has no unit. Use it only after a
        /// filter that rules out null.
        /// </summary>
        internal Guid GetUnitIdValue(DaqSession session) => session.UnitId.Value;

        internal int GetResultCycleIndex(RunCriterionResult result) => result.CycleIndex;

        internal int GetMarkerCycleIndex(RunCriterionWindowMarker marker) => marker.CycleIndex;

        internal bool IsColumnUnbound(DaqColumn column) => !column.IsBound;

        internal Guid GetLatchUnitId(StopInterlockLatch latch) => latch.UnitId;

        internal StopInterlockStatus AutomationId((Guid, InterlockState) entry) => entry.Item2.Status;

        internal Guid GetActionKeyName((ProcessModel, Unit) item) => item.Item2.Id;

        internal StopInterlockStatus GetQueryStatus(StatusChange change) => change.Status;

        internal StopInterlockStatus FormatCommandLabel((Guid, InterlockState) entry) => entry.Item2.Status;

        internal StopInterlockStatus GetQueryStatusValue(StatusChange change) => change.Status;

        /// <summary>
        /// Anything other than Tripped passes, including states that are neither tripped nor clear.
        /// </summary>
        internal bool IsNotTripped(StopInterlockStatus status) => status.State != StopInterlockState.Tripped;

        internal bool IsRoleWritable(ProcessChannel channel) => channel.Role.IsWritable();

        internal Guid GetSessionKey(DaqSession session) => session.Id;

        internal string GetActionCommand((ProcessModel, Unit) usage) => usage.Item2.Name;

        /// <summary>
        /// Lifting the tuple to a nullable lets an empty result be null, so it is not confused with
        /// a tuple of defaults.
        /// </summary>
        internal (ProcessModel, Unit)? ToNullableUsage((ProcessModel, Unit) item) => item;

        internal bool HasStopInterlock(ProcessModel model) => model.StopInterlockEnabled;

        internal IEnumerable<Guid> GetSessionIds(RunPreparation preparation) => preparation.SessionIds;

        internal Task GetCompletionTask(RunPreparation preparation) => preparation.Completion.Task;

        internal IEnumerable<ActiveRun> GetRuntimeEnds(RunPreparation preparation) => preparation.RuntimeEnds;

        /// <summary>
        /// Reading Value on the lazy completion creates the task if it does not exist yet.
        /// </summary>
        internal Task GetRuntimeCompletion(ActiveRun run) => run.Completion.Value;

        /// <summary>
        /// Checks IsValueCreated first, so this test never forces the lazy task to be created. A
        /// run whose completion was never created counts as not finished.
        /// </summary>
        internal bool IsRuntimeFinished(ActiveRun run) =>
            run.Completion.IsValueCreated && run.Completion.Value.IsCompleted;

        internal bool IsNotBlank(string value) => !string.IsNullOrWhiteSpace(value);

        internal bool IsNotEmpty(Guid id) => id != Guid.Empty;

        internal Guid GetIdentity(Guid id) => id;

        /// <summary>
        /// True for groups with at least two elements. It stops after the second one, unlike
        /// Count().
        /// </summary>
        internal bool GetGroupKey(IGrouping<Guid, Guid> group) => group.Skip(1).Any();

        internal Task GetFinishedTask(RunPreparation preparation) => preparation.Completion.Task;

        internal string GetUnitLabel(Unit unit) => unit.Name;
    }

    /// <summary>
    /// Holds the owner, model and token so that Execute can run later as a delegate. It saves the
    /// model with no overrides and no target model.
    /// </summary>
    private sealed class ModelRunContext
    {
        public ProcessService Owner;
        public ProcessModel Model;
        public CancellationToken Token;

        internal Task Execute() => Owner.SaveCopiedModel(Model, null, Token, null);
    }

    private sealed class AliasRunContext
    {
        public ProcessService Owner;
        public ProcessModel Model11;
        public CancellationToken Token;
        /// <summary>
        /// Passed as the last SaveCopiedModel argument, unlike the other capture classes, which
        /// pass null there.
        /// </summary>
        public ProcessModel TargetModel;

        internal Task ExecuteWithAlias() => Owner.SaveCopiedModel(Model11, null, Token, TargetModel);
    }

    private sealed class OverrideRunContext
    {
        public ProcessService Owner;
        public ProcessModel Model;
        /// <summary>
        /// Passed to SaveCopiedModel as its overrides argument; the other capture classes pass
        /// null.
        /// </summary>
        public IReadOnlyDictionary<string, string> Overrides;
        public CancellationToken Token;

        internal Task ExecuteWithOverrides() => Owner.SaveCopiedModel(Model, Overrides, Token, null);
    }

    private sealed class ApplyAliasClosure
    {
        public ProcessService Owner;
        public Guid LeftId;
        public Guid RightId;
        public CancellationToken Token;

        /// <summary>
        /// Forwards the two captured ids and the token to RunPinnedAliasSet and returns its bool
        /// result.
        /// </summary>
        internal Task<bool> ExecuteAsync() => Owner.RunPinnedAliasSet(LeftId, RightId, Token);
    }

    private sealed class AliasApplier
    {
        public Guid UnitId;
        public AliasSet Aliases;
        public ProcessModel Model;
        public Unit Unit;
        public ProcessService Owner;
        public CancellationToken Token;
        public Procedure Procedure;

        /// <summary>
        /// True when the given model contains a unit with the captured UnitId.
        /// </summary>
        internal bool HasUnit(ProcessModel model) => model.FindUnit(UnitId) is not null;

        /// <summary>
        /// Applies the alias set to the model and unit in memory, then saves, then logs. The log
        /// line is written only after the save completes, so a failed save logs nothing. The unit
        /// appears in the log as "model · unit".
        /// </summary>
        internal async Task ApplyAliasesAsync()
        {
            Aliases.ApplyTo(Model, Unit);
            await Owner.SaveCopiedModel(Model, null, Token, null);
            AppLog.For(LogSource.Process).Information(
                "Alias set pinned: '{Set}' applied to '{Unit}' by staging '{Procedure}'",
                Aliases.Name,
                $"{Model.Name} · {Unit.Name}",
                Procedure.Name);
        }
    }

    private sealed class CounterFieldMatcher
    {
        public Guid FieldId;

        /// <summary>
        /// Matches counter states that belong to the captured metadata field.
        /// </summary>
        internal bool MatchesFieldId(MetadataCounterState state) => state.MetadataFieldId == FieldId;
    }

    private sealed class CounterNextValueClosure
    {
        public ProcessService Owner;
        public Guid StateId;
        public long NextValue;
        public CancellationToken Token;

        /// <summary>
        /// Forwards the captured state id, next value and token to the core setter.
        /// </summary>
        internal Task SetNextValueAsync() => Owner.SetMetadataCounterNextValueCoreAsync(StateId, NextValue, Token);
    }

    private sealed class CounterIdFilter
    {
        public Guid CounterId;

        /// <summary>
        /// Matches the counter state by its own Id, not by its field id.
        /// </summary>
        internal bool MatchesCounterId(MetadataCounterState state) => state.Id == CounterId;
    }

    private sealed partial class FieldLookupContext
    {
        public MetadataCounterState CounterState;
        public MetadataField Field;
        public Func<MetadataField, bool> FieldPredicate;

        /// <summary>
        /// Compares each field's Id with CounterState.MetadataFieldId. CounterState must be
        /// assigned before this predicate runs.
        /// </summary>
        internal bool MatchesField(MetadataField field) => field.Id == CounterState.MetadataFieldId;
    }
}
