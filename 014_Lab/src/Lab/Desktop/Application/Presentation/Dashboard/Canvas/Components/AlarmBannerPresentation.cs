namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// Chooses whether an alarm banner shows a list or one of two summaries.
/// </summary>
public enum AlarmBannerPresentation
{
    List = 0,
    CompactSummary = 1,
    SeveritySummary = 2,
}
