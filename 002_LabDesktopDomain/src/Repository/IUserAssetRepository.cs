using Lab.Desktop.Domain.Features.UserAssets;

namespace Lab.Desktop.Domain.Repository
{
    /// <summary>
    /// Read/write access to a unit home's user-asset associations
    /// and the runtime's asset lookups for dataset resolution.
    /// </summary>
    public interface IUserAssetRepository
    {
        /// <summary>
        /// The async and synchronous reads return the same associations; the synchronous form
        /// serves callers that cannot await.
        /// </summary>
        Task<IReadOnlyList<UserAsset>> GetAllAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Every unit home's association (synchronous surface for the design-time checker).
        /// </summary>
        IReadOnlyList<UserAsset> GetAll();

        /// <summary>
        /// Async twin of Get; both look an asset up by its Guid id.
        /// </summary>
        Task<UserAsset> GetAsync(Guid id, CancellationToken cancellationToken = default);

        /// <summary>Resolution by the runtime.</summary>
        UserAsset Get(Guid id);

        /// <summary>
        /// Saves one association, addressed by its Guid id, as does DeleteAsync.
        /// </summary>
        Task SaveAsync(UserAsset asset, CancellationToken cancellationToken = default);

        Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
    }
}
