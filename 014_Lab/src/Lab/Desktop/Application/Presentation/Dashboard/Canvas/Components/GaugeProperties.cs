/*
 * Holds the gauge widget's settings as an immutable record whose init-only properties all start
 * with defaults, so a new instance already describes a usable 0 to 100 gauge and changed copies
 * can be made with `with` expressions.
 */
using System;
using System.Collections.Generic;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>Persisted settings of the gauge widget: bound value, scale, arc geometry, bands, target and accent.</summary>
public sealed record GaugeProperties
{
    /// <summary>
    /// With the end default below, the arc spans 225 - (-45) = 270 degrees.
    /// </summary>
    public const double DefaultStartAngle = 225d;
    public const double DefaultEndAngle = -45d;
    public const int DefaultSplitCount = 10;
    /// <summary>
    /// Used as the default for both the light and dark accent colours.
    /// </summary>
    public const string DefaultAccentColor = "#5470C6";

    public string Address { get; init; } = string.Empty;

    public string Label { get; init; } = string.Empty;

    public string EngineeringUnit { get; init; } = string.Empty;

    public double Min { get; init; }

    /// <summary>
    /// With Min defaulting to 0, the default scale runs from 0 to 100.
    /// </summary>
    public double Max { get; init; } = 100d;

    public int? Decimals { get; init; }

    public int? Digits { get; init; }

    public DisplaySizeMode SizeMode { get; init; }

    public int FontSizePoints { get; init; } = 12;

    public ScalarDisplayFormat Format { get; init; }

    public DurationUnit DurationUnit { get; init; }

    public double StartAngle { get; init; } = DefaultStartAngle;

    public double EndAngle { get; init; } = DefaultEndAngle;

    public bool Clockwise { get; init; } = true;

    public int SplitCount { get; init; } = DefaultSplitCount;

    public GaugePointer Pointer { get; init; }

    public bool ShowProgress { get; init; } = true;

    public bool ShowTicks { get; init; } = true;

    public bool ShowScaleLabels { get; init; } = true;

    public bool ShowValue { get; init; } = true;

    public bool ShowLabel { get; init; } = true;

    /// <summary>
    /// Defaults to an empty array, so an instance built without bands never holds null here.
    /// </summary>
    public IReadOnlyList<ScaleBand> Bands { get; init; } = Array.Empty<ScaleBand>();

    /// <summary>
    /// Each instance gets its own target object by default.
    /// </summary>
    public ScaleTarget Target { get; init; } = new();

    public AccentSource AccentSource { get; init; }

    public string AccentColorLight { get; init; } = DefaultAccentColor;

    public string AccentColorDark { get; init; } = DefaultAccentColor;

    public string AccentAddress { get; init; } = string.Empty;
}
