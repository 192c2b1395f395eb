/*
 * Loads and saves the single LocalizationSettings value as a whole object; GetAsync takes no key
 * or id.
 */
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Features.Settings;

namespace Lab.Desktop.Domain.Repository
{
    public interface ILocalizationSettingsRepository
    {
        Task<LocalizationSettings> GetAsync(CancellationToken cancellationToken = default);

        Task SaveAsync(LocalizationSettings settings, CancellationToken cancellationToken = default);
    }
}
