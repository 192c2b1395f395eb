namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// The run-level verdict snapshot (milestone 10), computed from the
/// finalized criterion rows' worst outcome. Never recomputed from live
/// values afterwards.
///
/// None = no verdict-bearing evaluation row or an aborted/failed run —
/// verdict absence, never a fake pass. The three non-None values mirror
/// the <see cref="CriterionOutcome"/> vocabulary.
/// </summary>
public enum RunVerdict
{
    /// <summary>
    /// None means no verdict; it never means a pass.
    /// </summary>
    None,

    Ok,
    Nok,
    Indeterminate,
}
