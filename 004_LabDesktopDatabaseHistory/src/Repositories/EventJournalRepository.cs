/*
 * Stores and reads three journals of event records (alarms, occurrences and stop-interlocks)
 * through one shared EF Core context. Each append method validates its input and opens a
 * transaction. Inside it, the method inserts the entity only if no row has its Id, optionally
 * trims the oldest rows by Sequence, and commits. Whatever happens, it then detaches the entity
 * from the context. Each query method first returns an empty list when the query names a kind or
 * filter that does not fit its journal. It then narrows an untracked query and pages the rows
 * newest first. Search text goes through ContainsPattern into an escaped LIKE pattern, which is
 * compared against column values folded by SqliteCaseFold.
 */
using Lab.Desktop.Domain.Features.Events.Entities;
using Lab.Desktop.Domain.Repository;

using Microsoft.EntityFrameworkCore;

namespace Lab.Desktop.Database.History.Repositories;

internal sealed class EventJournalRepository
    : IEventJournalRepository
{
    /// <summary>
    /// Shared by every method; a DbContext does not support overlapping operations, so calls on one
    /// instance must be awaited one at a time.
    /// </summary>
    private readonly EventsDbContext _context;

    public EventJournalRepository(
        EventsDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Appends are idempotent on Id: a repeated call inserts nothing but still applies retention
    /// trimming, so retries do not create duplicates.
    /// </summary>
    public async Task AppendAlarmAsync(
        AlarmEvent alarmEvent,
        int? retentionLimit,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(alarmEvent);
        // Validation happens before the transaction opens, so a bad limit throws without touching
        // the database.
        ThrowIfNotPositive(retentionLimit);

        await using var transaction = await _context.Database.BeginTransactionAsync(cancellationToken);

        try
        {
            // The existence check runs inside the transaction, so the insert and the trim commit
            // or roll back together.
            var exists = await _context.AlarmEvents
                .AnyAsync(
                    e => e.Id == alarmEvent.Id,
                    cancellationToken);

            if (!exists)
            {
                await _context.AlarmEvents.AddAsync(
                    alarmEvent,
                    cancellationToken);

                await _context.SaveChangesAsync(cancellationToken);
            }

            if (retentionLimit.HasValue)
            {
                var limit = retentionLimit.Value;

                // Keeps roughly the newest limit rows by Sequence: with MAX = 120 and limit = 100,
                // rows with Sequence <= 20 are deleted, leaving 21..120. Gaps in Sequence can
                // leave fewer than limit rows. On an empty table MAX is NULL, the comparison is
                // never true, and nothing is deleted. The interpolated limit is sent as a
                // parameter, not spliced into the SQL text.
                await _context.Database.ExecuteSqlInterpolatedAsync(
                    $"""
DELETE FROM "AlarmEvents"
WHERE "Sequence" <= (SELECT MAX("Sequence") FROM "AlarmEvents") - {limit};
""",
                    cancellationToken);
            }

            // If anything above throws, the transaction is disposed without a commit and its work
            // is rolled back.
            await transaction.CommitAsync(cancellationToken);
        }
        finally
        {
            // Runs even on failure, so the caller's object is not left tracked by the long-lived
            // context. A tracked object would clash with a later append of an entity with the same
            // key. When the row already existed, the entity was never tracked and this is
            // harmless.
            _context.Entry(alarmEvent).State = EntityState.Detached;
        }
    }

    /// <summary>
    /// Same insert-if-absent, trim and detach sequence as AppendAlarmAsync, applied to the
    /// OccurrenceEvents table.
    /// </summary>
    public async Task AppendOccurrenceAsync(
        OccurrenceEvent occurrenceEvent,
        int? retentionLimit,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(occurrenceEvent);
        ThrowIfNotPositive(retentionLimit);

        await using var transaction = await _context.Database.BeginTransactionAsync(cancellationToken);

        try
        {
            var exists = await _context.OccurrenceEvents
                .AnyAsync(
                    e => e.Id == occurrenceEvent.Id,
                    cancellationToken);

            if (!exists)
            {
                await _context.OccurrenceEvents.AddAsync(
                    occurrenceEvent,
                    cancellationToken);

                await _context.SaveChangesAsync(cancellationToken);
            }

            if (retentionLimit.HasValue)
            {
                var limit = retentionLimit.Value;

                await _context.Database.ExecuteSqlInterpolatedAsync(
                    $"""
DELETE FROM "OccurrenceEvents"
WHERE "Sequence" <= (SELECT MAX("Sequence") FROM "OccurrenceEvents") - {limit};
""",
                    cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);
        }
        finally
        {
            _context.Entry(occurrenceEvent).State = EntityState.Detached;
        }
    }

    /// <summary>
    /// Same insert-if-absent, trim and detach sequence, applied to the StopInterlockEvents table.
    /// </summary>
    public async Task AppendStopInterlockAsync(
        StopInterlockEvent entry,
        int? retentionLimit,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ThrowIfNotPositive(retentionLimit);

        await using var transaction = await _context.Database.BeginTransactionAsync(cancellationToken);

        try
        {
            var exists = await _context.StopInterlockEvents
                .AnyAsync(candidate => candidate.Id == entry.Id, cancellationToken);

            if (!exists)
            {
                await _context.StopInterlockEvents.AddAsync(entry, cancellationToken);
                await _context.SaveChangesAsync(cancellationToken);
            }

            if (retentionLimit.HasValue)
            {
                var limit = retentionLimit.Value;

                await _context.Database.ExecuteSqlInterpolatedAsync(
                    $"""
DELETE FROM "StopInterlockEvents"
WHERE "Sequence" <= (SELECT MAX("Sequence") FROM "StopInterlockEvents") - {limit};
""",
                    cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);
        }
        finally
        {
            _context.Entry(entry).State = EntityState.Detached;
        }
    }

    /// <summary>
    /// Null means no trimming; 0 or any negative value throws ArgumentOutOfRangeException naming
    /// retentionLimit, so the smallest allowed limit is 1.
    /// </summary>
    private static void ThrowIfNotPositive(int? retentionLimit)
    {
        if (retentionLimit.HasValue)
        {
            var value = retentionLimit.Value;
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(value, nameof(retentionLimit));
        }
    }

    public async Task<IReadOnlyList<AlarmEvent>> QueryAlarmsAsync(
        EventHistoryQuery query,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);

        // A null Kind is treated as Alarm. UnitId, Scope and ObservationId have no alarm column,
        // so setting any of them yields an empty list rather than being silently ignored. A Limit
        // of 0 or less also returns nothing.
        if ((query.Kind ?? Domain.Features.Events.Primitives.EventJournalKind.Alarm) !=
                Domain.Features.Events.Primitives.EventJournalKind.Alarm
            || query.UnitId is not null
            || query.Scope is not null
            || query.ObservationId is not null
            || query.Limit <= 0)
        {
            return Array.Empty<AlarmEvent>();
        }

        var events = _context.AlarmEvents.AsNoTracking();

        if (!string.IsNullOrWhiteSpace(query.Level))
        {
            // Level must name an AlarmPriority member, matched case-insensitively after trimming;
            // Enum.TryParse also accepts a numeric string. An unknown level returns an empty list
            // instead of dropping the filter.
            if (!Enum.TryParse(query.Level.Trim(), ignoreCase: true, out Domain.Features.Logic.Primitives.AlarmPriority priority))
            {
                return Array.Empty<AlarmEvent>();
            }

            events = events.Where(e => e.Priority == priority);
        }

        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var pattern = ContainsPattern(query.Search);
            // SearchSources only takes part when Search is non-blank. A row whose Source exactly
            // equals one of these entries matches even if no text column contains the search term.
            var sources = (query.SearchSources ?? Array.Empty<string>()).ToList();

            // The Message null check comes before folding so null messages simply fail that
            // branch; the "\\" argument makes backslash the LIKE escape character set up by
            // ToContainsPattern.
            events = events.Where(e =>
                EF.Functions.Like(SqliteCaseFold.Fold(e.AlarmName), pattern, "\\") ||
                e.Message != null && EF.Functions.Like(SqliteCaseFold.Fold(e.Message), pattern, "\\") ||
                EF.Functions.Like(SqliteCaseFold.Fold(e.Source), pattern, "\\") ||
                sources.Contains(e.Source));
        }

        // Both time bounds are inclusive, and either may be given alone.
        if (query.FromUtc is { } from)
        {
            events = events.Where(e => e.At >= from);
        }

        if (query.ToUtc is { } to)
        {
            events = events.Where(e => e.At <= to);
        }

        // Newest At comes first, and Sequence breaks ties so pages do not shift between calls; a
        // negative Offset is treated as 0.
        return await events
            .OrderByDescending(e => e.At)
            .ThenByDescending(e => e.Sequence)
            .Skip(Math.Max(0, query.Offset))
            .Take(query.Limit)
            .ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<OccurrenceEvent>> QueryOccurrencesAsync(
        EventHistoryQuery query,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);

        // Occurrences support every filter, so only a different Kind or a non-positive Limit
        // yields an empty list.
        if ((query.Kind is not null &&
                query.Kind != Domain.Features.Events.Primitives.EventJournalKind.Occurrence)
            || query.Limit <= 0)
        {
            return Array.Empty<OccurrenceEvent>();
        }

        var events = _context.OccurrenceEvents.AsNoTracking();

        if (query.UnitId is { } unitId)
        {
            events = events.Where(e => e.UnitId == unitId);
        }

        if (query.Scope is { } occurrenceScope)
        {
            events = events.Where(e => e.Scope == occurrenceScope);
        }

        if (query.ObservationId is { } observationId)
        {
            events = events.Where(e => e.ObservationId == observationId);
        }
        if (!string.IsNullOrWhiteSpace(query.Level))
        {
            // Level is matched against OccurrenceSeverity names; an unrecognised value returns no
            // rows.
            if (!Enum.TryParse(query.Level.Trim(), ignoreCase: true, out Domain.Features.Process.Primitives.OccurrenceSeverity severity))
            {
                return Array.Empty<OccurrenceEvent>();
            }

            events = events.Where(e => e.Severity == severity);
        }

        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var pattern = ContainsPattern(query.Search);

            // ProcedureName and Message are nullable and are guarded before folding; the other
            // searched columns are folded directly.
            events = events.Where(e =>
                EF.Functions.Like(SqliteCaseFold.Fold(e.OccurrenceName), pattern, "\\") ||
                e.Message != null && EF.Functions.Like(SqliteCaseFold.Fold(e.Message), pattern, "\\") ||
                EF.Functions.Like(SqliteCaseFold.Fold(e.ModelName), pattern, "\\") ||
                EF.Functions.Like(SqliteCaseFold.Fold(e.UnitName), pattern, "\\") ||
                e.ProcedureName != null && EF.Functions.Like(SqliteCaseFold.Fold(e.ProcedureName), pattern, "\\"));
        }

        if (query.FromUtc is { } from)
        {
            events = events.Where(e => e.At >= from);
        }

        if (query.ToUtc is { } to)
        {
            events = events.Where(e => e.At <= to);
        }

        return await events
            .OrderByDescending(e => e.At)
            .ThenByDescending(e => e.Sequence)
            .Skip(Math.Max(0, query.Offset))
            .Take(query.Limit)
            .ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<StopInterlockEvent>> QueryStopInterlocksAsync(
        EventHistoryQuery query,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);

        // Interlocks can be filtered by unit but have no Scope or ObservationId, so either one
        // being set returns an empty list.
        if ((query.Kind is not null
             && query.Kind != Domain.Features.Events.Primitives.EventJournalKind.Interlock)
            || query.Scope is not null
            || query.ObservationId is not null
            || query.Limit <= 0)
        {
            return Array.Empty<StopInterlockEvent>();
        }

        var events = _context.StopInterlockEvents.AsNoTracking();

        if (query.UnitId is { } unitId)
        {
            events = events.Where(entry => entry.UnitId == unitId);
        }

        if (!string.IsNullOrWhiteSpace(query.Level))
        {
            // For this journal, Level names a StopInterlockEventKind rather than a severity.
            if (!Enum.TryParse(
                    query.Level.Trim(),
                    ignoreCase: true,
                    out Domain.Features.Events.Primitives.StopInterlockEventKind eventKind))
            {
                return Array.Empty<StopInterlockEvent>();
            }

            events = events.Where(entry => entry.EventKind == eventKind);
        }

        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var pattern = ContainsPattern(query.Search);

            events = events.Where(entry =>
                EF.Functions.Like(SqliteCaseFold.Fold(entry.ModelName), pattern, "\\") ||
                EF.Functions.Like(SqliteCaseFold.Fold(entry.UnitName), pattern, "\\") ||
                EF.Functions.Like(SqliteCaseFold.Fold(entry.SourceKey), pattern, "\\") ||
                EF.Functions.Like(SqliteCaseFold.Fold(entry.SourceName), pattern, "\\") ||
                entry.Author != null
                && EF.Functions.Like(SqliteCaseFold.Fold(entry.Author), pattern, "\\") ||
                entry.Message != null
                && EF.Functions.Like(SqliteCaseFold.Fold(entry.Message), pattern, "\\"));
        }

        if (query.FromUtc is { } from)
        {
            events = events.Where(entry => entry.At >= from);
        }

        if (query.ToUtc is { } to)
        {
            events = events.Where(entry => entry.At <= to);
        }

        return await events
            .OrderByDescending(entry => entry.At)
            .ThenByDescending(entry => entry.Sequence)
            .Skip(Math.Max(0, query.Offset))
            .Take(query.Limit)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// The pattern is folded the same way as the columns it is compared with, so matching is
    /// case-insensitive on both sides. Example: "  50%_a " becomes "%50\%\_a%" before folding.
    /// </summary>
    private static string ContainsPattern(string search)
    {
        return SqliteCaseFold.Fold(ToContainsPattern(search.Trim()));
    }

    private static string ToContainsPattern(string value)
    {
        // Backslash is escaped first; escaping it later would double the backslashes just added
        // before % and _. Literal % and _ then match themselves, and the outer % signs make this a
        // substring match.
        return "%"
            + value
                .Replace("\\", "\\\\", StringComparison.Ordinal)
                .Replace("%", "\\%", StringComparison.Ordinal)
                .Replace("_", "\\_", StringComparison.Ordinal)
            + "%";
    }
}
