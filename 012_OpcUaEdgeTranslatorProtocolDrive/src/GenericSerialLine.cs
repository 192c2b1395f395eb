namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

using Lab.Desktop.Domain.Components.Communication.Configuration;
using Opc.Ua.Edge.Translator.Interfaces;

/// <summary>
/// One physical serial line: one serial port, its bytes and every asset
/// that uses the same wiring while it is open. Devices on a shared line
/// all see whatever is transmitted on it.
/// </summary>
/// <remarks>
/// Outside an active turn, received bytes go to every device session on
/// the line. During a turn they go only to the device that holds it, so
/// that two views of the same port do not both interpret one answer.
///
/// The port opens on first use and then stays open until the line is
/// shut down. Write returns once the bytes have been handed to the port,
/// not when the device answers.
/// A failed port is never used again. A fault schedules the next open
/// attempt after an increasing delay, and the line reports
/// <see cref="SharedTransportHealthState.Faulted"/> with the reason.
/// </remarks>
internal sealed partial class GenericSerialLine
{
    /// <summary>
    /// How long one pass of the read loop waits for bytes to arrive.
    /// </summary>
    private static readonly TimeSpan ReadWait = TimeSpan.FromMilliseconds(10);

    /// <summary>
    /// Retry schedule after a fault, doubling up to one minute.
    /// </summary>
    private static readonly TimeSpan InitialRetry = TimeSpan.FromSeconds(1);

    private static readonly TimeSpan MaximumRetry = TimeSpan.FromMinutes(1);

    private readonly IGenericSerialPortFactory _factory;

    private readonly TimeProvider _time;

    private readonly object _gate = new();

    /// <summary>
    /// Held across one device's command turn, from its first write until
    /// its answer, so that turns of different devices never interleave.
    /// <c>_gate</c> only protects shared state and is never held while
    /// waiting for this one.
    /// </summary>
    private readonly object _turnGate = new();

    /// <summary>
    /// Shutdown sets this event, and nothing resets it, so a line that has been shut down stays
    /// stopped.
    /// </summary>
    private readonly ManualResetEventSlim _stop = new(false);

    private IGenericSerialPort? _port;

    private Thread? _reader;

    private GenericDeviceSession[] _sessions = [];

    private GenericDeviceSession? _exclusive;

    private int _failures;

    private DateTimeOffset _retryAt;

    /// <summary>
    /// Bind one line to a port factory and time provider.
    /// </summary>
    public GenericSerialLine(GenericSerialLineSettings settings, IGenericSerialPortFactory factory, TimeProvider time)
    {
        Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        _time = time ?? throw new ArgumentNullException(nameof(time));
    }

    /// <summary>
    /// The settings this line opens with.
    /// </summary>
    public GenericSerialLineSettings Settings { get; }

    /// <summary>
    /// The state from the latest open attempt or use.
    /// </summary>
    public SharedTransportHealthState State { get; private set; }

    /// <summary>
    /// The exception text behind <see cref="SharedTransportHealthState.Faulted"/>.
    /// </summary>
    public string? Diagnostic { get; private set; }

    /// <summary>
    /// Whether the port is open.
    /// </summary>
    public bool IsOpen
    {
        get
        {
            lock (_gate)
            {
                return _port is not null;
            }
        }
    }

    /// <summary>
    /// How many assets are using this line.
    /// </summary>
    public int SessionCount
    {
        get
        {
            lock (_gate)
            {
                return _sessions.Length;
            }
        }
    }

    /// <summary>
    /// Add an asset's device to the line.
    /// </summary>
    public int Add(GenericDeviceSession session)
    {
        lock (_gate)
        {
            GenericDeviceSession[] source = _sessions;
            GenericDeviceSession[] next = new GenericDeviceSession[source.Length + 1];
            ReadOnlySpan<GenericDeviceSession> previous = source;
            // A new array is built on every change instead of growing the old one, so Route and
            // Sessions can iterate a snapshot outside the lock while Add or Remove runs.
            previous.CopyTo(next.AsSpan(0, previous.Length));
            next[^1] = session;
            _sessions = next;
            return _sessions.Length;
        }
    }

    /// <summary>
    /// Remove an asset's device.
    /// </summary>
    public int Remove(GenericDeviceSession session)
    {
        lock (_gate)
        {
            // Every entry that is the same instance is removed, and an absent session leaves the
            // count unchanged.
            _sessions = [.. _sessions.Where(candidate => !ReferenceEquals(candidate, session))];
            return _sessions.Length;
        }
    }

    /// <summary>
    /// Open the line's port and start its reader if they are not running.
    /// A failure to open faults the line and is thrown to the caller.
    /// </summary>
    public void EnsureOpen()
    {
        lock (_gate)
        {
            if (_port is not null)
            {
                return;
            }

            // The open and the thread start run without the caller's context, so the reader thread
            // does not inherit it.
            GenericTcpLink.WithoutCallerContext(() =>
            {
                OpenCore();

                // The reader thread is created once and is never replaced, even when the port is
                // later reopened.
                if (_reader is null)
                {
                    _reader = new Thread(ReadLoop)
                    {
                        IsBackground = true,
                        Name = "Generic serial " + Settings.SerialPort,
                    };
                    _reader.Start();
                }
            });
        }
    }

