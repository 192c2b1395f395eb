// Stand-in for an Omron CJ/CS-series PLC's Ethernet unit: answers FINS/UDP memory area read (0101) and
// write (0102) commands in word units on 127.0.0.1, from words held in a dictionary keyed by area code
// and word address. A word that was never set is answered with end code 1103 (address range exceeded);
// any other command with 0401 (not supported).
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace FinsPlc;

public sealed class FinsPlcStandIn : IAsyncDisposable
{
    private readonly UdpClient _socket = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly Dictionary<(byte Area, int Word), ushort> _words = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _serving;

    public FinsPlcStandIn()
    {
        _serving = Task.Run(ServeAsync);
    }

    public int Port => ((IPEndPoint)_socket.Client.LocalEndPoint!).Port;

    public ushort this[byte area, int word]
    {
        get { lock (_words) return _words[(area, word)]; }
        set { lock (_words) _words[(area, word)] = value; }
    }

    private async Task ServeAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            UdpReceiveResult received;
            try
            {
                received = await _socket.ReceiveAsync(_stop.Token).ConfigureAwait(false);
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
                return;
            }
            catch (SocketException)
            {
                continue;
            }

            var command = received.Buffer;
            if (command.Length < 12) continue;
            var (endCode, data) = Answer(command);
            var answer = new byte[14 + data.Length];
            answer[0] = 0xC0;
            answer[2] = 0x02;
            // The answer goes back to where the command came from: destination and source swap.
            command.AsSpan(6, 3).CopyTo(answer.AsSpan(3, 3));
            command.AsSpan(3, 3).CopyTo(answer.AsSpan(6, 3));
            answer[9] = command[9];
            answer[10] = command[10];
            answer[11] = command[11];
            BinaryPrimitives.WriteUInt16BigEndian(answer.AsSpan(12, 2), endCode);
            data.CopyTo(answer, 14);
            await _socket.SendAsync(answer, received.RemoteEndPoint, _stop.Token).ConfigureAwait(false);
        }
    }

    private (ushort EndCode, byte[] Data) Answer(byte[] command)
    {
        if (command[10] != 0x01 || command[11] is not (0x01 or 0x02) || command.Length < 18) return (0x0401, []);
        var area = command[12];
        var word = BinaryPrimitives.ReadUInt16BigEndian(command.AsSpan(13, 2));
        var count = BinaryPrimitives.ReadUInt16BigEndian(command.AsSpan(16, 2));
        lock (_words)
        {
            for (var index = 0; index < count; index++)
                if (!_words.ContainsKey((area, word + index))) return (0x1103, []);

            if (command[11] == 0x02)
            {
                for (var index = 0; index < count; index++)
                    _words[(area, word + index)] = BinaryPrimitives.ReadUInt16BigEndian(command.AsSpan(18 + index * 2, 2));
                return (0x0000, []);
            }

            var data = new byte[count * 2];
            for (var index = 0; index < count; index++)
                BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(index * 2, 2), _words[(area, word + index)]);
            return (0x0000, data);
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        await _serving.ConfigureAwait(false);
        _socket.Dispose();
    }
}
