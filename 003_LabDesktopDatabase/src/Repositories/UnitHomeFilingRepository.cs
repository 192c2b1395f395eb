/*
 * Uses the same upsert pattern for unit home filings keyed by a Guid Id. GetAllAsync returns every
 * filing untracked and unordered, and GetAsync returns null when the Id is unknown. SaveAsync
 * looks up a tracked row by Id, inserts the caller's object when none exists, and otherwise has
 * the existing row CopyStateFrom the argument. DeleteAsync removes by Id and does nothing for an
 * unknown Id.
 */
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Repository;
using Microsoft.EntityFrameworkCore;

namespace Lab.Desktop.Database.Repositories;

internal sealed class UnitHomeFilingRepository : IUnitHomeFilingRepository
{
    private readonly ConfigDbContext _context;

    public UnitHomeFilingRepository(ConfigDbContext context)
    {
        _context = context;
    }

    public async Task<IReadOnlyList<UnitHomeFiling>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        return await _context.UnitHomeFilings.AsNoTracking().ToListAsync(cancellationToken);
    }

    public async Task<UnitHomeFiling?> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // AsNoTracking keeps the returned filing detached, so changing it has no effect until it
        // is passed back to SaveAsync.
        return await _context.UnitHomeFilings.AsNoTracking()
            .FirstOrDefaultAsync(filing => filing.Id == id, cancellationToken);
    }

    public async Task SaveAsync(UnitHomeFiling filing, CancellationToken cancellationToken = default)
    {
        UnitHomeFiling? existing = await _context.UnitHomeFilings
            .FirstOrDefaultAsync(candidate => candidate.Id == filing.Id, cancellationToken);
        if (existing == null)
        {
            await _context.UnitHomeFilings.AddAsync(filing, cancellationToken);
            await _context.SaveChangesAsync(cancellationToken);
            return;
        }

        // Updating the tracked instance instead of attaching filing avoids a second tracked object
        // with the same Id, which EF would reject.
        existing.CopyStateFrom(filing);
        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        UnitHomeFiling? filing = await _context.UnitHomeFilings
            .FirstOrDefaultAsync(filing => filing.Id == id, cancellationToken);
        if (filing == null)
        {
            return;
        }

        _context.UnitHomeFilings.Remove(filing);
        await _context.SaveChangesAsync(cancellationToken);
    }
}
