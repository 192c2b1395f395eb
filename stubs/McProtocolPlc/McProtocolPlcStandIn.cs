// Stand-in for a Mitsubishi MELSEC station (a Q or iQ-R CPU's built-in Ethernet port): answers
// MC protocol 3E binary batch reads (0401) and batch writes (1401), in word and bit units, on
// 127.0.0.1, from device memory held in a dictionary keyed by device code and point. In RUN with
// writes refused it answers a write with end code 0055, as a station without online change does.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace McProtocolPlc;

public sealed class McProtocolPlcStandIn : IAsyncDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly Dictionary<(byte Device, int Point), ushort> _words = new();
    private readonly Dictionary<(byte Device, int Point), bool> _bits = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _serving;

    public McProtocolPlcStandIn()
    {
        _listener.Start();
        _serving = Task.Run(ServeAsync);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>Whether writes are answered with end code 0055 (RUN without online change).</summary>
    public bool RefusesWrites { get; set; }

    public ushort this[byte device, int point]
    {
        get { lock (_words) return _words.GetValueOrDefault((device, point)); }
        set { lock (_words) _words[(device, point)] = value; }
    }

    public bool Bit(byte device, int point)
    {
        lock (_words) return _bits.GetValueOrDefault((device, point));
    }

    public void SetBit(byte device, int point, bool value)
    {
        lock (_words) _bits[(device, point)] = value;
    }

    private async Task ServeAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_stop.Token).ConfigureAwait(false);
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
                return;
            }
            _ = Task.Run(() => ConverseAsync(client));
        }
    }

    private async Task ConverseAsync(TcpClient client)
    {
        using (client)
        {
            NetworkStream stream = client.GetStream();
            try
            {
                while (true)
                {
                    var head = new byte[9];
                    await stream.ReadExactlyAsync(head, _stop.Token).ConfigureAwait(false);
                    var body = new byte[BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(7))];
                    await stream.ReadExactlyAsync(body, _stop.Token).ConfigureAwait(false);
                    byte[] answer = Answer(body);
                    var frame = new byte[9 + answer.Length];
                    frame[0] = 0xD0;
                    head.AsSpan(2, 5).CopyTo(frame.AsSpan(2));
                    BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(7), (ushort)answer.Length);
                    answer.CopyTo(frame, 9);
                    await stream.WriteAsync(frame, _stop.Token).ConfigureAwait(false);
                }
            }
            catch (Exception) when (_stop.IsCancellationRequested || client.Connected is false)
            {
            }
            catch (EndOfStreamException)
            {
            }
        }
    }

    // The answer's data: the end code, then what a read gives back.
    private byte[] Answer(byte[] body)
    {
        ushort command = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(2));
        bool bits = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(4)) == 1;
        int point = body[6] | (body[7] << 8) | (body[8] << 16);
        byte device = body[9];
        int points = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(10));
        lock (_words)
        {
            if (command == 0x0401)
            {
                // Bits and words live in separate tables here, so a bit device read in word units
                // returns the word table, not its bits packed sixteen to a word as a station does.
                var data = new byte[2 + (bits ? (points + 1) / 2 : points * 2)];
                for (int i = 0; i < points; i++)
                {
                    if (bits)
                    {
                        if (_bits.GetValueOrDefault((device, point + i)))
                        {
                            data[2 + i / 2] |= (byte)(i % 2 == 0 ? 0x10 : 0x01);
                        }
                    }
                    else
                    {
                        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(2 + i * 2), _words.GetValueOrDefault((device, point + i)));
                    }
                }
                return data;
            }

            if (command == 0x1401)
            {
                if (RefusesWrites)
                {
                    // An error answer here is the end code alone, whereas a station follows a
                    // nonzero end code with error information that repeats the request's routing
                    // fields, command and subcommand.
                    return [0x55, 0x00];
                }
                for (int i = 0; i < points; i++)
                {
                    if (bits)
                    {
                        _bits[(device, point + i)] = (body[12 + i / 2] & (i % 2 == 0 ? 0x10 : 0x01)) != 0;
                    }
                    else
                    {
                        _words[(device, point + i)] = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(12 + i * 2));
                    }
                }
                return [0x00, 0x00];
            }
        }

        // Any other command: 0xC059, a command the station does not take.
        return [0x59, 0xC0];
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        try
        {
            await _serving.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }
}
