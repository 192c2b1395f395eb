namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// Enforces a client-side transaction-rate floor before discovery begins each channel attempt.
/// </summary>
internal sealed class ModbusTcpDiscoveryTransactionPacer
{
    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _minimumInterval;
    /// <summary>
    /// Null until an attempt has ended, so the first attempt always starts without delay.
    /// </summary>
    private long? _previousAttemptEndedAt;

    public ModbusTcpDiscoveryTransactionPacer(
        TimeProvider timeProvider,
        int minimumTransactionIntervalMs)
    {
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _minimumInterval = TimeSpan.FromMilliseconds(minimumTransactionIntervalMs);
    }

    public async Task<TResult> ExecuteAsync<TResult>(
        Func<CancellationToken, Task<TResult>> attempt,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(attempt);

        if (_previousAttemptEndedAt is { } previousAttemptEndedAt)
        {
            var elapsed = _timeProvider.GetElapsedTime(previousAttemptEndedAt);
            // With a 200 ms interval and 150 ms elapsed, the wait is 50 ms; once elapsed reaches
            // the interval, the remainder is zero or negative and no wait happens.
            var remainingInterval = _minimumInterval - elapsed;
            if (remainingInterval > TimeSpan.Zero)
            {
                // A cancellation here throws before the attempt runs, so the previous end time
                // stays in effect.
                await Task.Delay(
                        remainingInterval,
                        _timeProvider,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        try
        {
            return await attempt(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // A timeout or ordinary failure is itself a bus-usage event that a
            // certification probe must not immediately turn into another.
            _previousAttemptEndedAt = _timeProvider.GetTimestamp();
        }
    }
}
