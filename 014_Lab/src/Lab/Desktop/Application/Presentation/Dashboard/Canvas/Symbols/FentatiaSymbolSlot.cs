using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;

/// <summary>
/// One animation or presentation slot of a symbol package: the element it drives, the channel it
/// drives it on, the input band mapped onto the output band (a second output band for translate
/// and scale only), and the two paints of a threshold slot.
/// </summary>
public sealed record FentatiaSymbolSlot
{
    public required string Name { get; init; }
    public required string ElementId { get; init; }
    public required SymbolBindKind Kind { get; init; }
    public required double InMin { get; init; }
    public required double InMax { get; init; }
    public required double OutMin { get; init; }
    public required double OutMax { get; init; }

    /// <summary>Translate and scale only; both or neither.</summary>
    public double? OutMinSecondary { get; init; }
    public double? OutMaxSecondary { get; init; }

    public string? OnColor { get; init; }
    public string? OffColor { get; init; }
}
