namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// How automation chooses the procedure to start.
/// </summary>
public enum UnitAutomationSelectionMode
{
    /// <summary>
    /// NumericSelector picks a procedure by an integer code.
    /// </summary>
    Fixed,
    NumericSelector,
}
