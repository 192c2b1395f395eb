/*
 * Stores and reads user assets through the shared ConfigDbContext. Reads use no-tracking queries,
 * so the returned assets are detached snapshots, and edits to them reach the database only when
 * passed back to SaveAsync. SaveAsync and DeleteAsync first load the tracked row by Id, then
 * commit with one SaveChanges per call.
 */
using Microsoft.EntityFrameworkCore;
using Lab.Desktop.Domain.Features.UserAssets;
using Lab.Desktop.Domain.Repository;

namespace Lab.Desktop.Database.Repositories;

internal sealed class UserAssetRepository : IUserAssetRepository
{
    private readonly ConfigDbContext _context;

    public UserAssetRepository(ConfigDbContext context)
    {
        _context = context;
    }

    public async Task<IReadOnlyList<UserAsset>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        var assets = await _context.UserAssets
            .AsNoTracking()
            .ToListAsync(cancellationToken);

        // Sorting happens in memory after the whole table is loaded, putting the newest CreatedAt
        // first.
        return [.. assets.OrderByDescending(a => a.CreatedAt)];
    }

    public IReadOnlyList<UserAsset> GetAll()
    {
        var assets = _context.UserAssets
            .AsNoTracking()
            .ToList();

        return [.. assets.OrderByDescending(a => a.CreatedAt)];
    }

    public async Task<UserAsset?> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return await _context.UserAssets
            .AsNoTracking()
            .FirstOrDefaultAsync(a => a.Id == id, cancellationToken);
    }

    public UserAsset? Get(Guid id)
    {
        return _context.UserAssets
            .AsNoTracking()
            .FirstOrDefault(a => a.Id == id);
    }

    public async Task SaveAsync(UserAsset asset, CancellationToken cancellationToken = default)
    {
        var existing = await _context.UserAssets
            .FirstOrDefaultAsync(a => a.Id == asset.Id, cancellationToken);

        // An unknown Id inserts the given asset. A known Id copies the caller's property values
        // onto the tracked row, so only changed columns are marked modified.
        if (existing is null)
        {
            await _context.UserAssets.AddAsync(asset, cancellationToken);
        }
        else
        {
            _context.Entry(existing).CurrentValues.SetValues(asset);
        }

        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var existing = await _context.UserAssets
            .FirstOrDefaultAsync(a => a.Id == id, cancellationToken);

        if (existing is null)
        {
            // Deleting an Id that is not stored does nothing beyond the lookup query.
            return;
        }

        _context.UserAssets.Remove(existing);
        await _context.SaveChangesAsync(cancellationToken);
    }
}
