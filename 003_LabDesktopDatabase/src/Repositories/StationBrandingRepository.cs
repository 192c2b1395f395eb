/*
 * Reads and writes the branding record at Id 1. A read never writes: when the row is missing it
 * returns an unsaved new StationBranding. SaveAsync copies the four branding fields into a new
 * object, then either inserts that object or copies its values onto the tracked row.
 */
using Lab.Desktop.Domain.Features.Settings;
using Lab.Desktop.Domain.Repository;
using Microsoft.EntityFrameworkCore;

namespace Lab.Desktop.Database.Repositories;

internal sealed class StationBrandingRepository : IStationBrandingRepository
{
    private readonly ConfigDbContext _context;

    public StationBrandingRepository(ConfigDbContext context)
    {
        _context = context;
    }

    public async Task<StationBranding> GetAsync(CancellationToken cancellationToken = default)
    {
        StationBranding? branding = await _context.StationBranding
            .AsNoTracking()
            .FirstOrDefaultAsync(b => b.Id == 1, cancellationToken);
        // Unlike the startup settings, this fallback is not stored, so every read before the first
        // save returns a separate default object.
        return branding ?? new StationBranding();
    }

    public async Task SaveAsync(StationBranding branding, CancellationToken cancellationToken = default)
    {
        // A fresh instance, not the caller's: only the branding fields are copied.
        StationBranding row = new StationBranding
        {
            Name = branding.Name,
            LogoFile = branding.LogoFile,
            DarkLogoFile = branding.DarkLogoFile,
            IconFile = branding.IconFile,
        };

        StationBranding? existing = await _context.StationBranding
            .FirstOrDefaultAsync(b => b.Id == 1, cancellationToken);
        if (existing == null)
        {
            await _context.StationBranding.AddAsync(row, cancellationToken);
        }
        else
        {
            // SetValues copies each matching property of row onto the tracked entity, and only
            // values that differ are marked modified.
            _context.Entry(existing).CurrentValues.SetValues(row);
        }

        await _context.SaveChangesAsync(cancellationToken);
    }
}
