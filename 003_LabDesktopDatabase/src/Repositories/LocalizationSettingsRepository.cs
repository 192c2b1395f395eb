/*
 * Holds localization settings as one row with Id 1: GetAsync returns the stored row or creates and
 * saves a default one, and SaveAsync updates or inserts that row.
 */
using Lab.Desktop.Database;
using Lab.Desktop.Domain.Features.Settings;
using Lab.Desktop.Domain.Repository;
using Microsoft.EntityFrameworkCore;

namespace Lab.Desktop.Database.Repositories;

internal sealed class LocalizationSettingsRepository(ConfigDbContext context) : ILocalizationSettingsRepository
{
    private readonly ConfigDbContext _context = context;

    public async Task<LocalizationSettings> GetAsync(CancellationToken cancellationToken = default)
    {
        var settings = await _context.LocalizationSettings
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == 1, cancellationToken);
        if (settings is not null)
        {
            return settings;
        }

        // A missing row is created from the default constructor and saved immediately, so the
        // default object returned here is also what later reads will find.
        var defaults = new LocalizationSettings();
        await _context.LocalizationSettings.AddAsync(defaults, cancellationToken);
        await _context.SaveChangesAsync(cancellationToken);
        return defaults;
    }

    public async Task SaveAsync(LocalizationSettings settings, CancellationToken cancellationToken = default)
    {
        // Whatever Id the caller set is replaced by 1, which keeps the table to a single settings
        // row.
        settings.Id = 1;
        var existing = await _context.LocalizationSettings
            .FirstOrDefaultAsync(s => s.Id == 1, cancellationToken);
        if (existing is null)
        {
            await _context.LocalizationSettings.AddAsync(settings, cancellationToken);
        }
        else
        {
            _context.Entry(existing).CurrentValues.SetValues(settings);
        }

        await _context.SaveChangesAsync(cancellationToken);
    }
}
