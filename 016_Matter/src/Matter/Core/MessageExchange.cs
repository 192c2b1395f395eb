using System.Security.Cryptography;
using System.Threading.Channels;

namespace Matter.Core;

/// <summary>
/// One exchange of messages on a session (Matter Core spec §4.10): this node sends a message and
/// waits for the peer's answer on the same exchange id. Over MRP (§4.12) a reliable message is sent
/// again after each backoff until the peer acknowledges it, and at most
/// <see cref="MessageRetransmission.MaxTransmissions"/> times; the peer's reliable messages are
/// acknowledged with a standalone acknowledgement.
/// </summary>
public sealed class MessageExchange : IDisposable
{
    /// <summary>How long an answer is waited for when the caller names no wait.</summary>
    internal static readonly TimeSpan DefaultResponseWait = TimeSpan.FromSeconds(10);

    private const byte InteractionModelProtocol = 1;
    private const byte InteractionModelRevision = 12;

    private readonly ISession _session;
    private readonly SessionExchanges _exchanges;
    private readonly bool _initiator;
    private readonly Channel<MessageFrame> _received = Channel.CreateUnbounded<MessageFrame>();
    private readonly object _gate = new();
    private TaskCompletionSource _acknowledged = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private uint? _awaitingAcknowledgement;
    private int _repeated;
    private bool _disposed;

    internal MessageExchange(ushort exchangeId, ISession session, bool initiator = true)
    {
        ExchangeId = exchangeId;
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _initiator = initiator;
        _exchanges = SessionExchanges.For(session);
        _exchanges.Open(this);
    }

    internal ushort ExchangeId { get; }

    /// <summary>Whether the last message went unacknowledged after every transmission MRP allows.</summary>
    internal bool GaveUp { get; private set; }

    /// <summary>How often the last message was sent.</summary>
    internal int LastMessageTransmissions { get; private set; }

    /// <summary>Whether the peer acknowledged the last message.</summary>
    internal bool LastMessageAcknowledged { get; private set; }

    /// <summary>How often the peer sent a message of this exchange again, which it does when it saw no acknowledgement.</summary>
    internal int RepeatedMessagesReceived => Volatile.Read(ref _repeated);

    /// <summary>How many retransmissions of this node's messages the exchange needed in all.</summary>
    internal int Retransmissions { get; private set; }

    /// <summary>Whether this node's messages ask the peer for an acknowledgement.</summary>
    private bool Reliable => _session is SecureSession || _session is UnsecureSession { UseMRP: true };

    /// <summary>
    /// Sends one message on the exchange and returns the peer's answer, or null when none came within
    /// <paramref name="responseWait"/> or the peer never acknowledged the message (<see cref="GaveUp"/>).
    /// </summary>
    /// <exception cref="ChannelClosedException">The session's transport ended; its failure is the inner exception.</exception>
    internal async Task<MessageFrame?> SendAndReceiveMessageAsync(MatterTLV payload, byte protocolId,
        ProtocolOpCode opCode, TimeSpan? responseWait = null)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ObjectDisposedException.ThrowIf(_disposed, this);
        var wait = responseWait ?? DefaultResponseWait;
        using var window = new CancellationTokenSource(wait, _session.Time);

        var flags = (_initiator ? ExchangeFlags.Initiator : 0) | (Reliable ? ExchangeFlags.Reliability : 0);
        var frame = _exchanges.NewFrame(new MessagePayload(flags, opCode, ExchangeId, protocolId, 0, 0, payload));
        var encoded = _session.Encode(frame);
        Task acknowledged;
        lock (_gate)
        {
            _acknowledged = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _awaitingAcknowledgement = Reliable ? frame.MessageCounter : null;
            acknowledged = _acknowledged.Task;
        }

        GaveUp = false;
        LastMessageAcknowledged = false;
        LastMessageTransmissions = 0;
        var retransmission = _session.Retransmission ?? new MessageRetransmission(null, null, _session.Time);
        while (true)
        {
            await _session.SendAsync(encoded).ConfigureAwait(false);
            LastMessageTransmissions++;
            if (LastMessageTransmissions > 1)
            {
                Retransmissions++;
            }

            if (!Reliable)
            {
                break;
            }

            // The answer itself stops the retransmissions as well: it carries the acknowledgement.
            var answered = _received.Reader.WaitToReadAsync(window.Token).AsTask();
            var backoff = Task.Delay(retransmission.BackoffTime(LastMessageTransmissions), _session.Time, window.Token);
            await Task.WhenAny(acknowledged, answered, backoff).ConfigureAwait(false);
            if (acknowledged.IsCompleted || answered.IsCompleted || window.IsCancellationRequested)
            {
                break;
            }

            if (LastMessageTransmissions >= MessageRetransmission.MaxTransmissions)
            {
                GaveUp = true;
                return null;
            }

            MatterDiagnosticLog.WriteLine(_session, "Message exchange", "Message {0} of exchange {1} not acknowledged; sending it again ({2}).",
                frame.MessageCounter, ExchangeId, LastMessageTransmissions + 1);
        }

