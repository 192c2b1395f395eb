namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>
/// One device's view of a link. It frames the bytes it is given, keeps
/// the newest message each listening tag accepts, and hands a declared
/// answer to whoever is waiting for it.
/// </summary>
internal sealed class GenericDeviceSession
{
    private readonly GenericEndpoint _endpoint;

    private readonly GenericFramer _framer;

    private readonly TimeProvider _time;

    private readonly Func<TimeSpan> _clock;

    private readonly Action<GenericFrame>? _rejected;

    private readonly object _gate = new();

    private readonly Dictionary<string, GenericTagAddress> _listeners = new(StringComparer.Ordinal);

    private readonly Dictionary<string, GenericMessage> _heard = new(StringComparer.Ordinal);

    private readonly List<GenericFrame> _frames = [];

    private AnswerWait? _wait;

    private DateTimeOffset? _lastMessageAt;

    private DateTimeOffset _listeningSince;

    private long _messages;

    private long _checksumFailures;

    /// <summary>
    /// Create one device session.
    /// The clock here is used only for gaps and timeouts and never for
    /// the timestamps a reading carries out.
    /// </summary>
    public GenericDeviceSession(
        GenericEndpoint endpoint,
        TimeProvider? time = null,
        Func<TimeSpan>? clock = null,
        Action<GenericFrame>? rejected = null)
    {
        // A null endpoint is refused here, before the framer is built from its settings.
        ArgumentNullException.ThrowIfNull(endpoint);

        _endpoint = endpoint;
        _framer = new GenericFramer(endpoint);
        _time = time ?? TimeProvider.System;
        // Without a clock, elapsed time comes from a stopwatch started here, so gaps and timeouts
        // are measured from session creation and are not moved by wall-clock changes.
        if (clock is null)
        {
            Stopwatch watch = Stopwatch.StartNew();
            clock = () => watch.Elapsed;
        }
        _clock = clock;
        _rejected = rejected;
        // Until the link marks the session connected, listening is counted from construction.
        _listeningSince = _time.GetUtcNow();
    }

    /// <summary>
    /// The endpoint this session understands.
    /// </summary>
    public GenericEndpoint Endpoint => _endpoint;

    /// <summary>
    /// When any of this device's messages last arrived.
    /// </summary>
    public DateTimeOffset? LastMessageAt
    {
        get
        {
            lock (_gate)
            {
                return _lastMessageAt;
            }
        }
    }

    /// <summary>
    /// When the link last said it is listening for this device.
    /// </summary>
    public DateTimeOffset ListeningSince
    {
        get
        {
            lock (_gate)
            {
                return _listeningSince;
            }
        }
    }

    /// <summary>
    /// How many messages the device has sent.
    /// </summary>
    public long Messages => Interlocked.Read(ref _messages);

    /// <summary>
    /// How many frames were discarded for a checksum that did not match.
    /// </summary>
    public long ChecksumFailures => Interlocked.Read(ref _checksumFailures);

    /// <summary>
    /// Messages a device sent with no end marker that grew past the
    /// largest message it could legitimately be.
    /// </summary>
    public long Overflows
    {
        get
        {
            lock (_gate)
            {
                return _framer.Overflows;
            }
        }
    }

    /// <summary>
    /// Register a listening tag so its reading can be served from the
    /// latest matching message.
    /// </summary>
    public void Listen(GenericTagAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);

