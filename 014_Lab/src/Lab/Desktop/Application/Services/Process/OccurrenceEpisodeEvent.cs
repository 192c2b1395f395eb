#nullable enable
using Lab.Desktop.Domain.Features.Events.Entities;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Application.Services.Process;

/// <summary>
/// Read-only event input for grouping one observation into an episode.
/// </summary>
/// <remarks>
/// <para>
/// Can be built from either a run event or a journal event, so both sources are
/// grouped through the same input shape.
/// </para>
/// </remarks>
public sealed record OccurrenceEpisodeEvent(
    Guid EventId,
    Guid OccurrenceId,
    Guid ObservationId,
    long ObservationSequence,
    DateTimeOffset ObservationStartedAt,
    OccurrenceObservationReason ObservationReason,
    string OccurrenceName,
    string Message,
    OccurrenceSeverity Severity,
    OccurrenceEventKind Kind,
    DateTimeOffset At)
{
    /// <summary>
    /// Copies a run event field for field so run and journal events share one grouping input; the
    /// event's own Id becomes EventId.
    /// </summary>
    public static OccurrenceEpisodeEvent FromRun(RunOccurrenceEvent entry)
    {
        // A null entry throws ArgumentNullException instead of failing on the first member read.
        ArgumentNullException.ThrowIfNull(entry);
        return new OccurrenceEpisodeEvent(
            entry.Id,
            entry.OccurrenceId,
            entry.ObservationId,
            entry.ObservationSequence,
            entry.ObservationStartedAt,
            entry.ObservationReason,
            entry.OccurrenceName,
            entry.Message,
            entry.Severity,
            entry.Kind,
            entry.At);
    }

    /// <summary>
    /// Mirrors FromRun, except the journal event names its kind EventKind, which maps to Kind here.
    /// </summary>
    public static OccurrenceEpisodeEvent FromJournal(OccurrenceEvent entry)
    {
        // A null journal entry throws ArgumentNullException before any field is copied.
        ArgumentNullException.ThrowIfNull(entry);
        return new OccurrenceEpisodeEvent(
            entry.Id,
            entry.OccurrenceId,
            entry.ObservationId,
            entry.ObservationSequence,
            entry.ObservationStartedAt,
            entry.ObservationReason,
            entry.OccurrenceName,
            entry.Message,
            entry.Severity,
            entry.EventKind,
            entry.At);
    }
}
