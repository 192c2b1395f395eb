/*
 * Wraps the SDK DiscoveryClient for one FindServers exchange. OpenAsync must run once before
 * FindServersAsync, and both calls reject use after disposal. DisposeAsync detaches the client
 * atomically, closes it within 500 ms, ignores close failures and always disposes it.
 */
using Opc.Ua;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

internal sealed class SdkOpcUaServerDiscoveryClient : IOpcUaServerDiscoveryClient
{
    private static readonly TimeSpan CleanupTimeout = TimeSpan.FromMilliseconds(500);

    private DiscoveryClient? _client;
    private int _disposed;

    public async Task OpenAsync(Uri discoveryUri, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

        // Each instance opens at most one client; a second OpenAsync throws instead of replacing
        // it.
        if (_client is not null)
        {
            throw new InvalidOperationException("The OPC UA discovery client is already open.");
        }

        DiscoveryClient client = await DiscoveryClient.CreateAsync(
                discoveryUri,
                Program.Telemetry,
                DiagnosticsMasks.None,
                cancellationToken)
            .ConfigureAwait(false);

        _client = client;
    }

    public async Task<IReadOnlyList<ApplicationDescription>> FindServersAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

        DiscoveryClient client = _client
            ?? throw new InvalidOperationException("The OPC UA discovery client is not open.");

        // Copies the SDK collection into an array, so the returned list no longer depends on the
        // client.
        return (await client.FindServersAsync(null, cancellationToken).ConfigureAwait(false)).ToArray();
    }

    public async ValueTask DisposeAsync()
    {
        // Later and concurrent calls return at once, so the client is closed and disposed only
        // once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        DiscoveryClient? client = Interlocked.Exchange(ref _client, null);

        if (client is null)
        {
            return;
        }

        try
        {
            using var cleanup = new CancellationTokenSource(CleanupTimeout);
            await client.CloseAsync(cleanup.Token).ConfigureAwait(false);
        }
        catch
        {
            // Abandonment of a fresh discovery exchange is not actionable.
        }
        finally
        {
            client.Dispose();
        }
    }
}
