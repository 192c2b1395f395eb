/*
 * Immutable record of productivity and yield percentages, typical elapsed time and outcome counts;
 * each figure may be null.
 */
namespace Lab.Desktop.Domain.Features.Process.Productivity;

public sealed record ProductivityMetricsSnapshot(
    double? ProductivityPercent,
    double? YieldPercent,
    TimeSpan? TypicalElapsed,
    ProductivityOutcomeCounts Outcomes)
{
    /// <summary>
    /// Shared instance with no figures and all counts zero.
    /// </summary>
    public static ProductivityMetricsSnapshot Empty { get; } = new(
        ProductivityPercent: null,
        YieldPercent: null,
        TypicalElapsed: null,
        Outcomes: ProductivityOutcomeCounts.Empty);
}
