namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// The observed state of a unit's Stop interlock.
/// </summary>
public enum StopInterlockState
{
    /// <summary>
    /// AwaitingReset comes after a trip, and needs a rearm command.
    /// </summary>
    Unavailable,
    Normal,
    Tripped,
    AwaitingReset,
}
