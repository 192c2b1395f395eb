namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// The printing subsystem's own answer to "did the commands reach the
/// queue" — never a physical-print claim.
/// </summary>
public enum LabelPrintAttemptStatus
{
    /// <summary>
    /// SentToQueue only means the queue accepted the commands, not that the label printed.
    /// </summary>
    Sending,
    SentToQueue,
    Failed,
}
