/*
 * Serializes every Modbus RTU transaction on one shared serial line through a single background
 * worker. ModbusRtuLineSettings holds the immutable line configuration, which the session swaps
 * whole when only the operator interval changes. Callers enqueue operations into separate read and
 * write queues and get back a task. The worker opens the transport on demand, waits out the
 * inter-frame silence, runs one eligible request at a time and turns each outcome into unit or
 * line backoff state and health callbacks. Four lock objects split the queues, transport health,
 * timing and per-unit failure state; the code takes them in the order state, timing, queue,
 * unit-failure.
 */
using System.Diagnostics.CodeAnalysis;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.Interfaces;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// Identifies the configuration from which one shared Modbus RTU line session was built.
/// </summary>
/// <param name="LineId">The stable identifier of the shared line.</param>
/// <param name="SerialPort">The serial port name used by the physical line.</param>
/// <param name="BaudRate">The serial line baud rate.</param>
/// <param name="SerialFormat">The serial frame format used by the physical line.</param>
/// <param name="ResponseTimeoutMs">The response timeout used by the physical line.</param>
/// <param name="MinimumTransactionIntervalMs">The additive operator interval between transactions.</param>
/// <param name="Mode">The selected Modbus serial framing mode.</param>
internal sealed record ModbusRtuLineSettings(
    Guid LineId,
    string SerialPort,
    int BaudRate,
    SerialLineFormat SerialFormat,
    int ResponseTimeoutMs,
    int MinimumTransactionIntervalMs,
    ModbusSerialMode Mode = default)
{
    /// <summary>
    /// Depends only on baud rate, serial format and mode, so it ignores the operator-controlled
    /// interval.
    /// </summary>
    public TimeSpan AutomaticInterFrameSilence =>
        SerialLine.CalculateAutomaticInterFrameSilence(BaudRate, SerialFormat, Mode);

    /// <summary>
    /// The silence the session actually waits between transactions; unlike the automatic value it
    /// also takes MinimumTransactionIntervalMs, so replacing that interval changes it.
    /// </summary>
    public TimeSpan EffectiveInterFrameSilence =>
        SerialLine.CalculateEffectiveInterFrameSilence(
            BaudRate,
            SerialFormat,
            MinimumTransactionIntervalMs,
            Mode);

    /// <summary>
    /// Creates the immutable line settings from a desired endpoint configuration.
    /// </summary>
    /// <param name="endpoint">The desired Modbus RTU endpoint.</param>
    public static ModbusRtuLineSettings FromEndpoint(ModbusRtuEndpoint endpoint)
    {
        // Rejects a null endpoint before any field is read, so callers get ArgumentNullException
        // rather than a NullReferenceException.
        ArgumentNullException.ThrowIfNull(endpoint);
        return new ModbusRtuLineSettings(
            endpoint.LineId,
            endpoint.SerialPort,
            endpoint.BaudRate,
            endpoint.SerialFormat,
            endpoint.ResponseTimeoutMs,
            endpoint.MinimumTransactionIntervalMs,
            endpoint.Mode);
    }

    /// <summary>
    /// Creates a reload candidate differing only by the additive operator interval.
    /// </summary>
    /// <param name="minimumTransactionIntervalMs">The replacement interval.</param>
    public ModbusRtuLineSettings WithMinimumTransactionInterval(int minimumTransactionIntervalMs)
    {
        // The replacement is validated before the copy is made, so an invalid interval throws and
        // leaves the current settings untouched.
        SerialLine.ValidateMinimumTransactionIntervalMs(minimumTransactionIntervalMs);
        return this with { MinimumTransactionIntervalMs = minimumTransactionIntervalMs };
    }

    /// <summary>
    /// Determines whether two settings describe the same electrical and physical connection.
    /// </summary>
    /// <param name="other">The settings to compare.</param>
    public bool HasSamePhysicalConfiguration(ModbusRtuLineSettings? other)
    {
        // MinimumTransactionIntervalMs is deliberately left out, so two settings that differ only
        // in that interval count as the same physical line. Port names match case-insensitively,
        // so "com3" equals "COM3".
        return other is not null &&
            LineId == other.LineId &&
            string.Equals(SerialPort, other.SerialPort, StringComparison.OrdinalIgnoreCase) &&
            BaudRate == other.BaudRate &&
            SerialFormat == other.SerialFormat &&
            ResponseTimeoutMs == other.ResponseTimeoutMs &&
            Mode == other.Mode;
    }
}

