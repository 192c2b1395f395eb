/*
 * Gives one user a line-oriented text view of a shared serial line. Messages are Latin-1 encoded
 * with the endpoint's terminator appended, and incoming bytes collect in a per-lease buffer until
 * it yields a complete answer. Port I/O and turn taking are delegated to the line. Dispose hands
 * the lease back to the pool exactly once; after that, sending fails and restore is refused.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

internal sealed class ScpiSerialLineLease : IScpiChannel
{
    /// <summary>
    /// Upper bound on one blocking read, so cancellation and the deadline are rechecked at least
    /// this often.
    /// </summary>
    private static readonly TimeSpan ReadSlice = TimeSpan.FromMilliseconds(50);
    private readonly ScpiSerialLinePool _pool;
    private readonly ScpiLineBuffer _buffer;
    private readonly string _terminator;
    private readonly byte[] _chunk = new byte[1_024];
    /// <summary>
    /// 0 while the lease is held, 1 once disposed; Dispose flips it atomically.
    /// </summary>
    private int _released;

    public ScpiSerialLineLease(ScpiSerialLinePool pool, ScpiSerialLine line, ScpiTerminator terminator)
    {
        _pool = pool ?? throw new ArgumentNullException(nameof(pool));
        Line = line ?? throw new ArgumentNullException(nameof(line));
        _buffer = new ScpiLineBuffer(terminator);
        _terminator = ScpiEndpoint.TextOf(terminator);
    }

    internal ScpiSerialLine Line { get; }

    public bool IsConnected => Volatile.Read(ref _released) == 0 && Line.IsOpen;
    public int Generation => Line.Generation;
    public string? Fault => Line.Diagnostic;

    public ValueTask<IDisposable> TakeTurnAsync(CancellationToken cancellationToken) => Line.TakeTurnAsync(cancellationToken);

    public bool TryRestore() => Volatile.Read(ref _released) == 0 && Line.TryReopen();

    public ValueTask SendAsync(string message, CancellationToken cancellationToken)
    {
        // The work is synchronous, and failures come back as faulted or cancelled ValueTasks
        // instead of being thrown, so awaiting callers see them in one place.
        try
        {
            ArgumentNullException.ThrowIfNull(message);
            cancellationToken.ThrowIfCancellationRequested();
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _released) != 0, this);
            Line.Write(Encoding.Latin1.GetBytes(message + _terminator));
            return ValueTask.CompletedTask;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return ValueTask.FromCanceled(cancellationToken);
        }
        catch (Exception exception)
        {
            return ValueTask.FromException(exception);
        }
    }

    public ValueTask<string?> ReceiveAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        try
        {
            return new ValueTask<string?>(Receive(timeout, cancellationToken));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return ValueTask.FromCanceled<string?>(cancellationToken);
        }
        catch (Exception exception)
        {
            return ValueTask.FromException<string?>(exception);
        }
    }

    private string? Receive(TimeSpan timeout, CancellationToken cancellationToken)
    {
        var started = Stopwatch.GetTimestamp();
        // The deadline is kept in Stopwatch ticks so remaining time can be recomputed on each pass
        // without allocating.
        var timeoutTicks = (long)(timeout.TotalSeconds * Stopwatch.Frequency);
        while (true)
        {
            // A buffered answer is returned before the deadline is checked, so a zero timeout
            // still yields a reply that is already complete.
            if (_buffer.TryTakeAnswer(out var answer))
            {
                return answer;
            }
            cancellationToken.ThrowIfCancellationRequested();
            var remaining = TimeSpan.FromSeconds((double)(started + timeoutTicks - Stopwatch.GetTimestamp()) / Stopwatch.Frequency);
            if (remaining <= TimeSpan.Zero)
            {
                // A timeout returns null rather than throwing; read errors from the line still
                // throw.
                return null;
            }
            // Example: with a 120 ms timeout and no data, the reads wait 50 ms, 50 ms, then about
            // 20 ms.
            var count = Line.Read(_chunk, remaining < ReadSlice ? remaining : ReadSlice);
            if (count > 0)
            {
                _buffer.Append(_chunk.AsSpan(0, count));
            }
        }
    }

    public void Discard()
    {
        _buffer.Clear();
        if (!Line.IsOpen)
        {
            return;
        }
        // Zero-wait reads drain whatever the device has already sent, so a stale reply is not
        // taken as the answer to the next command.
        while (Line.Read(_chunk, TimeSpan.Zero) > 0)
        {
        }
    }

    public void Recover() => Discard();

    public void Dispose()
    {
        // Exchange makes repeated or concurrent Dispose calls release the lease only once.
        if (Interlocked.Exchange(ref _released, 1) == 0)
        {
            _pool.Release(this);
        }
    }
}
