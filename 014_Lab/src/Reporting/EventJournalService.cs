/*
 * Records alarm transitions, occurrences and stop-interlock events into an unbounded channel and
 * persists them in arrival order on one background worker, and answers history queries from the
 * repository. Producers (the runtime's alarm event and the two Record methods) copy each event
 * with UTC timestamps and enqueue it. RunAsync drains the queue, appending each item through a
 * fresh repository scope with retries, then raises Changed. FlushAsync waits for everything queued
 * before it by sending a barrier item through the same queue. StopAsync completes the channel, so
 * the worker drains what remains and ends.
 */
using System.Threading.Channels;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Events.Abstractions;
using Lab.Desktop.Domain.Features.Events.Entities;
using Lab.Desktop.Domain.Features.Events.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace Reporting;

internal sealed class EventJournalService : IEventJournalService, IAsyncDisposable
{
    /// <summary>
    /// Passed to the repository append as the batch argument on every BatchSize-th item of each
    /// kind; it must be positive.
    /// </summary>
    internal const int DefaultRetentionLimit = 100000;
    internal const int BatchSize = 64;
    private const int PersistenceAttempts = 10;

    private readonly IServiceScopeFactory scopeFactory;
    private readonly ILogicRuntime runtime;
    private readonly int retentionLimit;
    /// <summary>
    /// Only RunAsync reads from the channel, while the runtime event and callers on any thread may
    /// write to it.
    /// </summary>
    private readonly Channel<QueueItem> queue;
    private readonly Task worker;
    /// <summary>
    /// Per-kind counters of appended items, from 0 to BatchSize - 1, touched only by the worker
    /// through ConfirmBatch.
    /// </summary>
    private int liveIndexConfirmed;
    private int occurrenceIndexConfirmed;
    private int stopInterlockIndexConfirmed;
    /// <summary>
    /// 0 while running and 1 once StopAsync has begun; it is swapped atomically so only the first
    /// StopAsync caller tears down.
    /// </summary>
    private int stopping;
    private EventHandler? changed;

    public EventJournalService(IServiceScopeFactory scopeFactory, ILogicRuntime runtime)
        : this(scopeFactory, runtime, DefaultRetentionLimit) { }