/// <summary>
/// Owns one shared serial Modbus line and serializes every operation targeted at it.
/// </summary>
internal sealed class ModbusRtuLineSession
{
    /// <summary>
    /// Guards both queues, _consecutiveWrites, the lease count, _worker and the accepting and
    /// shutdown flags.
    /// </summary>
    private readonly object _queueGate = new();
    /// <summary>
    /// Guards _transport, _physicalHealthy and the physical retry fields; EnsureTransport takes
    /// _timingGate while holding it, so _stateGate must be taken first.
    /// </summary>
    private readonly object _stateGate = new();
    /// <summary>
    /// Guards _settings and the inter-frame reference, and is held for a whole transaction, so a
    /// settings update waits until the running operation finishes.
    /// </summary>
    private readonly object _timingGate = new();
    private readonly object _unitFailureGate = new();
    private readonly Queue<Request> _reads = new();
    private readonly Queue<Request> _writes = new();
    /// <summary>
    /// Holds an entry only for units that have timed out; success or a slave exception removes the
    /// entry.
    /// </summary>
    private readonly Dictionary<byte, UnitFailureState> _unitFailures = [];
    /// <summary>
    /// Starts at zero and is released once per enqueue and once on shutdown; the worker drains all
    /// queued work per wake, so extra counts only cause empty passes.
    /// </summary>
    private readonly SemaphoreSlim _requestSignal = new(0);
    private static readonly TimeSpan InitialRetryBackoff = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan MaximumRetryBackoff = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Created by the first AddLease; until then queued requests are not processed.
    /// </summary>
    private Task? _worker;
    private ModbusRtuLineSettings _settings;
    private IModbusRtuLineTransport? _transport;
    /// <summary>
    /// Default value means no physical backoff is in force.
    /// </summary>
    private DateTimeOffset _physicalRetryAt;
    private int _physicalFailureCount;
    /// <summary>
    /// Counts writes dispatched in a row while reads were waiting; reset when a read is served or
    /// no read is queued.
    /// </summary>
    private int _consecutiveWrites;
    private bool _physicalHealthy;
    /// <summary>
    /// False until the transport is first opened, which lets the first silence wait return
    /// immediately.
    /// </summary>
    private bool _hasInterFrameReference;
    private long _interFrameReferenceTimestamp;
    private bool _acceptingRequests = true;
    private bool _shutdownRequested;

    /// <summary>
    /// Creates a line session that measures transaction timing with the stopwatch clock.
    /// </summary>
    /// <param name="settings">The initial immutable line settings.</param>
    /// <param name="transportFactory">The physical transport factory.</param>
    /// <param name="timeProvider">The clock used for physical retries and unit timeout backoff.</param>
    /// <param name="healthChanged">Callback that publishes Drivers-owned line health facts.</param>
    /// <param name="maxConsecutiveWrites">The bounded write run before eligible reads are served.</param>
    public ModbusRtuLineSession(
        ModbusRtuLineSettings settings,
        IModbusRtuLineTransportFactory transportFactory,
        TimeProvider timeProvider,
        Action<SharedTransportHealthState, string?> healthChanged,
        int maxConsecutiveWrites = DefaultMaxConsecutiveWrites)
        : this(
            settings,
            transportFactory,
            timeProvider,
            StopwatchModbusRtuTransactionClock.Instance,
            healthChanged,
            maxConsecutiveWrites)
    {
    }

