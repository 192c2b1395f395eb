/*
 * Wraps the service's public station mutations in the configuration gate and manages per-session
 * recipe source locks, materialization state and stop-interlock status queries. Recipe written
 * channels are resolved to live transport handles. AcquireRecipeLocks checks those handles for
 * other holders under metadataSync, registers a fresh MaterializationState and then takes the
 * locks, rolling both back on failure. A stop-interlock end that arrives before
 * SealMaterialization is only flagged, and sealing hands that flag back once. The explicit
 * IRuntimeProcessLifecycle members call the core methods directly, without the gate.
 */
using Admission;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Services.Configuration;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Features.Process;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Interlocks;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Microsoft.Extensions.Localization;
using Reporting;

namespace ProcessRuntime;

internal sealed partial class ProcessService : IProcessService,
    IRuntimeProcessLifecycle, IOccurrenceEpisodeReader, IOccurrenceWatcher, IAsyncDisposable
{
    /// <summary>
    /// Handlers are attached to and detached from the shared statusChanged delegate, so they
    /// receive whatever that delegate is raised with.
    /// </summary>
    public event EventHandler<Guid>? StopInterlockChanged
    {
        add => statusChanged += value;
        remove => statusChanged -= value;
    }

    /// <summary>
    /// Looked up through the localizer on every read rather than stored.
    /// </summary>
    private string StopInterlockMonitorName =>
        localizer["Interlock_MonitorName"];

    /// <summary>
    /// Each public mutation passes its core work to RunStationMutationAsync as a delegate, so the
    /// work starts only when the gate invokes it.
    /// </summary>
    public Task DeleteCommentAsync(DaqSession session, Guid commentId,
        CancellationToken cancellationToken = default)
        => configurationGate.RunStationMutationAsync(
            () => DeleteCommentCoreAsync(session, commentId, cancellationToken), cancellationToken);

    public Task<RunAnnotation> AddAnnotationAsync(DaqSession session, DateTimeOffset at,
        string text, CancellationToken cancellationToken = default)
        => configurationGate.RunStationMutationAsync(
            () => AddAnnotationCoreAsync(session, at, text, cancellationToken), cancellationToken);

    public Task DeleteAnnotationAsync(DaqSession session, Guid annotationId,
        CancellationToken cancellationToken = default)
        => configurationGate.RunStationMutationAsync(
            () => DeleteAnnotationCoreAsync(session, annotationId, cancellationToken), cancellationToken);

    /// <summary>
    /// Read-only queries go straight to the report and label services without passing through the
    /// configuration gate.
    /// </summary>
    public Task<IReadOnlyList<RunReportArtifact>> GetReportArtifactsAsync(DaqSession session,
        CancellationToken cancellationToken = default)
        => reportService.ListRunReportsAsync(session, cancellationToken);

    public Task<IReadOnlyList<RunLabelArtifact>> GetLabelArtifactsAsync(DaqSession session,
        CancellationToken cancellationToken = default)
        => labelService.GetArtifactsAsync(session, cancellationToken);

    public Task<IReadOnlyList<string>> GetInstalledReportPrinterQueuesAsync(
        CancellationToken cancellationToken = default)
        => reportService.GetInstalledPrintersAsync(cancellationToken);

    /// <summary>
    /// Printing is routed through the gate like other mutations, unlike the artifact and printer
    /// listings above.
    /// </summary>
    public Task<RunReportPrintAttempt> ResendReportAsync(DaqSession session, Guid artifactId,
        string printerQueueName, CancellationToken cancellationToken = default)
        => configurationGate.RunStationMutationAsync(
            () => reportService.PrintRunReportAsync(session, artifactId, printerQueueName, cancellationToken),
            cancellationToken);

    public Task ResumeRunningAsync(CancellationToken cancellationToken = default)
        => configurationGate.RunStationMutationAsync(
            () => ResumeRunningCoreAsync(cancellationToken), cancellationToken);

    /// <summary>
    /// The explicit interface implementation skips the configuration gate and runs the core resume
    /// directly.
    /// </summary>
    Task IRuntimeProcessLifecycle.ResumeRunningAsync(CancellationToken ct)
        => ResumeRunningCoreAsync(ct);

    // A channel's live transport handle: a tag key resolved in the station's
    // tag catalog, or a logic-variable key resolved in the logic runtime's
    // variable registry.
    private object? ResolveChannelValue(ChannelBinding? binding) => binding is null
        ? null
        : binding.BindsToTag
            ? communicationService.ResolveTagByKey(binding.TagKey!)
            : binding.BindsToVariable
                ? ((ILogicVariableRegistry)logicRuntime).ResolveVariableByKey(binding.VariableKey!)
                : null;

    /// <summary>
    /// Returns handles in WrittenChannelIds order and may repeat a handle. A null recipe gives an
    /// empty list. Channels missing from the model, and channels whose binding resolves to no
    /// handle, are skipped.
    /// </summary>
    private List<object> CollectRecipeChannelValues(ProcedureContext context, Recipe? recipe)
    {
        var ios = new List<object>();
        if (recipe is null)
            return ios;
        foreach (var channelId in recipe.WrittenChannelIds)
        {
            var channel = context.Model.FindChannel(channelId);
            var io = ResolveChannelValue(
                channel is null ? null : context.Model.ResolveBinding(channel, context.Unit));
            if (io is not null)
                ios.Add(io);
        }
        return ios;
    }

    private void AcquireRecipeLocks(Guid sessionId, ProcedureContext context, Recipe? recipe)
    {
        // Reference equality collapses channels bound to the same handle object. For example,
        // three written channels where two resolve to one tag object give a set of two.
        var ios = new HashSet<object>(CollectRecipeChannelValues(context, recipe),
            ReferenceEqualityComparer.Instance);
        lock (metadataSync)
        {
            if (recipe is not null)
            {
                foreach (var channelId in recipe.WrittenChannelIds)
                {
                    var channel = context.Model.FindChannel(channelId);
                    var io = ResolveChannelValue(
                        channel is null ? null : context.Model.ResolveBinding(channel, context.Unit));
                    if (io is null)
                        continue;
                    // If another holder owns the handle, the run is refused. The channel!
                    // suppression holds because a non-null io implies a non-null binding, which in
                    // turn needs a non-null channel.
                    var holder = sourceLockRegistry.Holder(io, sessionId);
                    if (holder is not null)
                        throw new ProcessConfigurationException(ProcedureRefusal.For(
                            ProcedureRefusalReason.ChannelSourceInUseByRun,
                            new object[] { channel!.Name, holder }));
                }
            }
            // State is registered before the locks are taken and replaces any earlier entry for
            // this session.
            materializations[sessionId] = new MaterializationState();
        }
        // Acquisition runs outside metadataSync, so the rollback below must retake that lock to
        // undo the registration.
        try
        {
            sourceLockRegistry.Acquire(sessionId, context.Unit.Name, ios);
        }
        catch
        {
            // On any failure the state entry and any locks already granted to the session are
            // dropped before rethrowing.
            lock (metadataSync)
                materializations.Remove(sessionId);
            sourceLockRegistry.Release(sessionId);
            throw;
        }
    }

    /// <summary>
    /// While materialization is still open, the stop-interlock end is only flagged and left for
    /// SealMaterialization to report. If the state is sealed or absent, the stop starts at once,
    /// fire-and-forget.
    /// </summary>
    private void EndStopInterlockMaterialization(DaqSession session)
    {
        lock (metadataSync)
        {
            if (materializations.TryGetValue(session.Id, out var state) && !state.MaterializationSealed)
            {
                state.PendingStopInterlockEnd = true;
                return;
            }
        }
        _ = InterlockStopInternalAsync(session.Id);
    }

    /// <summary>
    /// Returns true only when an end was flagged before sealing. It returns false when there is no
    /// state or the state is already sealed, and it clears the flag so a pending end is reported
    /// once.
    /// </summary>
    private bool SealMaterialization(Guid sessionId)
    {
        lock (metadataSync)
        {
            if (!materializations.TryGetValue(sessionId, out var state) || state.MaterializationSealed)
                return false;
            state.MaterializationSealed = true;
            bool pendingEnd = state.PendingStopInterlockEnd;
            state.PendingStopInterlockEnd = false;
            return pendingEnd;
        }
    }

    /// <summary>
    /// Unlike AcquireRecipeLocks, this path does no holder check and no deduplication of handles.
    /// </summary>
    private void ReacquireRecipeLocks(DaqSession session, ProcedureContext context, Recipe? recipe)
    {
        try
        {
            // An InvalidOperationException from Acquire is swallowed, so the run continues with
            // whatever locks were granted.
            sourceLockRegistry.Acquire(session.Id, context.Unit.Name,
                CollectRecipeChannelValues(context, recipe));
        }
        catch (InvalidOperationException)
        {
        }
        // The state is reset even when acquisition failed, which reopens materialization for the
        // session.
        lock (metadataSync)
            materializations[session.Id] = new MaterializationState();
    }

    /// <summary>
    /// removedId is the session id when an entry existed and was removed, otherwise null.
    /// </summary>
    private void TryRemoveMaterialization(Guid sessionId, out Guid? removedId)
    {
        lock (metadataSync)
            removedId = materializations.Remove(sessionId) ? sessionId : null;
    }

    public Task<DaqSession> SnapshotAsync(Guid unitId, Guid datalogId, Guid? evaluationId = null,
        RunActor? actor = null, CancellationToken cancellationToken = default)
        => configurationGate.RunStationMutationAsync(
            () => SnapshotCoreAsync(unitId, datalogId, evaluationId, actor, cancellationToken),
            cancellationToken);

    /// <summary>
    /// Snapshot and evaluation runs share this builder; the name prefix depends on whether an
    /// evaluation is given, and the mode is always Instant.
    /// </summary>
    private static Procedure BuildSnapshotProcedure(
        ProcessModel model, Datalog datalog, EvaluationDefinition? evaluation) => new()
    {
        ModelId = model.Id,
        Name = evaluation is null
            ? $"Snapshot · {datalog.Name}"
            : $"Evaluate · {evaluation.Name}",
        Mode = ProcessMode.Instant,
        DatalogId = datalog.Id,
        EvaluationId = evaluation?.Id
    };

    private static Procedure BuildRecipeProcedure(ProcessModel model, Recipe recipe) => new()
    {
        ModelId = model.Id,
        Name = recipe.Name,
        Mode = ProcessMode.Instant,
        RecipeId = recipe.Id
    };

    public Task ApplyRecipeAsync(
        Guid unitId, Guid recipeId, CancellationToken cancellationToken = default)
        => configurationGate.RunStationMutationAsync(
            () => ApplyRecipeCoreAsync(unitId, recipeId, cancellationToken),
            cancellationToken);

    private async Task<(ProcessModel Model, Unit Unit)> LoadModelAndUnitAsync(
        Guid unitId, CancellationToken cancellationToken)
    {
        // The models are read in their own scope, so the repository lives only for this call; the
        // unit is found in whichever model holds it.
        await using var scope = scopeFactory.CreateAsyncScope();
        var repository = scope.ServiceProvider.GetRequiredService<IProcessModelRepository>();
        // The first model that contains the unit wins. If no model does, KeyNotFoundException is
        // thrown after the loop.
        var models = await repository.GetAllAsync(cancellationToken).ConfigureAwait(false);
        foreach (var model in models)
        {
            if (model.Units.FirstOrDefault(candidate => candidate.Id == unitId) is { } unit)
                return (model, unit);
        }

        throw new KeyNotFoundException($"Unit '{unitId}' not found.");
    }

    /// <summary>
    /// A unit with no cached settings reports the not-enabled status instead of failing.
    /// </summary>
    public StopInterlockStatus GetStopInterlockStatus(Guid unitId)
    {
        lock (syncRoot)
        {
            if (cachedSettings.TryGetValue(unitId, out var state))
                return state.Status;
        }
        return CreateNotEnabledInterlockStatus(unitId);
    }

    public string? GetUnitExecutionBlockReason(Guid unitId)
    {
        // Units not covered by any interlock-enabled model are never blocked. processModels is
        // read here outside syncRoot.
        if (!processModels.Any(model => model.StopInterlockEnabled && model.Units.Any(unit =>
                unit.Id == unitId)))
            return null;
        lock (syncRoot)
        {
            // A recorded interlock status takes precedence, and its Reason is returned even if it
            // is null.
            if (interlockStatuses.TryGetValue(unitId, out var status))
                return status.Reason;
            // With no recorded status, cached settings in the Normal state allow execution.
            if (cachedSettings.TryGetValue(unitId, out var state)
                && state.Status.State == StopInterlockState.Normal)
                return null;
            // Otherwise the cached reason is used, falling back to a waiting-for-first-reading
            // message. For example, a unit in an enabled model with neither a status nor cached
            // settings gets that message.
            return cachedSettings.GetValueOrDefault(unitId)?.Status.Reason
                ?? localizer["Interlock_WaitingFirstReading"].Value;
        }
    }

    private void ThrowIfUnitBlocked(Guid unitId)
    {
        // A null reason means the unit may run, and any other value becomes the localized blocked
        // message.
        var reason = GetUnitExecutionBlockReason(unitId);
        if (reason is not null)
            throw new InvalidOperationException(
                localizer["Interlock_UnitBlocked", DescribeUnit(unitId), reason]);
    }

    private void ThrowIfSessionUnitBlocked(Guid sessionId)
    {
        // Unknown sessions and sessions without a unit pass without a check.
        if (sessions.TryGetValue(sessionId, out var session) && session.UnitId is { } unitId)
            ThrowIfUnitBlocked(unitId);
    }

    public Task RearmStopInterlockAsync(Guid unitId, string actor,
        CancellationToken cancellationToken = default)
        => configurationGate.RunStationMutationAsync(
            () => RearmStopInterlockCoreAsync(unitId, actor, cancellationToken), cancellationToken);

    public Task PauseStopInterlockMonitoringAsync(CancellationToken cancellationToken = default)
        => configurationGate.RunStationMutationAsync(
            () => PauseStopInterlockMonitoringCoreAsync(cancellationToken), cancellationToken);

    /// <summary>
    /// Like the other explicit lifecycle members, this bypasses the configuration gate.
    /// </summary>
    Task IRuntimeProcessLifecycle.PauseStopInterlockMonitoringAsync(CancellationToken ct)
        => PauseStopInterlockMonitoringCoreAsync(ct);

    public Task ContinueStopInterlockMonitoringAsync(CancellationToken cancellationToken = default)
        => configurationGate.RunStationMutationAsync(
            () => ContinueStopInterlockMonitoringCoreAsync(cancellationToken), cancellationToken);

    Task IRuntimeProcessLifecycle.ContinueStopInterlockMonitoringAsync(CancellationToken ct)
        => ContinueStopInterlockMonitoringCoreAsync(ct);
}
