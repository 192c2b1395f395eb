using Lab.Desktop.Application.Models.Charting;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// The part a bar chart and a pie chart share: the parts compared, the title, legend and order, the
/// toolbox, and how each reading is printed. Persisted inside the chart's own properties.
/// </summary>
public sealed record CategoricalChartProperties
{
    /// <summary>The compared parts, one address each, in their configured order.</summary>
    public IReadOnlyList<CategorySource> Categories { get; init; } = [];

    public string Title { get; init; } = string.Empty;

    public ChartLegendPlacement Legend { get; init; }

    public CategoricalOrder Order { get; init; }

    /// <summary>The buttons offered; only those a categorical drawing can offer are kept.</summary>
    public ChartTool Toolbox { get; init; } = ChartTool.SavePng | ChartTool.CopyPng | ChartTool.Fullscreen;

    public string EngineeringUnit { get; init; } = string.Empty;

    /// <summary>A fixed digit count, or <c>null</c> to leave the choice to the format.</summary>
    public int? Decimals { get; init; }

    public ScalarDisplayFormat Format { get; init; }

    public DurationUnit DurationUnit { get; init; }

    /// <summary>The value bands watching the measurement.</summary>
    public IReadOnlyList<ScaleBand> Bands { get; init; } = [];
}

/// <summary>
/// One configured part of a categorical chart. It is persisted as part of the chart's properties,
/// and empty strings stand for unset.
/// </summary>
public sealed record CategorySource
{
    public string Address { get; init; } = string.Empty;

    public string Label { get; init; } = string.Empty;

    public string ColorHex { get; init; } = string.Empty;
}
