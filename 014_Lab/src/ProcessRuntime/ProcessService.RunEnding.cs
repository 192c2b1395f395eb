/*
 * Ends a run after its preparations finish, taking one of two paths depending on whether an
 * acquisition store exists for the run id. With no store, the run is marked Failed, its session is
 * stopped and completed, and its state is released. With a store, the method stops the setpoint
 * set and acquisition, settles the evaluation into a verdict, and saves the session history. It
 * then runs a nested chain of finally blocks that stop acquisition again, dispose the store, seal
 * the slot's outcome, finalize the session and release the run state. Completion actions, database
 * rows and an auto-report task follow only for outcomes other than Failed. Per-run state lives in
 * maps keyed by run id, and the ActiveRun slot carries the disposition, failure cause and stopper.
 */
using Admission;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Repository;
using Reporting;

namespace ProcessRuntime;

internal sealed partial class ProcessService : IProcessService, IRuntimeProcessLifecycle, IOccurrenceEpisodeReader, IOccurrenceWatcher, IAsyncDisposable
{
    /// <summary>
    /// Ends a run: stops its engine and acquisition, settles the evaluation verdict,
    /// persists the session and its history, then queues the completion actions,
    /// database rows and labels.
    /// </summary>
    private async Task ProcessRunActorAsync(Guid runId, ActiveRun slot, CancellationToken cancellationToken)
    {
        await WaitForRunPreparationsAsync(runId).ConfigureAwait(false);

        // The seat is removed from the map before it is released, so its ReleaseAsync runs only
        // for the caller that removed it. A failing release is logged and the run still ends.
        if (pendingRuns.TryRemove(runId, out var seat))
        {
            try
            {
                await seat.ReleaseAsync();
            }
            catch (Exception ex)
            {
                AppLog.For(LogSource.Process).Warning(ex, "Profile engine stop failed for run {Run}; ending the run anyway.", runId);
            }
        }

        activeRuns.TryGetValue(runId, out var run);
        sessions.TryGetValue(runId, out var session);
        // The store's presence selects the path: without it the run is treated as never started
        // and the method returns from inside this block.
        if (!acquisitionStores.TryGetValue(runId, out var store))
        {
            // No acquisition store: the run never got going, so it is failed and released.
            var hadSession = session is not null;
            if (session is null)
            {
                session = await GetSessionAsync(runId, cancellationToken);
            }

            await StopAcquisitionAsync(runId);
            TryRemoveMaterialization(runId, out var materializationLock);
            // The run state is released only if the session was already held in memory, or if the
            // loaded session is still active. For example, with no in-memory session and an
            // inactive loaded session, ReleaseRunState and OnRunStateChanged are skipped.
            var releaseRun = hadSession || (session?.IsActive ?? false);
            try
            {
                if (hadSession)
                {
                    // The slot is stopped as Failed only when a session was held in memory. Seal
                    // then fixes whatever disposition the slot carries at that point.
                    slot.Stop(RunOutcome.Failed, null, null);
                }

                var abortedOutcome = slot.Seal();
                if (session?.IsActive ?? false)
                {
                    ApplySessionOutcome(session, abortedOutcome, RunVerdict.None, slot.FailureCause);
                    await StopSessionAsync(session, CancellationToken.None);
                }

                if (session is not null && run is not null)
                {
                    // Completion needs both the session and the active-run entry. If either is
                    // missing, only the session outcome is applied.
                    await CompleteRunAsync(session, run, abortedOutcome, session.Verdict, CancellationToken.None);
                }

                return;
            }
            finally
            {
                try
                {
                    if (releaseRun)
                    {
                        // The last run is captured only once the session has reached a terminal
                        // state.
                        if (session is not null
                            && session.State is DaqSessionState.Completed or DaqSessionState.Aborted or DaqSessionState.Failed)
                        {
                            CaptureLastRun(session, run, session.State, session.Verdict, null);
                        }

                        ReleaseRunState(runId);
                        OnRunStateChanged(runId);
                    }
                }
                finally
                {
                    // This sits in an inner finally so the materialization lock is released even
                    // if ReleaseRunState or the state-change notification throws.
                    if (materializationLock.HasValue)
                    {
                        sourceLockRegistry.Release(materializationLock.Value);
                    }
                }
            }
        }

        if (session is null)
        {
            try
            {
                session = await GetSessionAsync(runId, cancellationToken);
            }
            catch (Exception ex)
            {
                AppLog.For(LogSource.Process).Warning(ex, "Could not load session {Run} at run end; ending without it.", runId);
            }
        }

        // These values are declared outside the try so the finally blocks can pass them to
        // FinalizeSessionAsync. If settling fails early, they keep their defaults and recipeLock
        // stays null.
        var verdict = RunVerdict.None;
        var completionSaved = false;
        var outcome = RunOutcome.Completed;
        var finalVerdict = RunVerdict.None;
        Guid? recipeLock = null;
        try
        {
            try
            {
                if (run is not null)
                {
                    // The session name is used as the label when a session exists; otherwise the
                    // run id's string form is used.
                    await RunSetpointSetAsync(run, store, runId, session?.Name ?? runId.ToString(), cancellationToken);
                }

                TryRemoveMaterialization(runId, out recipeLock);
                await StopAcquisitionAsync(runId);

                evaluationEntries.TryRemove(runId, out var evaluation);
                if (evaluation is not null)
                {
                    // A Failed disposition suspends the evaluation without producing a verdict, so
                    // verdict stays None. CancellationToken.None keeps both calls from being cut
                    // short by the run's token.
                    if (slot.Disposition == RunOutcome.Failed)
                    {
                        await evaluation.SuspendAsync(CancellationToken.None);
                    }
                    else
                    {
                        verdict = await evaluation.CompleteAsync(CancellationToken.None);
                    }
                }

                var disposition = slot.Disposition;
                var runVerdict = ToRunVerdict(disposition, verdict);
                if (disposition != RunOutcome.Failed && run is not null && evaluation is not null)
                {
                    // Evidence is stored per unit id with the run verdict and replaces any earlier
                    // entry for the same unit. It is not stored for Failed runs.
                    evaluationEvidence[run.Unit.Id] = evaluation.Evidence with { Verdict = runVerdict };
                }

                if (session is not null)
                {
                    if (slot.Disposition == RunOutcome.Failed)
                    {
                        session.Verdict = RunVerdict.None;
                        session.Fail(slot.FailureCause);
                        await StopSessionAsync(session, cancellationToken);
                    }
                    else
                    {
                        session.Verdict = runVerdict;
                        // Only the StopInterlock disposition records a termination reason; every
                        // other non-failed disposition records None.
                        session.TerminationReason = disposition == RunOutcome.StopInterlock
                            ? RunTerminationReason.StopInterlock
                            : RunTerminationReason.None;
                        if (evaluation is not null && session.IsCyclic)
                        {
                            session.FailedCycleCount = evaluation.FailedCycleCount;
                        }

                        // The session enters saving and is stopped before the history is written.
                        // completionSaved tells FinalizeSessionAsync that the history was already
                        // saved.
                        session.BeginSaving();
                        await StopSessionAsync(session, cancellationToken);

                        if (run is not null)
                        {
                            // The outcome and final verdict are taken from the disposition at this
                            // moment and kept for FinalizeSessionAsync, even if the slot is later
                            // stopped as Failed.
                            outcome = slot.Disposition;
                            finalVerdict = ToRunVerdict(outcome, verdict);
                            session.Verdict = finalVerdict;
                            await store.SaveHistoryAsync(BuildHistory(session, run, ToSessionState(slot.Disposition), slot.StoppedBy), cancellationToken);
                            completionSaved = true;
                        }

                        // The raw evaluation verdict is passed here, not runVerdict, and the
                        // session is stopped a second time after the outcome is applied.
                        ApplySessionOutcome(session, slot.Disposition, verdict, slot.FailureCause);
                        await StopSessionAsync(session, cancellationToken);
                    }
                }
            }
            catch (Exception)
            {
                // Any failure while settling the run turns it into a Failed run with an
                // finalization cause before the exception is rethrown, so the finally blocks
                // seal a Failed outcome.
                slot.Stop(RunOutcome.Failed, null, RunFailureCause.Finalization);
                // A session that is already Failed is not failed again. Errors from this cleanup
                // are swallowed so the settling exception is the one that propagates.
                if (session is not null && session.State != DaqSessionState.Failed)
                {
                    try
                    {
                        session.Verdict = RunVerdict.None;
                        session.Fail(slot.FailureCause);
                        await StopSessionAsync(session, CancellationToken.None);
                    }
                    catch
                    {
                        // The original failure is rethrown below.
                    }
                }

                throw;
            }
        }
        finally
        {
            // Teardown waits on the run's completion task when one is registered, so it cannot
            // continue until that task ends.
            if (completionSources.TryGetValue(runId, out var completion))
            {
                await completion.Task.ConfigureAwait(false);
            }

            try
            {
                try
                {
                    // Acquisition is stopped here on every path, a second time when settling
                    // succeeded. A failure marks the slot Failed with a Finalization cause before
                    // rethrowing, and the outer finally still runs.
                    await StopAcquisitionAsync(runId);
                }
                catch
                {
                    slot.Stop(RunOutcome.Failed, null, RunFailureCause.Finalization);
                    throw;
                }
            }
            finally
            {
                // The record snapshot is read from the store before the store is removed from the
                // map and disposed.
                var runSnapshot = await LoadRunRecordAsync(store, runId);
                acquisitionStores.TryRemove(runId, out _);
                try
                {
                    try
                    {
                        await store.DisposeAsync();
                    }
                    catch
                    {
                        slot.Stop(RunOutcome.Failed, null, RunFailureCause.Finalization);
                        throw;
                    }
                }
                finally
                {
                    // The slot is sealed only after every stop and dispose attempt, so a
                    // Finalization failure set above is part of the sealed outcome.
                    var sealedOutcome = slot.Seal();
                    try
                    {
                        await FinalizeSessionAsync(session, run, sealedOutcome, verdict, completionSaved, outcome, finalVerdict, slot.FailureCause, slot.StoppedBy);
                    }
                    finally
                    {
                        // The captured last run is reused below as input for the completion
                        // database rows.
                        var lastRun = CaptureLastRun(session, run, ToSessionState(sealedOutcome), ToRunVerdict(sealedOutcome, verdict), runSnapshot);
                        AcquisitionSink? labelConfiguration = null;
                        TriggerContext? completionActions = null;
                        ActionPlan? databaseRows = null;
                        if (session is not null && run is not null)
                        {
                            try
                            {
                                // If freezing the label configuration fails, the failure is logged
                                // and the configuration stays null. ProcessEventAsync then
                                // receives null.
                                labelConfiguration = await labelService.FreezeConfigurationAsync(run.Model, run.Procedure, run.Unit, ProcessActionTrigger.Completion, CancellationToken.None).ConfigureAwait(false);
                            }
                            catch (Exception ex)
                            {
                                AppLog.For(LogSource.Process).Warning(ex, "Completion label configuration could not be frozen for run {Run}", session.Name);
                            }

                            completionActions = BuildTriggerContext(run.Model, run.Procedure, run.Unit, ProcessActionTrigger.Completion);
                            databaseRows = BuildActionPlan(run.Model, run.Procedure, run.Unit, ProcessActionTrigger.Completion);
                        }

                        try
                        {
                            // Each step below sits in a finally, so the state-change notification,
                            // the lock release, the dispatch and the event processing are still
                            // attempted when an earlier step throws.
                            ReleaseRunState(runId);
                        }
                        finally
                        {
                            try
                            {
                                OnRunStateChanged(runId);
                            }
                            finally
                            {
                                if (recipeLock.HasValue)
                                {
                                    sourceLockRegistry.Release(recipeLock.Value);
                                }

                                // Completion actions and database rows are queued only when the
                                // sealed outcome is not Failed. A failure while queuing is logged
                                // and does not undo the committed terminal state.
                                if (sealedOutcome != RunOutcome.Failed && session is not null && completionActions is not null)
                                {
                                    try
                                    {
                                        DispatchActions(session, completionActions, ToRunVerdict(sealedOutcome, verdict));
                                    }
                                    catch (Exception ex)
                                    {
                                        AppLog.For(LogSource.Process).Warning(ex, "Completion Logic actions could not be queued for run {Run}; terminal state remains committed", session.Name);
                                    }
                                }

                                if (sealedOutcome != RunOutcome.Failed && session is not null && databaseRows is not null)
                                {
                                    try
                                    {
                                        WriteDatabaseRows(session, databaseRows, ToRunVerdict(sealedOutcome, verdict), lastRun);
                                    }
                                    catch (Exception ex)
                                    {
                                        AppLog.For(LogSource.Process).Warning(ex, "Completion database rows could not be queued for run {Run}; terminal state remains committed", session.Name);
                                    }
                                }

                                // The event is processed even when no session was found, with
                                // whatever label configuration was frozen.
                                await ProcessEventAsync(session, labelConfiguration).ConfigureAwait(false);
                            }
                        }
                    }
                }
            }
        }

        // This point is reached only if nothing in the blocks above rethrew. It checks the slot's
        // current disposition rather than the sealed value.
        var startActions = session is not null && run is not null
            ? BuildStartActions(run.Model, run.Procedure, run.Unit, ProcessActionTrigger.Completion)
            : null;
        if (slot.Disposition != RunOutcome.Failed && session is not null && startActions?.Actions is { Count: > 0 })
        {
            var scope = new ExecutionScope
            {
                Owner = this,
                Key = runId,
                Session = session,
                Criteria = startActions,
                Verdict = session.Verdict,
            };
            // The finishing work runs on the thread pool and is not awaited, so the method returns
            // first. The task is recorded under the run id, and scope.RemoveTask runs
            // synchronously when it completes.
            scope.Task = Task.Run(scope.Finish);
            autoReportTasks[runId] = scope.Task;
            scope.Task.ContinueWith(scope.RemoveTask, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
    }
}
