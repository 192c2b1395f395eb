namespace Lab.Desktop.Web.Components.Account;

/// <summary>A station, localized: its name, when it was last seen, whether it is this station,
/// and <paramref name="PerpetualText"/>, the station's own covered release, already phrased
/// by the caller.</summary>
public sealed record AccountStationItem(
    string Name,
    string? LastSeenText,
    bool IsThisStation,
    string? PerpetualText = null);
