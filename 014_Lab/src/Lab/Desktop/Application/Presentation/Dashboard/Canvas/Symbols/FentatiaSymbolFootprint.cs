namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;

/// <summary>The cells the drawing covers — its size in a diagram, not in pixels.</summary>
public sealed record FentatiaSymbolFootprint
{
    /// <summary>
    /// Counted in diagram cells, not pixels.
    /// </summary>
    public required int Width { get; init; }
    public required int Height { get; init; }
}
