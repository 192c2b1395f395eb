#nullable enable
using Lab.Desktop.Domain.Features.Process.History;

namespace Lab.Desktop.Application.Services.Process;

/// <summary>
/// Read-only result of reconstructing process occurrence episodes from stored data.
/// </summary>
/// <remarks>
/// <para>
/// Carries the events, observation sessions and episodes of one rebuild as
/// read-only collections.
/// </para>
/// </remarks>
public sealed record OccurrenceEpisodeReadResult(
    IReadOnlyList<RunOccurrenceEvent> Events,
    IReadOnlyList<RunOccurrenceObservationMarker> ObservationSessions,
    IReadOnlyList<OccurrenceEpisode> Episodes);
