/*
 * Keeps a per-unit staging of which procedure to run and which metadata values to send, and
 * carries out Start, Hold, Resume, Stop, Abort and comment commands for those units through the
 * process service. Staging edits are serialized behind one semaphore inside an async-local staging
 * scope. Edits that find the semaphore busy are queued and later applied in order by a background
 * drain. Each write ends by publishing an immutable snapshot that readers outside a scope use
 * without locking. A Start captures the staging, then revalidates it by revision before the run is
 * started, so the run gets exactly what was armed.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Services.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Process;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Microsoft.Extensions.Localization;

namespace Admission;

/// <summary>
/// Stages procedures per unit and runs the procedure commands for process units.
/// </summary>
internal sealed class ProcessRunConsole : IProcessRunConsole
{
    /// <summary>The procedure, model and run service the console drives.</summary>
    private readonly IProcessService _procedures;

    /// <summary>The station-mutation gate the pages serialize behind; may be null.</summary>
    private readonly ConfigurationMutationGate? _configurationMutations;

    // The run staging per unit, guarded by _stagingGate.
    private readonly Lock _stagingGate = new();
    /// <summary>
    /// Live, mutable staging per unit; only touched under _stagingGate, and entries are created
    /// lazily by Staging().
    /// </summary>
    private readonly Dictionary<Guid, StagedUnitState> _staged = [];

    /// <summary>Serializes staging writes and the snapshot publish that ends them.</summary>
    private readonly SemaphoreSlim _serialWrite = new(1, 1);
    /// <summary>
    /// Writes that could not take _serialWrite at once; they are applied in FIFO order by
    /// DrainDeferredWrites, always while _serialWrite is held.
    /// </summary>
    private readonly ConcurrentQueue<Action> _deferredWrites = new();
    /// <summary>
    /// 1 while a drain task is scheduled or running, so ScheduleDrain starts at most one drain at a
    /// time.
    /// </summary>
    private int _drainRequested;
    /// <summary>
    /// 1 after a drain has failed, so the failure warning is logged once and a recovery message is
    /// logged when a later drain succeeds.
    /// </summary>
    private int _drainFaulted;

    // Read without holding _stagingGate outside a staging scope, so single-field refreshes do
    // not contend on the mutable staging lock.
    private volatile IReadOnlyDictionary<Guid, StagedView> _stagedSnapshot =
        ReadOnlyDictionary<Guid, StagedView>.Empty;

    /// <summary>Shared vocabulary for refusal copy; without it batch refusals fall back to the exception message.</summary>
    private readonly IStringLocalizer<SharedStrings>? _vocabulary;

    /// <summary>
    /// 1 while OnStationChanged is subscribed to the gate's Changed event; the interlocked swaps
    /// keep it to a single subscription and a single unsubscribe.
    /// </summary>
    private int _stationHooked;

    /// <summary>Localized refusal copy for run and per-unit procedure actions.</summary>
    private readonly IStringLocalizer<ProcessStrings> _text;

    /// <summary>
    /// Static, so it is shared by every console instance; IsStagingThread therefore also checks the
    /// scope's owner.
    /// </summary>
    private static readonly AsyncLocal<StagingScope?> CurrentScope = new();

    public ProcessRunConsole(
        IProcessService procedures,
        IStringLocalizer<ProcessStrings> text,
        ConfigurationMutationGate? configurationMutations = null,
        IStringLocalizer<SharedStrings>? vocabulary = null)
    {
        // Only the localizer is checked here; the gate and shared vocabulary are optional and each
        // null case has its own fallback further down.
        ArgumentNullException.ThrowIfNull(text);

        _procedures = procedures;
        _text = text;

        _configurationMutations = configurationMutations;
        _vocabulary = vocabulary;
    }

    /// <inheritdoc />
    public event EventHandler<Guid>? StagedChanged;

    /// <inheritdoc />
    public ProcessRunStaging Staged(Guid unitId)
    {
        // The procedure name is looked up in the cached models at call time, so it is null when
        // the staged procedure is no longer in any model.
        StagedView staged = ReadStaged(unitId);

        return new(
            staged.ProcedureId,
            staged.ProcedureId is { } procedureId
                ? FindProcedure(procedureId)?.Name
                : null,
            staged.Fields);
    }

    /// <summary>
    /// Outside a staging scope this reads the published snapshot, which can lag a write in
    /// progress; inside a scope it reads the live state under the lock, so code running in a
    /// staging mutation sees its own writes.
    /// </summary>
    private StagedView ReadStaged(Guid unitId)
    {
        if (!IsStagingThread)
        {
            return _stagedSnapshot.TryGetValue(unitId, out StagedView? staged)
                ? staged
                : StagedView.Empty;
        }

        lock (_stagingGate)
        {
            return _staged.TryGetValue(unitId, out StagedUnitState? staging)
                ? Snapshot(staging)
                : StagedView.Empty;
        }
    }

    /// <summary>
    /// Copies the field dictionary so a returned view does not change when the live staging is
    /// edited later.
    /// </summary>
    private static StagedView Snapshot(StagedUnitState staging) => new(
        staging.ProcedureId,
        new Dictionary<string, string>(staging.Fields, StringComparer.Ordinal)
            .AsReadOnly());

    /// <summary>
    /// Rebuilds the whole snapshot from every staged unit each time, so its cost grows with units
    /// times fields.
    /// </summary>
    private void PublishSnapshot()
    {
        Dictionary<Guid, StagedView> snapshot;

        lock (_stagingGate)
        {
            snapshot = new Dictionary<Guid, StagedView>(_staged.Count);

            foreach ((Guid id, StagedUnitState staging) in _staged)
            {
                snapshot[id] = Snapshot(staging);
            }
        }

        // Swap outside the gate so dashboards see the same values the gate would return.
        _stagedSnapshot = snapshot;
    }

    /// <inheritdoc />
    public async Task StageProcedureAsync(
        Guid unitId,
        Guid? procedureId,
        CancellationToken cancellationToken = default)
    {
        // The alias pin is applied before, and outside, the serialized staging write; if it
        // throws, the staged procedure is left unchanged. A null procedure id clears the staging
        // and needs no pin.
        if (procedureId is { } pinnedProcedureId)
        {
            await PinAliasSetForUnitAsync(unitId, pinnedProcedureId, cancellationToken);
        }

        // Goes through the gate (when wired) and then the write semaphore and staging scope, so
        // the change is published when the scope ends.
        await RunStagingMutationAsync(() =>
        {
            SetStagedProcedure(unitId, procedureId);

            return Task.CompletedTask;
        }, cancellationToken);
    }

    /// <summary>Applies the procedure's pinned alias set to the unit when its bindings differ.</summary>
    private async Task PinAliasSetForUnitAsync(
        Guid unitId,
        Guid procedureId,
        CancellationToken cancellationToken)
    {
        // Only RequiresApply triggers a persist; None and Applied leave the unit's bindings as
        // they are.
        if (GetAliasPinState(unitId, procedureId) is AliasPinState.RequiresApply)
        {
            try
            {
                await _procedures.ApplyPinnedAliasSetAsync(unitId, procedureId, cancellationToken);
            }
            catch (EngineeringLockedException)
            {
                // The service's lock exception is replaced with a localized message of the same
                // type, so callers can still catch it by type.
                throw new EngineeringLockedException(_text["Console_AliasSetPinnedWhileRunning"]);
            }
        }
    }

    /// <summary>Stages the procedure on the unit and announces the change when it differs.</summary>
    private void SetStagedProcedure(Guid unitId, Guid? procedureId)
    {
        bool changed;

        lock (_stagingGate)
        {
            // Creates the unit's staging on first use; Staging() must be called under
            // _stagingGate, as it is here.
            StagedUnitState staging = Staging(unitId);
            changed = staging.ProcedureId != procedureId;

            if (changed)
            {
                staging.ProcedureId = procedureId;
                // checked makes an overflow throw instead of wrapping, so a revision value never
                // repeats and stale snapshots cannot match by accident.
                staging.StagingRevision = checked(staging.StagingRevision + 1);
            }
        }

        if (!changed)
        {
            return;
        }

        // Publish comes before the event and both happen outside _stagingGate, so handlers do not
        // run under the lock. Field edits do not raise StagedChanged; only a procedure change
        // does.
        PublishSnapshot();
        StagedChanged?.Invoke(this, unitId);
    }

    /// <summary>Result of comparing a unit's bindings to its procedure's pinned alias set.</summary>
    private enum AliasPinState
    {
        /// <summary>No pinned alias set applies.</summary>
        None,

        /// <summary>The unit's bindings already match the pinned set.</summary>
        Applied,

        /// <summary>A new pin must be persisted before the staged procedure can run.</summary>
        RequiresApply,
    }

    /// <summary>Classifies whether the runtime needs an explicit pin change for this unit.</summary>
    private AliasPinState GetAliasPinState(Guid unitId, Guid procedureId)
    {
        // The first model that holds the unit and also the procedure with an existing pinned alias
        // set decides; models missing any of the three are skipped, and None means no model
        // qualified.
        foreach (ProcessModel model in _procedures.GetCachedModels())
        {
            Unit? unit = model.FindUnit(unitId);

            if (unit is null)
            {
                continue;
            }

            Procedure? procedure = model.FindProcedure(procedureId);
            if (procedure?.AliasSetId is not { } pinnedAliasSetId)
            {
                continue;
            }

            AliasSet? pinnedAliasSet = model.FindAliasSet(pinnedAliasSetId);
            if (pinnedAliasSet is null)
            {
                continue;
            }

            return IsUnitAlgorithmAligned(unit, pinnedAliasSet)
                ? AliasPinState.Applied
                : AliasPinState.RequiresApply;
        }

        return AliasPinState.None;
    }

    private static bool IsUnitAlgorithmAligned(Unit unit, AliasSet pinnedAliasSet)
    {
        // ToDictionary throws if the pinned set lists the same channel twice.
        Dictionary<Guid, AliasSetEntry> byChannelId = pinnedAliasSet.Entries.ToDictionary(entry => entry.ChannelId);

        // First direction: each pinned entry must have a binding on its channel with exactly the
        // same alias, compared ordinally and case-sensitively.
        foreach (AliasSetEntry required in byChannelId.Values)
        {
            ChannelBinding? binding = unit.Bindings.FirstOrDefault(candidate => candidate.ChannelId == required.ChannelId);

            if (binding is null || !string.Equals(binding.Alias, required.Alias, StringComparison.Ordinal))
            {
                return false;
            }
        }

        // Second direction: a non-empty binding on a channel the pinned set does not list also
        // breaks alignment. For pinned {A:"T1"}, bindings A:"T1", B:"" are aligned, but A:"T1",
        // B:"P" are not.
        foreach (ChannelBinding binding in unit.Bindings)
        {
            // Ignore unused bindings (where alias is empty), but refuse if the pinned set does not cover a not-empty alias.
            if (!byChannelId.ContainsKey(binding.ChannelId) && !string.IsNullOrEmpty(binding.Alias))
            {
                return false;
            }
        }

        return true;
    }

    /// <inheritdoc />
    public void SetStagedField(Guid unitId, string fieldName, string value)
        => ExecuteStagingMutation(() => WriteOrQueue(() =>
        {
            // The revision only moves when the value actually changes, so setting the same value
            // twice does not invalidate a captured Start snapshot.
            lock (_stagingGate)
            {
                StagedUnitState staging = Staging(unitId);

                if (!staging.Fields.TryGetValue(fieldName, out string? current)
                    || !string.Equals(current, value, StringComparison.Ordinal))
                {
                    staging.Fields[fieldName] = value;
                    staging.StagingRevision = checked(staging.StagingRevision + 1);
                }
            }
        }));

    /// <inheritdoc />
    public void RemoveStagedField(Guid unitId, string fieldName)
        => ExecuteStagingMutation(() => WriteOrQueue(() =>
        {
            lock (_stagingGate)
            {
                // Removing from a unit that was never staged, or a field that is not there,
                // changes nothing and keeps the revision.
                if (_staged.TryGetValue(unitId, out StagedUnitState? staging)
                    && staging.Fields.Remove(fieldName))
                {
                    staging.StagingRevision = checked(staging.StagingRevision + 1);
                }
            }
        }));

    /// <summary>Runs the action through the station mutation gate when one is wired.</summary>
    private void ExecuteStagingMutation(Action action)
    {
        // Without a gate the action runs right away on the caller's thread; with one, the gate
        // decides how the action is run.
        if (_configurationMutations is null)
        {
            action();
            return;
        }

        _configurationMutations.RunStationMutation(action);
    }

    /// <summary>Runs the body as a serialized staging write, behind the mutation gate when one is wired.</summary>
    private async Task RunStagingMutationAsync(Func<Task> body, CancellationToken cancellationToken)
    {
        // Both paths end in the generic overload, so all staging writes share one semaphore; when
        // a gate is wired, it wraps the semaphore, so the gate is entered first.
        async Task RunSerializedAsync()
            => await RunStagingMutationAsync<bool>(
                async () =>
                {
                    await body();

                    return true;
                },
                cancellationToken);

        if (_configurationMutations is null)
        {
            await RunSerializedAsync();
            return;
        }

        await _configurationMutations.RunGatedOperationAsync(RunSerializedAsync, cancellationToken);
    }

    /// <summary>
    /// Serializes a staging write behind the write semaphore inside a staging scope, applies queued
    /// writes first, and publishes the snapshot when it ends.
    /// </summary>
    public async Task<T> RunStagingMutationAsync<T>(
        Func<Task<T>> body,
        CancellationToken cancellationToken)
    {
        // Waits asynchronously for the single write slot; ConfigureAwait(false) lets the rest
        // continue on any thread, which the async-local scope tolerates.
        await _serialWrite.WaitAsync(cancellationToken).ConfigureAwait(false);

        // The previous scope is restored in the finally, so the ambient value the caller saw comes
        // back after the body ends.
        StagingScope? previousScope = CurrentScope.Value;
        StagingScope scope = new(this);
        CurrentScope.Value = scope;

        try
        {
            // Queued writes are applied before the body, so they keep their place ahead of the
            // body's own changes.
            DrainDeferredWrites();

            // The same logical task can continue off the caller thread, so the reentrancy claim must
            // be the ambient scope, never a ManagedThreadId.
            T result = await body().ConfigureAwait(false);

            return result;
        }
        finally
        {
            // Marking the scope inactive also affects any task that captured this same scope
            // object through the async-local flow, so such a task no longer counts as inside the
            // scope.
            scope.Active = false;
            CurrentScope.Value = previousScope;

            // Publishing happens before the release, so the next writer starts after this write's
            // snapshot is visible.
            PublishSnapshot();
            _serialWrite.Release();
        }
    }

    /// <summary>Whether the current logical flow runs inside this console's staging scope.</summary>
    private bool IsStagingThread
        => CurrentScope.Value is { Active: true } scope && ReferenceEquals(scope.Owner, this);

    /// <summary>
    /// Applies a staging write now when it can do so without blocking; otherwise it queues the
    /// write so the caller never waits for the semaphore.
    /// </summary>
    private void WriteOrQueue(Action action)
    {
        // Inside a scope the semaphore is already held by this flow, so the write runs directly
        // after any queued writes; the scope's own finally publishes the snapshot.
        if (IsStagingThread)
        {
            DrainDeferredWrites();
            action();
            return;
        }

        // A non-empty queue forces queuing even when the semaphore is free, so a new write cannot
        // overtake older queued ones; Wait(0) only tries and never blocks.
        if (_deferredWrites.IsEmpty && _serialWrite.Wait(0))
        {
            try
            {
                DrainDeferredWrites();
                action();
            }
            finally
            {
                PublishSnapshot();
                _serialWrite.Release();
            }
        }
        else
        {
            // Queued writes take effect only when a later drain or staging write applies them, so
            // readers see the old value until then.
            _deferredWrites.Enqueue(action);
            ScheduleDrain();
        }
    }

    private void DrainDeferredWrites()
    {
        // Every drain runs while holding _serialWrite, so the head stays put until it is applied
        // and is removed only once it succeeds.
        while (_deferredWrites.TryPeek(out Action? action))
        {
            // If the action throws, the exception propagates and the head remains queued, so the
            // next drain retries it first.
            action();
            _deferredWrites.TryDequeue(out _);
        }
    }

    private void ScheduleDrain()
    {
        // Only the caller that moves the flag from 0 to 1 starts a drain; later callers rely on
        // that drain, which rechecks the queue before it ends.
        if (Interlocked.CompareExchange(ref _drainRequested, 1, 0) != 0)
        {
            return;
        }

        // Fire-and-forget: the continuation runs only when the drain task itself faults, and only
        // logs it; the writes remain queued.
        _ = Task.Run(DrainAsync)
            .ContinueWith(
                t => AppLog.For(LogSource.App).Error(
                    t.Exception!,
                    "The staged writes could not be drained; they stay queued."),
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled
                    | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
    }

    /// <summary>Queues a staging write and schedules the drain that applies it.</summary>
    internal void EnqueueMutation(Action action)
    {
        // Always defers, even inside a staging scope, so the action runs later under the write
        // semaphore through the drain.
        _deferredWrites.Enqueue(action);
        ScheduleDrain();
    }

    /// <summary>
    /// Drains the queue with empty staging writes; each one applies the queued writes inside
    /// RunStagingMutationAsync and publishes the result.
    /// </summary>
    private async Task DrainAsync()
    {
        bool faulted = false;

        try
        {
            while (!_deferredWrites.IsEmpty)
            {
                // The body does nothing: the draining is done by RunStagingMutationAsync before it
                // runs the body.
                await RunStagingMutationAsync<bool>(() => Task.FromResult(true), CancellationToken.None)
                    .ConfigureAwait(false);
            }

            // Logs recovery only when an earlier drain had failed, then clears that mark.
            if (Interlocked.Exchange(ref _drainFaulted, 0) == 1)
            {
                AppLog.For(LogSource.App).Information(
                    "The staged writes waiting for the station were applied.");
            }
        }
        catch (Exception ex)
        {
            faulted = true;

            // Logs only the first failure of a streak; later failures leave the flag at 1 and stay
            // quiet.
            if (Interlocked.Exchange(ref _drainFaulted, 1) == 0)
            {
                AppLog.For(LogSource.App).Warning(
                    ex,
                    "A staged write could not be applied yet; it stays queued until the station takes mutations again.");
            }
        }
        finally
        {
            // The flag is cleared before the queue is checked again, so a write enqueued meanwhile
            // either schedules its own drain or is picked up by the recheck below.
            Volatile.Write(ref _drainRequested, 0);

            if (!_deferredWrites.IsEmpty)
            {
                // After a failure the drain is not retried at once; it waits for the gate to
                // report a change, so a failing head is not retried in a tight loop.
                if (faulted)
                {
                    EnsureDrainWhenReadOnlyClears();
                }
                else
                {
                    ScheduleDrain();
                }
            }
        }
    }

    /// <summary>
    /// Without a gate nothing re-triggers the drain here; the queued writes wait for the next
    /// ScheduleDrain from a later write.
    /// </summary>
    private void EnsureDrainWhenReadOnlyClears()
    {
        if (_configurationMutations is null)
        {
            return;
        }

        if (Interlocked.CompareExchange(ref _stationHooked, 1, 0) != 0)
        {
            return;
        }

        _configurationMutations.Changed += OnStationChanged;

        // Calls the handler once immediately, because the gate may already accept mutations and
        // then no Changed event would follow.
        OnStationChanged(this, EventArgs.Empty);
    }

    private void OnStationChanged(object? sender, EventArgs e)
    {
        // While the station is read-only the subscription stays in place and the queue keeps
        // waiting.
        if (_configurationMutations is null || _configurationMutations.IsReadOnly)
        {
            return;
        }

        // The exchange lets only one caller unsubscribe and schedule, even if several Changed
        // events arrive at once.
        if (Interlocked.Exchange(ref _stationHooked, 0) == 0)
        {
            return;
        }

        _configurationMutations.Changed -= OnStationChanged;

        if (!_deferredWrites.IsEmpty)
        {
            ScheduleDrain();
        }
    }

    /// <inheritdoc />
    public bool CanExecute(Guid unitId, ProcessRunCommand command)
        => RefusalReason(unitId, command) is null;

    /// <inheritdoc />
    public string? RefusalReason(Guid unitId, ProcessRunCommand command)
    {
        // A gate block overrides every command, so it is returned before the unit's own state is
        // looked at.
        if (_configurationMutations?.MutationBlockReason is { } engineeringBlock)
        {
            return engineeringBlock;
        }

        // Looked up once and shared by all non-Start branches; null means the unit has no session.
        DaqSession? active = _procedures.FindActiveSession(unitId);

        // Hold needs a running session whose procedure is temporal; Resume needs a held session
        // and no unit block; Stop and Abort only need an active session; an unknown command is
        // returned as localized text carrying its value.
        return command switch
        {
            ProcessRunCommand.Start => StartRefusalReason(unitId),

            ProcessRunCommand.Hold => active is not { IsRunning: true }
                ? _text["Console_NoRunningRunToHold"]
                : SupportsHold(active)
                    ? null
                    : _text["Console_NoProfileClock"],

            ProcessRunCommand.Resume => active is not { State: DaqSessionState.Held }
                ? _text["Console_NoRunOnHold"]
                : _procedures.GetUnitExecutionBlockReason(unitId),

            ProcessRunCommand.Stop => active is { IsActive: true }
                ? null
                : _text["Console_NoRunToStop"],

            ProcessRunCommand.Abort => active is { IsActive: true }
                ? null
                : _text["Console_NoActiveRunToAbort"],

            _ => _text["Console_UnknownCommand", command],
        };
    }

    /// <summary>
    /// Preflight for Start on one unit: already running, then the runtime block, then the unit's
    /// own block, then the staged procedure and its alias pin.
    /// </summary>
    private string? StartRefusalReason(Guid unitId)
    {
        // Checks run from the most general cause to the staging itself, and the first hit is the
        // reason shown.
        if (_procedures.IsUnitBusy(unitId))
        {
            return _text["Console_UnitAlreadyRunning"];
        }

        if (_procedures.GetRuntimeOperationBlockReason() is { } currentOperationBlock)
        {
            return currentOperationBlock;
        }

        if (_procedures.GetUnitExecutionBlockReason(unitId) is { } blocked)
        {
            return blocked;
        }

        // Outside a staging scope this reads the published snapshot, so a write that is still
        // queued is not seen yet.
        if (StagedProcedureId(unitId) is not { } stagedProcedureIdForCheck)
        {
            return _text["Console_NoProcedureStaged"];
        }

        // The exception is built only to reuse the same localized text that PrepareStart throws
        // with.
        return GetAliasPinState(unitId, stagedProcedureIdForCheck)
            == AliasPinState.RequiresApply
                ? ApplyRefusal(_text).Message
                : null;
    }

    /// <summary>Whether the session's procedure runs in the mode that can be held.</summary>
    private bool SupportsHold(DaqSession session)
    {
        // The first model that holds the session's procedure decides; if no cached model holds it,
        // Hold is refused.
        foreach (ProcessModel model in _procedures.GetCachedModels())
        {
            Procedure? procedure = model.FindProcedure(session.ProcedureId);

            if (procedure is not null)
            {
                return procedure.Mode == ProcessMode.Temporal;
            }
        }

        return false;
    }

    /// <inheritdoc />
    public string? RuntimeOperationBlockReason
        => _configurationMutations?.MutationBlockReason
            ?? _procedures.GetRuntimeOperationBlockReason();

    /// <inheritdoc />
    public Task ExecuteAsync(
        Guid unitId,
        ProcessRunCommand command,
        string source = "Operator",
        RunActor? actor = null,
        CancellationToken cancellationToken = default)
        => _configurationMutations is null
            ? ExecuteOneAsync(unitId, command, source, actor, cancellationToken)
            : _configurationMutations.RunStationMutationAsync(
                () => ExecuteOneAsync(unitId, command, source, actor, cancellationToken),
                cancellationToken);

    /// <summary>
    /// Does not consult RefusalReason: refusals here come from exceptions thrown by the staging
    /// checks or by the process service.
    /// </summary>
    private async Task ExecuteOneAsync(
        Guid unitId,
        ProcessRunCommand command,
        string source,
        RunActor? actor,
        CancellationToken cancellationToken)
    {
        // Without an explicit actor, the run service sees the station as the actor.
        actor ??= RunActor.Station;

        try
        {
            if (command is ProcessRunCommand.Start)
            {
                await StartOneAsync(unitId, actor, cancellationToken);
            }
            else
            {
                // Every command except Start needs an active session; without one the refusal is
                // thrown before the service is called.
                DaqSession active = _procedures.FindActiveSession(unitId)
                    ?? throw new ProcessConfigurationException(ProcedureRefusal.For(
                        ProcedureRefusalReason.UnitHasNoActiveRun));

                await (command switch
                {
                    ProcessRunCommand.Hold => _procedures.HoldRunAsync(active.Id, cancellationToken),
                    ProcessRunCommand.Resume => _procedures.ResumeRunAsync(active.Id, cancellationToken),
                    ProcessRunCommand.Stop => _procedures.StopRunAsync(active.Id, actor, cancellationToken),
                    ProcessRunCommand.Abort => _procedures.AbortRunAsync(active.Id, actor, cancellationToken),
                    _ => throw new InvalidOperationException($"Unknown command '{command}'."),
                });
            }
        }
        catch (Exception ex)
        {
            // A failure is logged as a refused command and rethrown unchanged, so callers still
            // see the original exception.
            AppLog.For(LogSource.App).Warning(
                "Procedure command ({Source}): {Command} on '{Unit}' refused. {Reason}",
                source,
                command,
                Label(unitId),
                ex.Message);

            throw;
        }

        // Reached only when no exception was thrown, so an info entry means the command was
        // accepted.
        AppLog.For(LogSource.App).Information(
            "Procedure command ({Source}): {Command} on '{Unit}'",
            source,
            command,
            Label(unitId));
    }

    /// <summary>
    /// Starts the unit's staged procedure: the staging is captured, then revalidated inside a staging
    /// write while the process mutation is held, and the run receives exactly that configuration.
    /// </summary>
    private async Task StartOneAsync(
        Guid unitId,
        RunActor actor,
        CancellationToken cancellationToken)
    {
        // Step one: read the armed procedure, revision and fields in their own staging write,
        // before the process mutation is entered.
        StagedStartSnapshot snapshot = await CaptureStagedStartAsync(unitId, cancellationToken);

        using IDisposable? processMutation = _configurationMutations is null
            ? null
            : await _configurationMutations.EnterProcessMutationAsync(cancellationToken);

        PreparedUnitStart? prepared = null;

        // Step two, under the process mutation: recheck that the staging is unchanged; any edit
        // since the capture makes PrepareStart throw and the run is not started. For example,
        // capturing revision 4 and then an edit to revision 5 ends in a StagingChanged refusal.
        await RunStagingMutationAsync<bool>(() =>
        {
            prepared = PrepareStart(snapshot);

            return Task.FromResult(true);
        }, cancellationToken);

        // Runs after the staging write has released the semaphore but still inside the process
        // mutation, which is disposed when the method ends; prepared was set by the awaited body
        // or the body threw.
        await _procedures.StartRunAsync(
            prepared!.ProcedureId,
            prepared.UnitId,
            prepared.Metadata,
            actor,
            cancellationToken);
    }

    /// <inheritdoc />
    public Task CommentAsync(
        Guid unitId,
        string text,
        string source = "Operator",
        RunActor? actor = null,
        CancellationToken cancellationToken = default)
        => _configurationMutations is null
            ? CommentOneAsync(unitId, text, source, actor, cancellationToken)
            : _configurationMutations.RunStationMutationAsync(
                () => CommentOneAsync(unitId, text, source, actor, cancellationToken),
                cancellationToken);

    /// <summary>Adds an operator comment to the unit's open run.</summary>
    private async Task CommentOneAsync(
        Guid unitId,
        string text,
        string source,
        RunActor? actor,
        CancellationToken cancellationToken)
    {
        actor ??= RunActor.Station;

        try
        {
            // Only an active session can take a comment; otherwise a localized refusal is thrown
            // and logged below.
            DaqSession session = _procedures.FindActiveSession(unitId)
                ?? throw new ProcessConfigurationException(ProcedureRefusal.For(
                    ProcedureRefusalReason.UnitHasNoRunToCommentOn));

            RunComment comment = await _procedures.AddCommentAsync(
                session,
                text,
                actor,
                cancellationToken);

            // The logged text is the service's stored comment, cut to 120 characters plus an
            // ellipsis; a 200-character comment logs its first 120.
            AppLog.For(LogSource.App).Information(
                "Run comment ({Source}) on '{Unit}': '{Comment}'",
                source,
                Label(unitId),
                comment.Text.Length > 120 ? comment.Text[..120] + "…" : comment.Text);
        }
        catch (Exception ex)
        {
            AppLog.For(LogSource.App).Warning(
                "Run comment refused ({Source}) on '{Unit}'. {Reason}",
                source,
                Label(unitId),
                ex.Message);

            throw;
        }
    }

    /// <summary>
    /// Captures the unit's staging inside a staging write, so the configuration armed when the
    /// operator pressed Start is the configuration the run receives.
    /// </summary>
    private async Task<StagedStartSnapshot> CaptureStagedStartAsync(
        Guid unitId,
        CancellationToken cancellationToken)
    {
        StagedStartSnapshot? snapshot = null;

        await RunStagingMutationAsync(() =>
        {
            snapshot = CaptureStagedStartSnapshot(unitId);

            return Task.CompletedTask;
        }, cancellationToken);

        // The body either assigns the snapshot or throws, so this fallback guards the nullable
        // local rather than a case the body produces.
        return snapshot ?? throw new InvalidOperationException("The staged run could not be captured.");
    }

    /// <summary>Carries the staging the operator armed, into the authoritative mutation that starts the run.</summary>
    private StagedStartSnapshot CaptureStagedStartSnapshot(Guid unitId)
    {
        Guid procedureId;
        long revision;
        Dictionary<string, string> fields;

        lock (_stagingGate)
        {
            // A unit that was never staged and one whose procedure was cleared are refused the
            // same way.
            if (!_staged.TryGetValue(unitId, out StagedUnitState? staging)
                || staging.ProcedureId is not { } stagedProcedureId)
            {
                throw new InvalidOperationException(_text["Console_NoProcedureStaged"]);
            }

            procedureId = stagedProcedureId;
            revision = staging.StagingRevision;
            // The fields are copied under the lock, so later edits to the staging do not alter
            // what this Start will send.
            fields = new Dictionary<string, string>(staging.Fields, StringComparer.Ordinal);
        }

        // Checked outside the lock against the cached models; PrepareStart checks again, since the
        // models can change between the two steps.
        if (FindProcedure(procedureId) is null)
        {
            throw new InvalidOperationException(_text["Console_StagedProcedureGone"]);
        }

        return new StagedStartSnapshot(
            unitId,
            procedureId,
            revision,
            fields);
    }

    /// <summary>Revalidates a captured snapshot against the live staging and builds the start inputs.</summary>
    private PreparedUnitStart PrepareStart(StagedStartSnapshot snapshot)
    {
        lock (_stagingGate)
        {
            // Both the procedure and the revision must match; comparing the revision catches field
            // edits that left the procedure the same.
            if (!_staged.TryGetValue(snapshot.UnitId, out StagedUnitState? staging)
                || staging.ProcedureId != snapshot.ProcedureId
                || staging.StagingRevision != snapshot.StagingRevision)
            {
                throw AbortedByNewerStaging(_text);
            }
        }

        Procedure procedure = FindProcedure(snapshot.ProcedureId)
            ?? throw new InvalidOperationException(_text["Console_StagedProcedureGone"]);

        // The pin is checked again because the unit's bindings may have changed since the capture.
        if (GetAliasPinState(snapshot.UnitId, snapshot.ProcedureId) == AliasPinState.RequiresApply)
        {
            throw ApplyRefusal(_text);
        }

        // The metadata follows the procedure's declared fields, so staged fields the procedure
        // does not declare are not passed to the run.
        return new PreparedUnitStart(
            snapshot.UnitId,
            snapshot.ProcedureId,
            Label(snapshot.UnitId),
            MetadataInOrder(
                procedure,
                snapshot.Fields));
    }

    /// <summary>
    /// Returns the procedure from the first cached model that has it, or null when none does.
    /// </summary>
    private Procedure? FindProcedure(Guid procedureId)
        => _procedures
            .GetCachedModels()
            .Select(model => model.FindProcedure(procedureId))
            .FirstOrDefault(p => p is not null);

    /// <summary>Orders the staged metadata by the procedure's declared fields; unknown ones are dropped.</summary>
    private static Dictionary<string, string> MetadataInOrder(
        Procedure procedure,
        IReadOnlyDictionary<string, string> fields) => procedure.OrderedMetadataFields
            .ToDictionary(
                field => field.Name,
                field => fields.GetValueOrDefault(field.Name)!,
                StringComparer.Ordinal);

    /// <summary>
    /// Shared by the Start path so the same localized text is used each time this refusal is
    /// raised.
    /// </summary>
    private static InvalidOperationException AbortedByNewerStaging(Microsoft.Extensions.Localization.IStringLocalizer text)
        => new(text["Console_StagingChanged"]);

    /// <summary>
    /// Used both to throw in PrepareStart and, through its message, as the Start preflight refusal.
    /// </summary>
    private static InvalidOperationException ApplyRefusal(
        Microsoft.Extensions.Localization.IStringLocalizer text)
        => new(text["Console_AliasPinNotApplied"]);

    /// <inheritdoc />
    public bool CanExecuteAny(IReadOnlyCollection<Guid> unitIds, ProcessRunCommand command)
        => unitIds.Any(id => CanExecute(id, command));

    /// <inheritdoc />
    public Task<ProcessRunBatchResult> ExecuteAllAsync(
        IReadOnlyCollection<Guid> unitIds,
        ProcessRunCommand command,
        string source = "Operator",
        RunActor? actor = null,
        CancellationToken cancellationToken = default)
        => _configurationMutations is null
            ? ExecuteAllCoreAsync(unitIds, command, source, actor, cancellationToken)
            : _configurationMutations.RunStationMutationAsync(
                () => ExecuteAllCoreAsync(unitIds, command, source, actor, cancellationToken),
                cancellationToken);

    private async Task<ProcessRunBatchResult> ExecuteAllCoreAsync(
        IReadOnlyCollection<Guid> unitIds,
        ProcessRunCommand command,
        string source,
        RunActor? actor,
        CancellationToken cancellationToken)
    {
        List<string> dispatchedLabels = [];
        List<ProcessRunBatchRefusal> refusedUnits = [];

        // Duplicates are skipped, but the summary below counts the collection as passed in; for
        // ids [a, a, b] it reports at most 2 dispatched of 3.
        foreach (Guid unitId in unitIds.Distinct())
        {
#pragma warning disable CA1031 // Each unit batch command gathers every refusal for one bulk result.
            try
            {
                // The preflight refusal is recorded without calling the service, and the loop
                // moves on to the next unit.
                if (RefusalReason(unitId, command) is { } refusal)
                {
                    refusedUnits.Add(new(Label(unitId), refusal));

                    continue;
                }

                await ExecuteOneAsync(unitId, command, source, actor, cancellationToken);
                dispatchedLabels.Add(Label(unitId));
            }
            catch (Exception batchFault)
            {
                // The base exception's message is used, so a wrapped service failure shows its
                // innermost cause.
                string batchFaultMessage = batchFault.GetBaseException().Message;

                // Localized copy is preferred; without a shared vocabulary RefusalText returns
                // null and the raw message is recorded.
                refusedUnits.Add(
                    new(
                        Label(unitId),
                        RefusalText(batchFault) ?? batchFaultMessage));

                AppLog.For(LogSource.App).Warning(
                    "Batch {Command} ({Source}) skipped '{Unit}'. {Reason}",
                    command,
                    source,
                    Label(unitId),
                    batchFaultMessage);
            }
#pragma warning restore CA1031 // Each unit batch command gathers every refusal for one bulk result.
        }

        // Logged once per batch, after every unit has been either dispatched or recorded as
        // refused.
        AppLog.For(LogSource.App).Information(
            "Batch {Command} ({Source}): {Dispatched} of {Total} units",
            command,
            source,
            dispatchedLabels.Count,
            unitIds.Count);

        return new(dispatchedLabels, refusedUnits);
    }

    /// <summary>Localized refusal copy for a batch fault, or null when no shared vocabulary is wired.</summary>
    private string? RefusalText(Exception fault)
        => _vocabulary is null
            ? null
            : ProcedureRefusalText.Of(fault, _text, _vocabulary);

    /// <summary>
    /// Creates an empty staging on first access and keeps it; callers must already hold
    /// _stagingGate, since the dictionary is not thread-safe.
    /// </summary>
    private StagedUnitState Staging(Guid unitId)
    {
        if (!_staged.TryGetValue(unitId, out StagedUnitState? staging))
        {
            _staged[unitId] = staging = new();
        }

        return staging;
    }

    /// <summary>The procedure currently armed on a unit, or null when nothing is staged.</summary>
    private Guid? StagedProcedureId(Guid unitId) => ReadStaged(unitId).ProcedureId;

    /// <summary>Human label for a unit: the model and unit name, or the unit id when it is not found.</summary>
    private string Label(Guid unitId)
    {
        foreach (ProcessModel model in _procedures.GetCachedModels())
        {
            Unit? unit = model.FindUnit(unitId);

            if (unit is not null)
            {
                return model.Name + " · " + unit.Name;
            }
        }

        return unitId.ToString();
    }

    /// <summary>
    /// Immutable view of one unit's staging, as stored in the published snapshot; Empty is shared
    /// for units that have nothing staged.
    /// </summary>
    private sealed record StagedView(
        Guid? ProcedureId,
        IReadOnlyDictionary<string, string> Fields)
    {
        public static readonly StagedView Empty = new(null, ReadOnlyDictionary<string, string>.Empty);
    }

    /// <summary>
    /// Mutable staging for one unit; every field is read and written only under _stagingGate.
    /// </summary>
    private sealed class StagedUnitState
    {
        public Guid? ProcedureId;

        public readonly Dictionary<string, string> Fields = new(StringComparer.Ordinal);

        /// <summary>Bumps on every change so a captured snapshot can be validated before its run is written.</summary>
        public long StagingRevision;
    }

    /// <summary>A complete, revision-checked staging image captured for one authoritative start.</summary>
    private sealed record StagedStartSnapshot(
        Guid UnitId,
        Guid ProcedureId,
        long StagingRevision,
        IReadOnlyDictionary<string, string> Fields);

    /// <summary>The validated inputs a Start passes to the run service.</summary>
    private sealed record PreparedUnitStart(
        Guid UnitId,
        Guid ProcedureId,
        string UnitName,
        IReadOnlyDictionary<string, string> Metadata);

    /// <summary>
    /// Marker for one staging write; it lives in the async-local CurrentScope and is deactivated
    /// when that write ends.
    /// </summary>
    private sealed class StagingScope(ProcessRunConsole owner)
    {
        /// <summary>
        /// Cleared in RunStagingMutationAsync's finally, so copies of the scope that outlive the
        /// write no longer count as inside it.
        /// </summary>
        public bool Active { get; set; } = true;

        public ProcessRunConsole Owner { get; } = owner;
    }
}
