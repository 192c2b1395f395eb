using System.Diagnostics;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// Elapsed-time, wait and timer primitives behind the Modbus TCP endpoint coordinators, so the
/// silence window and the dormant-coordinator cleanup can be driven by a test clock.
/// </summary>
internal interface IModbusTcpTransactionClock
{
    /// <summary>Timestamps are only meaningful to GetElapsedTime on the same clock.</summary>
    long GetTimestamp();

    TimeSpan GetElapsedTime(long startingTimestamp);

    /// <summary>Waits on the coordinator's gate, which the caller holds, for at most the timeout.</summary>
    void Wait(object synchronizationLock, TimeSpan timeout);

    /// <summary>Runs the callback once after the delay, unless the returned handle is disposed first.</summary>
    IDisposable Schedule(TimeSpan delay, Action callback);
}

/// <summary>
/// One client's hold on an endpoint's shared transaction coordinator.
/// </summary>
internal interface IModbusTcpEndpointLease : IDisposable
{
    /// <summary>The interval the endpoint applies between transactions: the strictest of its leases.</summary>
    int EffectiveMinimumIntervalMs { get; }

    /// <summary>Runs one whole transaction with the endpoint's pacing.</summary>
    T Execute<T>(Func<T> transaction);
}

/// <summary>
/// The Stopwatch clock the runtime registry uses, the same notion of time as the RTU line clock.
/// </summary>
internal sealed class StopwatchModbusTcpTransactionClock : IModbusTcpTransactionClock
{
    public static StopwatchModbusTcpTransactionClock Instance { get; } = new();

    private StopwatchModbusTcpTransactionClock()
    {
    }

    public long GetTimestamp() => Stopwatch.GetTimestamp();

    public TimeSpan GetElapsedTime(long startingTimestamp) => Stopwatch.GetElapsedTime(startingTimestamp);

    public void Wait(object synchronizationLock, TimeSpan timeout)
    {
        if (timeout > TimeSpan.Zero)
        {
            // Whole milliseconds, rounded up, so a sub-millisecond remainder still waits.
            Monitor.Wait(synchronizationLock, TimeSpan.FromMilliseconds(Math.Ceiling(timeout.TotalMilliseconds)));
        }
    }

    public IDisposable Schedule(TimeSpan delay, Action callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        return new Timer(_ => callback(), null, delay < TimeSpan.Zero ? TimeSpan.Zero : delay, Timeout.InfiniteTimeSpan);
    }
}
