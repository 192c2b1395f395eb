/*
 * Evaluates acquisition rows against a list of criteria, keeping one mutable state per criterion
 * and persisting one result per criterion per cycle to the acquisition store. Producers on any
 * thread call Submit, the Notify methods and Complete or Suspend. These push items into an
 * unbounded single-reader channel, and one background loop handles the items in arrival order. The
 * constructor folds previously persisted results and window markers back in, so a resumed session
 * does not count a criterion twice or reopen one that is closed. Closed outcomes accumulate into a
 * run verdict where Nok outranks Indeterminate, which outranks Ok. An evidence snapshot is
 * republished after each step. A producer-side copy of the cycle tracker lets row submission
 * report window openings at once, while the loop's own tracker drives evaluation.
 */
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Repository;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Admission;

/// <summary>
/// Producer calls, serialized by _completionGate, write _producerClock, _accepting, _completionKind
/// and each state's WindowMarkerEmitted. The remaining evaluation state is written by the
/// constructor and by the pipeline task.
/// </summary>
internal sealed class CriterionEvaluator
{
    /// <summary>
    /// Progress of one criterion within the current cycle. Reset clears the per-cycle fields but
    /// keeps the setup-derived ones (names, column indices, SetupError) and WindowMarkerEmitted,
    /// which belongs to the producer side.
    /// </summary>
    private sealed class CriterionState
    {
        /// <summary>
        /// Deduplicates names with ordinal comparison, while AffectedChannelNames keeps them in
        /// first-seen order for error text.
        /// </summary>
        private readonly HashSet<string> _affectedChannelNames = new(StringComparer.Ordinal);

        public CriterionState(EvaluationCriterion criterion) => Criterion = criterion;
        public EvaluationCriterion Criterion { get; }
        public string ChannelName { get; set; } = string.Empty;
        public string ReferenceChannelName { get; set; } = string.Empty;
        /// <summary>
        /// -1 when the datalog does not record the channel, which also gives the criterion a
        /// SetupError.
        /// </summary>
        public int ColumnIndex { get; set; }
        public int ReferenceColumnIndex { get; set; }
        /// <summary>
        /// Non-null means the criterion is never evaluated; BuildResult turns it into an
        /// Indeterminate result carrying this text.
        /// </summary>
        public string? SetupError { get; set; }
        public bool Opened { get; set; }
        public DateTimeOffset? OpenedAt { get; set; }
        public bool Closed { get; set; }
        public CriterionOutcome Outcome { get; set; } = CriterionOutcome.Indeterminate;
        public int SamplesEvaluated { get; set; }
        public int SamplesOut { get; set; }
        public int SamplesUnavailable { get; set; }
        public int SamplesInvalid { get; set; }
        /// <summary>
        /// Largest positive excursion seen this cycle; stays null until a sample falls outside the
        /// limits.
        /// </summary>
        public double? Worst { get; set; }
        public SampleClassification LastClassification { get; set; }
        /// <summary>
        /// Null when the last sample was unavailable or invalid, so a Point criterion cannot read
        /// an older sample's verdict.
        /// </summary>
        public bool? LastOut { get; set; }
        public double? LastExcursion { get; set; }
        public double? LastValue { get; set; }
        public double? MinValue { get; set; }
        public double? MaxValue { get; set; }
        /// <summary>
        /// Set on restart from a persisted marker of the current cycle; without out samples the
        /// result becomes Indeterminate.
        /// </summary>
        public bool Interrupted { get; set; }
        /// <summary>
        /// True once a marker for this cycle is in the store, so HandleAsync does not append a
        /// second one.
        /// </summary>
        public bool MarkerPersisted { get; set; }
        /// <summary>
        /// Preferred over OpenedAt as WindowStartedAt, so a window resumed after restart reports
        /// its original start.
        /// </summary>
        public DateTimeOffset? MarkerOpenedAt { get; set; }
        /// <summary>
        /// Producer-side flag read and written only under _completionGate or in the constructor;
        /// Reset leaves it alone.
        /// </summary>
        public bool WindowMarkerEmitted { get; set; }
        public List<string> AffectedChannelNames { get; } = [];

        public void AddAffectedChannel(string name)
        {
            // Adds to the list only when the set accepted the name, so repeated failures on one
            // channel list it once.
            if (_affectedChannelNames.Add(name))
            {
                AffectedChannelNames.Add(name);
            }
        }

        /// <summary>
        /// Called for every state when a new cycle starts, before results already booked for that
        /// cycle are replayed over it.
        /// </summary>
        public void Reset()
        {
            Opened = false;
            OpenedAt = null;
            Closed = false;
            Outcome = CriterionOutcome.Indeterminate;
            SamplesEvaluated = 0;
            SamplesOut = 0;
            SamplesUnavailable = 0;
            SamplesInvalid = 0;
            Worst = null;
            LastClassification = SampleClassification.None;
            LastOut = null;
            LastExcursion = null;
            LastValue = null;
            MinValue = null;
            MaxValue = null;
            Interrupted = false;
            MarkerPersisted = false;
            MarkerOpenedAt = null;
            _affectedChannelNames.Clear();
            AffectedChannelNames.Clear();
        }
    }

    /// <summary>Cycle/segment/window state for one process snapshot.</summary>
    private struct CycleTracker
    {
        /// <summary>
        /// Segment -1 means no segment has started yet. A Segment-anchored criterion with a
        /// non-negative index therefore stays idle until the first segment change.
        /// </summary>
        public CycleTracker(int cycle, DateTimeOffset startedAt)
        {
            Cycle = cycle;
            CycleStartedAt = startedAt;
            Segment = -1;
            SegmentStartedAt = startedAt;
        }

        /// <summary>
        /// The tracker is a struct, so assigning it copies it; _clock and _producerClock advance
        /// independently.
        /// </summary>
        public int Cycle { readonly get; private set; }
        DateTimeOffset CycleStartedAt { readonly get; set; }
        bool HasCycleBoundary { readonly get; set; }
        int Segment { readonly get; set; }
        DateTimeOffset SegmentStartedAt { readonly get; set; }

        /// <summary>
        /// Returns the completed cycle only when the index grows. Example: with Cycle 3,
        /// AdvanceCycle(4) returns 3 and clears the segment to -1. AdvanceCycle(3) before any
        /// boundary only re-stamps CycleStartedAt and returns null. AdvanceCycle(2) changes
        /// nothing.
        /// </summary>
        public int? AdvanceCycle(int cycle, DateTimeOffset utcNow)
        {
            if (cycle <= Cycle)
            {
                // The first boundary for the cycle the tracker was created with re-bases the cycle
                // start to that moment. Later same-index signals are ignored.
                if (!HasCycleBoundary && cycle == Cycle)
                {
                    HasCycleBoundary = true;
                    CycleStartedAt = utcNow;
                }
                return null;
            }

            int completedCycle = Cycle;
            HasCycleBoundary = true;
            Cycle = cycle;
            CycleStartedAt = utcNow;
            Segment = -1;
            SegmentStartedAt = utcNow;
            return completedCycle;
        }

