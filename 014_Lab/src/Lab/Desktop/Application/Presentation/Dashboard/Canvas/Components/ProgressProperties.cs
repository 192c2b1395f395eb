using System.Collections.Generic;
using Lab.Desktop.Application.Presentation.Process;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// The typed settings of a scalar readout shown as a bar or a gauge.
///
/// <see cref="Bands"/> colours the scale, while <see cref="ShowValue"/> and <see cref="ShowScale"/> say how
/// much of it to write out. What the scale points at is <see cref="Target"/>.
/// </summary>
public sealed record ProgressProperties
{
    /// <summary>
    /// The number of segments a segmented bar is split into unless chosen otherwise.
    /// </summary>
    public const int DefaultSegmentCount = 10;

    /// <summary>
    /// Fewer than two and "segmented" would just be the continuous bar.
    /// </summary>
    public const int MinSegmentCount = 2;

    /// <summary>
    /// Upper limit on SegmentCount, paired with MinSegmentCount as the range a segmented bar may
    /// take.
    /// </summary>
    public const int MaxSegmentCount = 50;

    /// <summary>
    /// The accent colour a readout starts with, in both the light and the dark theme.
    /// </summary>
    public const string DefaultAccentColor = "#5470C6";

    public string Address { get; init; } = string.Empty;

    public string Label { get; init; } = string.Empty;

    public string EngineeringUnit { get; init; } = string.Empty;

    /// <summary>
    /// Null means no fixed count, so the number is written in a general format rather than to a set
    /// number of places.
    /// </summary>
    public int? Decimals { get; init; }

    public int? Digits { get; init; }

    public DisplaySizeMode SizeMode { get; init; }

    public int FontSizePoints { get; init; } = 12;

    public ScalarDisplayFormat Format { get; init; }

    public DurationUnit DurationUnit { get; init; }

    public double Min { get; init; }

    /// <summary>
    /// With Min at zero, the default scale runs 0 to 100, so a raw reading shows as its own
    /// percentage.
    /// </summary>
    public double Max { get; init; } = 100d;

    public ProgressPresentation Presentation { get; init; }

    public ProgressOrientation Orientation { get; init; }

    /// <summary>
    /// Meant to stay within MinSegmentCount and MaxSegmentCount; nothing here enforces that.
    /// </summary>
    public int SegmentCount { get; init; } = ProgressProperties.DefaultSegmentCount;

    public bool ShowValue { get; init; } = true;
    public bool ShowScale { get; init; }

    public bool Reverse { get; init; }

    /// <summary>
    /// Kept in order of upper bound by ScaleBandRows; empty means an uncoloured scale.
    /// </summary>
    public IReadOnlyList<ScaleBand> Bands { get; init; } = [];

    public ScaleTarget Target { get; init; } = new();

    public AccentSource AccentSource { get; init; }

    public string AccentColorLight { get; init; } = DefaultAccentColor;

    public string AccentColorDark { get; init; } = DefaultAccentColor;

    public string AccentAddress { get; init; } = string.Empty;
}
