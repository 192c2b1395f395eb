using Lab.Desktop.Domain.Features.Events.Primitives;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Lab.Desktop.Domain.Features.Events.Entities;

/// <summary>
/// One alarm state change, as an immutable entry of the event journal.
/// </summary>
/// <remarks>
/// Channel values are deliberately absent: the journal records what the operator
/// heard and where, not the process reading behind it.
/// </remarks>
public sealed class AlarmEvent : IEventJournalEntry
{
    /// <summary>Assigned by the store; zero until the entry is persisted.</summary>
    public long Sequence { get; set; }

    /// <summary>
    /// Identifies the alarm, while Id identifies this one journal entry; many entries share one
    /// AlarmId.
    /// </summary>
    public Guid AlarmId { get; set; }

    /// <summary>
    /// Copied as text, so the entry still names the alarm after it is renamed or removed.
    /// </summary>
    public required string AlarmName { get; set; }

    public AlarmPriority Priority { get; set; }

    public string? Message { get; set; }

    /// <summary>
    /// From and To hold the transition itself, so a reader sees the change without the previous
    /// entry.
    /// </summary>
    public AlarmState From { get; set; }

    public AlarmState To { get; set; }

    /// <summary>
    /// Where the alarm surfaced, as operators know the screens: cell identifier
    /// and name when the alarm is cell-scoped, <c>(global)</c> when it isn't.
    /// </summary>
    public required string Source { get; set; }

    public DateTimeOffset At { get; set; }

    /// <summary>
    /// Explicit implementation: the kind and name show only through the interface, never on the
    /// class.
    /// </summary>
    EventJournalKind IEventJournalEntry.Kind => EventJournalKind.Alarm;

    string IEventJournalEntry.Name => AlarmName;

    /// <summary>
    /// A fresh Guid per instance, distinct from the store-assigned Sequence.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
}
