using Lab.Desktop.Domain.Features.Events.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Events.Entities;

/// <summary>
/// One occurrence observation, as an immutable entry of the event journal.
/// </summary>
/// <remarks>
/// <para><b>Carries a denormalized copy of the occurrence</b>, alongside the id,
/// kind, model, unit and run, so the entry stays readable after the entities it
/// names are deleted.</para>
/// </remarks>
public sealed class OccurrenceEvent : IEventJournalEntry
{
    /// <summary>Assigned by the store; zero until the entry is persisted.</summary>
    public long Sequence { get; set; }

    /// <summary>
    /// The ids below keep the link to the live entities; the names beside them keep the entry
    /// readable once those are gone.
    /// </summary>
    public Guid OccurrenceId { get; set; }

    public Guid ObservationId { get; set; }

    /// <summary>
    /// Orders the observations of one occurrence.
    /// </summary>
    public long ObservationSequence { get; set; }

    public DateTimeOffset ObservationStartedAt { get; set; }

    public OccurrenceObservationReason ObservationReason { get; set; }

    public required string OccurrenceName { get; set; }

    public Guid ModelId { get; set; }

    public required string ModelName { get; set; }

    public Guid UnitId { get; set; }

    public required string UnitName { get; set; }

    /// <summary>
    /// The scope whose event produced the observation.
    /// </summary>
    public OccurrenceEventScope Scope { get; set; }

    /// <summary>
    /// Null when the observation happened outside a run; ProcedureName then also has no value.
    /// </summary>
    public Guid? RunId { get; set; }

    public string? ProcedureName { get; set; }

    public string? Message { get; set; }

    public OccurrenceSeverity Severity { get; set; }

    /// <summary>
    /// The delays as configured at the write, so a later change to the occurrence does not rewrite
    /// past entries.
    /// </summary>
    public int OnDelayMs { get; set; }

    public int OffDelayMs { get; set; }

    public OccurrenceEventKind EventKind { get; set; }

    public DateTimeOffset At { get; set; }

    /// <summary>
    /// Explicit implementation: the kind and name show only through the interface, never on the
    /// class.
    /// </summary>
    EventJournalKind IEventJournalEntry.Kind => EventJournalKind.Occurrence;

    string IEventJournalEntry.Name => OccurrenceName;

    /// <summary>
    /// A fresh Guid per instance, distinct from the store-assigned Sequence.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// The occurrence's condition, denormalized at the write.
    /// </summary>
    public string Condition { get; set; } = string.Empty;

    /// <summary>
    /// The source channels the observation referenced, denormalized here because
    /// the journal outlives the occurrence it copies.
    /// </summary>
    public List<Guid> ReferencedChannelIds { get; set; } = new();
}