        /// <summary>Advances segment state and returns the previous index.</summary>
        public int AdvanceSegment(int segment, DateTimeOffset utcNow)
        {
            // No validation is done; repeating the current index still re-stamps SegmentStartedAt,
            // which restarts the stabilization wait.
            int previous = Segment;
            Segment = segment;
            SegmentStartedAt = utcNow;
            return previous;
        }

        /// <summary>
        /// Run criteria are always observing. TimeWindow criteria observe for cycle time in
        /// [WindowStartMs, WindowEndMs), where an end of zero or less means open-ended. Other
        /// anchors need the matching segment plus StabilizationMs since it began. Example: with
        /// start 1000 and end 5000, a row 500 ms into the cycle is Idle, 2000 ms is Observing and
        /// 5000 ms is Expired.
        /// </summary>
        public readonly WindowPhase GetWindowPhase(EvaluationCriterion criterion, DateTimeOffset utcNow)
        {
            double cycleMs = (utcNow - CycleStartedAt).TotalMilliseconds;
            bool active = criterion.Anchor switch
            {
                EvaluationAnchorKind.Run => true,
                EvaluationAnchorKind.TimeWindow => cycleMs >= criterion.WindowStartMs
                    && (criterion.WindowEndMs <= 0 || cycleMs < criterion.WindowEndMs),
                _ => Segment == criterion.SegmentIndex
                    && (utcNow - SegmentStartedAt).TotalMilliseconds >= criterion.StabilizationMs,
            };

            if (active)
            {
                return WindowPhase.Observing;
            }

            // Only bounded TimeWindow criteria expire. Segment windows close through
            // HandleSegmentBoundaryAsync or at cycle and run ends instead.
            return criterion.Anchor == EvaluationAnchorKind.TimeWindow
                && criterion.WindowEndMs > 0
                && cycleMs >= criterion.WindowEndMs
                ? WindowPhase.Expired
                : WindowPhase.Idle;
        }
    }

    private enum WindowPhase { Idle, Observing, Expired }
    /// <summary>
    /// None means no sample reached classification this cycle; BuildResult reports that case for
    /// Point criteria as having no final snapshot.
    /// </summary>
    private enum SampleClassification { None, Evaluated, Unavailable, Invalid }

    private enum EventKind { CycleStarted, CycleCompleted, SegmentChanged }
    private enum StopMode { None, Complete, Suspend, Fault }
    /// <summary>
    /// Completion, when present, is set by the loop after the item is handled, or faulted with the
    /// pipeline exception.
    /// </summary>
    private abstract record PipelineItem(TaskCompletionSource? Completion);
    private sealed record SampleItem(DaqAcquisition Row, TaskCompletionSource? Completion) : PipelineItem(Completion);
    private sealed record CycleStartedItem(int CycleIndex, DateTimeOffset At, TaskCompletionSource? Completion) : PipelineItem(Completion);
    private sealed record CycleCompletedItem(int CycleIndex, DateTimeOffset At, TaskCompletionSource? Completion) : PipelineItem(Completion);
    private sealed record SegmentChangedItem(int SegmentIndex, DateTimeOffset At, TaskCompletionSource? Completion) : PipelineItem(Completion);
    /// <summary>
    /// The timestamp becomes closedAt for every criterion still open when FinishAsync runs.
    /// </summary>
    private sealed record CompleteItem(DateTimeOffset At) : PipelineItem((TaskCompletionSource?)null);
    /// <summary>
    /// Carries no time because suspending computes a verdict without closing or persisting open
    /// criteria.
    /// </summary>
    private sealed record SuspendItem : PipelineItem
    {
        public SuspendItem() : base((TaskCompletionSource?)null) { }
    }

    private readonly Procedure _procedure;
    private readonly IDaqAcquisitionStore _store;
    /// <summary>
    /// Awaited inside the pipeline after a Nok result at or above the procedure's abort severity
    /// has been persisted. An exception it throws faults the pipeline.
    /// </summary>
    private readonly Func<RunCriterionResult, Task> _onNokAtThreshold;

    /// <summary>
    /// One entry per criterion, in OrderedCriteria order, including criteria that failed setup.
    /// </summary>
    private readonly List<CriterionState> _states = [];
    /// <summary>
    /// One outcome per booked (criterion, cycle) key across all cycles, plus fallbacks added by
    /// FailAsync. ComputeVerdict reads it.
    /// </summary>
    private readonly List<CriterionOutcome> _outcomes = [];
    /// <summary>
    /// Keys already booked into the aggregates; it keeps replayed, flushed and reconciled results
    /// from being counted twice.
    /// </summary>
    private readonly HashSet<(Guid, int)> _counted = [];
    /// <summary>
    /// The first result booked per key. VerdictFor and ReplayCurrentCycle read from it.
    /// </summary>
    private readonly Dictionary<(Guid, int), RunCriterionResult> _attemptResults = new();
    /// <summary>
    /// Cycles already added to _failedCycleCount, seeded from persisted Nok results of completed
    /// cycles.
    /// </summary>
    private readonly HashSet<int> _countedFailedCycles = [];
    /// <summary>
    /// Indeterminate results built in the constructor from orphaned window markers;
    /// FlushPendingAsync persists them before the first item is read.
    /// </summary>
    private readonly List<RunCriterionResult> _pending = [];
    /// <summary>
    /// Totals over booked results only; RefreshEvidence adds the live counts of open criteria on
    /// top.
    /// </summary>
    private int _rowsProcessed, _samplesOut, _samplesUnavailable, _samplesInvalid;
    /// <summary>
    /// Replaced as a whole and published with Volatile, so readers on other threads see a complete
    /// snapshot.
    /// </summary>
    private RunEvaluationEvidence _evidence = new(RunVerdict.None, 0, 0, 0, 0);

    /// <summary>
    /// Makes the accepting check, the channel write and the producer-clock update one step, so
    /// nothing lands after the terminal item.
    /// </summary>
    private readonly Lock _completionGate = new();
    private readonly Channel<PipelineItem> _channel;
    private readonly Task _pipeline;
    private bool _accepting = true;
    /// <summary>
    /// Set once; later Complete calls return without writing a second terminal item.
    /// </summary>
    private StopMode _completionKind = StopMode.None;
    /// <summary>
    /// Once set, ComputeVerdict returns at least Indeterminate even if every booked outcome is Ok.
    /// </summary>
    private Exception? _pipelineFailure;
    private RunVerdict _result = RunVerdict.None;
    private CycleTracker _clock;
    private CycleTracker _producerClock;
    private bool _cycleHasNok;
    /// <summary>
    /// Starts from the session's count and only grows through RecordNok.
    /// </summary>
    private int _failedCycleCount;
    /// <summary>
    /// Written by HandleCycleCompletedAsync and read by CompleteCycleAsync after its item has been
    /// handled.
    /// </summary>
    private RunVerdict _lastCycleVerdict;
    /// <summary>
    /// Set by FinishAsync; later rows and boundaries are ignored.
    /// </summary>
    private bool _finished;
    private readonly bool _requiresAbortOnResume;

