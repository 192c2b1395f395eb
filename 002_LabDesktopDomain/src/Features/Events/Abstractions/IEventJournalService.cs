using Lab.Desktop.Domain.Features.Events.Entities;

namespace Lab.Desktop.Domain.Features.Events.Abstractions;

/// <summary>
/// Records journal entries and answers history queries over them.
/// </summary>
public interface IEventJournalService
{
    /// <summary>
    /// Raised so history views can re-query after new entries are recorded.
    /// </summary>
    event EventHandler? Changed;

    /// <summary>
    /// Records one occurrence observation.
    /// </summary>
    /// <param name="occurrenceEvent">The entry to append.</param>
    void RecordOccurrence(OccurrenceEvent occurrenceEvent);

    /// <summary>
    /// Records one stop-interlock lifecycle event.
    /// </summary>
    /// <param name="entry">The entry to append.</param>
    void RecordStopInterlock(StopInterlockEvent entry);

    /// <summary>
    /// The entries matching the filters and the page of the query.
    /// </summary>
    Task<IReadOnlyList<IEventJournalEntry>> QueryAsync(EventHistoryQuery query, CancellationToken cancellationToken = default);

    /// <summary>
    /// Drains everything recorded so far to the store and returns once that is done.
    /// </summary>
    Task FlushAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The shutdown step that settles the session's persistence; by default a
    /// <see cref="FlushAsync"/>.
    /// </summary>
    Task StopAsync(CancellationToken cancellationToken = default) => FlushAsync(cancellationToken);
}
