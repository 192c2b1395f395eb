namespace Lab.Desktop.Application.Models.Charting;

/*
 * Pie / donut spec: an optional title, the legend placement, the slices and
 * an optional fixed value range (ValueMin / ValueMax).
 */
public sealed record CategoricalChartSpec
{
    public string? Title { get; init; }
    public ChartLegendPlacement Legend { get; init; } = ChartLegendPlacement.Outside;
    /// <summary>
    /// Defaults to an empty list, never null, so callers can iterate without a check.
    /// </summary>
    public IReadOnlyList<CategoricalChartSlice> Slices { get; init; } = Array.Empty<CategoricalChartSlice>();

    /// <summary>
    /// When null the range is left open on that side.
    /// </summary>
    public double? ValueMin { get; init; }
    public double? ValueMax { get; init; }
}
