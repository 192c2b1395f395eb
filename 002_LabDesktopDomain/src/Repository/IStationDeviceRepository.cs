/*
 * Keeps station devices as a whole list, saved one device at a time and deleted by Guid, with no
 * single-device lookup.
 */
using Lab.Desktop.Domain.Features.StationDevices;

namespace Lab.Desktop.Domain.Repository
{
    public interface IStationDeviceRepository
    {
        Task<IReadOnlyList<StationDevice>> GetAllAsync(CancellationToken cancellationToken = default);

        Task SaveAsync(StationDevice device, CancellationToken cancellationToken = default);

        Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
    }
}
