namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// A bar chart on top of the shared categorical chart: an orientation and a
/// stacking mode, which decide which of the two axes is categorical and how the
/// bars within a group sit.
/// </summary>
public sealed record BarChartProperties
{
    /// <summary>
    /// Starts from a default categorical chart, so a new bar chart never has a null base part.
    /// </summary>
    public CategoricalChartProperties Categorical { get; init; } = new();

    public bool Horizontal { get; init; }

    public bool Stacked { get; init; }

    /// <summary>
    /// Whether the bars carry their values.
    /// </summary>
    public bool ShowValues { get; init; } = true;

    /// <summary>
    /// The low end of an explicit value range, or <c>null</c> to let the draw
    /// pick one from the data.
    /// </summary>
    public double? ValueMin { get; init; }

    /// <summary>
    /// The high end of the range, or null to take it from the data; nothing here checks it against
    /// ValueMin.
    /// </summary>
    public double? ValueMax { get; init; }
}
