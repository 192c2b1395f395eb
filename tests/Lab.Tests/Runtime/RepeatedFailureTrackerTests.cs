/*
 * Drives RepeatedFailureTracker with a hand-stepped clock and a five-minute window. The first
 * failure starts a report, and a repeat within the window is silent. A new cause for the same
 * operation starts its own report at once. A repeat once the window has passed gives a summary
 * with counts, and Recover gives the totals once and null after that.
 */
using App.Validation;

namespace Lab.Tests.Runtime;

public class RepeatedFailureTrackerTests
{
    /// <summary>
    /// Only the current time is overridden; the test advances Now by hand between observations.
    /// </summary>
    private sealed class StepClock(DateTimeOffset start) : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = start;

        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>
    /// The one operation every observation in the test refers to.
    /// </summary>
    private static readonly RepeatedFailureOperation Read = new("Modbus", "Pump", "Flow", "Read");

    [Fact]
    public void ARepeatedFailureIsReportedStartedThenSummarizedThenRecoveredWithItsCounts()
    {
        var clock = new StepClock(new DateTimeOffset(2026, 1, 1, 8, 0, 0, TimeSpan.Zero));
        var tracker = new RepeatedFailureTracker(clock, TimeSpan.FromMinutes(5));

        // The extra space and the newline still count as the same cause: the next "Timeout on unit
        // 1" is silent, and the recovered cause is the single-spaced form.
        Assert.Equal(RecoveryOutcome.Started, Assert.Single(tracker.Observe(Read, "Timeout  on\nunit 1")).Kind);
        clock.Now += TimeSpan.FromMinutes(1);
        Assert.Empty(tracker.Observe(Read, "Timeout on unit 1"));
        // Another cause of the same operation is reported at once.
        Assert.Equal(RecoveryOutcome.Started, Assert.Single(tracker.Observe(Read, "Illegal address")).Kind);

        clock.Now += TimeSpan.FromMinutes(4);
        // At minute 5 the window has passed, so the repeat yields a summary; the assertion pins
        // its counts to 2 suppressed and 3 total.
        var summary = Assert.Single(tracker.Observe(Read, "Timeout on unit 1"));
        Assert.Equal((RecoveryOutcome.Summary, 2, 3), (summary.Kind, summary.SuppressedCount, summary.TotalFailures));

        var recovered = tracker.Recover(Read)!;
        // Four failures were observed in all, and the five minutes run from the first at 08:00 to
        // the clock's 08:05.
        Assert.Equal((RecoveryOutcome.Recovered, 4, TimeSpan.FromMinutes(5)), (recovered.Kind, recovered.TotalFailures, recovered.Duration));
        Assert.Equal("Timeout on unit 1", recovered.Cause);
        // Once recovered there is nothing failing, so a second call gives null.
        Assert.Null(tracker.Recover(Read));
    }
}
