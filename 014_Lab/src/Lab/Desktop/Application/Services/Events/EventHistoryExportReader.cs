using System.Runtime.CompilerServices;
using Lab.Desktop.Domain.Features.Events.Abstractions;
using Lab.Desktop.Domain.Features.Events.Entities;
using Lab.Desktop.Domain.Features.Events.Primitives;

namespace Lab.Desktop.Application.Services.Events;

/// <summary>
/// Reads every entry matching an export filter directly from the journal in
/// bounded pages.
/// </summary>
/// <remarks>
/// <para>
/// Windowing: each page is bound to one fixed export-start instant
/// <c>T0</c>, so pages are closed in <c>ObservedAtUtc</c> and no row is
/// skipped or duplicated. <c>T0</c> is the query's own <c>ToUtc</c> when
/// bounded (clamped up to <paramref name="startedAt"/> — a future-dated bound
/// would match rows inserted mid-export and let them escape the filter) else
/// <paramref name="startedAt"/>, the method's start instant.
/// </para>
/// <para>
/// Live appends with an <c>ObservedAt</c> exactly at <c>T0</c> are possible,
/// so the loop also dedups by <c>(Kind, Id)</c> and terminates on a short page
/// (fewer rows than its <c>Limit</c> — never an exact-limit page, which could
/// mean more matches remain on the next fetch).
/// </para>
/// </remarks>
public static class EventHistoryExportReader
{
    /// <summary>
    /// Default per-page limit.
    /// </summary>
    public const int DefaultChunk = 5_000;

    /// <summary>
    /// The result is in journal order with duplicates removed. It is empty when nothing matches.
    /// </summary>
    public static async Task<List<IEventJournalEntry>> ReadAllAsync(
        IEventJournalService journal,
        EventHistoryQuery query,
        DateTimeOffset startedAt,
        CancellationToken cancellationToken,
        int chunk = DefaultChunk)
    {
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(query);
        // A chunk of zero would never produce a short page, so it is rejected.
        ArgumentOutOfRangeException.ThrowIfLessThan(chunk, 1);

        // Bounded-to-date exports pin the range with query.ToUtc, but that
        // value is still user-controlled: a future-dated bound (e.g. ToUtc
        // decades ahead) would let rows inserted mid-export escape the
        // filter and stream into the file. Never page past the method's own
        // start instant, which is by construction "now when the export
        // began" — callers wanting such rows start a new export.
        var t0 = query.ToUtc is { } toUtc && toUtc < startedAt ? toUtc : startedAt;

        var all = new List<IEventJournalEntry>();
        var seen = new HashSet<(EventJournalKind Kind, Guid Id)>();
        var after = 0;
        while (true)
        {
            var page = await journal.QueryAsync(BuildPageQuery(query, t0, after, chunk), cancellationToken);
            // Advances by raw page size, not by rows kept after dedup, so the next offset skips
            // exactly the rows already fetched.
            after += page.Count;

            foreach (var entry in page)
            {
                // An entry repeated on a later page because of a live append at T0 keeps only its
                // first occurrence.
                if (seen.Add((entry.Kind, entry.Id)))
                {
                    all.Add(entry);
                }
            }

            // Stops only on a short page. A page of exactly chunk rows is fetched again, so a
            // total that is a multiple of chunk costs one extra, empty query. With chunk 5000 and
            // 10000 matches, there are three queries returning 5000, 5000 and 0 rows.
            if (page.Count < chunk)
            {
                return all;
            }
        }
    }

    private static EventHistoryQuery BuildPageQuery(EventHistoryQuery query, DateTimeOffset toUtc, int offset, int limit)
    {
        // Copies every filter field but replaces ToUtc with the pinned T0 and sets the page
        // window. A filter field left out of this copy would be dropped from every page.
        return new EventHistoryQuery
        {
            Kind = query.Kind,
            Level = query.Level,
            Search = query.Search,
            SearchSources = query.SearchSources,
            FromUtc = query.FromUtc,
            ToUtc = toUtc,
            UnitId = query.UnitId,
            Scope = query.Scope,
            ObservationId = query.ObservationId,
            Offset = offset,
            Limit = limit,
        };
    }
}
