using System.Threading.Channels;
using Serilog.Core;
using Serilog.Events;
using Serilog.Parsing;

namespace Lab.Desktop.Application.Diagnostics;

/// <summary>
/// A Serilog sink that never lets a slow disk stall the thread that logged.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Emit"/> runs on whatever thread the event was written from. A
/// bounded channel with a writer task keeps the cost of <c>Emit</c> to a
/// boolean check and a queue append, and keeps every destination write on one
/// task.
/// </para>
/// <para>
/// When the disk cannot keep up, the oldest queued events are discarded rather
/// than the newest and the writer records how many it dropped in one event of
/// its own, so a stalled drive reads in the journal as an admission, not as a
/// silent gap.
/// </para>
/// <para>
/// <see cref="DisposeAsync"/> drains what was queued before the destinations
/// are closed.
/// </para>
/// </remarks>
public sealed class QueuedLogSink : ILogEventSink, IAsyncDisposable, IDisposable
{
    /// <summary>
    /// The capacity when none is requested.
    /// </summary>
    public const int DefaultCapacity = 4096;

    private static readonly MessageTemplateParser Template = new();

    private readonly ILogEventSink[] _destinations;
    private readonly Channel<LogEvent> _queue;
    private readonly Task _writer;
    private long _dropped;
    private long _droppedBetweenNotices;
    private volatile bool _closed;

    /// <summary>
    /// Creates the sink.
    /// </summary>
    public QueuedLogSink(
        IReadOnlyCollection<ILogEventSink> destinations,
        int capacity = DefaultCapacity)
    {
        ArgumentNullException.ThrowIfNull(destinations);
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);

        // The array is a snapshot, so later changes to the caller's collection do not affect the
        // sink.
        _destinations = destinations.ToArray();

