/*
 * Maps endpoint key strings to shared ModbusTcpEndpointTransactionCoordinator instances and hands
 * each caller a lease on one. Acquire creates or reuses an entry and cancels any pending cleanup.
 * Disposing a lease calls Release. When the last lease goes, the entry is either removed or kept
 * until its completion history runs out, using a timer from the clock. All dictionary and Cleanup
 * changes happen under _gate.
 */
namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// Resolves a normalized remote endpoint identity to its shared transaction coordinator.
/// </summary>
internal sealed class ModbusTcpEndpointCoordinatorRegistry
{
    /// <summary>
    /// Window passed to RemainingCompletionHistory; an unleased coordinator stays registered while
    /// that call returns a positive time.
    /// </summary>
    private static readonly TimeSpan CompletionHistoryRetention =
        TimeSpan.FromMilliseconds(1000);

    private readonly IModbusTcpTransactionClock _clock;
    private readonly object _gate = new();
    /// <summary>
    /// Ordinal comparison means keys must arrive already normalized, since differently cased keys
    /// get separate coordinators.
    /// </summary>
    private readonly Dictionary<string, CoordinatorEntry> _coordinators =
        new(StringComparer.Ordinal);

    public ModbusTcpEndpointCoordinatorRegistry(IModbusTcpTransactionClock clock)
    {
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <summary>
    /// The default runtime registry intentionally reuses the deterministic transaction
    /// model's Stopwatch clock rather than introducing a second notion of elapsed time.
    /// </summary>
    public static ModbusTcpEndpointCoordinatorRegistry Shared { get; } =
        new(StopwatchModbusTcpTransactionClock.Instance);

    /// <summary>Number of endpoint coordinators currently leased.</summary>
    internal int ActiveEndpointCount
    {
        get
        {
            lock (_gate)
            {
                return _coordinators.Values.Count(entry =>
                    entry.Coordinator.LeaseCount > 0);
            }
        }
    }

    /// <summary>Number of active coordinators or dormant history-bearing coordinators.</summary>
    internal int RetainedEndpointCount
    {
        get
        {
            lock (_gate)
            {
                return _coordinators.Count;
            }
        }
    }

    public IModbusTcpEndpointLease Acquire(
        string endpointKey,
        int minimumIntervalMs)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointKey);
        // The interval is validated before the lock, so a bad value throws without creating an
        // entry.
        ModbusTcpEndpointTransactionCoordinator.ValidateInterval(minimumIntervalMs);

