namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

using System.IO;

/// <summary>
/// An FINS conversation wearing the Host Link serial framing, for the PLCs that have no Ethernet at
/// all: the C200H family, and the Ethernet-less members of CS1, CJ1, CP1, CQM1 and their relatives
/// (W342-E1-16 Appendix A; W227-E1-18 3-3).
/// </summary>
/// <remarks>
/// The command and its answer are the same FINS frame the Ethernet carries, so nothing on top of a
/// transport changes; only the bytes the frame travels in do. A Host Link session has no handshake
/// and no registration, so the node numbers are not carried and are reported as unknown.
/// </remarks>
internal sealed class FinsHostLinkTransport : IFinsTransport
{
    /// <summary>
    /// The read timeout is spent in slices this long, so cancellation is seen while a long answer
    /// is still arriving rather than only once the whole timeout has elapsed.
    /// </summary>
    private static readonly TimeSpan ReadSlice = TimeSpan.FromMilliseconds(50);

    private readonly HostLinkLinePool _pool;
    private readonly int _unit;
    /// <summary>
    /// Serial reads land in this buffer and are then copied into _pending, which holds bytes across
    /// reads until a whole frame has arrived.
    /// </summary>
    private readonly byte[] _chunk = new byte[512];
    private readonly List<byte> _pending = [];
    /// <summary>
    /// These two are ints so that Volatile and Interlocked can act on them; 1 means released or
    /// opened.
    /// </summary>
    private int _released;
    private int _opened;

    internal FinsHostLinkTransport(
        HostLinkLinePool pool,
        HostLinkLine line,
        int unit,
        TimeProvider? time = null)
    {
        _pool = pool ?? throw new ArgumentNullException(nameof(pool));
        Line = line ?? throw new ArgumentNullException(nameof(line));
        _unit = unit;
        Time = time ?? TimeProvider.System;
    }

    /// <summary>The line all of this device's sessions share.</summary>
    internal HostLinkLine Line { get; }

    /// <summary>Whether this session still holds a claimed line.</summary>
    public bool IsOpen => Volatile.Read(ref _released) == 0 && Volatile.Read(ref _opened) == 1 && Line.IsOpen;

    /// <summary>
    /// The time source this transport's deadlines are measured against, so a test's simulated clock
    /// reaches each turn.
    /// </summary>
    public TimeProvider Time { get; }

    public ValueTask<FinsLinkNodes> OpenAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        // A released session has handed its line back to the pool, so it must not open the line
        // again.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _released) == 1, this);
        cancellationToken.ThrowIfCancellationRequested();

        // Opening the link is what opens the port, the same as the Ethernet. There is nothing to
        // say and no handshake: the first command is the first traffic.
        Line.EnsureOpen();
        // IsOpen reports false until this point, even when the shared line is already open for
        // another session.
        Volatile.Write(ref _opened, 1);