    /// <summary>
    /// Completion uses RunContinuationsAsynchronously, so code awaiting a result does not run
    /// inline on the worker thread that completes it.
    /// </summary>
    private sealed class Request(
        byte unitId,
        ModbusRtuRequestPriority priority,
        Func<IModbusRtuLineTransport, object?> operation,
        CancellationToken cancellationToken)
    {
        public byte UnitId => unitId;
        public ModbusRtuRequestPriority Priority => priority;
        public Func<IModbusRtuLineTransport, object?> Operation => operation;
        public CancellationToken CancellationToken => cancellationToken;
        public TaskCompletionSource<object?> Completion { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// Per-unit timeout record: TimedOut stays true after RetryAt passes until a success or a slave
    /// exception clears the entry.
    /// </summary>
    private sealed class UnitFailureState
    {
        public int TimeoutCount { get; set; }
        public bool TimedOut { get; set; }
        public DateTimeOffset RetryAt { get; set; }
    }

    /// <summary>
    /// Gets the currently applied line settings.
    /// </summary>
    public ModbusRtuLineSettings Settings
    {
        // Read under _timingGate because UpdateMinimumTransactionInterval replaces _settings from
        // other threads.
        get
        {
            lock (_timingGate)
            {
                return _settings;
            }
        }
    }

    /// <summary>
    /// Gets the currently applied required inter-frame silence.
    /// </summary>
    internal TimeSpan EffectiveInterFrameSilence
    {
        get
        {
            lock (_timingGate)
            {
                return _settings.EffectiveInterFrameSilence;
            }
        }
    }

    /// <summary>
    /// Gets the number of active Drivers leases holding this line.
    /// </summary>
    public int LeaseCount { get; private set; }

    /// <summary>
    /// Gets the current number of waiting read and write requests.
    /// </summary>
    internal (int Reads, int Writes) PendingRequestCounts
    {
        get
        {
            lock (_queueGate)
            {
                return (_reads.Count, _writes.Count);
            }
        }
    }

    /// <summary>
    /// Gets a value indicating whether the line currently has a healthy transport.
    /// </summary>
    public bool IsPhysicallyConnected
    {
        get
        {
            lock (_stateGate)
            {
                return _physicalHealthy && _transport is not null;
            }
        }
    }

    /// <summary>
    /// Determines conservatively whether a unit can currently accept a request.
    /// </summary>
    /// <param name="unitId">The Modbus unit identifier.</param>
    public bool IsUnitConnected(byte unitId)
    {
        // The two checks take separate locks, so the answer is a snapshot that can be stale by the
        // time a request is sent.
        lock (_stateGate)
        {
            if (!_physicalHealthy || _transport is null)
            {
                return false;
            }
        }

        lock (_unitFailureGate)
        {
            // A timed-out unit reads as disconnected even after its RetryAt has passed, which is
            // stricter than the queue; the queue lets a probe request through once RetryAt is
            // reached.
            return !_unitFailures.TryGetValue(unitId, out var failure) || !failure.TimedOut;
        }
    }

    /// <summary>
    /// Opens the physical transport when possible while preserving multiplexer liveness.
    /// </summary>
    public void ConnectForLease() => EnsureTransport();

    /// <summary>
    /// Adds a multiplexer lease and starts the gate only when a lease requires it.
    /// </summary>
    public void AddLease()
    {
        lock (_queueGate)
        {
            // After Shutdown no new worker may start, so adding a lease is refused.
            if (_shutdownRequested)
            {
                throw new ObjectDisposedException(nameof(ModbusRtuLineSession));
            }

            // Only the first lease starts the worker; later leases just increase the count.
            _worker ??= Task.Run(ProcessRequestsAsync);
            LeaseCount++;
        }
    }

    /// <summary>
    /// Releases a multiplexer lease after its target set has been drained.
    /// </summary>
    public void RemoveLease()
    {
        lock (_queueGate)
        {
            // Prevents the count from going negative when a lease is released twice.
            if (LeaseCount <= 0)
            {
                throw new InvalidOperationException("The Modbus RTU line has no lease to release.");
            }

            LeaseCount--;
        }
    }

    /// <summary>
    /// Replaces only the operator-controlled additive interval.
    /// </summary>
    /// <param name="minimumTransactionIntervalMs">The nonnegative additive duration in milliseconds.</param>
    public void UpdateMinimumTransactionInterval(int minimumTransactionIntervalMs)
    {
        lock (_timingGate)
        {
            // Throws on an invalid interval before assignment, leaving the old settings in place.
            _settings = _settings.WithMinimumTransactionInterval(minimumTransactionIntervalMs);
            // Wakes any thread waiting on the timing gate so that a pending silence wait
            // recomputes its remaining time against the new interval.
            Monitor.PulseAll(_timingGate);
        }
    }

    /// <summary>
    /// Enqueues a request and receives its completion without exposing NModbus outside the line.
    /// </summary>
    public Task<object?> Enqueue(
        byte unitId,
        ModbusRtuRequestPriority priority,
        Func<IModbusRtuLineTransport, object?> operation,
        CancellationToken cancellationToken)
    {
        // The cancellation token is not registered here; a canceled request is only noticed when
        // it reaches the head of its queue, and is then completed as canceled.
        ArgumentNullException.ThrowIfNull(operation);
        var request = new Request(unitId, priority, operation, cancellationToken);
        lock (_queueGate)
        {
            // Checked under the same lock that Shutdown uses, so no request can slip in after
            // shutdown starts.
            if (!_acceptingRequests)
            {
                throw new ObjectDisposedException(nameof(ModbusRtuLineSession));
            }

            (priority == ModbusRtuRequestPriority.Write ? _writes : _reads).Enqueue(request);
        }

        // Released outside the lock; the request is already visible in its queue when the worker
        // wakes.
        _requestSignal.Release();
        return request.Completion.Task;
    }

    /// <summary>
    /// Accepts an injected transaction clock so silence timing can be driven independently of the
    /// stopwatch; the public constructor passes the stopwatch clock.
    /// </summary>
    internal ModbusRtuLineSession(
        ModbusRtuLineSettings settings,
        IModbusRtuLineTransportFactory transportFactory,
        TimeProvider timeProvider,
        IModbusRtuTransactionClock transactionClock,
        Action<SharedTransportHealthState, string?> healthChanged,
        int maxConsecutiveWrites = DefaultMaxConsecutiveWrites)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _transportFactory = transportFactory ?? throw new ArgumentNullException(nameof(transportFactory));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _transactionClock = transactionClock ?? throw new ArgumentNullException(nameof(transactionClock));
        _healthChanged = healthChanged ?? throw new ArgumentNullException(nameof(healthChanged));
        // Zero or negative would stop writes from ever being chosen while a read is waiting, so
        // only positive values are allowed.
        if (maxConsecutiveWrites <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxConsecutiveWrites));
        }

