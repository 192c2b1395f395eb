using Lab.Desktop.Domain.Features.Settings;

namespace Lab.Desktop.Domain.Repository
{
    /// <summary>
    /// Loads and saves the single WebAccessSettings value as a whole object, with no key.
    /// </summary>
    public interface IWebAccessSettingsRepository
    {
        Task<WebAccessSettings> GetAsync(CancellationToken cancellationToken = default);

        Task SaveAsync(WebAccessSettings settings, CancellationToken cancellationToken = default);
    }
}
