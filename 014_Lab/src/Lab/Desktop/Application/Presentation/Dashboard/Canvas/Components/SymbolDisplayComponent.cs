namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// Presentation options for gauges, progress bars, LEDs, labels, scale targets and selectors.
/// </summary>
public enum GaugePreset
{
    Dial = 0,
    Semicircle = 1,
    Ring = 2,
}

/// <summary>
/// Needle is zero and None comes last, so a default gauge draws a needle.
/// </summary>
public enum GaugePointer
{
    Needle = 0,
    Marker = 1,
    None = 2,
}

public enum ProgressPresentation
{
    Bar = 0,
    Segmented = 1,
    Range = 2,
}

public enum ProgressOrientation
{
    Horizontal = 0,
    Vertical = 1,
}

public enum LedPresentation
{
    Dot = 0,
    Label = 1,
}

/// <summary>
/// Theme is zero, so a label takes its ink from the theme until Color is chosen.
/// </summary>
public enum LabelInkSource
{
    Theme = 0,
    Color = 1,
}

public enum LabelHorizontalAlignment
{
    Left = 0,
    Center = 1,
    Right = 2,
}

public enum LabelVerticalAlignment
{
    Top = 0,
    Middle = 1,
    Bottom = 2,
}

/// <summary>
/// None is zero, so a scale has no target until a constant or an address is chosen.
/// </summary>
public enum ScaleTargetSource
{
    None = 0,
    Constant = 1,
    Address = 2,
}

public enum SelectorPresentation
{
    Keys = 0,
    List = 1,
}
