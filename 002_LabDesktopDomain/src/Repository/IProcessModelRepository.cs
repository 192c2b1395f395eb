/*
 * Stores process models by Guid, with both a full-list read and a single-model GetAsync; saving
 * passes the whole ProcessModel, while deletion needs only its id.
 */
using Lab.Desktop.Domain.Features.Process.Definitions;

namespace Lab.Desktop.Domain.Repository
{
    public interface IProcessModelRepository
    {
        Task<IReadOnlyList<ProcessModel>> GetAllAsync(CancellationToken cancellationToken = default);

        Task<ProcessModel> GetAsync(Guid id, CancellationToken cancellationToken = default);

        Task SaveAsync(ProcessModel model, CancellationToken cancellationToken = default);

        Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
    }
}
