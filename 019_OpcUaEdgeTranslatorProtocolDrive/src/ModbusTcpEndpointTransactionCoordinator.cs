namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// Coordinates transactions for binding aliases of one Modbus TCP endpoint.
/// </summary>
/// <remarks>
/// A single instance is shared by every channel using the same endpoint. Its
/// effective interval is the maximum interval between the enabled leases.
/// </remarks>
internal sealed class ModbusTcpEndpointTransactionCoordinator
{
    private readonly IModbusTcpTransactionClock _clock;
    private readonly Dictionary<long, int> _minimumIntervals = new();
    private readonly object _gate = new();
    private long _nextLeaseId;
    private int _effectiveMinimumIntervalMs;
    private int _activeUncoordinatedTransactions;
    private int _waitingTransactions;
    private bool _coordinatedTransactionActive;
    private bool _hasCompletedTransaction;
    private long _lastCompletionTimestamp;

    /// <summary>
    /// Initializes a new coordinator.
    /// </summary>
    /// <param name="clock">Clock and waiting mechanism.</param>
    public ModbusTcpEndpointTransactionCoordinator(IModbusTcpTransactionClock clock)
    {
        ArgumentNullException.ThrowIfNull(clock);
        _clock = clock;
    }

    /// <summary>
    /// Gets the currently applied minimum interval.
    /// </summary>
    public int EffectiveMinimumIntervalMs
    {
        get
        {
            lock (_gate)
            {
                return _effectiveMinimumIntervalMs;
            }
        }
    }

    /// <summary>
    /// Gets the number of enabled leases.
    /// </summary>
    public int LeaseCount
    {
        get
        {
            lock (_gate)
            {
                return _minimumIntervals.Count;
            }
        }
    }

    internal int WaitingTransactionCount
    {
        get
        {
            lock (_gate)
            {
                return _waitingTransactions;
            }
        }
    }

    /// <summary>
    /// Applies one requested minimum interval to this endpoint.
    /// </summary>
    /// <param name="minimumIntervalMs">Minimum interval in milliseconds.</param>
    /// <returns>Lease identifier.</returns>
    public long AddLease(int minimumIntervalMs)
    {
        ValidateInterval(minimumIntervalMs);

        lock (_gate)
        {
            // Identifiers only increase, so a removed lease's identifier is never reused for a new
            // lease.
            var leaseId = ++_nextLeaseId;
            _minimumIntervals.Add(leaseId, minimumIntervalMs);
            RecalculateEffectiveIntervalCore();
            return leaseId;
        }
    }

    /// <summary>
    /// Removes a lease and recalculates the endpoint policy.
    /// </summary>
    /// <param name="leaseId">Identifier of the applied interval.</param>
    /// <returns><see langword="true"/> when the lease existed.</returns>
    public bool RemoveLease(long leaseId)
    {
        lock (_gate)
        {
            if (!_minimumIntervals.Remove(leaseId))
            {
                return false;
            }

            RecalculateEffectiveIntervalCore();
            return true;
        }
    }

    /// <summary>
    /// Gets the time that still separates the last completion from the silence window.
    /// </summary>
    /// <param name="maximumAge">Maximum age of shared completion history.</param>
    /// <returns>Remaining age, clamped to zero.</returns>
    public TimeSpan RemainingCompletionHistory(TimeSpan maximumAge)
    {
        lock (_gate)
        {
            // Before any transaction has completed there is no history to age, so nothing remains.
            if (!_hasCompletedTransaction)
            {
                return TimeSpan.Zero;
            }

            // Example: maximum age 5 s and 3.2 s since the last completion leaves 1.8 s; once past
            // the age, zero is returned.
            var remaining = maximumAge - _clock.GetElapsedTime(_lastCompletionTimestamp);
            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }
    }

    /// <summary>
    /// Executes a complete transaction while holding exclusive endpoint access.
    /// </summary>
    /// <typeparam name="T">Result type of the transaction.</typeparam>
    /// <param name="transaction">Transaction to execute.</param>
    /// <returns>Transaction result.</returns>
    public T Execute<T>(Func<T> transaction)
    {
        ArgumentNullException.ThrowIfNull(transaction);

        bool wasCoordinatedTransaction;
        lock (_gate)
        {
            wasCoordinatedTransaction = AdmitTransactionCore();
        }

        try
        {
            return transaction();
        }
        finally
        {
            // The completion time is recorded even when the transaction throws, so the silence
            // window also follows failed exchanges.
            lock (_gate)
            {
                _lastCompletionTimestamp = _clock.GetTimestamp();
                _hasCompletedTransaction = true;
                if (wasCoordinatedTransaction)
                {
                    _coordinatedTransactionActive = false;
                }
                else
                {
                    _activeUncoordinatedTransactions--;
                }

                // Waiters block on either an active transaction or the silence deadline, so all of
                // them must be woken to re-check their own condition.
                Monitor.PulseAll(_gate);
            }
        }
    }

    private bool AdmitTransactionCore()
    {
        // With an interval in force, a transaction waits until no coordinated one and no
        // uncoordinated one is running, so exchanges never overlap once pacing applies.
        while (_effectiveMinimumIntervalMs > 0 &&
            (_coordinatedTransactionActive || _activeUncoordinatedTransactions > 0))
        {
            _waitingTransactions++;
            try
            {
                Monitor.Wait(_gate);
            }
            finally
            {
                _waitingTransactions--;
            }
        }

        // An interval of zero means no pacing: any number of transactions may run at once, counted
        // only so that a later coordinated transaction can wait for them to drain.
        if (_effectiveMinimumIntervalMs == 0)
        {
            _activeUncoordinatedTransactions++;
            return false;
        }

        // Once set under the lock, this prevents newly admitted uncoordinated transactions
        // from starving a coordinated transaction even while it waits for the deadline.
        _coordinatedTransactionActive = true;
        WaitForMinimumSilenceCore();
        return true;
    }

    private void WaitForMinimumSilenceCore()
    {
        while (_effectiveMinimumIntervalMs > 0 && _hasCompletedTransaction)
        {
            var required = TimeSpan.FromMilliseconds(_effectiveMinimumIntervalMs);
            var elapsed = _clock.GetElapsedTime(_lastCompletionTimestamp);
            var remaining = required - elapsed;
            if (remaining <= TimeSpan.Zero)
            {
                return;
            }

            // The clock wait releases the gate, so leases may change or another completion may
            // land meanwhile; the loop re-reads the interval and timestamp each pass. Example:
            // interval 200 ms, 150 ms elapsed, so it waits 50 ms before rechecking.
            _clock.Wait(_gate, remaining);
        }
    }

    private void RecalculateEffectiveIntervalCore()
    {
        // The strictest lease wins. Example: leases of 50, 200 and 0 ms give 200 ms; with no lease
        // left, pacing turns off.
        _effectiveMinimumIntervalMs = _minimumIntervals.Count == 0
            ? 0
            : _minimumIntervals.Values.Max();
        // Waiters are woken because a lowered interval may end their wait early or drop them into
        // the unpaced path.
        Monitor.PulseAll(_gate);
    }

    internal static void ValidateInterval(int minimumIntervalMs)
    {
        // Intervals are limited to 0 through 1000 ms, and the check runs before taking the lock so
        // an invalid value never becomes a lease.
        if (minimumIntervalMs is < 0 or > 1000)
        {
            throw new ArgumentOutOfRangeException(
                nameof(minimumIntervalMs),
                minimumIntervalMs,
                $"The minimum Modbus TCP transaction interval must be between {0} and {1000} ms.");
        }
    }
}
