// Device stand-in: a Siemens S7 CPU on 127.0.0.1 (a free port) that answers S7comm over ISO-on-TCP (RFC 1006):
// the COTP connection request, the setup of communication (PDU 480), and Read Var / Write Var of one item on
// its data blocks, held in memory. An item past a block's end answers "address out of range" (0x05).
using System.Net;
using System.Net.Sockets;

namespace S7Plc;

public sealed class S7PlcStandIn : IAsyncDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _serving;
    private readonly object _gate = new();
    private readonly Dictionary<int, byte[]> _blocks = new();

    public S7PlcStandIn()
    {
        _listener.Start();
        _serving = ServeAsync(_stop.Token);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>Gives data block <paramref name="number"/> its bytes.</summary>
    public void SetBlock(int number, byte[] bytes)
    {
        lock (_gate)
        {
            _blocks[number] = bytes;
        }
    }

    public byte[] Block(int number)
    {
        lock (_gate)
        {
            return [.. _blocks[number]];
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        try
        {
            await _serving.ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Stopped.
        }
    }

    private async Task ServeAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            var client = await _listener.AcceptTcpClientAsync(stop).ConfigureAwait(false);
            _ = Task.Run(() => Talk(client, stop), stop);
        }
    }

    private async Task Talk(TcpClient client, CancellationToken stop)
    {
        using var _ = client;
        var stream = client.GetStream();
        try
        {
            while (!stop.IsCancellationRequested)
            {
                var header = new byte[4];
                await stream.ReadExactlyAsync(header, stop).ConfigureAwait(false);
                var tpdu = new byte[((header[2] << 8) | header[3]) - 4];
                await stream.ReadExactlyAsync(tpdu, stop).ConfigureAwait(false);
                var answer = Answer(tpdu);
                await stream.WriteAsync((byte[])[0x03, 0x00, (byte)((answer.Length + 4) >> 8), (byte)(answer.Length + 4), .. answer], stop)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException or EndOfStreamException)
        {
            // The client hung up.
        }
    }

    /// <summary>The COTP TPDU answering one received TPDU.</summary>
    private byte[] Answer(byte[] tpdu)
    {
        if (tpdu[1] == 0xE0)
        {
            // Connection confirm, echoing the parameters of the request.
            return [tpdu[0], 0xD0, .. tpdu[2..]];
        }

        // A data TPDU: 02 F0 80, then the S7 header (10 bytes) and the parameters.
        var s7 = tpdu[3..];
        var sequence = (s7[4], s7[5]);
        var parameters = s7[10..(10 + ((s7[6] << 8) | s7[7]))];
        var data = s7[(10 + parameters.Length)..];
        byte[] answerParameters;
        byte[] answerData;
        switch (parameters[0])
        {
            case 0xF0:
                // This stub always answers with fixed queue sizes of 1 and PDU 480, whatever the
                // request asked for. A real CPU answers with the smaller of its own limits and the
                // requested values.
                answerParameters = [0xF0, 0x00, 0x00, 0x01, 0x00, 0x01, 0x01, 0xE0];
                answerData = [];
                break;
            case 0x04:
                answerParameters = [0x04, 0x01];
                // Only the first item is answered, and the item count in parameters[1] is never
                // read. A real CPU answers each item of a multi-item Read Var or Write Var in
                // turn.
                answerData = Read(parameters[2..14]);
                break;
            case 0x05:
                answerParameters = [0x05, 0x01];
                answerData = [Write(parameters[2..14], data)];
                break;
            default:
                answerParameters = [parameters[0], 0x00];
                answerData = [];
                break;
        }

        return
        [
            0x02, 0xF0, 0x80,
            0x32, 0x03, 0x00, 0x00, sequence.Item1, sequence.Item2,
            (byte)(answerParameters.Length >> 8), (byte)answerParameters.Length,
            (byte)(answerData.Length >> 8), (byte)answerData.Length,
            0x00, 0x00,
            .. answerParameters, .. answerData,
        ];
    }

    /// <summary>An S7ANY item: 12 0A 10, transport size, count, DB, area, bit address.</summary>
    private (int Db, int Start, int Count, bool Bit) Item(byte[] item) =>
        ((item[6] << 8) | item[7],
            ((item[9] << 16) | (item[10] << 8) | item[11]) >> (item[3] == 0x01 ? 0 : 3),
            (item[4] << 8) | item[5],
            item[3] == 0x01);

    private byte[] Read(byte[] item)
    {
        // The area byte (item[8]) is never read, so every address is served from a data block.
        // Every transport size other than bit counts in bytes. A real CPU keeps inputs, outputs
        // and flags apart and counts word and double-word items in their own units.
        var (db, start, count, bit) = Item(item);
        lock (_gate)
        {
            if (!_blocks.TryGetValue(db, out var block) || (bit ? (start >> 3) : start + count - 1) >= block.Length)
            {
                return [0x05, 0x00, 0x00, 0x00];
            }

            if (bit)
            {
                return [0xFF, 0x03, 0x00, 0x01, (byte)((block[start >> 3] >> (start & 7)) & 1)];
            }

            return [0xFF, 0x04, (byte)((count * 8) >> 8), (byte)(count * 8), .. block.AsSpan(start, count)];
        }
    }

    private byte Write(byte[] item, byte[] data)
    {
        var (db, start, count, bit) = Item(item);
        lock (_gate)
        {
            if (!_blocks.TryGetValue(db, out var block) || (bit ? (start >> 3) : start + count - 1) >= block.Length)
            {
                return 0x05;
            }

            if (bit)
            {
                var mask = (byte)(1 << (start & 7));
                block[start >> 3] = (byte)(data[4] != 0 ? block[start >> 3] | mask : block[start >> 3] & ~mask);
            }
            else
            {
                data.AsSpan(4, count).CopyTo(block.AsSpan(start));
            }

            return 0xFF;
        }
    }
}
