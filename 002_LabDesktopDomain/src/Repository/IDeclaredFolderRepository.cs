using Lab.Desktop.Domain.Features.Configuration.Definitions;
using Lab.Desktop.Domain.Features.Configuration.Primitives;

namespace Lab.Desktop.Domain.Repository
{
    /// <summary>
    /// Persists declared-data folders. Every folder is written into all declared
    /// databases (configuration, alarm-history, product-history) at the same time.
    /// </summary>
    public interface IDeclaredFolderRepository
    {
        /// <summary>
        /// Returns folders from every area and scope; use GetAsync when only one area's folders are
        /// wanted.
        /// </summary>
        Task<IReadOnlyList<DeclaredFolder>> GetAllAsync(CancellationToken cancellationToken = default);

        Task<IReadOnlyList<DeclaredFolder>> GetAsync(
            DeclaredFolderArea area,
            string scope,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// The folder is written into every declared database together, so one save affects
        /// configuration, alarm history and product history.
        /// </summary>
        Task SaveAsync(DeclaredFolder folder, CancellationToken cancellationToken = default);

        Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
    }
}
