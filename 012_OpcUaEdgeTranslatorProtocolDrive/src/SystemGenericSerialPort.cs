using System.IO.Ports;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>The serial port a device is reached through, from System.IO.Ports.</summary>
internal sealed class SystemGenericSerialPort : IGenericSerialPort
{
    private int _disposed;
    /// <summary>
    /// Set from the port's event thread, so Read can sleep until data arrives instead of polling.
    /// </summary>
    private readonly AutoResetEvent _dataReady = new(false);
    private byte[] _chunk = new byte[4096];

    private SystemGenericSerialPort(SerialPort port)
    {
        _port = port;
        // The handler is never removed; it stays with the port until disposal.
        _port.DataReceived += (_, _) => _dataReady.Set();
    }

    private readonly SerialPort _port;

    public int Read(Span<byte> buffer, TimeSpan wait)
    {
        try
        {
            // The event may still be set from bytes already consumed, so a wait can return early;
            // a 0 result is then handled like a timeout.
            if (_port.BytesToRead == 0 && wait > TimeSpan.Zero)
            {
                _dataReady.WaitOne(wait);
            }

            // Reads only what is already buffered, so the Read below does not block under the
            // infinite ReadTimeout.
            var available = Math.Min(_port.BytesToRead, buffer.Length);
            if (available <= 0)
            {
                return 0;
            }

            // The chunk grows to the largest amount taken and never shrinks.
            if (_chunk.Length < available)
            {
                _chunk = new byte[available];
            }

            var read = _port.Read(_chunk, 0, available);
            _chunk.AsSpan(0, read).CopyTo(buffer);
            return read;
        }
        catch (Exception exception) when (exception is InvalidOperationException or UnauthorizedAccessException or TimeoutException)
        {
            throw new IOException("Reading serial port " + _port.PortName + " failed: " + exception.Message, exception);
        }
    }

    public void Write(ReadOnlySpan<byte> bytes)
    {
        try
        {
            // SerialPort.Write takes an array, so the span is copied on every call.
            _port.Write(bytes.ToArray(), 0, bytes.Length);
        }
        catch (Exception exception) when (exception is InvalidOperationException or UnauthorizedAccessException or TimeoutException)
        {
            throw new IOException("Writing serial port " + _port.PortName + " failed: " + exception.Message, exception);
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }

        try
        {
            // Close can throw on a port that was unplugged; disposal still goes on.
            _port.Close();
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
        }

        _port.Dispose();
        _dataReady.Dispose();
    }

    internal sealed class Factory : IGenericSerialPortFactory
    {
        public static Factory Instance { get; } = new();

        public IGenericSerialPort Open(string portName, int baudRate, SerialLineFormat format)
        {
            var name = portName;
            // On Linux a bare name such as "ttyUSB0" becomes "/dev/ttyUSB0".
            if (OperatingSystem.IsLinux() && !name.StartsWith("/dev/", StringComparison.Ordinal))
            {
                name = "/dev/" + name;
            }

            // Parity and stop bits outside N/O/E and 1/2 are rejected before any port is opened.
            var port = new SerialPort(name, baudRate, format.Parity switch
            {
                'N' => Parity.None,
                'O' => Parity.Odd,
                'E' => Parity.Even,
                _ => throw new ArgumentOutOfRangeException(nameof(format)),
            }, format.DataBits, format.StopBits switch
            {
                1 => StopBits.One,
                2 => StopBits.Two,
                _ => throw new ArgumentOutOfRangeException(nameof(format)),
            })
            {
                ReadTimeout = SerialPort.InfiniteTimeout,
                WriteTimeout = 1000,

                // Data terminal ready is asserted for the device.
                DtrEnable = true,
            };

            try
            {
                port.Open();
            }
            catch (Exception exception) when (exception is UnauthorizedAccessException or InvalidOperationException or ArgumentException)
            {
                port.Dispose();
                throw new IOException($"Opening serial port {portName} failed: {exception.Message}", exception);
            }
            catch (IOException)
            {
                port.Dispose();
                throw;
            }

            return new SystemGenericSerialPort(port);
        }
    }
}
