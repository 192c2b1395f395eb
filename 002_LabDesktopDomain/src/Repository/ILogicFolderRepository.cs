/*
 * Keeps logic folders as a whole list, saved one folder at a time and deleted by Guid, with no
 * single-folder lookup.
 */
using Lab.Desktop.Domain.Features.Logic.Definitions;

namespace Lab.Desktop.Domain.Repository
{
    public interface ILogicFolderRepository
    {
        Task<IReadOnlyList<LogicFolder>> GetAllAsync(CancellationToken cancellationToken = default);

        Task SaveAsync(LogicFolder folder, CancellationToken cancellationToken = default);

        Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
    }
}
