namespace Lab.Desktop.Application.Shell;

/// <summary>
/// Tells an asynchronous caller whether its answer may still be shown.
///
/// A refresh can be superseded before it returns: showing its result then would show a stale
/// answer. The caller takes a ticket first and checks it after awaiting.
/// </summary>
public sealed class LatestOnly
{
    /// <summary>
    /// Tickets start at 1, so a ticket of 0 is never newest.
    /// </summary>
    private long _newest;

    /// <summary>Issues a ticket that supersedes every earlier one.</summary>
    public long Ask() => Interlocked.Increment(ref _newest);

    /// <summary>
    /// Only an exact match counts: asking again invalidates every ticket issued before.
    /// </summary>
    public bool IsNewest(long ticket) => Interlocked.Read(ref _newest) == ticket;
}
