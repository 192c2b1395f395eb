/*
 * Stores one stop-interlock latch per Unit, keyed by UnitId rather than by a separate Id.
 * GetAllAsync returns every latch sorted by UnitId, untracked. UpsertAsync rejects a null latch or
 * an empty UnitId, inserts the caller's instance when no row has that UnitId, and otherwise
 * updates the tracked row's two timestamps. DeleteAsync removes by UnitId and ignores unknown
 * units.
 */
using Lab.Desktop.Domain.Features.Process.Interlocks;
using Lab.Desktop.Domain.Repository;
using Microsoft.EntityFrameworkCore;

namespace Lab.Desktop.Database.Repositories;

internal sealed class StopInterlockLatchRepository : IStopInterlockLatchRepository
{
    private readonly ConfigDbContext _context;

    public StopInterlockLatchRepository(ConfigDbContext context)
    {
        _context = context;
    }

    public async Task<IReadOnlyList<StopInterlockLatch>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        return await _context.StopInterlockLatches.AsNoTracking().OrderBy(latch => latch.UnitId).ToListAsync(cancellationToken);
    }

    public async Task UpsertAsync(StopInterlockLatch latch, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(latch);

        // The Unit is the row's identity here.
        if (latch.UnitId == Guid.Empty)
        {
            throw new InvalidOperationException("A stop-interlock latch needs a Unit identity.");
        }

        StopInterlockLatch? existing = await _context.StopInterlockLatches
            .FirstOrDefaultAsync(candidate => candidate.UnitId == latch.UnitId, cancellationToken);
        if (existing == null)
        {
            // The caller's own instance is added, so after the save the context tracks that
            // object.
            await _context.StopInterlockLatches.AddAsync(latch, cancellationToken);
        }
        else
        {
            // On update only TrippedAt and UpdatedAt are taken from latch, and every other column
            // of the existing row is kept.
            existing.TrippedAt = latch.TrippedAt;
            existing.UpdatedAt = latch.UpdatedAt;
        }

        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteAsync(Guid unitId, CancellationToken cancellationToken = default)
    {
        StopInterlockLatch? latch = await _context.StopInterlockLatches
            .FirstOrDefaultAsync(latch => latch.UnitId == unitId, cancellationToken);
        // A unit with no latch is a no-op rather than an error.
        if (latch == null)
        {
            return;
        }

        _context.StopInterlockLatches.Remove(latch);
        await _context.SaveChangesAsync(cancellationToken);
    }
}
