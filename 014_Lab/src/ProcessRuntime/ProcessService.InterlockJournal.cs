/*
 * Tracks stop interlock status and journals interlock events, and also gates runtime work through
 * suspend/resume, rename leases and run preparations. Interlock journal entries take per-unit
 * timestamps that strictly increase, kept in cachedSettings under syncRoot. Lease tables, the
 * pause and stop flags and the runPreparations map are shared under stateLock, and every
 * check-then-add on them happens inside one lock scope. A run preparation is opened with
 * BeginRunPreparation or TryBeginRunPreparation and is finished by EndRunPreparation. Until then
 * its Completion task appears in GetSessionTasks, so anything that awaits those tasks waits for
 * open preparations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Admission;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Events.Entities;
using Lab.Desktop.Domain.Features.Events.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Process;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Interlocks;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.Extensions.Localization;

namespace ProcessRuntime
{
    internal sealed partial class ProcessService : IProcessService, IRuntimeProcessLifecycle, IOccurrenceEpisodeReader, IOccurrenceWatcher, IAsyncDisposable
    {
        /// <summary>
        /// Picks the units in interlock-enabled models that still need interlock attention. A unit
        /// is added if it already has an entry in interlockStatuses, has no cached settings, or has
        /// a cached state other than Normal. Units of models with StopInterlockEnabled false are
        /// never returned.
        /// </summary>
        private List<Guid> CollectUnitsAwaitingInterlock(IReadOnlyList<ProcessModel> models)
        {
            var unitIds = new List<Guid>();
            // Both interlockStatuses and cachedSettings are read under syncRoot, so the three
            // tests see one consistent view.
            lock (syncRoot)
            {
                foreach (var model in models)
                {
                    if (!model.StopInterlockEnabled)
                        continue;
                    foreach (var unit in model.Units)
                    {
                        if (interlockStatuses.ContainsKey(unit.Id)
                            || !cachedSettings.TryGetValue(unit.Id, out var state)
                            || state.Status.State != StopInterlockState.Normal)
                            unitIds.Add(unit.Id);
                    }
                }
            }
            return unitIds;
        }

        /// <summary>
        /// Maps unit ids to the ids of their active sessions. Units for which FindActiveSession
        /// returns null are skipped, so the result can be shorter than the input.
        /// </summary>
        private List<Guid> ApplyStatusChanges(IReadOnlyList<Guid> unitIds)
        {
            var sessionIds = new List<Guid>();
            foreach (var unitId in unitIds)
            {
                var session = FindActiveSession(unitId);
                if (session is not null)
                    sessionIds.Add(session.Id);
            }
            return sessionIds;
        }

        /// <summary>
        /// Resolves a binding to the Tag or VariableDefinition object it names, not to a value read
        /// from it. The two dictionaries come from the caller and act as a lookup cache across
        /// calls. A miss resolves through the service or registry and stores the result, so
        /// repeated keys resolve once. A binding that is neither tag nor variable, or a null
        /// binding, gives null.
        /// </summary>
        private object? ResolveBindingValue(ChannelBinding? binding, Dictionary<string, Tag> tags, Dictionary<string, VariableDefinition> variables)
        {
            if (binding is null)
                return null;
            // The tag branch is tested first, so a binding flagged for both tag and variable
            // resolves as a tag.
            if (binding.BindsToTag)
            {
                if (!tags.TryGetValue(binding.TagKey, out var tag))
                {
                    tag = communicationService.ResolveTagByKey(binding.TagKey);
                    tags[binding.TagKey] = tag;
                }
                return tag;
            }
            if (binding.BindsToVariable)
            {
                if (!variables.TryGetValue(binding.VariableKey, out var variable))
                {
                    variable = ((ILogicVariableRegistry)logicRuntime).ResolveVariableByKey(binding.VariableKey);
                    variables[binding.VariableKey] = variable;
                }
                return variable;
            }
            return null;
        }

        /// <summary>
        /// Finds the model and unit for a unit id, searching only interlock-enabled models. The
        /// cast to a nullable tuple makes FirstOrDefault return null when nothing matches, rather
        /// than a default tuple with null members.
        /// </summary>
        private (ProcessModel Model, Unit Unit)? FindUnitLocation(Guid unitId)
        {
            return EnumerateModelUnits()
                .Select(pair => ((ProcessModel Model, Unit Unit)?)pair)
                .FirstOrDefault(pair => pair.HasValue && pair.Value.Unit.Id == unitId);
        }

        private IEnumerable<(ProcessModel Model, Unit Unit)> EnumerateModelUnits()
        {
            return processModels
                .Where(model => model.StopInterlockEnabled)
                .SelectMany(model => model.Units.Select(unit => (model, unit)));
        }

        /// <summary>
        /// Status used for a unit whose model has no interlock enabled. It carries only the id, the
        /// Unavailable state and a localized reason.
        /// </summary>
        private StopInterlockStatus CreateNotEnabledInterlockStatus(Guid unitId)
        {
            return new StopInterlockStatus
            {
                UnitId = unitId,
                State = StopInterlockState.Unavailable,
                Reason = localizer["Interlock_NotEnabled"],
            };
        }

        /// <summary>
        /// Copies the source reading from inputs and the trip polarity from the model's source for
        /// this unit, then picks a localized reason from the state.
        /// </summary>
        private StopInterlockStatus BuildInterlockStatus(ProcessModel model, Unit unit, InterlockInputs inputs, StopInterlockState state)
        {
            var source = model.StopInterlockSourceFor(unit);
            var status = new StopInterlockStatus
            {
                UnitId = unit.Id,
                State = state,
                SourceName = inputs.SourceName,
                SourceValue = inputs.Value,
                QualityGood = inputs.QualityGood,
                TripWhenTrue = source.TripWhenTrue,
            };
            LocalizedString reason;
            switch (state)
            {
                case StopInterlockState.Normal:
                    reason = localizer["Interlock_Normal"];
                    break;
                // A trip with bad quality reports the bad-quality reason whatever the value was.
                // Only a good-quality trip reports the active polarity, passed to the localizer as
                // an argument.
                case StopInterlockState.Tripped:
                    reason = !inputs.QualityGood
                        ? localizer["Interlock_TrippedBadQuality"]
                        : localizer["Interlock_TrippedActive", source.TripWhenTrue];
                    break;
                case StopInterlockState.AwaitingReset:
                    reason = localizer["Interlock_AwaitingReset"];
                    break;
                // Any other state falls here. A missing source that came from the model, a missing
                // source in general, and a source present but not yet read each get their own
                // reason.
                default:
                    if (!source.HasSource && source.FromModel)
                        reason = localizer["Interlock_ModelHasNoSource"];
                    else if (!source.HasSource)
                        reason = localizer["Interlock_NoSource"];
                    else
                        reason = localizer["Interlock_WaitingFirstReading"];
                    break;
            }
            // The reason is applied with a with-expression, giving a copy of the status built
            // above.
            return status with { Reason = reason };
        }

        /// <summary>
        /// Writes a Tripped event to the journal first, then logs a warning from the same event
        /// object, so the log and the journal show the same values and timestamp.
        /// </summary>
        private void RecordInterlockTrip(ProcessModel model, Unit unit, StopInterlockStatus status)
        {
            var interlockEvent = CreateStopInterlockEvent(StopInterlockEventKind.Tripped, model, unit, status, null, status.Reason, NextJournalTimestamp(unit.Id));
            eventJournal.RecordStopInterlock(interlockEvent);
            AppLog.For(LogSource.Process).Warning(
                "Interlock tripped: Model={Model} Unit={Unit} SourceKey={SourceKey} Source={Source} TripWhenTrue={TripWhenTrue} QualityGood={QualityGood} Value={Value} At={At}",
                interlockEvent.ModelName, interlockEvent.UnitName, interlockEvent.SourceKey, interlockEvent.SourceName,
                interlockEvent.TripWhenTrue, interlockEvent.QualityGood, interlockEvent.ObservedValue, interlockEvent.At);
        }

        /// <summary>
        /// Same as the trip path, but records SourceSafe at information level. It takes the status
        /// reason as the message.
        /// </summary>
        private void RecordInterlockSafe(ProcessModel model, Unit unit, StopInterlockStatus status)
        {
            var interlockEvent = CreateStopInterlockEvent(StopInterlockEventKind.SourceSafe, model, unit, status, null, status.Reason, NextJournalTimestamp(unit.Id));
            eventJournal.RecordStopInterlock(interlockEvent);
            AppLog.For(LogSource.Process).Information(
                "Interlock source returned safe: Model={Model} Unit={Unit} SourceKey={SourceKey} Source={Source} QualityGood={QualityGood} Value={Value} At={At}",
                interlockEvent.ModelName, interlockEvent.UnitName, interlockEvent.SourceKey, interlockEvent.SourceName,
                interlockEvent.QualityGood, interlockEvent.ObservedValue, interlockEvent.At);
        }

        /// <summary>
        /// A blank or whitespace actor is recorded as "Unknown operator", and any other actor is
        /// trimmed. The message is the fixed rearm text, not status.Reason.
        /// </summary>
        private void RecordInterlockRearm(ProcessModel model, Unit unit, StopInterlockStatus status, string? actor)
        {
            var interlockEvent = CreateStopInterlockEvent(
                StopInterlockEventKind.Rearmed,
                model,
                unit,
                status,
                string.IsNullOrWhiteSpace(actor) ? "Unknown operator" : actor.Trim(),
                localizer["Interlock_RearmedManually"],
                NextJournalTimestamp(unit.Id));
            eventJournal.RecordStopInterlock(interlockEvent);
            AppLog.For(LogSource.Process).Information(
                "Interlock rearmed: Model={Model} Unit={Unit} SourceKey={SourceKey} Source={Source} Actor={Actor} QualityGood={QualityGood} Value={Value} At={At}",
                interlockEvent.ModelName, interlockEvent.UnitName, interlockEvent.SourceKey, interlockEvent.SourceName,
                interlockEvent.Author, interlockEvent.QualityGood, interlockEvent.ObservedValue, interlockEvent.At);
        }

        /// <summary>
        /// Builds the journal record from the model's source for the unit plus the status reading.
        /// A source with no key gets "unit:&lt;id&gt;", and a status with no source name gets
        /// "Unavailable source", so those two fields are never null.
        /// </summary>
        private static StopInterlockEvent CreateStopInterlockEvent(StopInterlockEventKind kind, ProcessModel model, Unit unit, StopInterlockStatus status, string? actor, string? message, DateTimeOffset at)
        {
            var source = model.StopInterlockSourceFor(unit);
            return new StopInterlockEvent
            {
                EventKind = kind,
                ModelId = model.Id,
                ModelName = model.Name,
                UnitId = unit.Id,
                UnitName = unit.Name,
                SourceKey = source.Key ?? $"unit:{unit.Id}",
                SourceName = status.SourceName ?? "Unavailable source",
                TripWhenTrue = source.TripWhenTrue,
                QualityGood = status.QualityGood,
                ObservedValue = status.SourceValue,
                Author = actor,
                Message = message,
                At = at,
            };
        }

        /// <summary>
        /// Gives a UTC timestamp truncated to whole milliseconds and, for units with cached
        /// settings, strictly later than that unit's previous journal entry.
        /// </summary>
        private DateTimeOffset NextJournalTimestamp(Guid unitId)
        {
            var now = DateTimeOffset.UtcNow;
            // Truncation example: UtcTicks 10_000_123 with 10_000 ticks per millisecond leaves
            // 10_000_123 % 10_000 = 123, so the result is 10_000_000.
            var at = new DateTimeOffset(now.UtcTicks - now.UtcTicks % TimeSpan.TicksPerMillisecond, TimeSpan.Zero);
            lock (syncRoot)
            {
                // Units with no cached settings get the truncated time with no ordering check and
                // nothing stored.
                if (!cachedSettings.TryGetValue(unitId, out var state))
                    return at;
                // If two events land in the same millisecond, the second one is moved to last + 1
                // ms. Entries for one unit then keep distinct, ordered times even when the clock
                // has not moved.
                if (at <= state.LastJournaledAt)
                    at = state.LastJournaledAt.AddMilliseconds(1);
                state.LastJournaledAt = at;
                return at;
            }
        }

        /// <summary>
        /// Ends the unit's run with the StopInterlock outcome. It passes null for the third
        /// argument and no cancellation, so a caller cannot abandon the stop part-way through.
        /// </summary>
        private Task StopUnitAsync(Guid unitId)
        {
            return EndRunWithKindAsync(unitId, RunOutcome.StopInterlock, null, CancellationToken.None);
        }

        private string RuntimeStoppedReason => localizer["Reservation_RuntimeStopped"];

        /// <inheritdoc />
        public bool IsUnitBusy(Guid unitId)
        {
            using var scope = stateLock.EnterScope();
            return renameLeases.ContainsKey(unitId) || addressLeasedUnits.Contains(unitId);
        }

        /// <inheritdoc />
        public string? GetRuntimeOperationBlockReason()
        {
            // A configuration-gate block reason takes precedence; the paused reason is reported
            // only when the gate reports none.
            var configurationReason = configurationGate.MutationBlockReason;
            if (configurationReason is not null)
                return configurationReason;
            using var scope = stateLock.EnterScope();
            return isPaused
                ? RuntimeStoppedReason
                : null;
        }
        /// <inheritdoc />
        public Task SuspendRuntimeOperationsAsync()
        {
            return configurationGate.RunStationMutationAsync(SuspendRuntimeOperationsCore);
        }

        /// <summary>
        /// The lifecycle interface calls the core directly, without going through
        /// configurationGate.
        /// </summary>
        Task IRuntimeProcessLifecycle.SuspendRuntimeOperationsAsync()
        {
            return SuspendRuntimeOperationsCore();
        }


        /// <inheritdoc />
        public Task ResumeRuntimeOperationsAsync()
        {
            return configurationGate.RunStationMutationAsync(ResumeRuntimeOperationsCore);
        }

        Task IRuntimeProcessLifecycle.ResumeRuntimeOperationsAsync()
        {
            return ResumeRuntimeOperationsCore();
        }

        /// <summary>
        /// Suspending is allowed even while the runtime is stopping, unlike resuming.
        /// </summary>
        private Task SuspendRuntimeOperationsCore()
        {
            // Pausing only stops new operations from starting; runs already going keep running.
            using (stateLock.EnterScope())
                isPaused = true;
            return Task.CompletedTask;
        }

        private Task ResumeRuntimeOperationsCore()
        {
            using (stateLock.EnterScope())
            {
                // Once stopping has begun, resuming throws and the runtime stays paused.
                if (isStopping)
                    throw new InvalidOperationException("Process runtime is stopping permanently and cannot resume.");
                isPaused = false;
            }
            return Task.CompletedTask;
        }
        /// <summary>
        /// Despite the name, this only reads each run's Completion value into an array, without
        /// awaiting. Callers await the returned tasks.
        /// </summary>
        private static Task[] ArchiveUnitsAsync(IEnumerable<ActiveRun> runs) =>
            runs
                .Select(run => run.Completion.Value)
                .ToArray();

        /// <summary>
        /// Removes the session handles whose run DelegateCache reports as finished. It returns
        /// early when none are finished.
        /// </summary>
        private void CompleteSessions(IEnumerable<ActiveRun> runs)
        {
            var finished = runs.Where(DelegateCache.Instance.IsRuntimeFinished).ToHashSet();
            if (finished.Count == 0)
                return;
            // The loop walks a copy of the handles because RemoveRunActor can change
            // activeSessionHandles during the iteration.
            foreach (var kvp in activeSessionHandles.ToArray()) // snapshot, then mutate
                if (finished.Contains(kvp.Value)) RemoveRunActor(kvp.Key, kvp.Value);
        }
        /// <summary>Await a bounded, snapshotted group of processing tasks without letting one faulted task strand
        /// its siblings or mask the first failure.</summary>
        /// <param name="tasks">The owned runner tasks to quiesce; the snapshot is taken before awaiting.</param>
        /// <param name="failures">Receives every distinct non-cancellation failure, including subsequent aggregate
        /// and multiple exception members, in first-observed order.</param>
        private static async Task WhenAllCollectingErrorsAsync(IEnumerable<Task> tasks, ICollection<Exception> failures)
        {
            // Each task is wrapped so its wrapper never throws. Task.WhenAll therefore finishes
            // only after every task has settled, and a failure cannot cut the wait short. The
            // input is enumerated once, by ToArray.
            var observed = tasks
                .Select(async task =>
                {
                    try
                    {
                        await task.ConfigureAwait(false);
                        return (TaskException: (Exception?)null, Cancelled: false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellations are recorded as cancelled and never reach failures.
                        return (TaskException: (Exception?)null, Cancelled: true);
                    }
                    catch (Exception exception)
                    {
                        return (TaskException: exception, Cancelled: false);
                    }
                })
                .ToArray();
            var observations = await Task.WhenAll(observed).ConfigureAwait(false);
            // Duplicates are found by reference, so the same exception object reported by two
            // tasks is added once.
            var seen = new HashSet<Exception>(ReferenceEqualityComparer.Instance);
            void AddUnique(Exception exception)
            {
                if (seen.Add(exception))
                    failures.Add(exception);
            }
            foreach (var observation in observations)
            {
                if (observation.TaskException is null)
                    continue;
                // Aggregates are flattened one level. An aggregate nested inside an inner
                // exception is added as it stands, and an aggregate with no inner exceptions is
                // added itself so the failure is not lost.
                if (observation.TaskException is AggregateException aggregate)
                {
                    if (aggregate.InnerExceptions.Count == 0)
                    {
                        AddUnique(aggregate);
                        continue;
                    }
                    foreach (var inner in aggregate.InnerExceptions)
                        AddUnique(inner);
                    continue;
                }
                AddUnique(observation.TaskException);
            }
        }

        public Task<IAsyncDisposable> AcquireTagRenameLeaseAsync(IReadOnlyCollection<string> tagKeys, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(tagKeys);
            cancellationToken.ThrowIfCancellationRequested();
            // Blank keys are dropped and keys compare case-insensitively, so "Tag1" and "tag1"
            // count as one key.
            var keys = tagKeys
                .Where(key => !string.IsNullOrWhiteSpace(key))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (keys.Count == 0)
                return Task.FromResult<IAsyncDisposable>(NoOpAsyncDisposable.Instance);
            using (stateLock.EnterScope())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Unit matching runs before the stopping check. A rename that touches no unit
                // therefore gets a no-op handle even while the runtime is stopping.
                var unitIds = FindUnitsByTagKeys(keys);
                if (unitIds.Count == 0)
                    return Task.FromResult<IAsyncDisposable>(NoOpAsyncDisposable.Instance);
                if (isStopping)
                    throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.RuntimeStoppingTagRename));
                // Only existing rename leases block here, and the first busy unit in sorted order
                // is the one reported.
                var busy = unitIds.Where(renameLeases.ContainsKey).Take(1).ToList();
                if (busy.Count > 0)
                    throw BuildUnitBusyError(busy[0]);
                // Every unit in this request shares one owner id, so HasActiveRenameLease can tell
                // whether any part of this lease is still held. The releaser gets the exact
                // targets it must remove.
                var ownerId = Guid.NewGuid();
                var targets = unitIds.Select(unitId => new RenameTarget(unitId, ownerId)).ToList();
                foreach (var target in targets)
                    renameLeases.Add(target.UnitId, new EngineeringLeaseHolder(target.OwnerId, null));
                return Task.FromResult<IAsyncDisposable>(new ReservationReleaser(this, targets));
            }
        }

        public Task<IAsyncDisposable> AcquireAddressRenameLeaseAsync(IReadOnlyCollection<Guid> unitIds, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(unitIds);
            cancellationToken.ThrowIfCancellationRequested();
            // Ids are deduplicated and sorted, and Guid.Empty is removed. Checks and error reports
            // therefore follow a fixed order.
            var ids = unitIds
                .Where(unitId => unitId != Guid.Empty)
                .Distinct()
                .Order()
                .ToArray();
            if (ids.Length == 0)
                return Task.FromResult<IAsyncDisposable>(CompletedAsyncDisposable.Instance);
            using (stateLock.EnterScope())
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (isStopping)
                    throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.RuntimeStoppingAddressRename));
                // Uses Guid.Empty as the "no match" sentinel, which works only because empty ids
                // were filtered out above. A unit without a lease is free, though IsSessionIdle
                // reads it as not idle, so only a lease whose run is still active makes it busy.
                var busyUnitId = ids.FirstOrDefault(unitId => renameLeases.ContainsKey(unitId) && !IsSessionIdle(unitId));
                if (busyUnitId != Guid.Empty)
                    throw BuildUnitBusyError(busyUnitId);
                // A unit that already holds an address lease refuses the whole request, so no unit
                // is leased twice.
                var leasedUnitId = ids.FirstOrDefault(addressLeasedUnits.Contains);
                if (leasedUnitId != Guid.Empty)
                    throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.UnitAddressMutationInProgress, DescribeUnit(leasedUnitId)));
                // Leases are added only after both checks pass, all within one lock scope, so a
                // refused request leaves no partial lease.
                foreach (var unitId in ids)
                    addressLeasedUnits.Add(unitId);
                return Task.FromResult<IAsyncDisposable>(new AddressRenameLeaseHandle(this, ids));
            }
        }

        /// <summary>
        /// Searches every model, not only interlock-enabled ones, and also the units of active
        /// runs, whose unit objects can differ from the models' current ones. The HashSet removes
        /// duplicates, and the result is sorted.
        /// </summary>
        private List<Guid> FindUnitsByTagKeys(IReadOnlySet<string> tagKeys)
        {
            var unitIds = new HashSet<Guid>();
            foreach (var model in processModels)
            {
                foreach (var unit in model.Units)
                {
                    if (UnitUsesAnyTagKey(unit, tagKeys))
                        unitIds.Add(unit.Id);
                }
            }
            foreach (var run in activeRuns.Values)
            {
                if (UnitUsesAnyTagKey(run.Unit, tagKeys))
                    unitIds.Add(run.Unit.Id);
            }
            return unitIds.Order().ToList();
        }

        private static bool UnitUsesAnyTagKey(Unit unit, IReadOnlySet<string> tagKeys)
        {
            // Contains uses the comparer of the passed set, which is case-insensitive when called
            // from AcquireTagRenameLeaseAsync.
            return unit.Bindings.Any(binding => binding.BindsToTag && tagKeys.Contains(binding.TagKey));
        }

        /// <summary>
        /// True while any unit still holds a rename lease with this owner id.
        /// </summary>
        private bool HasActiveRenameLease(Guid ownerId)
        {
            using var scope = stateLock.EnterScope();
            return renameLeases.Values.Any(lease => lease.OwnerId == ownerId);
        }

        /// <summary>
        /// Opening a preparation while stopping throws ProcessConfigurationException, and while
        /// paused throws InvalidOperationException with the stopped reason. When
        /// trackActiveSessions is set, the preparation is given the current active session ids,
        /// which TryAdmitSession later refuses.
        /// </summary>
        private RunPreparationToken BeginRunPreparation(bool trackActiveSessions = false)
        {
            using var scope = stateLock.EnterScope();
            if (isStopping)
                throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.RuntimeStoppingRunStart));
            if (isPaused)
                throw new InvalidOperationException(RuntimeStoppedReason);
            var token = new RunPreparationToken(Guid.NewGuid());
            runPreparations.Add(token.Id, new RunPreparation(trackActiveSessions, trackActiveSessions ? activeSessionHandles.Keys : null));
            return token;
        }

        /// <summary>
        /// The non-throwing variant returns null when stopping, paused, the session is already
        /// active, or the session is unknown. Otherwise it opens a preparation that has already
        /// registered this one session.
        /// </summary>
        private RunPreparationToken? TryBeginRunPreparation(Guid sessionId)
        {
            using var scope = stateLock.EnterScope();
            if (isStopping || isPaused || activeSessionHandles.ContainsKey(sessionId) || !sessions.ContainsKey(sessionId))
                return null;
            var token = new RunPreparationToken(Guid.NewGuid());
            var preparation = new RunPreparation(false, null);
            preparation.RegisterSession(sessionId);
            runPreparations.Add(token.Id, preparation);
            return token;
        }

        /// <summary>
        /// Removal under the lock makes a repeated call a no-op. The completion sources are then
        /// set after the lock is released, so continuations that run on completion do not run while
        /// stateLock is held.
        /// </summary>
        private void EndRunPreparation(RunPreparationToken token)
        {
            RunPreparation? preparation;
            using (stateLock.EnterScope())
            {
                if (!runPreparations.Remove(token.Id, out preparation))
                    return;
            }
            preparation.CloseSessionRegistration();
            preparation.CompleteAllSessions();
            preparation.Completion.TrySetResult();
        }

        /// <summary>
        /// The completion source is found under the lock and set outside it. An unknown token or
        /// session does nothing.
        /// </summary>
        private void MarkSessionCompleted(RunPreparationToken token, Guid sessionId)
        {
            TaskCompletionSource? completion = null;
            using (stateLock.EnterScope())
            {
                if (runPreparations.TryGetValue(token.Id, out var preparation))
                    preparation.SessionCompletions.TryGetValue(sessionId, out completion);
            }
            completion?.TrySetResult();
        }

        /// <summary>
        /// Only closes registration. The preparation stays in runPreparations, and its Completion
        /// stays pending, until EndRunPreparation runs.
        /// </summary>
        private void AbortRunPreparation(RunPreparationToken token)
        {
            using var scope = stateLock.EnterScope();
            if (runPreparations.TryGetValue(token.Id, out var preparation))
                preparation.CloseSessionRegistration();
        }

        /// <summary>
        /// Throws once the preparation has ended. It returns false for sessions that were active
        /// when the preparation began or are active now, and registers every other session.
        /// </summary>
        private bool TryAdmitSession(RunPreparationToken token, Guid sessionId)
        {
            using var scope = stateLock.EnterScope();
            if (!runPreparations.TryGetValue(token.Id, out var preparation))
                throw new InvalidOperationException("The run preparation is no longer admitted.");
            if (preparation.SessionIdsEndingAtAdmission.Contains(sessionId) || activeSessionHandles.ContainsKey(sessionId))
                return false;
            preparation.RegisterSession(sessionId);
            return true;
        }

        /// <summary>
        /// Each element of the scope is cast to RenameTarget by the foreach and released as an idle
        /// unit.
        /// </summary>
        private void ReleaseSessions(DisposableScope scope)
        {
            foreach (RenameTarget target in scope)
                ReleaseIdleUnit(target);
        }

        /// <summary>
        /// Takes stateLock and returns an array copy of the completion tasks of every open run
        /// preparation.
        /// </summary>
        private Task[] GetActiveSessionTasksLocked()
        {
            using var scope = stateLock.EnterScope();
            return GetSessionTasks();
        }

        /// <summary>
        /// Takes no lock of its own, so it must be called with stateLock held, as
        /// GetActiveSessionTasksLocked does.
        /// </summary>
        private Task[] GetSessionTasks() =>
            runPreparations.Values
                .Select(preparation => preparation.Completion.Task)
                .ToArray();
    }
}
