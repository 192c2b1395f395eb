/*
 * Judges recorded acquisition rows against armed occurrence definitions on a background loop and
 * writes each resulting edge to the acquisition store. The constructor builds one judge for each
 * valid armed occurrence and maps logged datalog columns to sanitized channel identifiers. It then
 * starts a single reader over a bounded channel that drops its oldest item when full. Callers must
 * first await RecordObservationSessionsAsync, which writes each judge's observation marker, before
 * TrySubmit or SubmitAsync will accept rows. judgeGate serializes judging with
 * ReadWithSnapshotAsync, and WaitForCompletionAsync closes the channel and waits for the loop to
 * drain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Repository;
using Serilog;

namespace Admission
{
    internal sealed class ActiveRecorder
    {
        /// <summary>
        /// Store writes are tried up to 3 times, waiting 40, 80 and 120 ms after the first, second
        /// and third failures, so a write that always fails throws after about 240 ms of delay.
        /// </summary>
        private const int MaxAttempts = 3;
        /// <summary>
        /// When this many rows are queued, the next write evicts the oldest row and OnSampleDropped
        /// runs for it.
        /// </summary>
        public const int ChannelCapacity = 4096;
        private readonly List<OccurrenceJudge> judges = new List<OccurrenceJudge>();
        /// <summary>
        /// Each pair holds a sanitized identifier and the column index of that channel in a datalog
        /// row.
        /// </summary>
        private readonly List<ValueTuple<string, int>> loggedColumns = new List<ValueTuple<string, int>>();
        /// <summary>
        /// If two channel names sanitize to the same identifier, the later channel's name wins.
        /// </summary>
        private readonly Dictionary<string, string> displayNames = new(StringComparer.Ordinal);
        /// <summary>
        /// Makes RecordObservationSessionsAsync single-entry, so concurrent callers cannot write
        /// the markers twice.
        /// </summary>
        private readonly SemaphoreSlim observationGate = new(1, 1);
        /// <summary>
        /// Held while judging a row and during ReadWithSnapshotAsync, so a read and its snapshot
        /// never overlap a row being judged.
        /// </summary>
        private readonly SemaphoreSlim judgeGate = new(1, 1);
        private readonly IDaqAcquisitionStore store;
        private readonly Action<OccurrenceDefinition, RunOccurrenceEvent> onRecorded;
        private readonly Action<OccurrenceDefinition, OccurrenceConditionError> onEvaluationDiagnostic;
        private readonly string unitName;
        private readonly Channel<SampleItem> samples;
        private readonly Task judgingTask;
        /// <summary>
        /// Lifetime total of evicted rows. unreportedDiscards counts only those not yet logged and
        /// is reset whenever they are logged.
        /// </summary>
        private long discardedSamples;
        private long unreportedDiscards;
        /// <summary>
        /// 0 while the writer is open and 1 once it has been completed.
        /// </summary>
        private int completed;
        /// <summary>
        /// Set to 1 only after every judge's marker has been written.
        /// </summary>
        private int observationsRecorded;

        public ActiveRecorder(ProcessModel model, Procedure procedure, Datalog? datalog, Unit unit, OccurrenceObservationReason observationReason, IDaqAcquisitionStore store, Action<OccurrenceDefinition, RunOccurrenceEvent> onRecorded, Action<OccurrenceDefinition, OccurrenceConditionError>? onEvaluationDiagnostic = null)
        {
            this.store = store;
            this.onRecorded = onRecorded;
            // A no-op substitute lets later code call the diagnostic without a null check.
            this.onEvaluationDiagnostic = onEvaluationDiagnostic ?? ((occurrence, error) => { });
            unitName = unit.Name;
            var channels = new List<OccurrenceJudge.ChannelReference>(model.Channels.Count);
            foreach (var channel in model.OrderedChannels)
            {
                var identifier = ChannelIdentifiers.Sanitize(channel.Name);
                channels.Add(new OccurrenceJudge.ChannelReference(channel.Id, identifier, channel.DataType));
                displayNames[identifier] = channel.Name;
            }

            // Without a datalog no columns are mapped, so every row is judged with an empty value
            // map.
            var logged = datalog?.OrderedChannels ?? Array.Empty<DatalogChannel>();
            for (var index = 0; index < logged.Count; index++)
            {
                // index is the row's column position and advances even for channels missing from
                // the model. For logged A, X (missing) and B, this maps A to 0 and B to 2.
                var channel = model.FindChannel(logged[index].ChannelId);
                if (channel is not null)
                {
                    loggedColumns.Add((ChannelIdentifiers.Sanitize(channel.Name), index));
                }
            }

            foreach (var occurrence in model.ArmedOccurrences(procedure))
            {
                // Occurrences that fail validation are reported once here and get no judge, so
                // they are never evaluated.
                var error = ConditionEvaluator.ValidateOccurrence(occurrence, model);
                if (error is not null)
                {
                    this.onEvaluationDiagnostic(occurrence, error);
                    continue;
                }

                judges.Add(new OccurrenceJudge(occurrence, channels, observationReason));
            }

            samples = Channel.CreateBounded<SampleItem>(
                new BoundedChannelOptions(ChannelCapacity)
                {
                    FullMode = BoundedChannelFullMode.DropOldest,
                    SingleReader = true,
                    SingleWriter = false,
                    AllowSynchronousContinuations = false
                },
                OnSampleDropped);
            // With no judges, the writer is closed at once: TrySubmit returns false, SubmitAsync
            // faults, and the judging loop ends immediately.
            if (judges.Count is 0)
            {
                completed = 1;
                samples.Writer.TryComplete();
            }

            // Started last so that the channel and all judges exist before the loop reads them.
            judgingTask = Task.Run(JudgeSamplesAsync);
        }

        public bool HasJudges => judges.Count > 0;

        public long DiscardedSamples => Interlocked.Read(in discardedSamples);

        public async Task WaitForCompletionAsync(CancellationToken cancellationToken = default)
        {
            // Exchange ensures the writer is completed only once, even with concurrent callers.
            // Cancelling only abandons this wait, and queued rows are still judged.
            if (Interlocked.Exchange(ref completed, 1) is 0)
            {
                samples.Writer.TryComplete();
            }

            await judgingTask.WaitAsync(cancellationToken).ConfigureAwait(false);
        }

        internal IReadOnlyList<OccurrenceObservationSnapshot> CurrentObservations
            => [.. judges.Select(judge => judge.CurrentObservation)];

        public async Task<(IReadOnlyList<OccurrenceObservationSnapshot> CurrentObservations, T Result)> ReadWithSnapshotAsync<T>(Func<CancellationToken, Task<T>> read, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(read);
            // No row is judged between the start of read and the snapshot taken after it, so a
            // slow read also stalls judging.
            await judgeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var result = await read(cancellationToken).ConfigureAwait(false);
                return (CurrentObservations, result);
            }
            finally
            {
                judgeGate.Release();
            }
        }

        public bool TrySubmit(DaqAcquisition row)
        {
            ArgumentNullException.ThrowIfNull(row);
            // After completion the row is refused with false instead of an exception. Before
            // markers are recorded, the call throws.
            if (Volatile.Read(in completed) is not 0)
            {
                return false;
            }
            EnsureObservationsRecorded();
            // On an open DropOldest channel TryWrite succeeds even when full by evicting the
            // oldest row. It returns false only if the writer was completed after the check above.
            return samples.Writer.TryWrite(new SampleItem(row, Completion: null));
        }

        public Task SubmitAsync(DaqAcquisition row, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(row);
            // Once completed, the marker check is skipped, so the caller gets the
            // already-completed fault rather than the marker error.
            if (Volatile.Read(in completed) is 0)
            {
                EnsureObservationsRecorded();
            }

            // Running continuations asynchronously keeps the callers' code off the judging loop's
            // thread.
            var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // completed is read again because completion may have happened while
            // EnsureObservationsRecorded ran.
            if (Volatile.Read(in completed) == 0 && samples.Writer.TryWrite(new SampleItem(row, completion)))
            {
                // Cancellation only abandons the wait; the row stays queued and is still judged.
                return cancellationToken.CanBeCanceled ? completion.Task.WaitAsync(cancellationToken) : completion.Task;
            }

            return Task.FromException(new InvalidOperationException("The occurrence engine has already completed."));
        }

        internal async Task RecordObservationSessionsAsync(CancellationToken cancellationToken = default)
        {
            // Lock-free fast path; the flag is checked again below once the gate is held.
            if (!HasJudges || Volatile.Read(in observationsRecorded) is not 0)
            {
                return;
            }

            await observationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (Volatile.Read(in observationsRecorded) is not 0)
                {
                    return;
                }

                // Markers cannot be written after completion, because no rows could follow them.
                if (Volatile.Read(in completed) is not 0)
                {
                    throw new InvalidOperationException("The occurrence engine completed before its observation sessions were recorded.");
                }

                foreach (var judge in judges)
                {
                    // Markers are written in judge order. If one fails after its retries, the flag
                    // stays 0 and a later call rewrites every marker from the first one.
                    await RecordMarkerAsync(judge.ObservationMarker, cancellationToken).ConfigureAwait(false);
                }

                Volatile.Write(ref observationsRecorded, 1);
            }
            finally
            {
                observationGate.Release();
            }
        }

        private async Task JudgeSamplesAsync()
        {
            // No token is passed, so the loop ends only when the writer is completed and the queue
            // is empty.
            await foreach (var item in samples.Reader.ReadAllAsync())
            {
                // Drops are logged before each row, so warnings appear in the order the judging
                // loop observed them.
                ReportDiscardedSamples();
                try
                {
                    await JudgeSampleAsync(item.Row).ConfigureAwait(false);
                    // Rows from TrySubmit have no completion, so their failures are only logged
                    // below.
                    item.Completion?.TrySetResult();
                }
                catch (Exception exception)
                {
                    if (item.Completion is not null)
                    {
                        item.Completion.TrySetException(exception);
                    }
                    else
                    {
                        AppLog.For(LogSource.Process).Warning(exception, "Occurrence judging failed for one recorded sample on '{Unit}'", unitName);
                    }
                }
            }

            // Logs drops that happened after the last row was taken.
            ReportDiscardedSamples();
        }

        private sealed record SampleItem(DaqAcquisition Row, TaskCompletionSource? Completion);

        private void OnSampleDropped(SampleItem item)
        {
            Interlocked.Increment(ref discardedSamples);
            Interlocked.Increment(ref unreportedDiscards);
            // Fails the task of a waiting SubmitAsync caller, because its row will never be
            // judged.
            item.Completion?.TrySetException(new InvalidOperationException("The recorded sample was discarded before it could be judged for occurrences."));
        }

        private void ReportDiscardedSamples()
        {
            // Exchange reads and resets the count atomically, so drops counted concurrently are
            // logged later rather than lost or logged twice.
            var discarded = Interlocked.Exchange(ref unreportedDiscards, 0);
            if (discarded <= 0)
            {
                return;
            }

            AppLog.For(LogSource.Process).Warning("{Discarded} recorded sample(s) on '{Unit}' were not judged for occurrences: judging fell behind the recording", discarded, unitName);
        }

        private async Task JudgeSampleAsync(DaqAcquisition row)
        {
            // Values are gathered before taking judgeGate, which keeps the time the gate is held
            // short.
            var values = new Dictionary<string, object?>(loggedColumns.Count);
            var unavailable = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (identifier, column) in loggedColumns)
            {
                var value = row.ValueAt(column);
                values[identifier] = value;
                // The value stays in the map even when it is marked unavailable.
                if (row.QualityAt(column) == DaqValueQuality.Unavailable || value is null)
                {
                    unavailable.Add(identifier);
                }
            }

            await judgeGate.WaitAsync().ConfigureAwait(false);
            try
            {
                Exception? persistenceFailure = null;
                foreach (var judge in judges)
                {
                    var edges = judge.Evaluate(values, unavailable, row.Timestamp);
                    // Runs after every evaluation of every judge, passing whatever EvaluationError
                    // the judge now holds.
                    onEvaluationDiagnostic(judge.Definition, judge.EvaluationError);
                    foreach (var edge in edges)
                    {
                        var occurrence = judge.Definition;
                        // At is the row's timestamp, so the edge is stamped with sample time
                        // rather than the time it was judged.
                        var recorded = new RunOccurrenceEvent
                        {
                            OccurrenceId = edge.OccurrenceId,
                            ObservationId = edge.ObservationId,
                            ObservationSequence = edge.ObservationSequence,
                            ObservationStartedAt = edge.ObservationStartedAt,
                            ObservationReason = edge.ObservationReason,
                            OccurrenceName = edge.OccurrenceName,
                            Message = BuildMessage(edge),
                            Severity = edge.Severity,
                            Kind = edge.Kind,
                            At = row.Timestamp,
                            Condition = edge.Condition,
                            OnDelayMs = edge.OnDelayMs,
                            OffDelayMs = edge.OffDelayMs,
                            ReferencedChannelIds = edge.ReferencedChannelIds.ToList()
                        };
                        try
                        {
                            await AppendEventAsync(recorded).ConfigureAwait(false);
                        }
                        catch (Exception exception)
                        {
                            // A run must not claim an edge it could not persist. Leaving its
                            // armed/condition state uncommitted lets the next judged sample
                            // retry the same edge instead of silently losing forensic history.
                            judge.Rollback(edge);
                            persistenceFailure ??= exception;
                            // Only this judge's remaining edges are skipped. Later judges are
                            // still evaluated, and the first failure is kept and rethrown after
                            // all judges have run.
                            break;
                        }

                        // An edge is confirmed only after it has been persisted, so a failed
                        // append leaves it to be produced again by a later row.
                        judge.Confirm(edge);
                        try
                        {
                            onRecorded(occurrence, recorded);
                        }
                        catch (Exception exception)
                        {
                            // The run timeline is the owner of this edge. The optional global
                            // journal must not determine whether an activated edge remains armed.
                            AppLog.For(LogSource.Process).Error(exception, "Occurrence {EventId} was recorded in the run but could not be queued in the global journal", recorded.Id);
                        }

                        // Logging follows persistence, so the log only reports edges that are
                        // stored in the run.
                        LogEvent(recorded);
                    }
                }

                if (persistenceFailure is not null)
                {
                    // Thrown inside the try, so judgeGate is still released. JudgeSamplesAsync
                    // then faults the row's completion or logs a warning.
                    throw new InvalidOperationException("One or more occurrence edges could not be recorded in the run file after retries.", persistenceFailure);
                }
            }
            finally
            {
                judgeGate.Release();
            }
        }

        private string BuildMessage(OccurrenceJudge.OccurrenceTransition transition)
        {
            // Identifiers become display names with duplicates removed. With no affected
            // identifiers, the message reads "Signal unavailable: referenced channels."
            if (transition.Kind is OccurrenceEventKind.Unavailable or OccurrenceEventKind.Restored)
            {
                var names = transition.AffectedIdentifiers
                    .Select(DisplayName)
                    .Distinct(StringComparer.Ordinal)
                    .ToList();
                var affected = names.Count > 0 ? string.Join(", ", names) : "referenced channels";
                return transition.Kind == OccurrenceEventKind.Unavailable
                    ? $"Signal unavailable: {affected}."
                    : $"Signal restored: {affected}.";
            }

            return transition.DefinitionMessage;
        }

        /// <summary>
        /// An identifier with no known channel name is shown as it stands.
        /// </summary>
        private string DisplayName(string identifier)
            => displayNames.GetValueOrDefault(identifier, identifier);

        private void LogEvent(RunOccurrenceEvent runEvent)
        {
            var log = AppLog.For(LogSource.Process);
            // Only these four kinds are logged; any other kind is persisted and forwarded but not
            // written here.
            switch (runEvent.Kind)
            {
                case OccurrenceEventKind.Activated:
                    // When the event has no message, the condition text is logged in its place.
                    log.Write(SeverityLogMapper.ToLogEventLevel(runEvent.Severity), "Occurrence '{Occurrence}' activated on '{Unit}': {Message}", runEvent.OccurrenceName, unitName, runEvent.Message ?? runEvent.Condition);
                    break;
                case OccurrenceEventKind.Cleared:
                    log.Information("Occurrence '{Occurrence}' cleared on '{Unit}'.", runEvent.OccurrenceName, unitName);
                    break;
                case OccurrenceEventKind.Unavailable:
                    log.Write(SeverityLogMapper.ToLogEventLevel(runEvent.Severity), "Occurrence '{Occurrence}' lost signal on '{Unit}': {Message}", runEvent.OccurrenceName, unitName, runEvent.Message);
                    break;
                case OccurrenceEventKind.Restored:
                    log.Information("Occurrence '{Occurrence}' signal restored on '{Unit}': {Message}", runEvent.OccurrenceName, unitName, runEvent.Message);
                    break;
            }
        }

        private async Task AppendEventAsync(RunOccurrenceEvent runEvent)
        {
            Exception? last = null;
            for (var attempt = 0; attempt < MaxAttempts; attempt++)
            {
                try
                {
                    await store.AppendOccurrenceEventAsync(runEvent).ConfigureAwait(false);
                    return;
                }
                catch (Exception exception)
                {
                    last = exception;
                    AppLog.For(LogSource.Process).Warning(exception, "Occurrence edge retry {Attempt} on '{Unit}'", attempt + 1, unitName);
                    // The delay also follows the final failure, before the loop exits.
                    await Task.Delay(TimeSpan.FromMilliseconds(40 * (attempt + 1))).ConfigureAwait(false);
                }
            }
            Log.Error(last, "Occurrence edge could not be recorded after {Attempts} attempts", MaxAttempts);
            // last is set by every failed attempt, so the fallback exception is used only if
            // MaxAttempts is zero.
            throw last ?? new InvalidOperationException("Occurrence edge could not be recorded.");
        }

        private async Task RecordMarkerAsync(RunOccurrenceObservationMarker marker, CancellationToken cancellationToken)
        {
            Exception? last = null;
            for (var attempt = 0; attempt < MaxAttempts; attempt++)
            {
                try
                {
                    await store.AppendOccurrenceObservationMarkerAsync(marker, cancellationToken).ConfigureAwait(false);
                    return;
                }
                catch (Exception exception)
                {
                    last = exception;
                    AppLog.For(LogSource.Process).Warning(exception, "Occurrence observation marker retry {Attempt} on '{Unit}'", attempt + 1, unitName);
                    // The store call's cancellation exception is also caught, but this delay then
                    // throws on the cancelled token, so cancellation ends the retries.
                    await Task.Delay(TimeSpan.FromMilliseconds(40 * (attempt + 1)), cancellationToken).ConfigureAwait(false);
                }
            }
            Log.Error(last, "Occurrence observation marker lost after {Attempts} attempts; judging will not proceed without its forensic record", MaxAttempts);
            throw last ?? new InvalidOperationException("Occurrence observation marker could not be recorded.");
        }

        private void EnsureObservationsRecorded()
        {
            // Shared guard for both submit paths: rows are refused until every observation marker
            // has been written.
            if (Volatile.Read(in observationsRecorded) is 0)
            {
                throw new InvalidOperationException("Occurrence observation sessions must be recorded before samples are submitted.");
            }
        }
    }
}
