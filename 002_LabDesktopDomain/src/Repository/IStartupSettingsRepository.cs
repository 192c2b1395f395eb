/*
 * Loads and saves the single StartupSettings value as a whole object, with no key.
 */
using Lab.Desktop.Domain.Features.Settings;

namespace Lab.Desktop.Domain.Repository
{
    public interface IStartupSettingsRepository
    {
        Task<StartupSettings> GetAsync(CancellationToken cancellationToken = default);

        Task SaveAsync(StartupSettings settings, CancellationToken cancellationToken = default);
    }
}
