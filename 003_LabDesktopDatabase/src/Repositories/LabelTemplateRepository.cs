/*
 * Stores label templates: lists them ordered by Name, inserts or updates them by Id, and deletes
 * one only after clearing the references that process action commands hold to it.
 */
using Lab.Desktop.Database;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Repository;
using Microsoft.EntityFrameworkCore;

namespace Lab.Desktop.Database.Repositories;

internal sealed class LabelTemplateRepository(ConfigDbContext context) : ILabelTemplateRepository
{
    private readonly ConfigDbContext _context = context;

    public async Task<IReadOnlyList<LabelTemplate>> GetAllAsync(CancellationToken cancellationToken = default)
        => await _context.LabelTemplates
            .AsNoTracking()
            .OrderBy(template => template.Name)
            .ToListAsync(cancellationToken);

    public async Task SaveAsync(LabelTemplate template, CancellationToken cancellationToken = default)
    {
        var existing = await _context.LabelTemplates
            .FirstOrDefaultAsync(candidate => candidate.Id == template.Id, cancellationToken);
        if (existing is null)
        {
            await _context.LabelTemplates.AddAsync(template, cancellationToken);
            await _context.SaveChangesAsync(cancellationToken);
            return;
        }

        // Only these six properties are copied onto the tracked row; Id and any property not
        // listed keep their stored values, so a new property on LabelTemplate must be added here
        // to be saved.
        existing.Name = template.Name;
        existing.FolderPath = template.FolderPath;
        existing.SourceFileName = template.SourceFileName;
        existing.Commands = template.Commands;
        existing.Encoding = template.Encoding;
        existing.UpdatedAt = template.UpdatedAt;

        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var existing = await _context.LabelTemplates
            .FirstOrDefaultAsync(template => template.Id == id, cancellationToken);
        if (existing is null)
        {
            return;
        }

        // Commands that point at the template are loaded with tracking and have both the key and
        // the navigation cleared, so the single SaveChangesAsync below writes their cleared
        // references together with the template's removal and no command is left holding a deleted
        // Id.
        var referencingCommands = await _context.ProcessActionCommands
            .Where(command => command.LabelTemplateId == id)
            .ToListAsync(cancellationToken);
        foreach (var command in referencingCommands)
        {
            command.LabelTemplateId = null;
            command.LabelTemplate = null;
        }

        _context.LabelTemplates.Remove(existing);
        await _context.SaveChangesAsync(cancellationToken);
    }
}
