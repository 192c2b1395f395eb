/*
 * Talks SCPI to an instrument through the VISA library. Open gets the default resource manager,
 * opens the resource and sets its timeout and termination character; the channel then owns both
 * handles until Dispose closes them. SendAsync and ReceiveAsync run the blocking VISA calls at
 * once and return an already completed ValueTask, with any failure stored inside it. Writes, reads
 * and draining all share the session's timeout attribute, so each sets it before its call, and
 * _timeoutMs caches the last value set. An error status passes through Check, which records the
 * fault, ends the connection and throws VisaException.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;

using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// One resource opened through the VISA library. A socket resource
/// (<c>TCPIP0::host::5025::SOCKET</c>) additionally suppresses END and has its queue
/// drained when unread input is discarded.
/// </summary>
internal sealed class ScpiVisaChannel : IScpiChannel
{
    /// <summary>
    /// Discard reads at most 64 chunks of 4096 bytes, 262,144 bytes in all, before it stops on a
    /// queue that keeps filling.
    /// </summary>
    private const int MaximumDrainReads = 64;

    private readonly IVisaLibrary _visa;
    private readonly uint _resourceManager;
    private readonly uint _session;
    private readonly ScpiLineBuffer _buffer;
    private readonly string _terminator;
    private readonly bool _socket;
    private readonly SemaphoreSlim _turnGate = new(1, 1);
    private readonly byte[] _chunk = new byte[4096];
    /// <summary>
    /// The timeout attribute value last set on the session, which lets SetTimeout skip the call
    /// when the value is unchanged.
    /// </summary>
    private uint _timeoutMs;
    /// <summary>
    /// The timeout given at open, used for every write.
    /// </summary>
    private readonly uint _writeTimeoutMs;
    private int _disposed;
    private volatile bool _connected = true;

    private ScpiVisaChannel(IVisaLibrary visa, uint resourceManager, uint session, string resource, ScpiTerminator terminator, uint timeoutMs)
    {
        _visa = visa;
        _resourceManager = resourceManager;
        _session = session;
        Resource = resource;
        _buffer = new ScpiLineBuffer(terminator);
        _terminator = ScpiEndpoint.TextOf(terminator);
        _timeoutMs = timeoutMs;
        _writeTimeoutMs = timeoutMs;
        _socket = IsSocket(resource);
    }

    public string Resource { get; }

    public bool IsConnected => _connected && Volatile.Read(ref _disposed) == 0;

    public int Generation => 0;

    public string? Fault { get; private set; }

    /// <summary>Opens and configures <paramref name="resource"/>; the caller owns the result.</summary>
    public static ScpiVisaChannel Open(IVisaLibrary visa, string resource, ScpiTerminator terminator, int timeoutMs)
    {
        ArgumentNullException.ThrowIfNull(visa);
        ArgumentException.ThrowIfNullOrWhiteSpace(resource);

        // A zero or negative timeoutMs becomes 1 ms before the cast to uint.
        var timeout = (uint)Math.Max(1, timeoutMs);

        var status = visa.OpenDefaultResourceManager(out var resourceManager);
        Ensure(visa, 0, status, "viOpenDefaultRM");

        try
        {
            status = visa.Open(resourceManager, resource, VisaConstants.NoLock, timeout, out var session);
            Ensure(visa, resourceManager, status, "viOpen");

            try
            {
                // The termination character is the last byte of the terminator.
                var terminatorByte = (ulong)ScpiEndpoint.TextOf(terminator)[^1];

                Ensure(visa, session, visa.SetAttribute(session, VisaConstants.AttributeTimeout, timeout), "viSetAttribute");
                Ensure(visa, session, visa.SetAttribute(session, VisaConstants.AttributeTermChar, terminatorByte), "viSetAttribute");
                Ensure(visa, session, visa.SetAttribute(session, VisaConstants.AttributeTermCharEnabled, VisaConstants.True), "viSetAttribute");

                if (IsSocket(resource))
                {
                    // A socket sends no END indicator: the terminator ends the message.
                    Ensure(visa, session, visa.SetAttribute(session, VisaConstants.AttributeSuppressEndEnabled, VisaConstants.True), "viSetAttribute");
                }
            }
            catch
            {
                // A failed attribute closes the session here and the resource manager in the outer
                // catch, so no handle outlives a failed Open.
                visa.Close(session);
                throw;
            }

            return new ScpiVisaChannel(visa, resourceManager, session, resource, terminator, timeout);
        }
        catch
        {
            visa.Close(resourceManager);
            throw;
        }
    }

    public ValueTask<IDisposable> TakeTurnAsync(CancellationToken cancellationToken) => ScpiTurn.TakeAsync(_turnGate, cancellationToken);

    public bool TryRestore() => IsConnected;

    /// <summary>
    /// The write runs synchronously before this returns. The token is checked only beforehand, and
    /// an exception is returned inside the ValueTask rather than thrown from the call.
    /// </summary>
    public ValueTask SendAsync(string message, CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            Send(message);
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
            cancellationToken.ThrowIfCancellationRequested();
            return new ValueTask<string?>(Receive(timeout));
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

    private void Send(string message)
    {
        ArgumentNullException.ThrowIfNull(message);

        if (!IsConnected)
        {
            throw new IOException(Fault ?? "The VISA session to " + Resource + " is closed.");
        }

        // Receive shortens the timeout attribute to its remaining wait, so every write puts back
        // the timeout given at open.
        SetTimeout(_writeTimeoutMs);

        var status = _visa.Write(_session, Encoding.Latin1.GetBytes(message + _terminator), out _);

        // A write that hit the timeout is reported as a timeout; the session is not marked lost.
        if (status == VisaConstants.ErrorTimeout)
        {
            throw new TimeoutException(string.Create(CultureInfo.InvariantCulture,
                $"The instrument did not take the message within {_writeTimeoutMs} ms."));
        }

        Check(status, "viWrite");
    }

    private string? Receive(TimeSpan timeout)
    {
        var stopwatch = Stopwatch.GetTimestamp();
        // The deadline is in Stopwatch ticks: a 2 s timeout at 10,000,000 ticks per second lies
        // 20,000,000 ticks ahead.
        var deadline = stopwatch + (long)(timeout.TotalSeconds * Stopwatch.Frequency);

        while (true)
        {
            if (_buffer.TryTakeAnswer(out var answer))
            {
                return answer;
            }

            // Converts the ticks left to whole milliseconds: 15,000,000 ticks at that frequency
            // gives 1,500 ms. Anything under 1 ms rounds down to 0 and ends the wait.
            var remaining = (deadline - Stopwatch.GetTimestamp()) * 1000L / Stopwatch.Frequency;
            if (remaining <= 0)
            {
                return null;
            }

            SetTimeout((uint)Math.Min(remaining, uint.MaxValue));

            var status = _visa.Read(_session, _chunk, out var read);
            // Bytes that came with a failed or timed-out read are buffered as well, capped at the
            // chunk size.
            _buffer.Append(_chunk.AsSpan(0, (int)Math.Min(read, (uint)_chunk.Length)));

            if (status == VisaConstants.ErrorTimeout)
            {
                // On timeout, a complete answer among the bytes just read is still returned.
                // Otherwise the partial bytes stay buffered and null is returned.
                return _buffer.TryTakeAnswer(out answer) ? answer : null;
            }

            Check(status, "viRead");

            // A read that filled the buffer is continued; any other read ended a message.
            if (status != VisaConstants.SuccessMaxCount
                && _buffer.TryTakeAnswer(out answer))
            {
                return answer;
            }

            // A read that ended another way, such as on END, with no terminator in the buffer
            // hands back whatever it collected. When that is empty, the loop reads again.
            if (status != VisaConstants.SuccessMaxCount && _buffer.TakeRemainder() is { Length: > 0 } unterminated)
            {
                // What the instrument sent without a terminator.
                return unterminated;
            }
        }
    }

    /// <summary>
    /// Every resource loses its buffered text here, but only a connected socket resource also reads
    /// its queue empty.
    /// </summary>
    public void Discard()
    {
        _buffer.Clear();

        // A socket resource keeps no message boundaries, so what the instrument still has
        // queued is drained with the wait shortened.
        if (_socket && IsConnected)
        {
            Drain();
        }
    }

    public void Recover()
    {
        _buffer.Clear();

        // Recover uses the VISA clear for every resource kind instead of a drain. It drops the
        // line buffer first, so no earlier text survives.
        var status = _visa.Clear(_session);

        // A clear that timed out leaves the session usable; any other failure loses it.
        if (VisaConstants.IsError(status) && status != VisaConstants.ErrorTimeout)
        {
            Fail(new VisaException("viClear", status, _visa.Describe(_session, status)).Message);
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }

        // The session is closed, then the resource manager that opened it.
        _visa.Close(_session);
        _visa.Close(_resourceManager);
    }

    private void SetTimeout(uint milliseconds)
    {
        // Zero is raised to 1 ms, so this path never gives the session an immediate timeout; only
        // Drain sets that.
        var value = Math.Max(1u, milliseconds);
        if (value == _timeoutMs)
        {
            return;
        }

        // The cache changes only after the call succeeds, so a failed set leaves _timeoutMs at its
        // old value.
        Check(_visa.SetAttribute(_session, VisaConstants.AttributeTimeout, value), "viSetAttribute");
        _timeoutMs = value;
    }

    private void Drain()
    {
        // An immediate timeout makes each read return only what is already queued, or time out at
        // once.
        var status = _visa.SetAttribute(_session, VisaConstants.AttributeTimeout, VisaConstants.TimeoutImmediate);
        if (VisaConstants.IsError(status))
        {
            Fail(new VisaException("viSetAttribute", status, _visa.Describe(_session, status)).Message);
            return;
        }

        // Recorded so that the next SetTimeout sees a change and restores a real timeout before
        // the following read or write.
        _timeoutMs = VisaConstants.TimeoutImmediate;

        for (var read = 0; read < MaximumDrainReads; read++)
        {
            status = _visa.Read(_session, _chunk, out var count);

            if (status == VisaConstants.ErrorTimeout || count == 0)
            {
                return;
            }

            if (VisaConstants.IsError(status))
            {
                Fail(new VisaException("viRead", status, _visa.Describe(_session, status)).Message);
                return;
            }
        }
    }

    /// <summary>
    /// Trailing whitespace is ignored and the match is case-insensitive, so
    /// TCPIP0::host::5025::socket counts as a socket.
    /// </summary>
    private static bool IsSocket(string resource) => resource.TrimEnd().EndsWith(VisaConstants.SocketClass, StringComparison.OrdinalIgnoreCase);

    private void Check(int status, string operation)
    {
        if (!VisaConstants.IsError(status))
        {
            return;
        }

        var exception = new VisaException(operation, status, _visa.Describe(_session, status));
        Fail(exception.Message);
        throw exception;
    }

    private void Fail(string fault)
    {
        Fault ??= fault;
        _connected = false;
    }

    private static void Ensure(IVisaLibrary visa, uint handle, int status, string operation)
    {
        if (VisaConstants.IsError(status))
        {
            // Unlike Check, Ensure only throws, because during Open there is no channel whose
            // state could be marked.
            throw new VisaException(operation, status, visa.Describe(handle, status));
        }
    }
}
