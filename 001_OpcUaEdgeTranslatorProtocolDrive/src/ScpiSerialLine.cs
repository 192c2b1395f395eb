/*
 * Owns one shared serial port for a line id: it opens the port through a factory, hands out
 * exclusive turns, and drops the port when I/O on it fails. Write and Read fetch the current port.
 * An IOException on that port discards it and records a fault with an exponential retry time.
 * TryReopen reopens only once that time has passed, and never after Shutdown. Each successful open
 * bumps Generation and resets the backoff, so holders can tell the port was replaced.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Opc.Ua.Edge.Translator.Interfaces;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

internal sealed class ScpiSerialLine
{
    /// <summary>
    /// Backoff starts at one second, doubles with each consecutive failure, and is capped at one
    /// minute.
    /// </summary>
    private static readonly TimeSpan InitialRetry = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan MaximumRetry = TimeSpan.FromMinutes(1);
    private readonly IScpiSerialPortFactory _factory;
    private readonly object _gate = new();
    /// <summary>
    /// This is separate from _gate: one caller holds it across a whole request and reply, while
    /// _gate only covers brief state changes.
    /// </summary>
    private readonly SemaphoreSlim _turnGate = new(1, 1);
    private readonly TimeProvider _time;
    private IScpiSerialPort? _port;
    private int _generation;
    /// <summary>
    /// Counts consecutive failures since the last successful open and sets the backoff exponent.
    /// </summary>
    private int _failures;
    private int _leases;
    private bool _shutdown;
    /// <summary>
    /// Earliest time TryReopen may try again; the default value means there is no wait.
    /// </summary>
    private DateTimeOffset _retryAt;

    public ScpiSerialLine(ScpiSerialLineSettings settings, IScpiSerialPortFactory factory, TimeProvider time)
    {
        Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        _time = time ?? throw new ArgumentNullException(nameof(time));
    }

    public ScpiSerialLineSettings Settings { get; }
    public SharedTransportHealthState State { get; private set; }
    public string? Diagnostic { get; private set; }
    public bool IsOpen { get { lock (_gate) return _port is not null; } }
    public int Generation => Volatile.Read(ref _generation);
    public int LeaseCount { get { lock (_gate) return _leases; } }
    /// <summary>
    /// The pool reads the returned count, treating 1 as the first user and 0 as the last.
    /// </summary>
    public int AddLease() { lock (_gate) return ++_leases; }
    public int RemoveLease() { lock (_gate) return --_leases; }

    public void EnsureOpen()
    {
        lock (_gate)
        {
            if (_port is null)
            {
                OpenCore();
            }
        }
    }

    /// <summary>
    /// Returns true if the port is open or was reopened now. Returns false after Shutdown, inside
    /// the backoff window, or when the open throws IOException; OpenCore has already recorded that
    /// fault.
    /// </summary>
    public bool TryReopen()
    {
        lock (_gate)
        {
            if (_port is not null)
            {
                return true;
            }

            if (_shutdown || _time.GetUtcNow() < _retryAt)
            {
                return false;
            }

            try
            {
                OpenCore();
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }
    }

    public ValueTask<IDisposable> TakeTurnAsync(CancellationToken cancellationToken) => ScpiTurn.TakeAsync(_turnGate, cancellationToken);

    public void Write(ReadOnlySpan<byte> bytes)
    {
        // The port is fetched under the lock but used outside it, so a blocking write does not
        // stall other callers' state checks.
        var port = Port();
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
        var port = Port();
        try
        {
            return port.Read(buffer, wait);
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException)
        {
            Invalidate(port, exception.Message);
            throw exception as IOException ?? new IOException(exception.Message, exception);
        }
    }

    public void Shutdown()
    {
        lock (_gate)
        {
            // From here on TryReopen refuses to open the port again.
            _shutdown = true;
            _port?.Dispose();
            _port = null;
        }
    }

    private IScpiSerialPort Port()
    {
        lock (_gate)
        {
            return _port ?? throw new IOException(Diagnostic ?? $"Serial port {Settings.SerialPort} is not open.");
        }
    }

    private void OpenCore()
    {
        State = SharedTransportHealthState.Connecting;
        try
        {
            // SuppressFlow throws if flow is already suppressed, so it is entered only when
            // needed. Either way the factory runs without the caller's ExecutionContext, so
            // anything it starts does not capture the caller's AsyncLocal values.
            if (ExecutionContext.IsFlowSuppressed())
            {
                _port = _factory.Open(Settings.SerialPort, Settings.BaudRate, Settings.SerialFormat);
            }
            else
            {
                using var noFlow = ExecutionContext.SuppressFlow();
                _port = _factory.Open(Settings.SerialPort, Settings.BaudRate, Settings.SerialFormat);
            }
        }
        catch (IOException exception)
        {
            Fault(exception.Message);
            throw;
        }

        _failures = 0;
        _retryAt = default;
        _generation++;
        State = SharedTransportHealthState.Online;
        Diagnostic = null;
    }

    private void Invalidate(IScpiSerialPort port, string reason)
    {
        lock (_gate)
        {
            // A caller still holding a port from before a reopen must not close the newer port or
            // count the same failure twice.
            if (!ReferenceEquals(_port, port))
            {
                return;
            }

            _port = null;
            // The port is already detached, so an error while closing it is ignored and the
            // original reason is recorded.
            try
            {
                port.Dispose();
            }
            catch (IOException)
            {
            }
            Fault(reason);
        }
    }

    private void Fault(string reason)
    {
        _failures++;
        // Example: failures 1, 2 and 3 give 1 s, 2 s and 4 s; the 7th gives 64 s, clamped to 60 s.
        // The exponent cap of 6 keeps the shift small for any later count.
        var exponent = Math.Clamp(_failures - 1, 0, 6);
        var delay = TimeSpan.FromMilliseconds(Math.Min(
            MaximumRetry.TotalMilliseconds,
            InitialRetry.TotalMilliseconds * (1 << exponent)));
        _retryAt = _time.GetUtcNow() + delay;
        State = SharedTransportHealthState.Failed;
        Diagnostic = string.IsNullOrWhiteSpace(reason) ? $"Serial port {Settings.SerialPort} failed." : reason;
    }
}