    public int FailedCycleCount => _failedCycleCount;
    public bool RequiresAbortOnResume => _requiresAbortOnResume;
    /// <summary>
    /// Pairs with the Volatile.Write in RefreshEvidence so callers on other threads see the latest
    /// snapshot.
    /// </summary>
    public RunEvaluationEvidence Evidence => Volatile.Read(ref _evidence);

    /// <summary>
    /// The order of steps matters. States are built first, then persisted results are booked so
    /// that markers can be filtered against _counted. WindowMarkerEmitted is derived after replay
    /// and interrupts. The loop starts last, so it sees fully initialized fields.
    /// </summary>
    public CriterionEvaluator(
        ProcessModel model,
        Procedure procedure,
        Datalog? datalog,
        EvaluationDefinition evaluation,
        DaqSession session,
        IDaqAcquisitionStore store,
        Func<RunCriterionResult, Task> onNokAtThreshold,
        IReadOnlyList<RunCriterionResult>? persistedResults = null,
        IReadOnlyList<RunCriterionWindowMarker>? persistedMarkers = null)
    {
        _procedure = procedure;
        _store = store;
        _onNokAtThreshold = onNokAtThreshold;
        // A fresh run times its cycle from the session start, while a resumed run restarts cycle
        // timing at construction time.
        _clock = new CycleTracker(session.CurrentCycleIndex,
            persistedResults is null ? session.StartedAt : DateTimeOffset.UtcNow);
        // Copies the struct, giving the producer side its own tracker that starts in step with the
        // loop's tracker.
        _producerClock = _clock;
        _failedCycleCount = session.FailedCycleCount;
        var columns = datalog?.OrderedChannels ?? [];

        // Linear search returning -1 when the channel is absent or there is no datalog.
        int ColumnOf(Guid id)
        {
            for (int i = 0; i < columns.Count; i++)
            {
                if (columns[i].ChannelId == id)
                {
                    return i;
                }
            }

            return -1;
        }
        foreach (var criterion in evaluation.OrderedCriteria)
        {
            var channel = model.FindChannel(criterion.ChannelId);
            var reference = criterion.ReferenceChannelId is { } referenceId
                ? model.FindChannel(referenceId)
                : null;
            // Removed channels get placeholder names so results for them can still be persisted
            // and shown.
            var state = new CriterionState(criterion)
            {
                ChannelName = channel?.Name ?? "(removed)",
                ReferenceChannelName = reference?.Name ?? "(removed reference)",
                ColumnIndex = ColumnOf(criterion.ChannelId),
                ReferenceColumnIndex = reference is null ? -1 : ColumnOf(reference.Id),
            };
            // Checks run in order and the first failure wins. For example, a removed channel
            // reports that it no longer exists even if its limits are also bad.
            if (channel is null)
            {
                state.SetupError = "Channel no longer exists.";
            }
            else if (state.ColumnIndex < 0)
            {
                state.SetupError = "Channel is not recorded by this procedure's datalog.";
            }
            else if (!IsWellFormed(criterion))
            {
                state.SetupError = "Criterion limits are incomplete or invalid.";
            }
            else if (criterion.LimitKind == CriterionLimitKind.RelativeToSetpoint
                && reference is null)
            {
                state.SetupError = "Reference channel no longer exists.";
            }
            else if (criterion.LimitKind == CriterionLimitKind.RelativeToSetpoint
                && state.ReferenceColumnIndex < 0)
            {
                state.SetupError = "Reference channel is not recorded by this procedure's datalog.";
            }
            _states.Add(state);
        }

        var results = persistedResults ?? [];
        // Keeps the newest ClosedAt per (criterion, cycle). Example: results for one criterion in
        // cycle 2 closed at 10:00 and 10:05 leave only the 10:05 one; on a tie, the later one in
        // input order wins.
        var latest = results
            .GroupBy(r => (r.SourceCriterionId, r.CycleIndex))
            .Select(group => group.OrderBy(r => r.ClosedAt).Last())
            .ToList();
        foreach (var result in latest)
        {
            MarkReceived(result);
        }
        // Nok cycles up to the last completed one are marked as counted, so RecordNok will not add
        // them to the session's failure count again.
        foreach (int cycle in latest
                     .Where(r => r.Outcome == CriterionOutcome.Nok && r.CycleIndex <= session.LastCompletedCycleIndex)
                     .Select(r => r.CycleIndex).Distinct())
        {
            _countedFailedCycles.Add(cycle);
        }

        var currentResults = latest
            .Where(r => r.CycleIndex == _clock.Cycle)
            .GroupBy(r => r.SourceCriterionId)
            .ToDictionary(group => group.Key, group => group.OrderBy(r => r.ClosedAt).Last());
        // Criteria that already have a result for the current cycle are closed, so new rows do not
        // evaluate them a second time.
        foreach (var state in _states)
        {
            if (currentResults.TryGetValue(state.Criterion.Id, out var result))
            {
                Replay(state, result);
            }
        }
        // Reads every persisted result, not just the newest per key, so any Nok recorded for the
        // current cycle marks it failed.
        _cycleHasNok = results.Any(r => r.CycleIndex == _clock.Cycle && r.Outcome == CriterionOutcome.Nok);

        // Markers whose criterion and cycle already have a result are skipped, because the window
        // closed normally.
        foreach (var marker in (persistedMarkers ?? []).OrderBy(m => m.OpenedAt))
        {
            if (_counted.Contains((marker.SourceCriterionId, marker.CycleIndex)))
            {
                continue;
            }
            var state = _states.FirstOrDefault(state => state.Criterion.Id == marker.SourceCriterionId);
            // A current-cycle marker on a Window criterion marks it interrupted and lets it keep
            // evaluating. Every other marker, including ones for removed criteria, becomes a
            // queued Indeterminate result.
            if (marker.CycleIndex == _clock.Cycle && state is not null)
            {
                if (state.Criterion.Mode == CriterionMode.Window)
                {
                    Interrupt(state, marker);
                    continue;
                }
            }

            _pending.Add(PartialResult(marker, state));
        }

        // Scans all persisted results, so one earlier Nok at or above the threshold is enough to
        // require an abort.
        _requiresAbortOnResume = procedure.AbortOnNokSeverity is { } threshold && results.Any(r =>
            r.Outcome == CriterionOutcome.Nok
            && r.Severity >= threshold);
        foreach (var state in _states)
        {
            // Closed criteria and those whose marker is already stored must not be reported again
            // by MarkerEvents.
            state.WindowMarkerEmitted = state.MarkerPersisted || state.Closed;
        }
        RefreshEvidence();
        // A single reader matches the one loop; multiple writers cover producers on several
        // threads. Disallowing synchronous continuations keeps the loop's resumption off the
        // writer's thread.
        _channel = Channel.CreateUnbounded<PipelineItem>(
            new UnboundedChannelOptions { SingleReader = true, SingleWriter = false, AllowSynchronousContinuations = false });

        _pipeline = Task.Run(ProcessChannelAsync);
    }

