/*
 * Stores trigger definitions by Guid, with a full-list read and a single-trigger GetAsync; saving
 * passes the whole definition, while deletion needs only its id.
 */
using Lab.Desktop.Domain.Features.Logic.Definitions;

namespace Lab.Desktop.Domain.Repository
{
    public interface ITriggerRepository
    {
        Task<IReadOnlyList<TriggerDefinition>> GetAllAsync(CancellationToken cancellationToken = default);

        Task<TriggerDefinition> GetAsync(Guid id, CancellationToken cancellationToken = default);

        Task SaveAsync(TriggerDefinition trigger, CancellationToken cancellationToken = default);

        Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
    }
}
