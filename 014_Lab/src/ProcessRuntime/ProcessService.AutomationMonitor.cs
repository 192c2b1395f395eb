/*
 * Turns each Unit's command signals and Stop-interlock source into dispatched commands, published
 * automation statuses and latch, trip and safe events. ProcessUnitAsync arms a command when its
 * signal reads false and fires it on the next true reading. It then resolves the procedure
 * selection and readiness, dispatches any requests and publishes the status only when it differs
 * from the last one. ApplyMonitorStateAsync runs that for every Unit snapshot under lifecycleGate.
 * ScanAsync runs ApplyChangesAsync under gate, which computes interlock states under syncRoot and
 * then does the awaited persistence and event recording outside that lock, checking the cached
 * state again before clearing each pending flag.
 */
using Admission;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Interlocks;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
//Signal-ready, command arbitration, stop interlock evaluation and adapter
//return delivery orchestration.
namespace ProcessRuntime
{
    internal sealed partial class ProcessService : IProcessService, IRuntimeProcessLifecycle, IOccurrenceEpisodeReader, IOccurrenceWatcher, IAsyncDisposable
    {
        /// Publishes the current Automation state and dispatches the requested transition commands.
        private async Task ProcessUnitAsync(AutomationContext context, bool executeTransition, CancellationToken cancellationToken)
        {
            var (facility, resolvedUnit, automationDefinition, state) = context;
            // Sorting by Command fixes the order in which requests are collected and dispatched
            // and in which signal statuses are reported, whatever order the definition lists them
            // in.
            var commandSources = automationDefinition.CommandSources
                .OrderBy(source => source.Command)
                .Select(ReadCommandSource)
                .ToList();
            var commandRequests = new List<ProcessRunCommand>();
            var signalStatuses = new List<UnitAutomationSignalStatus>(commandSources.Count);
            foreach (var (source, signal) in commandSources)
            {
                // A signal that is not declared boolean, has bad quality or does not convert
                // counts as unreadable (null), not as false.
                var requested = signal.BooleanDeclared && signal.QualityGood
                    ? ValueConversion.ToBool(signal.Value)
                    : null;
                // Edge detection: a false reading arms the command and the next true reading
                // requests it once and disarms it, so a signal held true does not repeat the
                // command. Disabling, bad quality or an unreadable value also disarms it, so a
                // signal that is already true when it becomes readable does not fire.
                var wasArmed = state.Armed.GetValueOrDefault(source.Command);
                if (!automationDefinition.Enabled || !signal.QualityGood || requested is null)
                    wasArmed = false;
                else if (!requested.Value)
                    wasArmed = true;
                else if (wasArmed)
                {
                    commandRequests.Add(source.Command);
                    wasArmed = false;
                }
                state.Armed[source.Command] = wasArmed;
                signalStatuses.Add(new UnitAutomationSignalStatus(
                    source.Command,
                    signal.Name,
                    requested,
                    signal.QualityGood && requested is not null,
                    wasArmed));
            }

            // The last command result resets to Idle only when every source is readable and
            // nothing was requested in this pass, including when there are no sources; otherwise
            // the previous result stays visible.
            if ((commandSources.Count == 0 || commandSources.All(source =>
                    source.Item2.BooleanDeclared && source.Item2.QualityGood)) &&
                commandRequests.Count == 0)
            {
                state.CommandResult = UnitAutomationCommandResult.Idle;
            }

            var selection = ResolveProcedureSelection(facility, automationDefinition);
            var revisionResolution = ResolveMetadata(
                facility,
                selection.Procedure,
                automationDefinition);
            // Active and readiness are computed before dispatch and recomputed afterwards, because
            // dispatching a command can start or end a session and change the start-block reason.
            var active = FindActiveSession(resolvedUnit.Id)?.IsActive == true;
            var readiness = GetStartBlockReason(
                facility,
                resolvedUnit,
                automationDefinition,
                selection,
                revisionResolution,
                commandSources);
            var isReady = readiness is null;
            // Commands are sent only when transitions are being executed and automation is
            // enabled; the arming state above is updated either way.
            if (executeTransition && automationDefinition.Enabled && commandRequests.Count > 0)
            {
                await DispatchCommandsAsync(
                    context,
                    commandRequests,
                    selection,
                    revisionResolution,
                    isReady,
                    commandSources,
                    cancellationToken);
                active = FindActiveSession(resolvedUnit.Id)?.IsActive == true;
                readiness = GetStartBlockReason(
                    facility,
                    resolvedUnit,
                    automationDefinition,
                    selection,
                    revisionResolution,
                    commandSources);
                isReady = readiness is null;
            }

            // Monitoring reports true while the monitor task is still running, and also for any
            // evaluation run without transitions.
            var raw = new UnitAutomationStatus
            {
                UnitId = resolvedUnit.Id,
                Enabled = automationDefinition.Enabled,
                Monitoring = monitorTask is { IsCompleted: false } || !executeTransition,
                Ready = isReady,
                ReadyReason = readiness ?? localizer["Automation_ReadyForStart"],
                Active = active,
                SelectedCode = selection.Code,
                SelectorQualityGood = selection.SelectorQualityGood,
                SelectedProcedureId = selection.Procedure?.Id,
                SelectedProcedureName = selection.Procedure?.Name,
                Signals = signalStatuses,
                Metadata = revisionResolution.Statuses,
                Returns = BuildReturnStatuses(automationDefinition, state),
                LastCommand = state.LastCommand,
                CommandResult = state.CommandResult,
                LastCommandAt = state.LastCommandAt,
                LastDiagnostic = state.LastDiagnostic ?? revisionResolution.Warning
            };
            // Return values are written from the raw status. The return statuses are then rebuilt
            // from state, so the published copy reflects state as it stands after the write.
            WriteReturns(context, raw, cancellationToken);
            var published = WithAutomationOverrides(raw, null, null, null,
                BuildReturnStatuses(automationDefinition, state));
            var statusChanged = false;
            // The comparison and the store happen together under sessionsSync, so concurrent
            // passes cannot both see a change. The first publication for a Unit always counts as a
            // change, and the event is raised outside the lock.
            lock (sessionsSync)
            {
                statusChanged = !state.StatusPublished || !AreStatusesEqual(state.Status, published);
                state.Status = published;
                state.StatusPublished = true;
            }
            if (statusChanged)
                automationChanged?.Invoke(this, resolvedUnit.Id);
        }

