/*
 * Stores action definitions in the shared configuration context. Reads return untracked copies,
 * SaveAsync inserts or updates by Id, and DeleteAsync removes by Id and ignores Ids that are not
 * stored.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Repository;
using Microsoft.EntityFrameworkCore;

namespace Lab.Desktop.Database.Repositories;

/// <inheritdoc cref="IActionRepository" />
internal sealed class ActionRepository : IActionRepository
{
    private readonly ConfigDbContext _context;

    public ActionRepository(ConfigDbContext context) => _context = context;

    /// <inheritdoc />
    public async Task<IReadOnlyList<ActionDefinition>> GetAllAsync(CancellationToken cancellationToken = default)
        => await _context.Actions.AsNoTracking().ToListAsync(cancellationToken);

    /// <inheritdoc />
    public async Task<ActionDefinition?> GetAsync(Guid id, CancellationToken cancellationToken = default)
        => await _context.Actions.AsNoTracking().FirstOrDefaultAsync(a => a.Id == id, cancellationToken);

    /// <inheritdoc />
    public async Task SaveAsync(ActionDefinition action, CancellationToken cancellationToken = default)
    {
        // The lookup uses tracking, so the entity it finds is the one the context writes back, and
        // SaveChangesAsync detects the changes copied onto it.
        var tracked = await _context.Actions.FirstOrDefaultAsync(a => a.Id == action.Id, cancellationToken);
        if (tracked is null)
        {
            await _context.Actions.AddAsync(action, cancellationToken);
        }
        else
        {
            // Copying onto the tracked instance avoids attaching the caller's object, which EF
            // Core would reject as a second instance with the same key. For example, saving an
            // action with a new Id inserts it, and saving it again updates that row.
            tracked.CopyStateFrom(action);
        }
        await _context.SaveChangesAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var target = await _context.Actions.FirstOrDefaultAsync(a => a.Id == id, cancellationToken);
        if (target is null) return;
        _context.Actions.Remove(target);
        await _context.SaveChangesAsync(cancellationToken);
    }
}
