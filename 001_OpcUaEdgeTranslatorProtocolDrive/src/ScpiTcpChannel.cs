/*
 * Carries SCPI text to an instrument over TCP. ConnectAsync opens the socket within a five-second
 * limit, SendAsync writes each message with the terminator, and ReceiveAsync feeds received chunks
 * into a ScpiLineBuffer until it yields a whole answer or the time runs out. A receive that
 * outlasts its wait is kept in _pending and taken up by the next ReceiveAsync or Discard; both of
 * them use the shared _chunk array. Every socket failure goes through Fail, which records the
 * first fault and makes IsConnected false for good.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using System.Text;

using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// A TCP connection to a SCPI instrument. Messages are separated by the line terminator,
/// responses likewise.
/// </summary>
internal sealed class ScpiTcpChannel : IScpiChannel
{
    /// <summary>How long a connection attempt may take before the instrument is reported as not answering.</summary>
    internal static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);

    private readonly Socket _socket;
    private readonly ScpiLineBuffer _buffer;
    private readonly string _terminator;
    /// <summary>
    /// The socket receive begun by ReceiveAsync and not yet consumed. While it is set, _chunk
    /// belongs to that receive, and Discard does not read into it.
    /// </summary>
    private Task<int>? _pending;
    private readonly SemaphoreSlim _turnGate = new(1, 1);
    private readonly byte[] _chunk = new byte[4096];
    private volatile bool _disposed;
    /// <summary>
    /// Cleared only by Fail and never set again: the channel has no reconnect, so TryRestore just
    /// reports IsConnected.
    /// </summary>
    private volatile bool _connected = true;

    private ScpiTcpChannel(Socket socket, ScpiTerminator terminator)
    {
        _socket = socket;
        _buffer = new ScpiLineBuffer(terminator);
        _terminator = ScpiEndpoint.TextOf(terminator);
    }

    public bool IsConnected => _connected && !_disposed;
    public int Generation => 0;
    public string? Fault { get; private set; }

    /// <summary>Connects and returns the channel; the caller owns it from then on.</summary>
    public static async Task<IScpiChannel> ConnectAsync(string host, int port, ScpiTerminator terminator, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        cancellationToken.ThrowIfCancellationRequested();

        // NoDelay turns off Nagle batching, so a short command goes on the wire at once instead of
        // waiting to be combined.
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };

        try
        {
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The attempt ends when the caller cancels or when ConnectTimeout passes, whichever
            // comes first.
            attempt.CancelAfter(ConnectTimeout);
            await socket.ConnectAsync(host, port, attempt.Token).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the caller's token is not cancelled, so the cancellation came from
            // the five-second limit and is reported as an IOException instead.
            socket.Dispose();
            throw new IOException(string.Create(CultureInfo.InvariantCulture,
                $"Nothing answered at {host}:{port} within {ConnectTimeout.TotalSeconds:0} s."));
        }
        catch (SocketException exception)
        {
            socket.Dispose();
            throw new IOException($"Connecting to {host}:{port} failed: {exception.Message}", exception);
        }
        catch
        {
            socket.Dispose();
            throw;
        }

        return new ScpiTcpChannel(socket, terminator);
    }

    public ValueTask<IDisposable> TakeTurnAsync(CancellationToken cancellationToken) => ScpiTurn.TakeAsync(_turnGate, cancellationToken);

    public bool TryRestore() => IsConnected;

    public async ValueTask SendAsync(string message, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(message);
        cancellationToken.ThrowIfCancellationRequested();

        if (!IsConnected)
        {
            throw new IOException(Fault ?? "The connection to the instrument is closed.");
        }

        try
        {
            // Latin1 maps each character to one byte, so the byte count equals the character count
            // of the message plus the terminator.
            ReadOnlyMemory<byte> bytes = Encoding.Latin1.GetBytes(message + _terminator);
            while (bytes.Length > 0)
            {
                // A write stops being cancellable once it has begun: half a message cannot be
                // posted.
                var sent = await _socket.SendAsync(bytes, SocketFlags.None, CancellationToken.None).ConfigureAwait(false);
                // SendAsync may send fewer bytes than given; for example, 10 bytes with 6 sent
                // leaves the last 4 for the next pass.
                bytes = bytes[sent..];
            }
        }
        catch (Exception exception) when (exception is SocketException or ObjectDisposedException)
        {
            Fail("Sending to the instrument failed: " + exception.Message);
            throw new IOException(Fault, exception);
        }
    }

    public async ValueTask<string?> ReceiveAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        var started = Stopwatch.GetTimestamp();

        while (true)
        {
            // An answer already buffered from an earlier chunk is returned without touching the
            // socket.
            if (_buffer.TryTakeAnswer(out var answer))
            {
                return answer;
            }

            // With a 2 s timeout and 0.5 s already spent, the next wait is 1.5 s. Once this
            // reaches zero, the call returns null.
            var remaining = timeout - Stopwatch.GetElapsedTime(started);
            if (remaining <= TimeSpan.Zero)
            {
                return null;
            }

            // A read that is still pending is taken up again the next time, not discarded:
            // the read outlives the wait it was begun under.
            int received;
            try
            {
                // The receive itself gets no token, so a timeout leaves it running and only the
                // wait below ends.
                var receiving = _pending ??= _socket.ReceiveAsync(_chunk.AsMemory(), SocketFlags.None, CancellationToken.None).AsTask();
                if (!receiving.IsCompleted)
                {
                    using var waiting = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    var finished = await Task.WhenAny(receiving, Task.Delay(remaining, waiting.Token)).ConfigureAwait(false);
                    waiting.Cancel();
                    if (finished != receiving)
                    {
                        // A lost race means one of two things. Either the caller cancelled, which
                        // throws here, or the remaining time ran out, which the next loop pass
                        // turns into null with _pending kept.
                        cancellationToken.ThrowIfCancellationRequested();
                        continue;
                    }
                }

                _pending = null;
                received = await receiving.ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is SocketException or ObjectDisposedException)
            {
                _pending = null;
                Fail("The connection to the instrument failed: " + exception.Message);
                throw new IOException(Fault, exception);
            }

            // A receive of zero bytes means the peer closed its side, which counts as a lost
            // connection.
            if (received == 0)
            {
                Fail("The instrument closed the connection.");
                throw new IOException(Fault);
            }

            _buffer.Append(_chunk.AsSpan(0, received));
        }
    }

    public void Discard()
    {
        _buffer.Clear();

        try
        {
            // A receive left over from a timed-out ReceiveAsync is dropped, with its bytes, if it
            // has finished. If it is still running, it stays pending and its bytes arrive later.
            if (_pending is { IsCompleted: true } arrived)
            {
                _pending = null;

                // A read left behind that has completed with a fault reports the loss of
                // the connection.
                var fault = arrived.Exception?.GetBaseException();
                if (fault is not null)
                {
                    Fail("The connection to the instrument failed: " + fault.Message);
                    return;
                }
            }

            // Reads and throws away whatever the socket has already buffered, stopping once
            // Available is zero. It runs only while no receive owns _chunk.
            while (_pending is null && _socket.Available > 0)
            {
                _socket.Receive(_chunk);
            }
        }
        catch (Exception exception) when (exception is SocketException or ObjectDisposedException)
        {
            Fail("The connection to the instrument failed: " + exception.Message);
        }
    }

    /// <summary>A TCP connection has no clear of its own; unread input is discarded.</summary>
    public void Recover() => Discard();

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first, so IsConnected is false before the socket is torn down.
        _disposed = true;

        try
        {
            // Shutdown errors on a socket that is already broken or closed are ignored, and
            // disposal goes on.
            _socket.Shutdown(SocketShutdown.Both);
        }
        catch (Exception exception) when (exception is SocketException or ObjectDisposedException)
        {
        }

        _socket.Dispose();

        // Disposing the socket makes the abandoned read complete; its fault is observed
        // rather than left unobserved.
        var abandoned = Interlocked.Exchange(ref _pending, null);
        abandoned?.ContinueWith(
            static t => t.Exception,
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private void Fail(string fault)
    {
        // Keeps the first fault message, so a later failure caused by the first does not replace
        // it.
        Fault ??= fault;
        _connected = false;
    }
}
