using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Models.Charting;

/// <summary>
/// One VERTICAL <c>yAxis</c> of a chart: <c>Label [EngineeringUnit]</c> on <c>Side</c>, an optional
/// <c>Min</c>..<c>Max</c> range and a <c>SplitCount</c> of ticks.
/// </summary>
public sealed record ChartYAxisSpec
{
    /// <summary>The axis's identity -- what it is OF.</summary>
    public string? Label { get; init; }

    /// <summary>The unit its numbers carry, when they carry one.</summary>
    public string? EngineeringUnit { get; init; }

    /// <summary>The NUMBER of labelled gridlines.</summary>
    public int SplitCount { get; init; }

    /// <summary>Which side of the plot the axis sits on.</summary>
    public ChartAxisSide? Side { get; init; }

    /// <summary>The axis's fixed minimum, when it has one.</summary>
    public double? Min { get; init; }

    /// <summary>The axis's fixed maximum, when it has one.</summary>
    public double? Max { get; init; }

    /// <summary>THE axis's title text -- <c>Label [EngineeringUnit]</c>, composed by
    /// <see cref="ChartAxisTitle.Compose"/>.</summary>
    public string? ComposedLabel => ChartAxisTitle.Compose(Label, EngineeringUnit);
}
