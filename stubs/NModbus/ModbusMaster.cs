// Stand-in for NModbus (the NModbus NuGet package): the master and its RTU, ASCII and TCP framing
// for the function codes the drivers call (1, 2, 3, 4, 5, 6, 16 and 43/14).
using System.Net.Sockets;
using System.Text;
using NModbus.IO;
using NModbus.Utility;

namespace NModbus
{
    internal sealed class ModbusMaster : IModbusSerialMaster
    {
        private readonly ModbusTransport _transport;

        public ModbusMaster(ModbusTransport transport) => _transport = transport;

        IModbusTransport IModbusMaster.Transport => _transport;
        public IModbusSerialTransport Transport => _transport;

        /// <summary>
        /// ReadCoils and ReadInputs send numberOfPoints without a range check, so this stub puts a
        /// count of 0 or above 2000 on the wire; NModbus instead throws ArgumentException for a
        /// count below 1 or above 2000 before it sends anything.
        /// </summary>
        public bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
            ReadBits(1, slaveAddress, startAddress, numberOfPoints);

        public bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
            ReadBits(2, slaveAddress, startAddress, numberOfPoints);

        /// <summary>
        /// ReadHoldingRegisters and ReadInputRegisters send numberOfPoints without a range check
        /// here; NModbus throws ArgumentException for a count below 1 or above 125 before it sends
        /// anything.
        /// </summary>
        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
            ReadRegisters(3, slaveAddress, startAddress, numberOfPoints);

        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
            ReadRegisters(4, slaveAddress, startAddress, numberOfPoints);

