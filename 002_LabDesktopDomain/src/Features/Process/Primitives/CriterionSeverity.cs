namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// Operator-defined importance of a criterion, distinct from alarm
/// severity. The default is Minor.
/// </summary>
public enum CriterionSeverity
{
    /// <summary>
    /// Minor is the default; this scale is separate from occurrence severity.
    /// </summary>
    Minor,
    Major,
    Critical,
}
