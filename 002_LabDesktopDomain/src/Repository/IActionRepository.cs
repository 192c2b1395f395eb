using Lab.Desktop.Domain.Features.Logic.Definitions;

namespace Lab.Desktop.Domain.Repository;

/// <summary>
/// The action collection's persistence contract. Revision-matched mutation is
/// the application service's responsibility.
/// </summary>
public interface IActionRepository
{
    /// <summary>
    /// Revision checks happen in the service before save or delete.
    /// </summary>
    Task<IReadOnlyList<ActionDefinition>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<ActionDefinition?> GetAsync(Guid id, CancellationToken cancellationToken = default);
    Task SaveAsync(ActionDefinition action, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
