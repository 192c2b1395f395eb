namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// Why a run ended in a deliberate termination outside the manual and
/// automation stop paths.
/// </summary>
public enum RunTerminationReason
{
    /// <summary>
    /// None is used when the run ended through the manual or automation stop paths.
    /// </summary>
    None,

    /// <summary>
    /// The Stop channel tripped the run.
    /// </summary>
    StopInterlock,
}
