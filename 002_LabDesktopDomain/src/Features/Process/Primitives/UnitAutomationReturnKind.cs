namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// What the optional automation return signal reports.
/// </summary>
public enum UnitAutomationReturnKind
{
    /// <summary>
    /// Reported on the optional return signal.
    /// </summary>
    Ready,
    Active,
    SelectedCode,
    CommandResult,
}
