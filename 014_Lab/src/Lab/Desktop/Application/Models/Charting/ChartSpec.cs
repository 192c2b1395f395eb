namespace Lab.Desktop.Application.Models.Charting;

/// <summary>
/// A renderer-agnostic chart description: one X axis, a primary Y axis with an optional secondary,
/// series bound to an axis, plot rows stacked under the main area, and the annotations the operator
/// draws.
/// </summary>
public sealed record ChartSpec
{
    /// <summary>The chart title.</summary>
    public string? Title { get; init; }

    /// <summary>The shared X axis.</summary>
    public ChartXAxisSpec XAxis { get; init; } = new();

    /// <summary>The primary Y axis.</summary>
    public ChartYAxisSpec PrimaryYAxis { get; init; } = new();

    /// <summary>The optional secondary Y axis.</summary>
    public ChartYAxisSpec? SecondaryYAxis { get; init; }

    /// <summary>The extra plot rows stacked under the primary plot area, top to bottom.</summary>
    public IReadOnlyList<ChartPlotSpec> LowerPlots { get; init; } = Array.Empty<ChartPlotSpec>();

    /// <summary>The plot-area count: the main area plus the lower rows.</summary>
    public int PlotCount => LowerPlots.Count + 1;

    /// <summary>Where the legend docks.</summary>
    public ChartLegendPlacement Legend { get; init; }

    /// <summary>The default zoom behaviour.</summary>
    public ChartZoomMode Zoom { get; init; } = ChartZoomMode.Wheel;

    /// <summary>The series the renderer draws individually.</summary>
    public IReadOnlyList<ChartSeriesSpec> Series { get; init; } = Array.Empty<ChartSeriesSpec>();

    /// <summary>Drawn operator markers.</summary>
    public IReadOnlyList<ChartMarkerSpec> Markers { get; init; } = Array.Empty<ChartMarkerSpec>();

    /// <summary>Operator-drawn background bands.</summary>
    public IReadOnlyList<ChartBandSpec> Bands { get; init; } = Array.Empty<ChartBandSpec>();

    /// <summary>
    /// The navigator's own trace, kept independent of the main series list.
    /// </summary>
    public IReadOnlyList<ChartNavigatorLine> NavigatorTrace { get; init; } =
        Array.Empty<ChartNavigatorLine>();

    /// <summary>Whether the chart animates on its own.</summary>
    public bool Animate { get; init; }
}
