using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Repository;

using Microsoft.EntityFrameworkCore;

namespace Lab.Desktop.Database.History.Repositories;

internal sealed class DaqSessionRepository(HistoryIndexDbContext context) : IDaqSessionRepository
{
    public async Task SaveAsync(DaqSession session, CancellationToken cancellationToken = default)
    {
        // The lookup is tracked, because the update below goes through this entry.
        var existing = await context.Sessions
                                    .FirstOrDefaultAsync(s => s.Id == session.Id, cancellationToken);

        if (existing is null)
        {
            await context.Sessions.AddAsync(session, cancellationToken);
        }
        else
        {
            var entry = context.Entry(existing);
            // SetValues copies every mapped property from the incoming session, including a null
            // search text, which the next step then excludes.
            entry.CurrentValues.SetValues(session);

            // The search text is indexer-owned: a worker on its own context writes it
            // between this read and this save, and an update from the stale entity would
            // silently overwrite that write. Leave the column to its owner.
            if (session.MetadataSearchText is null)
                entry.Property(s => s.MetadataSearchText).IsModified = false;
        }

        await context.SaveChangesAsync(cancellationToken);
    }

    public async Task<DaqSession?> GetAsync(Guid id, CancellationToken cancellationToken = default) =>
        await context.Sessions.AsNoTracking()
                     .FirstOrDefaultAsync(s => s.Id == id, cancellationToken);

    /// <summary>
    /// Only Created and Running sessions are returned, newest start first.
    /// </summary>
    public async Task<IReadOnlyList<DaqSession>> GetResumableAsync(CancellationToken cancellationToken = default) =>
        await context.Sessions.AsNoTracking()
                     .Where(s => s.State == DaqSessionState.Created || s.State == DaqSessionState.Running)
                     .OrderByDescending(s => s.StartedAt)
                     .ToListAsync(cancellationToken);

    public async Task<IReadOnlyList<DaqSession>> GetAllAsync(CancellationToken cancellationToken = default) =>
        await context.Sessions.AsNoTracking()
                     .OrderByDescending(s => s.StartedAt)
                     .ToListAsync(cancellationToken);

    public async Task<DaqSessionPage> QueryAsync(DaqSessionQuery query,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);

        // The filter is built once and shared by the count and the page, so the total always
        // describes the same rows that are paged.
        var matches = Filter(context.Sessions.AsNoTracking(), query);

        // Counted before the page is taken: the caller needs the true total to page by.
        var total = await matches.CountAsync(cancellationToken);

        // A text search reads the derived column. While any run is un-indexed, an empty
        // page may be genuine or merely early — the caller must say which, or it tells
        // the user a search matched nothing while the indexer is still on its way.
        var metadataPending = !string.IsNullOrWhiteSpace(query.TextSearch) &&
                              await context.Sessions.AnyAsync(s => s.MetadataSearchText == null, cancellationToken);

        // A limit of zero or less still returns the total and the pending flag, so a caller can
        // count matches without loading rows.
        if (query.Limit <= 0)
            return new DaqSessionPage(Array.Empty<DaqSession>(), total, metadataPending);

        var page = await matches
                         .OrderByDescending(s => s.StartedAt)

                         // Id breaks ties, or two rows sharing a StartedAt could swap places
                         // across two page fetches — the same row on two pages, one missing.
                         .ThenByDescending(s => s.Id)
                         .Skip(Math.Max(0, query.Offset))
                         .Take(query.Limit)
                         .ToListAsync(cancellationToken);

        return new DaqSessionPage(page, total, metadataPending);
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var existing = await context.Sessions.FirstOrDefaultAsync(s => s.Id == id, cancellationToken);
        // Deleting an unknown id is a no-op, so a repeated delete does not fail.
        if (existing is null) return;

