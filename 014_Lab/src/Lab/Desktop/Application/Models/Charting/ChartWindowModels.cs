namespace Lab.Desktop.Application.Models.Charting;

/// <summary>
/// What the X axis counts: seconds since the window opened, the clock, or the samples in order.
/// The pages name the same three by their own words: Duration is RelativeTime; Absolute, Clock,
/// DateTime and Time are AbsoluteTime; Index, SampleNumber and Sequential are SampleCount.
/// </summary>
public enum ChartXAxisMode
{
    RelativeTime = 0,
    AbsoluteTime = 1,
    SampleCount = 2,
    Duration = RelativeTime,
    Absolute = AbsoluteTime,
    Clock = AbsoluteTime,
    DateTime = AbsoluteTime,
    Time = AbsoluteTime,
    Index = SampleCount,
    SampleNumber = SampleCount,
    Sequential = SampleCount,
}

public enum ChartAbsoluteTimeFormat
{
    TimeOnly = 0,
    DateAndTime = 1,
}

public enum ChartSeriesType
{
    Line = 0,
    Area = 1,
    Step = 2,
    Bar = 3,
}

public enum ChartReferenceAxis
{
    Value = 0,
    Time = 1,
}

public enum ChartAxisSide
{
    Left = 0,
    Right = 1,
}

/// <summary>
/// Primary and Secondary pick the Y axis a series binds to; ChartAxisSide places that axis left or
/// right. The pages also call the secondary one Right and Second.
/// </summary>
public enum ChartYAxisSide
{
    Primary = 0,
    Secondary = 1,
    Right = Secondary,
    Second = Secondary,
}

public enum ChartSamplingMode
{
    PreservePeaks = 0,
    PreserveShape = 1,
    Average = 2,
}

/// <summary>
/// Where the legend stands. The categorical charts and the editor name the same three places
/// by their own words: Top is Inside, Bottom and Under are Outside, None is Hidden.
/// </summary>
public enum ChartLegendPlacement
{
    Inside = 0,
    Outside = 1,
    Hidden = 2,
    Top = Inside,
    Bottom = Outside,
    Under = Outside,
    None = Hidden,
}

/// <summary>
/// Custom stands for settings that match none of the named presets.
/// </summary>
public enum ChartDrawingPreset
{
    MaximumFidelity = 0,
    Balanced = 1,
    MaximumPerformance = 2,
    Custom = 3,
}

/// <summary>
/// How the operator zooms: not at all, by wheel and drag, or through the navigator strip. The
/// pages name the same three by their own words: Fixed is None, Pan is Wheel, Influence is
/// Navigator.
/// </summary>
public enum ChartZoomMode
{
    None = 0,
    Wheel = 1,
    Navigator = 2,
    Fixed = None,
    Pan = Wheel,
    Influence = Navigator,
}

/// <summary>
/// Flags enum: each tool takes one bit, so combine with | and test with HasFlag; None = 0 means no
/// tools.
/// </summary>
[Flags]
public enum ChartTool
{
    None = 0,
    Detach = 1,
    AreaZoom = 2,
    ResetZoom = 4,
    ManualScale = 8,
    SavePng = 16,
    CopyPng = 32,
    SeriesVisibility = 64,
    Tooltip = 128,
    Fullscreen = 256,
    WindowStatistics = 512,
    /// <summary>
    /// New tools need the next power of two (2048); a non-power would overlap existing bits.
    /// </summary>
    ReferenceLines = 1024,
    /// <summary>The bar-series switch a categorical chart masks out of its toolbar.</summary>
    Bar = 2048,
}

/// <summary>
/// Consumers rebuild the spec with BuildChartSpec after ChartChanged instead of patching it in
/// place.
/// </summary>
public interface IChartSource
{
    ChartSpec BuildChartSpec();

    event EventHandler ChartChanged;
}
