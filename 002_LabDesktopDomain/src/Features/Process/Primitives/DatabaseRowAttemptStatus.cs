namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// The destination's own answer for one attempted row, as durably recorded
/// before and after the transport call.
/// </summary>
public enum DatabaseRowAttemptStatus
{
    /// <summary>
    /// Sending is recorded before the transport call, so a row still Sending after a restart had no
    /// recorded answer.
    /// </summary>
    Sending,
    Written,
    Refused,
}
