using Lab.Desktop.Domain.Features.Process.Interlocks;

namespace Lab.Desktop.Domain.Repository
{
    public interface IStopInterlockLatchRepository
    {
        Task<IReadOnlyList<StopInterlockLatch>> GetAllAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Keeps at most one latch per unit: an upsert for a unit that already has a latch replaces
        /// it.
        /// </summary>
        Task UpsertAsync(StopInterlockLatch latch, CancellationToken cancellationToken = default);

        /// <summary>Clears one unit's latch (the operator released it, or the source deasserted).</summary>
        Task DeleteAsync(Guid unitId, CancellationToken cancellationToken = default);
    }
}
