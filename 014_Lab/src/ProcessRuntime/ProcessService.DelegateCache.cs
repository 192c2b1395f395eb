/*
 * Holds one shared DelegateCache instance and a set of static delegate fields for ProcessService
 * queries. The fields' signatures match the instance's small selector and predicate methods, each
 * a one-step test or projection of the kind LINQ's Where, Select, GroupBy and ToDictionary accept.
 * The checks cover task completion, unit and automation tuples, duplicate channel numbers and
 * names, metadata counter keys, interlock latches and DAQ session liveness. The instance keeps no
 * state, so its methods give the same result for the same input whichever delegate or thread calls
 * them. A static field that has not been assigned holds null, like any reference-type static.
 */
using Admission;
using Lab.Desktop.Application.Models;
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Events.Entities;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Interlocks;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Productivity;
using Lab.Desktop.Domain.Features.Process.Sessions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
namespace ProcessRuntime;

internal sealed partial class ProcessService : IProcessService, IRuntimeProcessLifecycle, IOccurrenceEpisodeReader, IOccurrenceWatcher, IAsyncDisposable
{
    [System.Serializable]
    private sealed partial class DelegateCache
    {
        /// <summary>
        /// Single stateless instance. A delegate built from one of the methods below needs an
        /// object to bind to, and this one serves every such delegate.
        /// </summary>
        public static readonly DelegateCache Instance = new DelegateCache();

        /// <summary>
        /// Pending means not IsCompleted, so IsTaskPending fits this field and is the exact
        /// negation of TaskCompleted.
        /// </summary>
        public static Func<Task, bool> TaskPending;

        public static Predicate<Task> TaskCompleted;

        /// <summary>
        /// Expands a model into one (model, unit) pair per unit. These pairs then pass through
        /// HasAutomation, WithAutomation and AutomationIdOf in that order.
        /// </summary>
        public static Func<ProcessModel, IEnumerable<(ProcessModel, Unit)>> UnitPairsOf;

        public static Func<(ProcessModel, Unit), bool> HasAutomation;

        public static Func<(ProcessModel, Unit), (ProcessModel, Unit, UnitAutomation)> WithAutomation;

        public static Func<(ProcessModel, Unit, UnitAutomation), Guid> AutomationIdOf;

        public static Func<UnitAutomationCommandSource, ProcessRunCommand> CommandOf;

        /// <summary>
        /// Takes a command source paired with one of its items, matching the tuples that
        /// IsReleasedSample, FormatCommandLabel and IsStartCommand accept.
        /// </summary>
        public static Func<(UnitAutomationCommandSource, CommandSourceItem), bool> IsGoodBooleanSample;

        public static Func<(UnitAutomationCommandSource, CommandSourceItem), string> CommandSampleLabel;

        public static Func<(UnitAutomationCommandSource, CommandSourceItem), bool> IsNoneCommand;

        public static Func<UnitAutomationReturnMapping, UnitAutomationReturnKind> ReturnKindOf;

        public static Predicate<Task> TaskFinished;

        /// <summary>
        /// Same signature as ReturnKindOf; SelectReturnKind and SelectReturnKindAlt both fit either
        /// field.
        /// </summary>
        public static Func<UnitAutomationReturnMapping, UnitAutomationReturnKind> ReturnKindSelector;

        public static Func<DaqSession, bool> SessionIsActive;

        public static Func<ProcessChannel, int> ChannelNumber;

        /// <summary>
        /// Used on channels grouped by ChannelNumber; true marks a number shared by two or more
        /// channels.
        /// </summary>
        public static Func<IGrouping<int, ProcessChannel>, bool> HasDuplicateChannelNumber;

        public static Func<ProcessChannel, string> SanitizedChannelName;

        /// <summary>
        /// Used on channels grouped by SanitizedChannelName, so two raw names that sanitize to the
        /// same string count as a collision.
        /// </summary>
        public static Func<IGrouping<string, ProcessChannel>, bool> HasDuplicateChannelName;

        public static Func<StopInterlockLatch, Guid> LatchUnitId;

        public static Func<MetadataCounterState, string> CounterScopeKey;