    /// <summary>
    /// The admission's task is already complete, so the caller does not learn when the row is
    /// judged.
    /// </summary>
    public EvaluationAdmission Submit(DaqAcquisition row) => EnqueueRow(row, false);

    /// <summary>
    /// The admission's task completes after the loop handles the row, or faults with the pipeline
    /// exception.
    /// </summary>
    public EvaluationAdmission SubmitAndWait(DaqAcquisition row) => EnqueueRow(row, true);

    public Task SubmitAsync(DaqAcquisition row, CancellationToken cancellationToken = default)
        => SubmitAndWait(row).AwaitJudgedAsync(cancellationToken);

    public Task TrySubmitAsync(DaqAcquisition row, CancellationToken cancellationToken = default)
        => SubmitAsync(row, cancellationToken);

    /// <summary>
    /// The returned task completes once the loop has handled the boundary. It completes at once if
    /// the evaluator no longer accepts items.
    /// </summary>
    public Task NotifyCycleStarted(int cycleIndex, CancellationToken cancellationToken = default)
        => EnqueueSignalAsync(EventKind.CycleStarted, cycleIndex, cancellationToken);

    /// <summary>
    /// If the item was not accepted, or its index did not match the current cycle, this returns the
    /// verdict left by the previous completed cycle.
    /// </summary>
    public async Task<RunVerdict> CompleteCycleAsync(int cycleIndex, CancellationToken cancellationToken = default)
    {
        await EnqueueSignalAsync(EventKind.CycleCompleted, cycleIndex, cancellationToken).ConfigureAwait(false);
        return _lastCycleVerdict;
    }

    public Task NotifySegmentChanged(int segmentIndex, CancellationToken cancellationToken = default)
        => EnqueueSignalAsync(EventKind.SegmentChanged, segmentIndex, cancellationToken);

    /// <summary>Closes the queue and waits for the evaluator.</summary>
    public async Task<RunVerdict> CompleteAsync(CancellationToken cancellationToken = default)
    {
        // Only the first Complete or Suspend writes a terminal item. A later call still waits for
        // the loop and returns whatever _result that item produced. The token cancels only this
        // wait.
        Complete(StopMode.Complete);
        await WaitAsync(_pipeline, cancellationToken).ConfigureAwait(false);
        return _result;
    }

    /// <summary>Completes the channel with a suspend item. The token
    /// cancels only the returned wait, never the reader.</summary>
    public Task SuspendAsync(CancellationToken cancellationToken = default)
    {
        // Unlike completion, open criteria are neither closed nor persisted, so a restart can
        // resume them from their window markers.
        Complete(StopMode.Suspend);
        return WaitAsync(_pipeline, cancellationToken);
    }

    private EvaluationAdmission EnqueueRow(DaqAcquisition row, bool waitForResult)
    {
        ArgumentNullException.ThrowIfNull(row);
        // The completion is created before taking the lock to keep the locked section short.
        var completion = waitForResult ? CreateCompletion() : null;
        lock (_completionGate)
        {
            // Refused after completion or failure, or if the channel no longer takes writes.
            if (!_accepting || !_channel.Writer.TryWrite(new SampleItem(row, completion)))
            {
                return EvaluationAdmission.Refused;
            }

            // Markers are computed under the same lock right after the write, so they follow the
            // same order as rows and boundaries on the producer side.
            return new EvaluationAdmission(true, MarkerEvents(row), completion?.Task ?? Task.CompletedTask);
        }
    }

    /// <summary>
    /// Reports each Window criterion at most once per cycle, at the first submitted row the
    /// producer clock places inside its window. _producerClock is already advanced when boundaries
    /// are enqueued, while _clock lags until the loop catches up.
    /// </summary>
    private IReadOnlyList<RunCriterionWindowMarker> MarkerEvents(DaqAcquisition row)
    {
        List<RunCriterionWindowMarker>? markers = null;
        foreach (var state in _states)
        {
            if (state.WindowMarkerEmitted || state.SetupError is not null)
            {
                continue;
            }
            var criterion = state.Criterion;
            if (criterion.Mode != CriterionMode.Window)
            {
                continue;
            }

            // Criteria that failed setup or are not in Window mode are skipped above, since
            // HandleAsync never persists markers for them.
            if (_producerClock.GetWindowPhase(criterion, row.Timestamp) != WindowPhase.Observing)
            {
                continue;
            }

            state.WindowMarkerEmitted = true;
            markers ??= [];
            markers.Add(new RunCriterionWindowMarker
            {
                SourceCriterionId = criterion.Id,
                CycleIndex = _producerClock.Cycle,
                OpenedAt = row.Timestamp,
            });
        }

        // Returns an empty collection, not null, when nothing opened.
        return markers ?? [];
    }

    private Task EnqueueSignalAsync(EventKind kind, int value, CancellationToken token)
    {
        // The timestamp is taken once, so the queued item and the producer tracker advance with
        // the same time.
        var completion = CreateCompletion();
        var now = DateTimeOffset.UtcNow;
        using var scope = _completionGate.EnterScope();
        // Returns a completed task after completion or failure, so late boundary signals do not
        // wait for an item that will never be handled.
        if (!_accepting)
        {
            return Task.CompletedTask;
        }
        PipelineItem item = kind switch
        {
            EventKind.CycleStarted => new CycleStartedItem(value, now, completion),
            EventKind.CycleCompleted => new CycleCompletedItem(value, now, completion),
            _ => new SegmentChangedItem(value, now, completion),
        };

        if (!_channel.Writer.TryWrite(item))
        {
            return Task.CompletedTask;
        }

        // The producer clock moves only after a successful write, keeping it in step with what the
        // loop will see.
        if (kind == EventKind.CycleStarted)
        {
            if (_producerClock.AdvanceCycle(value, now) is not null)
            {
                // A new cycle re-enables marker reporting for every Window criterion.
                ResetCycleWindows(markersPersisted: false);
            }
        }
        else if (kind == EventKind.CycleCompleted)
        {
            // After a cycle completes, markers stay suppressed until the next CycleStarted, so
            // rows in the gap report none.
            ResetCycleWindows(markersPersisted: true);
        }
        else
        {
            _producerClock.AdvanceSegment(value, now);
        }

        // The wait covers the loop's handling of this item, not just the enqueue.
        return WaitAsync(completion.Task, token);
    }

