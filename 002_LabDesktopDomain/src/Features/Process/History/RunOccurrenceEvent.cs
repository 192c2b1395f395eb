namespace Lab.Desktop.Domain.Features.Process.History;

using Primitives;

/// <summary>
/// One frozen Occurrence note. A value, never live configuration.
///
/// Occurrences are high-traffic; notes are the bounded exception (no finite-sample
/// equivalent) and are the only thing an Occurrence contributes to a run.
///
/// Cancelled pending delays are recorded too — a note announces a deadline, and a
/// cancelled delay closes it.
/// </summary>
public sealed class RunOccurrenceEvent
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// A bare id with no navigation, so the note survives deletion of the Occurrence.
    /// </summary>
    public Guid OccurrenceId { get; set; }

    /// <summary>
    /// Observation identity for this note. Lets a note written under one
    /// monitoring session be told apart from a later session's note for the same
    /// deleted-and-recreated Occurrence.
    /// </summary>
    public Guid ObservationId { get; set; }

    /// <summary>Ordinal of the observation session in the run.</summary>
    public long ObservationSequence { get; set; }

    public DateTimeOffset ObservationStartedAt { get; set; }

    /// <summary>How the observation ended — a resumption after a pause is distinguishable.</summary>
    public OccurrenceObservationReason ObservationReason { get; set; }

    public required string OccurrenceName { get; set; }
    /// <summary>
    /// Defaults to empty rather than null, so a note without a recorded condition still renders.
    /// </summary>
    public string Condition { get; set; } = string.Empty;

    public DateTimeOffset At { get; set; }
    public OccurrenceEventKind Kind { get; set; }

    public string? Message { get; set; }
    public OccurrenceSeverity Severity { get; set; }

    /// <summary>
    /// The on and off delays in force when the note was written, kept so a cancelled pending delay
    /// can be read against its deadline.
    /// </summary>
    public int OnDelayMs { get; set; }
    public int OffDelayMs { get; set; }

    /// <summary>Channel ids the condition referenced.</summary>
    public List<Guid> ReferencedChannelIds { get; set; } = new();
}
