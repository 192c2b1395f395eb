/*
 * Loads and stores trigger definitions keyed by a Guid Id. Reads are untracked: GetAllAsync
 * returns all triggers with no ordering, and GetAsync returns null for an unknown Id. SaveAsync
 * upserts, inserting the caller's instance for a new Id and otherwise updating the stored row in
 * place through CopyStateFrom. DeleteAsync ignores unknown Ids.
 */
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Repository;
using Microsoft.EntityFrameworkCore;

namespace Lab.Desktop.Database.Repositories;

internal sealed class TriggerRepository : ITriggerRepository
{
    private readonly ConfigDbContext _context;

    public TriggerRepository(ConfigDbContext context)
    {
        _context = context;
    }

    public async Task<IReadOnlyList<TriggerDefinition>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        return await _context.Triggers.AsNoTracking().ToListAsync(cancellationToken);
    }

    public async Task<TriggerDefinition?> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return await _context.Triggers.AsNoTracking().FirstOrDefaultAsync(t => t.Id == id, cancellationToken);
    }

    public async Task SaveAsync(TriggerDefinition trigger, CancellationToken cancellationToken = default)
    {
        TriggerDefinition? existing = await _context.Triggers.FirstOrDefaultAsync(t => t.Id == trigger.Id, cancellationToken);
        if (existing == null)
        {
            // The caller's instance itself becomes the tracked entity.
            await _context.Triggers.AddAsync(trigger, cancellationToken);
            await _context.SaveChangesAsync(cancellationToken);
            return;
        }

        // Changes go onto the row loaded by the lookup, which EF tracks, so SaveChangesAsync
        // writes whatever CopyStateFrom altered.
        existing.CopyStateFrom(trigger);
        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        TriggerDefinition? entity = await _context.Triggers.FirstOrDefaultAsync(t => t.Id == id, cancellationToken);
        if (entity == null)
        {
            return;
        }

        _context.Triggers.Remove(entity);
        await _context.SaveChangesAsync(cancellationToken);
    }
}
