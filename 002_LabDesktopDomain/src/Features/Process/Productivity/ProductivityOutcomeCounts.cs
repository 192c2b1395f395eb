/*
 * Immutable tally of run outcomes by category, with a shared all-zero instance.
 */
namespace Lab.Desktop.Domain.Features.Process.Productivity;

public sealed record ProductivityOutcomeCounts(
    long Finalized,
    long Ok,
    long Nok,
    long Indeterminate,
    long Unclassified,
    long Aborted,
    long Failed)
{
    public static ProductivityOutcomeCounts Empty { get; } = new(0, 0, 0, 0, 0, 0, 0);

    /// <summary>
    /// Only Finalized, Aborted and Failed are checked; Ok, Nok, Indeterminate and Unclassified are
    /// not.
    /// </summary>
    public bool HasRecords => Finalized > 0 || Aborted > 0 || Failed > 0;
}