    private void ResetCycleWindows(bool markersPersisted)
    {
        foreach (var state in _states)
        {
            state.WindowMarkerEmitted = markersPersisted;
        }
    }

    /// <summary>
    /// Writes the terminal item before completing the writer. The loop drains earlier items first,
    /// and further writes fail.
    /// </summary>
    private void Complete(StopMode kind)
    {
        // Exactly one completion may be accepted.
        using var scope = _completionGate.EnterScope();
        if (_completionKind != StopMode.None)
        {
            return;
        }

        _accepting = false;
        _completionKind = kind;
        _channel.Writer.TryWrite(kind == StopMode.Complete
            ? new CompleteItem(DateTimeOffset.UtcNow)
            : new SuspendItem());
        _channel.Writer.TryComplete();
    }

    /// <summary>
    /// Handles items one at a time, in order, on the pipeline task. Any exception stops the loop,
    /// and FailAsync closes everything still open.
    /// </summary>
    private async Task ProcessChannelAsync()
    {
        PipelineItem? current = null;
        try
        {
            // Orphaned-marker results are persisted before any row, so their criteria are closed
            // before evaluation starts. A failure here goes to the same catch.
            await FlushPendingAsync().ConfigureAwait(false);
            await foreach (var evaluationItem in _channel.Reader.ReadAllAsync())
            {
                current = evaluationItem;
                switch (evaluationItem)
                {
                    case SampleItem item:
                        await HandleAsync(item.Row).ConfigureAwait(false);
                        break;
                    case CycleStartedItem item:
                        await HandleCycleBoundaryAsync(item.CycleIndex, item.At).ConfigureAwait(false);
                        break;
                    case CycleCompletedItem item:
                        await HandleCycleCompletedAsync(item.CycleIndex, item.At).ConfigureAwait(false);
                        break;
                    case SegmentChangedItem item:
                        await HandleSegmentBoundaryAsync(item.SegmentIndex, item.At).ConfigureAwait(false);
                        break;
                    case CompleteItem item:
                        _result = await FinishAsync(item.At).ConfigureAwait(false);
                        break;
                    case SuspendItem:
                        _result = ComputeVerdict();
                        RefreshEvidence(_result);
                        break;
                }

                // Signalled only after the handler returns, so callers waiting on the item observe
                // its effects.
                evaluationItem.Completion?.TrySetResult();
                current = null;
            }
        }
        catch (Exception ex)
        {
            // Faults the item in progress, then closes the rest through FailAsync, then fails
            // every queued item with the same exception. The exception is not rethrown, so
            // awaiting _pipeline yields the _result set by FailAsync.
            current?.Completion?.TrySetException(ex);
            await FailAsync(ex).ConfigureAwait(false);
            while (_channel.Reader.TryRead(out var pending))
            {
                pending.Completion?.TrySetException(ex);
            }
        }
    }

    private async Task FlushPendingAsync()
    {
        // Each result is appended before it is booked, so the store holds everything the
        // aggregates count.
        foreach (var result in _pending)
        {
            await _store.AppendCriterionResultAsync(result, CancellationToken.None).ConfigureAwait(false);
            MarkReceived(result);
            // Results for the current cycle also close their owner's state; older-cycle results
            // only feed the aggregates.
            if (result.CycleIndex == _clock.Cycle)
            {
                var owner = _states.FirstOrDefault(state => state.Criterion.Id == result.SourceCriterionId);
                if (owner is not null)
                {
                    Replay(owner, result);
                }
            }
        }

        _pending.Clear();
        RefreshEvidence();
    }

    /// <summary>
    /// Stops intake under the gate, then reconciles with the store so results persisted earlier are
    /// booked. It then closes every still-open criterion as Indeterminate with the failure message.
    /// </summary>
    private async Task FailAsync(Exception ex)
    {
        _pipelineFailure = ex;
        lock (_completionGate)
        {
            _accepting = false;
            _completionKind = StopMode.Fault;
            _channel.Writer.TryComplete();
        }

        AppLog.For(LogSource.Process).Error(ex, "Evaluation pipeline failed; unresolved criteria will be indeterminate");

        try
        {
            var persisted = await _store.GetCriterionResultsAsync(CancellationToken.None).ConfigureAwait(false);
            foreach (var result in persisted)
            {
                // Books only keys not yet counted; current-cycle results still close their owner's
                // state below.
                if (!_counted.Contains((result.SourceCriterionId, result.CycleIndex)))
                {
                    MarkReceived(result);
                }

                if (result.CycleIndex == _clock.Cycle)
                {
                    var owner = _states.FirstOrDefault(state => state.Criterion.Id == result.SourceCriterionId);
                    if (owner is not null)
                    {
                        Replay(owner, result);
                    }
                }
            }
        }
        catch (Exception historyEx)
        {
            AppLog.For(LogSource.Process).Warning(historyEx, "Evaluation pipeline could not reconcile authoritative results after failure");
        }

        string message = "Evaluation pipeline failed: " + ex.Message;
        foreach (var state in _states.Where(s => !s.Closed))
        {
            try
            {
                await CloseAsync(state, DateTimeOffset.UtcNow, message).ConfigureAwait(false);
            }
            catch (Exception criterionEx)
            {
                // If even the Indeterminate result cannot be persisted, it is booked in memory
                // once per key so the verdict and evidence still account for the criterion.
                AppLog.For(LogSource.Process).Error(criterionEx, "Evaluation pipeline could not persist an indeterminate result for criterion {Criterion}", state.Criterion.Id);
                state.Closed = true;
                state.Outcome = CriterionOutcome.Indeterminate;
                if (!_counted.Add((state.Criterion.Id, _clock.Cycle))) continue;
                _outcomes.Add(CriterionOutcome.Indeterminate);
                _rowsProcessed += state.SamplesEvaluated;
                _samplesOut += state.SamplesOut;
                _samplesUnavailable += state.SamplesUnavailable;
                _samplesInvalid += state.SamplesInvalid;
            }
        }
        _result = ComputeVerdict();
        RefreshEvidence(_result);
    }

