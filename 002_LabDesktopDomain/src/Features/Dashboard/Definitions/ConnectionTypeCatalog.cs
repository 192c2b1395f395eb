namespace Lab.Desktop.Domain.Features.Dashboard.Definitions;

/// <summary>One connection type of the catalog: its stable key and how it is drawn by default.</summary>
public sealed record ConnectionTypeDefinition(string Key, string DefaultColor, double DefaultStrokeWidth);

/// <summary>
/// The eight stable connection-type keys a dashboard terminal or connection may name. Keys are
/// language-neutral and never translated; the display names live in the web layer.
/// </summary>
public static class ConnectionTypeCatalog
{
    public static IReadOnlyList<ConnectionTypeDefinition> All { get; } =
    [
        new("liquid", "#1E88E5", 4),
        new("gas", "#FDD835", 3),
        new("air-duct", "#90A4AE", 6),
        new("electrical", "#E53935", 2),
        new("signal", "#8E24AA", 1.5),
        new("network", "#00897B", 2),
        new("material", "#6D4C41", 5),
        new("mechanical-shaft", "#424242", 4),
    ];

    /// <summary>The definition of <paramref name="key"/> (exact, case-sensitive), or null when the catalog has no such type.</summary>
    public static ConnectionTypeDefinition? Find(string? key) =>
        key is null ? null : All.FirstOrDefault(definition => string.Equals(definition.Key, key, StringComparison.Ordinal));

    /// <summary>A stroke width kept to half-pixel steps, so stored and default widths compare exactly.</summary>
    public static double RoundStrokeWidth(double width) => Math.Round(width * 2, MidpointRounding.AwayFromZero) / 2;
}
