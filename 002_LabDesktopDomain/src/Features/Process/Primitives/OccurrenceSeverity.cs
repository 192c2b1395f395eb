namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// Occurrence severity, deliberately separate from criterion severity
/// (Minor|Major|Critical).
/// </summary>
public enum OccurrenceSeverity
{
    /// <summary>
    /// This scale is separate from criterion severity.
    /// </summary>
    Info,
    Warning,
    Critical,
}
