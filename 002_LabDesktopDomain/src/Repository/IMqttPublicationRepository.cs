/*
 * Keeps MQTT publish entries as a list, saved one at a time; removal is by entry id and returns a
 * bool result.
 */
using Lab.Desktop.Domain.Components.Communication.Entities;

namespace Lab.Desktop.Domain.Repository
{
    public interface IMqttPublicationRepository
    {
        Task<IReadOnlyList<MqttPublishEntry>> GetAllAsync(CancellationToken cancellationToken = default);

        Task SaveAsync(MqttPublishEntry entry, CancellationToken cancellationToken = default);

        Task<bool> DeleteAsync(Guid entryId, CancellationToken cancellationToken = default);
    }
}
