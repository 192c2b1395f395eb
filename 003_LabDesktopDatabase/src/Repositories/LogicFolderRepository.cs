/*
 * Persists logic folders by Id. GetAllAsync returns detached rows in no set order, SaveAsync
 * inserts a new folder or passes the incoming one to CopyStateFrom on the tracked row, and
 * DeleteAsync removes a row when it exists.
 */
using Lab.Desktop.Database;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Repository;
using Microsoft.EntityFrameworkCore;

namespace Lab.Desktop.Database.Repositories;

internal sealed class LogicFolderRepository(ConfigDbContext context) : ILogicFolderRepository
{
    private readonly ConfigDbContext _context = context;

    public async Task<IReadOnlyList<LogicFolder>> GetAllAsync(CancellationToken cancellationToken = default)
        => await _context.LogicFolders.AsNoTracking().ToListAsync(cancellationToken);

    public async Task SaveAsync(LogicFolder folder, CancellationToken cancellationToken = default)
    {
        var existing = await _context.LogicFolders
            .FirstOrDefaultAsync(f => f.Id == folder.Id, cancellationToken);
        if (existing is null)
        {
            await _context.LogicFolders.AddAsync(folder, cancellationToken);
        }
        else
        {
            // The tracked row is updated rather than the passed object, so EF Core detects the
            // changes; this call does not attach the passed folder.
            existing.CopyStateFrom(folder);
        }

        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var existing = await _context.LogicFolders
            .FirstOrDefaultAsync(f => f.Id == id, cancellationToken);
        if (existing is null)
        {
            // Ids that are not stored return without any further database work.
            return;
        }

        _context.LogicFolders.Remove(existing);
        await _context.SaveChangesAsync(cancellationToken);
    }
}
