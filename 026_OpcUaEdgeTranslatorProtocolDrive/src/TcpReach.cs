using System.Net.Sockets;

namespace Lab.Desktop.Application.EdgeRuntime.Common;

/// <summary>
/// Whether something answers a TCP connect on a host and port within a time limit: the socket
/// error that stood in the way, or null once a connection opened (and was closed again).
/// </summary>
internal static class TcpReach
{
    public static async Task<SocketError?> ProbeAsync(string host, int port, TimeSpan timeout, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        using var window = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        window.CancelAfter(timeout);
        using var client = new TcpClient();
        try
        {
            await client.ConnectAsync(host, port, window.Token).ConfigureAwait(false);
            return null;
        }
        catch (SocketException exception)
        {
            return exception.SocketErrorCode;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The limit passed with no answer either way.
            return SocketError.TimedOut;
        }
    }
}
