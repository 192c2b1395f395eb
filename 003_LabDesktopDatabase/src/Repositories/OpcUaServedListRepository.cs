/*
 * Persists the OPC UA served entries as standalone rows keyed by Id. Reads come back untracked.
 * SaveAsync inserts a new instance built from the caller's entry, or copies its state onto the
 * matching tracked row, so the passed object never becomes tracked. DeleteAsync returns whether
 * anything was removed.
 */
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Repository;
using Microsoft.EntityFrameworkCore;

namespace Lab.Desktop.Database.Repositories
{
    internal sealed class OpcUaServedListRepository : IOpcUaServedListRepository
    {
        private readonly ConfigDbContext _context;

        public OpcUaServedListRepository(ConfigDbContext context)
        {
            _context = context;
        }

        public async Task<IReadOnlyList<OpcUaServedEntry>> GetAllAsync(CancellationToken cancellationToken = default)
        {
            return await _context.OpcUaServedEntries
                .AsNoTracking()
                .ToListAsync(cancellationToken);
        }

        public async Task SaveAsync(OpcUaServedEntry entry, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(entry);

            // The row is tracked, so CopyStateFrom changes become the update that SaveChangesAsync
            // writes. With no match, the entry is inserted as a new row under its own Id.
            OpcUaServedEntry? row = await _context.OpcUaServedEntries.FirstOrDefaultAsync(row => row.Id == entry.Id, cancellationToken);
            if (row is null)
            {
                await _context.OpcUaServedEntries.AddAsync(new OpcUaServedEntry(entry), cancellationToken);
            }
            else
            {
                row.CopyStateFrom(entry);
            }

            await _context.SaveChangesAsync(cancellationToken);
        }

        public async Task<bool> DeleteAsync(Guid entryId, CancellationToken cancellationToken = default)
        {
            // An unknown id leaves the database untouched and returns false. Otherwise the removal
            // is committed before true is returned.
            OpcUaServedEntry? row = await _context.OpcUaServedEntries.FirstOrDefaultAsync(row => row.Id == entryId, cancellationToken);
            if (row is null)
            {
                return false;
            }

            _context.OpcUaServedEntries.Remove(row);
            await _context.SaveChangesAsync(cancellationToken);
            return true;
        }
    }
}
