namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>
/// Cuts a received byte stream into messages.
/// </summary>
/// <remarks>
/// <para>
/// A message with an end marker completes as soon as the marker, and any
/// checksum trailer that follows it, has been read.
/// </para>
/// <para>
/// Silence-separated messages come out on the session's loop rather than
/// when a byte is fed, because only the passing of time shows that no
/// further byte is coming.
/// </para>
/// <para>
/// A message with neither an end marker nor a silence gap completes when
/// its framing length of bytes has arrived.
/// </para>
/// </remarks>
internal sealed class GenericFramer
{
    /// <summary>
    /// The largest message any of the devices on this software
    /// could legitimately send. A device that never answers with an end
    /// marker must not be able to hold everything it sent.
    /// </summary>
    internal const int MaxFrameBytes = 65536;

    private readonly List<byte> _buffer = [];

    private readonly GenericMessageEnd _end;
    private readonly byte[] _start;
    private readonly byte[] _terminator;
    private readonly int _length;
    private readonly TimeSpan _gap;

    /// <summary>
    /// Bytes that follow the end marker here but are not part of the
    /// message: checksum trailers.
    /// </summary>
    private readonly int _trailer;

    private bool _inMessage;
    private int _trailerRemaining;
    private TimeSpan _lastByteAt;

    /// <summary>
    /// Create a framer for one endpoint.
    /// </summary>
    public GenericFramer(GenericEndpoint endpoint)
    {
        ArgumentNullException.ThrowIfNull(endpoint);

        _end = endpoint.MessageEnd;
        _start = endpoint.StartMarker;
        _terminator = endpoint.Terminator;
        _length = endpoint.MessageLength;
        _gap = TimeSpan.FromMilliseconds(endpoint.SilenceGapMs);
        _trailer = endpoint.Checksum != GenericChecksumKind.None
            && endpoint.ChecksumPlacement == GenericChecksumPlacement.AfterEnd
                ? endpoint.ChecksumWidth
                : 0;
        // With no start marker every byte belongs to a message, so the framer begins inside one.
        _inMessage = _start.Length == 0;
    }

    /// <summary>
    /// How many messages were discarded for outgrowing
    /// <see cref="MaxFrameBytes"/>.
    /// </summary>
    public long Overflows { get; private set; }

    /// <summary>
    /// Whether any bytes are held that have not yet been emitted.
    /// </summary>
    public bool HasPartialMessage => _buffer.Count > 0;

    /// <summary>
    /// Feed received bytes.
    /// </summary>
    public void Feed(ReadOnlySpan<byte> data, TimeSpan now, List<GenericFrame> frames)
    {
        foreach (byte received in data)
        {
            _lastByteAt = now;
            _buffer.Add(received);

            if (!_inMessage)
            {
                // A start marker also has to match at least one byte, because EndsWith is false
                // for an empty tail.
                if (!EndsWith(_start))
                {
                    // Keep only the bytes the marker could still grow into.
                    if (_buffer.Count >= _start.Length)
                    {
                        // For a 3-byte marker this keeps the last 2 bytes, since a match can still
                        // finish across the next byte.
                        _buffer.RemoveRange(0, _buffer.Count - (_start.Length - 1));
                    }
                    continue;
                }

                // Bytes before the marker are dropped and the marker itself stays at the front of
                // the message.
                _buffer.RemoveRange(0, _buffer.Count - _start.Length);
                _inMessage = true;
            }

            // While trailer bytes are counted, a byte that looks like a terminator is not checked,
            // so checksum bytes cannot end the frame early.
            if (_trailerRemaining > 0)
            {
                if (--_trailerRemaining == 0)
                {
                    Emit(_terminator.Length, frames);
                }

                continue;
            }

            switch (_end)
            {
                case GenericMessageEnd.Terminator:
                    // The length test stops a terminator that overlaps the start marker from
                    // closing an empty message.
                    if (_buffer.Count >= _start.Length + _terminator.Length && EndsWith(_terminator))
                    {
                        if (_trailer > 0)
                        {
                            _trailerRemaining = _trailer;
                        }
                        else
                        {
                            Emit(_terminator.Length, frames);
                        }
                    }

                    break;

                case GenericMessageEnd.FixedLength:
                    if (_buffer.Count >= _length)
                    {
                        // A Length frame carries no terminator. A configured length of 0 or 1
                        // emits each byte on its own.
                        Emit(0, frames);
                    }

                    break;
            }

            // The frame is dropped whole once it goes past 65536 bytes. This runs after the end
            // checks, so a frame that completes on this byte is emitted first.
            if (_buffer.Count > MaxFrameBytes)
            {
                Overflows++;
                Clear();
            }
        }
    }

    /// <summary>
    /// Emit a silence-separated message whose last byte is now old enough
    /// that nothing more is coming.
    /// </summary>
    public void Tick(TimeSpan now, List<GenericFrame> frames)
    {
        if (_end == GenericMessageEnd.SilenceGap
            && _inMessage
            && _buffer.Count > 0
            && now - _lastByteAt >= _gap)
        {
            Emit(0, frames);
        }
    }

    /// <summary>
    /// The link has nothing more to give, because it was a datagram.
    ///
    /// One datagram is one message. No byte of it will arrive in a later
    /// one, so the remains of a message with nothing that would finish it
    /// are the message, not its beginning. Left in place they would sit at
    /// the front of the framer under a start marker that already matched
    /// and swallow the next genuine message's bytes.
    /// </summary>
    public void EndOfDatagram(List<GenericFrame> frames)
    {
        if (_inMessage && _buffer.Count > 0 && _end != GenericMessageEnd.FixedLength)
        {
            // A frame still waiting on its checksum trailer is emitted with its terminator length,
            // and TryOpen then fails it on length or checksum.
            Emit(_trailerRemaining > 0 ? _terminator.Length : 0, frames);
        }

        // Length-mode remains are cleared too, so one datagram's leftovers never join the next
        // datagram.
        Clear();
    }

    /// <summary>
    /// Discard any partial message and look for a fresh start.
    /// </summary>
    public void Clear()
    {
        _buffer.Clear();
        _trailerRemaining = 0;
        _inMessage = _start.Length == 0;
    }

    private void Emit(int terminatorLength, List<GenericFrame> frames)
    {
        // The buffer is copied, so the frame owns its bytes when the buffer is cleared.
        frames.Add(new GenericFrame([.. _buffer], terminatorLength));
        Clear();
    }

    private bool EndsWith(byte[] tail)
    {
        // An empty tail never matches, so an empty terminator never ends a Delimiter message.
        if (tail.Length == 0 || _buffer.Count < tail.Length)
        {
            return false;
        }

        int offset = _buffer.Count - tail.Length;
        for (int i = 0; i < tail.Length; i++)
        {
            if (_buffer[offset + i] != tail[i])
            {
                return false;
            }
        }

        return true;
    }
}
