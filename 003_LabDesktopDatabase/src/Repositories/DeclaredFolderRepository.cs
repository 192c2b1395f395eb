/*
 * Reads and writes DeclaredFolder rows through the shared ConfigDbContext, and each write method
 * ends with its own SaveChangesAsync call, so every change is committed at once. Reads use
 * AsNoTracking, so a returned folder is detached: editing it changes nothing until it is passed
 * back to SaveAsync. SaveAsync looks the row up by Id and either inserts the folder or hands it to
 * CopyStateFrom on the tracked row.
 */
using Lab.Desktop.Database;
using Lab.Desktop.Domain.Features.Configuration.Definitions;
using Lab.Desktop.Domain.Features.Configuration.Primitives;
using Lab.Desktop.Domain.Repository;
using Microsoft.EntityFrameworkCore;

namespace Lab.Desktop.Database.Repositories;

internal sealed class DeclaredFolderRepository(ConfigDbContext context) : IDeclaredFolderRepository
{
    private readonly ConfigDbContext _context = context;

    public async Task<IReadOnlyList<DeclaredFolder>> GetAllAsync(CancellationToken cancellationToken = default)
        => await _context.DeclaredFolders.AsNoTracking().ToListAsync(cancellationToken);

    /// <summary>
    /// Returns only folders whose Area and Scope both match exactly; when nothing matches the
    /// result is an empty list, not null.
    /// </summary>
    public async Task<IReadOnlyList<DeclaredFolder>> GetAsync(
        DeclaredFolderArea area,
        string scope,
        CancellationToken cancellationToken = default)
        => await _context.DeclaredFolders
            .AsNoTracking()
            .Where(f => f.Area == area && f.Scope == scope)
            .ToListAsync(cancellationToken);

    public async Task SaveAsync(DeclaredFolder folder, CancellationToken cancellationToken = default)
    {
        DeclaredFolder? existing = await _context.DeclaredFolders
            .FirstOrDefaultAsync(f => f.Id == folder.Id, cancellationToken);
        if (existing is null)
        {
            await _context.DeclaredFolders.AddAsync(folder, cancellationToken);
        }
        else
        {
            existing.CopyStateFrom(folder);
        }

        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        DeclaredFolder? existing = await _context.DeclaredFolders
            .FirstOrDefaultAsync(f => f.Id == id, cancellationToken);
        if (existing is null)
        {
            // Deleting an Id that is not stored returns without any write.
            return;
        }

        _context.DeclaredFolders.Remove(existing);
        await _context.SaveChangesAsync(cancellationToken);
    }
}
