using Lab.Desktop.Domain.Features.Events.Primitives;

namespace Lab.Desktop.Domain.Features.Events.Entities;

/// <summary>
/// The filters and the page for one read of the event history.
/// </summary>
/// <remarks>
/// An absent value leaves its filter open.
/// </remarks>
public sealed class EventHistoryQuery
{
    /// <summary>Absent reads every entry kind.</summary>
    public EventJournalKind? Kind { get; init; }

    /// <summary>
    /// The recorded level, or absent for every entry regardless of level.
    /// </summary>
    public string? Level { get; init; }

    /// <summary>
    /// A text filter matched against each entry, or absent for no text filter.
    /// </summary>
    public string? Search { get; init; }

    /// <summary>
    /// Restricts how <see cref="Search"/> matches to the named sources, or absent
    /// for no such restriction.
    /// </summary>
    public IReadOnlyList<string>? SearchSources { get; init; }

    /// <summary>
    /// The beginning of the window, or absent for an open beginning.
    /// </summary>
    public DateTimeOffset? FromUtc { get; init; }

    /// <summary>
    /// The end of the window, or absent for an open end.
    /// </summary>
    public DateTimeOffset? ToUtc { get; init; }

    /// <summary>
    /// Restricts the entries to one unit, or absent for every unit.
    /// </summary>
    public Guid? UnitId { get; init; }

    /// <summary>
    /// Narrows an occurrence entry's <see cref="OccurrenceEvent.Scope"/>, or
    /// absent for every scope.
    /// </summary>
    public OccurrenceEventScope? Scope { get; init; }

    /// <summary>
    /// Matches an occurrence entry to the observation it recorded, or absent for
    /// every observation.
    /// </summary>
    public Guid? ObservationId { get; init; }

    /// <summary>How far into the matching entries the page starts. Zero starts at the head.</summary>
    public int Offset { get; init; }

    /// <summary>
    /// The most entries one page holds.
    /// </summary>
    public int Limit { get; init; } = 500;
}
