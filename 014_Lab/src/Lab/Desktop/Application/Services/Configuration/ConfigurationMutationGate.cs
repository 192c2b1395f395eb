/*
 * Coordinates configuration writes with reads, process operations and station activity, using two
 * boundaries whose state sits under one lock. Writers queue on a single-slot semaphore. Each
 * writer then closes the mutation boundary and waits until admitted reads and process operations
 * drain; those callers in turn wait for the boundary to reopen before they are counted. A separate
 * runtime boundary makes the station read-only: suspending it stops new station mutations and
 * waits for the ones already admitted, while nested calls on the same async flow pass through it.
 * Async-local ownership records let nested calls see that they already hold a boundary, and a
 * generation counter lets optimistic writes fail if another write committed first.
 */
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Services.Configuration;

public sealed partial class ConfigurationMutationGate : IEngineeringLockService, IStationMutationBoundary
{
    /// <summary>
    /// Static, so every gate instance shares this slot; each record carries its gate so that checks
    /// can reject a record set by another instance. The value flows with the async context, so
    /// awaited continuations of an admitted writer see it and unrelated flows do not.
    /// </summary>
    private static readonly AsyncLocal<AdmittedMutation?> AmbientMutationOwnership = new();
    private static readonly AsyncLocal<StationMutation?> AmbientStationOwnership = new();
    /// <summary>
    /// Admits one writer at a time in RunCoreAsync; it is held from before the boundary closes
    /// until after it reopens.
    /// </summary>
    private readonly SemaphoreSlim _sequenceGate = new(1, 1);
    /// <summary>
    /// Guards every counter, flag and completion source below; Changed is raised only after leaving
    /// it.
    /// </summary>
    private readonly Lock _sync = new();
    private readonly IStringLocalizer<SharedStrings>? text;
    /// <summary>
    /// Completed when a closed mutation boundary opens; EnterMutationAsync callers that found it
    /// closed wait on it and then retry.
    /// </summary>
    private TaskCompletionSource? mutationBoundaryReopened;
    /// <summary>
    /// Created lazily by a closing writer while gated operations are still in flight, and completed
    /// by the ExitMutation that brings the count to zero.
    /// </summary>
    private TaskCompletionSource? mutationBoundaryDrain;
    /// <summary>
    /// Same role for the runtime boundary, completed when the last station mutation exits.
    /// </summary>
    private TaskCompletionSource? runtimeBoundaryDrain;
    /// <summary>
    /// Number of admitted reads and process operations, that is, MutationBoundaryHold instances not
    /// yet disposed.
    /// </summary>
    private int inFlightMutations;
    /// <summary>
    /// Number of held process operations; nonzero means engineering-locked, and a writer that tries
    /// to close the boundary then fails instead of waiting.
    /// </summary>
    private int stationLockCount;
    /// <summary>
    /// Also counts nested station mutations and writers still queued on the sequence gate, because
    /// RunAsync and its variants wrap the writer in a station mutation before it waits.
    /// </summary>
    private int inFlightStationMutations;
    private bool mutationBoundaryClosed;
    private bool runtimeBoundaryClosed;
    /// <summary>
    /// Incremented when an advancing writer finishes; optimistic writers compare it against a
    /// snapshot.
    /// </summary>
    private long mutationGeneration;

    public ConfigurationMutationGate(
        IStringLocalizer<SharedStrings>? text = null)
    {
        this.text = text;
    }

    public event EventHandler? Changed;

    public bool IsEngineeringLocked
    {
        get
        {
            using Lock.Scope scope = _sync.EnterScope();
            return stationLockCount > 0;
        }
    }

    public bool IsReadOnly
    {
        get
        {
            using Lock.Scope scope = _sync.EnterScope();
            return runtimeBoundaryClosed;
        }
    }

    /// <summary>
    /// Localized text when a localizer was supplied, otherwise the fixed English fallback; null
    /// while the station is writable.
    /// </summary>
    public string? MutationBlockReason =>
        IsReadOnly
            ? text?["StationLock_RuntimeStopped"].Value ?? "Runtime stopped"
            : null;

