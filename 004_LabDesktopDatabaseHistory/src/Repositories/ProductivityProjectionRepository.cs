/*
 * Keeps a table of completed-run productivity rows in step with incoming run records, and reads
 * those rows back by unit and completion window. A row is identified by its session id and
 * occurrence key. One record can be upserted, or a whole session can be reconciled so its stored
 * rows match a given record set exactly. Each write method saves its changes before returning.
 */
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Repository;
using Microsoft.EntityFrameworkCore;

namespace Lab.Desktop.Database.History.Repositories;

internal sealed class ProductivityProjectionRepository : IProductivityProjectionRepository
{
    private readonly HistoryIndexDbContext _context;

    public ProductivityProjectionRepository(HistoryIndexDbContext context)
    {
        _context = context;
    }

    public async Task UpsertAsync(
        RunProductivityRecord record,
        CancellationToken cancellationToken = default)
    {
        // Records that are not completed or have no completion time are ignored, so they never
        // create or overwrite a row.
        if (!record.IsCompleted || record.CompletedAt is null)
        {
            return;
        }

        var projection = ProductivityProjectionRow.FromRecord(record);
        var existing = await _context.ProductivityProjectionRows
            .FirstOrDefaultAsync(
                candidate =>
                    candidate.SessionId == projection.SessionId
                    && candidate.OccurrenceKey == projection.OccurrenceKey,
                cancellationToken);

        if (existing is null)
        {
            await _context.ProductivityProjectionRows.AddAsync(projection, cancellationToken);
        }
        else
        {
            // Copies the new values onto the tracked row, and EF Core marks only the properties
            // whose values differ as modified.
            _context.Entry(existing).CurrentValues.SetValues(projection);
        }

        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task ReconcileSessionAsync(
        Guid indexSessionId,
        IReadOnlyCollection<RunProductivityRecord> records,
        CancellationToken cancellationToken = default)
    {
        var existing = await _context.ProductivityProjectionRows
            .Where(row => row.SessionId == indexSessionId)
            .ToListAsync(cancellationToken);
        // Duplicate occurrence keys, compared ordinally, collapse to the last record in collection
        // order. For example, two completed records with key "A" yield one row built from the
        // second.
        var desired = records
            .Where(record => record.IsCompleted && record.CompletedAt.HasValue)
            .GroupBy(record => record.OccurrenceKey, StringComparer.Ordinal)
            .Select(group => ProductivityProjectionRow.FromRecord(group.Last(), indexSessionId))
            .ToDictionary(row => row.OccurrenceKey, StringComparer.Ordinal);

        foreach (var projection in existing)
        {
            // Rows matched here are updated and removed from the desired set, so it ends up
            // holding only new rows. Stored rows with no matching record are deleted, and an empty
            // record set deletes every row for the session.
            if (!desired.Remove(projection.OccurrenceKey, out var replacement))
            {
                _context.ProductivityProjectionRows.Remove(projection);
            }
            else
            {
                _context.Entry(projection).CurrentValues.SetValues(replacement);
            }
        }

        if (desired.Count > 0)
        {
            await _context.ProductivityProjectionRows.AddRangeAsync(
                desired.Values,
                cancellationToken);
        }

        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<ProductivityProjectionRow>> QueryAsync(
        Guid unitId,
        DateTimeOffset completedFromInclusive,
        DateTimeOffset completedBeforeExclusive,
        CancellationToken cancellationToken = default)
    {
        // The window is half-open. Sorting by session and key after completion time gives rows
        // with equal times a fixed order.
        return await _context.ProductivityProjectionRows
            .AsNoTracking()
            .Where(row =>
                row.UnitId == unitId
                && row.IsCompleted
                && row.CompletedAt != null
                && row.CompletedAt >= completedFromInclusive
                && row.CompletedAt < completedBeforeExclusive)
            .OrderBy(row => row.CompletedAt)
            .ThenBy(row => row.SessionId)
            .ThenBy(row => row.OccurrenceKey)
            .ToListAsync(cancellationToken);
    }
}
