/*
 * Loads and saves one DeveloperContactSettings value as a whole; GetAsync takes no key, so there
 * is only the one settings value.
 */
using Lab.Desktop.Domain.Features.Settings;

namespace Lab.Desktop.Domain.Repository
{
    public interface IDeveloperContactSettingsRepository
    {
        Task<DeveloperContactSettings> GetAsync(CancellationToken cancellationToken = default);

        Task SaveAsync(DeveloperContactSettings settings, CancellationToken cancellationToken = default);
    }
}