        /// Evaluates the Automation of every Unit in turn under the lifecycle gate.
        private async Task ApplyMonitorStateAsync(bool executeTransitions,
            CancellationToken cancellationToken)
        {
            // lifecycleGate lets only one pass over the Units run at a time, and the finally block
            // releases it even when a Unit fails or the pass is cancelled.
            await lifecycleGate.WaitAsync(cancellationToken);
            try
            {
                foreach (var context in BuildUnitSnapshots())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await ProcessUnitAsync(context, executeTransitions, cancellationToken);
                }
            }
            finally
            {
                lifecycleGate.Release();
            }
        }

        /// Evaluates every Unit's Automation and optionally drains the pending work afterwards.
        private async Task SetAutomationEnabledAsync(bool executeTransitions,
            CancellationToken cancellationToken, bool drainPendingWork)
        {
            // Pending work is drained only after every Unit has been evaluated, so it sees the
            // commands just dispatched.
            await ApplyMonitorStateAsync(executeTransitions, cancellationToken);
            if (drainPendingWork)
                await DrainPendingWorkAsync();
        }

        /// Runs one Stop-interlock pass under the gate and completes the sessions of the changed Units.
        private async Task ScanAsync(bool applyEffects, CancellationToken cancellationToken)
        {
            // ApplyChangesAsync fills this list as it goes. The outer finally completes sessions
            // for whatever ids were gathered, even if the wait for the gate is cancelled (empty
            // list) or evaluation throws partway.
            var processedIds = new List<Guid>();
            try
            {
                await gate.WaitAsync(cancellationToken);
                try
                {
                    await ApplyChangesAsync(applyEffects, processedIds, cancellationToken);
                }
                finally
                {
                    gate.Release();
                }
            }
            finally
            {
                CompleteSessions(processedIds);
            }
        }

