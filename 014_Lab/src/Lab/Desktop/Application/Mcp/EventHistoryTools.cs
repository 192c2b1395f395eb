/*
 * Validates the optional text arguments of the event_history_read tool, queries the injected
 * journal service, and turns each returned entry into a JSON-ready anonymous object. The arguments
 * are checked in a fixed order: kind, the two UTC bounds, the order of those bounds, then level.
 * The first failure's error object becomes the tool's result rather than an exception. The level
 * check has to run after kind is parsed, because the parsed kind decides which names are accepted.
 * An out-of-range limit is clamped rather than refused, and the response echoes the filters as
 * they were actually applied.
 */
using System.ComponentModel;
using Lab.Desktop.Domain.Features.Events.Abstractions;
using Lab.Desktop.Domain.Features.Events.Entities;
using Lab.Desktop.Domain.Features.Events.Primitives;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;
using ModelContextProtocol.Server;

namespace Lab.Desktop.Application.Mcp;

/// <summary>MCP tool exposing the persistent operational-event journal.</summary>
[McpServerToolType]
public sealed class EventHistoryTools
{
    /// <summary>
    /// Used when the caller omits limit; it still passes through Math.Clamp below, so a default
    /// above MaxLimit would be lowered to MaxLimit.
    /// </summary>
    private const int DefaultLimit = 100;
    private const int MaxLimit = 500;

    private readonly IEventJournalService _events;

    /// <summary>Creates the tool around the service assembled with the rest of the application.</summary>
    public EventHistoryTools(IEventJournalService events) => _events = events;