        public static Func<ProcessModel, IEnumerable<MetadataField>> MetadataFieldsOf;

        /// <summary>
        /// Composite key of field id and scope key; value tuples compare by their members, so equal
        /// pairs match as dictionary or grouping keys.
        /// </summary>
        public static Func<MetadataCounterState, (Guid, string)> CounterStateKey;

        public static Func<MetadataCounterState, MetadataCounterState> IdentityCounterState;

        public static Func<StopInterlockLatch, Guid> LatchUnitIdKey;

        public static Func<Unit, Guid> UnitIdOf;

        public static Func<Unit, Guid> UnitIdSelector;

        public static Func<Device, IEnumerable<Tag>> DeviceTags;

        public static Func<Tag, Guid> TagId3;

        public static Func<VariableDefinition, Guid> VariableId2;

        public static Func<OccurrenceDefinition, bool> IsArmedOccurrence;

        public static Func<OccurrenceDefinition, bool> IsArmedOccurrenceCheck;

        public static Func<ProcessChannel, bool> IsReadableChannel2;

        public static Func<ChartPlotPresentation, ChartAxisPresentation> PlotYAxis;

        public static Func<ActiveRun, Task> RunCompletion;

        public static Func<EngineeringLeaseHolder, DeferredAction> EngineeringLeaseOf;

        public static Func<KeyValuePair<(Guid, ProcessActionTrigger), Task>, Task> TriggerTaskOf;

        public static Func<RunDatabaseRowValue, DatabaseRowValue> ToDatabaseRow;

        public static Func<DatabaseColumnMapping, bool> IsMappedColumn;

        public static Func<DaqSession, bool> IsLiveSession;

        public static Func<DaqSession, Guid> SessionUnitId;

        public static Func<DaqSession, DateTimeOffset> SessionStartTime;

        public static Func<DaqSession, Guid> IdSelector;

        /// <summary>
        /// Picks one session from each group of sessions that share a unit id.
        /// </summary>
        public static Func<IGrouping<Guid, DaqSession>, DaqSession> LatestSessionPerUnit;

        public static Func<(ProcessAction, ProcessActionCommand), ProcessActionEntry> ActionEntryOf;

        public static Func<KeyValuePair<(Guid, Guid), EvaluationFailure>, OccurrenceEvaluationDiagnostic> OccurrenceDiagnosticOf;

        public static Func<OccurrenceEvaluationDiagnostic, string> DiagnosticMessage;

        public static Func<OccurrenceEvaluationDiagnostic, string> DiagnosticKey;

        public static Func<RunOccurrenceEvent, DateTimeOffset> OccurrenceEventTime;

        public static Func<KeyValuePair<(Guid, Guid), OccurrenceJudge>, OccurrenceObservationSnapshot> ObservationSnapshotOf;

        public static Func<OccurrenceObservationSnapshot, bool> HasObservationSnapshot;

        public static Func<OccurrenceEvent, bool> IsOccurrenceEvent;

        public static Func<OccurrenceEvent, DateTimeOffset> EventTimestamp;

        public static Func<OccurrenceEvent, DateTimeOffset> EventOccurredAt;

        public static Func<OccurrenceEvent, bool> IsOccurrenceEventFlag;

        public static Func<RunProductivityRecord, bool> IsProductivityRecord;

        public static Func<RunProductivityRecord, int> ProductivityRecordCount;

        public static Func<RunProductivityRecord, bool> IsCountedRecord;

        public static Func<RunProductivityRecord, int> RecordCountValue;

        public static Func<RunProductivityRecord, bool> IsRecordValid;

        public static Func<ProductivityContext, bool> IsRunTaskReady;

        public static Func<ProductivityContext, Task<bool>> RunTaskCompletedAsync;

        public static Func<DaqSession, bool> IsSessionRunning;

        public static Func<RunProductivityRecord, bool> IsRecordComplete;

        public static Func<RunProductivityRecord, Guid> RecordUnitId;

        public static Func<ProcessModel, IEnumerable<Unit>> UnitsOf;

        public static Func<Unit, Guid> UnitIdOfUnit;

        public static Func<KeyValuePair<Guid, UnitCacheEntry>, Guid> UnitRunId;