    internal bool IsOwnedByCurrentMutation => IsInCurrentMutation();

    /// <summary>
    /// Locked while at least one process operation entered through EnterProcessMutationAsync holds
    /// its handle.
    /// </summary>
    public void ThrowIfLocked()
    {
        if (IsEngineeringLocked)
            throw new EngineeringLockedException();
    }

    public void ThrowIfMutationBlocked()
    {
        // Code already running inside a station mutation of this gate may keep writing after the
        // station turns read-only, matching the bypass that EnterStationMutation grants.
        if (IsReadOnly && !IsInCurrentStationMutationContext())
            throw new StationReadOnlyException();
    }

    /// <summary>
    /// Synchronous, so the async-local assignment reaches the caller's context and stays in effect
    /// until the returned handle is disposed. The handle must be disposed to release the in-flight
    /// count, or SuspendStationMutationsAsync keeps waiting.
    /// </summary>
    public IDisposable BeginStationMutation()
    {
        // Checked before the new record is installed, so only an outer mutation of this gate
        // grants the bypass.
        bool bypassReadOnlyBoundary = IsInCurrentStationMutationContext();
        EnterStationMutation(bypassReadOnlyBoundary);
        StationMutation? previous = AmbientStationOwnership.Value;
        var ownership = new StationMutation(this);
        AmbientStationOwnership.Value = ownership;
        return new StationMutationHandle(this, ownership, previous);
    }

    public void RunStationMutation(Action mutation)
    {
        ArgumentNullException.ThrowIfNull(mutation);

        bool bypassReadOnlyBoundary = IsInCurrentStationMutationContext();
        EnterStationMutation(bypassReadOnlyBoundary);
        StationMutation? previous = AmbientStationOwnership.Value;
        var ownership = new StationMutation(this);
        AmbientStationOwnership.Value = ownership;
        try
        {
            mutation();
        }
        finally
        {
            // Deactivated before being unset because tasks started inside the mutation may still
            // see the record after it ends; the Active check then stops them counting as nested.
            ownership.Active = false;
            AmbientStationOwnership.Value = previous;
            ExitLocalMutation();
        }
    }

    public T RunStationMutation<T>(Func<T> mutation)
    {
        ArgumentNullException.ThrowIfNull(mutation);

        bool bypassReadOnlyBoundary = IsInCurrentStationMutationContext();
        EnterStationMutation(bypassReadOnlyBoundary);
        StationMutation? previous = AmbientStationOwnership.Value;
        var ownership = new StationMutation(this);
        AmbientStationOwnership.Value = ownership;
        try
        {
            return mutation();
        }
        finally
        {
            ownership.Active = false;
            AmbientStationOwnership.Value = previous;
            ExitLocalMutation();
        }
    }

    public Task RunMutationAsync(
        Func<Task> mutation,
        CancellationToken cancellationToken = default) =>
        RunAsync(mutation, cancellationToken);

    public Task<T> RunMutationAsync<T>(
        Func<Task<T>> mutation,
        CancellationToken cancellationToken = default) =>
        RunAsync<T>(mutation, cancellationToken);

    public Task RunReadAsync(
        Func<Task> read,
        CancellationToken cancellationToken = default) =>
        RunGatedOperationAsync(read, cancellationToken);

