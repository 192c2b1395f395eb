/*
 * Makes each discovery attempt start at least minimumInterval after the previous attempt ended,
 * measured with the given TimeProvider. The clock starts at construction, so the first attempt may
 * also wait. The end time is recorded in finally, so attempts that fail or are canceled still
 * space out the next one; cancellation during the wait skips the attempt and leaves the end time
 * unchanged.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

internal sealed class ModbusRtuDiscoveryTransactionPacer
{
    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _minimumInterval;
    private long _previousAttemptEndedAt;

    public ModbusRtuDiscoveryTransactionPacer(TimeProvider timeProvider, TimeSpan minimumInterval)
    {
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        if (minimumInterval < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(minimumInterval));
        }

        _minimumInterval = minimumInterval;
        _previousAttemptEndedAt = _timeProvider.GetTimestamp();
    }

    public async Task<TResult> ExecuteAsync<TResult>(
        Func<CancellationToken, Task<TResult>> attempt,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(attempt);
        var elapsed = _timeProvider.GetElapsedTime(_previousAttemptEndedAt);
        var remaining = _minimumInterval - elapsed;
        if (remaining > TimeSpan.Zero)
        {
            var ticks = remaining.Ticks;
            // Rounds the remaining time up to whole milliseconds. For example, 2.3 ms is 23000
            // ticks, and (23000 + 9999) / 10000 gives 3, so the delay is 3 ms.
            var delayTicks = checked((ticks + TimeSpan.TicksPerMillisecond - 1) / TimeSpan.TicksPerMillisecond)
                * TimeSpan.TicksPerMillisecond;
            await Task.Delay(TimeSpan.FromTicks(delayTicks), _timeProvider, cancellationToken).ConfigureAwait(false);
        }

        try
        {
            return await attempt(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _previousAttemptEndedAt = _timeProvider.GetTimestamp();
        }
    }
}