        lock (_gate)
        {
            if (!_coordinators.TryGetValue(endpointKey, out var entry))
            {
                entry = new CoordinatorEntry(
                    new ModbusTcpEndpointTransactionCoordinator(_clock));
                _coordinators.Add(endpointKey, entry);
            }

            // Reusing a dormant entry cancels its scheduled cleanup so the timer does not drop an
            // entry that is leased again.
            entry.Cleanup?.Dispose();
            entry.Cleanup = null;

            var coordinator = entry.Coordinator;
            // The returned id lets Release remove exactly this lease later.
            var leaseId = coordinator.AddLease(minimumIntervalMs);
            return new RegistryLease(this, endpointKey, coordinator, leaseId);
        }
    }

    private void Release(
        string endpointKey,
        ModbusTcpEndpointTransactionCoordinator coordinator,
        long leaseId)
    {
        lock (_gate)
        {
            // False means this lease was already removed, so the entry is left alone.
            if (!coordinator.RemoveLease(leaseId))
            {
                return;
            }

            // The reference check skips an entry that was removed and replaced by a new
            // coordinator under the same key.
            if (coordinator.LeaseCount == 0 &&
                _coordinators.TryGetValue(endpointKey, out var entry) &&
                ReferenceEquals(entry.Coordinator, coordinator))
            {
                ScheduleOrRemoveDormantCore(endpointKey, entry);
            }
        }
    }

    private void ScheduleOrRemoveDormantCore(
        string endpointKey,
        CoordinatorEntry entry)
    {
        entry.Cleanup?.Dispose();
        entry.Cleanup = null;

        // If this returns, say, 700 ms, a timer fires after 700 ms and CleanupDormant calls back
        // here. The entry is removed once the remainder is zero or less.
        var remainingHistory =
            entry.Coordinator.RemainingCompletionHistory(CompletionHistoryRetention);
        if (remainingHistory <= TimeSpan.Zero)
        {
            _coordinators.Remove(endpointKey);
            return;
        }

        // The callback runs outside this lock, so CleanupDormant takes _gate itself.
        entry.Cleanup = _clock.Schedule(
            remainingHistory,
            () => CleanupDormant(endpointKey, entry));
    }

    private void CleanupDormant(string endpointKey, CoordinatorEntry entry)
    {
        lock (_gate)
        {
            // A stale timer whose entry was removed or replaced does nothing.
            if (!_coordinators.TryGetValue(endpointKey, out var current) ||
                !ReferenceEquals(current, entry))
            {
                return;
            }

            entry.Cleanup?.Dispose();
            entry.Cleanup = null;

            // A timer callback already dispatched when Acquire disposed it can still arrive. This
            // check keeps it from removing a leased entry.
            if (entry.Coordinator.LeaseCount == 0)
            {
                ScheduleOrRemoveDormantCore(endpointKey, entry);
            }
        }
    }

    /// <summary>
    /// Pairs a coordinator with its pending cleanup handle. Cleanup is set only while the entry is
    /// unleased and still has history left.
    /// </summary>
    private sealed class CoordinatorEntry
    {
        public CoordinatorEntry(ModbusTcpEndpointTransactionCoordinator coordinator)
        {
            Coordinator = coordinator;
        }

        public ModbusTcpEndpointTransactionCoordinator Coordinator { get; }

        public IDisposable? Cleanup { get; set; }
    }

    private sealed class RegistryLease : IModbusTcpEndpointLease
    {
        private readonly ModbusTcpEndpointCoordinatorRegistry _owner;
        private readonly string _endpointKey;
        private readonly long _leaseId;
        private readonly object _gate = new();
        /// <summary>
        /// Set to null on Dispose; after that, CurrentCoordinator throws ObjectDisposedException.
        /// </summary>
        private ModbusTcpEndpointTransactionCoordinator? _coordinator;

        public RegistryLease(
            ModbusTcpEndpointCoordinatorRegistry owner,
            string endpointKey,
            ModbusTcpEndpointTransactionCoordinator coordinator,
            long leaseId)
        {
            _owner = owner;
            _endpointKey = endpointKey;
            _coordinator = coordinator;
            _leaseId = leaseId;
        }

        public int EffectiveMinimumIntervalMs
        {
            get
            {
                lock (_gate)
                {
                    return CurrentCoordinator().EffectiveMinimumIntervalMs;
                }
            }
        }

        public T Execute<T>(Func<T> transaction)
        {
            // Capture under the lease gate, but do not retain that gate while a
            // stalled transaction blocks in the endpoint coordinator.
            ModbusTcpEndpointTransactionCoordinator coordinator;
            lock (_gate)
            {
                coordinator = CurrentCoordinator();
            }

            return coordinator.Execute(transaction);
        }

        public void Dispose()
        {
            lock (_gate)
            {
                // Taking and clearing the field under the lease gate means only the first Dispose
                // calls Release. The locks are taken lease gate first, then the registry gate.
                var coordinator = _coordinator;
                _coordinator = null;
                if (coordinator is not null)
                {
                    _owner.Release(_endpointKey, coordinator, _leaseId);
                }
            }
        }

        private ModbusTcpEndpointTransactionCoordinator CurrentCoordinator() =>
            _coordinator ?? throw new ObjectDisposedException(nameof(RegistryLease));
    }
}
