/*
 * Keeps one run actor per session in activeSessionHandles and maps a run's outcome onto the
 * session's verdict, termination reason and final state. It also queues the actions and database
 * rows for a run's start trigger, and routes session deletion and comment edits through the
 * configuration gate. Shared state is held in keyed lookups: sessions, activeSessionHandles,
 * completionSources, autoReportTasks and acquisitionStores. QueueStartActions hands a session's
 * start completion source to CompleteStartAsync, and SignalStartCompleted resolves that same
 * source.
 */
using Admission;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using ProcessSession = Lab.Desktop.Domain.Features.Process.Sessions.DaqSession;

#pragma warning disable S7073
#pragma warning disable S7074

namespace ProcessRuntime;

internal sealed partial class ProcessService : IProcessService, IRuntimeProcessLifecycle, IOccurrenceEpisodeReader, IOccurrenceWatcher, IAsyncDisposable
{
    /// <summary>
    /// Builds an array of actors for the ids in sessions; a null exclusion set excludes nothing.
    /// </summary>
    private ActiveRun[] FindUnitsByTagKeys(IReadOnlySet<Guid> excludedSessionIds = null)
    {
        List<ActiveRun> matchedSessions = new();
        foreach (Guid sessionId in this.sessions.Keys)
        {
            bool excluded = excludedSessionIds?.Contains(sessionId) ?? false;
            ActiveRun execution = this.GetOrCreateRunActor(sessionId);
            // A null actor appears once the service is disposed and the session had none, so it is
            // left out.
            if (execution is not null && !excluded)
            {
                matchedSessions.Add(execution);
            }
        }

        return matchedSessions.ToArray();
    }

    private ActiveRun GetOrCreateRunActor(Guid sessionId)
    {
        // Looking the actor up first lets an existing actor still be returned after disposal; only
        // new actors are refused then.
        if (!this.activeSessionHandles.TryGetValue(sessionId, out ActiveRun execution))
        {
            if (this.isDisposed)
            {
                return null;
            }

            // GetOrAdd returns whatever instance ends up stored, so callers racing on the same id
            // share one actor.
            execution = this.activeSessionHandles.GetOrAdd(sessionId, this.CreateRunActor);
        }

        execution.Stop(RunOutcome.Aborted, null, null);
        return execution;
    }

    private void RemoveRunActor(Guid sessionId, ActiveRun run)
    {
        // Removal happens only if the stored actor is this exact instance, so an actor that has
        // replaced it under the same id is left in place.
        if (this.activeSessionHandles.TryGetValue(sessionId, out ActiveRun current) && ReferenceEquals(current, run))
        {
            this.activeSessionHandles.TryRemove(sessionId, out ActiveRun dropped);
        }
    }

