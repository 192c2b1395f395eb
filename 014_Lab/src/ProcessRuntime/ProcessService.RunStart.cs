/*
 * Starts process runs on a unit, runs one-off snapshot runs to completion, and builds and
 * dispatches the report actions tied to a run's start. Both run entry points follow the same path:
 * open a run preparation, acquire a scope for the single unit, load and check the procedure, admit
 * the session, create its acquisition store, and bind the run with ExecuteRun. Cleanup after a
 * failure depends on whether ExecuteRun has already run: a bound run is handed to FailRunAsync or
 * StopUnitAsync, while an unbound one is marked failed locally and its store handle is closed.
 * Per-run state is kept in dictionaries keyed by the session id (evaluationEntries, recorders,
 * completionSources, pendingRuns, autoReportTasks). The monitor stop at the end cancels the
 * background loop, awaits it, and clears its fields.
 */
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
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Application.Shell;
using Cycling;
using Reporting;

namespace ProcessRuntime;

internal sealed partial class ProcessService : IProcessService, IRuntimeProcessLifecycle, IOccurrenceEpisodeReader, IOccurrenceWatcher, IAsyncDisposable
{
    #region Run catalogue and execution state

    /// <summary>Starts a run under its own run preparation.</summary>
    public async Task<DaqSession> StartRunCoreAsync(
        Guid procedureId,
        Guid unitId,
        IReadOnlyDictionary<string, string?>? metadataValues,
        IReadOnlyCollection<Guid>? automaticMetadataFieldIds,
        ProcessRunOrigin origin,
        RunActor runActor,
        CancellationToken ct)
    {
        // The same token is passed down so that TryAdmitSession and MarkSessionCompleted act on
        // this preparation; the finally block ends it even when the start throws.
        RunPreparationToken preparation = this.BeginRunPreparation(false);
        try
        {
            return await this.StartRunWithOptionsAsync(
                procedureId, unitId, metadataValues, automaticMetadataFieldIds, preparation, origin, runActor, ct);
        }
        finally { this.EndRunPreparation(preparation); }
    }

    /// <summary>
    /// Starts a procedure on a unit: the unit is reserved, the procedure checked, the metadata
    /// taken (sequential numbers reserved), the run file created and the session saved as
    /// running; the run is then bound to the unit, its evaluation, occurrence recorder, runner
    /// and acquisition started, and its start actions queued. The run goes on in the background
    /// until it completes or is stopped.
    /// </summary>
    private async Task<DaqSession> StartRunWithOptionsAsync(
        Guid procedureId,
        Guid unitId,
        IReadOnlyDictionary<string, string?>? metadataValues,
        IReadOnlyCollection<Guid>? automaticMetadataFieldIds,
        RunPreparationToken preparation,
        ProcessRunOrigin origin,
        RunActor runActor,
        CancellationToken ct)
    {
        // Only the requested unit is listed, so the scope should yield exactly one target, which
        // Single takes.
        DisposableScope sessions = await this.AcquireSessionsAsync(new SingleItemList<Guid>(unitId), false, ct);
        RenameTarget target = sessions.Single();
        try
        {
            // A null context means there is nothing to run and is reported as a NothingToRun
            // refusal rather than a null-reference failure.
            ProcedureContext context = await this.LoadRunAsync(procedureId, unitId, ct)
                ?? throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.NothingToRun));
            // The model's own validation runs first; ConditionEvaluator is asked only when that
            // returns null, so the first refusal found is the one thrown.
            ProcedureRefusal? refusal = context.Model.ValidateProcedure(context.Procedure)
                ?? ConditionEvaluator.CheckProcedure(context.Model, context.Procedure);
            if (refusal is not null)
                throw new ProcessConfigurationException(refusal);

