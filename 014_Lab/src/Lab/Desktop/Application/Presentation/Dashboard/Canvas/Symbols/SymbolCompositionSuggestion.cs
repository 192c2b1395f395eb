/*
 * Describes how a second symbol could be attached at a source anchor: which symbol, which of its
 * anchors, and the rotation and flips it takes.
 */
namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;

public sealed record SymbolCompositionSuggestion
{
    public required string SourceAnchorId { get; init; }
    public required string TargetSymbol { get; init; }
    public required string TargetAnchorId { get; init; }
    public required int TargetRotationDegrees { get; init; }
    public required bool TargetFlipHorizontal { get; init; }
    public required bool TargetFlipVertical { get; init; }
    public string? ConnectionType { get; init; }
}