        public void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value) =>
            _transport.Transact(slaveAddress, [5, Hi(coilAddress), Lo(coilAddress), (byte)(value ? 0xFF : 0x00), 0x00]);

        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value) =>
            _transport.Transact(slaveAddress, [6, Hi(registerAddress), Lo(registerAddress), Hi(value), Lo(value)]);

        /// <summary>
        /// This stub rejects only a null array, so an empty array or one longer than 123 registers
        /// is framed and sent; NModbus throws ArgumentException for either.
        /// </summary>
        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            ArgumentNullException.ThrowIfNull(data);
            var pdu = new byte[6 + (data.Length * 2)];
            pdu[0] = 16;
            pdu[1] = Hi(startAddress);
            pdu[2] = Lo(startAddress);
            pdu[3] = Hi((ushort)data.Length);
            pdu[4] = Lo((ushort)data.Length);
            pdu[5] = (byte)(data.Length * 2);
            for (var i = 0; i < data.Length; i++)
            {
                pdu[6 + (2 * i)] = Hi(data[i]);
                pdu[7 + (2 * i)] = Lo(data[i]);
            }

            _transport.Transact(slaveAddress, pdu);
        }

        /// <summary>Reads the basic objects (vendor, product code, revision), following "more follows".</summary>
        public Task<Dictionary<byte, string>> ReadBasicDeviceIdentificationAsync(byte slaveAddress) => Task.Run(() =>
        {
            var objects = new Dictionary<byte, string>();
            byte next = 0;
            while (true)
            {
                var response = _transport.Transact(slaveAddress, [0x2B, 0x0E, 0x01, next]);
                var count = response[6];
                var offset = 7;
                for (var i = 0; i < count; i++)
                {
                    var id = response[offset];
                    var length = response[offset + 1];
                    objects[id] = Encoding.ASCII.GetString(response, offset + 2, length);
                    offset += 2 + length;
                }

                if (response[4] != 0xFF || response[5] == next)
                {
                    return objects;
                }

                next = response[5];
            }
        });

        public void Dispose() => _transport.Dispose();

        private bool[] ReadBits(byte function, byte slave, ushort start, ushort count)
        {
            var response = _transport.Transact(slave, [function, Hi(start), Lo(start), Hi(count), Lo(count)]);
            var bits = new bool[count];
            for (var i = 0; i < count; i++)
            {
                bits[i] = (response[2 + (i / 8)] & (1 << (i % 8))) != 0;
            }

            return bits;
        }

        private ushort[] ReadRegisters(byte function, byte slave, ushort start, ushort count)
        {
            var response = _transport.Transact(slave, [function, Hi(start), Lo(start), Hi(count), Lo(count)]);
            var registers = new ushort[count];
            for (var i = 0; i < count; i++)
            {
                registers[i] = (ushort)((response[2 + (2 * i)] << 8) | response[3 + (2 * i)]);
            }

            return registers;
        }

        private static byte Hi(ushort value) => (byte)(value >> 8);
        private static byte Lo(ushort value) => (byte)value;
    }

    /// <summary>Sends one request PDU and returns the response PDU, retrying as configured.</summary>
    internal abstract class ModbusTransport : IModbusSerialTransport
    {
        private const byte SlaveDeviceBusy = 6;

        public abstract int ReadTimeout { get; set; }
        public abstract int WriteTimeout { get; set; }
        public int Retries { get; set; } = 3;
        public int WaitToRetryMilliseconds { get; set; } = 250;
        public bool SlaveBusyUsesRetryCount { get; set; }
        public bool CheckFrame { get; set; } = true;

        private readonly object _gate = new();

        // One exchange at a time: callers sharing the transport (a poll and a write) would otherwise
        // read each other's answers off the one stream.
        public byte[] Transact(byte slave, byte[] request)
        {
            lock (_gate) return TransactCore(slave, request);
        }

        private byte[] TransactCore(byte slave, byte[] request)
        {
            var attempt = 0;
            while (true)
            {
                try
                {
                    var response = Exchange(slave, request);
                    if ((response[0] & 0x80) != 0)
                    {
                        throw new SlaveException(slave, (byte)(response[0] & 0x7F), response[1]);
                    }

                    if (response[0] != request[0])
                    {
                        throw new IOException($"Received response with unexpected function code {response[0]}, expected {request[0]}.");
                    }

                    return response;
                }
                catch (SlaveException e) when (e.SlaveExceptionCode == SlaveDeviceBusy &&
                                               (!SlaveBusyUsesRetryCount || attempt++ < Retries))
                {
                    Thread.Sleep(WaitToRetryMilliseconds);
                }
                catch (Exception e) when (e is IOException or TimeoutException && attempt++ < Retries)
                {
                    Thread.Sleep(WaitToRetryMilliseconds);
                }
            }
        }

        /// <summary>Writes the framed request and reads exactly one framed response; returns its PDU.</summary>
        protected abstract byte[] Exchange(byte slave, byte[] pdu);

        public abstract void Dispose();

        /// <summary>Reads one response PDU; its function code tells how many bytes follow.</summary>
        protected static byte[] ReadPdu(Func<int, byte[]> read)
        {
            var pdu = new List<byte>(read(1));
            if ((pdu[0] & 0x80) != 0)
            {
                pdu.AddRange(read(1));
                return [.. pdu];
            }

            switch (pdu[0])
            {
                case 1 or 2 or 3 or 4:
                    var count = read(1);
                    pdu.AddRange(count);
                    pdu.AddRange(read(count[0]));
                    break;
                case 5 or 6 or 16:
                    pdu.AddRange(read(4));
                    break;
                case 0x2B:
                    pdu.AddRange(read(6));
                    for (var i = 0; i < pdu[6]; i++)
                    {
                        var header = read(2);
                        pdu.AddRange(header);
                        pdu.AddRange(read(header[1]));
                    }

                    break;
                default:
                    throw new IOException($"Unsupported function code {pdu[0]} in response.");
            }

            return [.. pdu];
        }

        protected static byte[] ReadExactly(IStreamResource stream, int count)
        {
            var buffer = new byte[count];
            var read = 0;
            while (read < count)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    throw new IOException("The Modbus stream ended before the response was complete.");
                }

                read += n;
            }

            return buffer;
        }
    }

    internal abstract class StreamTransport : ModbusTransport
    {
        protected StreamTransport(IStreamResource stream)
        {
            Stream = stream ?? throw new ArgumentNullException(nameof(stream));
            ReadTimeout = 1000;
            WriteTimeout = 1000;
        }

        protected IStreamResource Stream { get; }
        public override int ReadTimeout { get => Stream.ReadTimeout; set => Stream.ReadTimeout = value; }
        public override int WriteTimeout { get => Stream.WriteTimeout; set => Stream.WriteTimeout = value; }
        public override void Dispose() => Stream.Dispose();
    }

    /// <summary>RTU: unit, PDU, CRC (low byte first).</summary>
    internal sealed class RtuTransport(IStreamResource stream) : StreamTransport(stream)
    {
        protected override byte[] Exchange(byte slave, byte[] pdu)
        {
            byte[] frame = [slave, .. pdu];
            byte[] request = [.. frame, .. ModbusUtility.CalculateCrc(frame)];
            Stream.DiscardInBuffer();
            Stream.Write(request, 0, request.Length);

            var unit = ReadExactly(Stream, 1)[0];
            var response = ReadPdu(count => ReadExactly(Stream, count));
            var crc = ReadExactly(Stream, 2);
            if (CheckFrame)
            {
                var expected = ModbusUtility.CalculateCrc([unit, .. response]);
                if (crc[0] != expected[0] || crc[1] != expected[1])
                {
                    throw new IOException("The Modbus RTU response failed its CRC check.");
                }
            }

            if (unit != slave)
            {
                throw new IOException($"Response slave address {unit} does not match request slave address {slave}.");
            }

            return response;
        }
    }

    /// <summary>ASCII: ':' then unit, PDU and LRC in hexadecimal, then CR LF.</summary>
    internal sealed class AsciiTransport(IStreamResource stream) : StreamTransport(stream)
    {
        protected override byte[] Exchange(byte slave, byte[] pdu)
        {
            byte[] frame = [slave, .. pdu];
            var text = ":" + Convert.ToHexString([.. frame, ModbusUtility.CalculateLrc(frame)]) + "\r\n";
            var request = Encoding.ASCII.GetBytes(text);
            Stream.DiscardInBuffer();
            Stream.Write(request, 0, request.Length);

            var line = new StringBuilder();
            while (!line.ToString().EndsWith("\r\n", StringComparison.Ordinal))
            {
                var c = (char)ReadExactly(Stream, 1)[0];
                if (c == ':')
                {
                    line.Clear();
                }

                line.Append(c);
            }

            if (line.Length < 9 || line[0] != ':')
            {
                throw new IOException("The Modbus ASCII response is not a frame.");
            }

            var decoded = Convert.FromHexString(line.ToString(1, line.Length - 3));
            if (CheckFrame && ModbusUtility.CalculateLrc(decoded[..^1]) != decoded[^1])
            {
                throw new IOException("The Modbus ASCII response failed its LRC check.");
            }

            if (decoded[0] != slave)
            {
                throw new IOException($"Response slave address {decoded[0]} does not match request slave address {slave}.");
            }

            var offset = 1;
            return ReadPdu(count =>
            {
                if (offset + count > decoded.Length - 1)
                {
                    throw new IOException("The Modbus ASCII response is shorter than its function requires.");
                }

                var part = decoded[offset..(offset + count)];
                offset += count;
                return part;
            });
        }
    }

    /// <summary>Modbus TCP: the MBAP header (transaction, protocol 0, length, unit), then the PDU.</summary>
    internal sealed class TcpTransport : ModbusTransport
    {
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private ushort _transaction;

        public TcpTransport(TcpClient client)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _stream = client.GetStream();
            ReadTimeout = 1000;
            WriteTimeout = 1000;
        }

        public override int ReadTimeout { get => _stream.ReadTimeout; set => _stream.ReadTimeout = value; }
        public override int WriteTimeout { get => _stream.WriteTimeout; set => _stream.WriteTimeout = value; }

        protected override byte[] Exchange(byte slave, byte[] pdu)
        {
            var id = ++_transaction;
            var length = pdu.Length + 1;
            byte[] request = [(byte)(id >> 8), (byte)id, 0, 0, (byte)(length >> 8), (byte)length, slave, .. pdu];
            _stream.Write(request, 0, request.Length);

            while (true)
            {
                var header = new byte[7];
                _stream.ReadExactly(header);
                var body = new byte[Math.Max(0, ((header[4] << 8) | header[5]) - 1)];
                _stream.ReadExactly(body);
                // An answer to an earlier, timed-out transaction is skipped.
                if (((header[0] << 8) | header[1]) == id)
                {
                    return body;
                }
            }
        }

        public override void Dispose() => _client.Dispose();
    }
}