        try
        {
            return await _received.Reader.ReadAsync(window.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (window.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>Sends an Invoke Request of one command (Matter Core spec §10.7.9) and returns the peer's answer.</summary>
    internal Task<MessageFrame?> SendCommandAsync(ushort endpoint, uint cluster, ushort command, object[]? fields,
        TimeSpan? responseWait = null)
    {
        var request = new MatterTLV();
        request.AddStructure();
        request.AddBool(0, false);
        request.AddBool(1, false);
        request.AddArray(2);
        request.AddStructure();
        request.AddList(0);
        request.AddUInt16(0, endpoint);
        request.AddUInt32(1, cluster);
        request.AddUInt32(2, command);
        request.EndContainer();
        request.AddStructure(1);
        for (var index = 0; index < (fields?.Length ?? 0); index++)
        {
            InvokeResponseReader.AddField(request, index, fields![index]);
        }

        request.EndContainer();
        request.EndContainer();
        request.EndContainer();
        request.AddUInt8(255, InteractionModelRevision);
        request.EndContainer();
        return SendAndReceiveMessageAsync(request, InteractionModelProtocol, ProtocolOpCode.InvokeRequest, responseWait);
    }

    /// <summary>Acknowledges a message of the peer that asked for it, with a standalone acknowledgement.</summary>
    internal Task AcknowledgeReliableMessageAsync(MessageFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        if (!frame.MessagePayload.ExchangeFlags.HasFlag(ExchangeFlags.Reliability))
        {
            return Task.CompletedTask;
        }

        return _exchanges.SendAcknowledgementAsync(_exchanges.AcknowledgementFrame(frame.MessageCounter, ExchangeId, _initiator));
    }

    /// <summary>Takes a message of this exchange from the session: an acknowledgement ends the retransmissions, any other message is the answer.</summary>
    internal Task ReceiveAsync(MessageFrame message)
    {
        var payload = message.MessagePayload;
        if (payload.ExchangeFlags.HasFlag(ExchangeFlags.Acknowledgement))
        {
            lock (_gate)
            {
                if (_awaitingAcknowledgement == payload.AcknowledgedMessageCounter)
                {
                    _awaitingAcknowledgement = null;
                    LastMessageAcknowledged = true;
                    _acknowledged.TrySetResult();
                }
            }
        }

        if (payload.ProtocolId == 0 && payload.OpCode == ProtocolOpCode.Acknowledgement)
        {
            return Task.CompletedTask;
        }

        _received.Writer.TryWrite(message);
        return Task.CompletedTask;
    }

    /// <summary>Counts a message the peer sent again.</summary>
    internal void NoteRepeatedMessage() => Interlocked.Increment(ref _repeated);

    /// <summary>Ends the delivery of messages: a waiting send fails with <paramref name="failure"/>, or ends when it is null.</summary>
    internal void EndDelivery(Exception? failure) => _received.Writer.TryComplete(failure);

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _exchanges.Close(this);
        _received.Writer.TryComplete();
    }
}

/// <summary>Opens exchanges on a session.</summary>
public static class SessionExchangeExtensions
{
    private static int _nextExchangeId = RandomNumberGenerator.GetInt32(0, ushort.MaxValue + 1);

    /// <summary>
    /// Opens an exchange on the session as its initiator. The first exchange names the node ids of
    /// the session: this node's, and the peer's.
    /// </summary>
    internal static MessageExchange CreateExchange(this ISession session, ulong sourceNodeId, ulong destinationNodeId)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (session is MatterSession { SourceNodeId: 0, DestinationNodeId: 0 } matterSession)
        {
            matterSession.SourceNodeId = sourceNodeId;
            matterSession.DestinationNodeId = destinationNodeId;
        }

        return new MessageExchange((ushort)Interlocked.Increment(ref _nextExchangeId), session);
    }
}
