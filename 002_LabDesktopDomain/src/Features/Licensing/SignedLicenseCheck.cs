using Lab.Desktop.Domain.Features.Licensing.Primitives;

namespace Lab.Desktop.Domain.Features.Licensing;

/// <summary>
/// The standing of the signed station license, judged against the network's
/// own clock and the version the module is running.
/// </summary>
/// <remarks>
/// Only a <see cref="SignedLicenseStanding.Confirmed"/> record yields a
/// perpetual coverage; every other standing yields none.
/// </remarks>
public sealed record SignedLicenseCheck(
    SignedLicenseStanding Standing,
    DateTimeOffset? ExpiredOn = null,
    int? CoveredYear = null)
{
    /// <summary>
    /// The coverage the proof yields for a perpetual licence, or nothing where
    /// the record does not establish one.
    /// </summary>
    public int? PerpetualCoveredYear =>
        Standing == SignedLicenseStanding.Confirmed ? CoveredYear : null;

    /// <summary>
    /// Whether the confirmed perpetual licence covers a year the module no
    /// longer does.
    /// </summary>
    public bool IsLeftBy(string version) =>
        PerpetualCoveredYear is { } year && !PerpetualCoverage.Covers(year, version);

    /// <summary>The standing of a container that runs no signed check.</summary>
    public static SignedLicenseCheck NotChecked { get; } = new(SignedLicenseStanding.NotChecked);
}
