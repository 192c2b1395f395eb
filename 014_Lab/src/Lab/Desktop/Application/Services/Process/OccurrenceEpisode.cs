using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Application.Services.Process;

/// <summary>
/// Represents one lifecycle episode between an occurrence activation and clearing.
/// This is a workflow projection, not a persisted Domain aggregate.
/// </summary>
public sealed record OccurrenceEpisode
{
    public required Guid OccurrenceId { get; init; }
    public required Guid ObservationId { get; init; }
    /// <summary>
    /// Null when no activation event was captured for this episode, so StartedAt may also be null.
    /// </summary>
    public OccurrenceEpisodeEvent? Activation { get; init; }
    /// <summary>
    /// Null while the episode has not cleared; IsDurationProvisional is derived from Status rather
    /// than this field.
    /// </summary>
    public OccurrenceEpisodeEvent? Clearing { get; init; }
    public required string OccurrenceName { get; init; }
    public string? Message { get; init; }
    public required OccurrenceSeverity Severity { get; init; }
    public DateTimeOffset? StartedAt { get; init; }
    public DateTimeOffset? EndedAt { get; init; }
    public required OccurrenceEpisodeStatus Status { get; init; }
    /// <summary>
    /// Provisional while Status is Active, so a displayed value can still grow.
    /// </summary>
    public TimeSpan? ActiveDuration { get; init; }
    public TimeSpan? UnavailableDuration { get; init; }
    public bool HadSignalLoss { get; init; }
    public bool HasIncompleteSignalCoverage { get; init; }
    /// <summary>
    /// Unlike HadSignalLoss, this describes the present state rather than the episode history.
    /// </summary>
    public bool IsCurrentlyUnavailable { get; init; }

    /// <summary>
    /// Indicates whether the duration is still provisional (episode not yet ended).
    /// </summary>
    public bool IsDurationProvisional => Status == OccurrenceEpisodeStatus.Active;
}