    /// <summary>
    /// Criteria are handled in list order for each row. An expired window is closed at the row's
    /// timestamp, and the first observing row opens the window.
    /// </summary>
    private async Task HandleAsync(DaqAcquisition row)
    {
        if (_finished) return;

        foreach (var state in _states)
        {
            if (state.Closed || state.SetupError is not null)
            {
                continue;
            }
            var criterion = state.Criterion;
            var phase = _clock.GetWindowPhase(criterion, row.Timestamp);

            if (phase == WindowPhase.Expired)
            {
                await CloseAsync(state, row.Timestamp).ConfigureAwait(false);
                continue;
            }
            if (phase != WindowPhase.Observing)
            {
                continue;
            }

            if (!state.Opened)
            {
                if (criterion.Mode == CriterionMode.Window && !state.MarkerPersisted)
                {
                    // The marker is persisted before the sample is evaluated, so a restart after
                    // this point sees the window as opened and marks it interrupted.
                    await _store.AppendCriterionWindowMarkerAsync(
                        new RunCriterionWindowMarker
                        {
                            SourceCriterionId = criterion.Id,
                            CycleIndex = _clock.Cycle,
                            OpenedAt = row.Timestamp,
                        },
                        CancellationToken.None).ConfigureAwait(false);
                    state.MarkerPersisted = true;
                    state.MarkerOpenedAt = row.Timestamp;
                }
                state.Opened = true;
                state.OpenedAt = row.Timestamp;
            }

            EvaluateSample(state, row);
        }

        RefreshEvidence();
    }

    /// <summary>
    /// The first problem found decides the classification: unavailable is checked before invalid,
    /// and only a clean value and, if needed, reference reach the limit check.
    /// </summary>
    private void EvaluateSample(CriterionState state, DaqAcquisition row)
    {
        bool unavailable = false;
        bool invalid = false;
        var criterion = state.Criterion;

        double? value = ReadValue(state.ColumnIndex, state.ChannelName);
        double? reference = criterion.LimitKind == CriterionLimitKind.RelativeToSetpoint
            ? ReadValue(state.ReferenceColumnIndex, state.ReferenceChannelName)
            : null;

        // Set by ReadValue through the closure; both the value and the reference are read first,
        // so both channels can be recorded as affected.
        if (unavailable)
        {
            state.SamplesUnavailable++;
            state.LastClassification = SampleClassification.Unavailable;
            state.LastOut = null;
            state.LastExcursion = null;
            return;
        }

        if (invalid || value is null
            || criterion.LimitKind == CriterionLimitKind.RelativeToSetpoint && reference is null)
        {
            state.SamplesInvalid++;
            state.LastClassification = SampleClassification.Invalid;
            state.LastOut = null;
            state.LastExcursion = null;
            return;
        }

        double? low;
        double? high;
        // For fixed bands, a null Min or Max leaves that side open.
        if (criterion.LimitKind == CriterionLimitKind.FixedBand)
        {
            low = criterion.Min;
            high = criterion.Max;
        }
        else
        {
            // Example: reference 50 with tolerance 2 gives limits 48 and 52; a value of 47.5
            // yields an excursion of 0.5 and counts as out.
            low = reference!.Value - criterion.Tolerance;
            high = reference.Value + criterion.Tolerance;
        }

        double excursion = 0;
        // A value exactly on a limit gives an excursion of 0 and counts as in. Example: Min 10,
        // Max 20, value 23 gives an excursion of 3.
        if (low is { } lo && value < lo)
        {
            excursion = lo - value.Value;
        }
        else if (high is { } hi && value > hi)
        {
            excursion = value.Value - hi;
        }

        bool out_ = excursion > 0;

        state.SamplesEvaluated++;
        state.LastValue = value.Value;
        // Min and max cover evaluated samples only; unavailable and invalid samples are not
        // included.
        state.MinValue = Math.Min(state.MinValue ?? value.Value, value.Value);
        state.MaxValue = Math.Max(state.MaxValue ?? value.Value, value.Value);
        if (out_)
        {
            state.SamplesOut++;
            state.Worst = Math.Max(state.Worst ?? 0, excursion);
        }

        state.LastClassification = SampleClassification.Evaluated;
        state.LastOut = out_;
        state.LastExcursion = excursion;

        // A column that is missing, not of Good quality, out of range or null makes the sample
        // unavailable. A value that cannot be converted to a finite number makes it invalid.
        double? ReadValue(int columnIndex, string channelName)
        {
            if (columnIndex < 0 || row.QualityAt(columnIndex) != DaqValueQuality.Good
                || columnIndex >= row.Values.Count || row.Values[columnIndex] is null)
            {
                unavailable = true;
                state.AddAffectedChannel(channelName);
                return null;
            }

            var converted = ValueConversion.ToReal(row.Values[columnIndex]);
            if (converted is not { } number || !double.IsFinite(number))
            {
                invalid = true;
                state.AddAffectedChannel(channelName);
                return null;
            }

            return number;
        }
    }

    /// <summary>
    /// Open criteria are persisted under the cycle that just ended, because _clock already points
    /// at the new one. All states then reset, and any results booked for the new cycle are replayed
    /// over them.
    /// </summary>
    private async Task HandleCycleBoundaryAsync(int cycleIndex, DateTimeOffset utcNow)
    {
        if (_finished) return;
        // Same or older indices return here, so a repeated CycleStarted does not close or reset
        // anything.
        if (_clock.AdvanceCycle(cycleIndex, utcNow) is not { } completedCycle) return;

        foreach (var state in _states.Where(s => !s.Closed))
        {
            await CloseAsync(state, utcNow, null, completedCycle).ConfigureAwait(false);
        }

        // RecordNok counts a cycle once, so a cycle already recorded through CycleCompleted is not
        // counted again here.
        RecordNok(completedCycle);
        foreach (var state in _states)
        {
            state.Reset();
        }
        ReplayCurrentCycle();
        // Recomputed from the replayed states, because results restored for the new cycle may
        // already include a Nok.
        _cycleHasNok = _states.Any(state => state.Closed && state.Outcome == CriterionOutcome.Nok);
        RefreshEvidence();
    }

    private async Task HandleCycleCompletedAsync(int cycleIndex, DateTimeOffset utcNow)
    {
        // States are closed but not reset here; they stay closed until the next CycleStarted, so
        // rows in between are not evaluated.
        if (_finished || cycleIndex != _clock.Cycle)
        {
            return;
        }

        foreach (var state in _states.Where(s => !s.Closed))
        {
            await CloseAsync(state, utcNow).ConfigureAwait(false);
        }

        RecordNok(cycleIndex);
        _lastCycleVerdict = VerdictFor(cycleIndex);
        RefreshEvidence();
    }

