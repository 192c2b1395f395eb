namespace Lab.Desktop.Domain.Features.Process.History;

using Primitives;

/// <summary>
/// One observation-session boundary in a run's occurrence timeline.
///
/// A <see cref="RunOccurrenceEvent"/> is a single note with one <c>At</c>; it
/// cannot say how long an observation lasted or how it ended. The _O_ column's
/// timeline renders per observation session — one bar start/end per the
/// etalon's sample set — so each returned note gets a matching marker here when
/// its observation ends.
///
/// <see cref="Sequence"/> is the dense observation-session ordinal shared with
/// <see cref="RunOccurrenceEvent.ObservationSequence"/> (the dense renumbering on import is
/// what keeps this collision safe). Because the evaluation side assigns every
/// observation a fresh ID — a recreated same-name Occurrence must not inherit an
/// old session's state — <see cref="OccurrenceId"/> ties a marker back to
/// its source Occurrence.
/// </summary>
public sealed class RunOccurrenceObservationMarker
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Equal to RunOccurrenceEvent.ObservationSequence for the matching note; the dense numbering
    /// is what keeps this pairing unique within a run.
    /// </summary>
    public long Sequence { get; set; }
    public Guid OccurrenceId { get; set; }
    /// <summary>
    /// Fresh for each observation, so OccurrenceId is what links a marker back to its source.
    /// </summary>
    public Guid ObservationId { get; set; }

    public DateTimeOffset ObservationStartedAt { get; set; }
    public OccurrenceObservationReason ObservationReason { get; set; }
}
