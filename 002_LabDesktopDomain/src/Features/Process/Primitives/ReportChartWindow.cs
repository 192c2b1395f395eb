namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// Which part of the run's data a report embeds.
/// </summary>
public enum ReportChartWindow
{
    /// <summary>
    /// The First and Last windows take a span in minutes.
    /// </summary>
    WholeRun,
    FirstMinutes,
    LastMinutes,
}
