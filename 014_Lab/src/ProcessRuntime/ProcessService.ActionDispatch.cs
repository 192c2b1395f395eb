/*
 * Runs a finished run's report actions and records its productivity. DispatchActionsAsync walks
 * the plan's actions, filters completion-triggered ones by verdict, loads each action's template
 * through a fresh DI scope, publishes the report, and optionally prints or freezes it.
 * CompleteRunAsync writes or reuses a productivity record, keyed either per cycle or once per run,
 * in the session's store. It then enqueues the record, awaits the unit's drain task, and only then
 * refreshes the unit. Repositories are resolved from a new async scope on each call, so no
 * repository instance is shared between calls.
 */
using Admission;
using Reporting;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace ProcessRuntime;

internal sealed partial class ProcessService : IProcessService, IRuntimeProcessLifecycle, IOccurrenceEpisodeReader, IOccurrenceWatcher, IAsyncDisposable
{
    /// <summary>
    /// Every call in here passes CancellationToken.None, so report work is not tied to any caller
    /// token.
    /// </summary>
    private async Task DispatchActionsAsync(
        DaqSession session,
        ProcessActionPlan plan,
        RunVerdict verdict,
        RunContext? context)
    {
        foreach (var action in plan.Actions)
        {
            // The verdict filter applies only to Completion-triggered plans; under any other
            // trigger, every action with a template runs whatever the verdict.
            if (plan.Trigger == ProcessActionTrigger.Completion && !MatchesVerdictFilter(action.VerdictFilter, verdict))
            {
                continue;
            }

            // Actions without a template id are skipped without logging.
            if (action.TemplateId is not { } templateId)
            {
                continue;
            }

            try
            {
                var template = await this.LoadReportTemplateAsync(templateId, CancellationToken.None).ConfigureAwait(false);
                // A template id not found in the repository is skipped silently as well.
                if (template is null)
                {
                    continue;
                }

                var path = await this.reportService.PublishAsync(session, template, context, action.DocumentName, CancellationToken.None)
                    .ConfigureAwait(false);
                AppLog.For(LogSource.Process).Information(
                    "Action {Action} published the report for run {Run}: {Path}",
                    action.Name,
                    session.Name,
                    path);

                // PrintAndFreezeAsync gets the path just published, and runs when either flag is
                // set.
                if (action.AutoPrint || action.FreezeInRun)
                {
                    await this.reportService.PrintAndFreezeAsync(session, path, template, action, context?.Store, CancellationToken.None)
                        .ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // A failure is logged per action and the loop goes on, so one broken report does
                // not block the later actions.
                AppLog.For(LogSource.Process).Warning(
                    ex,
                    "Action {Action} could not emit its report for run {Run}; continuing with the remaining actions",
                    action.Name,
                    session.Name);
            }
        }
    }

    private async Task CompleteRunAsync(
        DaqSession session,
        ProcedureContext run,
        RunOutcome outcome,
        RunVerdict verdict,
        CancellationToken cancellationToken)
    {
        // With productivity disabled, nothing is recorded, drained or refreshed.
        if (!run.Procedure.ProductivityEnabled)
        {
            return;
        }

        await using var store = await this.daqStoreFactory.OpenAsync(session.DatabaseFileName, cancellationToken);

        // Per-cycle mode keys the record by the formatted current cycle index. Any other mode
        // falls through to the single "run" record below.
        if (run.Procedure.ProductiveOutputMode == ProductiveOutputMode.PerCompletedCycle)
        {
            var key = FormatCycleKey(session.CurrentCycleIndex);
            var existing = (await store.GetProductivityRecordsAsync(cancellationToken))
                .FirstOrDefault(record => record.OccurrenceKey == key);
            // A record already completed for this cycle is re-enqueued as it is, not finished
            // again.
            if (existing?.IsCompleted == true)
            {
                this.Enqueue(existing);
                await this.GetUnitDrainTask(run.Unit.Id);
                await this.HandleSessionAsync(session);
                return;
            }

            // When the outcome equals the enum's default value, no record is finished, but the
            // drain and refresh still happen.
            if (outcome == default)
            {
                await this.GetUnitDrainTask(run.Unit.Id);
                await this.HandleSessionAsync(session);
                return;
            }

            // Cycle records pass false for the completed flag whatever the outcome.
            var cycleRecord = await this.FinishRunProductivityAsync(
                session,
                run,
                store,
                key,
                session.CurrentCycleIndex,
                false,
                MapRunOutcome(outcome, verdict),
                session.FinishedAt ?? this.timeProvider.GetUtcNow(),
                cancellationToken);
            // Enqueue, then await the unit's drain, then refresh, so the refresh reads the record
            // after it has been drained.
            this.Enqueue(cycleRecord);
            await this.GetUnitDrainTask(run.Unit.Id);
            await this.HandleSessionAsync(session);
            return;
        }

        // Whole-run mode uses the fixed key "run" with no cycle index. It is marked completed only
        // when the outcome is RunOutcome.Completed. The finish time falls back to the current UTC
        // time when the session has none.
        var runRecord = await this.FinishRunProductivityAsync(
            session,
            run,
            store,
            "run",
            null,
            outcome == RunOutcome.Completed,
            MapRunOutcome(outcome, verdict),
            session.FinishedAt ?? this.timeProvider.GetUtcNow(),
            cancellationToken);
        this.Enqueue(runRecord);
        await this.GetUnitDrainTask(run.Unit.Id);
        await this.HandleSessionAsync(session);
    }

    /// <summary>Reads the unit's productivity back once the session's records are drained.</summary>
    private async Task HandleSessionAsync(DaqSession session)
    {
        // Sessions with no unit id skip the refresh.
        if (session.UnitId is Guid unitId)
            await this.RefreshUnitAsync(unitId, CancellationToken.None);
    }

    private async Task<DaqSession> GetSessionAsync(Guid sessionId, CancellationToken cancellationToken)
    {
        // The repository lives only as long as this scope, which is disposed after the awaited
        // lookup.
        await using var scope = this.scopeFactory.CreateAsyncScope();
        return await scope.ServiceProvider.GetRequiredService<IDaqSessionRepository>()
            .GetAsync(sessionId, cancellationToken);
    }

    private async Task<ReportTemplate?> LoadReportTemplateAsync(Guid templateId, CancellationToken cancellationToken)
    {
        await using var scope = this.scopeFactory.CreateAsyncScope();
        var templates = await scope.ServiceProvider.GetRequiredService<IReportTemplateRepository>()
            .GetAllAsync(cancellationToken);
        // Loads every template and filters in memory. Returns null when none matches.
        return templates.FirstOrDefault(template => template.Id == templateId);
    }
}