        _maxConsecutiveWrites = maxConsecutiveWrites;
    }

    /// <summary>
    /// The number of write transactions permitted while an eligible read exists.
    /// </summary>
    internal const int DefaultMaxConsecutiveWrites = 4;

    private readonly IModbusRtuLineTransportFactory _transportFactory;
    private readonly TimeProvider _timeProvider;
    private readonly IModbusRtuTransactionClock _transactionClock;
    private readonly Action<SharedTransportHealthState, string?> _healthChanged;
    private readonly int _maxConsecutiveWrites;

    /// <summary>
    /// Ensures that a drained line cannot accept or start an unserviceable request.
    /// </summary>
    public void Shutdown()
    {
        Task? worker;
        // Both flags flip together, so Enqueue and AddLease refuse from this point on.
        lock (_queueGate)
        {
            _acceptingRequests = false;
            _shutdownRequested = true;
        }

        lock (_queueGate) { worker = _worker; }
        // The release wakes a worker idle on the semaphore. The worker exits only once both queues
        // are empty, so requests already queued are still processed, and this call blocks the
        // calling thread until that has happened.
        if (worker is not null) { _requestSignal.Release(); worker.GetAwaiter().GetResult(); }
        // Disposed only after the worker finishes, so no operation is using the transport when it
        // is released.
        lock (_stateGate) { DisposeTransport(); _physicalHealthy = false; }
    }

    private async Task ProcessRequestsAsync()
    {
        while (true)
        {
            await _requestSignal.WaitAsync().ConfigureAwait(false);
            while (HasPendingRequests())
            {
                ProcessNextRequest();
            }

            lock (_queueGate)
            {
                // Exit is checked after draining, so a shutdown arriving mid-drain still lets
                // every queued request finish first.
                if (_shutdownRequested && _reads.Count == 0 && _writes.Count == 0)
                {
                    break;
                }
            }
        }
    }

    private bool HasPendingRequests()
    {
        lock (_queueGate)
        {
            return _reads.Count > 0 || _writes.Count > 0;
        }
    }

    /// <summary>
    /// Caller must hold _queueGate. Writes take precedence, but while reads wait only
    /// _maxConsecutiveWrites writes may run in a row. With the default 4, six writes and one read
    /// run as four writes, the read, then the remaining two writes.
    /// </summary>
    private Queue<Request>? SelectNextQueueCore()
    {
        if (_writes.Count > 0 && _reads.Count == 0)
        {
            return _writes;
        }

        if (_writes.Count > 0 && _consecutiveWrites < _maxConsecutiveWrites)
        {
            return _writes;
        }

        return _reads.Count > 0 ? _reads : null;
    }

    /// <summary>
    /// Caller must hold _queueGate. Refused requests pass false and so do not count as a
    /// transmission turn. _reads.Count is taken before the dequeue, so serving the last read also
    /// resets the counter, and a write sent with no reads queued never builds up a run.
    /// </summary>
    private Request DequeueSelectedCore(Queue<Request> selected, bool recordTransmissionTurn)
    {
        if (recordTransmissionTurn)
        {
            _consecutiveWrites = ReferenceEquals(selected, _writes) ? _consecutiveWrites + 1 : 0;
            if (_reads.Count == 0)
            {
                _consecutiveWrites = 0;
            }
        }

        return selected.Dequeue();
    }

    /// <summary>
    /// Removes refused requests only from the head of whichever queue is selected next, and stops
    /// at the first request that could be sent.
    /// </summary>
    private List<(Request Request, Exception Exception)> TakeLeadingBackedOffRequests()
    {
        var rejected = new List<(Request, Exception)>();
        lock (_queueGate)
        {
            while (SelectNextQueueCore() is { } selected &&
                Refusal(selected.Peek()) is { } failure)
            {
                rejected.Add((DequeueSelectedCore(selected, recordTransmissionTurn: false), failure));
            }
        }

        return rejected;
    }

    /// <summary>
    /// Like the leading sweep, but also dequeues the first eligible request and counts it as a
    /// turn. A refused request found in between is removed and returned so the caller completes it
    /// after leaving the lock.
    /// </summary>
    private bool TryTakeNextEligible(
        [NotNullWhen(true)] out Request? request,
        out List<(Request Request, Exception Exception)> rejected)
    {
        rejected = [];
        lock (_queueGate)
        {
            while (SelectNextQueueCore() is { } selected)
            {
                var candidate = selected.Peek();
                if (Refusal(candidate) is { } failure)
                {
                    rejected.Add((DequeueSelectedCore(selected, recordTransmissionTurn: false), failure));
                    continue;
                }

                request = DequeueSelectedCore(selected, recordTransmissionTurn: true);
                return true;
            }
        }

        request = null;
        return false;
    }

    private void ProcessNextRequest()
    {
        // Refused heads are cleared before the transport is touched, so canceled or backed-off
        // work never triggers a reconnect attempt.
        CompleteRejectedRequests(TakeLeadingBackedOffRequests());
        if (!HasPendingRequests())
        {
            return;
        }

        IModbusRtuLineTransport transport;
        try
        {
            transport = EnsureTransport();
        }
        catch (Exception exception)
        {
            // When opening fails or the line is backing off, one eligible request takes the
            // exception. The worker keeps calling this method while work remains, so the queued
            // requests fail one by one instead of waiting out the backoff.
            if (TryTakeNextEligible(out var failed, out var dueRejected))
            {
                failed!.Completion.TrySetException(exception);
            }

            CompleteRejectedRequests(dueRejected);
            return;
        }

        Request? request = null;
        object? result = null;
        Exception? failure = null;
        var rejected = new List<(Request, Exception)>();
        try
        {
            lock (_timingGate)
            {
                // The silence wait runs before the request is chosen, so cancellations and unit
                // backoffs that happen during the wait are applied at selection time.
                WaitForInterFrameSilenceCore();
                if (!TryTakeNextEligible(out request, out rejected))
                {
                    request = null;
                }
                else
                {
                    // Any failure from the operation is captured rather than thrown, and the
                    // completion time is recorded even on failure so the next frame still waits
                    // the full silence.
                    try { result = request.Operation(transport); }
                    catch (Exception exception) { failure = exception; }
                    finally { RecordAttemptCompletionCore(); }
                }
            }
        }
        catch (Exception exception)
        {
            failure = exception;
            // Reached when the wait or timing bookkeeping throws before a request was taken; the
            // next eligible request takes that failure so it is reported to a caller.
            if (request is null)
            {
                var taken = TryTakeNextEligible(out var interrupted, out var interruptedRejected);
                rejected.AddRange(interruptedRejected);
                if (taken)
                {
                    request = interrupted;
                }
            }
        }

        CompleteRejectedRequests(rejected);
        if (request is not null)
        {
            CompleteRequest(request, result, failure);
        }
    }

    private static void CompleteRejectedRequests(IEnumerable<(Request Request, Exception Exception)> rejected)
    {
        foreach (var (request, exception) in rejected)
        {
            // Canceled requests end as canceled tasks carrying their own token rather than as
            // faulted ones.
            if (exception is OperationCanceledException canceled)
            {
                request.Completion.TrySetCanceled(canceled.CancellationToken);
            }
            else
            {
                request.Completion.TrySetException(exception);
            }
        }
    }

    private Exception? Refusal(Request candidate)
    {
        // Cancellation is checked before unit backoff, so a canceled request for a backed-off unit
        // ends as canceled.
        return candidate.CancellationToken.IsCancellationRequested ?
            new OperationCanceledException(candidate.CancellationToken) :
            UnitBackoffFailure(candidate.UnitId);
    }

    private void CompleteRequest(Request request, object? result, Exception? failure)
    {
        switch (failure)
        {
            case null:
                // A slave exception below also proves the unit answered, so both outcomes clear
                // its timeout record.
                ClearUnitTimeout(request.UnitId);
                request.Completion.TrySetResult(result);
                break;
            case NModbus.SlaveException:
                ClearUnitTimeout(request.UnitId);
                request.Completion.TrySetException(failure);
                break;
            case ModbusRtuUnitBackoffException:
                request.Completion.TrySetException(failure);
                break;
            // A timeout counts against the unit only, not the line; repeated timeouts grow the
            // unit's backoff through BackoffFor.
            case TimeoutException:
                ScheduleUnitRetry(request.UnitId);
                request.Completion.TrySetException(failure);
                break;
            default:
                // I/O, access, disposed and invalid-operation failures are treated as a broken
                // port: the transport is dropped and line backoff starts.
                if (IsPhysicalFailure(failure))
                {
                    request.Completion.TrySetException(InvalidatePhysicalTransport(failure));
                }
                else
                {
                    request.Completion.TrySetException(failure);
                }
                break;
        }
    }

    private IModbusRtuLineTransport EnsureTransport()
    {
        lock (_stateGate)
        {
            // A healthy open transport is reused as is; reopening happens only after a failure has
            // marked the line unhealthy.
            if (_physicalHealthy && _transport is not null)
            {
                return _transport;
            }

            // Within the backoff window no open is attempted, and the exception carries the retry
            // time.
            if (_timeProvider.GetUtcNow() < _physicalRetryAt)
            {
                throw new ModbusRtuLineBackoffException(Settings.LineId, _physicalRetryAt);
            }

            _healthChanged(SharedTransportHealthState.Connecting, null);
            try
            {
                // Any previous transport is disposed before opening, and a disposal failure takes
                // the same catch path as a failed open.
                DisposeTransport();
                _transport = _transportFactory.Open(Settings);
                _physicalHealthy = true;
                _physicalFailureCount = 0;
                _physicalRetryAt = default;
                // The open time becomes the silence reference, so the first frame on a new
                // transport also waits the full inter-frame silence.
                RecordTransportOpened();
                _healthChanged(SharedTransportHealthState.Healthy, null);
                return _transport;
            }
            catch (Exception exception)
            {
                _physicalHealthy = false;
                // Each consecutive failed open extends the backoff; a successful open resets the
                // count to zero.
                SchedulePhysicalRetry();
                _healthChanged(SharedTransportHealthState.Degraded, SafeDiagnostic(exception));
                throw;
            }
        }
    }

    private Exception InvalidatePhysicalTransport(Exception failure)
    {
        lock (_stateGate)
        {
            _physicalHealthy = false;
            SchedulePhysicalRetry();
            Exception publicFailure = failure;
            // Disposal failure is combined with the original failure instead of hiding it; the
            // health callback still reports only the original failure.
            try { DisposeTransport(); }
            catch (Exception disposeFailure) { publicFailure = new AggregateException(failure, disposeFailure); }
            _healthChanged(SharedTransportHealthState.Degraded, SafeDiagnostic(failure));
            return publicFailure;
        }
    }

    private void DisposeTransport()
    {
        var transport = _transport;
        if (transport is null)
        {
            return;
        }

        // _transport is cleared even if Dispose throws, so a broken transport is never handed out
        // again.
        try
        {
            transport.Dispose();
        }
        finally
        {
            _transport = null;
        }
    }

    private Exception? UnitBackoffFailure(byte unitId)
    {
        var now = _timeProvider.GetUtcNow();
        lock (_unitFailureGate)
        {
            // Refuses only while the unit is timed out and the current time is before RetryAt;
            // after that, one request goes through as a probe.
            return _unitFailures.TryGetValue(unitId, out var failure) &&
                failure.TimedOut &&
                now < failure.RetryAt ?
                new ModbusRtuUnitBackoffException(unitId, failure.RetryAt) :
                null;
        }
    }

    private void WaitForInterFrameSilenceCore()
    {
        // Caller holds _timingGate. The remaining time is recomputed on every wake, so a shorter
        // interval set meanwhile ends the wait early. For example, with 5 ms of silence and 2 ms
        // elapsed, it waits 3 ms and then checks again.
        while (_hasInterFrameReference)
        {
            var elapsed = _transactionClock.GetElapsedTime(_interFrameReferenceTimestamp);
            var remaining = _settings.EffectiveInterFrameSilence - elapsed;
            if (remaining <= TimeSpan.Zero)
            {
                return;
            }

            _transactionClock.Wait(_timingGate, remaining);
        }
    }

    private void RecordTransportOpened()
    {
        lock (_timingGate)
        {
            _interFrameReferenceTimestamp = _transactionClock.GetTimestamp();
            _hasInterFrameReference = true;
            Monitor.PulseAll(_timingGate);
        }
    }

    private void RecordAttemptCompletionCore()
    {
        // Caller must already hold _timingGate, which Monitor.PulseAll requires.
        _interFrameReferenceTimestamp = _transactionClock.GetTimestamp();
        _hasInterFrameReference = true;
        Monitor.PulseAll(_timingGate);
    }

    private void ScheduleUnitRetry(byte unitId)
    {
        lock (_unitFailureGate)
        {
            if (!_unitFailures.TryGetValue(unitId, out var failure))
            {
                failure = new UnitFailureState();
                _unitFailures.Add(unitId, failure);
            }

            failure.TimeoutCount++;
            failure.TimedOut = true;
            // The first timeout retries after 1 s, the second after 2 s, the third after 4 s, with
            // each delay measured from the timeout just observed.
            failure.RetryAt = _timeProvider.GetUtcNow() + BackoffFor(failure.TimeoutCount);
        }
    }

    private void ClearUnitTimeout(byte unitId)
    {
        lock (_unitFailureGate)
        {
            _unitFailures.Remove(unitId);
        }
    }

    private void SchedulePhysicalRetry()
    {
        // Caller holds _stateGate; the count is cleared only by a successful open.
        _physicalFailureCount++;
        _physicalRetryAt = _timeProvider.GetUtcNow() + BackoffFor(_physicalFailureCount);
    }

    private static TimeSpan BackoffFor(int failureCount)
    {
        // Counts of 0 or 1 both give 1 s. The delay doubles up to the cap: count 7 would give 64
        // s, so it is capped at 60 s. The clamp also stops the shift from overflowing at large
        // counts.
        var exponent = Math.Clamp(failureCount - 1, 0, 6);
        return TimeSpan.FromMilliseconds(Math.Min(
            MaximumRetryBackoff.TotalMilliseconds,
            InitialRetryBackoff.TotalMilliseconds * (1 << exponent)));
    }

    private static bool IsPhysicalFailure(Exception exception) =>
        exception is System.IO.IOException or UnauthorizedAccessException or ObjectDisposedException or InvalidOperationException;

    /// <summary>
    /// Falls back to the exception type name when the message is blank, so the health callback
    /// always receives readable text.
    /// </summary>
    private static string? SafeDiagnostic(Exception exception) =>
        string.IsNullOrWhiteSpace(exception.Message) ? exception.GetType().Name : exception.Message;
}
