namespace Lab.Desktop.Application.Models.Charting;

/// <summary>
/// Presentation overlay for one selected lower plot. Its collection position intentionally corresponds to the
/// <see cref="ChartSpec.LowerPlots"/> position of the same compiled spec; the caller that creates those compiled
/// plots keeps those order-matched collections, while series stay on their owner plots. The plot height is the
/// canonical proportion used by all reducers and renderers to allocate the lower area — e.g. heights <c>1</c>,
/// <c>2</c> and <c>1</c> yield 25%, 50% and 25% of that area and its bounded scrollable layout. A zero, negative
/// or non-finite height falls back to the equal share <c>1</c>, so legacy arrangements (and hand-built selections
/// that omit heights) keep their equal split.
/// </summary>
public sealed record ChartPlotPresentation
{
    /// <summary>The axis presentation of this plot's panel.</summary>
    public ChartAxisPresentation YAxis { get; init; } = new();

    /// <summary>The relative height share; defaults to <c>1</c> for equal sharing.</summary>
    public double Height { get; init; } = 1d;

    /// <summary>Combines this presentation with its order-matched spec owner without changing the immutable spec.</summary>
    /// <returns>A drawn plot with this selection's scale and share.</returns>
    /// <remarks>
    /// Series are intentionally absent on both sides: their canonical
    /// owner is the drawn plot, which avoids desynchronised plot/series cardinalities in an overlay.
    /// </remarks>
    public ChartPlotSpec ToPlot()
    {
        // A fresh plot carries only scale and height; Height is passed through raw and the plot's
        // Share applies the fallback to 1 for invalid values.
        return new ChartPlotSpec
        {
            YAxis = YAxis.ToYAxis(),
            Height = Height
        };
    }
}