        public static Func<ProductivityProjectionRow, bool> IsProjectionRowValid;

        public static Func<ProductivityProjectionRow, (Guid, string)> ProjectionRowKey;

        public static Func<IGrouping<(Guid, string), ProductivityProjectionRow>, (Guid, string)> GroupProjectionKey;

        public static Func<IGrouping<(Guid, string), ProductivityProjectionRow>, List<ProductivityProjectionRow>> GroupProjectionRows;

        public static Func<Procedure, bool> IsProcedureEligible;

        public static Func<Procedure, (Guid, string)> ProcedureKey;

        public static Func<ProductivityProjectionRow, DateTimeOffset?> ProjectionRowEnd;

        public static Func<ProductivityProjectionRow, double> ProjectionRowDuration;

        public static Func<ProcedureProductivitySnapshot, string> ProcedureSnapshotName;

        public static Func<ProcedureProductivitySnapshot, string> ProcedureSnapshotCode;

        public static Func<ProcedureProductivitySnapshot, ProductivityQuantitySnapshot> ProcedureQuantity;

        public static Func<ProductivityQuantitySnapshot, string> QuantityName;

        public static Func<ProductivityQuantitySnapshot, string> QuantityUnit;

        public static Func<QuantityIndicatorSource, Guid> QuantitySourceId;

        public static Func<ProductivityProjectionRow, string> ProjectionRowName;

        public static Func<IGrouping<string, ProductivityProjectionRow>, string> GroupName2;

        public static Func<IGrouping<string, ProductivityProjectionRow>, List<ProductivityProjectionRow>> GroupRows;

        public static Func<Procedure, bool> IsProcedureNamed;

        public static Func<Procedure, string> ProcedureName2;

        public static Func<ProductivityProjectionRow, DateTimeOffset?> ProjectionRowStart;

        public static Func<Procedure, string> ProcedureLabel;

        public static Func<ProductivityProjectionRow, double> ProjectionRowSeconds;

        public static Func<ProductivityProjectionRow, bool> IsProjectionRowDefined;

        public static Func<ProductivityProjectionRow, double> ProjectionRowValue;

        public static Func<ProductivityProjectionRow, double> ProjectionRowTotal;

        public static Func<ProductivityProjectionRow, bool> IsProjectionRowTimed;

        public static Func<ProductivityProjectionRow, TimeSpan?> ProjectionRowSpan;

        public static Func<TimeSpan?, bool> IsSpanPresent;

        public static Func<TimeSpan?, TimeSpan> SpanOrZero;

        public static Func<ProductivityProjectionRow, double> ProjectionRowLag;

        public static Func<ProductivityProjectionRow, double> ProjectionRowOffset;

        public static Func<OccurrenceDefinition, bool> IsArmedOccurrenceEnabled;

        public static Func<ProcessChannel, OccurrenceJudge.ChannelReference> ChannelBindingOf;

        public static Func<OccurrenceJudge.ChannelReference, string> BindingLabel;

        public static Func<ProcessChannel, OccurrenceJudge.ChannelReference> ChannelBindingSelector;

        public static Func<DaqColumn, bool> IsMappedDaqColumn;

        public static Func<(ProcessAction, ProcessActionCommand), bool> IsActionCommandValid;

        public static Func<(ProcessAction, ProcessActionCommand), string> ActionCommandName;

        public static Func<IGrouping<string, (ProcessAction, ProcessActionCommand)>, bool> IsActionGroupValid;

        public static Func<IGrouping<string, (ProcessAction, ProcessActionCommand)>, string> ActionGroupName;

        public static Func<(ProcedureContext, MetadataField), SequentialMetadataCounterRequest> MetadataCounterRequestOf;

        /// <summary>
        /// Comparison delegate, the form List.Sort accepts, rather than a key selector.
        /// </summary>
        public static Comparison<RunMetadataValue> CompareRunMetadata;

        public static Func<(ProcessAction, ProcessActionCommand), ProcessActionCommand> ActionCommandOf;

        public static Func<ProcessActionCommand, bool> IsCommandNonEmpty;

