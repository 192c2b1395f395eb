// Stand-in for libplctag (the .NET wrapper of the libplctag C library): the EtherNet/IP session behind its tags,
// written from the public EtherNet/IP and CIP specifications. One TCP session per gateway (port 44818), registered
// with RegisterSession (0x65); every request is an unconnected CIP message in SendRRData (0x6F), sent through an
// Unconnected Send (0x52) to the Connection Manager when the tag has a path, straight to the Message Router otherwise.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Sockets;

namespace libplctag;

internal sealed class EipSession : IDisposable
{
    private const int Port = 44818;

    private static readonly ConcurrentDictionary<string, EipSession> Sessions = new(StringComparer.OrdinalIgnoreCase);

    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string _gateway;
    private TcpClient? _client;
    private NetworkStream? _stream;
    private uint _handle;

    private EipSession(string gateway) => _gateway = gateway;

    /// <summary>The CIP reply to a request: the service's data, or a <see cref="CipFailure"/> for a failing status.</summary>
    internal static async Task<CipReply> RequestAsync(string gateway, byte[] route, byte[] request, CancellationToken cancellationToken)
    {
        EipSession session = Sessions.GetOrAdd(gateway, name => new EipSession(name));
        await session._gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        byte[] message = route.Length == 0 ? request : UnconnectedSend(request, route);
        try
        {
            bool reused = session._stream is not null;
            try
            {
                return CipReply.Read(await session.ExchangeAsync(message, cancellationToken).ConfigureAwait(false));
            }
            catch (Exception exception) when (reused && exception is IOException or SocketException or EndOfStreamException)
            {
                // A session the device has since closed: the request is sent once more over a new one.
                session.Close();
                return CipReply.Read(await session.ExchangeAsync(message, cancellationToken).ConfigureAwait(false));
            }
        }
        catch (Exception exception) when (exception is IOException or SocketException or OperationCanceledException or EndOfStreamException)
        {
            // A broken or timed-out exchange leaves the stream out of step: the next request opens a new session.
            session.Close();
            throw;
        }
        finally
        {
            session._gate.Release();
        }
    }

    /// <summary>The CIP request path a route such as <c>1,0</c> or <c>18,10.0.0.5</c> names: one port segment per pair.</summary>
    internal static byte[] RouteOf(string? path)
    {
        var bytes = new List<byte>();
        string[] parts = (path ?? string.Empty).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i + 1 < parts.Length; i += 2)
        {
            int port = int.Parse(parts[i], System.Globalization.CultureInfo.InvariantCulture);
            if (port < 15 && byte.TryParse(parts[i + 1], out byte link))
            {
                bytes.Add((byte)port);
                bytes.Add(link);
                continue;
            }

            // An extended link address (an IP address, say): its length, the port when it does not fit, then the text.
            byte[] address = System.Text.Encoding.ASCII.GetBytes(parts[i + 1]);
            bytes.Add((byte)(0x10 | Math.Min(port, 15)));
            bytes.Add((byte)address.Length);
            if (port >= 15)
            {
                bytes.Add((byte)port);
                bytes.Add((byte)(port >> 8));
            }

            bytes.AddRange(address);
            if (bytes.Count % 2 != 0)
            {
                bytes.Add(0);
            }
        }

