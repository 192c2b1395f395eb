using System.Runtime.CompilerServices;

namespace Matter.Core;

/// <summary>
/// Reads the messages arriving on a connection, routes each one to its session,
/// and reports any failure to every open exchange.
/// </summary>
/// <remarks>
/// The read is kept in flight for as long as any exchange waits on a response.
/// A read that stops is then reported to every exchange, instead of leaving each
/// sender to wait for its own attempt to expire.
/// </remarks>
internal sealed class MessageReader
{
    /// <summary>Operation name for <see cref="MatterDiagnosticLog" /> entries about the reader.</summary>
    private const string Operation = "Message exchange";

    /// <summary>The smallest datagram carrying a secured message header.</summary>
    private const int MinimumHeaderLength = 8;

    /// <summary>
    /// Keyed weakly on the owner, so a reader lives only as long as its transport owner.
    /// </summary>
    private static readonly ConditionalWeakTable<object, MessageReader> Readers = new();

    private readonly Func<CancellationToken, Task<byte[]>> _read;

    private readonly List<SessionExchanges> _sessions = new();

    /// <summary>
    /// Initialises a new instance of the <see cref="MessageReader" /> class.
    /// </summary>
    /// <param name="read">Starts one read of the transport.</param>
    private MessageReader(Func<CancellationToken, Task<byte[]>> read)
    {
        _read = read;
    }

