using System.Buffers.Binary;

namespace Matter.Core;

/// <summary>
/// One Matter message (Matter Core spec §4.4): the message header, and the protocol header with
/// its application payload. Over a secure session the part after the message header travels
/// encrypted; <see cref="ISession.Encode"/> and <see cref="ISession.Decode"/> do that.
/// </summary>
public sealed class MessageFrame
{
    /// <summary>Message flags, session id, security flags and counter: the fixed part of the header.</summary>
    internal const int FixedHeaderLength = 8;

    public MessageFrame(MessageFlags messageFlags, ushort sessionId, SecurityFlags securityFlags, uint messageCounter,
        ulong sourceNodeId, ulong destinationNodeId, ushort destinationGroupId, MessagePayload messagePayload)
    {
        MessageFlags = messageFlags;
        SessionID = sessionId;
        SecurityFlags = securityFlags;
        MessageCounter = messageCounter;
        SourceNodeID = sourceNodeId;
        DestinationNodeID = destinationNodeId;
        DestinationGroupID = destinationGroupId;
        MessagePayload = messagePayload;
    }

    public MessageFlags MessageFlags { get; }

    public ushort SessionID { get; }

    public SecurityFlags SecurityFlags { get; }

    public uint MessageCounter { get; }

    /// <summary>The sender's node id; 0 when the header carries none.</summary>
    public ulong SourceNodeID { get; }

    /// <summary>The receiver's node id; 0 when the header carries none.</summary>
    public ulong DestinationNodeID { get; }

    public ushort DestinationGroupID { get; }

    public MessagePayload MessagePayload { get; }

    /// <summary>
    /// Whether the message is the secure channel's status report (§4.11.1): the answer a node
    /// gives in place of the message that was asked for when it refuses or fails a request.
    /// </summary>
    public static bool IsError(MessageFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        if (frame.MessagePayload.ProtocolId != 0 || frame.MessagePayload.OpCode != ProtocolOpCode.StatusReport)
        {
            return false;
        }

        var report = SecureChannelStatusReport.Read(frame.MessagePayload.ApplicationPayload.Serialize());
        return report is null || report.GeneralCode != 0;
    }

    /// <summary>
    /// The message header, with the node ids the flags announce: the source node id when it is
    /// not 0, the destination node id when it is not 0 (or the group id of a group message).
    /// </summary>
    internal byte[] SerializeHeader()
    {
        var flags = MessageFlags & ~(MessageFlags.SourceNodeID | MessageFlags.DestinationNodeID | MessageFlags.DestinationGroupID);
        if (SourceNodeID != 0)
        {
            flags |= MessageFlags.SourceNodeID;
        }

        if (DestinationNodeID != 0)
        {
            flags |= MessageFlags.DestinationNodeID;
        }
        else if (DestinationGroupID != 0)
        {
            flags |= MessageFlags.DestinationGroupID;
        }

        var header = new List<byte>(FixedHeaderLength + 16) { (byte)flags };
        Span<byte> buffer = stackalloc byte[8];
        BinaryPrimitives.WriteUInt16LittleEndian(buffer, SessionID);
        header.AddRange(buffer[..2].ToArray());
        header.Add((byte)SecurityFlags);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer, MessageCounter);
        header.AddRange(buffer[..4].ToArray());
        if (flags.HasFlag(MessageFlags.SourceNodeID))
        {
            BinaryPrimitives.WriteUInt64LittleEndian(buffer, SourceNodeID);
            header.AddRange(buffer.ToArray());
        }

        if (flags.HasFlag(MessageFlags.DestinationNodeID))
        {
            BinaryPrimitives.WriteUInt64LittleEndian(buffer, DestinationNodeID);
            header.AddRange(buffer.ToArray());
        }
        else if (flags.HasFlag(MessageFlags.DestinationGroupID))
        {
            BinaryPrimitives.WriteUInt16LittleEndian(buffer, DestinationGroupID);
            header.AddRange(buffer[..2].ToArray());
        }

        return [.. header];
    }

    /// <summary>The whole message in plain text: the header followed by the protocol header and payload.</summary>
    internal byte[] Serialize() => [.. SerializeHeader(), .. MessagePayload.Serialize()];

    /// <summary>
    /// Reads a message. Without <paramref name="withPayload"/> only the header is read (the rest may
    /// be encrypted) and the payload is left empty; <see cref="HeaderLength"/> tells where it starts.
    /// </summary>
    /// <exception cref="FormatException">The datagram is shorter than its header says.</exception>
    public static MessageFrame Deserialize(byte[] datagram, bool withPayload)
    {
        ArgumentNullException.ThrowIfNull(datagram);
        var length = HeaderLength(datagram);
        var flags = (MessageFlags)datagram[0];
        var offset = FixedHeaderLength;
        ulong source = 0;
        ulong destination = 0;
        ushort group = 0;
        if (flags.HasFlag(MessageFlags.SourceNodeID))
        {
            source = BinaryPrimitives.ReadUInt64LittleEndian(datagram.AsSpan(offset, 8));
            offset += 8;
        }

        if (flags.HasFlag(MessageFlags.DestinationNodeID))
        {
            destination = BinaryPrimitives.ReadUInt64LittleEndian(datagram.AsSpan(offset, 8));
        }
        else if (flags.HasFlag(MessageFlags.DestinationGroupID))
        {
            group = BinaryPrimitives.ReadUInt16LittleEndian(datagram.AsSpan(offset, 2));
        }

        return new MessageFrame(
            flags,
            BinaryPrimitives.ReadUInt16LittleEndian(datagram.AsSpan(1, 2)),
            (SecurityFlags)datagram[3],
            BinaryPrimitives.ReadUInt32LittleEndian(datagram.AsSpan(4, 4)),
            source,
            destination,
            group,
            withPayload ? MessagePayload.Deserialize(datagram.AsSpan(length)) : MessagePayload.Empty);
    }

    /// <summary>The length of the message header at the start of <paramref name="datagram"/>.</summary>
    internal static int HeaderLength(ReadOnlySpan<byte> datagram)
    {
        if (datagram.Length < FixedHeaderLength)
        {
            throw new FormatException("A Matter message is shorter than its header.");
        }

        var flags = (MessageFlags)datagram[0];
        var length = FixedHeaderLength
            + (flags.HasFlag(MessageFlags.SourceNodeID) ? 8 : 0)
            + (flags.HasFlag(MessageFlags.DestinationNodeID) ? 8 : flags.HasFlag(MessageFlags.DestinationGroupID) ? 2 : 0);
        if (((SecurityFlags)datagram[3]).HasFlag(SecurityFlags.MessageExtensions))
        {
            if (datagram.Length < length + 2)
            {
                throw new FormatException("A Matter message is shorter than its header.");
            }

            length += 2 + BinaryPrimitives.ReadUInt16LittleEndian(datagram[length..]);
        }

        if (datagram.Length < length)
        {
            throw new FormatException("A Matter message is shorter than its header.");
        }

        return length;
    }
}