        public static Func<ProcessActionCommand, int> CommandCode;

        public static Func<DaqSession, bool> IsSessionOpen;

        public static Func<DaqSession, bool> IsSessionClosed;

        public static Func<DaqSession, Guid?> SessionNullableId;

        public static Func<DaqSession, DateTimeOffset> SessionCreatedAt;

        public static Func<DaqSession, Guid> SessionGuid;

        public static Func<DaqSession, DateTimeOffset> SessionEndedAt;

        public static Func<DaqSession, Guid> SessionIdValue;

        public static Func<DaqSession, Guid> SessionRefId;

        public static Func<RunCriterionResult, int> CriterionResultIndex;

        public static Func<RunCriterionWindowMarker, int> WindowMarkerIndex;

        public static Func<DaqColumn, bool> IsDaqColumnEnabled;

        public static Func<StopInterlockLatch, Guid> LatchId;

        public static Func<(Guid, InterlockState), StopInterlockStatus> StopStatusOf;

        public static Func<(ProcessModel, Unit), Guid> UnitKeyOf;

        public static Func<StatusChange, StopInterlockStatus> InterlockStatusOf;

        public static Func<(Guid, InterlockState), StopInterlockStatus> StopStatusByKey;

        public static Func<StatusChange, StopInterlockStatus> InterlockStateStatus;

        public static Func<StopInterlockStatus, bool> IsStopStatusActive;

        public static Func<ProcessChannel, bool> IsChannelRecordable;

        public static Func<DaqSession, Guid> SessionIdSelector;

        public static Func<(ProcessModel, Unit), string> UnitLabel;

        public static Func<(ProcessModel, Unit), (ProcessModel, Unit)?> NullableUnitPair;

        public static Func<ProcessModel, bool> IsModelEnabled;

        public static Func<ProcessModel, IEnumerable<(ProcessModel, Unit)>> ModelUnitPairs;

        public static Func<RunPreparation, IEnumerable<Guid>> RunIdsOf;

        public static Func<RunPreparation, Task> RunBatchCompletion;

        public static Func<RunPreparation, IEnumerable<ActiveRun>> RunHandlesOf;

        public static Func<ActiveRun, Task> RunHandleCompletion;

        public static Func<ActiveRun, bool> IsRunHandleActive;

        /// <summary>
        /// Guid, string and grouping helpers that sit beside the model, run and unit selectors
        /// around them.
        /// </summary>
        public static Func<string, bool> IsNonEmptyString;

        public static Func<Guid, bool> IsGuidPresent;

        public static Func<Guid, Guid> GuidIdentity;

        public static Func<IGrouping<Guid, Guid>, bool> IsGuidGroupNonEmpty;

        public static Func<RunPreparation, Task> RunBatchFinish;

        public static Func<Unit, string> UnitLabelOf;

        /// <summary>
        /// True while the task has not reached any final state. In .NET, IsCompleted also turns
        /// true for faulted and canceled tasks, so those count as no longer pending.
        /// </summary>
        internal bool IsTaskPending(Task ct)
        {
            return !ct.IsCompleted;
        }

        /// <summary>
        /// Same test as IsTaskFinished. A faulted or canceled task also counts as done here.
        /// </summary>
        internal bool IsTaskDone(Task ct)
        {
            return ct.IsCompleted;
        }

        /// <summary>
        /// Keeps only pairs whose unit has an Automation object. Use it before AttachAutomation so
        /// the third tuple member is non-null.
        /// </summary>
        internal bool UnitHasAutomation((ProcessModel, Unit) item)
        {
            return item.Item2.Automation != null;
        }

        /// <summary>
        /// Widens the pair into a triple that carries the unit's Automation. The result is null for
        /// units without one unless UnitHasAutomation filtered first.
        /// </summary>
        internal (ProcessModel, Unit, UnitAutomation) AttachAutomation((ProcessModel, Unit) item)
        {
            return (item.Item1, item.Item2, item.Item2.Automation);
        }

        /// <summary>
        /// Returns the Id of the unit in the triple (Item2), not an id read from the UnitAutomation
        /// in Item3.
        /// </summary>
        internal Guid AutomationId((ProcessModel, Unit, UnitAutomation) item)
        {
            return item.Item2.Id;
        }

