/*
 * Tracks which run owns each process unit and keeps the per-run maps (acquisition stores, active
 * contexts, sessions and the unit-to-session index) consistent with the unit's rename lease, all
 * under stateLock. A unit must first hold a lease for an owner; BindRun then attaches a session to
 * it, and UnbindRun, DetachUnit or ReleaseIdleUnit later clear the same slots and hand back the
 * lease's EngineeringLease, which is released only after the lock is left. The remaining members
 * are small helpers: unit naming and busy errors, thin wrappers that start the monitor and poll
 * loops, stop-interlock type validation, lazily started mailbox tasks, run lifecycle actors, and
 * per-unit automation state with an order-normalised snapshot of its authored definition.
 */
using Admission;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Process;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Interlocks;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Repository;

namespace ProcessRuntime;

internal sealed partial class ProcessService : IProcessService,
    IRuntimeProcessLifecycle, IOccurrenceEpisodeReader, IOccurrenceWatcher,
    IAsyncDisposable
{
    /// <summary>
    /// Both intervals are fixed at 100 milliseconds.
    /// </summary>
    private static readonly TimeSpan AutomationWarningDelay =
        TimeSpan.FromMilliseconds(100);
    private static readonly TimeSpan retryInterval =
        TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Attaches a session to a unit whose lease the caller's owner already holds. The lease must
    /// still belong to target.OwnerId and carry no session, and a given preparation token must
    /// still be admitted. On any refusal the maps are left as they were before the call.
    /// </summary>
    private void BindRun(RenameTarget target,
        DaqSession session, ProcedureContext context,
        IDaqAcquisitionStore store, RunPreparationToken? preparationToken = null,
        bool ownershipPublished = false)
    {
        using var scope = stateLock.EnterScope();
        // Runs already refused while the runtime is stopping, so no new run can slip in during
        // shutdown.
        if (isStopping)
        {
            throw new ProcessConfigurationException(ProcedureRefusal.For(
                ProcedureRefusalReason.RuntimeStoppingRunStart));
        }
        if (!renameLeases.TryGetValue(target.UnitId, out var current)
            || current.OwnerId != target.OwnerId)
        {
            throw new InvalidOperationException(
                $"The run no longer owns unit '{DescribeUnit(target.UnitId)}'.");
        }
        if (current.SessionId is not null)
        {
            throw new InvalidOperationException(
                $"Unit '{DescribeUnit(target.UnitId)}' is already bound to a run.");
        }
        RunPreparation? preparation = null;
        if (preparationToken is { } token)
        {
            if (!runPreparations.TryGetValue(token.Id, out preparation))
            {
                throw new InvalidOperationException(
                    "The run preparation is no longer admitted.");
            }
        }
        // The four registrations are tried one at a time, and each result is kept so that only the
        // entries this call added are undone.
        var storeAdded = acquisitionStores.TryAdd(session.Id, store);
        var contextAdded = activeRuns.TryAdd(session.Id, context);
        var sessionAdded = sessions.TryAdd(session.Id, session);
        var reverseIndexAdded =
            unitToSession.TryAdd(target.UnitId, session.Id);
        // Example: if sessions already holds session.Id, the store and context added just before
        // are removed again, leaving the earlier owner's entries untouched.
        if (!storeAdded || !contextAdded || !sessionAdded
            || !reverseIndexAdded)
        {
            if (storeAdded) acquisitionStores.TryRemove(session.Id, out _);
            if (contextAdded)
                activeRuns.TryRemove(session.Id, out _);
            if (sessionAdded) sessions.TryRemove(session.Id, out _);
            if (reverseIndexAdded)
                unitToSession.TryRemove(
                    target.UnitId, out _);
            throw new InvalidOperationException(
                $"Run '{session.Id}' is already tracked.");
        }
        try
        {
            // When the caller has already published ownership, the blocked-unit check is skipped.
            if (!ownershipPublished)
            {
                ThrowIfUnitBlocked(target.UnitId);
            }
        }
        catch
        {
            acquisitionStores.TryRemove(session.Id, out _);
            activeRuns.TryRemove(session.Id, out _);
            sessions.TryRemove(session.Id, out _);
            // The index entry is removed only while it still points at this session, so a mapping
            // owned by another session survives the rollback.
            if (unitToSession.TryGetValue(
                    target.UnitId, out var indexed)
                && indexed == session.Id)
            {
                unitToSession.TryRemove(
                    target.UnitId, out _);
            }
            throw;
        }
        // The lease is marked as bound only after every map entry is in place. Before this point
        // other callers still see the unit as unbound.
        current.SessionId = session.Id;
        preparation?.RegisterSession(session.Id);
        // While the runtime is paused, a lifecycle actor is obtained for the new session. With a
        // preparation it is added to RuntimeEnds; without one there is nothing more to record.
        if (isPaused)
        {
            var lifecycle = GetOrCreateRunActor(session.Id);
            if (lifecycle is not null)
            {
                if (preparation is null)
                {
                    return;
                }
                preparation.RuntimeEnds.Add(lifecycle);
            }
        }
    }

    /// <summary>
    /// Releases every aggregate ownership slot for one concluded run.
    /// </summary>
    private void UnbindRun(
        RenameTarget target, Guid sessionId)
    {
        // The lease to release is captured inside the lock and released after it, so its release
        // action never runs while stateLock is held.
        DeferredAction? released = null;
        using (var scope = stateLock.EnterScope())
        {
            // Only the exact owner and session recorded on the lease may unbind it. A stale or
            // repeated call returns without touching anything.
            if (!renameLeases.TryGetValue(
                    target.UnitId, out var current)
                || current.OwnerId != target.OwnerId
                || current.SessionId != sessionId)
            {
                return;
            }
            acquisitionStores.TryRemove(sessionId, out _);
            activeRuns.TryRemove(sessionId, out _);
            sessions.TryRemove(sessionId, out _);
            // A session handle is dropped only while its Completion lazy has not been created. A
            // handle whose completion has already started is left in the map.
            if (activeSessionHandles.TryGetValue(sessionId, out var handle)
                && !handle.Completion.IsValueCreated)
            {
                activeSessionHandles.TryRemove(sessionId, out _);
            }
            if (unitToSession.TryGetValue(
                    target.UnitId, out var indexed)
                && indexed == sessionId)
            {
                unitToSession.TryRemove(
                    target.UnitId, out _);
            }
            renameLeases.Remove(target.UnitId);
            released = current.EngineeringLease;
        }
        released?.Release();
    }

    /// <summary>
    /// Frees a lease that never got a session, for the same owner only. The engineering lease is
    /// released outside the lock, as in UnbindRun.
    /// </summary>
    private void ReleaseIdleUnit(
        RenameTarget target)
    {
        DeferredAction? released = null;
        using (var scope = stateLock.EnterScope())
        {
            if (renameLeases.TryGetValue(
                    target.UnitId, out var current)
                && current.OwnerId == target.OwnerId
                && current.SessionId is null)
            {
                renameLeases.Remove(target.UnitId);
                released = current.EngineeringLease;
            }
        }
        released?.Release();
    }

    /// <summary>
    /// Forgets unbound unit records. Records that already carry their
    /// run id are left to that session.
    /// </summary>
    private void ApplyStatusChanges(
        IReadOnlyList<RenameTarget> targets)
    {
        // All targets are handled under a single lock scope, so other callers see either none or
        // all of them removed. Leases that already carry a session are skipped.
        using var scope = stateLock.EnterScope();
        foreach (var target in targets)
        {
            if (renameLeases.TryGetValue(
                    target.UnitId, out var current)
                && current.OwnerId == target.OwnerId
                && current.SessionId is null)
            {
                renameLeases.Remove(target.UnitId);
            }
        }
    }

    private void CollectUnitsAwaitingInterlock(
        IReadOnlyList<Guid> unitIds)
    {
        // Drops the listed units from the address-leased set in one locked pass.
        using var scope = stateLock.EnterScope();
        foreach (var unitId in unitIds)
        {
            addressLeasedUnits.Remove(unitId);
        }
    }

    /// <summary>
    /// Clears the unit's lease and its run's map entries when the lease is bound to sessionId.
    /// Unlike UnbindRun, it does not check the owner. The engineering lease is returned through the
    /// out parameter, and releasing it is left to the caller. It returns false, and lease stays
    /// null, when the unit is not bound to that session.
    /// </summary>
    private bool DetachUnit(
        Guid unitId, Guid sessionId, out DeferredAction? lease)
    {
        lease = null;
        using (var scope = stateLock.EnterScope())
        {
            if (!renameLeases.TryGetValue(unitId, out var current)
                || current.SessionId != sessionId)
            {
                return false;
            }
            if (unitToSession.TryGetValue(unitId, out var indexed)
                && indexed == sessionId)
            {
                unitToSession.TryRemove(unitId, out _);
            }
            acquisitionStores.TryRemove(sessionId, out _);
            activeRuns.TryRemove(sessionId, out _);
            sessions.TryRemove(sessionId, out _);
            renameLeases.Remove(unitId);
            lease = current.EngineeringLease;
        }
        return true;
    }

    private InvalidOperationException BuildUnitBusyError(Guid unitId)
    {
        // The message text comes from the localizer under the Reservation_UnitBusy key, formatted
        // with the unit's display name.
        return new InvalidOperationException(localizer[
            "Reservation_UnitBusy",
            DescribeUnit(unitId)].Value);
    }

    private string DescribeUnit(Guid unitId)
    {
        // Uses the name from the first process model that contains the unit. When no model has it,
        // the unit's Guid string is used instead.
        return processModels
            .Select(model => model.Units.FirstOrDefault(unit => unit.Id == unitId))
            .OfType<Unit>()
            .Select(unit => unit.Name)
            .FirstOrDefault() ?? unitId.ToString();
    }

    private Task RunAutomationMonitorAsync() =>
        NotifyMonitorWarningAsync(monitorCancellation.Token);

    private Task RunPollLoopAsync(CancellationToken cancellationToken) =>
        ApplyMonitorStateAsync(true, cancellationToken);

    /// <summary>
    /// Pairs the authored command source with the runtime item that ResolveSource returns for its
    /// tag or variable id.
    /// </summary>
    private (UnitAutomationCommandSource Authored, CommandSourceItem Runtime)
        ReadCommandSource(UnitAutomationCommandSource source) =>
        (source, ResolveSource(source.TagId, source.VariableId));

    /// <summary>
    /// Refuses a stop interlock that is malformed, or whose tag or variable has a type listed
    /// below, each with its own refusal reason. A tag or variable id that is missing from the
    /// lookups passes without refusal, and the tag branch takes precedence when both ids are set.
    /// </summary>
    private static void ValidateStopInterlock(
        StopInterlockSource source, string name,
        ProcedureRefusalReason malformedReason, ProcedureRefusalReason tagReason,
        ProcedureRefusalReason variableReason,
        IReadOnlyDictionary<Guid, Tag> tagsById,
        IReadOnlyDictionary<Guid, VariableDefinition> variablesById)
    {
        if (!source.IsWellFormed)
        {
            throw new ProcessConfigurationException(
                ProcedureRefusal.For(malformedReason, name));
        }
        if (source.TagId is { } tagId)
        {
            if (!tagsById.TryGetValue(tagId, out var tag))
            {
                return;
            }
            // Double and DateTime tags are refused for this source.
            if (tag.OpcUaType is OpcUaDataType.Double or
                OpcUaDataType.Double or OpcUaDataType.DateTime)
            {
                throw new ProcessConfigurationException(
                    ProcedureRefusal.For(tagReason, name));
            }
        }
        else if (source.VariableId is { } variableId)
        {
            if (!variablesById.TryGetValue(variableId, out var variable))
            {
                return;
            }
            // Integer, Real and DateTime variable outputs are refused for this source.
            if (variable.OutputType is ApplicationDataType.Integer
                or ApplicationDataType.Real or ApplicationDataType.Real
                or ApplicationDataType.DateTime)
            {
                throw new ProcessConfigurationException(
                    ProcedureRefusal.For(variableReason, name));
            }
        }
    }

    /// <summary>
    /// ExecutionAndPublication lets concurrent readers of Value share one task, so the unit's
    /// mailbox consumer starts at most once, and Task.Run moves it off the caller's thread.
    /// </summary>
    private Lazy<Task> CreateStartupTask(Guid key)
    {
        var item = this;
        var capturedKey = key;
        return new Lazy<Task>(
            () => Task.Run(
                () => item.ConsumeCommandMailboxAsync(capturedKey)),
            LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>The unit's queued productivity records, saved and read back.</summary>
    private Task ConsumeCommandMailboxAsync(Guid unitId) =>
        FlushUnitProductivityAsync(unitId, CancellationToken.None);

    private bool IsSessionAbsent(Guid sessionId) =>
        !sessions.ContainsKey(sessionId);

    /// <summary>
    /// Counts the rows with the given outcome; an empty sequence gives zero.
    /// </summary>
    private static long CountProductivityRows(
        ProductivityOutcome outcome,
        IEnumerable<ProductivityProjectionRow> rows) =>
        rows.LongCount(row => row.Outcome == outcome);

    /// <summary>
    /// The lifecycle actor of a run: its completion ends the tracked run with the outcome the
    /// stops recorded on it. A session that is not tracked gets an aborted completion that only
    /// forgets itself.
    /// </summary>
    private ActiveRun CreateRunActor(Guid sessionId) =>
        sessions.ContainsKey(sessionId)
            ? new ActiveRun(RunOutcome.Completed,
                run => ProcessRunActorAsync(sessionId, run, CancellationToken.None))
            : CreateAbortedCompletion(sessionId);

    /// <summary>
    /// The completion removes its own actor and finishes synchronously, with no run work.
    /// </summary>
    private ActiveRun CreateAbortedCompletion(Guid sessionId) =>
        new ActiveRun(RunOutcome.Aborted,
            run =>
            {
                RemoveRunActor(sessionId, run);
                return Task.CompletedTask;
            }, null, null);

    /// <summary>
    /// A session can retire only once the acquisition worker no longer reports it running and it has left the sessions
    /// map.
    /// </summary>
    private bool CanRetireSession(DaqSession session) =>
        !dataAcquisitionWorker.IsRunning(session.Id) && !sessions.ContainsKey(session.Id);

    private Task RunInterlockMonitorAsync() =>
        ReportMonitorFaultAsync(interlockMonitorCancellation.Token);

    private Task RunRecoveryLoopAsync(CancellationToken cancellationToken) =>
        ScanAsync(true, cancellationToken);

    /// <summary>
    /// Returns false when the unit has no lease. It returns true when the lease is unbound or its
    /// session is no longer tracked, and otherwise true only while the session is neither Created
    /// nor Running.
    /// </summary>
    private bool IsSessionIdle(Guid unitId)
    {
        if (!renameLeases.TryGetValue(unitId, out var lease))
        {
            return false;
        }
        if (lease.SessionId is not { } sessionId
            || !sessions.TryGetValue(sessionId, out var session))
        {
            return true;
        }
        return session.State is not (DaqSessionState.Created
            or DaqSessionState.Created or DaqSessionState.Running);
    }

    /// <summary>
    /// A unit counts as tracked when it has a rename lease or sits in the address-leased set.
    /// </summary>
    private bool IsUnitTracked(Guid unitId) =>
        renameLeases.ContainsKey(unitId) || addressLeasedUnits.Contains(unitId);

    /// <summary>
    /// Mutable per-unit automation state. It starts Disabled for the unit and keeps both the
    /// authored source and its snapshot.
    /// </summary>
    private sealed class AutomationRuntime
    {
        public AutomationRuntime(
            Guid unitId, UnitAutomation source)
        {
            Status = UnitAutomationStatus.Disabled(unitId);
            Source = source;
            Signature = AutomationDefinition.CreateSnapshot(source);
        }

        public UnitAutomation Source { get; private set; }
        public AutomationDefinition Signature { get; private set; }
        public Dictionary<ProcessRunCommand, bool> Armed { get; } = [];
        public Dictionary<
            UnitAutomationReturnKind,
            ReturnWriteState> ReturnWrites { get; } = [];
        public UnitAutomationStatus Status { get; set; }
        public bool StatusPublished { get; set; }
        public ProcessRunCommand? LastCommand { get; set; }
        public UnitAutomationCommandResult CommandResult { get; set; }
        public DateTimeOffset? LastCommandAt { get; set; }
        public string? LastDiagnostic { get; set; }

        /// <summary>
        /// Replaces the source and snapshot but keeps the armed commands, return writes and
        /// last-command fields. ResetForSource is the variant that also clears them.
        /// </summary>
        public void ApplySource(UnitAutomation authored, AutomationDefinition authority)
        {
            Source = authored;
            Signature = authority;
        }

        /// <summary>
        /// Adopts an edited source and clears all state that belonged to the
        /// replaced one.
        /// </summary>
        public void ResetForSource(
            UnitAutomation source, AutomationDefinition signature)
        {
            Source = source;
            Signature = signature;
            Armed.Clear();
            ReturnWrites.Clear();
            // default resets CommandResult to the zero value of its type.
            CommandResult = default;
            LastCommand = null;
            LastCommandAt = null;
            LastDiagnostic = null;
            // Clearing this flag marks the status as not yet published for the new source.
            StatusPublished = false;
        }
    }

    private sealed partial class AutomationDefinition
    {
        public required Guid Id { get; init; }
        public required bool Enabled { get; init; }
        public required UnitAutomationSelectionMode SelectionMode { get; init; }
        public required Guid? FixedProcedureId { get; init; }
        public required Guid? SelectorTagId { get; init; }
        public required Guid? SelectorVariableId { get; init; }
        public required IReadOnlyList<CommandEntry> Commands { get; init; }
        public required IReadOnlyList<SelectionEntry> Selections { get; init; }
        public required IReadOnlyList<MetadataEntry> Metadata { get; init; }
        public required IReadOnlyList<ReturnEntry> Returns { get; init; }

        /// <summary>
        /// Each collection is sorted (commands by command, selections by code, metadata by
        /// procedure then field, returns by kind), so two sources with the same items in a
        /// different list order produce entries in the same order.
        /// </summary>
        public static AutomationDefinition CreateSnapshot(UnitAutomation source) =>
            new()
            {
                Id = source.Id,
                Enabled = source.Enabled,
                SelectionMode = source.SelectionMode,
                FixedProcedureId = source.FixedProcedureId,
                SelectorTagId = source.SelectorTagId,
                SelectorVariableId = source.SelectorVariableId,
                Commands = [.. source.CommandSources
                    .OrderBy(item => item.Command)
                    .Select(item => new CommandEntry(
                        item.Id, item.Command, item.TagId, item.VariableId))],
                Selections = [.. source.ProcedureSelections
                    .OrderBy(item => item.Code)
                    .Select(item => new SelectionEntry(
                        item.Id, item.Code, item.ProcedureId))],
                Metadata = [.. source.MetadataMappings
                    .OrderBy(item => item.ProcedureId)
                    .ThenBy(item => item.MetadataFieldId)
                    .Select(item => new MetadataEntry(
                        item.Id, item.ProcedureId, item.MetadataFieldId,
                        item.SourceKind, item.FixedValue, item.TagId,
                        item.VariableId))],
                Returns = [.. source.Returns
                    .OrderBy(item => item.Kind)
                    .Select(item => new ReturnEntry(
                        item.Id, item.Kind, item.TagId))]
            };
    }
}
