namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// Lists the properties a bound value can drive on a symbol, from rotation and opacity to spin and
/// stroke width.
/// </summary>
public enum SymbolBindKind
{
    Rotate = 0,
    Opacity = 1,
    Fill = 2,
    Visible = 3,
    Text = 4,
    Translate = 5,
    Scale = 6,
    Stroke = 7,
    Spin = 8,
    SpinEnabled = 9,
    FillColor = 10,
    StrokeColor = 11,
    StrokeWidth = 12,
}
