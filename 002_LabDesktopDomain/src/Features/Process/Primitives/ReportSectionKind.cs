namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// One composable report section (Working Milestone 10).
/// </summary>
public enum ReportSectionKind
{
    /// <summary>
    /// Sections can be arranged freely in a report.
    /// </summary>
    Metadata,
    Chart,
    Criteria,
    Occurrences,
    Recipe,
    Comments,
}
