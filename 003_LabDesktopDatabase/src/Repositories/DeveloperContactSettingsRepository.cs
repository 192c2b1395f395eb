/*
 * Keeps developer contact settings as a single row with Id 1: reads it, creates it with defaults
 * when it is absent, and updates it in place.
 */
using Lab.Desktop.Database;
using Lab.Desktop.Domain.Features.Settings;
using Lab.Desktop.Domain.Repository;
using Microsoft.EntityFrameworkCore;

namespace Lab.Desktop.Database.Repositories;

internal sealed class DeveloperContactSettingsRepository(ConfigDbContext context) : IDeveloperContactSettingsRepository
{
    private readonly ConfigDbContext _context = context;

    public async Task<DeveloperContactSettings> GetAsync(CancellationToken cancellationToken = default)
    {
        var settings = await _context.DeveloperContactSettings
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == 1, cancellationToken);
        if (settings is not null)
        {
            return settings;
        }

        // The first read writes a default-constructed row, so GetAsync has a database side effect
        // and later reads return that stored row.
        var defaults = new DeveloperContactSettings();
        await _context.DeveloperContactSettings.AddAsync(defaults, cancellationToken);
        await _context.SaveChangesAsync(cancellationToken);
        return defaults;
    }

    public async Task SaveAsync(DeveloperContactSettings settings, CancellationToken cancellationToken = default)
    {
        // Forcing Id to 1 makes any passed object target the one settings row; SetValues then
        // copies its scalar values onto the tracked row instead of attaching a second instance.
        settings.Id = 1;
        var existing = await _context.DeveloperContactSettings
            .FirstOrDefaultAsync(s => s.Id == 1, cancellationToken);
        if (existing is null)
        {
            await _context.DeveloperContactSettings.AddAsync(settings, cancellationToken);
        }
        else
        {
            _context.Entry(existing).CurrentValues.SetValues(settings);
        }

        await _context.SaveChangesAsync(cancellationToken);
    }
}
