using System.Linq;
using Admission;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Process;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Repository;

namespace ProcessRuntime;

internal sealed partial class ProcessService : IProcessService, IRuntimeProcessLifecycle, IOccurrenceEpisodeReader, IOccurrenceWatcher, IAsyncDisposable
{
    #region Run catalogue and execution state

    /// <summary>Starts a run under its own run preparation.</summary>
    public async Task<DaqSession> StartRunCoreAsync(
        Guid jobExecutionId,
        Guid procedureId,
        IReadOnlyDictionary<string, string> metadataValues,
        IReadOnlyCollection<Guid> unitIds,
        ProcessRunOrigin origin,
        RunActor runActor,
        CancellationToken ct)
    {
        RunPreparationToken preparation = this.BeginRunPreparation(false);
        try
        {
            return await this.StartRunWithOptionsAsync(
                jobExecutionId, procedureId, metadataValues, unitIds, preparation, origin, runActor, ct);
        }
        finally { this.EndRunPreparation(preparation); }
    }

    private async Task<DaqSession> SnapshotCoreAsync(
        Guid unitId,
        Guid datalogId,
        Guid? evaluationId,
        RunActor? actor,
        CancellationToken ct)
    {
        RunPreparationToken preparation = this.BeginRunPreparation(false);
        try
        {
            DisposableScope sessions = await this.AcquireSessionsAsync(
                new SingleItemList<Guid>(unitId), false, ct);
            RenameTarget target = sessions.Single();
            try
            {
                (ProcessModel model, Unit selectedUnit) = await this.LoadModelAndUnitAsync(unitId, ct);
                Datalog datalog = model.FindDatalog(datalogId)
                    ?? throw new ProcessConfigurationException(ProcedureRefusal.For(
                        ProcedureRefusalReason.DatalogNotOnModel));
                EvaluationDefinition? evaluation = null;
                // A null evaluationId means no evaluation; a non-null id must resolve, otherwise
                // the snapshot is refused.
                if (evaluationId is Guid id
                    && (evaluation = model.FindEvaluation(id)) is null)
                {
                    throw new ProcessConfigurationException(ProcedureRefusal.For(
                        ProcedureRefusalReason.EvaluationNotOnModel));
                }

                ProcedureContext2 context = new(
                    model, BuildSnapshotProcedure(model, datalog, evaluation), selectedUnit, datalog);

                ProcedureRefusal? refusal = ConditionEvaluator.CheckProcedure(model, context.Procedure);
                if (refusal is not null)
                    throw new InvalidOperationException(this.FormatRefusal(refusal));

                // A snapshot needs at least one bound column; if every column is unbound the run
                // is refused naming the unit.
                if (this.BuildDaqColumns(context).All(DelegateCache.Instance.IsColumnUnbound))
                {
                    throw new ProcessConfigurationException(ProcedureRefusal.For(
                        ProcedureRefusalReason.NoBoundDatalogChannel,
                        selectedUnit.Name));
                }

                DaqSession container = new()
                {
                    ProcedureId = context.Procedure.Id,
                    UnitId = selectedUnit.Id,
                    StartedBy = actor,
                    CycleCount = 1,
                    Name = context.Procedure.Name,
                    DatabaseFileName = string.Empty
                };
                // Admission is checked before the acquisition store is created, so a refused
                // duplicate run leaves no store behind.
                if (!this.TryAdmitSession(preparation, container.Id))
                    throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.RunAlreadyEnding));

                DaqAcquisitionStoreHandle databaseHandle = await this.daqStoreFactory.CreateForDefinitionAsync(
                    container.Name,
                    ct);
                bool started = false;
                // started flips to true only once ExecuteRun returns; the catch uses it to choose
                // between finishing a live run and tearing down a run that never began.
                try
                {
                    container.DatabaseFileName = databaseHandle.DatabaseFileName;
                    container.Start(this.timeProvider.GetUtcNow());
                    // The session is persisted right after Start so its running state is saved
                    // before execution begins.
                    await this.StopSessionAsync(container, ct);
                    this.ExecuteRun(container, context, databaseHandle.Store, target, preparation, false);
                    started = true;
                    if (evaluation is not null)
                    {
                        this.evaluationEntries[container.Id] = this.CreateRunContext(
                            container, context, evaluation, databaseHandle.Store, null, null);
                    }

                    ActiveRecorder? recorder = await this.ObserveOccurrenceAsync(
                        container, context, databaseHandle.Store, OccurrenceObservationReason.WatcherStarted, ct);
                    if (recorder is not null)
                        this.recorders[container.Id] = recorder;

                    // The recipe runs only when no session handle was registered for this run
                    // during startup; the unit block is checked first so a blocked unit throws
                    // before any recipe step.
                    if (!this.activeSessionHandles.ContainsKey(container.Id))
                    {
                        this.ThrowIfUnitBlocked(selectedUnit.Id);
                        await this.RunRecipeAsync(container, context, databaseHandle.Store, ct);
                    }

                    // Completion is marked before EndRunAsync so the preparation no longer counts
                    // this session as in flight while the run is being ended.
                    this.MarkSessionCompleted(preparation, container.Id);
                    // CancellationToken.None keeps ending the run from being skipped once the
                    // recipe has finished, even if the caller has cancelled.
                    await this.EndRunAsync(container.Id, false, null, CancellationToken.None);
                    return container;
                }
                catch
                {
                    // A started run owns its store through the run machinery, so it is ended by
                    // stopping the unit when the unit is blocked, otherwise by failing the run;
                    // the store is not disposed here.
                    if (started)
                    {
                        this.MarkSessionCompleted(preparation, container.Id);
                        // Cleanup failures are logged rather than thrown so the original exception
                        // still reaches the caller through the rethrow below.
                        try
                        {
                            if (this.GetUnitExecutionBlockReason(selectedUnit.Id) is not null)
                                await this.StopUnitAsync(container.Id);
                            else
                                await this.FailRunAsync(
                                    container.Id,
                                    RunFailureCause.Start);
                        }
                        catch (Exception cleanupException)
                        {
                            AppLog.For(LogSource.Process).Warning(
                                cleanupException,
                                "Standalone run {Run} could not finish cleanup after failure",
                                container.Id);
                        }
                    }
                    else
                    {
                        // Before ExecuteRun the store belongs to nobody else, so this path marks
                        // the session failed, persists it, and disposes the store itself; errors
                        // while failing the session are swallowed so disposal still runs.
                        try
                        {
                            container.Fail(RunFailureCause.Start);
                            await this.StopSessionAsync(container, CancellationToken.None);
                        }
                        catch
                        {
                        }

                        await databaseHandle.Store.DisposeAsync();
                    }

                    throw;
                }
            }
            finally
            {
                // Sessions are released on every path, including refusals thrown before the store
                // exists.
                this.ReleaseSessions(sessions);
            }
        }
        finally
        {
            this.EndRunPreparation(preparation);
        }
    }

    /// <summary>
    /// Dispatches the procedure's start actions for a freshly started run,
    /// when there are any and the run still has its acquisition store.
    /// </summary>
    private async Task QueueStartReportsAsync(ProcedureContext2 context, DaqSession session)
    {
        ProcessActionPlan actions = BuildStartActions(
            context.Model, context.Procedure, context.Unit, ProcessActionTrigger.Start);
        // No store means the run has already been ended or torn down, so start actions are skipped
        // instead of dispatched against a missing store.
        if (actions.Actions.Count == 0
            || !this.acquisitionStores.TryGetValue(session.Id, out IDaqAcquisitionStore? store))
        {
            return;
        }

        Recipe? recipe = context.Procedure.RecipeId is Guid recipeId
            ? context.Model.FindRecipe(recipeId)
            : null;
        RunContext runContext = new(
            store,
            BuildHistory(session, context, DaqSessionState.Running, null),
            RecipeResolver.Resolve(recipe, context.Model, this.localizer, this.localization));
        await this.DispatchActionsAsync(session, actions, session.Verdict, runContext).ConfigureAwait(false);
    }

    #endregion

    /// <summary>Stops the background monitor loop and waits for it to finish.</summary>
    private async Task RunMonitorAsync()
    {
        // Safe to call repeatedly: after the first stop the cancellation source is null and this
        // returns at once.
        if (this.monitorCancellation is null)
            return;

        await this.monitorCancellation.CancelAsync();
        if (this.monitorTask is not null)
        {
            try
            {
                // Cancellation of the monitor loop surfaces as OperationCanceledException, which
                // is the expected result here; other exceptions propagate.
                await this.monitorTask;
            }
            catch (OperationCanceledException)
            {
            }
        }

        // The source is disposed only after the monitor task has finished, so the loop never
        // observes a disposed token.
        this.monitorCancellation.Dispose();
        this.monitorCancellation = null;
        this.monitorTask = null;
    }
}
