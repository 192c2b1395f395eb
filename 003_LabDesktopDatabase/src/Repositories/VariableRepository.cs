/*
 * Persists variable definitions and their retained values, two tables linked by the variable's Id.
 * Definitions are read without tracking, while writes look up the tracked row first and save once
 * per operation. Deleting a variable also removes its retained value. Retained values are upserted
 * in batches and read back as a map from variable Id to stored text.
 */
using Microsoft.EntityFrameworkCore;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Repository;

namespace Lab.Desktop.Database.Repositories;

internal sealed class VariableRepository : IVariableRepository
{
    private readonly ConfigDbContext _context;

    public VariableRepository(ConfigDbContext context)
    {
        _context = context;
    }

    public async Task<IReadOnlyList<VariableDefinition>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        return await _context.Variables
            .AsNoTracking()
            .ToListAsync(cancellationToken);
    }

    public async Task<VariableDefinition?> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return await _context.Variables
            .AsNoTracking()
            .FirstOrDefaultAsync(v => v.Id == id, cancellationToken);
    }

    public async Task SaveAsync(VariableDefinition variable, CancellationToken cancellationToken = default)
    {
        var existing = await _context.Variables
            .FirstOrDefaultAsync(v => v.Id == variable.Id, cancellationToken);

        if (existing is null)
        {
            await _context.Variables.AddAsync(variable, cancellationToken);
            await _context.SaveChangesAsync(cancellationToken);
            return;
        }

        // The update goes through the tracked instance from the lookup, so SaveChanges detects
        // whatever CopyStateFrom changes on it. The caller's object itself is not attached.
        existing.CopyStateFrom(variable);
        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var existing = await _context.Variables
            .FirstOrDefaultAsync(v => v.Id == id, cancellationToken);

        var retained = await _context.RetainedVariableValues
            .FirstOrDefaultAsync(r => r.VariableId == id, cancellationToken);

        // Both removals share one SaveChanges, and the save is skipped when neither row exists, so
        // an unknown Id does nothing. Only the first retained row matching the Id is removed.
        if (existing is not null)
        {
            _context.Variables.Remove(existing);
        }

        if (retained is not null)
        {
            _context.RetainedVariableValues.Remove(retained);
        }

        if (existing is not null || retained is not null)
        {
            await _context.SaveChangesAsync(cancellationToken);
        }
    }

    public async Task<IReadOnlyDictionary<Guid, string>> GetRetainedAsync(CancellationToken cancellationToken = default)
    {
        // ToDictionaryAsync throws if two retained rows share a VariableId.
        return await _context.RetainedVariableValues
            .AsNoTracking()
            .ToDictionaryAsync(r => r.VariableId, r => r.ValueText, cancellationToken);
    }

    public async Task UpsertRetainedAsync(IReadOnlyList<RetainedVariableValue> values, CancellationToken cancellationToken = default)
    {
        // Each value costs one lookup query. All inserts and updates are committed together by the
        // single SaveChanges after the loop, so an empty list writes nothing.
        foreach (var value in values)
        {
            var existing = await _context.RetainedVariableValues
                .FirstOrDefaultAsync(r => r.VariableId == value.VariableId, cancellationToken);

            if (existing is null)
            {
                await _context.RetainedVariableValues.AddAsync(value, cancellationToken);
            }
            else
            {
                // Only the text and the timestamp are copied onto an existing row.
                existing.ValueText = value.ValueText;
                existing.UpdatedAt = value.UpdatedAt;
            }
        }

        await _context.SaveChangesAsync(cancellationToken);
    }
}
