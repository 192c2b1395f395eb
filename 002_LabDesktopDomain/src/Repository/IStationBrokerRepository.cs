/*
 * Loads and saves the single StationBroker value as a whole object, with no key.
 */
using Lab.Desktop.Domain.Components.Communication.Entities;

namespace Lab.Desktop.Domain.Repository
{
    public interface IStationBrokerRepository
    {
        Task<StationBroker> GetAsync(CancellationToken cancellationToken = default);

        Task SaveAsync(StationBroker broker, CancellationToken cancellationToken = default);
    }
}
