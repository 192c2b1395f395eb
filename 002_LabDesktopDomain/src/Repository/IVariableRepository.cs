/*
 * Keeps VariableDefinition records, handled by Guid through list, get, save and delete, next to a
 * separate retained-value store. That store maps each variable's Guid to a string, so every
 * retained value is held as text whatever the variable's type.
 */
using Lab.Desktop.Domain.Features.Logic.Definitions;

namespace Lab.Desktop.Domain.Repository
{
    public interface IVariableRepository
    {
        Task<IReadOnlyList<VariableDefinition>> GetAllAsync(CancellationToken cancellationToken = default);

        Task<VariableDefinition> GetAsync(Guid id, CancellationToken cancellationToken = default);

        Task SaveAsync(VariableDefinition variable, CancellationToken cancellationToken = default);

        Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);

        /// <summary>
        /// The retained-variable store: every stored value, keyed by the variable's id.
        /// </summary>
        Task<IReadOnlyDictionary<Guid, string>> GetRetainedAsync(CancellationToken cancellationToken = default);

        /// <summary>Insert-or-replace the stored values.</summary>
        Task UpsertRetainedAsync(IReadOnlyList<RetainedVariableValue> values, CancellationToken cancellationToken = default);
    }
}
