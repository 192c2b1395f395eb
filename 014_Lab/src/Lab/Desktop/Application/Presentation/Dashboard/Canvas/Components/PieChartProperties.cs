/*
 * Holds a pie chart's saved settings, with labels defaulting to Percent and the categorical part
 * to a new instance.
 */
namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

public sealed record PieChartProperties
{
    public CategoricalChartProperties Categorical { get; init; } = new();

    public PieChartRing Ring { get; init; }

    public PieLabelContent Labels { get; init; } = PieLabelContent.Percent;

    public PieLabelPlacement LabelPlacement { get; init; }
}
