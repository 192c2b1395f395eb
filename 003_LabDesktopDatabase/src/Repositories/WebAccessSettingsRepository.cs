/*
 * Keeps web access settings as a single row with Id 1. GetAsync returns that row untracked, or on
 * first read inserts and saves a default-constructed instance. SaveAsync forces the caller's Id to
 * 1, then inserts or overwrites that row.
 */
using Microsoft.EntityFrameworkCore;
using Lab.Desktop.Domain.Features.Settings;
using Lab.Desktop.Domain.Repository;

namespace Lab.Desktop.Database.Repositories;

internal sealed class WebAccessSettingsRepository : IWebAccessSettingsRepository
{
    private readonly ConfigDbContext _context;

    public WebAccessSettingsRepository(ConfigDbContext context)
    {
        _context = context;
    }

    public async Task<WebAccessSettings> GetAsync(CancellationToken cancellationToken = default)
    {
        var settings = await _context.WebAccessSettings
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == 1, cancellationToken);

        if (settings is not null)
        {
            return settings;
        }

        // These inserted defaults stay tracked by the context, unlike a row found by the query
        // above.
        var defaults = new WebAccessSettings();
        await _context.WebAccessSettings.AddAsync(defaults, cancellationToken);
        await _context.SaveChangesAsync(cancellationToken);
        return defaults;
    }

    public async Task SaveAsync(WebAccessSettings settings, CancellationToken cancellationToken = default)
    {
        // This changes the caller's object, so an insert lands on Id 1 and the key copied by
        // SetValues matches the tracked row.
        settings.Id = 1;
        var existing = await _context.WebAccessSettings
            .FirstOrDefaultAsync(s => s.Id == 1, cancellationToken);

        if (existing is null)
        {
            await _context.WebAccessSettings.AddAsync(settings, cancellationToken);
        }
        else
        {
            _context.Entry(existing).CurrentValues.SetValues(settings);
        }

        await _context.SaveChangesAsync(cancellationToken);
    }
}
