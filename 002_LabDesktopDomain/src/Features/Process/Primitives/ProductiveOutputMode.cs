namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// Milestone 15's accepted output source.
/// </summary>
public enum ProductiveOutputMode
{
    /// <summary>
    /// Disabled records no productive output.
    /// </summary>
    Disabled,

    /// <summary>
    /// Finished runs deliver their run-level outcome.
    /// </summary>
    PerCompletedRun,

    /// <summary>Temporal mode only: each completed cycle is separately classified.</summary>
    PerCompletedCycle,

    /// <summary>
    /// A successful run records one configured quantity; failed, refused,
    /// and unfinished runs record none. No cycle classification is needed.
    /// </summary>
    FixedQuantityPerCompletion,
}
