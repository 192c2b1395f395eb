namespace Lab.Desktop.Domain.Features.Integrators;

/// <summary>
/// Company details fetched from the ownership portal: what the changeover copy and
/// the About dialog are allowed to name.
/// </summary>
/// <remarks>
/// Absence of a profile is never an error -- it leaves the build's reference name in
/// place. Only <see cref="DisplayName"/> is required; it is the one field the cached
/// file guarantees.
/// </remarks>
public sealed class IntegratorProfile
{
    /// <summary>The company's own name as registered with the vendor.</summary>
    public required string DisplayName { get; init; }

    /// <summary>
    /// The contact fields are optional; a missing one is simply not named, while the profile itself
    /// still stands.
    /// </summary>
    public string? Email { get; init; }

    /// <summary>
    /// Stored as the portal sent it.
    /// </summary>
    public string? Phone { get; init; }

    /// <summary>
    /// Stored as the portal sent it.
    /// </summary>
    public string? Website { get; init; }

    /// <summary>When the profile was fetched, so staleness is visible in the cached file.</summary>
    public required DateTimeOffset FetchedAt { get; init; }
}
