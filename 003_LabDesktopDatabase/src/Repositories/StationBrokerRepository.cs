/*
 * Persists the broker settings as one row keyed by StationBroker.SingletonId. GetAsync returns an
 * untracked copy, or an unsaved new StationBroker when no row exists. SaveAsync inserts a detached
 * copy of the caller's object when no row exists, and otherwise overwrites five fields on the
 * tracked row.
 */
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Repository;
using Microsoft.EntityFrameworkCore;

namespace Lab.Desktop.Database.Repositories;

internal sealed class StationBrokerRepository : IStationBrokerRepository
{
    private readonly ConfigDbContext _context;

    public StationBrokerRepository(ConfigDbContext context)
    {
        _context = context;
    }

    public async Task<StationBroker> GetAsync(CancellationToken cancellationToken = default)
    {
        StationBroker? broker = await _context.StationBrokers
            .AsNoTracking()
            .FirstOrDefaultAsync(broker => broker.Id == StationBroker.SingletonId, cancellationToken);
        // A missing row gives a default object rather than null, so callers need no null check.
        return broker ?? new StationBroker();
    }

    public async Task SaveAsync(StationBroker broker, CancellationToken cancellationToken = default)
    {
        // A null broker fails here, before any query runs.
        ArgumentNullException.ThrowIfNull(broker);

        StationBroker? existing = await _context.StationBrokers
            .FirstOrDefaultAsync(row => row.Id == StationBroker.SingletonId, cancellationToken);
        if (existing == null)
        {
            // The type is stored as a singleton row, so normalise the Id
            // before the insert.
            StationBroker row = broker.CreateDetachedCopy();
            row.Id = StationBroker.SingletonId;
            await _context.StationBrokers.AddAsync(row, cancellationToken);
        }
        else
        {
            // Adopt the caller's values onto the tracked row.
            existing.Enabled = broker.Enabled;
            existing.Port = broker.Port;
            existing.AuthMode = broker.AuthMode;
            existing.Username = broker.Username;
            existing.Password = broker.Password;
        }

        await _context.SaveChangesAsync(cancellationToken);
    }
}
