// Stand-in for NModbus (the NModbus NuGet package): the interfaces, factory and exception the
// drivers call. Written from the callers in 019/021.
using NModbus.IO;

namespace NModbus
{
    public interface IModbusFactory
    {
    }

    /// <summary>Builds masters; the creation methods are the extension classes beside it.</summary>
    public class ModbusFactory : IModbusFactory
    {
    }

    public interface IModbusTransport : IDisposable
    {
        int ReadTimeout { get; set; }
        int WriteTimeout { get; set; }
        int Retries { get; set; }
        int WaitToRetryMilliseconds { get; set; }
        bool SlaveBusyUsesRetryCount { get; set; }
    }

    public interface IModbusSerialTransport : IModbusTransport
    {
        /// <summary>Whether the CRC (RTU) or LRC (ASCII) of a response is checked.</summary>
        bool CheckFrame { get; set; }
    }

    public interface IModbusMaster : IDisposable
    {
        IModbusTransport Transport { get; }
        bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value);
        void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value);
        void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data);
        Task<Dictionary<byte, string>> ReadBasicDeviceIdentificationAsync(byte slaveAddress);
    }

    public interface IModbusSerialMaster : IModbusMaster
    {
        new IModbusSerialTransport Transport { get; }
    }

    /// <summary>A slave answered with a Modbus exception response.</summary>
    public class SlaveException : Exception
    {
        public SlaveException(byte slaveAddress, byte functionCode, byte slaveExceptionCode)
            : base($"Modbus slave {slaveAddress} answered function {functionCode} with exception code {slaveExceptionCode}.")
        {
            SlaveAddress = slaveAddress;
            FunctionCode = functionCode;
            SlaveExceptionCode = slaveExceptionCode;
        }

        public byte SlaveAddress { get; }
        public byte FunctionCode { get; }
        public byte SlaveExceptionCode { get; }
    }

    /// <summary>Serial masters over any byte stream.</summary>
    public static class FactoryExtensions
    {
        public static IModbusSerialMaster CreateRtuMaster(this IModbusFactory factory, IStreamResource streamResource) =>
            new ModbusMaster(new RtuTransport(streamResource));

        public static IModbusSerialMaster CreateAsciiMaster(this IModbusFactory factory, IStreamResource streamResource) =>
            new ModbusMaster(new AsciiTransport(streamResource));
    }

    public static class ModbusFactoryExtensions
    {
        /// <summary>An RTU master that also reads device identification (function 43 / MEI 14).</summary>
        public static IModbusSerialMaster CreateRtuMasterWithDeviceId(this IModbusFactory factory, IStreamResource streamResource) =>
            new ModbusMaster(new RtuTransport(streamResource));

        /// <summary>A Modbus TCP master over a connected client.</summary>
        public static IModbusMaster CreateMaster(this IModbusFactory factory, System.Net.Sockets.TcpClient client) =>
            new ModbusMaster(new TcpTransport(client));
    }
}

namespace NModbus.IO
{
    /// <summary>The byte stream a serial master reads and writes.</summary>
    public interface IStreamResource : IDisposable
    {
        int InfiniteTimeout { get; }
        int ReadTimeout { get; set; }
        int WriteTimeout { get; set; }
        void DiscardInBuffer();
        int Read(byte[] buffer, int offset, int count);
        void Write(byte[] buffer, int offset, int count);
    }
}

namespace NModbus.Serial
{
    using System.IO.Ports;
    using NModbus.IO;

    /// <summary>Presents a serial port as an <see cref="IStreamResource"/>.</summary>
    public class SerialPortAdapter : IStreamResource
    {
        private readonly SerialPort _serialPort;

        public SerialPortAdapter(SerialPort serialPort)
        {
            _serialPort = serialPort ?? throw new ArgumentNullException(nameof(serialPort));
        }

        public int InfiniteTimeout => SerialPort.InfiniteTimeout;
        public int ReadTimeout { get => _serialPort.ReadTimeout; set => _serialPort.ReadTimeout = value; }
        public int WriteTimeout { get => _serialPort.WriteTimeout; set => _serialPort.WriteTimeout = value; }
        public void DiscardInBuffer() => _serialPort.DiscardInBuffer();
        public int Read(byte[] buffer, int offset, int count) => _serialPort.Read(buffer, offset, count);
        public void Write(byte[] buffer, int offset, int count) => _serialPort.Write(buffer, offset, count);
        public void Dispose() => _serialPort.Dispose();
    }

    public static class ModbusFactoryExtensions
    {
        public static IModbusSerialMaster CreateRtuMaster(this IModbusFactory factory, SerialPort serialPort) =>
            factory.CreateRtuMaster(new SerialPortAdapter(serialPort));

        public static IModbusSerialMaster CreateAsciiMaster(this IModbusFactory factory, SerialPort serialPort) =>
            factory.CreateAsciiMaster(new SerialPortAdapter(serialPort));
    }
}

namespace NModbus.Utility
{
    public static class ModbusUtility
    {
        /// <summary>CRC-16/MODBUS of the bytes, low byte first (the order it goes on the wire).</summary>
        public static byte[] CalculateCrc(byte[] data)
        {
            ArgumentNullException.ThrowIfNull(data);
            ushort crc = 0xFFFF;
            foreach (var b in data)
            {
                crc ^= b;
                for (var bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }

            return [(byte)(crc & 0xFF), (byte)(crc >> 8)];
        }

        /// <summary>Longitudinal redundancy check of Modbus ASCII: the two's complement of the byte sum.</summary>
        public static byte CalculateLrc(byte[] data)
        {
            ArgumentNullException.ThrowIfNull(data);
            byte sum = 0;
            foreach (var b in data)
            {
                sum += b;
            }

            return (byte)-sum;
        }
    }
}

namespace NModbus.Data
{
    /// <summary>Reads the basic device identification objects (0x00 vendor name, 0x01 product code).</summary>
    public static class DeviceIdentificationHelper
    {
        public static string? GetVendorName(Dictionary<byte, string> objects) =>
            objects.TryGetValue(0x00, out var value) ? value : null;

        public static string? GetProductCode(Dictionary<byte, string> objects) =>
            objects.TryGetValue(0x01, out var value) ? value : null;
    }
}
