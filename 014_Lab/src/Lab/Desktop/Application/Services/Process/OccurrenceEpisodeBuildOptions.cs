#nullable enable
using Lab.Desktop.Domain.Features.Events.Entities;

namespace Lab.Desktop.Application.Services.Process;

/// <summary>
/// Runtime reference time, visible observations and outside-run state for one
/// episode rebuild.
/// </summary>
/// <remarks>
/// <para>
/// The caller passes the reference time, visible observations and outside-run
/// state as one value so post-run reads reconstruct episodes without an ambient
/// run. The record exposes no mutation methods.
/// </para>
/// </remarks>
public sealed record OccurrenceEpisodeBuildOptions
{
    /// <summary>
    /// Reference time for the rebuild. DateTimeOffset keeps journal timestamps
    /// comparable across local and persisted operation.
    /// </summary>
    public required DateTimeOffset Now { get; init; }

    /// <summary>
    /// End time of the observation session that supplies CurrentObservations.
    /// </summary>
    public DateTimeOffset? ObservationEndedAt { get; init; }

    /// <summary>
    /// Whether the rebuild happens outside a run.
    /// </summary>
    public bool IsOutsideRun { get; init; }

    /// <summary>
    /// Observations visible to the rebuild; empty by default.
    /// </summary>
    public IReadOnlyList<OccurrenceObservationSnapshot> CurrentObservations { get; init; } =
        Array.Empty<OccurrenceObservationSnapshot>();
}