    public async Task<T> RunReadAsync<T>(
        Func<Task<T>> read,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(read);

        // The read runs under the same gate as the untyped read; its result is carried out of it.
        T result = default!;
        await RunGatedOperationAsync(
                async () => result = await read().ConfigureAwait(false),
                cancellationToken)
            .ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Writer that advances the generation: it runs inside a station mutation, is serialized
    /// through RunCoreAsync and invalidates snapshots held by pending optimistic writers.
    /// </summary>
    public Task RunAsync(
        Func<Task> mutation,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(mutation);

        return RunStationMutationAsync(
            () => RunAdvancingCoreAsync(mutation, cancellationToken),
            cancellationToken);
    }

    public Task<T> RunAsync<T>(
        Func<Task<T>> mutation,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(mutation);

        return RunStationMutationAsync<T>(
            () => RunAdvancingCoreAsync<T>(mutation, cancellationToken),
            cancellationToken);
    }

    public Task RunOptimisticAsync(
        Func<Task> mutation,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(mutation);

        // Read at call time, before waiting on the sequence gate. For example, with a snapshot of
        // 4, an advancing writer ahead in the queue finishes and the generation becomes 5; when
        // this writer gets the gate, RunCoreAsync sees 5 differ from 4 and throws before running
        // the delegate.
        long snapshot = Volatile.Read(ref mutationGeneration);
        return RunStationMutationAsync(
            () => RunOptimisticCoreAsync(
                mutation,
                snapshot,
                cancellationToken),
            cancellationToken);
    }

    /// <summary>
    /// Serialized like RunAsync but leaves the generation unchanged, so it neither checks nor
    /// invalidates snapshots.
    /// </summary>
    public Task RunSerializedAsync(
        Func<Task> mutation,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(mutation);

        return RunStationMutationAsync(
            () => RunSerializedCoreAsync(mutation, cancellationToken),
            cancellationToken);
    }

    public Task<T> RunOptimisticAsync<T>(
        Func<Task<T>> mutation,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(mutation);

        long snapshot = Volatile.Read(ref mutationGeneration);
        return RunStationMutationAsync<T>(
            () => RunOptimisticCoreAsync<T>(
                mutation,
                snapshot,
                cancellationToken),
            cancellationToken);
    }

    public Task<T> RunSerializedAsync<T>(
        Func<Task<T>> mutation,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(mutation);

        return RunStationMutationAsync<T>(
            () => RunSerializedCoreAsync<T>(mutation, cancellationToken),
            cancellationToken);
    }

    public Task RunStationMutationAsync(
        Func<Task> mutation,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(mutation);
        // Captured on the caller's flow before the async core installs its own record.
        bool bypassReadOnlyBoundary = IsInCurrentStationMutationContext();

        return RunStationMutationCoreAsync(
            mutation,
            bypassReadOnlyBoundary,
            cancellationToken);
    }

    public Task<T> RunStationMutationAsync<T>(
        Func<Task<T>> mutation,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(mutation);
        bool bypassReadOnlyBoundary = IsInCurrentStationMutationContext();

        return RunStationMutationCoreAsync<T>(
            mutation,
            bypassReadOnlyBoundary,
            cancellationToken);
    }

    /// <summary>
    /// Closes the runtime boundary and waits for every admitted station mutation to finish.
    /// Cancellation abandons only the wait; the boundary stays closed.
    /// </summary>
    public async Task SuspendStationMutationsAsync(
        CancellationToken cancellationToken = default)
    {
        // A caller inside a station mutation is itself counted in the in-flight total, so its own
        // wait could never complete.
        if (IsInCurrentStationMutationContext())
        {
            throw new InvalidOperationException(
                "The station mutation boundary cannot close from an admitted mutation.");
        }

        Task? admittedDrain = null;
        bool changed = false;
        using (Lock.Scope scope = _sync.EnterScope())
        {
            if (!runtimeBoundaryClosed)
            {
                runtimeBoundaryClosed = true;
                changed = true;
            }

            if (inFlightStationMutations > 0)
            {
                // Shared by concurrent suspenders; ExitLocalMutation takes, clears and completes
                // it when the count reaches zero.
                runtimeBoundaryDrain ??=
                    new TaskCompletionSource(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                admittedDrain = runtimeBoundaryDrain.Task;
            }
        }

        // Raised outside the lock, and only by the call that flipped the flag, so repeated
        // suspends notify once.
        if (changed)
            Raise();

        if (admittedDrain is not null)
        {
            await admittedDrain
                .WaitAsync(cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Does nothing when already open. It throws while any station mutation is still counted,
    /// including nested ones that bypassed the closed boundary.
    /// </summary>
    public void ResumeStationMutations()
    {
        bool changed = false;
        using (Lock.Scope scope = _sync.EnterScope())
        {
            if (!runtimeBoundaryClosed)
                return;
            if (inFlightStationMutations > 0)
            {
                throw new InvalidOperationException(
                    "The station mutation boundary cannot reopen before admitted mutations drain.");
            }

            runtimeBoundaryClosed = false;
            changed = true;
        }

        if (changed)
            Raise();
    }

    /// <summary>
    /// Admits a process operation that engineering-locks the station until the returned handle is
    /// disposed; while it is held, writers fail with EngineeringLockedException instead of waiting.
    /// </summary>
    internal async Task<IDisposable> EnterProcessMutationAsync(
        CancellationToken cancellationToken = default)
    {
        // Inside a writer the mutation boundary is closed by that same writer, so waiting for it
        // to reopen would never end.
        if (IsInCurrentMutation())
        {
            throw new InvalidOperationException(
                "A Process operation cannot start inside an engineering mutation.");
        }

        return await EnterMutationAsync(
                blocksEngineeringUi: true,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Lets the operation run alongside other reads and process operations, but never while a
    /// writer holds the boundary.
    /// </summary>
    internal async Task RunGatedOperationAsync(
        Func<Task> operation,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(operation);

        // The enclosing writer closed the boundary itself, so entering would wait on its own
        // reopen; the operation runs inline instead.
        if (IsInCurrentMutation())
        {
            await operation().ConfigureAwait(false);
            return;
        }

        using IDisposable operationLock =
            await EnterMutationAsync(
                    blocksEngineeringUi: false,
                    cancellationToken)
                .ConfigureAwait(false);
        await operation().ConfigureAwait(false);
    }

    private bool IsInCurrentMutation()
    {
        AdmittedMutation? ownership = AmbientMutationOwnership.Value;
        // The record must also belong to this gate, because the async-local slot is static and
        // shared with other instances.
        return ownership is not null
            && ownership.Active
            && ReferenceEquals(ownership.Gate, this);
    }

    private bool IsInCurrentStationMutationContext()
    {
        StationMutation? ownership = AmbientStationOwnership.Value;
        return ownership is not null
            && ownership.Active
            && ReferenceEquals(ownership.Gate, this);
    }

    /// <summary>
    /// Inside a running writer, queuing on the sequence gate the outer writer holds would never
    /// proceed. The call runs inline instead and marks the outer writer to advance the generation
    /// when it finishes.
    /// </summary>
    private Task RunAdvancingCoreAsync(
        Func<Task> mutation,
        CancellationToken cancellationToken)
    {
        if (IsInCurrentMutation())
        {
            AdmittedMutation currentOwnership =
                AmbientMutationOwnership.Value!;
            currentOwnership.AdvanceGeneration = true;
            return InvokeMutationAsync(mutation);
        }

        return RunCoreAsync(
            mutation,
            cancellationToken,
            expectedGeneration: null,
            advanceAfterCompletion: true);
    }

    private Task<T> RunAdvancingCoreAsync<T>(
        Func<Task<T>> mutation,
        CancellationToken cancellationToken)
    {
        if (IsInCurrentMutation())
        {
            AdmittedMutation currentOwnership =
                AmbientMutationOwnership.Value!;
            currentOwnership.AdvanceGeneration = true;
            return InvokeMutationAsync<T>(mutation);
        }

        return RunCoreAsync<T>(
            mutation,
            cancellationToken,
            expectedGeneration: null,
            advanceAfterCompletion: true);
    }

    /// <summary>
    /// Inline nested calls skip the snapshot check, since the outer writer already has exclusive
    /// access.
    /// </summary>
    private Task RunOptimisticCoreAsync(
        Func<Task> mutation,
        long snapshot,
        CancellationToken cancellationToken)
    {
        return IsInCurrentMutation()
            ? InvokeMutationAsync(mutation)
            : RunCoreAsync(
                mutation,
                cancellationToken,
                snapshot,
                advanceAfterCompletion: false);
    }

    private Task<T> RunOptimisticCoreAsync<T>(
        Func<Task<T>> mutation,
        long snapshot,
        CancellationToken cancellationToken)
    {
        return IsInCurrentMutation()
            ? InvokeMutationAsync<T>(mutation)
            : RunCoreAsync<T>(
                mutation,
                cancellationToken,
                snapshot,
                advanceAfterCompletion: false);
    }

    private Task RunSerializedCoreAsync(
        Func<Task> mutation,
        CancellationToken cancellationToken)
    {
        return IsInCurrentMutation()
            ? InvokeMutationAsync(mutation)
            : RunCoreAsync(
                mutation,
                cancellationToken,
                expectedGeneration: null,
                advanceAfterCompletion: false);
    }

    private Task<T> RunSerializedCoreAsync<T>(
        Func<Task<T>> mutation,
        CancellationToken cancellationToken)
    {
        return IsInCurrentMutation()
            ? InvokeMutationAsync<T>(mutation)
            : RunCoreAsync<T>(
                mutation,
                cancellationToken,
                expectedGeneration: null,
                advanceAfterCompletion: false);
    }

    private static async Task InvokeMutationAsync(Func<Task> mutation)
    {
        await mutation().ConfigureAwait(false);
    }

    private static async Task<T> InvokeMutationAsync<T>(Func<Task<T>> mutation)
    {
        return await mutation().ConfigureAwait(false);
    }

    private async Task<T> RunStationMutationCoreAsync<T>(
        Func<Task<T>> mutation,
        bool bypassReadOnlyBoundary,
        CancellationToken cancellationToken)
    {
        T result = default!;
        // A statement body, so the call binds to the untyped overload rather than to this one.
        await RunStationMutationCoreAsync(
                async () => { result = await mutation().ConfigureAwait(false); },
                bypassReadOnlyBoundary,
                cancellationToken)
            .ConfigureAwait(false);
        return result;
    }

    private async Task<T> RunCoreAsync<T>(
        Func<Task<T>> mutation,
        CancellationToken cancellationToken,
        long? expectedGeneration,
        bool advanceAfterCompletion)
    {
        T result = default!;
        await RunCoreAsync(
                async () => { result = await mutation().ConfigureAwait(false); },
                cancellationToken,
                expectedGeneration,
                advanceAfterCompletion)
            .ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Cancellation is honoured only before entry; once counted, the mutation runs and the finally
    /// block releases the count on success or failure.
    /// </summary>
    private async Task RunStationMutationCoreAsync(
        Func<Task> mutation,
        bool bypassReadOnlyBoundary,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        EnterStationMutation(bypassReadOnlyBoundary);

        StationMutation? previous = AmbientStationOwnership.Value;
        var ownership = new StationMutation(this);
        AmbientStationOwnership.Value = ownership;
        try
        {
            await mutation().ConfigureAwait(false);
        }
        finally
        {
            ownership.Active = false;
            AmbientStationOwnership.Value = previous;
            ExitLocalMutation();
        }
    }

    /// <summary>
    /// The read-only check and the increment share one lock section, so a suspend cannot slip
    /// between them and miss this mutation.
    /// </summary>
    private void EnterStationMutation(bool bypassReadOnlyBoundary)
    {
        using Lock.Scope scope = _sync.EnterScope();
        if (runtimeBoundaryClosed && !bypassReadOnlyBoundary)
            throw new StationReadOnlyException();

        inFlightStationMutations++;
    }

    /// <summary>
    /// The exit that reaches zero takes and clears the pending drain, so the next suspension
    /// creates a fresh one; it is completed after the lock is released.
    /// </summary>
    private void ExitLocalMutation()
    {
        TaskCompletionSource? drain = null;
        using (Lock.Scope scope = _sync.EnterScope())
        {
            // Keeps the count from going below zero.
            if (inFlightStationMutations <= 0)
                return;

            inFlightStationMutations--;
            if (inFlightStationMutations == 0)
            {
                drain = runtimeBoundaryDrain;
                runtimeBoundaryDrain = null;
            }
        }

        drain?.TrySetResult();
    }

    /// <summary>
    /// Writer pipeline: take the single slot, check the optimistic snapshot, close the boundary and
    /// drain gated operations, run the mutation, then advance the generation if required, reopen
    /// the boundary and free the slot.
    /// </summary>
    private async Task RunCoreAsync(
        Func<Task> mutation,
        CancellationToken cancellationToken,
        long? expectedGeneration,
        bool advanceAfterCompletion)
    {
        await _sequenceGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (expectedGeneration is long snapshot
                && Volatile.Read(ref mutationGeneration) != snapshot)
            {
                throw ConfigurationChangedDuringEditException();
            }

            await CloseMutationBoundaryAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // A failure before admission (cancellation, a stale snapshot or the engineering lock)
            // only returns the slot; a failed drain wait has already reopened the boundary inside
            // CloseMutationBoundaryAsync.
            _sequenceGate.Release();
            throw;
        }

        AdmittedMutation? previous = AmbientMutationOwnership.Value;
        var ownership = new AdmittedMutation(this);
        AmbientMutationOwnership.Value = ownership;
        try
        {
            await mutation().ConfigureAwait(false);
        }
        finally
        {
            ownership.Active = false;
            AmbientMutationOwnership.Value = previous;
            // Runs even when the mutation throws, so a failed advancing writer still invalidates
            // pending optimistic snapshots.
            if (advanceAfterCompletion || ownership.AdvanceGeneration)
                Interlocked.Increment(ref mutationGeneration);
            // Reopened before the slot is released, which lets waiting gated operations retry
            // before the next writer can take the slot.
            OpenMutationBoundary();
            _sequenceGate.Release();
        }
    }

    /// <summary>
    /// Loops because a woken waiter may find that the next writer has already closed the boundary
    /// again; it then waits for that writer's reopen.
    /// </summary>
    private async Task<IDisposable> EnterMutationAsync(
        bool blocksEngineeringUi,
        CancellationToken cancellationToken)
    {
        while (true)
        {
            Task? pendingReopen = null;
            MutationBoundaryHold? hold = null;
            bool changed = false;
            using (Lock.Scope scope = _sync.EnterScope())
            {
                if (!mutationBoundaryClosed)
                {
                    inFlightMutations++;
                    if (blocksEngineeringUi)
                    {
                        stationLockCount++;
                        // Only the transition from 0 to 1 notifies. With two process operations
                        // the count goes 1, then 2, and Changed is raised once, then once more
                        // when ExitMutation brings it from 1 back to 0.
                        changed = stationLockCount == 1;
                    }

                    hold = new MutationBoundaryHold(
                        this,
                        blocksEngineeringUi);
                }
                else
                {
                    // CloseMutationBoundaryAsync sets the flag and the reopen source together and
                    // OpenMutationBoundary clears them together, so a closed flag without a source
                    // means the two have diverged.
                    pendingReopen = mutationBoundaryReopened?.Task;
                    if (pendingReopen is null)
                    {
                        throw new InvalidOperationException(
                            "The configuration mutation boundary is inconsistent.");
                    }
                }
            }

            if (hold is not null)
            {
                if (changed)
                    Raise();
                return hold;
            }

            await pendingReopen!
                .WaitAsync(cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Fails fast with EngineeringLockedException while any process operation holds the station.
    /// Otherwise it closes the boundary first, so no new gated operation is admitted, and then
    /// waits for those already counted.
    /// </summary>
    private async Task CloseMutationBoundaryAsync(
        CancellationToken cancellationToken)
    {
        Task? admittedDrain = null;
        using (Lock.Scope scope = _sync.EnterScope())
        {
            if (stationLockCount > 0)
                throw new EngineeringLockedException();

            mutationBoundaryClosed = true;
            // A fresh source for each closing, so waiters from an earlier closing are not mixed
            // with this one.
            mutationBoundaryReopened = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            if (inFlightMutations > 0)
            {
                mutationBoundaryDrain ??=
                    new TaskCompletionSource(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                admittedDrain = mutationBoundaryDrain.Task;
            }
        }

        if (admittedDrain is null)
            return;

        try
        {
            await admittedDrain
                .WaitAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // A cancelled drain wait reopens the boundary, so gated operations do not stay blocked
            // behind a writer that never ran.
            OpenMutationBoundary();
            throw;
        }
    }

    /// <summary>
    /// Opens only a closed boundary; the reopen source is taken and cleared under the lock so that
    /// it completes once.
    /// </summary>
    private void OpenMutationBoundary()
    {
        TaskCompletionSource? reopened;
        using (Lock.Scope scope = _sync.EnterScope())
        {
            if (!mutationBoundaryClosed)
                return;

            mutationBoundaryClosed = false;
            reopened = mutationBoundaryReopened;
            mutationBoundaryReopened = null;
        }

        reopened?.TrySetResult();
    }

    /// <summary>
    /// Drops one admitted gated operation and, for a process operation, its share of the
    /// engineering lock. The exit that reaches zero completes a waiting writer's drain.
    /// </summary>
    private void ExitMutation(bool releaseEngineeringOwnership)
    {
        TaskCompletionSource? drain = null;
        bool released = false;
        using (Lock.Scope scope = _sync.EnterScope())
        {
            if (inFlightMutations <= 0)
                return;

            inFlightMutations--;
            if (releaseEngineeringOwnership)
            {
                stationLockCount--;
                released = stationLockCount == 0;
            }

            if (inFlightMutations == 0)
            {
                drain = mutationBoundaryDrain;
                mutationBoundaryDrain = null;
            }
        }

        drain?.TrySetResult();
        if (released)
            Raise();
    }

    /// <summary>
    /// Each handler is invoked on its own, so a throwing listener does not stop later ones.
    /// </summary>
    private void Raise()
    {
        var handlers = Changed;
        if (handlers is null)
            return;

        foreach (Delegate delegateHandler in handlers.GetInvocationList())
        {
            try
            {
                ((EventHandler)delegateHandler)(this, EventArgs.Empty);
            }
            catch
            {
                // Best-effort state publication; one listener cannot abort
                // the process-wide mutation/release path.
            }
        }
    }

    private static InvalidOperationException
        ConfigurationChangedDuringEditException()
    {
        return new InvalidOperationException(
            "Configuration changed while this edit was waiting. " +
            "Reload the current state and retry.");
    }

    /// <summary>
    /// Async-local record of an admitted writer; nested advancing calls set AdvanceGeneration so
    /// that the generation moves when the outer writer finishes.
    /// </summary>
    private sealed class AdmittedMutation(
        ConfigurationMutationGate gate)
    {
        public ConfigurationMutationGate Gate { get; } = gate;

        public bool Active { get; set; } = true;

        public bool AdvanceGeneration { get; set; }
    }

    /// <summary>
    /// Async-local record of a running station mutation; nested calls use it to pass the read-only
    /// boundary.
    /// </summary>
    private sealed class StationMutation(
        ConfigurationMutationGate gate)
    {
        public ConfigurationMutationGate Gate { get; } = gate;

        public bool Active { get; set; } = true;
    }

    /// <summary>
    /// Returned by BeginStationMutation; the exchange on owner makes Dispose release the count
    /// once, even when called repeatedly or concurrently.
    /// </summary>
    private sealed class StationMutationHandle(
        ConfigurationMutationGate owner,
        StationMutation ownership,
        StationMutation? previousOwnership) : IDisposable
    {
        private StationMutation? ownership = ownership;
        private StationMutation? previousOwnership = previousOwnership;
        private ConfigurationMutationGate? owner = owner;

        public void Dispose()
        {
            ConfigurationMutationGate? activeOwner =
                Interlocked.Exchange(ref owner, null);
            if (activeOwner is null)
                return;

            ownership!.Active = false;
            // Restores the previous record only if this one is still current in the disposing
            // context, so a record installed later is left in place.
            if (AmbientStationOwnership.Value == ownership)
                AmbientStationOwnership.Value = previousOwnership;
            activeOwner.ExitLocalMutation();
        }
    }

    /// <summary>
    /// Returned by EnterMutationAsync; the exchange makes Dispose release the admission exactly
    /// once.
    /// </summary>
    private sealed class MutationBoundaryHold(
        ConfigurationMutationGate owner,
        bool blocksEngineeringUi) : IDisposable
    {
        private ConfigurationMutationGate? owner = owner;
        private readonly bool blocksEngineeringUi =
            blocksEngineeringUi;

        public void Dispose()
        {
            Interlocked.Exchange(ref owner, null)?
                .ExitMutation(blocksEngineeringUi);
        }
    }
}
