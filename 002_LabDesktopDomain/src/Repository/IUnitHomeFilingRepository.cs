/*
 * Stores unit home filings by Guid, with a full-list read and a single-filing GetAsync; saving
 * passes the whole filing, while deletion needs only its id.
 */
using Lab.Desktop.Domain.Features.Dashboard.Definitions;

namespace Lab.Desktop.Domain.Repository
{
    public interface IUnitHomeFilingRepository
    {
        Task<IReadOnlyList<UnitHomeFiling>> GetAllAsync(CancellationToken cancellationToken = default);

        Task<UnitHomeFiling> GetAsync(Guid id, CancellationToken cancellationToken = default);

        Task SaveAsync(UnitHomeFiling filing, CancellationToken cancellationToken = default);

        Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
    }
}
