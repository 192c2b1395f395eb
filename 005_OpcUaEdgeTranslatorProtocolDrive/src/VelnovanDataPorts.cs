using System.Net.Sockets;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>A knock at a database server's port, to tell a closed port from a server that answered and refused.</summary>
internal static class VelnovanDataPorts
{
    /// <summary>
    /// The socket error a connection to <paramref name="host"/>:<paramref name="port"/> ends with; null when the port
    /// took the connection, or nothing answered within <paramref name="timeout"/>.
    /// </summary>
    public static async Task<SocketError?> IsClosedAsync(string host, int port, TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var client = new TcpClient();
        using var waiting = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        waiting.CancelAfter(timeout);
        try
        {
            await client.ConnectAsync(host, port, waiting.Token).ConfigureAwait(false);
            return null;
        }
        catch (SocketException refused)
        {
            return refused.SocketErrorCode;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }
}
