/*
 * Manages local users and roles side by side, with separate save and delete calls for each, both
 * deleted by Guid id.
 */
using Lab.Desktop.Domain.Features.LocalUsers;

namespace Lab.Desktop.Domain.Repository
{
    public interface ILocalUserRepository
    {
        Task<IReadOnlyList<LocalUser>> GetUsersAsync(CancellationToken cancellationToken = default);

        Task<IReadOnlyList<LocalRole>> GetRolesAsync(CancellationToken cancellationToken = default);

        Task SaveUserAsync(LocalUser user, CancellationToken cancellationToken = default);

        Task DeleteUserAsync(Guid id, CancellationToken cancellationToken = default);

        Task SaveRoleAsync(LocalRole role, CancellationToken cancellationToken = default);

        Task DeleteRoleAsync(Guid id, CancellationToken cancellationToken = default);

        /// <summary>
        /// Takes no arguments, so the seed content comes from the implementation, not from the
        /// caller.
        /// </summary>
        Task EnsureSeedAsync(CancellationToken cancellationToken = default);
    }
}