/// <summary>
/// The protocol header of a message (Matter Core spec §4.4.3) and the application payload after it.
/// </summary>
public sealed class MessagePayload
{
    internal static MessagePayload Empty => new(0, 0, 0, 0, 0, 0, null);

    public MessagePayload(ExchangeFlags exchangeFlags, ProtocolOpCode opCode, ushort exchangeId, ushort protocolId,
        uint acknowledgedMessageCounter, ushort protocolVendorId, MatterTLV? applicationPayload)
    {
        ExchangeFlags = exchangeFlags;
        OpCode = opCode;
        ExchangeId = exchangeId;
        ProtocolId = protocolId;
        AcknowledgedMessageCounter = acknowledgedMessageCounter;
        ProtocolVendorId = protocolVendorId;
        ApplicationPayload = applicationPayload ?? new MatterTLV();
    }

    public ExchangeFlags ExchangeFlags { get; }

    public ProtocolOpCode OpCode { get; }

    public ushort ExchangeId { get; }

    public ushort ProtocolId { get; }

    /// <summary>The counter of the message this one acknowledges, when it carries the Acknowledgement flag.</summary>
    public uint AcknowledgedMessageCounter { get; }

    public ushort ProtocolVendorId { get; }

    /// <summary>The application payload; a status report's bytes are held as they came.</summary>
    public MatterTLV ApplicationPayload { get; }

    internal byte[] Serialize()
    {
        var flags = ExchangeFlags & ~ExchangeFlags.VendorPresent;
        if (ProtocolVendorId != 0)
        {
            flags |= ExchangeFlags.VendorPresent;
        }

        var bytes = new List<byte> { (byte)flags, (byte)OpCode, (byte)ExchangeId, (byte)(ExchangeId >> 8) };
        if (flags.HasFlag(ExchangeFlags.VendorPresent))
        {
            bytes.Add((byte)ProtocolVendorId);
            bytes.Add((byte)(ProtocolVendorId >> 8));
        }

        bytes.Add((byte)ProtocolId);
        bytes.Add((byte)(ProtocolId >> 8));
        if (flags.HasFlag(ExchangeFlags.Acknowledgement))
        {
            Span<byte> counter = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(counter, AcknowledgedMessageCounter);
            bytes.AddRange(counter.ToArray());
        }

        bytes.AddRange(ApplicationPayload.Serialize());
        return [.. bytes];
    }

    internal static MessagePayload Deserialize(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 6)
        {
            throw new FormatException("A Matter protocol header is shorter than 6 bytes.");
        }

        var flags = (ExchangeFlags)bytes[0];
        var opCode = (ProtocolOpCode)bytes[1];
        var exchangeId = BinaryPrimitives.ReadUInt16LittleEndian(bytes[2..]);
        var offset = 4;
        ushort vendor = 0;
        if (flags.HasFlag(ExchangeFlags.VendorPresent))
        {
            vendor = BinaryPrimitives.ReadUInt16LittleEndian(bytes[offset..]);
            offset += 2;
        }

        if (bytes.Length < offset + 2)
        {
            throw new FormatException("A Matter protocol header is cut short.");
        }

        var protocolId = BinaryPrimitives.ReadUInt16LittleEndian(bytes[offset..]);
        offset += 2;
        uint acknowledged = 0;
        if (flags.HasFlag(ExchangeFlags.Acknowledgement))
        {
            if (bytes.Length < offset + 4)
            {
                throw new FormatException("A Matter protocol header is cut short.");
            }

            acknowledged = BinaryPrimitives.ReadUInt32LittleEndian(bytes[offset..]);
            offset += 4;
        }

        if (flags.HasFlag(ExchangeFlags.SecuredExtensions))
        {
            if (bytes.Length < offset + 2)
            {
                throw new FormatException("A Matter protocol header is cut short.");
            }

            offset += 2 + BinaryPrimitives.ReadUInt16LittleEndian(bytes[offset..]);
        }

        if (bytes.Length < offset)
        {
            throw new FormatException("A Matter protocol header is cut short.");
        }

        return new MessagePayload(flags, opCode, exchangeId, protocolId, acknowledged, vendor,
            new MatterTLV(bytes[offset..].ToArray()));
    }
}
