using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Matter.Core;

/// <summary>
/// What the unsecured and the secure sessions share: the connection, the ids, the outgoing counter
/// (which starts at a random value, Matter Core spec §4.6.1.1) and the node ids of the exchanges on it.
/// </summary>
public abstract class MatterSession : ISession
{
    protected MatterSession(IConnection connection, ushort sessionId, ushort peerSessionId)
    {
        Connection = connection ?? throw new ArgumentNullException(nameof(connection));
        SessionId = sessionId;
        PeerSessionId = peerSessionId;
        MessageCounter = (uint)RandomNumberGenerator.GetInt32(1, 1 << 28);
    }

    public IConnection Connection { get; }

    public ushort SessionId { get; }

    public ushort PeerSessionId { get; }

    public uint MessageCounter { get; set; }

    /// <summary>This node's id, as the first exchange on the session names it.</summary>
    public ulong SourceNodeId { get; set; }

    /// <summary>The peer's node id, as the first exchange on the session names it.</summary>
    public ulong DestinationNodeId { get; set; }

    public MessageRetransmission? Retransmission { get; init; }

    public TimeProvider Time { get; init; } = TimeProvider.System;

    public Task<byte[]> ReadAsync(CancellationToken cancellationToken) => Connection.ReadAsync(cancellationToken);

    public Task SendAsync(byte[] message) => Connection.SendAsync(message);

    public abstract byte[] Encode(MessageFrame frame);

    public abstract MessageFrame Decode(byte[] datagram);

    public virtual void Close() => Connection.Close();
}

/// <summary>
/// The unsecured session (session id 0, Matter Core spec §4.13.2.1) that carries session
/// establishment; its messages travel in plain text.
/// </summary>
public sealed class UnsecureSession : MatterSession
{
    public UnsecureSession(IConnection connection) : base(connection, 0, 0)
    {
    }

    /// <summary>Whether its messages ask for a reliable acknowledgement (MRP, §4.12).</summary>
    public bool UseMRP { get; init; }

    /// <summary>
    /// The message in plain text. The initiator's unsecured messages name no destination node
    /// (§4.13.2.1): the peer is the one the connection reaches.
    /// </summary>
    public override byte[] Encode(MessageFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        return frame.MessagePayload.ExchangeFlags.HasFlag(ExchangeFlags.Initiator)
            ? new MessageFrame(frame.MessageFlags, frame.SessionID, frame.SecurityFlags, frame.MessageCounter,
                frame.SourceNodeID, 0, 0, frame.MessagePayload).Serialize()
            : frame.Serialize();
    }

    public override MessageFrame Decode(byte[] datagram) => MessageFrame.Deserialize(datagram, true);
}

/// <summary>
/// A secure unicast session (CASE or PASE): the part of each message after its header is encrypted
/// with AES-128-CCM under the session key of its direction, with a 16-byte tag over the header and
/// the nonce security flags, counter and source node id (Matter Core spec §4.8).
/// </summary>
public sealed class SecureSession : MatterSession
{
    private const int TagLength = 16;

    private readonly byte[] _encryptKey;
    private readonly byte[] _decryptKey;

    /// <param name="connection">The connection the session runs on.</param>
    /// <param name="sessionId">This node's id of the session, which received messages carry.</param>
    /// <param name="peerSessionId">The peer's id of the session, which sent messages carry.</param>
    /// <param name="encryptKey">The key of the messages this node sends.</param>
    /// <param name="decryptKey">The key of the messages the peer sends.</param>
    public SecureSession(IConnection connection, ushort sessionId, ushort peerSessionId, byte[] encryptKey, byte[] decryptKey)
        : base(connection, sessionId, peerSessionId)
    {
        _encryptKey = encryptKey ?? throw new ArgumentNullException(nameof(encryptKey));
        _decryptKey = decryptKey ?? throw new ArgumentNullException(nameof(decryptKey));
    }

    public override byte[] Encode(MessageFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // The node ids of a unicast session are known to both sides, so the header carries none.
        var header = new MessageFrame(frame.MessageFlags, frame.SessionID, frame.SecurityFlags, frame.MessageCounter,
            0, 0, 0, frame.MessagePayload).SerializeHeader();
        var plain = frame.MessagePayload.Serialize();
        var cipher = new byte[plain.Length];
        var tag = new byte[TagLength];
        using (var ccm = new AesCcm(_encryptKey))
        {
            ccm.Encrypt(Nonce(frame.SecurityFlags, frame.MessageCounter, SourceNodeId), plain, cipher, tag, header);
        }

        return [.. header, .. cipher, .. tag];
    }

    /// <exception cref="CryptographicException">The message does not authenticate under the peer's key.</exception>
    public override MessageFrame Decode(byte[] datagram)
    {
        ArgumentNullException.ThrowIfNull(datagram);
        var headerLength = MessageFrame.HeaderLength(datagram);
        if (datagram.Length < headerLength + TagLength)
        {
            throw new FormatException("A secured Matter message is shorter than its header and tag.");
        }

        var header = MessageFrame.Deserialize(datagram, false);
        var cipher = datagram.AsSpan(headerLength, datagram.Length - headerLength - TagLength);
        var plain = new byte[cipher.Length];
        using (var ccm = new AesCcm(_decryptKey))
        {
            ccm.Decrypt(Nonce(header.SecurityFlags, header.MessageCounter, header.SourceNodeID != 0 ? header.SourceNodeID : DestinationNodeId),
                cipher, datagram.AsSpan(datagram.Length - TagLength), plain, datagram.AsSpan(0, headerLength));
        }

        return new MessageFrame(header.MessageFlags, header.SessionID, header.SecurityFlags, header.MessageCounter,
            header.SourceNodeID, header.DestinationNodeID, header.DestinationGroupID, MessagePayload.Deserialize(plain));
    }

    public override void Close()
    {
        CryptographicOperations.ZeroMemory(_encryptKey);
        CryptographicOperations.ZeroMemory(_decryptKey);
        base.Close();
    }

    /// <summary>The 13-byte nonce: security flags, counter (little-endian), source node id (little-endian).</summary>
    internal static byte[] Nonce(SecurityFlags flags, uint counter, ulong sourceNodeId)
    {
        var nonce = new byte[13];
        nonce[0] = (byte)flags;
        BinaryPrimitives.WriteUInt32LittleEndian(nonce.AsSpan(1), counter);
        BinaryPrimitives.WriteUInt64LittleEndian(nonce.AsSpan(5), sourceNodeId);
        return nonce;
    }
}
