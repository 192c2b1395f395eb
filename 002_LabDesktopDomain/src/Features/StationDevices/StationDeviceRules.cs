namespace Lab.Desktop.Domain.Features.StationDevices;

/// <summary>Validation rules for station device mutations, kept in one place so every caller states them identically.</summary>
public static class StationDeviceRules
{
    public const int MinIdleMinutes = 1;
    public const int MaxIdleMinutes = 1440;
    public const int MaxNameLength = 80;

    /// <summary>How long an enrollment attempt stays claimable after it is created.</summary>
    public static readonly TimeSpan EnrollmentLifetime = TimeSpan.FromMinutes(2);

    public static bool IsIdleMinutes(int minutes) => minutes is >= MinIdleMinutes and <= MaxIdleMinutes;

    /// <summary>The trimmed name, or the trimmed fallback when the name is blank, clipped to eighty characters.</summary>
    public static string NormalizeName(string? name, string fallback)
    {
        string candidate = (name ?? string.Empty).Trim();
        if (candidate.Length == 0)
        {
            candidate = fallback.Trim();
        }
        return candidate.Length > MaxNameLength ? candidate[..MaxNameLength].TrimEnd() : candidate;
    }
}
