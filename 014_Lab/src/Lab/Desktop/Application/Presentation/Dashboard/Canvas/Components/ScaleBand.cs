namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// One stretch of a gauge's scale: everything up to <see cref="UpperBound"/>, shown in <see cref="Tone"/>.
/// </summary>
/// <remarks>
/// A band is "up to", not an interval.
/// </remarks>
public sealed record ScaleBand
{
    /// <summary>
    /// The gauge's value at this band's upper edge, in the same units as the reading.
    /// </summary>
    public double UpperBound { get; init; }

    /// <summary>
    /// The colour of the stretch that ends at UpperBound, taken from the semantic palette rather
    /// than a literal colour.
    /// </summary>
    public SemanticTone Tone { get; init; }

    /// <summary>
    /// What is written on a tick at the band's boundary; empty unless set.
    /// </summary>
    public string Label { get; init; } = string.Empty;
}
