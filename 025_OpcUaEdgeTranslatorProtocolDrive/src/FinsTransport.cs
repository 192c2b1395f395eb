using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// FINS over the wire — one command block out, one answer back, over the transport it was opened
/// with. Commands are sent one at a time, in order, and a wait past the response timeout comes back
/// as a timeout.
/// </summary>
internal sealed class FinsClient : IDisposable
{
    private readonly IFinsTransport _transport;
    private readonly FinsHeader _header;
    private readonly TimeSpan _responseTimeout;

    // Only stepped inside the gate — one conversation turn at a time.
    private byte _serviceId;

    /// <summary>One turn at a time: take the transport's turn, then step the service counter.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private FinsClient(IFinsTransport transport, FinsHeader header, TimeSpan responseTimeout)
    {
        _transport = transport;
        _header = header;
        _responseTimeout = responseTimeout;
    }

    /// <summary>The header every request goes out with — this station's node number as the source.</summary>
    internal FinsHeader Header => _header;

    /// <summary>True while the underlying conversation is open.</summary>
    internal bool IsOpen => _transport.IsOpen;

    /// <summary>Opens the conversation; with one, the FINS nodes it reads back are the answer.</summary>
    /// <remarks>
    /// When the transport's answer carries no nodes, the client keeps an empty header. Otherwise the
    /// configured node numbers are used when set, and the answer's nodes fill in those that are not.
    /// Both nodes must then be on 1..254, or the transport is closed and the conversation cannot open.
    /// </remarks>
    internal static async Task<FinsClient> OpenAsync(IFinsTransport transport, FinsConversation conversation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(transport);

        var responseTimeout = conversation.ResponseTimeout;
        var nodes = await transport.OpenAsync(responseTimeout, cancellationToken).ConfigureAwait(false);
        if (!nodes.CarriesNodes)
        {
            // No nodes in the answer: the header stays empty.
            return new FinsClient(transport, default, responseTimeout);
        }

        // A configured node of 0 or less means it is not set, and the node read from the answer is
        // used instead.
        var node = conversation.Node > 0 ? conversation.Node : nodes.RemoteNode;
        var sourceNode = conversation.SourceNode > 0 ? conversation.SourceNode : nodes.LocalNode;
        if (node is < 1 or > 254 || sourceNode is < 1 or > 254)
        {
            // The caller gets no client to dispose, so a failed open closes the transport here.
            transport.Dispose();
            throw new InvalidOperationException(
                "The FINS nodes cannot be read off the addresses: set the PLC's node and " +
                "this station's node on the device.");
        }

        var header = new FinsHeader((byte)conversation.Network, (byte)node, (byte)conversation.Unit,
            (byte)sourceNode);
        return new FinsClient(transport, header, responseTimeout);
    }

    /// <summary>
    /// Sends one command and waits for its answer, throwing a <see cref="TimeoutException"/> when no
    /// answer arrives inside the response timeout. Answers that are not FINS answers, or whose service
    /// id or command does not match the one asked, are skipped while the wait lasts.
    /// </summary>
    internal async Task<FinsResponse> ExecuteAsync(FinsCommand command, CancellationToken cancellationToken)
    {
        // The wait sits outside the try, so a cancelled wait never releases a slot it did not
        // take.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The turn is disposed when the try body ends, before the gate is released in the
            // finally.
            using var turn = await _transport.TakeTurnAsync(cancellationToken).ConfigureAwait(false);

            // The id is a byte and wraps from 255 to 0. Only the gate holder steps it, so no two
            // requests in flight share an id.
            var serviceId = ++_serviceId;
            await _transport.SendAsync(FinsFrame.Command(_header, serviceId, command), cancellationToken)
                .ConfigureAwait(false);

            var timeProvider = _transport.Time;
            // The deadline runs from one start time. Skipped datagrams use up the wait instead of
            // restarting it: with a 1000 ms timeout and junk arriving at 300 ms, the next receive
            // gets 700 ms.
            var started = timeProvider.GetTimestamp();
            while (true)
            {
                var remaining = _responseTimeout - timeProvider.GetElapsedTime(started);
                // A zero or negative response timeout throws here before anything is received.
                if (remaining <= TimeSpan.Zero)
                {
                    throw new TimeoutException(
                        $"The Omron PLC sent no FINS answer within {_responseTimeout.TotalMilliseconds:0} ms.");
                }

                var datagram = await _transport.ReceiveAsync(remaining, cancellationToken).ConfigureAwait(false);
                if (!FinsFrame.TryReadResponse(datagram, out var response))
                {
                    continue;   // a datagram that is not a FINS answer — try again within the wait
                }

                if (response.ServiceId != serviceId ||
                    response.MainCode != command.MainCode || response.SubCode != command.SubCode)
                {
                    continue;   // a straggler from before a retry, or one addressed elsewhere
                }

                return response;
            }
        }
        finally
        {
            // Released on timeout, cancellation and failure too, or every later command would wait
            // forever.
            _gate.Release();
        }
    }

    public void Dispose()
    {
        _transport.Dispose();
    }
}

/// <summary>
/// The Omron FINS area codes: each area has a bit code and a word code; data banks below 16 take
/// the first range and higher banks the second.
/// </summary>
internal static class FinsAreaCode
{
    /// <summary>
    /// Data memory is one area, 0x82 as words and 0x02 as bits; extended memory banks map by offset.
    /// Bank 3 as words is 0xA3, bank 3 as bits is 0x23, and bank 17 as bits is 0xE1.
    /// </summary>
    internal static byte Of(OmronMemoryArea area, int bank, bool bit)
    {
        return area switch
        {
            OmronMemoryArea.Holding => bit ? (byte)0x31 : (byte)0xB1,
            OmronMemoryArea.Work => bit ? (byte)0x32 : (byte)0xB2,
            OmronMemoryArea.Auxiliary => bit ? (byte)0x33 : (byte)0xB3,
            OmronMemoryArea.DataMemory => bit ? (byte)0x02 : (byte)0x82,
            OmronMemoryArea.ExtendedMemory => bank < 16
                ? (bit ? (byte)(0x20 + bank) : (byte)(0xA0 + bank))
                : (bit ? (byte)(0xE0 + bank - 16) : (byte)(0x60 + bank - 16)),
            _ => bit ? (byte)0x30 : (byte)0xB0,
        };
    }
}
