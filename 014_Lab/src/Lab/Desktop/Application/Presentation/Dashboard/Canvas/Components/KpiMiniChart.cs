namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// Picks the small chart a KPI shows; None is two, so a default value picks the sparkline.
/// </summary>
public enum KpiMiniChart
{
    Sparkline = 0,
    Histogram = 1,
    None = 2,
}
