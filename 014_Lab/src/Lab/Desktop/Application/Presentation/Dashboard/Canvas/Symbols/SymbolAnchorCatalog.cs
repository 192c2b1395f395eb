/*
 * Describes where connections may attach to a symbol and what the palette knows about each symbol.
 * SymbolAnchorCatalog holds sixteen fixed anchor points, spaced at quarters around the edge of a
 * unit box, and resolves them by string ID. SymbolCatalogItem carries one symbol's drawing,
 * library, binding and configuration metadata. It also decides whether the symbol answers a
 * palette search query.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;

/// <summary>
/// Fixed normalised attachment points in a symbol's natural pre-rotation coordinate space.
/// </summary>
public sealed record SymbolAnchorPosition
{
    public required string Id { get; init; }

    /// <summary>
    /// X and Y are fractions of the symbol's width and height, with (0, 0) at the top-left corner
    /// and y growing downward, as the catalog entries use them. The record itself does not limit
    /// the range.
    /// </summary>
    public required double X { get; init; }

    public required double Y { get; init; }
}

/// <summary>
/// The closed 16-point anchor vocabulary.
/// </summary>
public static class SymbolAnchorCatalog
{
    public const string TopLeft = "top-left";
    public const string Top25 = "top-25";
    public const string Top50 = "top-50";
    public const string Top75 = "top-75";
    public const string TopRight = "top-right";
    public const string Right25 = "right-25";
    public const string Right50 = "right-50";
    public const string Right75 = "right-75";
    public const string BottomRight = "bottom-right";
    public const string Bottom75 = "bottom-75";
    public const string Bottom50 = "bottom-50";
    public const string Bottom25 = "bottom-25";
    public const string BottomLeft = "bottom-left";
    public const string Left75 = "left-75";
    public const string Left50 = "left-50";
    public const string Left25 = "left-25";

    /// <summary>
    /// Null or unknown IDs return null, and the lookup is ordinal, so "Top-Left" does not match
    /// "top-left".
    /// </summary>
    public static SymbolAnchorPosition? Find(string? id) => id != null && ById.TryGetValue(id, out var position) ? position : null;

    /// <summary>
    /// Builds one catalog entry; used only to fill All.
    /// </summary>
    private static SymbolAnchorPosition Position(string id, double x, double y) => new() { Id = id, X = x, Y = y };

    /// <summary>
    /// Points are listed clockwise from the top-left corner. The number in each name measures along
    /// its edge from the top or left, not along the walk, so left-75 sits at (0, 0.75), below
    /// left-50.
    /// </summary>
    public static IReadOnlyList<SymbolAnchorPosition> All { get; } =
    [
        Position(TopLeft, 0, 0), Position(Top25, .25, 0), Position(Top50, .5, 0), Position(Top75, .75, 0), Position(TopRight, 1, 0),
        Position(Right25, 1, .25), Position(Right50, 1, .5), Position(Right75, 1, .75), Position(BottomRight, 1, 1),
        Position(Bottom75, .75, 1), Position(Bottom50, .5, 1), Position(Bottom25, .25, 1), Position(BottomLeft, 0, 1),
        Position(Left75, 0, .75), Position(Left50, 0, .5), Position(Left25, 0, .25)
    ];

    /// <summary>
    /// Must stay below All, because static initializers run in text order; moving it up would read
    /// All while All is still null.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, SymbolAnchorPosition> ById = All.ToDictionary(position => position.Id, StringComparer.Ordinal);
}

/// <summary>
/// Palette metadata for one symbol.
/// </summary>
public sealed record SymbolCatalogItem
{
    public required string Reference { get; init; }

    public string ArtworkId { get; init; } = string.Empty;

    public required string Name { get; init; }

    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// Unless they are set, the item is filed under the user library with these three values.
    /// </summary>
    public string LibraryKey { get; init; } = "user";

    public string Library { get; init; } = "My symbols";

    public string LibraryDescription { get; init; } = "Operator-owned symbols.";

    public required string Category { get; init; }

    public required IReadOnlyList<string> Tags { get; init; }

    public required string Svg { get; init; }

    public required IReadOnlyList<SymbolBinding> Slots { get; init; }

    public required int SuggestedWidth { get; init; }

    public required int SuggestedHeight { get; init; }

    /// <summary>
    /// The revision starts at 1 when none is given.
    /// </summary>
    public int ArtworkRevision { get; init; } = 1;

    public string ViewBox { get; init; } = string.Empty;

    public string FitMode { get; init; } = "contain";

    public string Standard { get; init; } = string.Empty;

    /// <summary>
    /// The three lists default to empty rather than null, so callers can enumerate them without
    /// checks.
    /// </summary>
    public IReadOnlyList<SymbolTypeConfigurationDefinition> TypeConfigurations { get; init; } = [];

    public IReadOnlyList<SymbolTerminalDefinition> Terminals { get; init; } = [];

    public IReadOnlyList<SymbolCompositionSuggestion> Suggestions { get; init; } = [];

    public required bool IsSystem { get; init; }

    public required string Origin { get; init; }

    public required string License { get; init; }

    public Guid? UserAssetId { get; init; }

    public bool DrawingUnreadable { get; init; }

    public bool Matches(string? query)
    {
        // The query is trimmed first, so null, empty or whitespace-only input matches every item.
        // Otherwise a hit in any of the four text fields or in any single tag counts; for example,
        // "  valve " searches for "valve".
        var term = query?.Trim();
        return string.IsNullOrEmpty(term)
            || Shell.TextSearch.Contains(Name, term)
            || Shell.TextSearch.Contains(Description, term)
            || Shell.TextSearch.Contains(Category, term)
            || Shell.TextSearch.Contains(Standard, term)
            || Tags.Any(tag => Shell.TextSearch.Contains(tag, term));
    }
}