        context.Sessions.Remove(existing);
        await context.SaveChangesAsync(cancellationToken);
    }

    private static IQueryable<DaqSession> Filter(IQueryable<DaqSession> sessions, DaqSessionQuery query)
    {
        if (!string.IsNullOrWhiteSpace(query.TextSearch))
        {
            // The term is trimmed, then escaped, then folded, so the % and _ it contains match
            // only themselves. For example, "50%" becomes the pattern "%50\%%".
            var pattern = SqliteCaseFold.Fold(ToContainsPattern(query.TextSearch.Trim()));

            // Name is a plain column; MetadataSearchText is derived from MetadataJson by
            // DaqSessionIndexer. `\` is the escape character ToContainsPattern emits.
            // Both sides go through the Unicode fold: plain LIKE folds only ASCII, so it
            // would miss a match that differs only in the case of a non-ASCII letter.
            sessions = sessions.Where(s =>
                EF.Functions.Like(SqliteCaseFold.Fold(s.Name), pattern, @"\") ||
                (s.MetadataSearchText != null &&
                 EF.Functions.Like(SqliteCaseFold.Fold(s.MetadataSearchText), pattern, @"\")));
        }

        if (query.Verdict is { } verdict)
            sessions = sessions.Where(s => s.Verdict == verdict);

        // One query, many states.
        if (query.States is { Count: > 0 } states)
            sessions = sessions.Where(MatchesAnyState(states));

        if (query.UnitId is { } unitId)
            sessions = sessions.Where(s => s.UnitId == unitId);

        if (query.StartedBy is { } startedBy)
        {
            // The starter kind is filtered even without a user id, so a query can ask for every
            // run of one kind.
            sessions = sessions.Where(s => s.StartedByKind == startedBy.Kind);
            if (startedBy.UserId is { } userId)
                sessions = sessions.Where(s => s.StartedByUserId == userId);
        }

        if (query.StartedFrom is { } from)
        {
            // The bounds are converted to UTC because StartedAt is compared as UTC. The window
            // includes its start and excludes its end, so adjacent windows never share a row.
            var fromUtc = from.ToUniversalTime();
            sessions = sessions.Where(s => s.StartedAt >= fromUtc);
        }

        if (query.StartedBefore is { } before)
        {
            var beforeUtc = before.ToUniversalTime();
            sessions = sessions.Where(s => s.StartedAt < beforeUtc);
        }

        return sessions;
    }

    private static System.Linq.Expressions.Expression<Func<DaqSession, bool>> MatchesAnyState(
        IReadOnlyList<DaqSessionState> states)
    {
        var parameter = System.Linq.Expressions.Expression.Parameter(typeof(DaqSession), "session");
        var state = System.Linq.Expressions.Expression.Property(parameter, nameof(DaqSession.State));

        System.Linq.Expressions.Expression? anyOf = null;
        // Duplicates are dropped first, so the same state listed twice adds no extra OR term. For
        // example, [Running, Running, Failed] gives State == Running OR State == Failed.
        foreach (var candidate in states.Distinct())
        {
            var comparison = System.Linq.Expressions.Expression.Equal(state,
                System.Linq.Expressions.Expression.Constant(candidate));

            anyOf = anyOf is null ? comparison : System.Linq.Expressions.Expression.OrElse(anyOf, comparison);
        }

        // An empty set cannot reach this method — Filter checks Count > 0 first.
        return System.Linq.Expressions.Expression.Lambda<Func<DaqSession, bool>>(
            anyOf ?? System.Linq.Expressions.Expression.Constant(true), parameter);
    }

    /// <summary>
    /// The backslash is escaped first; escaping it after % and _ would double the escapes those
    /// replacements add.
    /// </summary>
    private static string ToContainsPattern(string value) =>
        "%" + value.Replace(@"\", @"\\", StringComparison.Ordinal)
                   .Replace("%", @"\%", StringComparison.Ordinal)
                   .Replace("_", @"\_", StringComparison.Ordinal) + "%";
}
