/*
 * Persists report templates and their sections through the configuration database context.
 * GetAllAsync reads every template untracked with its sections, ordered by name. SaveAsync first
 * normalizes the incoming sections, then either inserts the template or copies its fields onto the
 * tracked stored copy and reconciles sections by Id through SyncSections before one
 * SaveChangesAsync call. DeleteAsync clears references from process action commands and removes
 * the template inside one transaction.
 */
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Repository;
using Microsoft.EntityFrameworkCore;

namespace Lab.Desktop.Database.Repositories;

internal sealed class ReportTemplateRepository : IReportTemplateRepository
{
    private readonly ConfigDbContext _context;

    public ReportTemplateRepository(ConfigDbContext context)
    {
        _context = context;
    }

    public async Task<IReadOnlyList<ReportTemplate>> GetAllAsync(CancellationToken cancellationToken = default)
        => await _context.ReportTemplates
            .Include(t => t.Sections)
            .AsNoTracking()
            .OrderBy(t => t.Name)
            .ToListAsync(cancellationToken);

    public async Task SaveAsync(ReportTemplate template, CancellationToken cancellationToken = default)
    {
        // Sections are loaded with the tracked template so SyncSections can compare stored and
        // incoming sections by Id.
        var existing = await _context.ReportTemplates
            .Include(t => t.Sections)
            .FirstOrDefaultAsync(t => t.Id == template.Id, cancellationToken);

        // Runs before both branches: sections with an empty Id get a fresh Guid, each is pointed
        // at this template's Id, and the back-reference is cleared so only the foreign key links
        // them.
        NormalizeSections(template);

        if (existing is null)
        {
            await _context.ReportTemplates.AddAsync(template, cancellationToken);
            await _context.SaveChangesAsync(cancellationToken);
            return;
        }

        // Id is not copied; the stored entity keeps its key and every other listed field is
        // overwritten.
        existing.Name = template.Name;
        existing.FolderPath = template.FolderPath;
        existing.Title = template.Title;
        existing.HeaderText = template.HeaderText;
        existing.FooterNote = template.FooterNote;
        existing.IncludeAnnotations = template.IncludeAnnotations;
        existing.ChartWindow = template.ChartWindow;
        existing.ChartWindowMinutes = template.ChartWindowMinutes;
        existing.IncludeOccurrenceAudit = template.IncludeOccurrenceAudit;
        existing.IncludeSignatureBlock = template.IncludeSignatureBlock;
        existing.IncludeEndOfReport = template.IncludeEndOfReport;
        existing.LogoAssetId = template.LogoAssetId;
        existing.LogoPlacement = template.LogoPlacement;
        SyncSections(existing, template);

        await _context.SaveChangesAsync(cancellationToken);
    }

    private static void NormalizeSections(ReportTemplate template)
    {
        foreach (var section in template.Sections)
        {
            section.Id = section.Id == Guid.Empty ? Guid.NewGuid() : section.Id;
            section.ReportTemplateId = template.Id;
            section.Template = null!;
        }
    }

    private void SyncSections(ReportTemplate existing, ReportTemplate template)
    {
        // Duplicate section Ids make ToDictionary throw. Example: stored {A, B}, incoming {B, C}:
        // B is updated in place, A is removed, C is added.
        var incomingSections = template.Sections.ToDictionary(section => section.Id);

        // ToList snapshots the collection so removing from existing.Sections inside the loop is
        // allowed.
        foreach (var current in existing.Sections.ToList())
        {
            if (incomingSections.Remove(current.Id, out var updated))
            {
                current.Section = updated.Section;
                current.Enabled = updated.Enabled;
                current.Order = updated.Order;
            }
            else
            {
                existing.Sections.Remove(current);
                _context.ReportTemplateSections.Remove(current);
            }
        }

        foreach (var newSection in incomingSections.Values)
        {
            _context.ReportTemplateSections.Add(newSection);
            existing.Sections.Add(newSection);
        }
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // The bulk update runs straight against the database, so the transaction keeps the unlink
        // and the delete together.
        await using var transaction = await _context.Database.BeginTransactionAsync(cancellationToken);

        var existing = await _context.ReportTemplates.FirstOrDefaultAsync(t => t.Id == id, cancellationToken);
        if (existing is null)
        {
            // An unknown id is a no-op, not an error.
            await transaction.CommitAsync(cancellationToken);
            return;
        }

        // Detach any saved action commands that reference this template so the FK stays valid.
        await _context.ProcessActionCommands
            .Where(c => c.ReportTemplateId == id)
            .ExecuteUpdateAsync(s => s.SetProperty(c => c.ReportTemplateId, (Guid?)null), cancellationToken);

        _context.ReportTemplates.Remove(existing);
        await _context.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }
}
