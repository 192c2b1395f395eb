/*
 * Keeps the set of station drivers, one row per Kind string. AddAsync is idempotent: it returns
 * early when the Kind is already stored and otherwise inserts a new row holding only the Kind. If
 * that insert fails, a re-check that finds the Kind makes it count as success. RemoveAsync deletes
 * the first row with that Kind and ignores unknown kinds, and IsStoredAsync is the existence check
 * that AddAsync uses.
 */
using Lab.Desktop.Domain.Features.Settings;
using Lab.Desktop.Domain.Repository;
using Microsoft.EntityFrameworkCore;

namespace Lab.Desktop.Database.Repositories;

internal sealed class StationDriverRepository : IStationDriverRepository
{
    private readonly ConfigDbContext _context;

    public StationDriverRepository(ConfigDbContext context)
    {
        _context = context;
    }

    public async Task<IReadOnlyList<StationDriver>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        return await _context.StationDrivers.AsNoTracking().ToListAsync(cancellationToken);
    }

    public async Task AddAsync(StationDriver driver, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(driver);
        if (await IsStoredAsync(driver.Kind, cancellationToken))
        {
            return;
        }

        // Only Kind is taken from the caller's driver, so none of its other properties are stored.
        await _context.StationDrivers.AddAsync(new StationDriver { Kind = driver.Kind }, cancellationToken);
        try
        {
            await _context.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException)
        {
            // This detaches the failed Added row; otherwise it would stay tracked and a later
            // SaveChangesAsync on this context would try the same insert again.
            _context.ChangeTracker.Clear();

            // A concurrent caller may have added the same Kind between our check and the insert.
            // That is the idempotent outcome, not an error.
            if (!await IsStoredAsync(driver.Kind, cancellationToken))
            {
                // Any other failure is real -- surface it rather than report a clean success.
                throw;
            }
        }
    }

    public async Task RemoveAsync(string kind, CancellationToken cancellationToken = default)
    {
        StationDriver? driver = await _context.StationDrivers.FirstOrDefaultAsync(d => d.Kind == kind, cancellationToken);
        if (driver == null)
        {
            return;
        }

        _context.StationDrivers.Remove(driver);
        await _context.SaveChangesAsync(cancellationToken);
    }

    private Task<bool> IsStoredAsync(string kind, CancellationToken cancellationToken)
    {
        return _context.StationDrivers.AsNoTracking().AnyAsync(d => d.Kind == kind, cancellationToken);
    }
}
