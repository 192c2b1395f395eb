/*
 * Carries one imported symbol: its name and asset definition, with any sanitization warnings and
 * notes gathered along the way.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;

public sealed record FentatiaSymbolImport
{
    public required string Name { get; init; }
    public required SymbolAssetDefinition Definition { get; init; }
    /// <summary>
    /// Both lists default to empty when the creator sets none.
    /// </summary>
    public IReadOnlyList<string> SanitizationWarnings { get; init; } = [];
    public IReadOnlyList<string> Notes { get; init; } = [];
}
