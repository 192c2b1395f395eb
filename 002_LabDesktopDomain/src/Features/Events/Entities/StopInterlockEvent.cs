using Lab.Desktop.Domain.Features.Events.Primitives;

namespace Lab.Desktop.Domain.Features.Events.Entities;

/// <summary>
/// One stop-interlock lifecycle event, as an immutable entry of the event
/// journal -- readable in full after the source cell is deleted.
/// </summary>
/// <remarks>
/// <para><b>Carries a denormalized copy of the relevant facts of the condition
/// and the unit as of the event.</b> The guard and the condition's identity are
/// copied rather than left as a reference, so the entry outlives the cell.</para>
/// </remarks>
public sealed class StopInterlockEvent : IEventJournalEntry
{
    /// <summary>Assigned by the store; zero until the entry is persisted.</summary>
    public long Sequence { get; set; }

    /// <summary>
    /// The lifecycle step this entry records; one interlock yields several entries over time.
    /// </summary>
    public StopInterlockEventKind EventKind { get; set; }

    /// <summary>
    /// The unit's model at the event, copied so the entry stays readable when
    /// the cell is removed or moved.
    /// </summary>
    public Guid ModelId { get; set; }

    public required string ModelName { get; set; }

    /// <summary>
    /// Kept for filtering by unit; UnitName carries the readable copy.
    /// </summary>
    public Guid UnitId { get; set; }

    /// <summary>
    /// Also the entry's journal Name, so renaming a unit later leaves past entries under the old
    /// name.
    /// </summary>
    public required string UnitName { get; set; }

    /// <summary>
    /// The cell's business identifier at the event -- the identity an operator
    /// reads the unit by.
    /// </summary>
    public required string SourceKey { get; set; }

    /// <summary>
    /// The cell's name at the event.
    /// </summary>
    public required string SourceName { get; set; }

    /// <summary>
    /// The condition's trip polarity at the event: the value of the observed
    /// source tripping the interlock.
    /// </summary>
    public bool TripWhenTrue { get; set; }

    /// <summary>
    /// Whether the monitored value was trustworthy at the event.
    /// </summary>
    public bool QualityGood { get; set; }

    /// <summary>
    /// The observed value at the event, where there was one.
    /// </summary>
    public bool? ObservedValue { get; set; }

    /// <summary>
    /// The acting operator's login at the event, or null when nobody was
    /// signed in.
    /// </summary>
    public string? Author { get; set; }

    /// <summary>
    /// Optional free text alongside the copied facts.
    /// </summary>
    public string? Message { get; set; }

    public DateTimeOffset At { get; set; }

    /// <summary>
    /// Explicit implementation: the kind and name show only through the interface, never on the
    /// class.
    /// </summary>
    EventJournalKind IEventJournalEntry.Kind => EventJournalKind.Interlock;

    string IEventJournalEntry.Name => UnitName;

    /// <summary>
    /// A fresh Guid per instance, distinct from the store-assigned Sequence.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
}
