/*
 * Keeps the per-unit occurrence judges in step with the process models and drives run control:
 * starting, stopping, aborting, holding and resuming runs, and writing recipe setpoints to bound
 * tags or logic variables. RefreshOccurrences builds one key per (definition, unit) pair and then,
 * under a lock on actionGates, updates the tracked keys, recorded errors, last settings and
 * OccurrenceJudge instances to match. The public start, stop, abort, hold and resume commands each
 * run inside configurationGate.RunStationMutationAsync, and the stop, abort and failure paths all
 * end in StopSessionAsync with a RunOutcome. During a run the acquisition worker calls
 * AwaitSession as a heartbeat and GetWindowMarkers to feed rows to the CriterionEvaluator.
 */
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Application.Diagnostics;
using Admission;

using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Repository;

using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace ProcessRuntime;

internal sealed partial class ProcessService : IProcessService, IRuntimeProcessLifecycle, IOccurrenceEpisodeReader, IOccurrenceWatcher, IAsyncDisposable
{
    /// <summary>
    /// Rebuilds the wanted occurrence state outside the lock, then applies it in one locked pass.
    /// The optional replacements map lets a channel rename keep an existing judge instead of
    /// restarting it.
    /// </summary>
    private void RefreshOccurrences(
        IReadOnlyList<ProcessModel> models,
        IReadOnlyDictionary<string, string>? occurrenceIdentifierReplacements = null)
    {
        // Every definition is paired with every unit of its model, so a model with 2 occurrences
        // and 3 units yields 6 keys. The other dictionaries hold only the subset of keys that need
        // a judge, a settings snapshot or an error.
        var occurrencesByKey = new Dictionary<(Guid DefinitionId, Guid UnitId), (OccurrenceDefinition Definition, IReadOnlyList<OccurrenceJudge.ChannelReference> Channels)>();
        var judgedOccurrencesByKey = new Dictionary<(Guid DefinitionId, Guid UnitId), (OccurrenceDefinition Definition, IReadOnlyList<OccurrenceJudge.ChannelReference> Channels)>();
        var settingsByKey = new Dictionary<(Guid DefinitionId, Guid UnitId), AlwaysObserverConfiguration>();
        var errorsByKey = new Dictionary<(Guid DefinitionId, Guid UnitId), (OccurrenceDefinition Definition, Unit Unit, OccurrenceConditionError Error)>();
        var renamedKeys = new HashSet<(Guid DefinitionId, Guid UnitId)>();
        foreach (var model in models)
        {
            // The channel list is built once per model and shared by every key of that model.
            IReadOnlyList<OccurrenceJudge.ChannelReference> channels = model.OrderedChannels
                .Select(channel => new OccurrenceJudge.ChannelReference(channel.Id, channel.Name, channel.DataType))
                .ToList();
            foreach (var definition in model.Occurrences)
            {
                // Validation depends only on the definition and model, so it runs once per
                // definition and the result is reused for every unit.
                var error = ConditionEvaluator.ValidateOccurrence(definition, model);
                foreach (var unit in model.Units)
                {
                    var key = (definition.Id, unit.Id);
                    occurrencesByKey[key] = (definition, channels);
                    // The referenced channel ids are sorted before joining, so listing the same
                    // channels in a different order gives the same string and does not count as a
                    // settings change at the != check below.
                    settingsByKey[key] = new AlwaysObserverConfiguration(
                        definition.Condition,
                        definition.OnDelayMs,
                        definition.OffDelayMs,
                        definition.ArmedMode,
                        definition.Enabled,
                        string.Join(",", OccurrenceJudge.GetReferencedChannelIds(definition, channels).Order()));
                    // Only enabled definitions armed as Always get a judge or a recorded error. An
                    // invalid one gets an error entry instead of a judge, and a valid one gets a
                    // judge only while its unit has no active session.
                    if (definition.ArmedMode == OccurrenceArmedMode.Always && definition.Enabled)
                    {
                        if (error is not null)
                            errorsByKey[key] = (definition, unit, error);
                        else if (FindActiveSession(unit.Id) is null)
                            judgedOccurrencesByKey[key] = (definition, channels);
                    }
                }
            }
        }

        lock (actionGates)
        {
            // Keys whose definition or unit no longer exists are dropped from every collection and
            // their recorded error is cleared. ToList copies first because trackedOccurrenceKeys is modified
            // inside the loop.
            foreach (var key in trackedOccurrenceKeys.Where(key => !occurrencesByKey.ContainsKey(key)).ToList())
            {
                trackedOccurrenceKeys.Remove(key);
                observationReasons.Remove(key);
                lastSettings.Remove(key);
                actionGates.Remove(key);
                erroredOccurrenceKeys.Remove(key);
                RemoveOccurrenceError(key.Item1, key.Item2);
            }

            // Keys seen for the first time are collected here for the reason choice when a judge
            // is created.
            var addedKeys = new HashSet<(Guid DefinitionId, Guid UnitId)>();
            foreach (var key in occurrencesByKey.Keys)
            {
                var definition = occurrencesByKey[key].Definition;
                // Here erroredOccurrenceKeys marks keys that currently hold a recorded error; each branch
                // either sets that mark or removes it and clears the error.
                if (errorsByKey.TryGetValue(key, out var failure))
                {
                    erroredOccurrenceKeys.Add(key);
                    RecordOccurrenceError(failure.Definition, failure.Unit, failure.Error);
                }
                else if (definition.ArmedMode != OccurrenceArmedMode.Always || !definition.Enabled)
                {
                    erroredOccurrenceKeys.Remove(key);
                    if (FindActiveSession(key.Item2) is null)
                        RemoveOccurrenceError(key.Item1, key.Item2);
                }
                else if (erroredOccurrenceKeys.Remove(key) && FindActiveSession(key.Item2) is null)
                {
                    RemoveOccurrenceError(key.Item1, key.Item2);
                }

                // HashSet.Add returns false for keys already tracked, so only new keys land in
                // addedKeys.
                if (trackedOccurrenceKeys.Add(key))
                    addedKeys.Add(key);

                var settings = settingsByKey[key];
                // A key seen for the first time has no previous settings and gets no reason. A
                // changed key counts as a rename only when replacements were passed and rewriting
                // the old condition with them gives the new settings. Any other change stores
                // DefinitionChanged for the next judge creation.
                if (lastSettings.TryGetValue(key, out var previous) && previous != settings)
                {
                    if (occurrenceIdentifierReplacements is not null && SettingsEqual(previous, settings, occurrenceIdentifierReplacements))
                        renamedKeys.Add(key);
                    else
                        observationReasons[key] = OccurrenceObservationReason.DefinitionChanged;
                }
                lastSettings[key] = settings;
            }

            // Drops judges for keys no longer judged, such as keys now in error, disabled,
            // disarmed or on a unit that is running.
            foreach (var key in actionGates.Keys.Where(key => !judgedOccurrencesByKey.ContainsKey(key)).ToList())
                actionGates.Remove(key);

            foreach (var (key, (definition, channels)) in judgedOccurrencesByKey)
            {
                // Because && binds tighter than ||, a new judge is built when no judge exists, or
                // when TryRefreshDefinition refuses and the key is either not a rename or
                // TryReplaceDefinition also refuses. A judge that accepts the new definition keeps
                // its state.
                if (!actionGates.TryGetValue(key, out var judge)
                    || !judge.TryRefreshDefinition(definition, channels)
                        && (!renamedKeys.Contains(key) || !judge.TryReplaceDefinition(definition, channels)))
                {
                    // A pending reason is removed as it is read, so it is applied to exactly one
                    // new judge.
                    var reason = observationReasons.Remove(key, out var pendingReason)
                        ? pendingReason
                        : addedKeys.Contains(key)
                            ? OccurrenceObservationReason.DefinitionChanged
                            : OccurrenceObservationReason.DefinitionChanged;
                    actionGates[key] = new OccurrenceJudge(definition, channels, reason);
                }
            }
            // Incremented once per refresh while the lock is still held.
            cycleLimit++;
        }
    }

