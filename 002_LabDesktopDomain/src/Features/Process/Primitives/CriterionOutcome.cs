namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// A criterion's per-cycle result. When there are not enough trusted
/// samples to judge, the cycle is Indeterminate.
/// </summary>
public enum CriterionOutcome
{
    /// <summary>
    /// Indeterminate means too few trusted samples, not a pass.
    /// </summary>
    Ok,
    Nok,
    Indeterminate,
}
