/*
 * Listens on a local UDP port and passes every accepted datagram to a device session. Open
 * resolves an optional sender filter and binds the port; the constructor marks the session
 * connected and starts a background reader. The reader hands each datagram to the session and then
 * marks its end. Dispose closes the socket, which ends the blocking receive.
 */
using System.Net;
using System.Net.Sockets;
using Lab.Desktop.Domain.Components.Communication.Configuration;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// A device heard on a local UDP port: every datagram (from the endpoint's sender, when it names
/// one) is one message to the device's session. The link sends nothing.
/// </summary>
internal sealed class GenericUdpLink : IGenericLink
{
    private readonly UdpClient _client;
    private readonly GenericDeviceSession _session;
    /// <summary>
    /// An empty array accepts datagrams from any sender.
    /// </summary>
    private readonly IPAddress[] _senders;
    /// <summary>
    /// Turns are taken through MonitorTurn on this object; the reader thread never takes it.
    /// </summary>
    private readonly object _turnGate = new();
    private readonly Thread _reader;
    private volatile bool _closed;

    private GenericUdpLink(UdpClient client, GenericDeviceSession session, IPAddress[] senders)
    {
        _client = client;
        _session = session;
        _senders = senders;
        _session.MarkConnected();
        _reader = new Thread(ReadLoop) { IsBackground = true, Name = "Generic UDP " + session.Endpoint.Port };
        GenericTcpLink.WithoutCallerContext(_reader.Start);
    }

    public bool IsConnected => !_closed;

    public bool CanSend => false;

    /// <summary>Binds the endpoint's local port; a port already taken fails the call.</summary>
    public static GenericUdpLink Open(GenericEndpoint endpoint, GenericDeviceSession session)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        ArgumentNullException.ThrowIfNull(session);
        // An empty host means no filter. An IP literal is used directly; any other name goes
        // through DNS, which may return several addresses or throw.
        var senders = string.IsNullOrWhiteSpace(endpoint.Host)
            ? []
            : IPAddress.TryParse(endpoint.Host, out var literal) ? [literal] : Dns.GetHostAddresses(endpoint.Host);
        // A port that is already taken throws here, before the session is marked connected.
        return new GenericUdpLink(new UdpClient(endpoint.Port), session, senders);
    }

    public IDisposable TakeTurn() => MonitorTurn.Take(_turnGate);

    public void Send(ReadOnlySpan<byte> bytes) =>
        throw new InvalidOperationException("A UDP listener sends nothing.");

    public void Dispose()
    {
        _closed = true;
        // Disposing the client makes the blocking Receive throw, which ends the loop. The join is
        // bounded to 2 seconds and skipped on the reader thread itself.
        _client.Dispose();
        if (!ReferenceEquals(Thread.CurrentThread, _reader))
        {
            _reader.Join(TimeSpan.FromSeconds(2));
        }
    }

    private void ReadLoop()
    {
        var from = new IPEndPoint(IPAddress.Any, 0);
        while (!_closed)
        {
            try
            {
                var datagram = _client.Receive(ref from);
                // Datagrams from senders that are not listed are dropped without notice.
                if (_senders.Length > 0 && !_senders.Any(sender => sender.Equals(from.Address)))
                {
                    continue;
                }

                _session.Receive(datagram);
                // Marking the end after each datagram makes every datagram exactly one message.
                _session.EndOfDatagram();
            }
            catch (Exception exception) when (exception is SocketException or ObjectDisposedException)
            {
                break;
            }
        }

        // Set here too, so IsConnected turns false when a socket error ends the loop without
        // Dispose.
        _closed = true;
    }
}
