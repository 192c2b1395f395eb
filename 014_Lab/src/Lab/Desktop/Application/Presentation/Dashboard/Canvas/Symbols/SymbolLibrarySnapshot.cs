/*
 * Immutable result of a library load; Empty has no items and does not flag the user library as
 * unavailable.
 */
using System.Collections.Generic;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;

public sealed record SymbolLibrarySnapshot
{
    public static SymbolLibrarySnapshot Empty { get; } = new();

    public IReadOnlyList<SymbolCatalogItem> Items { get; init; } = System.Array.Empty<SymbolCatalogItem>();
    public bool UserLibraryUnavailable { get; init; }
}
