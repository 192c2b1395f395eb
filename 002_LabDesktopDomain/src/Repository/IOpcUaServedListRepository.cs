using Lab.Desktop.Domain.Components.Communication.Entities;

namespace Lab.Desktop.Domain.Repository
{
    public interface IOpcUaServedListRepository
    {
        /// <summary>
        /// Returns every served entry; SaveAsync inserts or replaces by id, so saving an entry
        /// twice leaves only one.
        /// </summary>
        Task<IReadOnlyList<OpcUaServedEntry>> GetAllAsync(CancellationToken cancellationToken = default);

        /// <summary>Insert a new entry or replace an existing one with the same id.</summary>
        Task SaveAsync(OpcUaServedEntry entry, CancellationToken cancellationToken = default);

        /// <returns>True when an entry with <paramref name="entryId"/> existed and was removed.</returns>
        Task<bool> DeleteAsync(Guid entryId, CancellationToken cancellationToken = default);
    }
}
