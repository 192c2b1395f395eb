using Lab.Desktop.Domain.Features.Process.Sessions;

namespace Lab.Desktop.Application.Services.Process;

/// <summary>
/// Reads the occurrence evidence of runs and units: the episodes built from a run's events and
/// observation sessions, or from a unit's journal while no run is live. <c>ProcessService</c>
/// implements it.
/// </summary>
public interface IOccurrenceEpisodeReader
{
    Task<IReadOnlyList<OccurrenceEpisode>> GetOccurrenceEpisodesAsync(DaqSession session, DateTimeOffset now, CancellationToken ct);

    /// <summary>Events, observation sessions and episodes of one run, all from one read.</summary>
    Task<OccurrenceEpisodeReadResult> GetOccurrenceEvidenceAsync(DaqSession session, DateTimeOffset now, CancellationToken ct);

    /// <summary>
    /// The episodes of a unit: its live run's when one is active, otherwise rebuilt from the
    /// journal, reading at most <paramref name="pageSize"/> events per page.
    /// </summary>
    Task<IReadOnlyList<OccurrenceEpisode>> GetUnitOccurrenceEpisodesAsync(Guid observationId, DateTimeOffset verifiedSince, int pageSize, CancellationToken cancellationToken);
}
