using System.Text.Json;
using Lab.Desktop.Domain.Components.Communication.Configuration;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>The searchable Fluent UI System Icons catalog, read from the embedded <c>Resources/FluentSystemIcons.json</c>
/// document.</summary>
public static class FluentIconCatalog
{
    /// <summary>The property picker lists at most this many matches per search.</summary>
    public const int MaxSearchResults = 300;

    static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Static initializers run in textual order. `All` must be declared before the indexes built
    /// from it, or they would read null.
    /// </summary>
    public static readonly IReadOnlyList<FluentIconGlyph> All = Load();

    static readonly Dictionary<string, FluentIconGlyph> ByName = Index();

    static readonly Dictionary<string, FluentIconGlyph> ByGlyph = IndexByGlyph();

    static readonly Dictionary<string, FluentIconGlyph> BySegment = IndexBySegment();

    /// <summary>Looks an icon up by catalog name (case-insensitive);  <c>null</c> for names this font does not provide.</summary>
    public static FluentIconGlyph? Find(string? name)
        => string.IsNullOrEmpty(name) ? null : ByName.GetValueOrDefault(name.Trim());

    /// <summary>The glyph string for a catalog name, or <see cref="string.Empty"/> when unknown.</summary>
    public static string FindGlyph(string? name) => Find(name)?.Glyph ?? string.Empty;

    /// <summary>Looks an icon up by its glyph string;  <c>null</c> for anything outside the catalog.</summary>
    public static FluentIconGlyph? FindByGlyph(string? glyph)
        => string.IsNullOrEmpty(glyph) ? null : ByGlyph.GetValueOrDefault(glyph);

    /// <summary>Looks an icon up by the address segment derived from its name, or <c>null</c> for segments outside the catalog.</summary>
    public static FluentIconGlyph? FindBySegment(string? segment)
        => string.IsNullOrEmpty(segment) ? null : BySegment.GetValueOrDefault(segment);

    /// <summary>Up to <see cref="MaxSearchResults"/> icons whose name or tags contain <paramref name="term"/>.</summary>
    public static IReadOnlyList<FluentIconGlyph> Search(string? term)
    {
        var needle = term?.Trim() ?? string.Empty;
        // An empty or blank term matches everything, so the picker shows the first
        // `MaxSearchResults` icons in catalog order.
        IEnumerable<FluentIconGlyph> matches = needle.Length == 0
            ? All
            : All.Where(glyph => glyph.Name.Contains(needle, StringComparison.OrdinalIgnoreCase)
                || glyph.Tags.Any(tag => tag.Contains(needle, StringComparison.OrdinalIgnoreCase)));
        // The list is capped at `MaxSearchResults` (300), and catalog order is kept.
        return [.. matches.Take(MaxSearchResults)];
    }

    static Dictionary<string, FluentIconGlyph> Index()
    {
        // The indexer lets a later entry overwrite an earlier one. When names repeat
        // case-insensitively, the last one wins.
        var index = new Dictionary<string, FluentIconGlyph>(All.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var glyph in All)
            index[glyph.Name] = glyph;
        return index;
    }

    static Dictionary<string, FluentIconGlyph> IndexByGlyph()
    {
        var index = new Dictionary<string, FluentIconGlyph>(All.Count, StringComparer.Ordinal);
        // `TryAdd` keeps the first icon for a repeated glyph or segment, so duplicates never
        // throw.
        foreach (var glyph in All)
            index.TryAdd(glyph.Glyph, glyph);
        return index;
    }

    static Dictionary<string, FluentIconGlyph> IndexBySegment()
    {
        var index = new Dictionary<string, FluentIconGlyph>(All.Count, StringComparer.Ordinal);
        // Names that map to the same segment resolve to the earliest icon.
        foreach (var glyph in All)
            index.TryAdd(TagAddressing.Segment(glyph.Name), glyph);
        return index;
    }

    /// <summary>Reads the embedded catalog once;  empty when the resource is missing.</summary>
    static IReadOnlyList<FluentIconGlyph> Load()
    {
        using var stream = typeof(FluentIconCatalog).Assembly.GetManifestResourceStream("Lab.Desktop.Application.Resources.FluentSystemIcons.json");
        if (stream is null)
            return [];
        // A null document deserializes to an empty catalog rather than failing the static
        // initialization.
        var document = JsonSerializer.Deserialize<List<IconData>>(stream, JsonOptions) ?? [];
        var glyphs = new List<FluentIconGlyph>(document.Count);
        foreach (var icon in document)
            if (!string.IsNullOrEmpty(icon.Code)
                && !string.IsNullOrEmpty(icon.Name)
                && int.TryParse(icon.Code, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var codePoint))
                glyphs.Add(new FluentIconGlyph(icon.Name, codePoint, icon.Tags ?? []));
        return glyphs;
    }

    /// <summary>One record of the catalog document;  <c>Code</c> is the codepoint in hexadecimal.</summary>
    sealed record IconData(string Code, string Name, string[] Tags);
}

/// <summary>One Fluent System Icon glyph of the embedded Fluent UI System Icons font.</summary>
public sealed class FluentIconGlyph
{
    public FluentIconGlyph(string name, int codePoint, IReadOnlyList<string> tags)
    {
        Name = name;
        // `char.ConvertFromUtf32` throws for surrogate or out-of-range values. Codepoints above
        // 0xFFFF become a two-char string.
        Glyph = char.ConvertFromUtf32(codePoint);
        Tags = tags;
    }

    /// <summary>Icon name as listed in the catalog document.</summary>
    public string Name { get; }

    /// <summary>The string selecting this icon in the font, built from its codepoint.</summary>
    public string Glyph { get; }

    /// <summary>Keywords the catalog associates with the icon.</summary>
    public IReadOnlyList<string> Tags { get; }

    /// <summary>The tags joined for display under the icon name.</summary>
    public string TagsText => string.Join(" · ", Tags);

    /// <summary>
    /// The glyph as SVG markup: a 24 × 24 image drawing the glyph's codepoint in the Fluent UI
    /// System Icons font, for points that hand an icon out as an image.
    /// </summary>
    public string Svg =>
        "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 24 24\" width=\"24\" height=\"24\">"
        + "<text x=\"12\" y=\"21\" text-anchor=\"middle\" font-family=\"FluentSystemIcons-Regular\" font-size=\"24\">"
        + "&#x" + char.ConvertToUtf32(Glyph, 0).ToString("X", System.Globalization.CultureInfo.InvariantCulture) + ";</text></svg>";
}