    /// <summary>
    /// The reader for a transport, created when the first session over it opens.
    /// </summary>
    /// <param name="source">The owner of the transport.</param>
    /// <param name="read">Starts one read of the transport.</param>
    /// <returns>The reader for <paramref name="source" />.</returns>
    internal static MessageReader For(object source, Func<CancellationToken, Task<byte[]>> read)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));
        ArgumentNullException.ThrowIfNull(read, nameof(read));

        // TryGetValue and Add are not atomic together, and Add throws on a duplicate key, so both
        // run under one lock.
        lock (Readers)
        {
            if (!Readers.TryGetValue(source, out var reader))
            {
                reader = new MessageReader(read);
                Readers.Add(source, reader);
            }

            return reader;
        }
    }

    /// <summary>Guards the state of the reader.</summary>
    private readonly object _gate = new();

    /// <summary>The read of the transport currently running.</summary>
    private Task<byte[]>? _inFlight;

    /// <summary>How many exchanges currently wait on a response.</summary>
    private int _openExchanges;

    /// <summary>Whether a read is in flight.</summary>
    private bool _reading;

    /// <summary>Whether the transport has been read to its end.</summary>
    private bool _ended;

    /// <summary>
    /// Attaches a session over the transport.
    /// </summary>
    /// <param name="session">The session.</param>
    internal void Attach(SessionExchanges session)
    {
        lock (_gate)
        {
            _sessions.Add(session);
        }
    }

    /// <summary>
    /// Tells the reader an exchange has opened and needs the transport read.
    /// </summary>
    /// <returns>False when the transport had already been read to its end.</returns>
    internal bool ExchangeOpened()
    {
        lock (_gate)
        {
            if (_ended)
                return false;

            _openExchanges++;

            // Only one read loop runs per reader; _reading is cleared only when that loop returns.
            if (_reading)
                return true;

            _reading = true;
        }

        // The loop starts outside the lock and runs on its own, so the caller is not held up by
        // the read.
        _ = Task.Run(ReadAsync);
        return true;
    }

    /// <summary>
    /// Tells the reader an exchange has closed.
    /// </summary>
    internal void ExchangeClosed()
    {
        lock (_gate)
            _openExchanges--;
    }

    /// <summary>
    /// Reads the transport while an exchange waits, routing every message.
    /// </summary>
    /// <returns>A task that ends when no exchange waits any longer.</returns>
    private async Task ReadAsync()
    {
        while (true)
        {
            Task<byte[]> read;
            lock (_gate)
            {
                // This may be a read that finished after the last exchange closed and was kept for
                // the next loop.
                read = _inFlight!;
                if (read is null && _openExchanges == 0)
                {
                    _reading = false;
                    return;
                }
            }

            if (read is null)
            {
                read = Start();
                lock (_gate)
                    _inFlight = read;
            }

            // A faulted or cancelled read does not throw here; its outcome is checked below, after
            // the lock.
            await ((Task)read).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);

            lock (_gate)
            {
                // When no exchange waits any longer, the finished read stays in _inFlight, so the
                // next loop routes its datagram instead of losing it.
                if (_openExchanges == 0)
                {
                    _reading = false;
                    return;
                }

                _inFlight = null;
            }

            if (!read.IsCompletedSuccessfully)
            {
                // A cancelled read carries no exception, so one is made to tell the exchanges why
                // they ended.
                End(read.Exception?.InnerException
                    ?? new OperationCanceledException("The read of the transport was cancelled."));
                return;
            }

            var datagram = read.Result;
            // A null datagram means the connection went away cleanly.
            if (datagram is null)
            {
                End(null);
                return;
            }

            // Routing finishes before the next read starts, so messages are handled one at a time
            // and in order.
            await RouteAsync(datagram).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Starts one read of the transport.
    /// </summary>
    /// <returns>The read.</returns>
    private Task<byte[]> Start()
    {
        try
        {
            // The read is not cancelled when exchanges close; it stays in flight until data or an
            // error arrives.
            return _read(CancellationToken.None);
        }
        catch (Exception ex)
        {
            // A read that throws before returning a task goes through the same failure path as a
            // faulted read.
            return Task.FromException<byte[]>(ex);
        }
    }

    /// <summary>
    /// Checks one message and hands it to its session.
    /// </summary>
    /// <param name="datagram">One datagram received.</param>
    /// <returns>A task that ends when the message has been routed.</returns>
    private async Task RouteAsync(byte[] datagram)
    {
        SessionExchanges? session = null;
        try
        {
            if (datagram.Length < MinimumHeaderLength)
            {
                Trace("A datagram of {0} bytes is too short to be a message. Ignoring...", datagram.Length);
                return;
            }

            var header = MessageFrame.Deserialize(datagram, false);

            lock (_gate)
                session = _sessions.Find(candidate => candidate.Session.SessionId == header.SessionID);

            if (session is null)
            {
                Trace(
                    "Rcvd Message Counter {0}, Rcvd SessionID {1}, is not for a session open here. Ignoring...",
                    header.MessageCounter,
                    header.SessionID);
                return;
            }

            await session.ReceiveAsync(datagram, header).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Trace("Failed to read incoming message ({0}); received {1} bytes.", ex.GetType().Name, datagram.Length);
            // Only the exchanges of the matched session are ended; a failure before the lookup
            // ends none.
            session?.EndAll(ex);
        }
    }

    /// <summary>
    /// Reports the end of the transport to every exchange that waits.
    /// </summary>
    /// <param name="failure">The error, or null when the connection went away cleanly.</param>
    private void End(Exception? failure)
    {
        SessionExchanges[] sessions;
        lock (_gate)
        {
            _reading = false;
            // Only a clean end marks the transport as ended; after a failure, a new exchange
            // starts a fresh read.
            _ended |= failure is null;
            sessions = _sessions.ToArray();
        }

        if (failure is not null)
            Trace("Failed to read incoming message ({0}); received {1} bytes.", failure.GetType().Name, 0);

        foreach (var session in sessions)
            session.EndAll(failure);
    }

    /// <summary>
    /// Writes one entry about the reader.
    /// </summary>
    /// <param name="format">The message format.</param>
    /// <param name="args">The message arguments.</param>
    private void Trace(string format, params object[] args)
    {
        ISession? reported;
        lock (_gate)
            reported = _sessions.Count == 0 ? null : _sessions[^1].Session;

        if (reported is null)
        {
            MatterDiagnosticLog.WriteLine(format, args);
            return;
        }

        MatterDiagnosticLog.WriteLine(reported, Operation, format, args);
    }
}