        return [.. bytes];
    }

    public void Dispose() => Close();

    private async Task<byte[]> ExchangeAsync(byte[] cip, CancellationToken cancellationToken)
    {
        if (_stream is null)
        {
            _client = new TcpClient();
            await _client.ConnectAsync(_gateway, Port, cancellationToken).ConfigureAwait(false);
            _stream = _client.GetStream();
            // RegisterSession: protocol version 1, no options; the reply carries the session handle.
            (_handle, _) = await CommandAsync(0x65, [0x01, 0x00, 0x00, 0x00], cancellationToken).ConfigureAwait(false);
        }

        // SendRRData: interface handle 0, timeout 0, two items: a null address and the unconnected message.
        byte[] data = new byte[16 + cip.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(6), 2);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(12), 0xB2);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(14), (ushort)cip.Length);
        cip.CopyTo(data, 16);
        (_, byte[] reply) = await CommandAsync(0x6F, data, cancellationToken).ConfigureAwait(false);

        // The reply's items: the interface handle and timeout, the count, then each item's type, length and data.
        int at = 8;
        int count = BinaryPrimitives.ReadUInt16LittleEndian(reply.AsSpan(6));
        for (int item = 0; item < count; item++)
        {
            ushort type = BinaryPrimitives.ReadUInt16LittleEndian(reply.AsSpan(at));
            int length = BinaryPrimitives.ReadUInt16LittleEndian(reply.AsSpan(at + 2));
            if (type == 0xB2)
            {
                return reply[(at + 4)..(at + 4 + length)];
            }

            at += 4 + length;
        }

        throw new CipFailure(Status.ErrorBadReply);
    }

    /// <summary>Sends one encapsulation command and answers the session handle and data of its reply.</summary>
    private async Task<(uint Handle, byte[] Data)> CommandAsync(ushort command, byte[] data, CancellationToken cancellationToken)
    {
        byte[] frame = new byte[24 + data.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(frame, command);
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(2), (ushort)data.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(4), _handle);
        data.CopyTo(frame, 24);
        await _stream!.WriteAsync(frame, cancellationToken).ConfigureAwait(false);

        byte[] header = new byte[24];
        await _stream.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
        byte[] reply = new byte[BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(2))];
        await _stream.ReadExactlyAsync(reply, cancellationToken).ConfigureAwait(false);
        if (BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8)) != 0)
        {
            // The device refused the encapsulation command itself.
            throw new CipFailure(Status.ErrorBadConnection);
        }

        return (BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4)), reply);
    }

    /// <summary>An Unconnected Send to the Connection Manager (class 6, instance 1) carrying the request along the route.</summary>
    private static byte[] UnconnectedSend(byte[] request, byte[] route)
    {
        var message = new List<byte> { 0x52, 0x02, 0x20, 0x06, 0x24, 0x01, 0x0A, 0xF0, (byte)request.Length, (byte)(request.Length >> 8) };
        message.AddRange(request);
        if (request.Length % 2 != 0)
        {
            message.Add(0);
        }

        message.Add((byte)(route.Length / 2));
        message.Add(0);
        message.AddRange(route);
        return [.. message];
    }

    private void Close()
    {
        _stream?.Dispose();
        _client?.Dispose();
        _stream = null;
        _client = null;
        _handle = 0;
    }
}

/// <summary>A CIP reply: its general status, its extended status and its data.</summary>
internal sealed record CipReply(byte General, ushort Extended, byte[] Data)
{
    internal static CipReply Read(byte[] reply)
    {
        if (reply.Length < 4)
        {
            throw new CipFailure(Status.ErrorBadReply);
        }

        int extendedWords = reply[3];
        ushort extended = extendedWords > 0 ? BinaryPrimitives.ReadUInt16LittleEndian(reply.AsSpan(4)) : (ushort)0;
        return new CipReply(reply[2], extended, reply[(4 + (2 * extendedWords))..]);
    }

    /// <summary>
    /// The reply's data, or the failure its status stands for: an unknown name or path is not found, an index past an
    /// array's end out of bounds, a refused access not allowed, an unsupported service unsupported.
    /// </summary>
    internal byte[] DataOrThrow(bool partialIsSuccess = false)
    {
        Status status = General switch
        {
            0x00 => Status.Ok,
            0x06 when partialIsSuccess => Status.Ok,
            0x04 or 0x05 => Status.ErrorNotFound,
            0x08 => Status.ErrorUnsupported,
            0x0F => Status.ErrorNotAllowed,
            0x03 or 0x20 => Status.ErrorBadParam,
            0x13 => Status.ErrorTooSmall,
            0x15 => Status.ErrorTooLarge,
            0xFF when Extended == 0x2105 => Status.ErrorOutOfBounds,
            0xFF when Extended == 0x2107 => Status.ErrorBadParam,
            _ => Status.ErrorRemoteErr,
        };
        return status == Status.Ok ? Data : throw new CipFailure(status);
    }
}

/// <summary>A request that ended in a failing status.</summary>
internal sealed class CipFailure(Status status) : Exception(status.ToString())
{
    internal Status Status { get; } = status;
}
