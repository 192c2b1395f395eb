/*
 * Loads and saves the single StationBranding value as a whole object, with no key.
 */
using Lab.Desktop.Domain.Features.Settings;

namespace Lab.Desktop.Domain.Repository
{
    public interface IStationBrandingRepository
    {
        Task<StationBranding> GetAsync(CancellationToken cancellationToken = default);

        Task SaveAsync(StationBranding branding, CancellationToken cancellationToken = default);
    }
}
