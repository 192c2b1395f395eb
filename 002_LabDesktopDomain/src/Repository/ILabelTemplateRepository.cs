/*
 * Keeps label templates as a whole list; there is no single-item lookup, so callers find one by
 * filtering GetAllAsync, and deletion needs only the Guid.
 */
using Lab.Desktop.Domain.Features.Process.Definitions;

namespace Lab.Desktop.Domain.Repository
{
    public interface ILabelTemplateRepository
    {
        Task<IReadOnlyList<LabelTemplate>> GetAllAsync(CancellationToken cancellationToken = default);

        Task SaveAsync(LabelTemplate template, CancellationToken cancellationToken = default);

        Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
    }
}
