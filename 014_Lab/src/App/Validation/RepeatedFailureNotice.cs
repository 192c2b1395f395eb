namespace App.Validation;

/// <summary>
/// Where a failure fell: the operation whose repeated failures are tracked.
/// </summary>
/// <remarks>
/// Two failures of the same operation are repeats when their flattened
/// <c>Cause</c> text is identical.
/// </remarks>
internal readonly record struct RepeatedFailureOperation(string Component, string Device, string Tag, string Operation);

/// <summary>
/// What the operator is shown when a repeated failure is reported: the first
/// noticed occurrence in full, then periodic summaries with the count folded in,
/// then the recovery.
/// </summary>
/// <remarks>
/// The count is deliberately not part of <see cref="Cause"/>: compression groups
/// on cause identity, so a changing number inside the text would mint a new
/// message identity — and a fresh summary — on every interval.
/// </remarks>
internal sealed record RepeatedFailureNotice(
    RecoveryOutcome Kind,
    string Cause,
    DateTimeOffset FirstObservedUtc,
    DateTimeOffset ObservedUtc,
    int SuppressedCount,
    int TotalFailures)
{
    /// <summary>
    /// Zero for a Started notice, whose first and observed times are the same.
    /// </summary>
    public TimeSpan Duration => ObservedUtc - FirstObservedUtc;

    public string CauseSentence
    {
        get
        {
            var text = Cause.TrimEnd();
            // An empty cause stays empty instead of becoming a lone full stop; text already ending
            // in . ! or ? is left unchanged.
            return text.Length == 0 || text[^1] is '.' or '!' or '?' ? text : text + ".";
        }
    }

    /// <summary>
    /// Both timestamps are the same instant, and nothing is suppressed yet.
    /// </summary>
    public static RepeatedFailureNotice CreateStarted(string cause, DateTimeOffset now)
        => new(RecoveryOutcome.Started, cause, now, now, SuppressedCount: 0, TotalFailures: 1);

    public static RepeatedFailureNotice CreateSummary(string cause, DateTimeOffset first, DateTimeOffset now, int suppressed, int total)
        => new(RecoveryOutcome.Summary, cause, first, now, suppressed, total);

    public static RepeatedFailureNotice CreateRecovered(string cause, DateTimeOffset first, DateTimeOffset now, int suppressed, int total)
        => new(RecoveryOutcome.Recovered, cause, first, now, suppressed, total);
}
