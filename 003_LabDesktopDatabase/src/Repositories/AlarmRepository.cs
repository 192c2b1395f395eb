/*
 * Keeps alarm definitions in the configuration context, with untracked reads, upsert by Id on save
 * and delete by Id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Repository;
using Microsoft.EntityFrameworkCore;

namespace Lab.Desktop.Database.Repositories;

/// <inheritdoc cref="IAlarmRepository" />
internal sealed class AlarmRepository : IAlarmRepository
{
    private readonly ConfigDbContext _context;

    public AlarmRepository(ConfigDbContext context) => _context = context;

    /// <inheritdoc />
    public async Task<IReadOnlyList<AlarmDefinition>> GetAllAsync(CancellationToken cancellationToken = default)
        => await _context.Alarms.AsNoTracking().ToListAsync(cancellationToken);

    /// <inheritdoc />
    public async Task<AlarmDefinition?> GetAsync(Guid id, CancellationToken cancellationToken = default)
        => await _context.Alarms.AsNoTracking().FirstOrDefaultAsync(a => a.Id == id, cancellationToken);

    /// <inheritdoc />
    public async Task SaveAsync(AlarmDefinition alarm, CancellationToken cancellationToken = default)
    {
        // This tracked lookup decides between insert and update: a null result means the Id is not
        // stored yet.
        var tracked = await _context.Alarms.FirstOrDefaultAsync(a => a.Id == alarm.Id, cancellationToken);
        if (tracked is null)
        {
            await _context.Alarms.AddAsync(alarm, cancellationToken);
        }
        else
        {
            tracked.CopyStateFrom(alarm);
        }
        // SaveChangesAsync writes everything the scope's shared context tracks, not only this
        // alarm, so pending edits from other repositories in the same scope are saved too.
        await _context.SaveChangesAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var target = await _context.Alarms.FirstOrDefaultAsync(a => a.Id == id, cancellationToken);
        // An unknown Id returns without touching the database, so deleting the same alarm twice is
        // not an error.
        if (target is null) return;
        _context.Alarms.Remove(target);
        await _context.SaveChangesAsync(cancellationToken);
    }
}