        internal ProcessRunCommand SelectCommand(UnitAutomationCommandSource ct)
        {
            return ct.Command;
        }

        /// <summary>
        /// True only when the item's quality is good, it is declared boolean, and its value
        /// converts to false. A converted true, or any other result, gives false. Example:
        /// QualityGood = true, BooleanDeclared = true, Value converting to false gives true. If
        /// either flag is false, Value is not read at all.
        /// </summary>
        internal bool IsReleasedSample((UnitAutomationCommandSource, CommandSourceItem) pair)
        {
            CommandSourceItem item = pair.Item2;
            if (item.QualityGood && item.BooleanDeclared)
            {
                bool valueOrDefault = ValueConversion.ToBool(item.Value) == false;
                return valueOrDefault;
            }

            return false;
        }

        /// <summary>
        /// Joins the command and the item name with a colon. Enum interpolation uses the member
        /// name, so Start paired with an item named Run gives "Start:Run".
        /// </summary>
        internal string FormatCommandLabel((UnitAutomationCommandSource, CommandSourceItem) pair)
        {
            return $"{pair.Item1.Command}:{pair.Item2.Name}";
        }

        /// <summary>
        /// Tests only the command source's Command; the item half of the pair plays no part in the
        /// result.
        /// </summary>
        internal bool IsStartCommand((UnitAutomationCommandSource, CommandSourceItem) pair)
        {
            return pair.Item1.Command == ProcessRunCommand.Start;
        }

        internal UnitAutomationReturnKind SelectReturnKind(UnitAutomationReturnMapping ct)
        {
            return ct.Kind;
        }

        internal bool IsTaskFinished(Task ct)
        {
            return ct.IsCompleted;
        }

        internal UnitAutomationReturnKind SelectReturnKindAlt(UnitAutomationReturnMapping ct)
        {
            return ct.Kind;
        }

        internal bool IsSessionActiveCheck(DaqSession ct)
        {
            return ct.IsActive;
        }

        /// <summary>
        /// Key selector for grouping channels by number before HasMultipleChannels checks each
        /// group.
        /// </summary>
        internal int SelectChannelNumber(ProcessChannel ct)
        {
            return ct.Number;
        }

        /// <summary>
        /// Counts every member of the group. Example: three channels with Number 4 make one group
        /// with Count 3, giving true. A channel with a unique number gives false.
        /// </summary>
        internal bool HasMultipleChannels(IGrouping<int, ProcessChannel> ct)
        {
            return System.Linq.Enumerable.Count(ct) > 1;
        }

        /// <summary>
        /// The sanitized name is the grouping key for duplicate-name checks. Raw names that differ
        /// only in ways Sanitize erases end up in one group.
        /// </summary>
        internal string SanitizeChannelName(ProcessChannel ct)
        {
            return ChannelIdentifiers.Sanitize(ct.Name);
        }

        /// <summary>
        /// Same result as Count &gt; 1, but Skip(1).Any() stops after the second member instead of
        /// walking the whole group.
        /// </summary>
        internal bool HasMultipleChannelNames(IGrouping<string, ProcessChannel> ct)
        {
            return System.Linq.Enumerable.Any(System.Linq.Enumerable.Skip(ct, 1));
        }

        internal Guid SelectLatchUnitId(StopInterlockLatch ct)
        {
            return ct.UnitId;
        }

        internal string SelectScopeKey(MetadataCounterState ct)
        {
            return ct.ScopeKey;
        }

        internal IEnumerable<MetadataField> SelectMetadataFields(ProcessModel ct)
        {
            return ct.MetadataFields;
        }

        /// <summary>
        /// Counter identity is the metadata field id plus the scope key. The same field under two
        /// scope keys gives two separate counter states.
        /// </summary>
        internal (Guid, string) BuildCounterKey(MetadataCounterState ct)
        {
            return (ct.MetadataFieldId, ct.ScopeKey);
        }

        /// <summary>
        /// Identity element selector: a ToDictionary keyed by BuildCounterKey then stores each
        /// state object itself as the value.
        /// </summary>
        internal MetadataCounterState PassThroughCounterState(MetadataCounterState ct)
        {
            return ct;
        }

