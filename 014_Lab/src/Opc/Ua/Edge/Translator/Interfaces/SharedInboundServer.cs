/*
 * Reference-counts one started server: each successful TakeAsync adds a device and should be
 * paired with one GiveAsync, and DisposeAsync drops the server and every count at once. A
 * semaphore orders whole start attempts, while the plain lock guards the field and count.
 */
namespace Opc.Ua.Edge.Translator.Interfaces;

/// <summary>
/// An inbound server whose lifetime belongs to the devices that share it. The first to ask starts it; the last
/// to depart closes it. Starting is serialized so that concurrent devices meet on one instance.
/// </summary>
public sealed class SharedInboundServer<TServer>(Func<Task<TServer>> start) : IAsyncDisposable
    where TServer : class, IAsyncDisposable
{
    private readonly Func<Task<TServer>> _start = start ?? throw new ArgumentNullException(nameof(start));
    private readonly object _gate = new();
    private readonly SemaphoreSlim _startTurn = new(1, 1);
    private TServer? _server;
    private int _devices;

    public TServer? Current
    {
        get { lock (_gate) return _server; }
    }

    public int Devices
    {
        get { lock (_gate) return _devices; }
    }

    public async Task<TServer> TakeAsync(CancellationToken cancellationToken)
    {
        // A lock cannot be held across the awaited start, so this turn makes a second caller wait
        // and then find the first caller's server.
        await _startTurn.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (_gate)
                if (_server is not null)
                {
                    _devices++;
                    return _server;
                }

            // If starting throws, nothing is stored or counted and the turn is still released, so
            // the next caller tries again.
            var started = await _start().ConfigureAwait(false);
            lock (_gate)
            {
                _server = started;
                _devices++;
                return started;
            }
        }
        finally
        {
            _startTurn.Release();
        }
    }

    public async Task GiveAsync()
    {
        TServer? server = null;
        lock (_gate)
        {
            if (_devices == 0) return;
            // The server is swapped out under the lock but disposed outside it; with two devices,
            // the first give leaves one and the second disposes the server.
            if (--_devices == 0) (server, _server) = (_server, null);
        }

        if (server is not null) await server.DisposeAsync().ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        TServer? server;
        lock (_gate)
        {
            (server, _server, _devices) = (_server, null, 0);
        }

        if (server is not null) await server.DisposeAsync().ConfigureAwait(false);
    }
}
