using System;
using System.Globalization;

namespace Lab.Desktop.Domain.Features.Licensing;

/// <summary>
/// Whether a perpetual license covers a given version — the build's year against
/// the year the license covers.
/// </summary>
public static class PerpetualCoverage
{
    /// <summary>The year encoded in a release version: <c>2026.222.221.57</c> reads as 2026.</summary>
    public static int? YearOf(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return null;
        }

        var trimmed = version.Trim();
        // Drops a single leading v, so "v2026.1" reads as 2026.
        if (trimmed.StartsWith('v') || trimmed.StartsWith('V'))
        {
            trimmed = trimmed[1..];
        }

        // The year is the text before the first '.', '-' or '+': "2026-rc" gives 2026.
        var cut = trimmed.IndexOfAny(['.', '-', '+']);
        var head = cut < 0 ? trimmed : trimmed[..cut];
        // NumberStyles.None rejects signs, spaces and separators. "-1" and an overflowing value
        // both give null, and Covers then lets the build through.
        return int.TryParse(head, NumberStyles.None, CultureInfo.InvariantCulture, out var year)
            ? year
            : null;
    }

    /// <summary>
    /// Whether a perpetual license covering <paramref name="coveredYear"/> covers
    /// <paramref name="version"/>. An unreadable version is judged with the
    /// benefit of the doubt, so a build that carries no year is not locked out.
    /// </summary>
    public static bool Covers(int coveredYear, string? version) =>
        YearOf(version) is not { } year || year <= coveredYear;
}
