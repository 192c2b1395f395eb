namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// The five operator controls presented together for active-run behavior.
/// </summary>
public enum ProcessRunCommand
{
    /// <summary>
    /// These commands show together in the run command card.
    /// </summary>
    Start,
    Hold,
    Resume,
    Stop,
    Abort,
}
