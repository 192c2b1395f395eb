/*
 * Shares serial ports among Omron adapters and governs reopening them after failures.
 * HostLinkLinePool keeps one HostLinkLine per LineId, hands out a FinsHostLinkTransport holding a
 * lease on it, and shuts the line down once its last lease is released. HostLinkLine opens its
 * port through the factory only in EnsureOpen; Write, Read and Discard throw an IOException until
 * a port is open. A failed open, write or read closes the port and starts an exponential backoff,
 * during which EnsureOpen fails without touching the factory. The pool's health list reports each
 * line's State and Diagnostic.
 */
namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.Interfaces;

/// <summary>One serial port and the backoff that governs reopening it.</summary>
internal sealed class HostLinkLine
{
    /// <summary>
    /// The backoff starts at one second, doubles with each failure in a row, and never exceeds one
    /// minute.
    /// </summary>
    private static readonly TimeSpan InitialRetry = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan MaximumRetry = TimeSpan.FromMinutes(1);

    private readonly IHostLinkSerialPortFactory _factory;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    // The port is driven one exchange at a time.
    private readonly SemaphoreSlim _turnGate = new(1, 1);
    /// <summary>
    /// Scratch space for Discard only; its contents are thrown away, and only the count Read
    /// returns matters.
    /// </summary>
    private readonly byte[] _drain = new byte[256];
    private IHostLinkSerialPort? _port;
    private int _failures;
    private int _leases;
    /// <summary>
    /// Once set, EnsureOpen never opens this line again, and nothing clears the flag. The pool
    /// builds a new HostLinkLine instead.
    /// </summary>
    private bool _shutdown;
    /// <summary>
    /// Only meaningful while _failures is above zero; success resets both.
    /// </summary>
    private DateTimeOffset _retryAt;

    public HostLinkLine(HostLinkLineSettings settings,
        IHostLinkSerialPortFactory factory, TimeProvider time)
    {
        Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        _time = time ?? throw new ArgumentNullException(nameof(time));
    }

    public HostLinkLineSettings Settings { get; }
    public SharedTransportHealthState State { get; private set; }
    public string? Diagnostic { get; private set; }
    public bool IsOpen
    {
        get { lock (_gate) { return _port != null; } }
    }

    public int LeaseCount
    {
        get { lock (_gate) { return _leases; } }
    }

    public int AddLease()
    {
        lock (_gate) { return ++_leases; }
    }

    public int RemoveLease()
    {
        lock (_gate) { return --_leases; }
    }

    public void EnsureOpen()
    {
        lock (_gate)
        {
            if (_port != null)
            {
                return;
            }

            if (_shutdown)
            {
                throw new IOException(
                    "Serial port "
                    + Settings.SerialPort
                    + " is closed."
                );
            }

            // Inside the backoff window the last fault's message is thrown again, so callers fail
            // fast instead of hammering a broken port.
            if (_failures > 0 && _time.GetUtcNow() < _retryAt)
            {
                throw new IOException(Diagnostic
                    ?? "Serial port "
                        + Settings.SerialPort
                        + " failed.");
            }

            // Connecting is what a health snapshot can show while the factory is opening the port.
            State = SharedTransportHealthState.Connecting;
            try
            {
                _port = _factory.Open(
                    Settings.SerialPort,
                    Settings.BaudRate,
                    Settings.SerialFormat
                );
            }
            catch (IOException exception)
            {
                Fault(exception.Message);
                throw;
            }

            // Success clears the failure count, so the next fault starts again at a one second
            // delay.
            _failures = 0;
            _retryAt = default;
            State = SharedTransportHealthState.Ready;
            Diagnostic = null;
        }
    }

    /// <summary>
    /// Waits for this line's turn; disposing the returned value gives the
    /// turn back.
    /// </summary>
    public ValueTask<IDisposable> TakeTurnAsync(CancellationToken cancellationToken)
        => HostLinkTurn.TakeAsync(_turnGate, cancellationToken);

