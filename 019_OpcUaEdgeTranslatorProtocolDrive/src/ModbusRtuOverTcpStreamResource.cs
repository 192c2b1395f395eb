/*
 * Adapts a connected TcpClient's NetworkStream to NModbus's IStreamResource so RTU frames can
 * travel over TCP. Timeout properties pass straight through to the stream. Read and
 * DiscardInBuffer treat a zero-byte read as the server having closed the connection and throw an
 * IOException. Dispose releases the stream at most once.
 */
using System.Net.Sockets;
using NModbus.IO;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// Provides the byte stream required by the NModbus RTU encoder for ordinary TCP clients.
/// </summary>
internal sealed class ModbusRtuOverTcpStreamResource : IStreamResource
{
    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private int _disposed;

    public ModbusRtuOverTcpStreamResource(TcpClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _stream = client.GetStream();
    }

    public int InfiniteTimeout => -1;

    public int ReadTimeout
    {
        get => _stream.ReadTimeout;
        set => _stream.ReadTimeout = value;
    }

    public int WriteTimeout
    {
        get => _stream.WriteTimeout;
        set => _stream.WriteTimeout = value;
    }

    public void DiscardInBuffer()
    {
        var discard = new byte[256];

        while (_client.Available > 0)
        {
            // The read is capped at Available, so draining takes only bytes already received and
            // does not wait for more.
            if (_stream.Read(discard, 0, Math.Min(discard.Length, _client.Available)) == 0)
            {
                throw Closed();
            }
        }
    }

    public int Read(byte[] buffer, int offset, int count)
    {
        var bytesRead = _stream.Read(buffer, offset, count);
        // A zero result is only an end of stream when bytes were requested; a zero count
        // legitimately returns zero.
        if (bytesRead == 0 && count > 0)
        {
            throw Closed();
        }

        return bytesRead;
    }

    public void Write(byte[] buffer, int offset, int count) =>
        _stream.Write(buffer, offset, count);

    public void Dispose()
    {
        // The atomic exchange lets only the first of concurrent or repeated Dispose calls dispose
        // the stream.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _stream.Dispose();
        }
    }

    private static IOException Closed() =>
        new("The Modbus server closed the connection.");
}
