namespace Lab.Desktop.Web.Components.Shared.DataDisplay;

/// <summary>
/// Marks for switch choices that are not an enum option of their own: how a bar chart lies and
/// labels its bars, and whether a chart draws its window or the live readings alone.
/// </summary>
public enum ChoiceSwitchMark
{
    BarsHorizontal,
    BarsStacked,
    BarReadings,
    ShowADrawnWindow,
    ShowTheLiveReadingsOnTheirOwn,
}