    public void Write(ReadOnlySpan<byte> bytes)
    {
        // The port is taken under the lock, but I/O runs outside it, so Invalidate may race with
        // another caller; it checks which port failed.
        IHostLinkSerialPort port = Port();
        try
        {
            port.Write(bytes);
        }
        catch (IOException exception)
        {
            Invalidate(port, exception.Message);
            throw;
        }
    }

    public int Read(Span<byte> buffer, TimeSpan wait)
    {
        IHostLinkSerialPort port = Port();
        try
        {
            return port.Read(buffer, wait);
        }
        catch (Exception exception)
            when (exception is IOException or ObjectDisposedException)
        {
            Invalidate(port, exception.Message);
            throw exception as IOException
                ?? new IOException(exception.Message, exception);
        }
    }

    /// <summary>
    /// Takes away whatever an earlier exchange left in the receive buffer, so
    /// the answer a new command waits for belongs to the new command.
    /// </summary>
    public void Discard()
    {
        // A zero wait only drains bytes already received. The loop ends on the first read that
        // returns nothing, and a read error still invalidates the port and propagates.
        while (Read(_drain, TimeSpan.Zero) > 0)
        {
            // A late answer the driver already gave up on is not this
            // command's answer and must not be read as one.
        }
    }

    public void Shutdown()
    {
        lock (_gate)
        {
            // Shutdown closes the port without calling Fault, so State and Diagnostic keep their
            // last values.
            _shutdown = true;
            _port?.Dispose();
            _port = null;
        }
    }

    private IHostLinkSerialPort Port()
    {
        lock (_gate)
        {
            return _port ?? throw new IOException(Diagnostic ?? "Serial port "
                + Settings.SerialPort
                + " is not open.");
        }
    }

    private void Invalidate(IHostLinkSerialPort port, string reason)
    {
        lock (_gate)
        {
            // A failure on a port that is no longer current, because another caller already
            // invalidated it or a newer one was opened, must not close the current port or count
            // as a second failure.
            if (!ReferenceEquals(_port, port))
            {
                return;
            }

            _port = null;
            try
            {
                port.Dispose();
            }
            catch (IOException)
            {
                // Already faulting; closing is best effort by design.
            }

            Fault(reason);
        }
    }

    private void Fault(string reason)
    {
        _failures++;
        // Worked example: the first failure gives exponent 0 and a one second delay; the third
        // gives 4 s; the seventh gives 64 s, capped at 60 s. The clamp stops the shift growing
        // further.
        int exponent = Math.Clamp(_failures - 1, 0, 6);
        TimeSpan delay = TimeSpan.FromMilliseconds(Math.Min(
            MaximumRetry.TotalMilliseconds,
            InitialRetry.TotalMilliseconds * (1 << exponent)));
        _retryAt = _time.GetUtcNow() + delay;
        State = SharedTransportHealthState.Faulted;
        // A blank exception message is replaced so the health report always carries some text.
        Diagnostic = string.IsNullOrWhiteSpace(reason) ? "Serial port "
                + Settings.SerialPort
                + " failed."
            : reason;
    }

}

/// <summary>
/// Serial lines shared by Omron adapters with the same physical settings.
/// </summary>
internal sealed class HostLinkLinePool : ISharedTransportHealthProvider
{
    private readonly IHostLinkSerialPortFactory _factory;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private readonly Dictionary<Guid, HostLinkLine> _lines = [];

    public HostLinkLinePool()
        : this(SystemHostLinkSerialPort.Factory.Instance, TimeProvider.System)
    {
    }

