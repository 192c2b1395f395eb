using System.Net;
using System.Net.Sockets;

namespace Matter.Core;

/// <summary>
/// A UDP socket connected to one node's operational address, the transport of Matter messages on an
/// IP network (Matter Core spec §4.5).
/// </summary>
public sealed class UdpConnection : IConnection
{
    private readonly IPEndPoint _peer;
    private UdpClient? _client;
    private volatile bool _closed;

    public UdpConnection(IPAddress address, ushort port)
    {
        ArgumentNullException.ThrowIfNull(address);
        _peer = new IPEndPoint(address, port);
    }

    public bool IsOpen => _client != null && !_closed;

    public IConnection OpenConnection()
    {
        ObjectDisposedException.ThrowIf(_closed, this);
        if (_client == null)
        {
            var client = new UdpClient(_peer.AddressFamily);
            client.Connect(_peer);
            _client = client;
        }

        return this;
    }

    /// <summary>The next datagram from the node; null once the connection was closed.</summary>
    public async Task<byte[]> ReadAsync(CancellationToken token)
    {
        var client = _client ?? throw new InvalidOperationException("The UDP connection is not open.");
        try
        {
            var received = await client.ReceiveAsync(token).ConfigureAwait(false);
            return received.Buffer;
        }
        catch (Exception exception) when (_closed && exception is ObjectDisposedException or SocketException or OperationCanceledException)
        {
            return null!;
        }
    }

    public async Task SendAsync(byte[] message)
    {
        var client = _client ?? throw new InvalidOperationException("The UDP connection is not open.");
        ObjectDisposedException.ThrowIf(_closed, this);
        await client.SendAsync(message).ConfigureAwait(false);
    }

    public void Close()
    {
        _closed = true;
        _client?.Dispose();
    }

    public void Dispose() => Close();
}