        // With DropOldest, TryWrite on an open channel evicts the oldest item instead of failing,
        // and the eviction is reported to OnDropped. SingleReader holds because only the writer
        // task reads.
        _queue = Channel.CreateBounded<LogEvent>(
            new BoundedChannelOptions(capacity)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
                SingleWriter = false,
            },
            OnDropped);

        // The writer runs until the channel is completed and empty.
        _writer = Task.Run(WriteAsync);
    }

    /// <summary>
    /// How many events were discarded before reaching a destination.
    /// </summary>
    public long Dropped => Interlocked.Read(ref _dropped);

    /// <summary>
    /// Queues one event for the disk.
    /// </summary>
    public void Emit(LogEvent logEvent)
    {
        // After closing, events are ignored here instead of relying on TryWrite failing on the
        // completed channel.
        if (logEvent is null || _closed)
        {
            return;
        }

        // The result is ignored because a full queue drops the oldest event rather than this one.
        _ = _queue.Writer.TryWrite(logEvent);
    }

    /// <summary>
    /// Stops accepting events, writes what is queued, then closes the files.
    /// </summary>
    /// <remarks>
    /// Bounded by <paramref name="drainCeiling"/>, so a stalled disk cannot
    /// hold shutdown open indefinitely.
    /// </remarks>
    public async Task StopAsync(TimeSpan drainCeiling)
    {
        // A repeated call skips completion but still waits and disposes the destinations again.
        if (!_closed)
        {
            _closed = true;

            _queue.Writer.TryComplete();
        }

        try
        {
            // When the ceiling passes, only the wait ends. The writer task itself keeps running.
            await _writer.WaitAsync(drainCeiling).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // The disk did not keep up within the ceiling. Let shutdown
            // proceed rather than hang.
        }

        // Destinations are disposed only after the wait, so drained events reach them first.
        foreach (ILogEventSink destination in _destinations)
        {
            (destination as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// Stops accepting events, writes what is queued, then closes the files.
    /// </summary>
    public ValueTask DisposeAsync() =>
        new(StopAsync(DefaultDrainCeiling));

    /// <inheritdoc/>
    public void Dispose() =>
        StopAsync(DefaultDrainCeiling).GetAwaiter().GetResult();

    /// <summary>
    /// How long disposal waits for the disk.
    /// </summary>
    public static readonly TimeSpan DefaultDrainCeiling =
        TimeSpan.FromSeconds(5);

    private async Task WriteAsync()
    {
        ChannelReader<LogEvent> reader = _queue.Reader;

        while (await reader.WaitToReadAsync().ConfigureAwait(false))
        {
            while (reader.TryRead(out LogEvent? evt))
            {
                // The count is read and reset in one step, so drops that occur while a notice is
                // written count toward the next notice.
                long removed = Interlocked.Exchange(
                    ref _droppedBetweenNotices, 0);

                if (removed > 0)
                {
                    // The notice goes just before the first event that survived the gap and reuses
                    // its timestamp, so it sits where the loss occurred.
                    Deliver(Notice(removed, evt.Timestamp));
                }

                Deliver(evt);
            }
        }
    }

    private void Deliver(LogEvent evt)
    {
        foreach (ILogEventSink destination in _destinations)
        {
            try
            {
                destination.Emit(evt);
            }
            catch
            {
                // One destination failing must not silence the others.
            }
        }
    }

    private static LogEvent Notice(long dropped, DateTimeOffset at) =>
        new(
            timestamp: at,
            level: LogEventLevel.Warning,
            exception: null,
            messageTemplate: Template.Parse(
                "{Dropped} journal line(s) were discarded while the disk could"
                + " not keep up."),

            properties:
            [
                new LogEventProperty("Dropped", new ScalarValue(dropped)),

                new LogEventProperty("Area", new ScalarValue("App")),

                new LogEventProperty(
                    "Component",
                    new ScalarValue("Desktop logging")),
            ]);

    private void OnDropped(LogEvent evt)
    {
        // The total is never reset. The second counter is reset by the writer each time it
        // reports.
        Interlocked.Increment(ref _dropped);
        Interlocked.Increment(ref _droppedBetweenNotices);
    }
}

/// <summary>
/// The remote device that the work in progress is logged on behalf of.
/// </summary>
/// <remarks>
/// A device establishes its name here once and the asynchronous flow carries
/// it into every event logged on its behalf, as the <c>RemoteDevice</c>
/// property. Work that runs while no name is set carries none and is
/// unaffected.
/// </remarks>
public static class RemoteDeviceJournal
{
    private static readonly AsyncLocal<string?> Current = new();

    /// <summary>The remote device the work in progress belongs to, if any.</summary>
    public static string? Name => Current.Value;

    /// <summary>
    /// Attributes everything written while the returned scope is alive to the
    /// named remote device, overriding an enclosing scope's name.
    ///
    /// <para>
    /// Dispose the returned scope on the same logical call path that created
    /// it — a synchronous <c>using</c> around a synchronous loader, or an
    /// <c>await using</c> held across awaits within one operation. Do not hand
    /// the disposable to another thread: Serilog's property stack is restored
    /// on dispose, and an out-of-turn dispose pops an unrelated scope.
    /// </para>
    /// </summary>
    public static IDisposable Enter(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        // The previous name is kept so that disposing a nested scope restores the enclosing
        // device.
        string? previous = Current.Value;

        Current.Value = name;

        return new NameRestoreScope(
            previous,
            Serilog.Context.LogContext.PushProperty("RemoteDevice", name));
    }

    /// <summary>
    /// Fixes the remote device an asynchronous operation belongs to, for
    /// callees that may run on another flow.
    /// </summary>
    public static Func<ValueTask> Carry(Func<ValueTask> work)
    {
        ArgumentNullException.ThrowIfNull(work);

        string? name = Current.Value;

        // With no current name, the work is returned unchanged and no scope is entered.
        return name is null ? work : () => RunWithName(name, work);
    }

    private static async ValueTask RunWithName(string name, Func<ValueTask> work)
    {
        using IDisposable scope = Enter(name);

        // The scope is disposed only after the awaited work finishes, on the same flow that
        // entered it.
        await work().ConfigureAwait(false);
    }

    private sealed class NameRestoreScope : IDisposable
    {
        private readonly IDisposable _property;
        private readonly string? _previous;
        private bool _disposed;

        public NameRestoreScope(string? previous, IDisposable property)
        {
            _previous = previous;
            _property = property;
        }

        public void Dispose()
        {
            // A second Dispose must not pop the log-context property again, because that would
            // remove an unrelated scope's property.
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            _property.Dispose();

            Current.Value = _previous;
        }
    }
}
