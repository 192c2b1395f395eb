// Stand-in for a Modbus TCP device (a PLC or a meter with an Ethernet port): answers MBAP frames on
// 127.0.0.1 for one unit with functions 1 and 2 (coils, discrete inputs), 3 and 4 (holding and input
// registers), 5, 6 and 16 (writes), from registers and coils held in memory. A register or coil that
// was never set is answered with exception 02 (illegal data address), as a device answers for an
// address it does not have; another unit id or function is answered with exception 01.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace ModbusDevice;

public sealed class ModbusDeviceStandIn : IAsyncDisposable
{
    private readonly TcpListener _listener;
    private readonly Dictionary<ushort, ushort> _holding = new();
    private readonly Dictionary<ushort, ushort> _input = new();
    private readonly Dictionary<ushort, bool> _coils = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _serving;

    /// <param name="port">The port to listen on; 0 takes a free one (a device that comes back takes its old one).</param>
    public ModbusDeviceStandIn(byte unitId = 1, int port = 0)
    {
        UnitId = unitId;
        _listener = new(IPAddress.Loopback, port);
        _listener.Start();
        _serving = Task.Run(ServeAsync);
    }

    public byte UnitId { get; }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public ushort Holding(ushort register)
    {
        lock (_holding) return _holding[register];
    }

    public void SetHolding(ushort register, params ushort[] values)
    {
        lock (_holding)
            for (var index = 0; index < values.Length; index++)
                _holding[(ushort)(register + index)] = values[index];
    }

    public void SetInput(ushort register, params ushort[] values)
    {
        lock (_holding)
            for (var index = 0; index < values.Length; index++)
                _input[(ushort)(register + index)] = values[index];
    }

    public bool Coil(ushort coil)
    {
        lock (_holding) return _coils[coil];
    }

    public void SetCoil(ushort coil, bool value)
    {
        lock (_holding) _coils[coil] = value;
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
            var stream = client.GetStream();
            var header = new byte[7];
            try
            {
                while (!_stop.IsCancellationRequested)
                {
                    await stream.ReadExactlyAsync(header, _stop.Token).ConfigureAwait(false);
                    var length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4, 2));
                    var pdu = new byte[length - 1];
                    await stream.ReadExactlyAsync(pdu, _stop.Token).ConfigureAwait(false);
                    var answer = header[6] == UnitId ? Answer(pdu) : Exception(pdu[0], 0x0B);
                    var frame = new byte[7 + answer.Length];
                    header.AsSpan(0, 4).CopyTo(frame);
                    BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4, 2), (ushort)(answer.Length + 1));
                    frame[6] = header[6];
                    answer.CopyTo(frame, 7);
                    await stream.WriteAsync(frame, _stop.Token).ConfigureAwait(false);
                }
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
            }
            catch (EndOfStreamException)
            {
            }
            catch (IOException)
            {
            }
        }
    }

    private byte[] Answer(byte[] pdu)
    {
        var function = pdu[0];
        if (pdu.Length < 5) return Exception(function, 0x01);
        var start = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(1, 2));
        var second = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(3, 2));
        lock (_holding)
        {
            // Quantities are never checked against the protocol's limits (2000 bits, 125 registers
            // read, and function 16's byte count), where a device answers a quantity out of range
            // with exception 03.
            switch (function)
            {
                case 1 or 2:
                {
                    var bytes = new byte[(second + 7) / 8];
                    for (var index = 0; index < second; index++)
                    {
                        if (!_coils.TryGetValue((ushort)(start + index), out var bit)) return Exception(function, 0x02);
                        if (bit) bytes[index / 8] |= (byte)(1 << (index % 8));
                    }
                    return [function, (byte)bytes.Length, .. bytes];
                }
                case 3 or 4:
                {
                    var table = function == 3 ? _holding : _input;
                    var bytes = new byte[second * 2];
                    for (var index = 0; index < second; index++)
                    {
                        if (!table.TryGetValue((ushort)(start + index), out var value)) return Exception(function, 0x02);
                        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(index * 2, 2), value);
                    }
                    return [function, (byte)bytes.Length, .. bytes];
                }
                case 5:
                    if (!_coils.ContainsKey(start)) return Exception(function, 0x02);
                    // Any value other than 0xFF00 switches the coil off here, where a device
                    // accepts only 0x0000 and 0xFF00 and answers any other value with exception
                    // 03.
                    _coils[start] = second == 0xFF00;
                    return pdu[..5];
                case 6:
                    if (!_holding.ContainsKey(start)) return Exception(function, 0x02);
                    _holding[start] = second;
                    return pdu[..5];
                case 16:
                    for (var index = 0; index < second; index++)
                        if (!_holding.ContainsKey((ushort)(start + index))) return Exception(function, 0x02);
                    for (var index = 0; index < second; index++)
                        _holding[(ushort)(start + index)] = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(6 + index * 2, 2));
                    return pdu[..5];
                default:
                    return Exception(function, 0x01);
            }
        }
    }

    private static byte[] Exception(byte function, byte code) => [(byte)(function | 0x80), code];

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        await _serving.ConfigureAwait(false);
    }
}