        internal Guid SelectLatchUnitIdAlt(StopInterlockLatch ct)
        {
            return ct.UnitId;
        }

        internal Guid SelectUnitId(Unit ct)
        {
            return ct.Id;
        }

        internal Guid SelectUnitIdAlt(Unit ct)
        {
            return ct.Id;
        }

        internal IEnumerable<Tag> SelectDeviceTags(Device ct)
        {
            return ct.Tags;
        }

        internal Guid SelectTagId(Tag ct)
        {
            return ct.Id;
        }

        internal Guid SelectVariableId(VariableDefinition ct)
        {
            return ct.Id;
        }

        /// <summary>
        /// Requires both Enabled and ArmedMode Always. A disabled definition is rejected whatever
        /// its armed mode.
        /// </summary>
        internal bool IsArmedEnabled(OccurrenceDefinition ct)
        {
            return ct.Enabled && ct.ArmedMode == OccurrenceArmedMode.Always;
        }

        /// <summary>
        /// Gives the same result as IsArmedEnabled, with the mode read only after Enabled is true.
        /// </summary>
        internal bool IsArmedEnabledCheck(OccurrenceDefinition ct)
        {
            if (ct.Enabled)
            {
                return ct.ArmedMode == OccurrenceArmedMode.Always;
            }

            return false;
        }

        /// <summary>
        /// Readability comes from the channel's Role through the IsReadable extension, not from the
        /// channel itself.
        /// </summary>
        internal bool IsReadableChannel(ProcessChannel ct)
        {
            return ct.Role.IsReadable();
        }

        internal ChartAxisPresentation SelectYAxis(ChartPlotPresentation ct)
        {
            return ct.YAxis;
        }

        /// <summary>
        /// Returns the Value of the run's Completion member, so a selection yields one Task per
        /// active run, which can then be awaited together.
        /// </summary>
        internal Task SelectCompletion(ActiveRun ct)
        {
            return ct.Completion.Value;
        }

        internal DeferredAction SelectEngineeringLease(EngineeringLeaseHolder ct)
        {
            return ct.EngineeringLease;
        }

        /// <summary>
        /// Drops the (unit id, trigger) key and keeps the task stored for that key.
        /// </summary>
        internal Task SelectTriggerTask(KeyValuePair<(Guid, ProcessActionTrigger), Task> pair)
        {
            return pair.Value;
        }

        /// <summary>
        /// Builds a fresh DatabaseRowValue from the row's column and the result of ToValue(), so
        /// each call converts once per row.
        /// </summary>
        internal DatabaseRowValue ToDatabaseRowValue(RunDatabaseRowValue ct)
        {
            return new DatabaseRowValue(ct.Column, ct.ToValue());
        }

        /// <summary>
        /// Treats the SourceKind enum's zero value (its default) as unmapped. Any other kind keeps
        /// the mapping.
        /// </summary>
        internal bool HasSourceKind(DatabaseColumnMapping ct)
        {
            return ct.SourceKind != 0;
        }

        /// <summary>
        /// A session counts as live only when it has a unit id, has not been imported (ImportedAt
        /// is null), and its state lies in the range 3 to 5 inclusive. Casting state - 3 to uint
        /// folds both bounds into one test. State 5 gives 2, so true. State 6 gives 3, so false.
        /// State 2 gives -1, which wraps to 4294967295 and is also false.
        /// </summary>
        internal bool IsSessionLive(DaqSession ct)
        {
            if (ct.UnitId.HasValue && ct.ImportedAt is null)
            {
                DaqSessionState state = ct.State;
                bool result = (uint)(state - 3) <= 2u;
                return result;
            }

            return false;
        }

        /// <summary>
        /// Reading Value on an empty nullable throws InvalidOperationException. Filter with
        /// IsSessionLive or another UnitId.HasValue check first, so only sessions with a unit reach
        /// this selector.
        /// </summary>
        internal Guid SelectSessionUnitId(DaqSession ct)
        {
            return ct.UnitId.Value;
        }
    }
}
