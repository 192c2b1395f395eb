namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>Who requested a process start, fixed on the observed command.</summary>
public enum ProcessRunOrigin
{
    /// <summary>
    /// Fixed when the command is observed and not changed afterwards.
    /// </summary>
    Manual,
    Automation,
}
