using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Process.Sessions;

/// <summary>
/// Raised when a run faults, naming which session and why.
/// </summary>
/// <remarks>
/// Carries a <see cref="RunFailureCause" /> rather than a message, so a subscriber
/// branches on the fact instead of on text.
/// </remarks>
public sealed class SessionFaultedEventArgs(
    Guid sessionId,
    RunFailureCause cause) : EventArgs
{
    /// <summary>
    /// Identifies which session faulted, letting one subscriber serve several sessions.
    /// </summary>
    public Guid SessionId { get; } = sessionId;

    /// <summary>Why the run faulted.</summary>
    public RunFailureCause Cause { get; } = cause;
}
