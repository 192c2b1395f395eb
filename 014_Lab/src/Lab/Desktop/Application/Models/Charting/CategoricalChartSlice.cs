using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

namespace Lab.Desktop.Application.Models.Charting;

/*
 * One wedge of a categorical chart. Value is the numeric payload; Text and
 * Share carry pre-formatted strings so the chart engine doesn't impose its
 * own number format. ColorHex is optional.
 */
public sealed record CategoricalChartSlice
{
    public required string Label { get; init; }
    public required double Value { get; init; }

    // Pre-formatted strings for display.
    public required string Text { get; init; }
    /// <summary>
    /// Optional; when null no share text is given for the slice.
    /// </summary>
    public string? Share { get; init; }

    public string? ColorHex { get; init; }
    public SemanticTone Tone { get; init; }
}