    /// <summary>
    /// Example: moving from segment 2 to segment 3 closes Segment-anchored criteria bound to
    /// segment 2. Criteria bound to segment 3 begin observing after their StabilizationMs.
    /// </summary>
    private async Task HandleSegmentBoundaryAsync(int segmentIndex, DateTimeOffset utcNow)
    {
        if (_finished) return;

        int previousIndex = _clock.AdvanceSegment(segmentIndex, utcNow);
        foreach (var state in _states)
        {
            var criterion = state.Criterion;
            if (criterion.Anchor != EvaluationAnchorKind.Segment || state.Closed
                || criterion.SegmentIndex != previousIndex)
            {
                continue;
            }

            await CloseAsync(state, utcNow).ConfigureAwait(false);
        }

        RefreshEvidence();
    }

    private async Task<RunVerdict> FinishAsync(DateTimeOffset utcNow)
    {
        // A second finish only recomputes the verdict; nothing is closed or persisted again.
        if (_finished)
        {
            return ComputeVerdict();
        }

        _finished = true;
        foreach (var state in _states.Where(s => !s.Closed))
        {
            await CloseAsync(state, utcNow).ConfigureAwait(false);
        }

        // The last cycle is counted as failed here, since no later CycleStarted will record it.
        RecordNok(_clock.Cycle);
        var verdict = ComputeVerdict();
        RefreshEvidence(verdict);
        return verdict;
    }

    /// <summary>
    /// Judges one cycle from its booked results. Example: Ok and Nok give Nok, Ok and Indeterminate
    /// give Indeterminate, and no results give None.
    /// </summary>
    private RunVerdict VerdictFor(int cycleIndex)
    {
        var outcomes = _attemptResults
            .Where(pair => pair.Key.Item2 == cycleIndex)
            .Select(pair => pair.Value.Outcome)
            .ToList();
        if (outcomes.Contains(CriterionOutcome.Nok))
        {
            return RunVerdict.Nok;
        }
        if (outcomes.Contains(CriterionOutcome.Indeterminate))
        {
            return RunVerdict.Indeterminate;
        }
        return outcomes.Count > 0
               && outcomes.All(o => o == CriterionOutcome.Ok)
            ? RunVerdict.Ok : RunVerdict.None;
    }

    /// <summary>
    /// Judges the whole run across all cycles. Example: Ok, Indeterminate, Ok gives Indeterminate;
    /// any Nok gives Nok; no outcomes and no failure gives None.
    /// </summary>
    private RunVerdict ComputeVerdict()
    {
        if (_outcomes.Contains(CriterionOutcome.Nok))
        {
            return RunVerdict.Nok;
        }
        if (_pipelineFailure is not null || _outcomes.Contains(CriterionOutcome.Indeterminate))
        {
            return RunVerdict.Indeterminate;
        }
        return _outcomes.Count > 0
               && _outcomes.All(o => o == CriterionOutcome.Ok)
            ? RunVerdict.Ok : RunVerdict.None;
    }

    /// <summary>Counts each failed cycle at most once.</summary>
    private void RecordNok(int cycleIndex)
    {
        // Requires a Nok seen in the current cycle and an index not yet in the set.
        if (_cycleHasNok && _countedFailedCycles.Add(cycleIndex))
        {
            _failedCycleCount++;
        }
    }

