/*
 * Reconciles, updates and finalizes DAQ sessions against each session's own acquisition store. At
 * startup, ProcessSessionsAsync reads productivity records for terminal sessions whose projection
 * is stale and passes them to the projection repository in a fresh DI scope.
 * PersistSessionRecordsAsync folds completed and failed cycle counts into a session.
 * FinalizeSessionAsync applies a run's outcome and evidence, and ResumeSessionsCoreAsync records
 * runs interrupted mid-save as failed. Each path calls StopSessionAsync after it changes a
 * session, and records still incomplete are handed to Enqueue.
 */
using Admission;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace ProcessRuntime;

/// <summary>
/// Orchestrates running processes and persists completed-cycle information.
/// </summary>
internal sealed partial class ProcessService : IProcessService, IRuntimeProcessLifecycle, IOccurrenceEpisodeReader,
    IOccurrenceWatcher, IAsyncDisposable
{
    private async Task ProcessSessionsAsync(IReadOnlyList<DaqSession> sessions, CancellationToken ct)
    {
        // Only terminal sessions whose projection is not yet marked current are handled, so a
        // session already reconciled is skipped on later passes.
        foreach (var session in sessions.Where(
                     session => ProductivityRecovery.IsTerminal(session.State) &&
                                !session.IsProductivityProjectionCurrent))
        {
            IReadOnlyList<RunProductivityRecord> outcomes = [];
            try
            {
                await using (var history = await daqStoreFactory.OpenAsync(session.DatabaseFileName, ct))
                {
                    outcomes = await history.GetProductivityRecordsAsync(ct);
                    // LoadRunRecordsAsync receives the store's records and its result replaces
                    // them, so the repository gets that combined list.
                    outcomes = await LoadRunRecordsAsync(session, history, outcomes, ct);
                }

                await using (var scope = scopeFactory.CreateAsyncScope())
                {
                    await scope.ServiceProvider.GetRequiredService<IProductivityProjectionRepository>()
                        .ReconcileSessionAsync(session.Id, outcomes, ct);
                }

                // A session with zero records is still reconciled but not marked current, so it is
                // picked up again on the next pass.
                if (!ProductivityRecovery.IsTerminal(session.State) || outcomes.Count <= 0)
                    continue;

                session.IsProductivityProjectionCurrent = true;
                await StopSessionAsync(session, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Holds whatever was loaded before the failure; if opening the store threw, the
                // list is still empty and nothing is queued.
                foreach (var outcome in outcomes.Where(
                             record => !record.IsCompleted))
                    Enqueue(outcome);

                AppLog.For(LogSource.Process).Warning(ex,
                    "Canonical productivity for run {Run} could not be reconciled during startup", session.Id);
            }
        }
    }

    private async Task PersistSessionRecordsAsync(
        DaqSession dueSession,
        ProcedureContext context,
        IDaqAcquisitionStore dueRepository,
        CancellationToken cancellationToken)
    {
        if (context.Procedure.ProductiveOutputMode != ProductiveOutputMode.PerCompletedCycle)
            return;

        var canonical = await dueRepository.GetProductivityRecordsAsync(cancellationToken);
        // Highest index among successful cycles, for example cycles 2 and 5 give 5; with none, the
        // default of -1 is used.
        var completedCycle = canonical
            .Where(DelegateCache.Instance.IsSuccessfulCycle)
            .Select(DelegateCache.Instance.GetCycleIndexValue)
            .DefaultIfEmpty(-1)
            .Max();
        // Counts distinct cycles with a completed Nok record, so Nok records for cycles 3, 3 and 7
        // give 2; records with no index all count as the single value -1.
        var failedCycles = canonical
            .Where(record => record.IsCompleted && record.Outcome == ProductivityOutcome.Nok)
            .Select(record => record.CycleIndex.GetValueOrDefault(-1))
            .Distinct()
            .Count();
        // The session is written only when either count grows, and Math.Max keeps every field from
        // moving backwards.
        if (completedCycle > dueSession.LastCompletedCycleIndex ||
            failedCycles > dueSession.FailedCycleCount)
        {
            dueSession.LastCompletedCycleIndex = Math.Max(
                dueSession.LastCompletedCycleIndex,
                completedCycle);
            dueSession.CurrentCycleIndex = Math.Max(
                dueSession.CurrentCycleIndex,
                completedCycle);
            dueSession.FailedCycleCount = Math.Max(
                dueSession.FailedCycleCount,
                failedCycles);
            await StopSessionAsync(dueSession, cancellationToken);
        }

        // Incomplete records are queued whether or not the session changed.
        foreach (var outcome in canonical.Where(record =>
                     !record.IsCompleted))
            Enqueue(outcome);
    }

    private async Task FinalizeSessionAsync(
        DaqSession? session,
        ProcedureContext? context,
        RunOutcome outcome,
        RunVerdict verdict,
        bool needsStoreReopen,
        RunOutcome lastOutcome,
        RunVerdict lastVerdict,
        RunFailureCause? failureCause,
        RunActor actor)
    {
        // Evidence for the unit is dropped on failure, and on a stop it is kept but its verdict is
        // downgraded to Indeterminate.
        if (context is not null)
        {
            if (outcome == RunOutcome.Failed)
            {
                evaluationEvidence.TryRemove(context.Unit.Id, out _);
            }
            else if ((outcome is RunOutcome.Stopped or RunOutcome.StopInterlock) &&
                     evaluationEvidence.TryGetValue(context.Unit.Id, out var evidence))
            {
                evaluationEvidence[context.Unit.Id] = evidence with { Verdict = RunVerdict.Indeterminate };
            }
        }

        if (session is null)
            return;

        var finalVerdict = ToRunVerdict(outcome, verdict);
        var state = ToSessionState(outcome);
        var terminationReason = outcome == RunOutcome.StopInterlock
            ? RunTerminationReason.StopInterlock
            : RunTerminationReason.None;
        var cause = outcome == RunOutcome.Failed ? failureCause : null;
        // The session is saved only when one of these four values differs, which avoids a
        // redundant save for an outcome already applied.
        if (session.State != state ||
            session.Verdict != finalVerdict ||
            session.TerminationReason != terminationReason ||
            session.FailureCause != cause)
        {
            ApplySessionOutcome(session, outcome, verdict, failureCause);
            // CancellationToken.None lets finalization complete even when the caller's work has
            // been cancelled.
            await StopSessionAsync(session, CancellationToken.None);
        }

        if (context is not null)
            await CompleteRunAsync(session, context, outcome, finalVerdict, CancellationToken.None);

        // History is rewritten only when a store reopen is requested, a context exists, and the
        // outcome or final verdict differs from the last recorded pair.
        if (!needsStoreReopen || context is null || (lastOutcome == outcome && lastVerdict == finalVerdict))
            return;

        await using var repository = await daqStoreFactory.OpenAsync(
            session.DatabaseFileName, CancellationToken.None);
        await repository.SaveHistoryAsync(
            BuildHistory(session, context, ToSessionState(outcome), actor),
            CancellationToken.None);
    }

    private async Task ResumeSessionsCoreAsync(IReadOnlyList<DaqSession> sessions, CancellationToken ct)
    {
        // Sessions left in the saving state were cut off by a shutdown mid-save
        // and are recorded as failed.
        var failedRuns = sessions
            .Where(
                session => session.State == DaqSessionState.Saving);

        foreach (var failedRun in failedRuns)
        {
            // The existing finish time is captured before Fail runs and restored afterwards; when
            // none was set, the value Fail leaves is kept.
            var finishedAt = failedRun.FinishedAt;
            failedRun.Verdict = RunVerdict.Nok;
            failedRun.Fail(RunFailureCause.InterruptedSave);
            failedRun.FinishedAt = finishedAt ?? failedRun.FinishedAt;
            await StopSessionAsync(failedRun, ct);
            AppLog.For(LogSource.Process)
                .Warning("Run {Run} was left saving by an interrupted shutdown and is recorded as failed",
                    failedRun.Id);
        }
    }
}
