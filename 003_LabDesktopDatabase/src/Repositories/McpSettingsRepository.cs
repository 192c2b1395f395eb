/*
 * Stores McpSettings as a single row with key 1, using the same read-or-create and
 * update-or-insert steps as the other settings repositories.
 */
using Lab.Desktop.Database;
using Lab.Desktop.Domain.Features.Settings;
using Lab.Desktop.Domain.Repository;
using Microsoft.EntityFrameworkCore;

namespace Lab.Desktop.Database.Repositories;

internal sealed class McpSettingsRepository(ConfigDbContext context) : IMcpSettingsRepository
{
    private readonly ConfigDbContext _context = context;

    public async Task<McpSettings> GetAsync(CancellationToken cancellationToken = default)
    {
        // The read is untracked, so the returned object is detached and must go back through
        // SaveAsync for any edits to persist.
        var settings = await _context.McpSettings
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == 1, cancellationToken);
        if (settings is not null)
        {
            return settings;
        }

        var defaults = new McpSettings();
        await _context.McpSettings.AddAsync(defaults, cancellationToken);
        await _context.SaveChangesAsync(cancellationToken);
        return defaults;
    }

    public async Task SaveAsync(McpSettings settings, CancellationToken cancellationToken = default)
    {
        // Setting Id to 1 before the lookup lets SaveAsync accept an object from any source and
        // still update the one row, or insert it if GetAsync has not created it yet.
        settings.Id = 1;
        var existing = await _context.McpSettings
            .FirstOrDefaultAsync(s => s.Id == 1, cancellationToken);
        if (existing is null)
        {
            await _context.McpSettings.AddAsync(settings, cancellationToken);
        }
        else
        {
            _context.Entry(existing).CurrentValues.SetValues(settings);
        }

        await _context.SaveChangesAsync(cancellationToken);
    }
}
