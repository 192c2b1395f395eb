namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// One asset's lease on a shared physical serial line. Each endpoint
/// still owns its declared lifecycle and framing, while the line lends
/// the same port and monitor-style command turn to every device using it.
/// </summary>
internal sealed class GenericSerialLineLease(GenericSerialLinePool pool, GenericSerialLine line, GenericDeviceSession session) : IGenericLink
{
    private readonly GenericSerialLinePool _pool = pool;

    /// <summary>
    /// This stays 0 until the first Dispose sets it to 1. The exchange makes the release run only
    /// once.
    /// </summary>
    private int _released;

    /// <summary>
    /// The line that serves this lease.
    /// </summary>
    internal GenericSerialLine Line { get; } = line;

    /// <summary>
    /// The device served by this lease.
    /// </summary>
    internal GenericDeviceSession Session { get; } = session;

    /// <inheritdoc/>
    public bool IsConnected => Volatile.Read(ref _released) == 0 && Line.IsOpen;

    /// <inheritdoc/>
    public bool CanSend => true;

    /// <summary>
    /// Start one device's command turn on the shared line.
    /// </summary>
    public IDisposable TakeTurn() => Line.TakeTurn(Session);

    /// <inheritdoc/>
    public void Send(ReadOnlySpan<byte> bytes)
    {
        if (Volatile.Read(ref _released) != 0)
        {
            throw new ObjectDisposedException(nameof(GenericSerialLineLease));
        }

        Line.Send(bytes);
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _released, 1) == 0)
        {
            _pool.Release(this);
        }
    }
}