    internal HostLinkLinePool(
        IHostLinkSerialPortFactory factory,
        TimeProvider time)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        _time = time ?? throw new ArgumentNullException(nameof(time));
    }

    internal int ActiveLineCount
    {
        get
        {
            lock (_gate)
            {
                return _lines.Count;
            }
        }
    }

    /// <summary>Returns a transport holding a lease on the endpoint's line.</summary>
    public FinsHostLinkTransport Acquire(OmronEndpoint endpoint)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        HostLinkLineSettings settings = HostLinkLineSettings.FromEndpoint(endpoint);
        HostLinkLine? replacement = null;
        HostLinkLine line;
        lock (_gate)
        {
            // A new line is made when no line has this LineId or when the existing one differs in
            // port name, baud rate or format.
            if (!_lines.TryGetValue(settings.LineId, out HostLinkLine? current)
                || !current.Settings.HasSamePhysicalConfiguration(settings))
            {
                if (current != null)
                {
                    // A leased line keeps its settings; a second endpoint on the same LineId with
                    // other physical settings is refused rather than reopening the port under the
                    // first one.
                    if (current.LeaseCount > 0)
                    {
                        throw new InvalidOperationException(
                            $"Serial line {settings.LineId:N} is already open "
                            + "with different physical settings.");
                    }

                    _lines.Remove(settings.LineId);
                    // An unleased line with old settings is dropped from the map now and shut down
                    // after the lock is released.
                    replacement = current;
                }

                current = new HostLinkLine(settings, _factory, _time);
                _lines[settings.LineId] = current;
            }

            // The lease is taken under the pool lock, so a concurrent Release cannot remove this
            // line between lookup and lease.
            current.AddLease();
            line = current;
        }

        replacement?.Shutdown();
        return new FinsHostLinkTransport(this, line, endpoint.HostLinkUnit, null);
    }

    public IReadOnlyList<SharedTransportHealthSnapshot>
        GetSharedTransportHealth()
    {
        lock (_gate)
        {
            var result = new List<SharedTransportHealthSnapshot>();
            // Snapshots are sorted by line id so the list order is stable between calls.
            result.AddRange(_lines.Values.Select(line =>
                new SharedTransportHealthSnapshot(
                    line.Settings.LineId,
                    line.Settings.SerialPort,
                    line.State,
                    line.Diagnostic)).OrderBy(snapshot => snapshot.Id));
            return result.AsReadOnly();
        }
    }

    internal void Release(HostLinkLine line)
    {
        var shutdown = false;
        lock (_gate)
        {
            // Only the release that brings the count to zero removes and shuts down the line, and
            // only if the map still holds this same instance.
            if (line.RemoveLease() == 0)
            {
                if (_lines.TryGetValue(line.Settings.LineId, out HostLinkLine? current)
                    && ReferenceEquals(current, line))
                {
                    _lines.Remove(line.Settings.LineId);
                }

                shutdown = true;
            }
        }

        if (shutdown)
        {
            // Shutdown runs outside the pool lock, as in Acquire, so disposing the port does not
            // hold up other lines.
            line.Shutdown();
        }
    }
}

/// <summary>
/// The parts of a serial configuration that identify one physical port.
/// </summary>
internal sealed record HostLinkLineSettings(
    Guid LineId,
    string SerialPort,
    int BaudRate,
    SerialLineFormat SerialFormat)
{
    public static HostLinkLineSettings FromEndpoint(OmronEndpoint endpoint)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        return new HostLinkLineSettings(
            endpoint.LineId,
            endpoint.SerialPort,
            endpoint.BaudRate,
            endpoint.SerialFormat);
    }

    /// <summary>
    /// Port names compare without regard to case, so "COM3" and "com3" count as the same physical
    /// port.
    /// </summary>
    public bool HasSamePhysicalConfiguration(HostLinkLineSettings other)
        => other != null
        && LineId == other.LineId
        && string.Equals(
            SerialPort,
            other.SerialPort,
            StringComparison.OrdinalIgnoreCase
        )
        && BaudRate == other.BaudRate
        && SerialFormat == other.SerialFormat;
}
