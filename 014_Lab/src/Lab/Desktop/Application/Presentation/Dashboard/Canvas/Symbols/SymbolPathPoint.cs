/*
 * One X,Y point of a terminal's internal path, compared by value.
 */
namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;

public sealed record SymbolPathPoint
{
    public required double X { get; init; }
    public required double Y { get; init; }
}
