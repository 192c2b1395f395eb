using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Repository
{
    /// <summary>
    /// The maintenance surface of the filing-cabinet (discovery) floor: a scoped, read-only rebuild
    /// of the run index from the filed sealed run files, and the metadata-gap back-fill that lets a
    /// lens see historic unit-/model-named runs. The hydration of the index is on the app service.
    /// </summary>
    public interface IHistoryIndexMaintenance
    {
        /// <summary>
        /// Re-inventories the scoped sealed run files and rewrites their index rows. Read-only against
        /// the run files; runs missing from disk are dropped.
        /// </summary>
        Task<HistoryIndexRescanResult> RescanAsync(CancellationToken cancellationToken = default);

        /// <summary>The indexed runs whose unit/model is still unknown.</summary>
        Task<IReadOnlyList<Guid>> GetRunsAwaitingMetadataAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Discovers a SEALED run's unit/model from its own file, names the run after it, refreshes
        /// the rebuildable row, and drives the file's fill to a deterministic outcome.
        /// </summary>
        Task<RunMetadataIndexOutcome> FillMetadataAsync(Guid sessionId, CancellationToken cancellationToken = default);
    }
}
