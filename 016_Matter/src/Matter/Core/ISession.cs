namespace Matter.Core;

/// <summary>
/// A Matter session (Matter Core spec §4.13): the unsecured session of commissioning or a secure CASE/PASE session,
/// over the connection it reads and sends on, with its ids, its node ids and its outgoing message counter.
/// </summary>
public interface ISession
{
    /// <summary>The connection the session's messages travel on.</summary>
    IConnection Connection { get; }

    /// <summary>This node's id of the session; 0 is the unsecured session.</summary>
    ushort SessionId { get; }

    /// <summary>The peer's id of the session, which outgoing messages carry.</summary>
    ushort PeerSessionId { get; }

    /// <summary>The counter the next outgoing message takes.</summary>
    uint MessageCounter { get; set; }

    ulong SourceNodeId { get; }

    ulong DestinationNodeId { get; }

    /// <summary>The peer's retransmission parameters and activity, where the session tracks them.</summary>
    MessageRetransmission? Retransmission { get; }

    /// <summary>The next datagram of the session.</summary>
    Task<byte[]> ReadAsync(CancellationToken cancellationToken);

    /// <summary>Sends one encoded message.</summary>
    Task SendAsync(byte[] message);

    /// <summary>The clock the session's waits and retransmissions run on.</summary>
    TimeProvider Time { get; }

    /// <summary>A message of the session as it goes on the wire: encrypted and authenticated over a secure session.</summary>
    byte[] Encode(MessageFrame frame);

    /// <summary>A datagram received on the session, authenticated and decrypted over a secure session.</summary>
    MessageFrame Decode(byte[] datagram);

    /// <summary>Ends the session and closes its connection.</summary>
    void Close();
}
