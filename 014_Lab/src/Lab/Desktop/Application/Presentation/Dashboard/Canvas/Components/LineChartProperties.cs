using Lab.Desktop.Application.Models.Charting;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// Configuration of a line chart on the dashboard canvas: the plotted series,
/// the visible window, sampling, retention, presentation and toolbox.
/// </summary>
public sealed record LineChartProperties
{
    /// <summary>
    /// Defaults to an empty list, so a chart with no configured signals plots nothing rather than
    /// holding a null.
    /// </summary>
    public IReadOnlyList<LineChartSeries> Series { get; init; } = Array.Empty<LineChartSeries>();

    /// <summary>Visible trailing window, seconds.</summary>
    public int WindowSeconds { get; init; } = 60;

    /// <summary>
    /// How the canvas determines its visible span; see <see cref="ChartWindowMode"/>.
    /// </summary>
    public ChartWindowMode WindowMode { get; init; }

    /// <summary>
    /// How often the canvas records a sample, milliseconds.
    /// </summary>
    public int SampleIntervalMs { get; init; } = 500;

    /// <summary>Per-series history bounds and allocation posture — see <see cref="SampleRetention"/>.</summary>
    public SampleRetention Retention { get; init; } = new();

    /// <summary>
    /// Always non-null; a new chart starts with default presentation settings.
    /// </summary>
    public ChartPresentation Chart { get; init; } = new();

    /// <summary>Whether condition/problem bands draw behind the plot area. Off by default.</summary>
    public bool ShowEvaluationBands { get; init; }

    /// <summary>
    /// Always non-null, like Chart, so readers need no null check.
    /// </summary>
    public ChartDrawing Drawing { get; init; } = new();

    /// <summary>
    /// Flags combine. Removing a flag here hides that tool on newly created charts only; saved
    /// charts keep their own set.
    /// </summary>
    public ChartTool Toolbox { get; init; } = ChartTool.AreaZoom
                                            | ChartTool.ResetZoom
                                            | ChartTool.SavePng
                                            | ChartTool.CopyPng
                                            | ChartTool.SeriesVisibility
                                            | ChartTool.Tooltip
                                            | ChartTool.Fullscreen;
}

/// <summary>
/// One plotted signal, identified by its address, with its own styling.
/// </summary>
public sealed record LineChartSeries
{
    /// <summary>
    /// Empty by default; an empty address identifies no signal.
    /// </summary>
    public string Address { get; init; } = string.Empty;

    public ChartSeriesPresentation Presentation { get; init; } = new();
}
