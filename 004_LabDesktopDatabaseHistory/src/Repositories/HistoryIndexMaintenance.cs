/*
 * Keeps the run index in step with the run files in the acquisitions directory and fills search
 * text for indexed runs. RescanAsync drops each index row whose file is gone and adds a session
 * for each unindexed .db file whose header can be read, committing everything in one
 * SaveChangesAsync. GetRunsAwaitingMetadataAsync lists the runs that have no search text yet,
 * newest first, and FillMetadataAsync is then called once per id to read that run's file and store
 * the text. Both paths read run files through ReadRunAsync, which returns null instead of throwing
 * when SQLite cannot open or query a file.
 */
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Lab.Desktop.Database.History.Repositories;

/// <summary>
/// Rebuilds index rows from the filed run files and fills the metadata text of runs indexed before
/// the index carried it. The run files are opened read-only and never migrated here.
/// </summary>
internal sealed class HistoryIndexMaintenance(HistoryIndexDbContext context, IAppPaths paths) : IHistoryIndexMaintenance
{
    public async Task<HistoryIndexRescanResult> RescanAsync(CancellationToken cancellationToken = default)
    {
        int recovered = 0, removed = 0, unreadable = 0;
        // Every indexed session is loaded once, and this list serves both the missing-file check
        // and the duplicate-id check below; sessions removed in the next loop are still in it.
        var indexed = await context.Sessions.ToListAsync(cancellationToken);

        // A row whose file is gone from disk is dropped.
        foreach (var session in indexed.Where(s => !File.Exists(RunPath(s.DatabaseFileName))))
        {
            context.Sessions.Remove(session);
            removed++;
        }

        // File names compare case-insensitively, so Run.db and run.db count as the same file
        // already indexed.
        var known = indexed.Select(s => s.DatabaseFileName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // If the directory is missing nothing is added, and the pass above has already removed
        // every row because none of their files exist.
        if (Directory.Exists(paths.AcquisitionsDirectory))
        {
            // Only files directly inside the directory with a .db extension are considered;
            // subdirectories are not searched.
            foreach (var path in Directory.GetFiles(paths.AcquisitionsDirectory, "*.db"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var fileName = Path.GetFileName(path);
                if (known.Contains(fileName)) continue;

                var read = await ReadRunAsync(path, cancellationToken);
                // A file that failed to open, or that holds no history header, counts as
                // unreadable and adds nothing.
                if (read is not { History: { } history })
                {
                    unreadable++;
                    continue;
                }

                var session = new DaqSession
                {
                    Id = history.SessionId,
                    Name = history.Name,
                    DatabaseFileName = fileName,
                    ProcedureId = history.ProcedureId,
                    UnitId = history.UnitId,
                    Origin = history.Origin,
                    StartedAt = history.StartedAt,
                    FinishedAt = history.FinishedAt,
                    LastUpdatedAt = history.SavedAt,
                    State = history.TerminalState,
                    Verdict = history.Verdict,
                    TerminationReason = history.TerminationReason,
                };
                session.StartedBy = history.StartedBy;
                session.IndexMetadata(read.Value.Metadata);
                // A file whose session id is already indexed under another name is a copy, not a new run.
                if (indexed.Any(s => s.Id == session.Id) || context.Sessions.Local.Any(s => s.Id == session.Id))
                {
                    unreadable++;
                    continue;
                }
                context.Sessions.Add(session);
                recovered++;
            }
        }

        // One save commits removals and additions together, and the total is counted afterwards so
        // that it reflects both.
        await context.SaveChangesAsync(cancellationToken);
        var total = await context.Sessions.CountAsync(cancellationToken);
        return new HistoryIndexRescanResult(recovered, removed, unreadable, total);
    }

    /// <summary>
    /// Lists the ids of runs whose MetadataSearchText is still null, newest start first; nothing is
    /// tracked because only ids come back.
    /// </summary>
    public async Task<IReadOnlyList<Guid>> GetRunsAwaitingMetadataAsync(CancellationToken cancellationToken = default) =>
        await context.Sessions.AsNoTracking()
            .Where(s => s.MetadataSearchText == null)
            .OrderByDescending(s => s.StartedAt)
            .Select(s => s.Id)
            .ToListAsync(cancellationToken);

    public async Task<RunMetadataIndexOutcome> FillMetadataAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        // An id that is no longer indexed is reported as Unchanged rather than as an error.
        var session = await context.Sessions.FirstOrDefaultAsync(s => s.Id == sessionId, cancellationToken);
        if (session is null) return RunMetadataIndexOutcome.Unchanged;

        var path = RunPath(session.DatabaseFileName);
        // A run whose file is missing or cannot be read reports Unreadable and leaves its session
        // untouched.
        var read = File.Exists(path) ? await ReadRunAsync(path, cancellationToken) : null;
        if (read is not { } run) return RunMetadataIndexOutcome.Unreadable;

        var text = DaqSession.MetadataSearchTextOf(run.Metadata);
        // The unit and the name come from the run's own header when the index does not know them yet.
        var unitId = session.UnitId ?? run.History?.UnitId;
        // Nothing is saved when both the text and the unit already match, so a second pass over a
        // filled run returns Unchanged.
        if (text == session.MetadataSearchText && unitId == session.UnitId)
            return RunMetadataIndexOutcome.Unchanged;

        session.MetadataSearchText = text;
        session.UnitId = unitId;
        // Only a non-empty name from the header replaces the indexed name; an empty or missing
        // header name keeps the old one.
        if (run.History is { Name: { Length: > 0 } name }) session.Name = name;
        await context.SaveChangesAsync(cancellationToken);
        return RunMetadataIndexOutcome.Filled;
    }

    /// <summary>
    /// GetFileName strips any directory part from the stored name, so the path always lands
    /// directly in the acquisitions directory.
    /// </summary>
    private string RunPath(string databaseFileName) =>
        Path.Combine(paths.AcquisitionsDirectory, Path.GetFileName(databaseFileName));

    /// <summary>The header and metadata of a run file, or null when the file cannot be read as one.</summary>
    private static async Task<(DaqHistory? History, IReadOnlyList<RunMetadataValue> Metadata)?> ReadRunAsync(
        string path, CancellationToken cancellationToken)
    {
        // Read-only mode keeps the run file from being written. With pooling off, the connection
        // closes on dispose instead of staying in a pool that holds the file.
        var connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        }.ToString();
        try
        {
            await using var run = new DaqDbContext(new DbContextOptionsBuilder<DaqDbContext>().UseSqlite(connectionString).Options);
            // Only the first history row is taken. A file with none yields a null History, which
            // RescanAsync treats as unreadable and FillMetadataAsync still accepts for its
            // metadata.
            var history = await run.Histories.AsNoTracking().FirstOrDefaultAsync(cancellationToken);
            var metadata = await run.RunMetadataValues.AsNoTracking().ToListAsync(cancellationToken);
            return (history, metadata);
        }
        catch (SqliteException)
        {
            // Only SQLite failures become null; other exceptions, cancellation included, reach the
            // caller.
            return null;
        }
    }
}
