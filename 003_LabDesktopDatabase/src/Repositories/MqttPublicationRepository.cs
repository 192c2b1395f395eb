/*
 * Persists MQTT publish entries as independent rows keyed by Id. GetAllAsync returns untracked
 * entries. SaveAsync upserts by copying the given entry's state onto a tracked row or into a new
 * instance, so the caller's object is never attached. DeleteAsync reports whether a row was
 * removed.
 */
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Repository;
using Microsoft.EntityFrameworkCore;

namespace Lab.Desktop.Database.Repositories
{
    internal sealed class MqttPublicationRepository : IMqttPublicationRepository
    {
        private readonly ConfigDbContext _context;

        public MqttPublicationRepository(ConfigDbContext context)
        {
            _context = context;
        }

        public async Task<IReadOnlyList<MqttPublishEntry>> GetAllAsync(CancellationToken cancellationToken = default)
        {
            return await _context.MqttPublishEntries
                .AsNoTracking()
                .ToListAsync(cancellationToken);
        }

        public async Task SaveAsync(MqttPublishEntry entry, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(entry);

            // An unknown Id, including one the caller has just generated, is inserted. A known Id
            // is updated in place through CopyStateFrom, and then a single SaveChangesAsync
            // commits the change.
            MqttPublishEntry? row = await _context.MqttPublishEntries.FirstOrDefaultAsync(row => row.Id == entry.Id, cancellationToken);
            if (row is null)
            {
                await _context.MqttPublishEntries.AddAsync(new MqttPublishEntry(entry), cancellationToken);
            }
            else
            {
                row.CopyStateFrom(entry);
            }

            await _context.SaveChangesAsync(cancellationToken);
        }

        public async Task<bool> DeleteAsync(Guid entryId, CancellationToken cancellationToken = default)
        {
            // A missing id returns false and writes nothing to the database. True means the row
            // was removed and the change was saved.
            MqttPublishEntry? row = await _context.MqttPublishEntries.FirstOrDefaultAsync(row => row.Id == entryId, cancellationToken);
            if (row is null)
            {
                return false;
            }

            _context.MqttPublishEntries.Remove(row);
            await _context.SaveChangesAsync(cancellationToken);
            return true;
        }
    }
}
