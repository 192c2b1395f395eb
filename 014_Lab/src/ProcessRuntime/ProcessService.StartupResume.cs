/*
 * Resumes process runs at start-up by reading every stored session and restoring its state and
 * each unit's last run, then choosing which interrupted runs may continue. Runs with no unit are
 * failed, and on a unit shared by several runs only the oldest is kept. The kept runs are admitted
 * under one run-preparation token and have their units acquired. Each is then reopened against its
 * acquisition store with its evaluator, recorder and recipe locks restored. After a scan, each run
 * is stopped, released to its unit or flagged according to the stop interlock. Once the units are
 * acquired, any failure fails every bound run and rethrows.
 */
using Admission;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Interlocks;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace ProcessRuntime;

internal sealed partial class ProcessService
{
    /// <summary>
    /// The steps run in a fixed order: load sessions, pick and admit the survivors, acquire their
    /// units, then process models, counters, pump and interlock, and only then bind and activate
    /// each run.
    /// </summary>
    private async Task ResumeRunningCoreAsync(CancellationToken cancellationToken)
    {
        // The token spans the whole method and is ended only by the outer finally, so every exit
        // path below still closes it.
        RunPreparationToken preparation = BeginRunPreparation(true);
        try
        {
            IReadOnlyList<DaqSession> allSessions;
            // The scope lives only for the read, so the repository is disposed before any run is
            // touched.
            await using (AsyncServiceScope scope = scopeFactory.CreateAsyncScope())
            {
                IDaqSessionRepository repository = scope.ServiceProvider.GetRequiredService<IDaqSessionRepository>();
                allSessions = await repository.GetAllAsync(cancellationToken);
            }

            // Sessions are resumed before the last-run rebuild and the interrupted filter below,
            // both of which read from this same list.
            await ResumeSessionsCoreAsync(allSessions, cancellationToken);
            // Each unit's last run comes back from its newest completed run.
            await RebuildLastRunsAsync([.. allSessions.Where(DelegateCache.Instance.IsStoppedNotImported)
                .Where(session => DelegateCache.Instance.GetUnitIdOrNull(session) is not null)
                .OrderByDescending(DelegateCache.Instance.GetStartTime)]);

            // Only runs left resumable (created or running) are treated as interrupted and resumed.
            List<DaqSession> interruptedRuns = allSessions.Where(DelegateCache.Instance.CanResume)
                .ToList();

            // Ends up holding exactly one owning run per unit, the oldest one.
            List<DaqSession> legacyRunsWithoutOwnerIdentity = [];
            // Grouping by UnitId also yields a group with a null key, holding every retirable run
            // that has no unit.
            foreach (IGrouping<Guid?, DaqSession> group in interruptedRuns.Where(CanRetireSession)
                         .GroupBy(static run => run.UnitId))
            {
                // A run without a unit cannot be given a unit to run on, so each one is failed
                // with the Resume cause and stopped.
                if (!group.Key.HasValue)
                {
                    foreach (DaqSession run in group)
                    {
                        run.Fail(RunFailureCause.Resume);
                        await StopSessionAsync(run, cancellationToken);
                    }

                    continue;
                }

                // For example, runs started at t=5 and t=3 on one unit are ordered t=3 first, so
                // the t=3 run is kept and the t=5 run is failed below.
                List<DaqSession> ordered = group
                    .OrderBy(static run => run.StartedAt)
                    .ThenBy(static run => run.Id)
                    .ToList();
                // The oldest run keeps the unit. Ties on StartedAt are broken by Id, so the
                // same run wins on every start-up. Every later run on the same unit is failed.
                legacyRunsWithoutOwnerIdentity.Add(ordered[0]);
                foreach (DaqSession duplicate in ordered.Skip(1))
                {
                    duplicate.Fail(RunFailureCause.Resume);
                    await StopSessionAsync(duplicate, cancellationToken);
                    // The log names the failed run, the contested unit and the run that kept it.
                    AppLog.For(LogSource.Process).Error(
                        "Legacy run {Run} was failed during resume because unit {UnitId} is already owned by older run {OwnerRun}",
                        duplicate.Id, group.Key, ordered[0].Id);
                }
            }

            // Owners from different units are re-sorted by StartedAt and then Id, so the run
            // order, and with it the index into the acquired units, is the same on every start-up.
            List<DaqSession> runs = legacyRunsWithoutOwnerIdentity
                .OrderBy(static run => run.StartedAt)
                .ThenBy(static run => run.Id)
                .ToList();
            // A run that TryAdmitSession rejects is dropped from the list here without being
            // failed.
            runs = runs.Where(run => TryAdmitSession(preparation, run.Id)).ToList();
            // Called once admission is finished, yet the same token is still passed to ExecuteRun
            // and MarkSessionCompleted below and is ended only in the outer finally.
            AbortRunPreparation(preparation);

            // Every run here came from a group with a unit key, so UnitId has a value. The
            // acquired units come back in the same order as runs, and the loop below reads them by
            // index.
            DisposableScope acquired = await AcquireSessionsAsync(
                [.. runs.Select(static run => run.UnitId!.Value)],
                true,
                cancellationToken);
            // Collects the runs that got past ExecuteRun, so the outer catch knows exactly which
            // runs to fail on rollback.
            HashSet<Guid> boundIds = [];
            try
            {
                try
                {
                    // Sessions are processed first, then the loaded models, and only after that
                    // are the counters initialised.
                    await ProcessSessionsAsync(allSessions, cancellationToken);
                    IReadOnlyList<ProcessModel> models = await GetModelsAsync(cancellationToken);
                    await ProcessSessionsAsync(models, cancellationToken);

                    await using (AsyncServiceScope scope = scopeFactory.CreateAsyncScope())
                    {
                        ISequentialMetadataCounterRepository counters =
                            scope.ServiceProvider.GetRequiredService<ISequentialMetadataCounterRepository>();
                        await InitializeCountersAsync(counters, cancellationToken);
                    }

                    await ReleaseUnitsAsync(cancellationToken);
                    // Each unit's productivity is read back before the pump refreshes it.
                    foreach (Unit unit in models.SelectMany(static model => model.Units))
                        await ReleaseUnitAsync(unit.Id);
                    // The pump starts only after every unit's productivity has been read back.
                    StartPump();
                    // Polling the interlock here gives GetStopInterlockStatus current states for
                    // the decisions made after the scan.
                    await PollStopInterlockAsync(cancellationToken);

                    List<Guid> abortOnResumeIds = [];
                    List<Guid> activatableIds = [];
                    // Index i pairs each run with the unit acquired for it at the same position.
                    for (int i = 0; i < runs.Count; i++)
                    {
                        DaqSession run = runs[i];
                        RenameTarget target = acquired[i];
                        IDaqAcquisitionStore? store = null;
                        ProcedureContext? context = null;
                        bool persistedActivation = false;
                        try
                        {
                            // When the run has no unit or LoadRunAsync returns null, the run is
                            // failed and stopped, and the loop moves to the next run.
                            context = run.UnitId is Guid unitId
                                ? await LoadRunAsync(run.ProcedureId, unitId, cancellationToken)
                                : null;
                            if (context is null)
                            {
                                run.Fail(RunFailureCause.Resume);
                                await StopSessionAsync(run, cancellationToken);
                                continue;
                            }

                            // If a later step throws before activation, the catch below disposes
                            // this store. After activation the store belongs to the running run.
                            store = await daqStoreFactory.OpenAsync(run.DatabaseFileName, cancellationToken);
                            await PersistSessionRecordsAsync(run, context, store, cancellationToken);
                            ExecuteRun(run, context, store, target, preparation, true);
                            // Set right after ExecuteRun succeeds. From here on, a failure goes
                            // through FailRunAsync instead of the manual fail, stop, complete and
                            // dispose path.
                            persistedActivation = true;
                            boundIds.Add(run.Id);
                            await PersistAcquisitionAsync(run.Id, store, cancellationToken);

                            Recipe? recipe = context.Procedure.RecipeId is Guid recipeId
                                ? context.Model.FindRecipe(recipeId)
                                : null;
                            bool requiresAbortOnResume = false;
                            if (context.Procedure.EvaluationId is Guid evaluationId &&
                                context.Model.FindEvaluation(evaluationId) is { } evaluation)
                            {
                                IReadOnlyList<RunCriterionResult> results =
                                    await store.GetCriterionResultsAsync(cancellationToken);
                                IReadOnlyList<RunCriterionWindowMarker> markers =
                                    await store.GetCriterionWindowMarkersAsync(cancellationToken);
                                // The cycle is taken from the store when the store is ahead of the
                                // run. For example, with CurrentCycleIndex 4, result cycles {3,5}
                                // and marker cycle {6}, the filter keeps {5,6} and the max is 6.
                                // With nothing above 4, DefaultIfEmpty keeps 4 and the run is
                                // unchanged.
                                int recoveredCycle = results.Select(static result => result.CycleIndex)
                                    .Concat(markers.Select(static marker => marker.CycleIndex))
                                    .Where(cycle => cycle > run.CurrentCycleIndex)
                                    .DefaultIfEmpty(run.CurrentCycleIndex)
                                    .Max();
                                if (recoveredCycle > run.CurrentCycleIndex)
                                {
                                    // The run is moved forward to the cycle found in the store,
                                    // and StopSessionAsync is then called with the updated index.
                                    run.CurrentCycleIndex = recoveredCycle;
                                    await StopSessionAsync(run, cancellationToken);
                                }

                                CriterionEvaluator evaluator =
                                    CreateRunContext(run, context, evaluation, store, results, markers);
                                // The evaluator is stored by run id, and its RequiresAbortOnResume
                                // flag decides whether the run is deferred for abort.
                                evaluationEntries[run.Id] = evaluator;
                                requiresAbortOnResume = evaluator.RequiresAbortOnResume;
                            }

                            ActiveRecorder? recorder = await ObserveOccurrenceAsync(
                                run, context, store, OccurrenceObservationReason.RunResumed, cancellationToken);
                            if (recorder is not null)
                                recorders[run.Id] = recorder;

                            ReacquireRecipeLocks(run, context, recipe);

                            // These runs skip the instant-mode handling and normal activation.
                            // They are stopped or given their unit state after the scan.
                            if (requiresAbortOnResume)
                            {
                                abortOnResumeIds.Add(run.Id);
                                continue;
                            }

                            // In instant mode, a resumed run that is not Running is put on hold.
                            // The state-change notification is raised in both cases.
                            if (context.Procedure.Mode == ProcessMode.Instant)
                            {
                                if (run.State != DaqSessionState.Running)
                                {
                                    run.Hold();
                                    await StopSessionAsync(run, cancellationToken);
                                }

                                OnRunStateChanged(run.Id);
                            }

                            activatableIds.Add(run.Id);
                        }
                        catch (Exception exception)
                        {
                            try
                            {
                                // Because the run was already handed to ExecuteRun, it is marked
                                // complete on the token and failed through FailRunAsync.
                                if (persistedActivation)
                                {
                                    MarkSessionCompleted(preparation, run.Id);
                                    await FailRunAsync(run.Id, RunFailureCause.Resume);
                                }
                                else
                                {
                                    try
                                    {
                                        // CancellationToken.None lets this cleanup run to the end
                                        // even when cancellation caused the failure. The store is
                                        // disposed in the finally whether or not these steps
                                        // throw.
                                        if (context is not null)
                                            await RunSetpointSetAsync(
                                                context, store!, run.Id, run.Name, CancellationToken.None);

                                        run.Fail(RunFailureCause.Resume);
                                        await StopSessionAsync(run, CancellationToken.None);
                                        if (context is not null && store is not null)
                                            await CompleteRunAsync(
                                                run, context, RunOutcome.Failed, RunVerdict.None, CancellationToken.None);
                                    }
                                    finally
                                    {
                                        if (store is not null)
                                            await store.DisposeAsync();
                                    }
                                }
                            }
                            catch (Exception cleanupException)
                            {
                                // A cleanup error is only logged as a warning, so the original
                                // resume error is still logged next.
                                AppLog.For(LogSource.Process).Warning(
                                    cleanupException, "Run {Run} could not clean up after resume failed", run.Id);
                            }

                            AppLog.For(LogSource.Process)
                                .Error(exception, "Run {Run} failed while resuming and was not started", run.Id);
                            // Only a cancellation of this method's token ends the whole loop. Any
                            // other error leaves this run not started and moves on to the next
                            // run.
                            if (exception is OperationCanceledException && cancellationToken.IsCancellationRequested)
                                throw;
                        }
                    }

                    // Every admitted run gets its materialization state set, including runs that
                    // failed or were skipped in the loop above.
                    foreach (DaqSession run in runs)
                    {
                        bool materializationSealed = SealMaterialization(run.Id);
                        await SetMaterializationStateAsync(run.Id, materializationSealed, preparation);
                    }

                    await ScanAsync(true, cancellationToken);

                    foreach (Guid runId in abortOnResumeIds)
                    {
                        MarkSessionCompleted(preparation, runId);
                        // A unit whose interlock is Tripped or AwaitingReset has its run stopped.
                        // Otherwise ApplyUnitStateAsync is called with true.
                        bool interlockHeld =
                            sessions.TryGetValue(runId, out DaqSession? run) &&
                            run.UnitId is Guid unitId &&
                            GetStopInterlockStatus(unitId).State is StopInterlockState.Tripped or StopInterlockState.AwaitingReset;
                        if (interlockHeld)
                            await StopUnitAsync(runId);
                        else
                            await ApplyUnitStateAsync(runId, true);
                    }

                    foreach (Guid runId in activatableIds)
                    {
                        try
                        {
                            // The run is skipped if it is no longer in sessions, has no unit, or
                            // already has an active handle.
                            if (!sessions.TryGetValue(runId, out DaqSession? run) ||
                                run.UnitId is not Guid unitId ||
                                activeSessionHandles.ContainsKey(runId))
                                continue;

                            StopInterlockStatus interlock = GetStopInterlockStatus(unitId);
                            // With no block reason, the run is released to its unit. When the unit
                            // is blocked but its interlock is Normal, the run is only flagged, and
                            // TryAdd ignores a duplicate. When the unit is blocked and the
                            // interlock is not Normal, the run is completed and its unit stopped.
                            if (GetUnitExecutionBlockReason(unitId) is null)
                            {
                                await ReleaseUnitCoreAsync(runId, preparation, cancellationToken);
                            }
                            else if (interlock.State == StopInterlockState.Normal)
                            {
                                flaggedUnits.TryAdd(runId, 0);
                            }
                            else
                            {
                                MarkSessionCompleted(preparation, runId);
                                await StopUnitAsync(runId);
                            }
                        }
                        catch (Exception exception)
                        {
                            try
                            {
                                // The run is marked complete before FailRunAsync, matching the
                                // order used in the first loop's catch.
                                MarkSessionCompleted(preparation, runId);
                                await FailRunAsync(runId, RunFailureCause.Resume);
                            }
                            catch (Exception cleanupException)
                            {
                                AppLog.For(LogSource.Process).Warning(
                                    cleanupException,
                                    "Run {Run} could not clean up after deferred resume activation failed",
                                    runId);
                            }

                            AppLog.For(LogSource.Process).Error(
                                exception, "Run {Run} failed while activating after stop-interlock recovery", runId);
                            if (exception is OperationCanceledException && cancellationToken.IsCancellationRequested)
                                throw;
                        }
                        finally
                        {
                            // Runs for every activatable id whichever branch was taken, so an id
                            // completed above is marked again here.
                            MarkSessionCompleted(preparation, runId);
                        }
                    }

                    // Polling, the interlock monitor, the monitor state and the monitor are
                    // started in this order. Status changes for all sessions are applied last.
                    StartPolling();
                    EnsureInterlockMonitorStarted();
                    await ApplyMonitorStateAsync(false, cancellationToken);
                    EnsureMonitorStarted();
                    ApplyStatusChanges(allSessions);
                }
                catch (Exception)
                {
                    // Every bound run is marked complete first. Each is then failed in its own
                    // try, so one failing rollback does not stop the others, and the original
                    // exception is rethrown.
                    foreach (Guid runId in boundIds)
                        MarkSessionCompleted(preparation, runId);

                    foreach (Guid runId in boundIds)
                    {
                        try
                        {
                            await FailRunAsync(runId, RunFailureCause.Resume);
                        }
                        catch (Exception exception)
                        {
                            AppLog.For(LogSource.Process).Warning(
                                exception, "Run {Run} could not roll back cleanly after resume failed", runId);
                        }
                    }

                    throw;
                }
            }
            finally
            {
                // The acquired units are handed back whether resume succeeded or threw.
                ReleaseSessions(acquired);
            }
        }
        finally
        {
            // Ends the preparation token begun at the top of the method, including when loading or
            // acquisition throws.
            EndRunPreparation(preparation);
        }
    }
}