    /// <summary>
    /// Compares all fields directly except the condition, which is compared after applying the
    /// replacements to the previous text. For example, if a replacement maps an old channel name to
    /// a new one and the rewritten old condition matches the current one exactly, the change is
    /// treated as a rename.
    /// </summary>
    private static bool SettingsEqual(
        AlwaysObserverConfiguration previous,
        AlwaysObserverConfiguration current,
        IReadOnlyDictionary<string, string> replacements)
    {
        return previous.OnDelayMs == current.OnDelayMs
            && previous.OffDelayMs == current.OffDelayMs
            && previous.ArmedMode == current.ArmedMode
            && previous.Enabled == current.Enabled
            && string.Equals(previous.ReferencedChannelIds, current.ReferencedChannelIds, StringComparison.Ordinal)
            && string.Equals(ResolveCondition(previous.Condition, replacements), current.Condition, StringComparison.Ordinal);
    }

    private static string ResolveCondition(string condition, IReadOnlyDictionary<string, string> replacements)
    {
        return ChannelExpressions.ReplaceChannelReferences(condition, replacements);
    }

    /// <summary>
    /// Builds the run's criterion evaluator and binds StartInBackground to this session as its
    /// abort callback. Any persisted results and markers are passed through unchanged.
    /// </summary>
    private CriterionEvaluator CreateRunContext(
        DaqSession session,
        ProcedureContext context,
        EvaluationDefinition evaluation,
        IDaqAcquisitionStore store,
        IReadOnlyList<RunCriterionResult>? persistedResults = null,
        IReadOnlyList<RunCriterionWindowMarker>? persistedMarkers = null)
    {
        return new CriterionEvaluator(
            context.Model,
            context.Procedure,
            context.Datalog,
            evaluation,
            session,
            store,
            result => StartInBackground(session, result),
            persistedResults,
            persistedMarkers);
    }

