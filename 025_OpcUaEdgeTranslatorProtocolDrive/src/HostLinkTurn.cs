namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Holds a turn on a Host Link line until disposed; <see cref="Dispose"/> is
/// idempotent, so disposing more than once gives the turn back only once.
/// </summary>
internal sealed class HostLinkTurn : IDisposable
{
    private readonly SemaphoreSlim _gate;
    private int _disposed;

    private HostLinkTurn(SemaphoreSlim gate)
    {
        _gate = gate;
    }

    public static async ValueTask<IDisposable> TakeAsync(
        SemaphoreSlim gate, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(gate);
        // If the wait is cancelled, no turn object exists, so nothing is released.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new HostLinkTurn(gate);
    }

    public void Dispose()
    {
        // Exchange makes sure only one of several concurrent disposals releases the semaphore.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _gate.Release();
        }
    }
}
