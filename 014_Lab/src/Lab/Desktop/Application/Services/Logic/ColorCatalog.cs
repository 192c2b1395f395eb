using Admission;
namespace Lab.Desktop.Application.Services.Logic;

/// <summary>A named color with its hex value.</summary>
/// <param name="Name">The human-readable color name.</param>
/// <param name="Hex">The CSS hex color value, including the leading hash.</param>
public sealed record NamedColor(string Name, string Hex);

/// <summary>Provides the shared catalog of named colors.</summary>
public static class ColorCatalog
{
    /// <summary>All available colors of the catalog, grouped semantically.</summary>
    public static readonly IReadOnlyList<NamedColor> All = new ArrayReadOnlyList<NamedColor>(new[]
    {
        new NamedColor("Brand", "#0369A1"),
        new NamedColor("Brand light", "#38BDF8"),
        new NamedColor("Brand tint", "#E0F2FE"),
        new NamedColor("Red", "#C42B1C"),
        new NamedColor("Amber", "#C19C00"),
        new NamedColor("Green", "#0F7B0F"),
        new NamedColor("Blue", "#005FB8"),
        new NamedColor("Gray", "#8A8A8A"),
        new NamedColor("Black", "#000000"),
        new NamedColor("White", "#FFFFFF")
    });

    /// <summary>Finds a color of the catalog by its name.</summary>
    /// <param name="name">The color name (for example "Brand").</param>
    /// <returns>The matching named color of the catalog, or null when none matches.</returns>
    public static NamedColor? Find(string name) => All.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.Ordinal));
}
