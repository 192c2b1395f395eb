namespace Lab.Desktop.Domain.Features.Update;

/// <summary>The "Skip this version" rule, decided in one place so every caller agrees whether an offered release is the one to wave past.</summary>
public static class IgnoredRelease
{
    /// <summary>True when the saved ignore names this very offered version — never one before or one after it. Blank on either side is never an ignore, so a corrupted or empty setting still offers the update. The comparison is trimmed and case-insensitive.</summary>
    public static bool Covers(string? ignoredVersion, string offeredVersion)
        => !string.IsNullOrWhiteSpace(ignoredVersion)
        && !string.IsNullOrWhiteSpace(offeredVersion)
        && string.Equals(ignoredVersion.Trim(), offeredVersion.Trim(), StringComparison.OrdinalIgnoreCase);
}
