/*
 * Resumes runs whose activation a stop interlock deferred, and appends annotations and comments to
 * a run's acquisition store. ReleaseUnitsAsync walks the sessions in flaggedUnits, skips units
 * whose interlock is still tripped, claims a run-preparation token, and only then removes the
 * flag. ReleaseUnitCoreAsync then either ends the run, puts the flag back, or restarts a runner
 * from the session's resume point and restarts acquisition. The annotation and comment methods
 * write to the live store while one exists and otherwise open the session's database file for a
 * single write.
 */
using Admission;
using Cycling;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Process;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Repository;

namespace ProcessRuntime;

internal sealed partial class ProcessService : IProcessService, IRuntimeProcessLifecycle, IOccurrenceEpisodeReader, IOccurrenceWatcher, IAsyncDisposable
{
    /// <summary>
    /// Resumes the runs whose activation was deferred by a stop interlock once the interlock no longer holds them.
    /// </summary>
    private async Task ReleaseUnitsAsync(CancellationToken ct)
    {
        foreach (Guid sessionId in flaggedUnits.Keys)
        {
            // A session that is gone or has no unit can never be released, so its flag is dropped
            // for good.
            if (!sessions.TryGetValue(sessionId, out DaqSession? session) || session.UnitId is not Guid unitId)
            {
                flaggedUnits.TryRemove(sessionId, out _);
                continue;
            }

            // While the interlock is tripped the flag stays, and the session is tried again on a
            // later pass.
            if (GetStopInterlockStatus(unitId).State == StopInterlockState.Tripped)
                continue;

            // With no token the flag is also kept, so the session is retried later.
            RunPreparationToken? token = TryBeginRunPreparation(sessionId);
            if (!token.HasValue)
                continue;

            try
            {
                // The flag is removed only while the token is held; if it is already gone the
                // session is skipped, and the finally block still ends the preparation.
                if (!flaggedUnits.TryRemove(sessionId, out _))
                    continue;

                try
                {
                    // A block reason other than a tripped interlock ends the run instead of
                    // resuming it.
                    if (GetUnitExecutionBlockReason(unitId) != null)
                    {
                        MarkSessionCompleted(token.Value, sessionId);
                        await StopUnitAsync(sessionId);
                    }
                    else
                    {
                        await ReleaseUnitCoreAsync(sessionId, token.Value, ct);
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // On cancellation the flag is restored so the session stays deferred, then the
                    // cancellation propagates.
                    flaggedUnits.TryAdd(sessionId, 0);
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure completes and fails the run; a failure in that cleanup is
                    // only logged as a warning, so the original error is still logged below.
                    try
                    {
                        MarkSessionCompleted(token.Value, sessionId);
                        await FailRunAsync(sessionId, RunFailureCause.Resume);
                    }
                    catch (Exception cleanupEx)
                    {
                        AppLog.For(LogSource.Process).Warning(cleanupEx, "Run {Run} could not clean up after stop-interlock deferred activation failed", sessionId);
                    }

                    AppLog.For(LogSource.Process).Error(ex, "Run {Run} failed while its deferred stop-interlock recovery was resolving", sessionId);
                }
            }
            finally
            {
                // Runs on every path out of the try, including continue and rethrow.
                EndRunPreparation(token.Value);
            }
        }
    }

    private async Task ReleaseUnitCoreAsync(Guid sessionId, RunPreparationToken token, CancellationToken ct)
    {
        // If any of the four lookups fails, the method returns quietly, and the flag the caller
        // removed is not restored.
        if (!sessions.TryGetValue(sessionId, out DaqSession? session) ||
            session.UnitId is not Guid unitId ||
            !activeRuns.TryGetValue(sessionId, out ProcedureContext? context) ||
            !acquisitionStores.TryGetValue(sessionId, out IDaqAcquisitionStore? store))
        {
            return;
        }

        if (GetUnitExecutionBlockReason(unitId) != null)
        {
            // A tripped interlock puts the session back in the deferred set; any other block
            // reason ends the run.
            if (GetStopInterlockStatus(unitId).State == StopInterlockState.Tripped)
            {
                flaggedUnits.TryAdd(sessionId, 0);
                return;
            }

            MarkSessionCompleted(token, sessionId);
            await StopUnitAsync(sessionId);
            return;
        }

        Recipe? recipe = context.Procedure.RecipeId is Guid recipeId ? context.Model.FindRecipe(recipeId) : null;
        await StopSessionAsync(session, ct);

        // An instant run has no runner: it records on until it is stopped, as at its start.
        if (context.Procedure.Mode != ProcessMode.Instant)
        {
            // A temporal recipe resumes at both the cycle and segment of ResumePoint, while the
            // cycle runner receives only the cycle (Item1).
            if (recipe != null && recipe.Kind == RecipeKind.Temporal)
            {
                RecipeExecutor executor = CreateUnitRunner(session, context, recipe, store);
                // The new runner replaces any entry already stored under this session id.
                pendingRuns[session.Id] = executor;
                (int cycle, int segment) = session.ResumePoint;
                executor.StartCycle(cycle, segment, true);
            }
            else
            {
                CycleRunner runner = CreateCycleRunner(session, context, store);
                pendingRuns[session.Id] = runner;
                runner.Start(session.ResumePoint.Item1, true);
            }
        }

        StartAcquisition(session, store, context);
        await Task.CompletedTask;
    }

    private async Task<RunAnnotation> AddAnnotationCoreAsync(DaqSession session, DateTimeOffset at, string text, CancellationToken ct)
    {
        // Blank or whitespace-only text is refused, and stored text is trimmed.
        if (string.IsNullOrWhiteSpace(text))
            throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.AnnotationNeedsText));
        RunAnnotation annotation = new() { Text = text.Trim(), At = at };
        if (acquisitionStores.TryGetValue(session.Id, out IDaqAcquisitionStore? liveStore))
        {
            await liveStore.AppendAnnotationAsync(annotation, ct);
            return annotation;
        }

        // The store opened here is disposed right after the single append.
        await using (IDaqAcquisitionStore store = await daqStoreFactory.OpenAsync(session.DatabaseFileName, ct))
            await store.AppendAnnotationAsync(annotation, ct);

        return annotation;
    }

    private async Task<RunComment> AddCommentCoreAsync(DaqSession session, string text, RunActor author, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(text))
            throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.CommentNeedsText));
        bool live = acquisitionStores.TryGetValue(session.Id, out IDaqAcquisitionStore? liveStore);
        // IsPostRun is true exactly when there is no live store; the time is UTC now, unlike
        // annotations, which take the caller's time.
        RunComment comment = new() { Text = text.Trim(), At = DateTimeOffset.UtcNow, IsPostRun = !live, Author = author };
        if (live)
        {
            await liveStore!.AppendCommentAsync(comment, ct);
            return comment;
        }

        await using (IDaqAcquisitionStore store = await daqStoreFactory.OpenAsync(session.DatabaseFileName, ct))
            await store.AppendCommentAsync(comment, ct);

        return comment;
    }

    private async Task RunGuardedAsync(Func<Task> action, ProcessModel model)
    {
        try
        {
            await action();
            // Handlers are raised only after the action completes without throwing.
            modelsChangedHandlers?.Invoke(this, model);
        }
        catch (Exception ex)
        {
            // Any exception from the action or from a handler is logged as a warning and not
            // rethrown.
            AppLog.For(LogSource.Process).Warning(ex, "A consumer of the Process models failed after they were published again following a failed configuration change");
        }
    }
}
