/*
 * Gives one Modbus unit its share of a pooled RTU line session. ExecuteAsync queues operations on
 * the shared session under this lease's unit id and priority, and Dispose hands the session back
 * to the pool. Both sides meet on _gate, which guards a count of in-flight requests and the
 * closing and release flags. Dispose calls the pool's Release only after every operation queued
 * through this lease has finished.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// Leases one logical unit from a shared RTU line pool.
/// </summary>
internal sealed class ModbusRtuLineLease : IDisposable
{
    private readonly ModbusRtuLinePool _pool;
    private readonly ModbusRtuLineSession _session;
    private readonly object _gate = new();
    /// <summary>
    /// Counts operations queued through this lease whose session task has not yet finished; Dispose
    /// waits for it to reach zero.
    /// </summary>
    private int _activeRequests;
    private bool _closing;
    private bool _releaseInProgress;
    private bool _released;

    public ModbusRtuLineLease(ModbusRtuLinePool pool, ModbusRtuLineSession session, byte unitId)
    {
        _pool = pool;
        _session = session;
        UnitId = unitId;
    }

    public byte UnitId { get; }
    public bool IsConnected
    {
        get
        {
            lock (_gate)
                return !_closing && !_released && _session.IsUnitConnected(UnitId);
        }
    }

    public async Task<T> ExecuteAsync<T>(
        ModbusRtuRequestPriority priority,
        Func<IModbusRtuLineTransport, T> operation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(operation);
        lock (_gate)
        {
            if (_closing || _released)
                throw new ObjectDisposedException(nameof(ModbusRtuLineLease));

            // Once _closing is set this point is unreachable, so the count can only fall while
            // Dispose waits.
            _activeRequests++;
        }

        Task<object?> task;
        try
        {
            task = _session.Enqueue(
                UnitId,
                priority,
                transport => operation(transport)!,
                cancellationToken);
        }
        catch
        {
            CountOut();
            throw;
        }

        // Decrements when the session task finishes, not when the caller stops waiting, so a
        // request abandoned through cancellation still holds Dispose back until it completes.
        // Reading Exception marks a fault as observed.
        _ = task.ContinueWith(
            static (finished, state) =>
            {
                _ = finished.Exception;
                ((ModbusRtuLineLease)state!).CountOut();
            },
            this,
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

        return (T)(await task.WaitAsync(cancellationToken).ConfigureAwait(false))!;
    }

    private void CountOut()
    {
        lock (_gate)
        {
            _activeRequests--;
            Monitor.PulseAll(_gate);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            while (_releaseInProgress)
                Monitor.Wait(_gate);
            if (_released)
                return;

            _closing = true;
            while (_activeRequests > 0 || _releaseInProgress)
                Monitor.Wait(_gate);
            if (_released)
                return;
            // Claimed under the lock so a concurrent Dispose waits instead of releasing twice; the
            // pool call itself runs outside the lock.
            _releaseInProgress = true;
        }

        try
        {
            _pool.Release(_session);

            lock (_gate)
            {
                _released = true;
                _releaseInProgress = false;
                Monitor.PulseAll(_gate);
            }
        }
        catch
        {
            // A failed release leaves the lease closed but not released, so a later Dispose can
            // try again.
            lock (_gate)
            {
                _releaseInProgress = false;
                Monitor.PulseAll(_gate);
            }

            throw;
        }
    }
}
