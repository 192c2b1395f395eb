namespace Lab.Desktop.Application.Models.Charting;

/// <summary>
/// One vertical marker line at a position on the chart's own x-axis, with a
/// caption.
/// </summary>
public sealed record ChartMarkerSpec
{
    /// <summary>
    /// On the chart's own axis unit: days for absolute time, otherwise seconds or sample counts, as
    /// the axis mode gives.
    /// </summary>
    public required double X { get; init; }

    /// <summary>What the marker's caption says.</summary>
    public required string Label { get; init; }

    /// <summary>The marker's colour as a hex string; null when none is given.</summary>
    public string? ColorHex { get; init; }

    /// <summary>The y-value marked at <see cref="ChartMarkerSpec.X"/>; null when there is none.</summary>
    public double? Y { get; init; }

    /// <summary>Whether the caption is placed at the start edge of the view.</summary>
    public bool CaptionAtStart { get; init; }
}
