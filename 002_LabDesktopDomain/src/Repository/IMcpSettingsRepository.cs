using Lab.Desktop.Domain.Features.Settings;

namespace Lab.Desktop.Domain.Repository
{
    public interface IMcpSettingsRepository
    {
        /// <summary>
        /// Returns the single stored settings record; SaveAsync replaces it and leaves the api-key
        /// field as stored.
        /// </summary>
        Task<McpSettings> GetAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Persists the singleton. The caller is the server configuration surface; the
        /// api-key FIELD is never written from there.
        /// </summary>
        Task SaveAsync(McpSettings settings, CancellationToken cancellationToken = default);
    }
}
