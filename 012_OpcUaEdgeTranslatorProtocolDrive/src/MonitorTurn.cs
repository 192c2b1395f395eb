namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// A turn held on a monitor: taken on the calling thread, released by disposing it on the same
/// thread, after the release action has run.
/// </summary>
internal sealed class MonitorTurn : IDisposable
{
    private readonly object _gate;
    private readonly Action? _released;
    private int _disposed;

    private MonitorTurn(object gate, Action? released)
    {
        _gate = gate;
        _released = released;
    }

    /// <summary>Waits for the monitor and holds it until the turn is disposed.</summary>
    public static MonitorTurn Take(object gate, Action? released = null)
    {
        ArgumentNullException.ThrowIfNull(gate);
        Monitor.Enter(gate);
        return new MonitorTurn(gate, released);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        try
        {
            _released?.Invoke();
        }
        finally
        {
            Monitor.Exit(_gate);
        }
    }
}
