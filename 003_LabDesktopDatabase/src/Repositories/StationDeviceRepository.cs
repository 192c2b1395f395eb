/*
 * Stores station devices keyed by a Guid Id. GetAllAsync returns all devices sorted by Name,
 * untracked. SaveAsync upserts by Id, inserting a detached copy when no row matches and otherwise
 * copying the caller's values onto the tracked row. DeleteAsync removes by Id and does nothing
 * when no row matches.
 */
using Lab.Desktop.Domain.Features.StationDevices;
using Lab.Desktop.Domain.Repository;
using Microsoft.EntityFrameworkCore;

namespace Lab.Desktop.Database.Repositories;

internal sealed class StationDeviceRepository : IStationDeviceRepository
{
    private readonly ConfigDbContext _context;

    public StationDeviceRepository(ConfigDbContext context)
    {
        _context = context;
    }

    public async Task<IReadOnlyList<StationDevice>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        return await _context.StationDevices.AsNoTracking().OrderBy(d => d.Name).ToListAsync(cancellationToken);
    }

    public async Task SaveAsync(StationDevice device, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(device);
        StationDevice? existing = await _context.StationDevices.FirstOrDefaultAsync(d => d.Id == device.Id, cancellationToken);
        if (existing == null)
        {
            await _context.StationDevices.AddAsync(device.CreateDetachedCopy(), cancellationToken);
        }
        else
        {
            // SetValues copies each property whose name matches an entity property from device
            // onto the tracked row, so saving unchanged values issues no update.
            _context.Entry(existing).CurrentValues.SetValues(device);
        }

        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        StationDevice? device = await _context.StationDevices.FirstOrDefaultAsync(d => d.Id == id, cancellationToken);
        // An unknown Id is a silent no-op, so deleting the same device twice does not throw.
        if (device == null)
        {
            return;
        }

        _context.StationDevices.Remove(device);
        await _context.SaveChangesAsync(cancellationToken);
    }
}