        lock (_gate)
        {
            // TryAdd keeps the first address registered under a key, so a second tag with the same
            // listen key shares that first address's filter.
            _listeners.TryAdd(address.ListenKey, address);
        }
    }

    /// <summary>
    /// Say the link is listening for this device.
    /// Starts the silence clock. Anything left in the framer came from
    /// before the session had anyone to give it to, so it is discarded
    /// rather than framed into whatever arrives next.
    /// </summary>
    public void MarkConnected()
    {
        lock (_gate)
        {
            _listeningSince = _time.GetUtcNow();
            // Clearing under the lock means no Receive can frame stale bytes between the reset and
            // the new listening time.
            _framer.Clear();
        }
    }

    /// <summary>
    /// Give received bytes to the session.
    /// </summary>
    public void Receive(ReadOnlySpan<byte> data)
    {
        lock (_gate)
        {
            _framer.Feed(data, _clock(), _frames);
            DeliverFramesCore();
        }
    }

    /// <summary>
    /// Emit a silence-separated message whose next byte has not come.
    /// Does nothing while the framer holds nothing, so it costs nothing
    /// to call on every read-loop pass.
    /// </summary>
    public void Tick()
    {
        lock (_gate)
        {
            // This early return skips reading the clock when the framer holds nothing.
            if (!_framer.HasPartialMessage)
            {
                return;
            }

            _framer.Tick(_clock(), _frames);
            DeliverFramesCore();
        }
    }

    /// <summary>
    /// The link has no more bytes to offer.
    /// A datagram delivers one message and nothing will ever extend it,
    /// so what no end marker completed before would otherwise wait for
    /// a marker that belongs to a later message. Length-prefixed messages
    /// are left to the framer's length and stay partial.
    /// </summary>
    public void EndOfDatagram()
    {
        lock (_gate)
        {
            _framer.EndOfDatagram(_frames);
            DeliverFramesCore();
        }
    }

    /// <summary>
    /// Throw out what the framer holds mid-message.
    /// A communication turn must not wait on bytes from an exchange
    /// that already timed out, and the bytes that did arrive belong to
    /// that exchange rather than to the next answer.
    /// </summary>
    public void ClearPartial()
    {
        lock (_gate)
        {
            _framer.Clear();
        }
    }

    /// <summary>
    /// Declare what the next answer must be.
    /// </summary>
    public AnswerWait Expect(Func<GenericMessage, bool> accept)
    {
        ArgumentNullException.ThrowIfNull(accept);

        lock (_gate)
        {
            // Only one declared answer may be outstanding, because a single message could
            // otherwise satisfy two callers.
            if (_wait is not null)
            {
                throw new InvalidOperationException("A generic device waits for one answer at a time.");
            }

            _wait = new AnswerWait(accept);
            return _wait;
        }
    }

    /// <summary>
    /// Wait for an answer or for the announced deadline.
    /// A message for another device does not end the wait; time still
    /// does. Releasing the session early because one unrelated message
    /// arrived would turn the next genuine answer into a foreign one,
    /// and what the link meant to reject would be returned to the caller.
    /// </summary>
    public GenericMessage? Await(AnswerWait wait, TimeSpan timeout, out GenericMessage? other)
    {
        ArgumentNullException.ThrowIfNull(wait);

        // The deadline is fixed before the lock is taken, so time spent waiting for the lock
        // counts against the timeout. A zero or negative timeout returns at once with whatever
        // answer is already set.
        long deadline = Stopwatch.GetTimestamp() + (long)(timeout.TotalSeconds * Stopwatch.Frequency);
        lock (_gate)
        {
            try
            {
                while (wait.Answer is null)
                {
                    long remaining = deadline - Stopwatch.GetTimestamp();
                    if (remaining <= 0)
                    {
                        break;
                    }

                    // Monitor.Wait releases _gate while it sleeps, so Receive and Tick can deliver
                    // frames and PulseAll wakes this loop to recheck the answer.
                    _ = Monitor.Wait(_gate, TimeSpan.FromSeconds(remaining / (double)Stopwatch.Frequency));
                }

                other = wait.Other;
                return wait.Answer;
            }
            finally
            {
                // The wait is cleared only if it is still the current one, so a later Expect made
                // after a Cancel is not wiped out.
                if (ReferenceEquals(_wait, wait))
                {
                    _wait = null;
                }
            }
        }
    }

    /// <summary>
    /// Close a wait that is no longer wanted.
    /// </summary>
    public void Cancel(AnswerWait wait)
    {
        lock (_gate)
        {
            if (ReferenceEquals(_wait, wait))
            {
                _wait = null;
            }
        }
    }

    /// <summary>
    /// The newest message a listening tag accepts.
    /// </summary>
    public bool TryHeard(string listenKey, [MaybeNullWhen(false)] out GenericMessage message)
    {
        lock (_gate)
        {
            return _heard.TryGetValue(listenKey, out message);
        }
    }

    /// <summary>
    /// Take the parts of a frame the profile names out of it.
    /// Returns false when the checksum does not match.
    /// </summary>
    internal static bool TryOpen(GenericEndpoint endpoint, GenericFrame frame, out byte[]? message)
    {
        byte[] raw = frame.Bytes;
        int terminatorLength = frame.TerminatorLength;

        if (endpoint.Checksum == GenericChecksumKind.None)
        {
            // Without a checksum the message is the frame minus its end marker. With a zero
            // terminator length, ^0 keeps every byte.
            message = raw[..^terminatorLength];
            return true;
        }

        message = [];
        int width = endpoint.ChecksumWidth;
        int skipFirst = endpoint.ChecksumSkipFirst;
        int skipLast = endpoint.ChecksumSkipLast;
        int coveredEnd;
        int sumStart;
        int end;
        if (endpoint.ChecksumPlacement == GenericChecksumPlacement.AfterEnd)
        {
            // Suffix layout is message, terminator, checksum. For 10 bytes with a width of 2 and a
            // terminator of 1, the sum is at 8, the message ends at 7, and coverage runs up to 8
            // minus skipLast.
            sumStart = raw.Length - width;
            coveredEnd = sumStart - skipLast;
            end = sumStart - terminatorLength;
        }
        else
        {
            // Otherwise the checksum sits before the terminator. For 10 bytes with a width of 2
            // and a terminator of 1, the sum is at 7 and the message is bytes 0 to 6.
            sumStart = raw.Length - terminatorLength - width;
            coveredEnd = sumStart - skipLast;
            end = coveredEnd;
        }

        // A frame too short to hold the checksum and its skipped bytes counts as a checksum
        // failure, not as an exception.
        if (sumStart < 0 || coveredEnd < skipFirst || end < 0)
        {
            return false;
        }

        if (!GenericChecksumAlgorithm.Matches(
            endpoint.Checksum,
            endpoint.ChecksumFormat,
            raw.AsSpan(skipFirst, coveredEnd - skipFirst),
            raw.AsSpan(sumStart, width)))
        {
            return false;
        }

        // The returned message keeps the bytes skipped from coverage at the front, such as a start
        // marker.
        message = raw[..end];
        return true;
    }

    /// <summary>
    /// Turn the framer's completed frames into messages and offer them
    /// to whoever asked. Called with the session lock held and the
    /// framer's output still in _frames.
    /// </summary>
    private void DeliverFramesCore()
    {
        if (_frames.Count == 0)
        {
            return;
        }

        try
        {
            foreach (GenericFrame frame in _frames)
            {
                if (!TryOpen(_endpoint, frame, out byte[]? message))
                {
                    // The counter is raised before the callback runs, so the count also covers a frame
                    // whose rejection handler throws.
                    Interlocked.Increment(ref _checksumFailures);
                    _rejected?.Invoke(frame);
                    continue;
                }

                // An empty message counts neither as a message nor as a checksum failure.
                if (message!.Length == 0)
                {
                    continue;
                }

                GenericMessage received = new(message, _time.GetUtcNow());
                _ = Interlocked.Increment(ref _messages);
                _lastMessageAt = received.ReceivedAt;

                bool heard = false;
                // Every listener whose filter accepts the message has its newest message replaced. One
                // message can feed several tags.
                foreach ((string key, GenericTagAddress address) in _listeners)
                {
                    if (!address.Accepts(received.Bytes, received.Text))
                    {
                        continue;
                    }

                    _heard[key] = received;
                    heard = true;
                }

                // Only an unanswered wait is offered the message, so the first accepted answer is
                // never overwritten by a later one.
                if (_wait is { Answer: null } wait)
                {
                    if (wait.Accept(received))
                    {
                        wait.Answer = received;
                    }
                    else
                    {
                        wait.Latest = received;
                        if (!heard && _listeners.Count > 0)
                        {
                            // Only the first message that neither the wait nor any listener wanted is
                            // kept. It explains a failed exchange better than whatever arrived last.
                            wait.Unlistened ??= received;
                        }
                    }
                }
            }
        }
        finally
        {
            // The frames are cleared after delivery because the list is reused for the next Feed.
            // PulseAll wakes any Await blocked on _gate.
            _frames.Clear();
            Monitor.PulseAll(_gate);
        }
    }

    /// <summary>
    /// One declared answer.
    /// What arrived that nothing wanted is the answer a wrong message
    /// produces, kept apart from what arrived that merely was not last.
    /// </summary>
    internal sealed class AnswerWait
    {
        /// <summary>
        /// The accept predicate is not checked for null here. Expect checks it before building the
        /// wait.
        /// </summary>
        public AnswerWait(Func<GenericMessage, bool> accept) => Accept = accept;

        public Func<GenericMessage, bool> Accept { get; }

        public GenericMessage? Answer { get; set; }

        public GenericMessage? Unlistened { get; set; }

        public GenericMessage? Latest { get; set; }

        /// <summary>
        /// A message nothing wanted is preferred over the latest one, since it is the likelier
        /// wrong reply.
        /// </summary>
        public GenericMessage? Other => Unlistened ?? Latest;
    }
}
