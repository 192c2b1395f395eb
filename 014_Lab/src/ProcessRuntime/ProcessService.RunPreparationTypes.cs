/*
 * Nested helper types that ProcessService uses while preparing runs and releasing what they hold.
 * RunPreparation gathers session ids, gives each one a completion signal, and exposes a
 * registration gate that CloseSessionRegistration shuts. DeferredAction disposes a shared lease
 * only when its last owner releases it. ReservationReleaser and AddressRenameLeaseHandle clear
 * their owner reference with Interlocked.Exchange, so their callback into the service runs at most
 * once, even when disposed twice or concurrently. PendingTripRecord gains a six-value
 * deconstruction.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Text.Json;
using Admission;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Interlocks;
using Lab.Desktop.Application.Services.Process;

namespace ProcessRuntime;

internal sealed partial class ProcessService : IProcessService, IRuntimeProcessLifecycle, IOccurrenceEpisodeReader, IOccurrenceWatcher, IAsyncDisposable
{
    private readonly record struct RunPreparationToken(Guid Id);
    private readonly record struct RenameTarget(Guid UnitId, Guid OwnerId);
    /// <summary>
    /// The sets and the dictionary are ordinary collections and this class takes no lock, so
    /// concurrent callers must coordinate access themselves.
    /// </summary>
    private sealed class RunPreparation
    {
        private readonly HashSet<Guid> sessionIds = [];
        private readonly HashSet<Guid> sessionIdsEndingAtAdmission;
        private readonly Dictionary<Guid, TaskCompletionSource> sessionCompletions = [];
        private readonly TaskCompletionSource sessionRegistration = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private bool sessionRegistrationOpen;
        private readonly HashSet<ActiveRun> runtimeEnds = [];

        public RunPreparation(
            bool protectsPersistedSessionDiscovery = false,
            IEnumerable<Guid>? sessionIdsEndingAtAdmission = null)
        {
            // Registration starts open only when protectsPersistedSessionDiscovery is true.
            // Otherwise the flag is false from the start, but SessionRegistration still stays
            // incomplete until CloseSessionRegistration runs.
            this.sessionRegistrationOpen = protectsPersistedSessionDiscovery;
            // ToHashSet builds a new set, so duplicate ids collapse and later changes to the
            // caller's sequence have no effect here. A null argument becomes an empty set.
            this.sessionIdsEndingAtAdmission = sessionIdsEndingAtAdmission?.ToHashSet() ?? [];
        }
        public TaskCompletionSource Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public HashSet<Guid> SessionIds => sessionIds;
        public HashSet<Guid> SessionIdsEndingAtAdmission => sessionIdsEndingAtAdmission;
        public Dictionary<Guid, TaskCompletionSource> SessionCompletions => sessionCompletions;
        public TaskCompletionSource SessionRegistration => sessionRegistration;
        public bool SessionRegistrationOpen
        {
            get => sessionRegistrationOpen;
            private set => sessionRegistrationOpen = value;
        }
        public HashSet<ActiveRun> RuntimeEnds => runtimeEnds;

        public void RegisterSession(Guid sessionId)
        {
            // A repeated id returns here, before Dictionary.Add, which would otherwise throw on
            // the existing key. Each id therefore owns exactly one completion source.
            if (!sessionIds.Add(sessionId))
                return;

            sessionCompletions.Add(
                sessionId,
                new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));
        }

        public void CompleteAllSessions()
        {
            // TrySetResult makes a second call, or a source already completed elsewhere, harmless.
            // Sources are never removed, so sessions registered after this call remain pending
            // until the next call.
            foreach (TaskCompletionSource completion in sessionCompletions.Values)
                completion.TrySetResult();
        }

        public void CloseSessionRegistration()
        {
            // The flag is cleared before the task completes, so code woken by SessionRegistration
            // sees registration already closed. RunContinuationsAsynchronously keeps those
            // continuations off this thread.
            SessionRegistrationOpen = false;
            SessionRegistration.TrySetResult();
        }
    }

    /// <summary>
    /// Wraps the given list by reference without copying, so it reflects the backing list and
    /// forwards count, indexing and enumeration unchanged.
    /// </summary>
    private sealed class DisposableScope : IReadOnlyList<RenameTarget>
    {
        private readonly IReadOnlyList<RenameTarget> tokens;

        public DisposableScope(IReadOnlyList<RenameTarget> tokens)
        {
            this.tokens = tokens;
        }

        public int Count => tokens.Count;
        public RenameTarget this[int index] => tokens[index];
        public IEnumerator<RenameTarget> GetEnumerator() => tokens.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    private sealed class EngineeringLeaseHolder
    {
        private readonly Guid owner;
        private Guid? sessionIdValue;
        private readonly DeferredAction? engineeringLease;

        public EngineeringLeaseHolder(Guid ownerId, DeferredAction? engineeringLease = null)
        {
            this.owner = ownerId;
            this.engineeringLease = engineeringLease;
        }

        public Guid OwnerId => owner;
        public Guid? SessionId
        {
            get => sessionIdValue;
            set => sessionIdValue = value;
        }
        public DeferredAction? EngineeringLease => engineeringLease;
    }

    private sealed class DeferredAction
    {
        private IDisposable? lease;
        private int ownerCount;

        /// <summary>
        /// owners is the number of Release calls needed before the lease is disposed.
        /// </summary>
        public DeferredAction(IDisposable lease, int owners)
        {
            this.lease = lease;
            this.ownerCount = owners;
        }

        public void Release()
        {
            // With owners = 2, the first Release brings the count to 1 and returns; the second
            // brings it to 0 and disposes. A third call reaches -1 and returns, and Exchange on
            // lease keeps disposal single even then.
            if (Interlocked.Decrement(ref ownerCount) != 0)
                return;

            Interlocked.Exchange(ref lease, null)?.Dispose();
        }
    }

    private sealed class ReservationReleaser : IAsyncDisposable
    {
        private IReadOnlyList<RenameTarget>? tokens;
        private ProcessService? owner;

        public ReservationReleaser(ProcessService owner, IReadOnlyList<RenameTarget> tokens)
        {
            this.tokens = tokens;
            this.owner = owner;
        }

        public ValueTask DisposeAsync()
        {
            // Only the first disposal swaps out a non-null owner, so ApplyStatusChanges runs once
            // for these tokens. tokens is never cleared, and the null-forgiving operator relies on
            // the constructor having set it.
            Interlocked.Exchange(ref owner, null)?.ApplyStatusChanges(tokens!);
            return ValueTask.CompletedTask;
        }
    }

    private sealed class NoOpAsyncDisposable : IAsyncDisposable
    {
        private NoOpAsyncDisposable() { }
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
        /// <summary>
        /// Private constructor plus a static instance, so every caller shares one object whose
        /// disposal does nothing.
        /// </summary>
        public static readonly NoOpAsyncDisposable Instance = new();
    }

    private sealed class AddressRenameLeaseHandle : IAsyncDisposable
    {
        private IReadOnlyList<Guid>? unitIds;
        private ProcessService? owner;

        public AddressRenameLeaseHandle(ProcessService owner, IReadOnlyList<Guid> unitIds)
        {
            this.unitIds = unitIds;
            this.owner = owner;
        }

        public ValueTask DisposeAsync()
        {
            // Same once-only swap as ReservationReleaser: the first disposal hands unitIds to
            // CollectUnitsAwaitingInterlock, and later disposals do nothing.
            Interlocked.Exchange(ref owner, null)?.CollectUnitsAwaitingInterlock(unitIds!);
            return ValueTask.CompletedTask;
        }
    }

    private sealed class CompletedAsyncDisposable : IAsyncDisposable
    {
        private CompletedAsyncDisposable() { }
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
        public static readonly CompletedAsyncDisposable Instance = new();
    }

    private readonly partial record struct PendingTripRecord
    {
        /// <summary>
        /// The out parameters follow the property order, so positional deconstruction yields model,
        /// unit, status, persistLatch, publishTrip and then pendingSourceSafeStatus.
        /// </summary>
        public void Deconstruct(
            out ProcessModel model,
            out Unit unit,
            out StopInterlockStatus status,
            out bool persistLatch,
            out bool publishTrip,
            out StopInterlockStatus pendingSourceSafeStatus)
        {
            model = Model;
            unit = Unit;
            status = Status;
            persistLatch = PersistLatch;
            publishTrip = PublishTrip;
            pendingSourceSafeStatus = PendingSourceSafeStatus;
        }
    }
}
