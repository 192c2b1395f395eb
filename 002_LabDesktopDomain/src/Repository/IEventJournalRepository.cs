/*
 * Each of the three event kinds has its own append call and its own query call, but all three
 * queries share the one EventHistoryQuery filter type.
 */
using Lab.Desktop.Domain.Features.Events.Entities;

namespace Lab.Desktop.Domain.Repository
{
    /// <summary>
    /// Append-only persistence for occurrences, alarms, and stop-interlock entries,
    /// plus a filterable newest-first read of each.
    /// </summary>
    public interface IEventJournalRepository
    {
        /// <summary>
        /// The retention limit comes with every append call rather than being stored, so each event
        /// kind, and each call, can pass its own cap; the nullable type also allows null to be
        /// passed.
        /// </summary>
        Task AppendOccurrenceAsync(OccurrenceEvent occurrenceEvent, int? retentionLimit, CancellationToken cancellationToken = default);
        Task AppendAlarmAsync(AlarmEvent alarmEvent, int? retentionLimit, CancellationToken cancellationToken = default);
        Task AppendStopInterlockAsync(StopInterlockEvent entry, int? retentionLimit, CancellationToken cancellationToken = default);

        /// <summary>
        /// One EventHistoryQuery object can be reused across the occurrence, alarm and
        /// stop-interlock reads, since all three take the same type.
        /// </summary>
        Task<IReadOnlyList<OccurrenceEvent>> QueryOccurrencesAsync(EventHistoryQuery query, CancellationToken cancellationToken = default);
        Task<IReadOnlyList<AlarmEvent>> QueryAlarmsAsync(EventHistoryQuery query, CancellationToken cancellationToken = default);
        Task<IReadOnlyList<StopInterlockEvent>> QueryStopInterlocksAsync(EventHistoryQuery query, CancellationToken cancellationToken = default);
    }
}