    internal EventJournalService(IServiceScopeFactory scopeFactory, ILogicRuntime runtime, int retentionLimit)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(retentionLimit);
        this.scopeFactory = scopeFactory;
        this.runtime = runtime;
        this.retentionLimit = retentionLimit;
        queue = Channel.CreateUnbounded<QueueItem>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false,
            AllowSynchronousContinuations = false,
        });
        // The subscription and the worker both start here, so alarm transitions are captured from
        // construction onward.
        runtime.AlarmTransitioned += OnAlarmTransitioned;
        worker = Task.Run(RunAsync);
    }

    public event EventHandler? Changed
    {
        // Compare-and-swap retry loop: a new combined delegate is stored only if the field still
        // holds the value it was built from, so concurrent add and remove calls lose no handler.
        add { EventHandler? handler = changed; EventHandler? comparand; do { comparand = handler; handler = Interlocked.CompareExchange(ref changed, comparand + value, comparand); } while (!ReferenceEquals(handler, comparand)); }
        remove { EventHandler? handler = changed; EventHandler? comparand; do { comparand = handler; handler = Interlocked.CompareExchange(ref changed, comparand - value, comparand); } while (!ReferenceEquals(handler, comparand)); }
    }

    public void RecordOccurrence(OccurrenceEvent occurrenceEvent)
    {
        ArgumentNullException.ThrowIfNull(occurrenceEvent);
        // The queued event is a separate instance with UTC times and its own channel-id list, so
        // changes the caller makes after this call do not reach the journal.
        OccurrenceEvent normalized = new()
        {
            Id = occurrenceEvent.Id,
            OccurrenceId = occurrenceEvent.OccurrenceId,
            ObservationId = occurrenceEvent.ObservationId,
            ObservationSequence = occurrenceEvent.ObservationSequence,
            ObservationStartedAt = occurrenceEvent.ObservationStartedAt.ToUniversalTime(),
            ObservationReason = occurrenceEvent.ObservationReason,
            OccurrenceName = occurrenceEvent.OccurrenceName,
            ModelId = occurrenceEvent.ModelId,
            ModelName = occurrenceEvent.ModelName,
            UnitId = occurrenceEvent.UnitId,
            UnitName = occurrenceEvent.UnitName,
            Scope = occurrenceEvent.Scope,
            RunId = occurrenceEvent.RunId,
            ProcedureName = occurrenceEvent.ProcedureName,
            Message = occurrenceEvent.Message,
            Severity = occurrenceEvent.Severity,
            Condition = occurrenceEvent.Condition,
            OnDelayMs = occurrenceEvent.OnDelayMs,
            OffDelayMs = occurrenceEvent.OffDelayMs,
            ReferencedChannelIds = occurrenceEvent.ReferencedChannelIds.ToList(),
            EventKind = occurrenceEvent.EventKind,
            At = occurrenceEvent.At.ToUniversalTime(),
        };
        // Returns at once; persistence happens later on the worker, and failures are only logged.
        Enqueue(new OccurrenceQueueItem(normalized));
    }

    public void RecordStopInterlock(StopInterlockEvent entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        StopInterlockEvent normalized = new()
        {
            Id = entry.Id,
            EventKind = entry.EventKind,
            ModelId = entry.ModelId,
            ModelName = entry.ModelName,
            UnitId = entry.UnitId,
            UnitName = entry.UnitName,
            SourceKey = entry.SourceKey,
            SourceName = entry.SourceName,
            TripWhenTrue = entry.TripWhenTrue,
            QualityGood = entry.QualityGood,
            ObservedValue = entry.ObservedValue,
            Author = entry.Author,
            Message = entry.Message,
            At = entry.At.ToUniversalTime(),
        };
        Enqueue(new StopInterlockQueueItem(normalized));
    }

    public async Task<IReadOnlyList<IEventJournalEntry>> QueryAsync(EventHistoryQuery query, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        // Normalize trims text filters, converts bounds to UTC and clamps Offset to 0..200000 and
        // Limit to 1..5000.
        EventHistoryQuery normalized = Normalize(query);
        await using AsyncServiceScope scope = scopeFactory.CreateAsyncScope();
        IEventJournalRepository repository = scope.ServiceProvider.GetRequiredService<IEventJournalRepository>();
        // A single-kind query is passed straight to the repository with the caller's offset and
        // limit.
        if (normalized.Kind == EventJournalKind.Alarm)
            return [.. (await repository.QueryAlarmsAsync(normalized, cancellationToken)).Cast<IEventJournalEntry>()];
        if (normalized.Kind == EventJournalKind.Occurrence)
            return [.. (await repository.QueryOccurrencesAsync(normalized, cancellationToken)).Cast<IEventJournalEntry>()];
        if (normalized.Kind == EventJournalKind.Interlock)
            return [.. (await repository.QueryStopInterlocksAsync(normalized, cancellationToken)).Cast<IEventJournalEntry>()];

        // For a mixed query each source is read from its start, with Offset + Limit rows, and
        // paging is done after the merge. Example: offset 10 and limit 20 take up to 30 rows from
        // each source, sort the up-to-90 rows newest first, skip 10 and keep 20. The clamps keep
        // the sum at most 205000.
        EventHistoryQuery source = Normalize(normalized, 0, normalized.Offset + normalized.Limit);
        IReadOnlyList<AlarmEvent> alarmsSource = await repository.QueryAlarmsAsync(source, cancellationToken);
        IReadOnlyList<OccurrenceEvent> occurrenceSource = await repository.QueryOccurrencesAsync(source, cancellationToken);
        IReadOnlyList<StopInterlockEvent> safetySource = await repository.QueryStopInterlocksAsync(source, cancellationToken);
        // Ties on At are broken by Sequence and then Id, so rows with equal timestamps come back
        // in a fixed order.
        return [.. alarmsSource.Cast<IEventJournalEntry>().Concat(occurrenceSource).Concat(safetySource)
            .OrderByDescending(entry => entry.At).ThenByDescending(entry => entry.Sequence).ThenByDescending(entry => entry.Id)
            .Skip(normalized.Offset).Take(normalized.Limit)];
    }

    public async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        if (Volatile.Read(ref stopping) == 0)
        {
            // The worker completes this on its own thread pass, so the continuation does not run
            // inside the worker loop.
            TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            // The barrier is queued behind every item written before it, so its completion means
            // those items have been handled.
            if (queue.Writer.TryWrite(new BarrierQueueItem(completion)))
                await completion.Task.WaitAsync(cancellationToken);
            else
                await worker.WaitAsync(cancellationToken);
            return;
        }
        // Cancellation here only ends the wait; the worker keeps running.
        await worker.WaitAsync(cancellationToken);
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        // A second or concurrent caller only waits for the same worker.
        if (Interlocked.Exchange(ref stopping, 1) != 0)
        {
            await worker.WaitAsync(cancellationToken);
            return;
        }
        runtime.AlarmTransitioned -= OnAlarmTransitioned;
        // Items already queued are still drained; writes after this point fail in Enqueue.
        queue.Writer.TryComplete();
        await worker.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync() => await StopAsync(CancellationToken.None).ConfigureAwait(false);

    /// <summary>
    /// Runs on the runtime's thread and only enqueues, so persistence work never blocks the alarm
    /// transition.
    /// </summary>
    private void OnAlarmTransitioned(object? sender, AlarmTransitionEvent e) => Enqueue(new AlarmQueueItem(new AlarmEvent
    {
        AlarmId = e.Alarm.Id,
        AlarmName = e.Alarm.Name,
        Priority = e.Alarm.Priority,
        Message = e.Alarm.Message,
        From = e.Transition.From,
        To = e.Transition.To,
        Source = e.Source,
        At = e.At.ToUniversalTime(),
    }));

    private void Enqueue(QueueItem item)
    {
        // Fails only after the writer is completed, because an unbounded channel accepts every
        // other write.
        if (!queue.Writer.TryWrite(item))
            AppLog.For(LogSource.App).Error("Operational event {EventId} could not be queued because the journal is stopping", item.EventId);
    }

    private async Task RunAsync()
    {
        // The loop ends when the writer is completed and every queued item has been read.
        await foreach (QueueItem item in queue.Reader.ReadAllAsync())
        {
            if (item is BarrierQueueItem barrier)
            {
                barrier.Completion.TrySetResult();
                continue;
            }
            // Changed is raised only after a successful append; a throwing subscriber is logged
            // and does not stop the loop.
            if (await PersistAsync(item).ConfigureAwait(false))
                try { changed?.Invoke(this, EventArgs.Empty); } catch (Exception exception) { AppLog.For(LogSource.App).Warning(exception, "An operational-event journal subscriber failed"); }
        }
    }

    /// <summary>
    /// Barrier items fall through to false and advance no counter.
    /// </summary>
    private bool ConfirmBatch(QueueItem item) => item switch
    {
        AlarmQueueItem => Advance(ref liveIndexConfirmed),
        OccurrenceQueueItem => Advance(ref occurrenceIndexConfirmed),
        StopInterlockQueueItem => Advance(ref stopInterlockIndexConfirmed),
        _ => false,
    };

    /// <summary>
    /// Returns true on every BatchSize-th call. Example: with BatchSize 64, calls 1 to 63 return
    /// false and call 64 returns true and resets the count to 0.
    /// </summary>
    private static bool Advance(ref int confirmations)
    {
        if (++confirmations < BatchSize) return false;
        confirmations = 0;
        return true;
    }

    private async Task<bool> PersistAsync(QueueItem item)
    {
        // Decided once per item, before the retry loop, so retries do not advance the counter
        // again.
        int? confirmationBatchSize = ConfirmBatch(item) ? retentionLimit : null;
        // The worker retries this item before reading the next one, so the journal keeps queue
        // order at the cost of holding later items.
        for (int attempt = 0; ;)
        {
            Exception? failure = null;
            try
            {
                // Each attempt uses a new scope and repository, so state from a failed attempt is
                // not reused.
                await using AsyncServiceScope scope = scopeFactory.CreateAsyncScope();
                IEventJournalRepository repository = scope.ServiceProvider.GetRequiredService<IEventJournalRepository>();
                switch (item)
                {
                    case AlarmQueueItem alarm: await repository.AppendAlarmAsync(alarm.Event, confirmationBatchSize); break;
                    case OccurrenceQueueItem occurrence: await repository.AppendOccurrenceAsync(occurrence.Event, confirmationBatchSize); break;
                    case StopInterlockQueueItem safetyEvent: await repository.AppendStopInterlockAsync(safetyEvent.Event, confirmationBatchSize); break;
                }
                return true;
            }
            catch (Exception exception)
            {
                failure = exception;
            }
            // After PersistenceAttempts failures the item is dropped with an error and the worker
            // moves on.
            if (++attempt >= PersistenceAttempts)
            {
                AppLog.For(LogSource.App).Error(failure, "Operational event {EventId} could not be persisted after {AttemptCount} attempts; later events will continue", item.EventId, attempt);
                return false;
            }
            // Only the first failure is logged as a warning; later retries stay quiet until the
            // final error.
            if (attempt == 1)
                AppLog.For(LogSource.App).Warning(failure, "Persisting operational event {EventId} failed (attempt {Attempt}); the ordered journal queue will retry", item.EventId, attempt);
            // Backoff grows by 100 ms per attempt, from 100 ms after the first failure to 900 ms
            // after the ninth, and never exceeds 5000 ms.
            await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(5000, 100 * attempt))).ConfigureAwait(false);
        }
    }

    private abstract record QueueItem(Guid EventId);
    private sealed record AlarmQueueItem(AlarmEvent Event) : QueueItem(Event.Id);
    private sealed record OccurrenceQueueItem(OccurrenceEvent Event) : QueueItem(Event.Id);
    private sealed record StopInterlockQueueItem(StopInterlockEvent Event) : QueueItem(Event.Id);
    /// <summary>
    /// A barrier carries no event, so it gets a fresh id for the base record.
    /// </summary>
    private sealed record BarrierQueueItem(TaskCompletionSource Completion) : QueueItem(Guid.NewGuid());

    private static EventHistoryQuery Normalize(EventHistoryQuery query) => new()
    {
        Kind = query.Kind,
        Level = string.IsNullOrWhiteSpace(query.Level) ? null : query.Level.Trim(),
        Search = string.IsNullOrWhiteSpace(query.Search) ? null : query.Search.Trim(),
        SearchSources = query.SearchSources,
        FromUtc = query.FromUtc?.ToUniversalTime(),
        ToUtc = query.ToUtc?.ToUniversalTime(),
        UnitId = query.UnitId,
        Scope = query.Scope,
        ObservationId = query.ObservationId,
        Offset = Math.Clamp(query.Offset, 0, 200_000),
        Limit = Math.Clamp(query.Limit, 1, 5_000),
    };
    /// <summary>
    /// Copies already-normalized filters and sets offset and limit as given, without clamping them
    /// again.
    /// </summary>
    private static EventHistoryQuery Normalize(EventHistoryQuery query, int offset, int limit) => new()
    {
        Kind = query.Kind,
        Level = query.Level,
        Search = query.Search,
        SearchSources = query.SearchSources,
        FromUtc = query.FromUtc,
        ToUtc = query.ToUtc,
        UnitId = query.UnitId,
        Scope = query.Scope,
        ObservationId = query.ObservationId,
        Offset = offset,
        Limit = limit,
    };
}