    /// <summary>
    /// The result is persisted before the state changes. If the append throws, the criterion stays
    /// open and the exception reaches the pipeline's catch. cycleIndex overrides _clock for closes
    /// made after the clock has moved on.
    /// </summary>
    private async Task CloseAsync(CriterionState state, DateTimeOffset closedAt,
                                 string? forcedError = null, int? cycleIndex = null)
    {
        var result = BuildResult(state, closedAt, forcedError, cycleIndex ?? _clock.Cycle);
        await _store.AppendCriterionResultAsync(result, CancellationToken.None).ConfigureAwait(false);

        state.Closed = true;
        state.Outcome = result.Outcome;
        MarkReceived(result);
        RefreshEvidence();

        if (result.Outcome == CriterionOutcome.Nok)
        {
            _cycleHasNok = true;
        }

        // The abort callback runs only after the result is persisted and booked, and only for the
        // criterion's own severity.
        if (result.Outcome == CriterionOutcome.Nok
            && _procedure.AbortOnNokSeverity is { } threshold
            && state.Criterion.Severity >= threshold)
        {
            await _onNokAtThreshold(result).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Restores closed flags for criteria that already have a result for the new cycle, such as
    /// results booked on resume.
    /// </summary>
    private void ReplayCurrentCycle()
    {
        foreach (var state in _states)
        {
            if (_attemptResults.TryGetValue((state.Criterion.Id, _clock.Cycle), out var result))
            {
                Replay(state, result);
            }
        }
    }

    /// <summary>
    /// Adopts the stored marker's open time, so the resumed window reports when it first opened.
    /// </summary>
    private static void Interrupt(CriterionState state, RunCriterionWindowMarker marker)
    {
        state.Interrupted = true;
        state.MarkerPersisted = true;
        state.MarkerOpenedAt = marker.OpenedAt;
    }

    /// <summary>Books a persisted result into the live aggregate once.</summary>
    private void MarkReceived(RunCriterionResult result)
    {
        // Returns early for a key already booked, so flushing, reconciling and closing the same
        // key never counts it twice.
        var key = (result.SourceCriterionId, result.CycleIndex);
        if (!_counted.Add(key))
        {
            return;
        }

        _attemptResults[key] = result;
        _outcomes.Add(result.Outcome);
        _rowsProcessed += result.SamplesEvaluated;
        _samplesOut += result.SamplesOut;
        _samplesUnavailable += result.SamplesUnavailable;
        _samplesInvalid += result.SamplesInvalid;
    }

    /// <summary>Refreshes the immutable status snapshot.</summary>
    private void RefreshEvidence(RunVerdict? verdict = null)
    {
        // Closed criteria are already in the aggregates through MarkReceived, which is why only
        // open ones are folded in below.
        int rows = _rowsProcessed;
        int guaranteed = _samplesOut;
        int unavailable = _samplesUnavailable;
        int invalid = _samplesInvalid;

        // Fold in live per-criterion state (rows counted but not yet
        // closed into the aggregate).
        foreach (var state in _states.Where(s => !s.Closed))
        {
            rows += state.SamplesEvaluated;
            guaranteed += state.SamplesOut;
            unavailable += state.SamplesUnavailable;
            invalid += state.SamplesInvalid;
        }

        // When no verdict is passed in, the current run verdict is computed at this point.
        Volatile.Write(ref _evidence, new RunEvaluationEvidence(
            verdict ?? ComputeVerdict(), rows, guaranteed, unavailable, invalid));
    }

    /// <summary>
    /// Only the closed flag and outcome are restored; sample counts for the result come from the
    /// aggregates through MarkReceived.
    /// </summary>
    private static void Replay(CriterionState state, RunCriterionResult result)
    {
        state.Closed = true;
        state.Outcome = result.Outcome;
    }

    /// <summary>
    /// state is null when the marker's criterion is no longer in the evaluation; placeholder names
    /// and limits are used then.
    /// </summary>
    private static RunCriterionResult PartialResult(RunCriterionWindowMarker marker, CriterionState? state)
    {
        return new RunCriterionResult
        {
            SourceCriterionId = marker.SourceCriterionId,
            CycleIndex = marker.CycleIndex,
            CriterionName = state is not null && !string.IsNullOrWhiteSpace(state.Criterion.Name)
                ? state.Criterion.Name
                : state?.ChannelName ?? "(removed criterion)",
            ChannelName = state?.ChannelName ?? "(removed)",
            Limits = state?.Criterion.DescribeLimits() ?? "—",
            Severity = state?.Criterion.Severity ?? default,
            Outcome = CriterionOutcome.Indeterminate,
            Error = "The evaluation window was interrupted before restart.",
            WindowStartedAt = marker.OpenedAt,
            ClosedAt = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Precedence: a forced error, then a setup error. Point criteria are judged from the last
    /// snapshot only. Other modes become Nok on any out sample, even with gaps; otherwise gaps or
    /// an interrupt give Indeterminate. A window that never opened, or that saw zero evaluated
    /// samples, is Indeterminate; anything else is Ok.
    /// </summary>
    private static RunCriterionResult BuildResult(CriterionState state, DateTimeOffset closedAt,
                                                  string? forcedError, int cycleIndex)
    {
        var criterion = state.Criterion;
        CriterionOutcome outcome;
        string? error;

        if (forcedError is not null)
        {
            outcome = CriterionOutcome.Indeterminate;
            error = forcedError;
        }
        else if (state.SetupError is not null)
        {
            outcome = CriterionOutcome.Indeterminate;
            error = state.SetupError;
        }
        else if (criterion.Mode == CriterionMode.Point)
        {
            (outcome, error) = state.LastClassification switch
            {
                SampleClassification.Evaluated =>
                    (state.LastOut == true ? CriterionOutcome.Nok : CriterionOutcome.Ok, null),
                SampleClassification.Unavailable =>
                    (CriterionOutcome.Indeterminate, Describe("unavailable", state)),
                SampleClassification.Invalid =>
                    (CriterionOutcome.Indeterminate, Describe("invalid", state)),
                _ =>
                    (CriterionOutcome.Indeterminate, "The window had no final snapshot."),
            };
        }
        else if (state.SamplesOut > 0)
        {
            outcome = CriterionOutcome.Nok;
            error = null;
        }
        else if (state.Interrupted || state.SamplesUnavailable > 0 || state.SamplesInvalid > 0)
        {
            outcome = CriterionOutcome.Indeterminate;
            error = Describe(state);
        }
        else if (!state.Opened)
        {
            outcome = CriterionOutcome.Indeterminate;
            error = "The window never opened.";
        }
        else if (state.SamplesEvaluated == 0)
        {
            outcome = CriterionOutcome.Indeterminate;
            error = "No evaluable samples inside the window.";
        }
        else
        {
            outcome = CriterionOutcome.Ok;
            error = null;
        }

        return new RunCriterionResult
        {
            SourceCriterionId = criterion.Id,
            CycleIndex = cycleIndex,
            CriterionName = string.IsNullOrWhiteSpace(criterion.Name) ? state.ChannelName : criterion.Name,
            ChannelName = state.ChannelName,
            Limits = criterion.DescribeLimits(),
            Severity = criterion.Severity,
            Outcome = outcome,
            Error = error,
            WindowStartedAt = state.MarkerOpenedAt ?? state.OpenedAt,
            ClosedAt = closedAt,
            SamplesEvaluated = state.SamplesEvaluated,
            SamplesOut = state.SamplesOut,
            SamplesUnavailable = state.SamplesUnavailable,
            SamplesInvalid = state.SamplesInvalid,
            AffectedChannelNames = [.. state.AffectedChannelNames],
            WorstExcursion = criterion.Mode != CriterionMode.Point
                ? state.Worst
                : state.LastClassification == SampleClassification.Evaluated ? state.LastExcursion : null,
            Value = criterion.Mode != CriterionMode.Point || state.LastClassification == SampleClassification.Evaluated
                ? state.LastValue : null,
            MinValue = state.MinValue,
            MaxValue = state.MaxValue
        };
    }

    /// <summary>
    /// Goes beyond the criterion's own check by rejecting non-finite limits and, for relative
    /// limits, a tolerance that is non-finite or negative.
    /// </summary>
    private static bool IsWellFormed(EvaluationCriterion criterion)
    {
        if (!criterion.IsWellFormed)
        {
            return false;
        }

        if (criterion.Min is { } low && !double.IsFinite(low)
            || criterion.Max is { } high && !double.IsFinite(high))
        {
            return false;
        }

        return criterion.LimitKind != CriterionLimitKind.RelativeToSetpoint
               || (double.IsFinite(criterion.Tolerance) && criterion.Tolerance >= 0);
    }

    private static string Describe(string kind, CriterionState state)
    {
        // Produces text such as "The final snapshot was invalid." followed by the affected channel
        // list when one exists.
        string affected = FormatAffectedNames(state);
        return $"The final snapshot was {kind}.{affected}";
    }

    private static string Describe(CriterionState state)
    {
        // Example: an interrupted window with 3 invalid samples gives "Incomplete evidence:
        // observation interrupted by restart, 3 invalid sample(s)."
        var parts = new List<string>();
        if (state.Interrupted)
        {
            parts.Add("observation interrupted by restart");
        }
        if (state.SamplesUnavailable > 0)
        {
            parts.Add($"{state.SamplesUnavailable} unavailable sample(s)");
        }
        if (state.SamplesInvalid > 0)
        {
            parts.Add($"{state.SamplesInvalid} invalid sample(s)");
        }
        return "Incomplete evidence: " + string.Join(", ", parts) + "." + FormatAffectedNames(state);
    }

    /// <summary>
    /// The leading space lets the result be appended straight after a sentence's final period.
    /// </summary>
    private static string FormatAffectedNames(CriterionState state)
        => state.AffectedChannelNames.Count == 0
            ? string.Empty
            : " Affected channels: " + string.Join(", ", state.AffectedChannelNames) + ".";

    /// <summary>
    /// Asynchronous continuations keep waiting producers from running inline on the pipeline thread
    /// when the loop signals an item.
    /// </summary>
    private static TaskCompletionSource CreateCompletion()
        => new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Cancelling ends only the caller's wait; the item stays queued and is still handled by the
    /// loop.
    /// </summary>
    private static Task WaitAsync(Task task, CancellationToken token)
    {
        // No wrapper task when nobody can cancel (CancellationToken.None).
        return token.CanBeCanceled ? task.WaitAsync(token) : task;
    }
}
