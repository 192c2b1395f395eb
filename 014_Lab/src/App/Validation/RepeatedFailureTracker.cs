namespace App.Validation;

/// <summary>
/// A retrying operation that fails the same way on every attempt raises an
/// event on every attempt — an unattended laboratory feed writing the same
/// addressing fault to the journal once per second, where each line tells an
/// operator nothing the one before did not.
/// </summary>
/// <remarks>
/// <para>
/// Only identical failures are collapsed: the operation and its flattened
/// cause (<see cref="RepeatedFailureNotice.Cause"/>) together identify a
/// repeat. An operation that starts failing differently is reported at once,
/// so a change of cause is never swallowed, and a failure with a new cause
/// opens its own summary window.
/// </para>
/// <para>
/// Recovery is reported once, in the terminal line, together with how many
/// attempts the problem absorbed — silence alone would mean "it stopped", which
/// is exactly the guess this type exists to end.
/// </para>
/// </remarks>
internal sealed class RepeatedFailureTracker
{
// Longest cause text that is kept; anything beyond it is cut off.
internal const int MaxCauseLength = 512;

/// <summary>
/// Five minutes unless the constructor is given another positive interval; zero or negative is
/// refused there.
/// </summary>
private static readonly TimeSpan DefaultSummaryInterval = TimeSpan.FromMinutes(5);

private readonly TimeProvider _timeProvider;
private readonly TimeSpan _summaryInterval;

// A sequence rather than a wall-clock timestamp decides which repeat surfaced
// "Last error" in a recovery. Two successive reads of the same wall-clock
// instant can compare equal on a coarse clock, which would hand that pick to
// dictionary order.
private long _observationSequence;
/// <summary>
/// Guards both the window dictionaries and the sequence counter, so Observe, Recover and
/// ForgetDevice never see a half-updated window.
/// </summary>
private readonly object _gate = new();
/// <summary>
/// Keyed first by operation, then by flattened cause, so one operation can hold several independent
/// windows at once.
/// </summary>
private readonly Dictionary<RepeatedFailureOperation, Dictionary<string, OperationState>> _windows = [];

public RepeatedFailureTracker(TimeProvider? timeProvider = null, TimeSpan? summaryInterval = null)
{
    _timeProvider = timeProvider ?? TimeProvider.System;
    _summaryInterval = summaryInterval ?? DefaultSummaryInterval;

    if (_summaryInterval <= TimeSpan.Zero)
    {
        throw new ArgumentOutOfRangeException(nameof(summaryInterval), "The repetition summary interval must be positive.");
    }
}

/// <summary>
/// Decides a failure's fate.
/// </summary>
/// <returns>
/// <c>[failure]</c> the first occurrence, reported in full; a summary every
/// <see cref="DefaultSummaryInterval"/> while it persists; an empty sequence for
/// the repeats in between.
/// </returns>
public IReadOnlyList<RepeatedFailureNotice> Observe(RepeatedFailureOperation operation, string cause)
{
    ArgumentException.ThrowIfNullOrWhiteSpace(operation.Component);
    ArgumentException.ThrowIfNullOrWhiteSpace(operation.Operation);

    var flattenedCause = FlattenCause(cause);
    var now = _timeProvider.GetUtcNow();

    lock (_gate)
    {
        // Taken inside the lock so that two concurrent observations never get the same sequence
        // number.
        var observationSequence = ++_observationSequence;

        if (!_windows.TryGetValue(operation, out var causes))
        {
            causes = [];
            _windows.Add(operation, causes);
        }

        // A cause not seen before for this operation is reported in full at once, even when
        // another cause of the same operation is still being suppressed.
        if (!causes.TryGetValue(flattenedCause, out var window))
        {
            causes.Add(flattenedCause, new OperationState(now, observationSequence));
            return [RepeatedFailureNotice.CreateStarted(flattenedCause, now)];
        }

        // Counted before the interval check, so a repeat that triggers a summary is included in
        // that summary's counts.
        window.TotalFailures++;
        window.SuppressedSinceSummary++;
        window.LastObservedSequence = observationSequence;

        // The interval runs from the last summary, or from the first occurrence when none has been
        // sent. With five minutes, a failure each second first yields a summary about 300 repeats
        // in, then one every five minutes.
        if (now - window.LastSummaryUtc < _summaryInterval)
        {
            return [];
        }

        var summary = RepeatedFailureNotice.CreateSummary(
            flattenedCause,
            window.FirstObservedUtc,
            now,
            window.SuppressedSinceSummary,
            window.TotalFailures);

        // Only the suppressed count restarts; TotalFailures keeps growing for the whole life of
        // the window.
        window.SuppressedSinceSummary = 0;
        window.LastSummaryUtc = now;
        return [summary];
    }
}

/// <summary>
/// Reports the operation as working again, or returns <c>null</c> when nothing
/// about it had failed.
/// </summary>
/// <remarks>
/// Clears every cause's window, not only the one the success repeats, so a
/// different cause failing afterwards starts a fresh window rather than
/// summarizing a problem the operation no longer has.
/// </remarks>
public RepeatedFailureNotice? Recover(RepeatedFailureOperation operation)
{
    lock (_gate)
    {
        // A successful operation that never failed yields null, so callers log nothing for
        // ordinary successes.
        if (_windows.Count == 0 || !_windows.Remove(operation, out var causes))
        {
            return null;
        }

        var now = _timeProvider.GetUtcNow();
        var firstObservedUtc = DateTimeOffset.MaxValue;
        var suppressedCount = 0;
        var totalFailures = 0;

        // The per-cause timestamps are wall-clock and coarse, so comparing
        // them would hand the recovery's "Last error" to whichever cause
        // dictionary enumeration happens to visit last.
        var mostRecentCause = string.Empty;
        // The highest sequence always wins, and every window holds a sequence of at least 1, so
        // mostRecentCause is always replaced by a real cause.
        var mostRecentSequence = long.MinValue;

        foreach (var (cause, window) in causes)
        {
            // The earliest first occurrence across all causes becomes the recovery's start, so
            // Duration covers the whole outage.
            firstObservedUtc = window.FirstObservedUtc < firstObservedUtc ? window.FirstObservedUtc : firstObservedUtc;
            suppressedCount += window.SuppressedSinceSummary;
            totalFailures += window.TotalFailures;

            if (window.LastObservedSequence > mostRecentSequence)
            {
                mostRecentSequence = window.LastObservedSequence;
                mostRecentCause = cause;
            }
        }

        return RepeatedFailureNotice.CreateRecovered(mostRecentCause, firstObservedUtc, now, suppressedCount, totalFailures);
    }
}

/// <summary>
/// Drops every tracked operation that belonged to a device the operator has
/// removed, so the next contact with it is reported rather than suppressed as a
/// repeat.
/// </summary>
public void ForgetDevice(string deviceKey)
{
    // A blank key matches nothing worth removing, so it is ignored instead of throwing.
    if (string.IsNullOrWhiteSpace(deviceKey))
    {
        return;
    }

    lock (_gate)
    {
        // There may be more than one: a device answers with a transport fault
        // and an addressing fault, and each operation gets its own entry.
        foreach (var key in _windows.Keys.Where(key => string.Equals(key.Device, deviceKey, StringComparison.Ordinal)).ToArray())
        {
            _windows.Remove(key);
        }
    }
}

// Collapses all whitespace to single spaces so that causes differing only in
// layout count as the same cause.
private static string FlattenCause(string cause)
{
    if (string.IsNullOrWhiteSpace(cause))
    {
        return "Unspecified communication failure";
    }

    // A null separator splits on any whitespace, so tabs and line breaks also collapse to single
    // spaces.
    var flattened = string.Join(' ', cause.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    // Truncated after flattening, so two long causes that share their first 512 characters count
    // as the same cause.
    return flattened.Length > MaxCauseLength ? flattened.Substring(0, MaxCauseLength) : flattened;
}

private sealed class OperationState
{
    public OperationState(DateTimeOffset firstObservedUtc, long observationSequence)
    {
        FirstObservedUtc = firstObservedUtc;
        LastObservedSequence = observationSequence;
        // Starting LastSummaryUtc at the first occurrence makes the first summary wait one full
        // interval after the initial report.
        LastSummaryUtc = firstObservedUtc;
        TotalFailures = 1;
    }

    public DateTimeOffset FirstObservedUtc { get; }

    public long LastObservedSequence { get; set; }

    public DateTimeOffset LastSummaryUtc { get; set; }

    /// <summary>
    /// Zero at first because the first occurrence is reported, not suppressed.
    /// </summary>
    public int SuppressedSinceSummary { get; set; }

    public int TotalFailures { get; set; }
}
}