        /// Evaluates every Unit's Stop interlock, then persists new latches and publishes trip and safe events.
        private async Task ApplyChangesAsync(bool applyEffects, List<Guid> definitionIds,
            CancellationToken cancellationToken)
        {
            // Ids returned by the interlock refresh are completed along with the Units whose
            // status changes below.
            definitionIds.AddRange(RefreshInterlocks());
            var active = EnumerateModelUnits().ToList();
            var publishable = new List<PendingTripRecord>();
            var changedStatuses = new List<StatusChange>();
            foreach (var (model, unit) in active)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var source = model.StopInterlockSourceFor(unit);
                var reading = ReadSource(source);
                // Units with no cached state are skipped, and each Unit's state is read and
                // updated under syncRoot.
                lock (syncRoot)
                {
                    if (!cachedSettings.TryGetValue(unit.Id, out var state))
                        continue;
                    var before = state.Status.State;
                    var next = EvaluateState(state, source, reading);
                    var boundaryChanged = before != next;
                    // A fresh trip discards a safe event that has not been published yet, so a
                    // stale "safe" is not recorded after the trip.
                    if (boundaryChanged && next == StopInterlockState.Tripped)
                        state.PendingSourceSafeStatus = null;
                    if (next == StopInterlockState.Tripped)
                    {
                        // Only the first trip latches, stamps the time and queues persistence. An
                        // already-latched Unit that goes back from AwaitingReset to Tripped
                        // re-raises the trip event but keeps its original TrippedAt.
                        if (!state.Latched)
                        {
                            state.Latched = true;
                            state.TrippedAt = DateTimeOffset.UtcNow;
                            state.LatchPersisted = false;
                            state.PendingTripEvent = true;
                        }
                        else if (boundaryChanged && before == StopInterlockState.AwaitingReset)
                        {
                            state.PendingTripEvent = true;
                        }
                    }
                    var signature = BuildInterlockStatus(model, unit, reading, next);
                    // The move from Tripped to AwaitingReset keeps this status as the pending safe
                    // event; it stays pending until a pass with effects records it.
                    if (boundaryChanged && before == StopInterlockState.Tripped &&
                        next == StopInterlockState.AwaitingReset)
                    {
                        state.PendingSourceSafeStatus = signature;
                    }
                    if (signature != state.Status)
                    {
                        changedStatuses.Add(new StatusChange(state, signature));
                        definitionIds.Add(unit.Id);
                    }
                    // An unpersisted latch always produces a record with persistence requested.
                    // Otherwise a record is made only when the state changed or an event is still
                    // pending.
                    if (state.Latched && !state.LatchPersisted)
                        publishable.Add(new PendingTripRecord(
                            model, unit, signature, true,
                            state.PendingTripEvent, state.PendingSourceSafeStatus));
                    else if (boundaryChanged ||
                        state.PendingTripEvent || state.PendingSourceSafeStatus is not null)
                        publishable.Add(new PendingTripRecord(
                            model, unit, signature, false,
                            state.PendingTripEvent, state.PendingSourceSafeStatus));
                }
            }
            // Status changes are applied after the loop, outside the per-Unit lock.
            ApplyStatusChanges(changedStatuses);
            foreach (var evaluation in publishable)
            {
                if (evaluation.PersistLatch)
                {
                    try
                    {
                        // The latch is marked persisted only after PersistStopInterlockLatchAsync succeeds. On
                        // failure the flag stays false, so the next scan tries again and execution
                        // stays blocked.
                        await PersistStopInterlockLatchAsync(evaluation.Unit.Id, cancellationToken);
                        lock (syncRoot)
                        {
                            if (cachedSettings.TryGetValue(evaluation.Unit.Id, out var latchedState))
                                latchedState.LatchPersisted = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The failure is logged and swallowed so the remaining records are still
                        // processed, and LatchPersisted stays false for the next scan.
                        AppLog.For(LogSource.Server).Error(
                            ex, "Stop-interlock latch for Unit {Unit} could not be persisted; execution remains blocked",
                            evaluation.Unit.Name);
                    }
                }

                // Without effects, latches are still persisted but no safe or trip events are
                // recorded, and the pending flags stay set for a later pass.
                if (applyEffects)
                {
                    var safeStatus = evaluation.PendingSourceSafeStatus;
                    if (safeStatus is not null)
                    {
                        RecordInterlockSafe(evaluation.Model, evaluation.Unit, safeStatus);
                        lock (syncRoot)
                        {
                            // The pending safe status is cleared only if it is still the same
                            // instance. A newer scan may have replaced it, or a trip may have
                            // cleared it, while the event was being recorded.
                            if (cachedSettings.TryGetValue(evaluation.Unit.Id, out var safeState) &&
                                safeState.PendingSourceSafeStatus == safeStatus)
                                safeState.PendingSourceSafeStatus = null;
                        }
                    }
                    if (evaluation.PublishTrip)
                    {
                        RecordInterlockTrip(
                            evaluation.Model, evaluation.Unit, evaluation.Status);
                        lock (syncRoot)
                        {
                            if (cachedSettings.TryGetValue(evaluation.Unit.Id, out var tripState))
                                tripState.PendingTripEvent = false;
                        }
                        // After a trip is recorded, an active session for the Unit has its
                        // materialization ended.
                        if (FindActiveSession(evaluation.Unit.Id) is { } session)
                            EndStopInterlockMaterialization(session);
                    }
                }
            }
            // Units are released only after every record has been persisted and published.
            await ReleaseUnitsAsync(cancellationToken);
        }
    }
}
