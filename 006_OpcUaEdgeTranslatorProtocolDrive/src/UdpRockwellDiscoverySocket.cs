/*
 * Sends discovery payloads as IPv4 broadcasts to the EtherNet/IP port and returns each received
 * datagram with its sender's address, both directions sharing one UdpClient.
 */
using System.Net;
using System.Net.Sockets;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

// A broadcast-capable IRockwellDiscoverySocket over a UdpClient.
internal sealed class UdpRockwellDiscoverySocket : IRockwellDiscoverySocket
{
    private const int EthernetIpPort = 44818;

    private readonly UdpClient _client = new(AddressFamily.InterNetwork) { EnableBroadcast = true };
    /// <summary>
    /// 0 while live and 1 once disposed; after that, both calls throw ObjectDisposedException.
    /// </summary>
    private int _disposed;

    public async ValueTask SendAsync(IPAddress broadcastAddress, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        await _client.SendAsync(payload, new IPEndPoint(broadcastAddress, EthernetIpPort), cancellationToken)
            .ConfigureAwait(false);
    }

    public async ValueTask<RockwellDiscoveryResponse> ReceiveAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        var result = await _client.ReceiveAsync(cancellationToken).ConfigureAwait(false);
        return new RockwellDiscoveryResponse(result.RemoteEndPoint.Address, result.Buffer);
    }

    public ValueTask DisposeAsync()
    {
        // Exchange lets only the first of several or concurrent DisposeAsync calls dispose the
        // client; the rest just return.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _client.Dispose();
        }

        return ValueTask.CompletedTask;
    }
}