    /// <summary>
    /// Begin one device's command turn on this physical line.
    /// The request and its immediate answer must not be interleaved with
    /// another device's bytes.
    /// </summary>
    public IDisposable TakeTurn(GenericDeviceSession session)
    {
        // The turn gate is taken before _exclusive is set, so a second device blocks until the
        // first turn is disposed and clears it.
        MonitorTurn turn = MonitorTurn.Take(_turnGate, () =>
        {
            lock (_gate)
            {
                _exclusive = null;
            }
        });

        lock (_gate)
        {
            _exclusive = session;
        }

        return turn;
    }

    /// <summary>
    /// Write bytes to the port.
    /// </summary>
    public void Send(ReadOnlySpan<byte> bytes)
    {
        IGenericSerialPort? port;
        lock (_gate)
        {
            port = _port;
            if (port is null)
            {
                // After a fault, the reason for the failure is reported instead of a generic
                // not-open message.
                throw new IOException(Diagnostic ?? "Serial port " + Settings.SerialPort + " is not open.");
            }
        }

        try
        {
            // The write runs outside _gate, so a slow write does not stall Route or health
            // queries.
            port.Write(bytes);
        }
        catch (IOException exception)
        {
            // Only IOException faults the line. Other exceptions pass through and leave the port
            // in use.
            Invalidate(port, exception.Message);
            throw;
        }
    }

    /// <summary>
    /// Close the port and wait for the reader to stop.
    /// </summary>
    public void Shutdown()
    {
        _stop.Set();

        Thread? reader;
        lock (_gate)
        {
            reader = _reader;
        }

        // The reader is not joined from its own thread, which would deadlock. The join is bounded
        // at 2 seconds.
        if (reader is not null && !ReferenceEquals(Thread.CurrentThread, reader))
        {
            _ = reader.Join(TimeSpan.FromSeconds(2));
        }

        lock (_gate)
        {
            _port?.Dispose();
            _port = null;
        }
    }

    /// <summary>
    /// Give received bytes to the device that holds the turn, or to every
    /// device on the line if no turn is held.
    /// </summary>
    private void Route(ReadOnlySpan<byte> data)
    {
        GenericDeviceSession? exclusive;
        GenericDeviceSession[] sessions;
        lock (_gate)
        {
            exclusive = _exclusive;
            sessions = _sessions;
        }

        // During a turn, other devices on the line miss these bytes completely.
        if (exclusive is not null)
        {
            exclusive.Receive(data);
            return;
        }

        foreach (GenericDeviceSession session in sessions)
        {
            session.Receive(data);
        }
    }

    /// <summary>
    /// Snapshot the sessions.
    /// </summary>
    private GenericDeviceSession[] Sessions()
    {
        lock (_gate)
        {
            return _sessions;
        }
    }

    /// <summary>
    /// Open the port through the factory, reset the retry schedule and
    /// tell every session the line is listening.
    /// </summary>
    private void OpenCore()
    {
        State = SharedTransportHealthState.Opening;
        try
        {
            // The exception this throws is also what takes the line to Faulted.
            _port = _factory.Open(Settings.SerialPort, Settings.BaudRate, Settings.SerialFormat);
        }
        catch (Exception exception)
        {
            Fault(exception.Message);
            throw;
        }
        _failures = 0;
        _retryAt = default;
        State = SharedTransportHealthState.Connected;
        Diagnostic = null;

        // This runs inside EnsureOpen's lock, so each session drops its stale partial data before
        // any byte from the new port can be routed.
        foreach (GenericDeviceSession session in _sessions)
        {
            session.MarkConnected();
        }
    }

    /// <summary>
    /// Discard a port that has failed. Only if it is still the one in
    /// use, so that one close never discards the port reopened after it.
    /// </summary>
    private void Invalidate(IGenericSerialPort port, string reason)
    {
        lock (_gate)
        {
            // A stale port reference from a slower thread must not close or fault the replacement.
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
                // Already lost.
            }

            Fault(reason);
        }
    }

    /// <summary>
    /// Schedule the next open attempt.
    /// </summary>
    private void Fault(string reason)
    {
        _failures++;
        // With the exponent capped at 6, the delays run 1, 2, 4, 8, 16, 32 s, then 64 s clamped to
        // the 60 s maximum.
        int exponent = Math.Clamp(_failures - 1, 0, 6);
        TimeSpan delay = TimeSpan.FromMilliseconds(Math.Min(
            MaximumRetry.TotalMilliseconds,
            InitialRetry.TotalMilliseconds * (1 << exponent)));

        _retryAt = _time.GetUtcNow() + delay;
        State = SharedTransportHealthState.Faulted;
        Diagnostic = string.IsNullOrWhiteSpace(reason)
            ? "Serial port " + Settings.SerialPort + " failed."
            : reason;
    }
}
