using System.ComponentModel;
using System.Linq;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Components.Diagnostics;
using ModelContextProtocol.Server;

namespace Lab.Desktop.Application.Mcp;

/// <summary>
/// Read tools over the program's one log feed — the same feed the Events page's Console
/// shows: the application's own lines (<see cref="LogSource.App"/>),
/// server access (<see cref="LogSource.Server"/>), the driver connections
/// (<see cref="LogSource.Connector"/>), the Logic engine's own lines
/// (<see cref="LogSource.Logic"/>), the supervised process's own lines
/// (<see cref="LogSource.Process"/>), the served dashboards
/// (<see cref="LogSource.Dashboard"/>), and every agent action journaled under
/// <see cref="LogSource.Agent"/>.
///
/// This is what diagnoses why something did not behave: a configuration change, a write
/// or a run — each is journaled with the entity named, exactly as it appears on Events.
/// </summary>
[McpServerToolType]
public sealed class LogsTools
{
    /// <summary>
    /// Largest "limit" the tool honours — a ceiling on one reply's size; "no limit" means
    /// "every matching entry up to that ceiling", not an unbounded reply.
    /// </summary>
    private const int MaxLimit = 500;

    private readonly IDiagnosticLogService _logs;

    public LogsTools(IDiagnosticLogService logs)
    {
        _logs = logs;
    }

    [McpServerTool(Name = "logs_read",
        ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description("Reads the program-wide log feed (the same feed shown on the Events page's Console), most recent last. Every subsystem journals into it — filter by minimum severity (Debug/Information/Warning/Error), area (App/Server/Connector/Logic/Process/Dashboard/Agent/Licensing), concrete component and a case-insensitive contextual substring; 'limit' tails the newest N (default 100, max 500). Use this to see why a configuration change, write or run did not behave as expected — agent actions journal under the Agent area.")]
    public object LogsRead(
        [Description("Minimum severity to include: Debug, Information, Warning or Error. Default Information.")] string? minSeverity = null,
        [Description("Only entries from this area: App, Server, Connector, Logic, Process, Dashboard, Agent or Licensing. Omit for all.")] string? area = null,
        [Description("Only entries from this concrete component, matched case-insensitively. Omit for all.")] string? component = null,
        [Description("Case-insensitive substring to find in message, exception, area, component, logger, device, tag, operation, client, session, unit, procedure or run. Omit for no text filter.")] string? contains = null,
        [Description("How many of the most recent matching entries to return (default 100, max 500).")] int? limit = null)
    {
        // A bad severity or area name is answered with the parse refusal instead of silently
        // dropping the filter; an omitted value parses as no filter.
        if (!McpToolSupport.TryParseOptional<LogSeverity>(minSeverity, out var parsedSeverity, out var refusal))
        {
            return refusal!;
        }
        if (!McpToolSupport.TryParseOptional<LogSource>(area, out var parsedArea, out refusal))
        {
            return refusal!;
        }
        // With no severity given, Debug lines are left out; Information and above pass.
        var threshold = parsedSeverity ?? LogSeverity.Information;
        // Trimmed once here, so the helper below compares against the same needle for every field;
        // a blank needle means no text filter.
        var needle = contains?.Trim();
        var selectedComponent = component?.Trim();
        // A zero or negative limit still returns one entry, and anything above 500 is cut to 500;
        // for example 1000 becomes 500 and -3 becomes 1.
        var take = Math.Clamp(limit ?? 100, 1, MaxLimit);

        // The feed is copied once so the totals, the filters and the tail all see the same entries
        // even while new lines keep arriving.
        var all = _logs.Entries.ToArray();

        // The area name is matched as text too, so "logic" finds Logic entries even without the
        // area filter.
        var matching = all
            .Where(log => log.Severity >= threshold)
            .Where(log => parsedArea is null || log.Origin == parsedArea)
            .Where(log => string.IsNullOrEmpty(selectedComponent)
                || string.Equals(log.Component, selectedComponent, StringComparison.OrdinalIgnoreCase))
            .Where(log => string.IsNullOrEmpty(needle)
                || Contains(log.Message, needle)
                || Contains(log.Exception, needle)
                || Contains(log.Origin.ToString(), needle)
                || Contains(log.Component, needle)
                || Contains(log.Logger, needle)
                || Contains(log.AssetName, needle)
                || Contains(log.TagName, needle)
                || Contains(log.Operation, needle)
                || Contains(log.Client, needle)
                || Contains(log.Session, needle)
                || Contains(log.Unit, needle)
                || Contains(log.Procedure, needle)
                || Contains(log.RunId, needle))
            .ToArray();
        // The feed is oldest first, so the tail keeps the newest: with 730 matches and a limit of
        // 100, entries 630 to 729 are returned, still oldest first.
        var shown = matching.Length > take ? matching[^take..] : matching;

        // Total, matched and returned counts let the caller tell that a reply was cut by the limit
        // rather than by the filters.
        return new
        {
            total = all.Length,
            matchedCount = matching.Length,
            returned = shown.Length,
            minSeverity = threshold.ToString(),
            area = parsedArea?.ToString(),
            component = selectedComponent,
            entries = shown
                .Select(log => new
                {
                    timeUtc = log.TimestampUtc,
                    severity = log.Severity.ToString(),
                    area = log.Origin.ToString(),
                    component = log.Component,
                    logger = log.Logger,
                    message = log.Message,
                    exception = log.Exception,
                    asset = log.AssetName,
                    tag = log.TagName,
                    operation = log.Operation,
                    client = log.Client,
                    session = log.Session,
                    unit = log.Unit,
                    procedure = log.Procedure,
                    runId = log.RunId
                })
                .ToArray()
        };
    }

    /// <summary>
    /// TRUE when <paramref name="value"/> contains the already-trimmed <paramref name="needle"/>.
    /// </summary>
    private static bool Contains(string? value, string needle)
    {
        // A missing field never matches, so null values need no separate check in the filter.
        return value?.Contains(needle, StringComparison.OrdinalIgnoreCase) == true;
    }
}
