/*
 * Reads and writes the single startup-settings record, always looked up by Id 1. GetAsync returns
 * an untracked copy, or, when the row is missing, inserts a default instance and returns it.
 * SaveAsync either inserts the caller's object or copies its values onto the tracked row, then
 * saves.
 */
using Lab.Desktop.Domain.Features.Settings;
using Lab.Desktop.Domain.Repository;
using Microsoft.EntityFrameworkCore;

namespace Lab.Desktop.Database.Repositories;

internal sealed class StartupSettingsRepository : IStartupSettingsRepository
{
    private readonly ConfigDbContext _context;

    public StartupSettingsRepository(ConfigDbContext context)
    {
        _context = context;
    }

    public async Task<StartupSettings> GetAsync(CancellationToken cancellationToken = default)
    {
        // This is a no-tracking read, so the returned object is detached and edits to it are
        // persisted only through SaveAsync.
        StartupSettings? settings = await _context.StartupSettings
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == 1, cancellationToken);
        if (settings != null)
        {
            return settings;
        }

        // First launch (or a store that never wrote the row): store the defaults
        // so every caller gets a record.
        StartupSettings defaults = new StartupSettings();
        // After the insert the returned defaults object is tracked by this context, unlike the
        // object returned on the read path above.
        await _context.StartupSettings.AddAsync(defaults, cancellationToken);
        await _context.SaveChangesAsync(cancellationToken);
        return defaults;
    }

    public async Task SaveAsync(StartupSettings settings, CancellationToken cancellationToken = default)
    {
        // This sets the caller's own object to key 1 before the lookup, so an insert lands on the
        // singleton key and the copied values carry the same key.
        settings.Id = 1;
        StartupSettings? existing = await _context.StartupSettings
            .FirstOrDefaultAsync(s => s.Id == 1, cancellationToken);
        if (existing == null)
        {
            await _context.StartupSettings.AddAsync(settings, cancellationToken);
        }
        else
        {
            _context.Entry(existing).CurrentValues.SetValues(settings);
        }

        await _context.SaveChangesAsync(cancellationToken);
    }
}
