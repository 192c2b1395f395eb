using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// The production serial port: the one <see cref="SystemHostLinkSerialPort.Factory"/> opens for the
/// driver. Its notion of "reading in time" is the platform's, not the wall clock's: the data-received
/// event's auto-reset signal records a frame that arrived while nothing was waiting, and the wait's length
/// is the only number the driver supplied.
/// </summary>
internal sealed class SystemHostLinkSerialPort : IHostLinkSerialPort
{
    /// <summary>
    /// Owned outright: Dispose closes and disposes it, so no other holder may keep using it.
    /// </summary>
    private readonly SerialPort port;
    /// <summary>
    /// Auto-reset, so a burst that lands while no read is waiting still wakes exactly one later
    /// wait.
    /// </summary>
    private readonly AutoResetEvent dataReady = new(false);
    /// <summary>What one read takes from the port; grows when a read needs more.</summary>
    private byte[] chunk = new byte[2048];
    /// <summary>
    /// Set to 1 by the first Dispose only; later calls see 1 and return at once.
    /// </summary>
    private int disposed;

    internal sealed class Factory : IHostLinkSerialPortFactory
    {
        public static Factory Instance { get; } = new();

        public IHostLinkSerialPort Open(string portName, int baudRate, SerialLineFormat format)
        {
            var device = portName;

            // On Linux a bare "ttyS0" is not a device; one spelling must reach either.
            if (OperatingSystem.IsLinux() && !device.StartsWith("/dev/", StringComparison.Ordinal))
            {
                device = "/dev/" + device;
            }

            var serialPort = new SerialPort(device, baudRate, format.Parity switch
            {
                'N' => Parity.None,
                'E' => Parity.Even,
                'O' => Parity.Odd,
                _ => throw new ArgumentOutOfRangeException(nameof(format))
            }, format.DataBits, format.StopBits switch
            {
                1 => StopBits.One,
                2 => StopBits.Two,
                _ => throw new ArgumentOutOfRangeException(nameof(format))
            })
            {
                // Reads wait on the data signal, never on the port's own timeout; a write gives up after a second.
                ReadTimeout = -1,
                WriteTimeout = 1000,
                DtrEnable = true,
                RtsEnable = true
            };

            try
            {
                serialPort.Open();
            }
            catch (Exception exception) when (exception is UnauthorizedAccessException or InvalidOperationException or ArgumentException)
            {
                serialPort.Dispose();

                // Callers only need to handle IOException; the cause stays as the inner exception.
                throw new IOException($"Opening serial port {portName} failed: {exception.Message}", exception);
            }
            catch (IOException)
            {
                // Already the reported type; only the half-built port needs releasing.
                serialPort.Dispose();

                throw;
            }

            return new SystemHostLinkSerialPort(serialPort);
        }
    }

    private SystemHostLinkSerialPort(SerialPort port)
    {
        this.port = port;
        // The handler runs on the port's event thread and only signals; bytes stay in the port's
        // buffer for Read.
        this.port.DataReceived += (_, _) => this.dataReady.Set();
    }

    public int Read(Span<byte> buffer, TimeSpan wait)
    {
        try
        {
            // Bytes already queued are read at once; a zero or negative wait never blocks.
            if (this.port.BytesToRead == 0 && wait > TimeSpan.Zero)
            {
                // The result is ignored: after a timeout, BytesToRead decides, so a late arrival
                // is still taken.
                this.dataReady.WaitOne(wait);
            }

            // Takes at most what the caller can hold; the rest stays queued for the next call.
            var length = Math.Min(this.port.BytesToRead, buffer.Length);

            if (length <= 0)
            {
                return 0;
            }

            // Grows only, so after one 4000-byte read the chunk stays 4000 bytes for every later
            // read.
            if (this.chunk.Length < length)
            {
                this.chunk = new byte[length];
            }

            // Read may return fewer than requested; only that many bytes are copied and reported.
            var read = this.port.Read(this.chunk, 0, length);
            this.chunk.AsSpan(0, read).CopyTo(buffer);

            return read;
        }
        catch (Exception exception) when (exception is InvalidOperationException or UnauthorizedAccessException or TimeoutException)
        {
            throw new IOException($"Reading serial port {this.port.PortName} failed: {exception.Message}", exception);
        }
    }

    public void Write(ReadOnlySpan<byte> bytes)
    {
        try
        {
            this.port.Write(bytes.ToArray(), 0, bytes.Length);
        }
        catch (Exception exception) when (exception is InvalidOperationException or UnauthorizedAccessException or TimeoutException)
        {
            throw new IOException($"Writing serial port {this.port.PortName} failed: {exception.Message}", exception);
        }
    }

    public void Dispose()
    {
        // Makes a second or concurrent Dispose a no-op, so nothing is closed or disposed twice.
        if (Interlocked.Exchange(ref this.disposed, 1) == 1)
        {
            return;
        }

        try
        {
            this.port.Close();
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            // Nothing may be left holding the device, and there is nothing further to do if it cannot be closed.
        }

        // Runs even when Close threw, so the handle and the wait signal are always released.
        this.port.Dispose();
        this.dataReady.Dispose();
    }
}