    /// <summary>
    /// Tag bindings go through the communication service's tag lookup and logic variables through
    /// the logic runtime's registry. Writes go through the logic write funnel, except when the
    /// caller allows read-only writes and the configuration gate is read-only, in which case
    /// logicWriteSink is used. A missing tag or variable throws ProcessConfigurationException
    /// synchronously, before any task is returned.
    /// </summary>
    private Task<LogicWriteOutcome> WriteChannelValue(
        ProcessChannel channel,
        ChannelBinding binding,
        object? value,
        string label,
        Guid runId,
        CancellationToken cancellationToken,
        bool allowWhileReadOnly = false,
        LogicWriteKind kind = default)
    {
        if (binding.BindsToTag)
        {
            var tag = communicationService.ResolveTagByKey(binding.TagKey)
                ?? throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.RecipeTagMissing, binding.TagKey));
            if (!allowWhileReadOnly || !configurationGate.IsReadOnly)
                return ((ILogicWriteFunnel)logicRuntime).WriteTagAsync(tag, value, label, runId, kind, cancellationToken);
            return logicWriteSink.WriteTagAsync(tag, value, label, runId, kind, cancellationToken);
        }

        var variable = ((ILogicVariableRegistry)logicRuntime).ResolveVariableByKey(binding.VariableKey)
            ?? throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.RecipeVariableMissing, binding.VariableKey ?? string.Empty));
        if (!allowWhileReadOnly || !configurationGate.IsReadOnly)
            return ((ILogicWriteFunnel)logicRuntime).WriteMemoryAsync(variable, value, label, runId, kind, cancellationToken);
        return logicWriteSink.WriteMemoryAsync(variable, value, label, runId, kind, cancellationToken);
    }

    /// <summary>
    /// The reason falls back to the status name when the outcome gives none. A Superseded outcome
    /// is not a failure even though nothing was written: Written false with status Superseded
    /// returns false.
    /// </summary>
    private static bool IsWriteFailure(LogicWriteOutcome outcome, out string reason)
    {
        reason = outcome.Reason ?? outcome.Status.ToString();
        return !outcome.Written && outcome.Status != LogicWriteStatus.Superseded;
    }

    private Task<LogicWriteOutcome> WriteChannelValueForUnit(
        Guid unitId,
        ProcessChannel channel,
        ChannelBinding binding,
        object? value,
        string label,
        Guid runId,
        LogicWriteKind kind,
        CancellationToken cancellationToken)
    {
        // The blocked-unit check runs before the write is started. Read-only writes are never
        // allowed on this path.
        ThrowIfUnitBlocked(unitId);
        return WriteChannelValue(channel, binding, value, label, runId, cancellationToken, false, kind);
    }

    private Task WriteRecipeSetpoints(
        ProcedureContext context,
        Recipe recipe,
        IDaqAcquisitionStore store,
        Guid runId,
        CancellationToken cancellationToken)
    {
        // Recipe setpoints respect unit blocking and the read-only gate.
        ThrowIfUnitBlocked(context.Unit.Id);
        return WriteSetpointsAsync(context, recipe.OrderedSetpoints, store, BuildRecipeLabel(recipe, context), runId, false, cancellationToken);
    }

    private Task RunFinalizationAsync(
        ProcedureContext context,
        Recipe recipe,
        IDaqAcquisitionStore store,
        Guid runId,
        CancellationToken cancellationToken)
    {
        // Finalization skips the blocked-unit check and may write while the configuration is
        // read-only, so a run can still restore its finalization values. The label gets a "
        // (finalization)" suffix.
        return WriteSetpointsAsync(context, recipe.FinalizationSetpoints, store, BuildRecipeLabel(recipe, context) + " (finalization)", runId, true, cancellationToken);
    }

    private (RunRecipeWrite Write, Task<LogicWriteOutcome>? Outcome) BuildSetpointWrite(
        ProcedureContext context,
        RecipeSetpoint setpoint,
        string label,
        Guid runId,
        bool allowWhileReadOnly,
        CancellationToken cancellationToken)
    {
        // The write record is filled in before any check, so a failed setpoint is still reported
        // with a channel name and target key. A deleted channel shows as "(removed)", and the
        // target key is the tag key, or the variable key when there is no tag key.
        var channel = context.Model.FindChannel(setpoint.ChannelId);
        var binding = channel is null ? null : context.Model.ResolveBinding(channel, context.Unit);
        var write = new RunRecipeWrite
        {
            ChannelName = channel?.Name ?? "(removed)",
            TargetKey = binding?.TagKey ?? binding?.VariableKey,
            Value = setpoint.Value,
            WrittenAt = DateTimeOffset.UtcNow,
        };

        // Checks run in order and the first failure sets Error, with a null outcome task returned
        // at the end. Note that WrittenAt is the time the record was built, not the time the write
        // finished.
        if (channel is null)
        {
            write.Error = "Channel no longer exists.";
        }
        else if (!channel.Role.IsWritable())
        {
            write.Error = "Channel is not writable.";
        }
        else if (!setpoint.TryParseValue(channel.DataType, out var value))
        {
            write.Error = $"Value '{setpoint.Value}' does not fit type {ValueCategoryNames.Recorded(channel.DataType)}.";
        }
        else if (binding is null || !binding.IsBound)
        {
            write.Error = "Channel is not bound on this unit.";
        }
        else
        {
            // Synchronous throws from WriteChannelValue, such as a missing tag or variable, are
            // stored on the record. Failures inside the returned task surface only when it is
            // awaited.
            try
            {
                return (write, WriteChannelValue(channel, binding, value, label, runId, cancellationToken, allowWhileReadOnly));
            }
            catch (Exception exception)
            {
                write.Error = exception.Message;
            }
        }
        return (write, null);
    }

    /// <summary>True when a <see cref="DaqSession"/> for the given unit is currently active.</summary>
    public bool IsUnitRunning(Guid unitId) => FindActiveSession(unitId)?.IsActive is true;

    /// <inheritdoc/>
    public Task<DaqSession> StartRunAsync(
        Guid procedureId,
        Guid unitId,
        IReadOnlyDictionary<string, string?>? metadata = null,
        RunActor? actor = null,
        CancellationToken cancellationToken = default)
    {
        // Manual runs default to the station as actor and have no automatically filled metadata
        // fields.
        return StartRunCore(
            procedureId,
            unitId,
            metadata,
            automaticMetadataFieldIds: null,
            ProcessRunOrigin.Manual,
            actor ?? RunActor.Station,
            cancellationToken);
    }

    /// <inheritdoc/>
    public Task<DaqSession> StartAutomatedRunAsync(
        Guid procedureId,
        Guid unitId,
        IReadOnlyDictionary<string, string?>? metadata,
        IReadOnlyCollection<Guid> automaticMetadataFieldIds,
        CancellationToken cancellationToken = default)
    {
        // Automated runs are always attributed to RunActor.Automation and carry the ids of the
        // metadata fields filled automatically.
        return StartRunCore(
            procedureId,
            unitId,
            metadata,
            automaticMetadataFieldIds,
            ProcessRunOrigin.Automation,
            RunActor.Automation,
            cancellationToken);
    }

    private Task<DaqSession> StartRunCore(
        Guid procedureId,
        Guid unitId,
        IReadOnlyDictionary<string, string?>? metadata,
        IReadOnlyCollection<Guid>? automaticMetadataFieldIds,
        ProcessRunOrigin origin,
        RunActor actor,
        CancellationToken cancellationToken)
    {
        // The whole start, not only its first step, runs inside the configuration gate's station
        // mutation.
        return configurationGate.RunStationMutationAsync(
            () => StartRunCoreAsync(procedureId, unitId, metadata, automaticMetadataFieldIds, origin, actor, cancellationToken),
            cancellationToken);
    }

    private void StartAcquisition(
        DaqSession session,
        IDaqAcquisitionStore store,
        ProcedureContext context)
    {
        // A procedure without a datalog gets no acquisition worker, so neither the heartbeat nor
        // the row evaluation callbacks run for it.
        if (context.Datalog is null)
        {
            return;
        }

        dataAcquisitionWorker.Start(
            session,
            store,
            BuildDaqColumns(context),
            context.Datalog.Interval,
            AwaitSession,
            acquisition => GetWindowMarkers(session, acquisition));
    }

    /// <inheritdoc/>
    public Task StopRunAsync(Guid sessionId, RunActor? actor = null, CancellationToken cancellationToken = default)
    {
        return configurationGate.RunStationMutationAsync(() => ExecuteStopRunAsync(sessionId, actor, cancellationToken), cancellationToken);
    }

    /// <inheritdoc/>
    public Task AbortRunAsync(Guid sessionId, RunActor? actor = null, CancellationToken cancellationToken = default)
    {
        return configurationGate.RunStationMutationAsync(() => ExecuteAbortRunAsync(sessionId, actor, cancellationToken), cancellationToken);
    }

    /// <inheritdoc/>
    public Task HoldRunAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        // Holding a run is done by CancelSupersededExecutionAsync inside the station mutation.
        return configurationGate.RunStationMutationAsync(() => CancelSupersededExecutionAsync(sessionId, cancellationToken), cancellationToken);
    }

    /// <inheritdoc/>
    public Task ResumeRunAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        return configurationGate.RunStationMutationAsync(() => ReleaseRunAsync(sessionId, cancellationToken), cancellationToken);
    }

    private Task EndRunAsync(Guid sessionId, bool succeeded, RunActor stoppedBy, CancellationToken cancellationToken)
    {
        // The flag only chooses between Succeeded and Stopped; aborts and failures use the other
        // entry points.
        return EndRunWithKindAsync(sessionId, succeeded ? RunOutcome.Succeeded : RunOutcome.Stopped, stoppedBy, cancellationToken);
    }

    private Task EndRunWithKindAsync(Guid sessionId, RunOutcome outcome, RunActor stoppedBy, CancellationToken cancellationToken)
    {
        return StopSessionAsync(sessionId, outcome, stoppedBy, null, cancellationToken);
    }

    private Task FailRunAsync(Guid sessionId, RunFailureCause failureCause)
    {
        // Failures carry no actor and use CancellationToken.None, so recording the failure cannot
        // be cancelled by the caller.
        return StopSessionAsync(sessionId, RunOutcome.Failed, null, failureCause, CancellationToken.None);
    }

    /// <summary>
    /// Stop and abort default to the station as actor when none is given.
    /// </summary>
    private Task ExecuteStopRunAsync(Guid sessionId, RunActor? actor, CancellationToken cancellationToken)
        => EndRunWithKindAsync(sessionId, RunOutcome.Stopped, actor ?? RunActor.Station, cancellationToken);

    private Task ExecuteAbortRunAsync(Guid sessionId, RunActor? actor, CancellationToken cancellationToken)
        => EndRunWithKindAsync(sessionId, RunOutcome.Aborted, actor ?? RunActor.Station, cancellationToken);

    /// <summary>
    /// A NOK at the procedure's abort severity aborts the run. The evaluator awaits this callback
    /// on its reader, and ending the run waits for that reader, so the abort is started in the
    /// background and the callback returns at once.
    /// </summary>
    private Task StartInBackground(DaqSession session, RunCriterionResult result)
    {
        AppLog.For(LogSource.Process).Warning(
            "Run {Run} is aborted: criterion {Criterion} judged NOK at the abort severity",
            session.Id, result.CriterionName);
        // The task is discarded on purpose; ApplyAbortAsync catches and logs its own errors, so
        // nothing is left unobserved.
        _ = ApplyAbortAsync(session.Id);
        return Task.CompletedTask;
    }

    private async Task ApplyAbortAsync(Guid sessionId)
    {
        try
        {
            // CancellationToken.None keeps the abort from being cancelled. Any exception is only
            // logged, because no caller awaits this task.
            await EndRunWithKindAsync(sessionId, RunOutcome.Aborted, RunActor.Station, CancellationToken.None);
        }
        catch (Exception ex)
        {
            AppLog.For(LogSource.Process).Error(ex, "Aborting run {Run} did not complete", sessionId);
        }
    }

    /// <summary>The acquisition's heartbeat: stamps the session as alive and saves it.</summary>
    private Task AwaitSession(DaqSession session, CancellationToken cancellationToken)
    {
        // Touch runs before the save so the stored session carries the new heartbeat.
        session.Touch();
        return StopSessionAsync(session, cancellationToken);
    }

    /// <summary>
    /// Hands a captured row to the run's evaluator; the criterion windows it opens are stored with
    /// the row. A run without an evaluator opens none.
    /// </summary>
    private IReadOnlyCollection<RunCriterionWindowMarker> GetWindowMarkers(DaqSession session, DaqAcquisition acquisition)
        => evaluationEntries.TryGetValue(session.Id, out var evaluator)
            ? evaluator.Submit(acquisition).OpenedWindows
            : Array.Empty<RunCriterionWindowMarker>();
}