    /// <summary>Waits for report export generated after the run reaches a terminal state.</summary>
    /// <param name="sessionId">Session whose automatic export task should be observed.</param>
    /// <param name="cancellationToken">Token that stops waiting without stopping an export already queued.</param>
    /// <returns>Task that completes when all export work owned by the session has finished.</returns>
    public Task WaitForAutoReportAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
    {
        // With no export task registered for the session, there is nothing to wait for and the
        // method finishes at once.
        if (!this.autoReportTasks.TryGetValue(sessionId, out Task task))
        {
            return Task.CompletedTask;
        }

        return task.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Sets the verdict and termination reason, then moves the session to its final state. For
    /// example, StopInterlock gives an Indeterminate verdict, the StopInterlock reason and an Abort
    /// call. Failed gives verdict None and calls Fail with the given cause. Any other outcome keeps
    /// the passed verdict and calls Complete.
    /// </summary>
    private static void ApplySessionOutcome(ProcessSession session, RunOutcome outcome, RunVerdict verdict, RunFailureCause? failureCause)
    {
        session.Verdict = ToRunVerdict(outcome, verdict);
        session.TerminationReason = outcome == RunOutcome.StopInterlock
            ? RunTerminationReason.StopInterlock
            : RunTerminationReason.None;
        // The failure cause is cleared for every outcome except Failed, so an aborted or completed
        // session carries no cause.
        if (outcome != RunOutcome.Failed)
        {
            session.FailureCause = null;
        }

        if (outcome is RunOutcome.Aborted or RunOutcome.StopInterlock)
        {
            session.Abort();
            return;
        }

        if (outcome == RunOutcome.Failed)
        {
            session.Fail(failureCause);
            return;
        }

        session.Complete();
    }

    private static RunVerdict ToRunVerdict(RunOutcome outcome, RunVerdict verdict)
    {
        return outcome switch
        {
            RunOutcome.Aborted or RunOutcome.StopInterlock => RunVerdict.Indeterminate,
            RunOutcome.Failed => RunVerdict.None,
            _ => verdict,
        };
    }

    /// <summary>
    /// Uses the same grouping as ToRunVerdict: Aborted and StopInterlock map to one state, Failed
    /// to another, and all other outcomes to Completed.
    /// </summary>
    private static DaqSessionState ToSessionState(RunOutcome outcome)
    {
        return outcome switch
        {
            RunOutcome.Aborted or RunOutcome.StopInterlock => DaqSessionState.Aborted,
            RunOutcome.Failed => DaqSessionState.Failed,
            _ => DaqSessionState.Completed,
        };
    }

    private void QueueStartActions(ProcedureContext context, ProcessSession session)
    {
        // Actions and database rows are queued in separate try blocks, so a failure in one still
        // lets the other run and does not stop the run itself.
        try
        {
            this.DispatchActions(session, BuildTriggerContext(context.Model, context.Procedure, context.Unit, ProcessActionTrigger.Start), null);
        }
        catch (Exception ex)
        {
            AppLog.For(LogSource.App).Warning(ex, "Start Logic actions could not be queued for run {Run}; run execution continues", session.Name);
        }

        try
        {
            this.WriteDatabaseRows(session, BuildActionPlan(context.Model, context.Procedure, context.Unit, ProcessActionTrigger.Start), null, null);
        }
        catch (Exception ex)
        {
            AppLog.For(LogSource.App).Warning(ex, "Start database rows could not be queued for run {Run}; run execution continues", session.Name);
        }

        // Start completion is only handled for sessions that have a completion source registered.
        if (!this.completionSources.TryGetValue(session.Id, out TaskCompletionSource<bool> startCompleted))
        {
            return;
        }

        // The task is discarded, so this method returns without waiting for start completion.
        _ = this.CompleteStartAsync(context, session, startCompleted);
    }

    private void SignalStartCompleted(Guid sessionId)
    {
        // TrySetResult means a second signal, or one that arrives after completion, has no effect
        // and throws nothing.
        if (this.completionSources.TryGetValue(sessionId, out TaskCompletionSource<bool> startCompleted))
        {
            startCompleted.TrySetResult(true);
        }
    }

    /// <summary>
    /// For example, if "Summary" is already used, the result is "Summary" plus a space and the
    /// first 8 hex digits of the command id in N format. The returned name is not added to
    /// usedNames here.
    /// </summary>
    private static string BuildUniqueActionName(ProcessAction action, ProcessActionCommand command, IReadOnlySet<string> usedNames)
    {
        string name = GetActionFileName(action);
        if (!usedNames.Contains(name))
        {
            return name;
        }

        return name + " " + command.Id.ToString("N").Substring(0, 8);
    }

    private static string GetActionFileName(ProcessAction action)
    {
        // If sanitizing leaves an empty name, the name "report" is used instead.
        string name = RunExportFileNameBuilder.SanitizeDocumentName(action.Name);
        if (name.Length != 0)
        {
            return name;
        }

        return "report";
    }

    /// <summary>
    /// Any verdict outside Ok, Indeterminate and Nok counts as NoVerdict. For example, a filter of
    /// Ok|Nok with an Indeterminate verdict gives (filter &amp; Indeterminate) == 0, so the result
    /// is false.
    /// </summary>
    private static bool MatchesVerdictFilter(RunVerdictFilter filter, RunVerdict verdict)
    {
        RunVerdictFilter flag = verdict switch
        {
            RunVerdict.Ok => RunVerdictFilter.Ok,
            RunVerdict.Indeterminate => RunVerdictFilter.Indeterminate,
            RunVerdict.Nok => RunVerdictFilter.Nok,
            _ => RunVerdictFilter.NoVerdict,
        };
        return (filter & flag) == flag;
    }

    /// <summary>
    /// A run's store counts as live while the session id is still a key in acquisitionStores.
    /// </summary>
    public bool IsRunStoreLive(Guid sessionId) => this.acquisitionStores.ContainsKey(sessionId);

    public Task DeleteSessionAsync(ProcessSession session, CancellationToken cancellationToken = default)
    {
        // The delete runs inside the station mutation gate with the same token, not directly.
        return this.configurationGate.RunStationMutationAsync(async () =>
        {
            await this.DeleteSessionCoreAsync(session, cancellationToken).ConfigureAwait(false);
        }, cancellationToken);
    }

    public Task<RunComment> AddCommentAsync(
        ProcessSession session,
        string text,
        RunActor actor = null,
        CancellationToken cancellationToken = default)
    {
        // Adding and updating comments go through the same gate as deletion; actor may be null.
        return this.configurationGate.RunStationMutationAsync(
            () => this.AddCommentCoreAsync(session, text, actor, cancellationToken),
            cancellationToken);
    }

    public Task UpdateCommentAsync(ProcessSession session, Guid commentId, string text, CancellationToken cancellationToken = default)
    {
        return this.configurationGate.RunStationMutationAsync(
            () => this.UpdateCommentCoreAsync(session, commentId, text, cancellationToken),
            cancellationToken);
    }

#pragma warning restore S7074
#pragma warning restore S7073
}
