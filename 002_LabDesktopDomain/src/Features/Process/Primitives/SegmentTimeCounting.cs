namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// What a segment's duration counts from: WaitUntilDelivered holds the
/// segment's start until its members settle; SendAndGoOn starts the
/// duration at the member's send.
/// </summary>
public enum SegmentTimeCounting
{
    /// <summary>
    /// WaitUntilDelivered delays the start until delivery settles.
    /// </summary>
    WaitUntilDelivered,
    SendAndGoOn,
}
