using Lab.Desktop.Domain.Features.Settings;

namespace Lab.Desktop.Domain.Repository
{
    /// <summary>
    /// The persisted set of extension drivers added at the panels. Each row
    /// binds a protocol KIND to an in-process driver-library ASSEMBLY; the host loads and
    /// registers them at boot. The assembly bytes live in the data folder
    /// (drivers/{Kind}.dll), never in the database.
    /// </summary>
    public interface IStationDriverRepository
    {
        /// <summary>
        /// Returns the rows only; the matching assembly files under drivers/{Kind}.dll are loaded
        /// by the host at boot.
        /// </summary>
        Task<IReadOnlyList<StationDriver>> GetAllAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Binds a driver for a kind (replacing any earlier driver for it). Callers gate the
        /// kind's existence: the core drivers cannot be replaced this way.
        /// </summary>
        Task AddAsync(StationDriver driver, CancellationToken cancellationToken = default);

        /// <summary>Removes the driver for a kind. The deletion of the file bytes is the caller's.</summary>
        Task RemoveAsync(string kind, CancellationToken cancellationToken = default);
    }
}
