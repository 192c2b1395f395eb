using Lab.Desktop.Application.Services.Logic;

namespace Lab.Desktop.Web.Components.Runtime;

/// <summary>
/// The CSS colour a lamp colour name paints with: a name the colour catalog holds gives its hex,
/// the lamp names the catalog lacks (yellow, orange) their own, and anything else (a hex or a CSS
/// colour typed by hand) is used as it stands.
/// </summary>
internal static class LedColors
{
    public static string Css(string? color)
    {
        if (string.IsNullOrWhiteSpace(color)) return ColorCatalog.Find("Gray")!.Hex;
        var name = color.Trim();
        if (ColorCatalog.All.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)) is { } named)
            return named.Hex;
        return name.ToLowerInvariant() switch
        {
            "yellow" => "#FFD700",
            "orange" => "#F7630C",
            _ => name,
        };
    }
}