    /// <summary>Reads persisted alarm transitions and occurrence observations, newest first.</summary>
    [McpServerTool(Name = "event_history_read", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description("Reads the persistent operational-event history, newest first. It contains alarm state transitions, occurrence state/availability transitions observed both during and outside process runs, and interlock transitions, and survives application restarts. Occurrences identify their Run/OutsideRun scope, definition and observation session, ordered transition sequence, run context and frozen judging configuration. Filter by event kind (Alarm/Occurrence/Interlock), an inclusive UTC period and priority, severity or interlock transition; 'limit' returns the newest N (default 100, max 500). This tool is read-only and cannot clear or delete journal entries.")]
    public async Task<object> EventHistoryRead(
        [Description("Only this event kind: Alarm, Occurrence or Interlock. Omit for all.")] string? kind = null,
        [Description("Inclusive period start as an ISO 8601 timestamp. Omit for no lower bound.")] string? fromUtc = null,
        [Description("Inclusive period end as an ISO 8601 timestamp. Omit for no upper bound.")] string? toUtc = null,
        [Description("Alarm priority, occurrence severity or interlock transition (Tripped/SourceSafe/Rearmed). Omit for all.")] string? level = null,
        [Description("How many of the newest matching entries to return (default 100, max 500).")] int? limit = null,
        CancellationToken cancellationToken = default)
    {
        // Each Try call returns false with failure set to a ready error object, and that object is
        // returned as the tool's answer; the same failure variable is reused across the three
        // parse calls.
        if (!McpToolSupport.TryParseOptional<EventJournalKind>(kind, out var parsedKind, out var failure))
            return failure!;
        if (!McpToolSupport.TryParseUtc(fromUtc, "fromUtc", out var parsedFrom, out failure))
            return failure!;
        if (!McpToolSupport.TryParseUtc(toUtc, "toUtc", out var parsedTo, out failure))
            return failure!;
        // Only checked when both bounds are present; equal bounds pass, giving a one-instant
        // inclusive window.
        if (parsedFrom is { } from && parsedTo is { } to && from > to)
        {
            return McpToolSupport.Error("'fromUtc' must be earlier than or equal to 'toUtc'.",
                "Pass an inclusive ISO 8601 period, or omit either bound.");
        }
        // Level is checked against the parsed kind's own enum, so kind=Alarm with level=Tripped is
        // refused; with no kind, a name from any of the three enums is accepted.
        if (!TryNormalizeLevel(level, parsedKind, out var parsedLevel, out failure))
            return failure!;

        // Worked values: null gives 100, 0 or -5 gives 1, and 1000 gives 500.
        var boundedLimit = Math.Clamp(limit ?? DefaultLimit, 1, MaxLimit);
        var range = new EventHistoryQuery
        {
            Kind = parsedKind,
            Level = parsedLevel,
            FromUtc = parsedFrom,
            ToUtc = parsedTo,
            Limit = boundedLimit
        };
        // Filtering, ordering and truncation to Limit happen in the service; this method only
        // reshapes what comes back.
        var entries = await _events.QueryAsync(range, cancellationToken).ConfigureAwait(false);
        // count is the number of entries returned after the limit. level is the enum's own
        // spelling, so an input of "tripped" is echoed as "Tripped".
        return new
        {
            count = entries.Count,
            kind = parsedKind?.ToString(),
            fromUtc = parsedFrom,
            toUtc = parsedTo,
            level = parsedLevel,
            events = entries.Select(Project).ToArray()
        };
    }

    /// <summary>
    /// Chooses a field set by the entry's runtime type and writes kind from the matched type, not
    /// from entry.Kind; every timestamp is converted to UTC before it is returned.
    /// </summary>
    private static object Project(IEventJournalEntry entry) => entry switch
    {
        AlarmEvent alarm => new
        {
            id = alarm.Id,
            kind = EventJournalKind.Alarm.ToString(),
            at = alarm.At.ToUniversalTime(),
            name = alarm.AlarmName,
            message = alarm.Message,
            alarmId = alarm.AlarmId,
            priority = alarm.Priority.ToString(),
            from = alarm.From.ToString(),
            to = alarm.To.ToString(),
            source = alarm.Source
        },
        OccurrenceEvent occurrence => new
        {
            id = occurrence.Id,
            sequence = occurrence.Sequence,
            kind = EventJournalKind.Occurrence.ToString(),
            at = occurrence.At.ToUniversalTime(),
            name = occurrence.OccurrenceName,
            message = occurrence.Message,
            occurrenceId = occurrence.OccurrenceId,
            observationId = occurrence.ObservationId,
            observationSequence = occurrence.ObservationSequence,
            observationStartedAt = occurrence.ObservationStartedAt.ToUniversalTime(),
            observationReason = occurrence.ObservationReason.ToString(),
            modelId = occurrence.ModelId,
            modelName = occurrence.ModelName,
            unitId = occurrence.UnitId,
            unitName = occurrence.UnitName,
            scope = occurrence.Scope.ToString(),
            runId = occurrence.RunId,
            procedureName = occurrence.ProcedureName,
            severity = occurrence.Severity.ToString(),
            eventKind = occurrence.EventKind.ToString(),
            condition = occurrence.Condition,
            onDelayMs = occurrence.OnDelayMs,
            offDelayMs = occurrence.OffDelayMs,
            referencedChannelIds = occurrence.ReferencedChannelIds.ToArray()
        },
        StopInterlockEvent interlock => new
        {
            id = interlock.Id,
            sequence = interlock.Sequence,
            kind = EventJournalKind.Interlock.ToString(),
            at = interlock.At.ToUniversalTime(),
            name = interlock.UnitName,
            message = interlock.Message,
            eventKind = interlock.EventKind.ToString(),
            modelId = interlock.ModelId,
            modelName = interlock.ModelName,
            unitId = interlock.UnitId,
            unitName = interlock.UnitName,
            sourceKey = interlock.SourceKey,
            sourceName = interlock.SourceName,
            tripWhenTrue = interlock.TripWhenTrue,
            qualityGood = interlock.QualityGood,
            observedValue = interlock.ObservedValue,
            author = interlock.Author
        },
        _ => (object)new
        {
            // The fallback for any other entry type keeps only the members common to
            // IEventJournalEntry, and here kind is taken from the entry itself.
            id = entry.Id,
            kind = entry.Kind.ToString(),
            at = entry.At.ToUniversalTime(),
            name = entry.Name,
            message = entry.Message
        }
    };

    /// <summary>
    /// Returns true with level null when no level is given; otherwise it returns true only for a
    /// case-insensitive match, with the enum name's own casing as output, or false with a ready
    /// error object.
    /// </summary>
    private static bool TryNormalizeLevel(string? text, EventJournalKind? kind,
        out string? level, out object? error)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            level = null;
            error = null;
            return true;
        }

        var candidate = text.Trim();
        // With no kind, the three enums' names are merged and duplicates are dropped ignoring
        // case, so a name shared by two enums is accepted once and listed once in the error.
        var names = kind switch
        {
            EventJournalKind.Alarm => Enum.GetNames<AlarmPriority>(),
            EventJournalKind.Occurrence => Enum.GetNames<OccurrenceSeverity>(),
            EventJournalKind.Interlock => Enum.GetNames<StopInterlockEventKind>(),
            _ => Enum.GetNames<AlarmPriority>()
                .Concat(Enum.GetNames<OccurrenceSeverity>())
                .Concat(Enum.GetNames<StopInterlockEventKind>())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray()
        };
        // The first match in the names order wins, and the canonical spelling from that array
        // replaces the caller's text.
        level = names.FirstOrDefault(name => string.Equals(name, candidate, StringComparison.OrdinalIgnoreCase));
        if (level is not null)
        {
            error = null;
            return true;
        }
        // The message names the kind, or "the event history" when none was given, and lists every
        // accepted name so the caller can retry with a valid value.
        error = McpToolSupport.Error($"'{text}' is not a valid level for {kind?.ToString() ?? "the event history"}.",
            $"Valid values: {string.Join(", ", names)}.");
        return false;
    }
}