        // The Host Link frame carries no node numbers, so the transport reports them unknown and
        // the protocol fills them from nothing better.
        return new ValueTask<FinsLinkNodes>(FinsLinkNodes.NotCarried);
    }

    /// <summary>
    /// The turn comes from the line, so every session on one serial port waits in the same queue,
    /// and only one command is on the wire at a time.
    /// </summary>
    public ValueTask<IDisposable> TakeTurnAsync(CancellationToken cancellationToken)
    {
        return Line.TakeTurnAsync(cancellationToken);
    }

    public ValueTask SendAsync(byte[] frame, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _released) == 1, this);

        var wire = HostLinkFrame.Command(_unit, frame);

        // Anything left unread is from a command this session gave up on, and its answer would
        // otherwise be handed to the next one as its own. Keeping half of it is no use either,
        // because only the command that answers it can know where it ends.
        _pending.Clear();
        // Bytes still buffered in the port are dropped as well, for the same reason the pending
        // list is cleared.
        Line.Discard();
        Line.Write(wire);
        return ValueTask.CompletedTask;
    }

    public ValueTask<byte[]> ReceiveAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        return new ValueTask<byte[]>(Receive(timeout, cancellationToken));
    }

    private byte[] Receive(TimeSpan timeout, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _released) == 1, this);

        // The deadline counts from here on the transport's own clock, so the time a test simulates
        // decides when the timeout fires.
        var started = Time.GetTimestamp();

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // One read can bring more than one frame, so every frame already complete is looked at
            // before the line is read again.
            while (TryTakeFrame(out var answer))
            {
                var read = HostLinkFrame.Read(answer, _unit);
                switch (read.Kind)
                {
                    case HostLinkAnswerKind.Refused:
                        // A refusal comes from the Host Link service; the PLC behind it has not ruled on the command.
                        throw new IOException(
                            $"The Omron PLC at Host Link unit {_unit} on {Line.Settings.SerialPort} refused the frame: end code {HostLinkFrame.Describe(read.EndCode)}.");

                    case HostLinkAnswerKind.Fins:
                        return read.FinsFrame!;
                }

                // An empty notice: not the answer, and nothing to salvage. Keep reading.
            }

            // Only the time that is left is passed to the read, so the sliced waits add up to the
            // timeout and never go past it.
            var remaining = timeout - Time.GetElapsedTime(started);
            if (remaining <= TimeSpan.Zero)
            {
                throw new TimeoutException(
                    $"The Omron PLC at Host Link unit {_unit} on {Line.Settings.SerialPort} sent no answer within {Milliseconds(timeout)} ms.");
            }

            // A count of zero just means nothing arrived within the slice; the loop checks for
            // cancellation and for the deadline again.
            var count = Line.Read(_chunk, remaining < ReadSlice ? remaining : ReadSlice);
            for (var index = 0; index < count; index++)
            {
                _pending.Add(_chunk[index]);
            }

            // Answers are a few hundred bytes; anything far past that is a line that never marks the
            // end of a frame, and growing further would only spend memory on it.
            if (_pending.Count > 1115 && TerminatorAt() < 0)
            {
                _pending.Clear();
            }
        }
    }

    public void Dispose()
    {
        // Exchange makes sure only one Dispose returns the line to the pool, even when two calls
        // race.
        if (Interlocked.Exchange(ref _released, 1) == 0)
        {
            _pool.Release(Line);
        }
    }

    /// <summary>
    /// This rounds up and never shows less than one, so a timeout of 0.2 ms is written as 1 ms
    /// rather than 0.
    /// </summary>
    private static int Milliseconds(TimeSpan timeout) => Math.Max(1, (int)Math.Ceiling(timeout.TotalMilliseconds));

    /// <summary>
    /// Takes the next complete frame off the front of what has been read, keeping whatever follows
    /// it, and drops the leading text that is not one.
    /// </summary>
    private bool TryTakeFrame(out byte[] frame)
    {
        frame = [];

        // Without an '@' nothing in the buffer can begin a frame, so it is dropped whole.
        var start = _pending.IndexOf((byte)'@');
        if (start < 0)
        {
            _pending.Clear();
            return false;
        }

        if (start > 0)
        {
            _pending.RemoveRange(0, start);
        }

        var terminator = TerminatorAt();
        if (terminator < 0)
        {
            // The start of a frame is kept while its terminator has not yet arrived, and the next
            // read adds to it.
            return false;
        }

        // The signal cannot come out of the encoding, so the last one in the run finds the answer
        // even when the PLC began its reply with a signal of its own.
        var signal = _pending.LastIndexOf((byte)'@', terminator);
        // The frame runs from the signal up to and including "*\r", so it is the terminator index
        // plus two, less the signal index.
        frame = [.. _pending.GetRange(signal, terminator + 2 - signal)];
        // Whatever comes before the terminator goes, and so does any earlier signal in the run;
        // what follows is kept for the next frame.
        _pending.RemoveRange(0, terminator + 2);
        return true;
    }

    private int TerminatorAt()
    {
        // The terminator is the two bytes '*' and '\r' in a row, so a lone '*' at the end of the
        // buffer is not yet taken as the end.
        for (var index = 0; index + 1 < _pending.Count; index++)
        {
            if (_pending[index] == (byte)'*' &&
                _pending[index + 1] == (byte)'\r')
            {
                return index;
            }
        }

        return -1;
    }
}
