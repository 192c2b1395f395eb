namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// The right to use an instrument's connection: one caller at a time. A turn keeps every
/// other caller waiting in line and is released when disposed.
/// </summary>
internal sealed class ScpiTurn : IDisposable
{
    private readonly SemaphoreSlim _gate;
    /// <summary>
    /// 0 until the first Dispose. The exchange lets a double Dispose release the gate only once.
    /// </summary>
    private int _disposed;

    private ScpiTurn(SemaphoreSlim gate) => _gate = gate;

    /// <summary>Waits for the turn.</summary>
    public static async ValueTask<IDisposable> TakeAsync(SemaphoreSlim gate, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(gate);

        // If cancelled while waiting, no permit is taken and no turn is created, so there is
        // nothing to release.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);

        return new ScpiTurn(gate);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _gate.Release();
        }
    }
}
