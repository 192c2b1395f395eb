using Lab.Desktop.Domain.Features.Process.History;

namespace Lab.Desktop.Domain.Repository
{
    /// <summary>
    /// The persistence port of the completion-time productivity projection: the
    /// rebuildable, query-shaped twin of the declared run ledger, in the RUN-INDEX
    /// store (never the declared product-history file). Builders stage and replace
    /// immutable batches; a completed cycle upserts its record. Used ONLY by the
    /// trend-graph query plane: no throughput surface reads this store.
    /// </summary>
    public interface IProductivityProjectionRepository
    {
        /// <summary>
        /// Inserts or replaces one projection row with the live record's facts
        /// (keyed by the run session; an updated-and-redone cycle re-lands here).
        /// </summary>
        Task UpsertAsync(RunProductivityRecord record, CancellationToken cancellationToken = default);

        /// <summary>
        /// Settles one session's projection from the authoritative micro-database
        /// snapshot: the session's rows are REPLACED by the snapshot truth (an
        /// empty snapshot removes them), and rows whose session no longer indexes
        /// are swept (compaction/discard). A failed settlement leaves the prior
        /// rows in place; the next rebuild replaces them.
        /// </summary>
        Task ReconcileSessionAsync(
            Guid indexSessionId,
            IReadOnlyCollection<RunProductivityRecord> records,
            CancellationToken cancellationToken = default);

        /// <summary>Reading rows of one unit's declared site, completed inside the window, oldest first.</summary>
        Task<IReadOnlyList<ProductivityProjectionRow>> QueryAsync(
            Guid unitId,
            DateTimeOffset completedFromInclusive,
            DateTimeOffset completedBeforeExclusive,
            CancellationToken cancellationToken = default);
    }
}