            // Entries with null values are dropped. For example, {"Lot":"7","Note":null} becomes
            // {"Lot":"7"}. A null metadataValues gives a null dictionary, not an empty one.
            IReadOnlyDictionary<string, string>? supplied = metadataValues?
                .Where(pair => pair.Value is not null)
                .ToDictionary(pair => pair.Key, pair => pair.Value!, StringComparer.Ordinal);
            List<RunMetadataValue> metadata = BuildRunMetadata(
                context, supplied, StationDecimal.Of(this.localization), false, automaticMetadataFieldIds);

            // DatabaseFileName stays empty until the store exists; the catch block tests its
            // length to learn how far the start got.
            DaqSession session = new()
            {
                ProcedureId = context.Procedure.Id,
                UnitId = context.Unit.Id,
                Origin = origin,
                StartedBy = runActor,
                CycleCount = context.Procedure.EffectiveCycleCount,
                Name = context.Procedure.Name,
                DatabaseFileName = string.Empty
            };
            // A session the preparation will not admit is refused as RunAlreadyEnding before any
            // run file is created.
            if (!this.TryAdmitSession(preparation, session.Id))
                throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.RunAlreadyEnding));

            DaqAcquisitionStoreHandle handle = await this.daqStoreFactory.CreateForDefinitionAsync(session.Name, ct);
            // This stays false until ExecuteRun has bound the run, and it decides which cleanup
            // path the catch takes.
            bool started = false;
            // The recipe is null when the procedure names none or the model does not contain the
            // named one; both later recipe branches then do nothing.
            Recipe? recipe = context.Procedure.RecipeId is Guid recipeId ? context.Model.FindRecipe(recipeId) : null;
            try
            {
                // The recipe's written channels are held for the run before anything is saved; a
                // channel another run or recipe holds refuses the start.
                this.AcquireRecipeLocks(session.Id, context, recipe);
                // A single timestamp is used for the saved metadata and for session.Start, so both
                // record the same start time.
                DateTimeOffset startedAt = this.timeProvider.GetUtcNow();
                await this.SaveRunMetadataAsync(context, metadata, automaticMetadataFieldIds, startedAt, ct);
                // The metadata goes both to the repository (above) and into the run's own
                // acquisition store.
                await handle.Store.SaveMetadataAsync(metadata, ct);
                session.IndexMetadata(metadata);
                this.StoreFrozenMetadata(session.Id, metadata);
                session.DatabaseFileName = handle.DatabaseFileName;
                // Start is called only after the store's file name is set, so the session that is
                // saved next points at its run file.
                session.Start(startedAt);
                // The running state is saved before the run is bound, so a restart finds it.
                await this.StopSessionAsync(session, ct);
                this.ExecuteRun(session, context, handle.Store, target, preparation, false);
                started = true;

                // A named evaluation that the model cannot find is skipped silently here, whereas
                // the snapshot path refuses it.
                if (context.Procedure.EvaluationId is Guid evaluationId
                    && context.Model.FindEvaluation(evaluationId) is { } evaluation)
                {
                    this.evaluationEntries[session.Id] = this.CreateRunContext(
                        session, context, evaluation, handle.Store, null, null);
                }

                // Observation may yield no recorder, in which case no entry is stored for this
                // session.
                ActiveRecorder? recorder = await this.ObserveOccurrenceAsync(
                    session, context, handle.Store, OccurrenceObservationReason.RunStarted, ct);
                if (recorder is not null)
                    this.recorders[session.Id] = recorder;

                // An instant recipe's setpoints are written as the run starts.
                if (recipe is { Kind: RecipeKind.Instant })
                    await this.WriteRecipeSetpoints(context, recipe, handle.Store, session.Id, ct);
                // RunContinuationsAsynchronously keeps awaiting code from running inline on
                // whatever thread completes the run.
                this.completionSources[session.Id] = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // An instant run has no runner: it lasts until it is stopped.
                if (context.Procedure.Mode != ProcessMode.Instant)
                {
                    // A temporal recipe is driven by a RecipeExecutor starting at cycle 0; any
                    // other procedure gets a CycleRunner starting at 0. Either way the runner is
                    // registered in pendingRuns under the session id.
                    if (recipe is { Kind: RecipeKind.Temporal })
                    {
                        RecipeExecutor executor = this.CreateUnitRunner(session, context, recipe, handle.Store);
                        this.pendingRuns[session.Id] = executor;
                        executor.StartCycle(0, 0, false);
                    }
                    else
                    {
                        CycleRunner runner = this.CreateCycleRunner(session, context, handle.Store);
                        this.pendingRuns[session.Id] = runner;
                        runner.Start(0, false);
                    }
                }

                // Acquisition starts only after the runner exists; the preparation is then marked
                // complete before the start actions are queued and the state change is announced.
                this.StartAcquisition(session, handle.Store, context);
                this.MarkSessionCompleted(preparation, session.Id);
                this.QueueStartActions(context, session);
                this.OnRunStateChanged(session.Id);
                // A stop interlock that ended while the recipe was being applied stops the run now.
                if (this.SealMaterialization(session.Id))
                    _ = this.InterlockStopInternalAsync(session.Id);
                return session;
            }
            catch
            {
                if (started)
                {
                    // A bound run still has to leave the preparation, or the preparation would go
                    // on counting it as in progress.
                    this.MarkSessionCompleted(preparation, session.Id);
                    // The start actions will not run, so the run's end does not wait for them.
                    this.SignalStartCompleted(session.Id);
                    try
                    {
                        // FailRunAsync tears the bound run down. A failure there is only logged so
                        // that the original exception is still the one rethrown below.
                        await this.FailRunAsync(session.Id, RunFailureCause.Start);
                    }
                    catch (Exception cleanupException)
                    {
                        AppLog.For(LogSource.Process).Warning(
                            cleanupException, "Run {Run} could not finish cleanup after a failed start", session.Id);
                    }
                }
                else
                {
                    try
                    {
                        // Errors here are swallowed on purpose, so that they cannot hide the
                        // exception that aborted the start.
                        session.Fail(RunFailureCause.Start);
                        if (session.DatabaseFileName.Length > 0)
                            await this.StopSessionAsync(session, CancellationToken.None);
                    }
                    catch
                    {
                    }

                    // ExecuteRun never took over this run, so its materialization entry and the
                    // source locks taken by AcquireRecipeLocks are released here.
                    this.TryRemoveMaterialization(session.Id, out _);
                    this.sourceLockRegistry.Release(session.Id);
                    // A run file that never got its session (its metadata could not be saved) is
                    // closed and removed; one the failed session points at is only closed.
                    if (session.DatabaseFileName.Length > 0)
                        await handle.Store.DisposeAsync();
                    else
                        await this.InitializeStoreAsync(handle);
                }

                // A bare throw rethrows the original start failure with its stack trace intact.
                throw;
            }
        }
        finally
        {
            // The unit scope is released on success and on failure, before StartRunCoreAsync ends
            // the preparation.
            this.ReleaseSessions(sessions);
        }
    }

    /// <summary>
    /// Runs a one-cycle run built from a datalog and an optional evaluation, waits for its recipe
    /// within the call, and ends the run before returning the finished session.
    /// </summary>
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
                // The assignment inside the condition happens only when an id is given. A null
                // evaluationId leaves evaluation null, while an id the model cannot find is
                // refused.
                if (evaluationId is Guid id
                    && (evaluation = model.FindEvaluation(id)) is null)
                {
                    throw new ProcessConfigurationException(ProcedureRefusal.For(
                        ProcedureRefusalReason.EvaluationNotOnModel));
                }

                ProcedureContext context = new(
                    model, BuildSnapshotProcedure(model, datalog, evaluation), selectedUnit, datalog);

                // Only ConditionEvaluator is consulted here, and its refusal surfaces as an
                // InvalidOperationException with formatted text rather than as a
                // ProcessConfigurationException.
                ProcedureRefusal? refusal = ConditionEvaluator.CheckProcedure(model, context.Procedure);
                if (refusal is not null)
                    throw new InvalidOperationException(this.FormatRefusal(refusal));

                // All returns true for an empty sequence, so a datalog with no columns is refused
                // just like one whose columns are all unbound.
                if (this.BuildDaqColumns(context).All(DelegateCache.Instance.IsColumnUnbound))
                {
                    throw new ProcessConfigurationException(ProcedureRefusal.For(
                        ProcedureRefusalReason.NoBoundDatalogChannel,
                        selectedUnit.Name));
                }

                // A snapshot always has one cycle and no Origin, and its actor may be null.
                DaqSession container = new()
                {
                    ProcedureId = context.Procedure.Id,
                    UnitId = selectedUnit.Id,
                    StartedBy = actor,
                    CycleCount = 1,
                    Name = context.Procedure.Name,
                    DatabaseFileName = string.Empty
                };
                if (!this.TryAdmitSession(preparation, container.Id))
                    throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.RunAlreadyEnding));

                DaqAcquisitionStoreHandle databaseHandle = await this.daqStoreFactory.CreateForDefinitionAsync(
                    container.Name,
                    ct);
                bool started = false;
                try
                {
                    container.DatabaseFileName = databaseHandle.DatabaseFileName;
                    container.Start(this.timeProvider.GetUtcNow());
                    await this.StopSessionAsync(container, ct);
                    // From this point the run is bound, and the catch routes failures through the
                    // unit-aware cleanup.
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

                    // The recipe is run only while the session has no active handle, and only
                    // after checking that the unit is not blocked.
                    if (!this.activeSessionHandles.ContainsKey(container.Id))
                    {
                        this.ThrowIfUnitBlocked(selectedUnit.Id);
                        await this.RunRecipeAsync(container, context, databaseHandle.Store, ct);
                    }

                    this.MarkSessionCompleted(preparation, container.Id);
                    // CancellationToken.None keeps a cancelled caller from leaving the snapshot
                    // half ended after its recipe has finished.
                    await this.EndRunAsync(container.Id, false, null, CancellationToken.None);
                    return container;
                }
                catch
                {
                    if (started)
                    {
                        this.MarkSessionCompleted(preparation, container.Id);
                        try
                        {
                            // A blocked unit is stopped rather than failed, so the block reason
                            // and not a start failure decides the run's end.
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
                        try
                        {
                            container.Fail(RunFailureCause.Start);
                            await this.StopSessionAsync(container, CancellationToken.None);
                        }
                        catch
                        {
                        }

                        // The store handle is closed because no run ever took ownership of it.
                        await databaseHandle.Store.DisposeAsync();
                    }

                    throw;
                }
            }
            finally
            {
                this.ReleaseSessions(sessions);
            }
        }
        finally
        {
            // This outer finally runs after the unit scope has been released, which keeps the
            // release order the reverse of acquisition.
            this.EndRunPreparation(preparation);
        }
    }

    /// <summary>
    /// The report commands of a trigger in their configured order, each with a document name that
    /// is unique within the plan and the printer queue the unit uses for reports.
    /// </summary>
    private static ProcessActionPlan BuildStartActions(
        ProcessModel model, Procedure procedure, Unit unit, ProcessActionTrigger trigger)
    {
        // Names are compared case-insensitively, so "Report" and "report" count as the same
        // document name.
        HashSet<string> usedNames = new(StringComparer.OrdinalIgnoreCase);
        List<ActionEntry> actions = [];
        foreach ((ProcessAction action, ProcessActionCommand command) in model.CommandsFor(procedure))
        {
            // Only report commands with the requested trigger are kept; every other command of the
            // procedure is skipped.
            if (command.Kind != ProcessActionKind.Report || command.Trigger != trigger)
                continue;
            string documentName = BuildUniqueActionName(action, command, usedNames);
            // Each chosen name is recorded so that later commands in the same plan get different
            // names.
            usedNames.Add(documentName);
            actions.Add(new ActionEntry(
                action.Name, command.Id, command.ReportTemplateId, documentName, trigger,
                command.VerdictFilter, command.AutoPrint, command.FreezeInRun,
                model.PrinterQueueFor(unit, ProcessActionKind.Report, trigger)));
        }

        return new ProcessActionPlan(trigger, actions);
    }

    /// <summary>
    /// The completion reports of an ended run, dispatched in the background; the task is
    /// forgotten once it has finished.
    /// </summary>
    private sealed class ExecutionScope
    {
        /// <summary>
        /// Owner, Key, Session, Criteria and Verdict must all be set before Finish or RemoveTask is
        /// called.
        /// </summary>
        public ProcessService Owner = null!;
        public Guid Key;
        public DaqSession Session = null!;
        public ProcessActionPlan Criteria = null!;
        public RunVerdict Verdict;
        public Task Task = null!;

        /// <summary>
        /// The null run context means these completion reports are dispatched without a RunContext.
        /// </summary>
        internal Task Finish() => Owner.DispatchActionsAsync(Session, Criteria, Verdict, null);

        /// <summary>
        /// The key-and-value TryRemove removes the entry only while it still holds this same
        /// finished task, so a newer task stored under the same key is left untouched.
        /// </summary>
        internal void RemoveTask(Task finished)
            => Owner.autoReportTasks.TryRemove(new KeyValuePair<Guid, Task>(Key, finished));
    }

    /// <summary>
    /// Dispatches the procedure's start actions for a freshly started run,
    /// when there are any and the run still has its acquisition store.
    /// </summary>
    private async Task QueueStartReportsAsync(ProcedureContext context, DaqSession session)
    {
        // Only report commands triggered at Start make up the plan.
        ProcessActionPlan actions = BuildStartActions(
            context.Model, context.Procedure, context.Unit, ProcessActionTrigger.Start);
        // Nothing is dispatched when the plan is empty or the session no longer has an acquisition
        // store, for example once the run has ended.
        if (actions.Actions.Count == 0
            || !this.acquisitionStores.TryGetValue(session.Id, out IDaqAcquisitionStore? store))
        {
            return;
        }

        Recipe? recipe = context.Procedure.RecipeId is Guid recipeId
            ? context.Model.FindRecipe(recipeId)
            : null;
        // The history is built in the Running state with a null final value, because the run has
        // only just started.
        RunContext runContext = new(
            store,
            BuildHistory(session, context, DaqSessionState.Running, null),
            RecipeResolver.Resolve(recipe, context.Model, this.localizer, this.localization));
        // ConfigureAwait(false) lets the dispatch continue without returning to the captured
        // context.
        await this.DispatchActionsAsync(session, actions, session.Verdict, runContext).ConfigureAwait(false);
    }

    #endregion

    /// <summary>Stops the background monitor loop and waits for it to finish.</summary>
    private async Task StopAutomationMonitorAsync()
    {
        // A null cancellation source means the monitor was never started or has already been
        // stopped, so a repeated call returns at once.
        if (this.monitorCancellation is null)
            return;

        await this.monitorCancellation.CancelAsync();
        if (this.monitorTask is not null)
        {
            try
            {
                // Cancellation is the expected way for the loop to end and is swallowed. Any other
                // exception propagates and skips the disposal and reset below.
                await this.monitorTask;
            }
            catch (OperationCanceledException)
            {
            }
        }

        // The fields are cleared only after the loop has finished, so a later start does not
        // overlap with the old loop.
        this.monitorCancellation.Dispose();
        this.monitorCancellation = null;
        this.monitorTask = null;
    }
}
