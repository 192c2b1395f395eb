namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// Operator policy applied when an instant recipe fails before its goal.
/// </summary>
public enum RecipeFailureAction
{
    /// <summary>
    /// Chosen when an instant recipe fails before its goal.
    /// </summary>
    Hold,
    Continue,
    Abort,
}
