namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// A label template's one normalized per-command terminator.
/// </summary>
public enum LabelTemplateNewline
{
    /// <summary>
    /// One terminator per template; mixed line endings are refused.
    /// </summary>
    Lf,
    CrLf,
}
