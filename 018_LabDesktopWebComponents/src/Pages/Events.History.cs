/*
 * Turns alarm, occurrence and stop-interlock journal entries into CSV text or indented JSON for
 * download, and builds the timestamp, level and summary strings the events page shows for each
 * history row. A JSON export starts in ExportHistoryJsonAsync, which stops early if ExportRefused
 * says so or no history view is active. Otherwise it reads every matching entry through
 * ReadHistoryForExportAsync and picks the builder for the view's journal kind. It then streams the
 * UTF-8 bytes to the browser and reports the row count to Feed. The builders share SeparatorFor,
 * Header and ExportTimestamp, so the delimiter and timestamp format follow the user's localization
 * settings. Most display helpers come in pairs: a static invariant form used by exports, and an
 * instance form that reads the page's L, Vocabulary and OccurrenceText localizers.
 */
using System.Text;
using System.Text.Json;
using Lab.Desktop.Application.Services.Events;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Events.Entities;
using Lab.Desktop.Domain.Features.Events.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using SharedStrings = Lab.Desktop.Application.Resources.SharedStrings;

namespace Lab.Desktop.Web.Components.Pages;

public partial class Events
{
    /// <summary>
    /// Writes one header line and then one row per alarm, so an empty sequence yields only the
    /// header. Rows end with '\n' rather than Environment.NewLine, so the output bytes are the same
    /// on every platform.
    /// </summary>
    internal static string BuildAlarmHistoryCsv(
        IEnumerable<AlarmEvent> alarms, ILocalizationService localization,
        IStringLocalizer vocabulary)
    {
        // The separator is chosen once and used for the header, every field and every Csv call, so
        // all lines split into the same columns.
        var separator = SeparatorFor(localization);
        // The order of these column names must match the order of the Append calls below, so a new
        // column has to be added in both places.
        var builder = new StringBuilder(Header(separator, TimestampHeader, "Priority", "Name",
            "Transition", "Source", "Message", "EventId", "AlarmId"));
        foreach (var alarm in alarms)
        {
            // The Transition field joins both localized state names with an arrow, for example
            // "From → To". A null Message becomes an empty field so the row keeps the header's
            // column count. The last field ends with a newline instead of a separator.
            builder.Append(Csv(ExportTimestamp(alarm.At, localization), separator)).Append(separator)
                .Append(Csv(alarm.Priority.ToString(), separator)).Append(separator)
                .Append(Csv(alarm.AlarmName, separator)).Append(separator)
                .Append(Csv($"{AlarmStateNames.For(alarm.From, vocabulary)} → {AlarmStateNames.For(alarm.To, vocabulary)}", separator)).Append(separator)
                .Append(Csv(alarm.Source, separator)).Append(separator)
                .Append(Csv(alarm.Message ?? string.Empty, separator)).Append(separator)
                .Append(Csv(alarm.Id.ToString(), separator)).Append(separator)
                .Append(Csv(alarm.AlarmId.ToString(), separator)).Append('\n');
        }

        return builder.ToString();
    }
    /// <summary>
    /// Passes true only when the settings' decimal separator is Comma. A null localization service
    /// compares as not equal, so it gets the same separator as a non-comma setting.
    /// </summary>
    private static char SeparatorFor(ILocalizationService? localization) =>
        CsvText.SeparatorFor(localization?.Settings.DecimalSeparator == Domain.Features.Settings.Primitives.DecimalSeparatorStyle.Comma);
    /// <summary>
    /// Uses the same '\n' terminator as the data rows.
    /// </summary>
    private static string Header(char separator, params string[] columns) =>
        string.Join(separator, columns) + "\n";

    /// <summary>
    /// Writes 23 columns per occurrence. Sequence numbers and delays are formatted with the
    /// invariant culture, so the text does not depend on the current thread culture.
    /// </summary>
    internal static string BuildOccurrenceHistoryCsv(
        IEnumerable<OccurrenceEvent> occurrences,
        ILocalizationService localization)
    {
        var separator = SeparatorFor(localization);
        var builder = new StringBuilder(Header(separator, TimestampHeader, "JournalSequence",
            "Severity", "Name", "Transition", "Scope", "Model", "ModelId", "Unit", "UnitId",
            "Procedure", "RunId", "Message", "EventId", "OccurrenceId", "ObservationId",
            "ObservationSequence", "ObservationStartedAt", "ObservationReason", "Condition",
            "OnDelayMs", "OffDelayMs", "ReferencedChannelIds"));
        foreach (var occurrence in occurrences)
        {
            // The nullable ProcedureName, RunId and Message become empty strings, so every row has
            // exactly as many fields as the header. ObservationStartedAt goes through the same
            // ExportTimestamp as At, so both times read alike.
            builder.Append(Csv(ExportTimestamp(occurrence.At, localization), separator)).Append(separator)
                .Append(Csv(occurrence.Sequence.ToString(System.Globalization.CultureInfo.InvariantCulture), separator)).Append(separator)
                .Append(Csv(occurrence.Severity.ToString(), separator)).Append(separator)
                .Append(Csv(occurrence.OccurrenceName, separator)).Append(separator)
                .Append(Csv(occurrence.EventKind.ToString(), separator)).Append(separator)
                .Append(Csv(OccurrenceScopeLabel(occurrence), separator)).Append(separator)
                .Append(Csv(occurrence.ModelName, separator)).Append(separator)
                .Append(Csv(occurrence.ModelId.ToString(), separator)).Append(separator)
                .Append(Csv(occurrence.UnitName, separator)).Append(separator)
                .Append(Csv(occurrence.UnitId.ToString(), separator)).Append(separator)
                .Append(Csv(occurrence.ProcedureName ?? string.Empty, separator)).Append(separator)
                .Append(Csv(occurrence.RunId?.ToString() ?? string.Empty, separator)).Append(separator)
                .Append(Csv(occurrence.Message ?? string.Empty, separator)).Append(separator)
                .Append(Csv(occurrence.Id.ToString(), separator)).Append(separator)
                .Append(Csv(occurrence.OccurrenceId.ToString(), separator)).Append(separator)
                .Append(Csv(occurrence.ObservationId.ToString(), separator)).Append(separator)
                .Append(Csv(occurrence.ObservationSequence.ToString(System.Globalization.CultureInfo.InvariantCulture), separator)).Append(separator)
                .Append(Csv(ExportTimestamp(occurrence.ObservationStartedAt, localization), separator)).Append(separator)
                .Append(Csv(occurrence.ObservationReason.ToString(), separator)).Append(separator)
                .Append(Csv(occurrence.Condition, separator)).Append(separator)
                .Append(Csv(occurrence.OnDelayMs.ToString(System.Globalization.CultureInfo.InvariantCulture), separator)).Append(separator)
                .Append(Csv(occurrence.OffDelayMs.ToString(System.Globalization.CultureInfo.InvariantCulture), separator)).Append(separator)
                .Append(Csv(ReferencedChannelIdsText(occurrence), separator)).Append('\n');
        }

        return builder.ToString();
    }

    /// <summary>
    /// Writes 15 columns per interlock event. TripWhenTrue and QualityGood come out as
    /// bool.ToString text, "True" or "False". A null ObservedValue, Author or Message becomes an
    /// empty field.
    /// </summary>
    internal static string BuildInterlockHistoryCsv(
        IEnumerable<StopInterlockEvent> interlocks,
        ILocalizationService localization)
    {
        var separator = SeparatorFor(localization);
        var builder = new StringBuilder(Header(separator, TimestampHeader, "JournalSequence", "Transition", "Model", "ModelId",
            "Unit", "UnitId", "SourceKey", "SourceName", "TripWhenTrue", "QualityGood",
            "ObservedValue", "Author", "Message", "EventId"));
        foreach (var interlock in interlocks)
        {
            builder.Append(Csv(ExportTimestamp(interlock.At, localization), separator)).Append(separator)
                .Append(Csv(interlock.Sequence.ToString(System.Globalization.CultureInfo.InvariantCulture), separator)).Append(separator)
                .Append(Csv(interlock.EventKind.ToString(), separator)).Append(separator)
                .Append(Csv(interlock.ModelName, separator)).Append(separator)
                .Append(Csv(interlock.ModelId.ToString(), separator)).Append(separator)
                .Append(Csv(interlock.UnitName, separator)).Append(separator)
                .Append(Csv(interlock.UnitId.ToString(), separator)).Append(separator)
                .Append(Csv(interlock.SourceKey, separator)).Append(separator)
                .Append(Csv(interlock.SourceName, separator)).Append(separator)
                .Append(Csv(interlock.TripWhenTrue.ToString(), separator)).Append(separator)
                .Append(Csv(interlock.QualityGood.ToString(), separator)).Append(separator)
                .Append(Csv(interlock.ObservedValue?.ToString() ?? string.Empty, separator)).Append(separator)
                .Append(Csv(interlock.Author ?? string.Empty, separator)).Append(separator)
                .Append(Csv(interlock.Message ?? string.Empty, separator)).Append(separator)
                .Append(Csv(interlock.Id.ToString(), separator)).Append('\n');
        }

        return builder.ToString();
    }

    /// <summary>
    /// Each early return ends the export without a feed message. The read step has already reported
    /// any failure before it returns null.
    /// </summary>
    private async Task ExportHistoryJsonAsync()
    {
        if (ExportRefused())
            return;
        var history = ActiveHistory;
        if (history is null)
            return;
        // A null result means the read was cancelled or failed, so nothing is downloaded.
        var entries = await ReadHistoryForExportAsync(history);
        if (entries is null)
            return;

        // OfType keeps only entries of the view's kind. Every kind other than Alarm and Occurrence
        // goes to the interlock builder, which matches the default branch of HistoryExportPrefix.
        var json = history.Kind switch
        {
            EventJournalKind.Alarm => BuildAlarmHistoryJson(entries.OfType<AlarmEvent>(), Localization, Vocabulary),
            EventJournalKind.Occurrence => BuildOccurrenceHistoryJson(entries.OfType<OccurrenceEvent>(), Localization),
            _ => BuildInterlockHistoryJson(entries.OfType<StopInterlockEvent>(), Localization),
        };
        // The file name uses the local clock in yyyyMMdd-HHmmss form, so repeated exports of one
        // kind get distinct names down to the second.
        var fileName = $"{HistoryExportPrefix(history)}-{DateTime.Now:yyyyMMdd-HHmmss}.json";
        // The count passed here is the number of entries read, and it is used only for the feed
        // message.
        await StreamHistoryToBrowserAsync(fileName, "application/json", Encoding.UTF8.GetBytes(json), entries.Count);
    }
/// <summary>
/// Unlike the CSV form, From and To are separate properties here. Source, Message, Id and AlarmId
/// keep their member names as JSON keys, and a null Message serializes as JSON null. ToList runs
/// the projection before serialization.
/// </summary>
internal static string BuildAlarmHistoryJson(
        IEnumerable<AlarmEvent> alarms, ILocalizationService localization,
        IStringLocalizer vocabulary) =>
        SerializeHistoryEnvelope(alarms.Select(alarm => new
        {
            Timestamp = ExportTimestamp(alarm.At, localization),
            Priority = alarm.Priority.ToString(),
            Name = alarm.AlarmName,
            From = AlarmStateNames.For(alarm.From, vocabulary),
            To = AlarmStateNames.For(alarm.To, vocabulary),
            alarm.Source, alarm.Message, alarm.Id, alarm.AlarmId,
        }).ToList());

    /// <summary>
    /// Numbers and identifiers keep their own JSON types instead of strings. ProcedureName, RunId
    /// and Message stay null here, where the CSV writes empty fields. ReferencedChannelIds is
    /// copied into an array, so it serializes as a JSON array rather than one text field.
    /// </summary>
    internal static string BuildOccurrenceHistoryJson(
        IEnumerable<OccurrenceEvent> occurrences,
        ILocalizationService localization) =>
        SerializeHistoryEnvelope(occurrences.Select(occurrence => new
        {
            Timestamp = ExportTimestamp(occurrence.At, localization),
            occurrence.Sequence,
            Severity = occurrence.Severity.ToString(),
            Name = occurrence.OccurrenceName,
            Kind = occurrence.EventKind.ToString(),
            Scope = OccurrenceScopeLabel(occurrence),
            occurrence.ModelName, occurrence.ModelId, occurrence.UnitName, occurrence.UnitId,
            occurrence.ProcedureName, occurrence.RunId, occurrence.Message,
            occurrence.Id, occurrence.OccurrenceId, occurrence.ObservationId,
            occurrence.ObservationSequence,
            ObservationStartedAt = ExportTimestamp(occurrence.ObservationStartedAt, localization),
            Reason = occurrence.ObservationReason.ToString(),
            occurrence.Condition, occurrence.OnDelayMs, occurrence.OffDelayMs,
            ReferencedChannelIds = occurrence.ReferencedChannelIds.ToArray(),
        }).ToList());

    /// <summary>
    /// TripWhenTrue and QualityGood serialize as JSON booleans, and ObservedValue keeps its own
    /// type, or null when absent.
    /// </summary>
    internal static string BuildInterlockHistoryJson(
        IEnumerable<StopInterlockEvent> interlocks,
        ILocalizationService localization) =>
        SerializeHistoryEnvelope(interlocks.Select(interlock => new
        {
            Timestamp = ExportTimestamp(interlock.At, localization),
            interlock.Sequence,
            Kind = interlock.EventKind.ToString(),
            interlock.ModelName, interlock.ModelId, interlock.UnitName, interlock.UnitId,
            interlock.SourceKey, interlock.SourceName,
            interlock.TripWhenTrue, interlock.QualityGood, interlock.ObservedValue,
            interlock.Author, interlock.Message, interlock.Id,
        }).ToList());

    /// <summary>
    /// Cancellation through the _historyRefreshCts token returns null without any message, so a
    /// cancelled export stays silent. Any other exception reports Export_Failed to the feed and
    /// also returns null, and the caller treats null as a signal to stop.
    /// </summary>
    private async Task<List<IEventJournalEntry>?> ReadHistoryForExportAsync(HistoryViewState history)
    {
        try
        {
            // The query is built from the view's state with the arguments 0 and 5000, and 5000 is
            // also passed to ReadAllAsync. The current UTC time is captured once, at this call.
            return await EventHistoryExportReader.ReadAllAsync(EventJournal, HistoryQuery(history, 0, 5000),
                DateTimeOffset.UtcNow, _historyRefreshCts.Token, 5000);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception)
        {
            Feed.Report(L["Export_Failed"], isError: true);
            return null;
        }
    }

    /// <summary>
    /// Wraps the events in an object with TimeZone and Events keys, so a reader can tell which zone
    /// the Timestamp strings are written in. The ordinal comparer matches the exact key spelling,
    /// and WriteIndented gives one property per line.
    /// </summary>
    private static string SerializeHistoryEnvelope<T>(IReadOnlyList<T> events) =>
        JsonSerializer.Serialize(
            new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["TimeZone"] = DateTimeReadout.ZoneLabel(),
                ["Events"] = events,
            },
            new JsonSerializerOptions { WriteIndented = true });
    /// <summary>
    /// Gives the file-name prefix for each journal kind, using the same interlock default as the
    /// builder switch in ExportHistoryJsonAsync.
    /// </summary>
    private static string HistoryExportPrefix(HistoryViewState history) =>
        history.Kind switch
        {
            EventJournalKind.Alarm => "alarm-history",
            EventJournalKind.Occurrence => "occurrence-history",
            _ => "interlock-history",
        };
    /// <summary>
    /// The bytes are wrapped in a DotNetStreamReference, so JS interop streams them to the browser
    /// instead of sending them as one argument. With leaveOpen false, disposing the reference also
    /// closes the stream. Any failure, including a JS error, becomes an Export_Failed feed message
    /// instead of an exception.
    /// </summary>
    private async Task StreamHistoryToBrowserAsync(
        string fileName, string contentType, byte[] bytes, int rowCount)
    {
        try
        {
            await using var stream = new MemoryStream(bytes);
            using var streamRef = new DotNetStreamReference(stream, leaveOpen: false);
            // Hands the file name, content type and stream to the browser-side save function.
            await JS.InvokeVoidAsync("fentatiaDownload.saveAsFile", fileName, contentType, streamRef);
            // This runs only after the JS call returns. A rowCount of 1 selects Export_EventsOne;
            // 0, 2 or more select Export_EventsMany.
            Feed.Report(L[rowCount == 1 ? "Export_EventsOne" : "Export_EventsMany", rowCount, fileName]);
        }
        catch
        {
            Feed.Report(L["Export_Failed"], isError: true);
        }
    }
    /// <summary>
    /// The table uses the shorter date-and-time form, while HistoryFullTimestamp gives the full
    /// timestamp. Both read the page's Localization.
    /// </summary>
    private string HistoryTimestamp(IEventJournalEntry entry) => DateTimeReadout.DateAndTime(entry.At, Localization);
    private string HistoryFullTimestamp(IEventJournalEntry entry) =>
        HistoryFullTimestamp(entry.At);

    private string HistoryFullTimestamp(DateTimeOffset at) =>
        DateTimeReadout.Timestamp(at, Localization);

    /// <summary>
    /// This is a static form, so the static builders can call it, and it accepts a null
    /// localization service.
    /// </summary>
    private static string ExportTimestamp(DateTimeOffset at, ILocalizationService? localization) =>
        DateTimeReadout.Timestamp(at, localization);

    /// <summary>
    /// Gives one level string per kind: an alarm's priority, an occurrence's severity, or an
    /// interlock's event kind. Any other entry type gets "Unknown". HistoryLevelText passes the
    /// result to HistoryLevelFilterLabel.
    /// </summary>
    private static string HistoryLevel(IEventJournalEntry entry) =>
        entry switch
        {
            AlarmEvent alarm => alarm.Priority.ToString(),
            OccurrenceEvent occurrence => occurrence.Severity.ToString(),
            StopInterlockEvent interlock => interlock.EventKind.ToString(),
            _ => "Unknown",
        };
    private string HistoryLevelText(IEventJournalEntry entry) =>
        HistoryLevelFilterLabel(HistoryLevel(entry));

    /// <summary>
    /// This invariant English summary uses the raw enum names. For example, an interlock whose
    /// QualityGood is false ends in "quality Unavailable". Entries of any other type fall back to
    /// their Message, or to an empty string.
    /// </summary>
    private static string HistorySummary(
        IEventJournalEntry entry, IStringLocalizer vocabulary) =>
        entry switch
        {
            AlarmEvent alarm => $"{AlarmStateNames.For(alarm.From, vocabulary)} → {AlarmStateNames.For(alarm.To, vocabulary)} · {alarm.Source}",
            OccurrenceEvent occurrence =>
                $"{occurrence.EventKind} · obs {occurrence.ObservationSequence} ({occurrence.ObservationReason}) · {occurrence.ModelName} / {occurrence.UnitName} · {OccurrenceScopeContext(occurrence)}",
            StopInterlockEvent interlock =>
                $"{interlock.EventKind} · {interlock.ModelName} / {interlock.UnitName} · {interlock.SourceName} = {ObservedValue(interlock)} · quality {(interlock.QualityGood ? "Good" : "Unavailable")}",
            _ => entry.Message ?? string.Empty,
        };
    /// <summary>
    /// This is the localized counterpart of HistorySummary and carries the same fields. Each piece
    /// goes through its text helper and is then placed into the Summary_* resource format strings.
    /// </summary>
    private string HistorySummaryText(IEventJournalEntry entry) =>
        entry switch
        {
            AlarmEvent alarm => L["Summary_Alarm", AlarmStateNames.For(alarm.From, Vocabulary),
                AlarmStateNames.For(alarm.To, Vocabulary), AlarmSourceText(alarm.Source, L)],
            OccurrenceEvent occurrence => L["Summary_Occurrence", OccurrenceTransitionText(occurrence.EventKind),
                occurrence.ObservationSequence, OccurrenceSessionText(occurrence.ObservationReason),
                occurrence.ModelName, occurrence.UnitName, OccurrenceScopeContextText(occurrence)],
            StopInterlockEvent interlock => L["Summary_Interlock", HistoryLevelText(interlock),
                interlock.ModelName, interlock.UnitName, interlock.SourceName,
                ObservedValueText(interlock), interlock.QualityGood ? L["Quality_Good"].Value : L["Quality_Unavailable"].Value],
            _ => entry.Message ?? string.Empty,
        };
    /// <summary>
    /// Returns the localized name of the AlarmSourceWords item whose Source equals the given source
    /// exactly, by ordinal comparison. Any other source is returned unchanged. The Source: not null
    /// pattern tells a real hit apart from the default value FirstOrDefault returns when nothing
    /// matches.
    /// </summary>
    internal static string AlarmSourceText(string source, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return AlarmSourceWords.FirstOrDefault(origin =>
            string.Equals(source, origin.Source, StringComparison.Ordinal)) is { Source: not null } known ?
                text[known.Name].Value : source;
    }
    /// <summary>
    /// Does the reverse of AlarmSourceText: it returns the raw Source values whose localized name
    /// contains the search term. For example, " temp " becomes "TEMP", which matches a name
    /// "Temperature" because the name is upper-cased to "TEMPERATURE" before the ordinal Contains.
    /// A null or blank term returns an empty list, and matches keep the order of AlarmSourceWords.
    /// </summary>
    internal static IReadOnlyList<string> AlarmSourcesNamedBy(
        string? term, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (string.IsNullOrWhiteSpace(term))
            return [];

        var folded = term.Trim().ToUpperInvariant();
        var matches = new List<string>();
        matches.AddRange(AlarmSourceWords
            .Where(origin => text[origin.Name].Value.ToUpperInvariant().Contains(folded, StringComparison.Ordinal))
            .Select(origin => origin.Source));
        return matches.AsReadOnly();
    }
    /// <summary>
    /// Cleared, Unavailable and Restored get their own keys in OccurrenceText, and every other kind
    /// falls back to the Activated key.
    /// </summary>
    private string OccurrenceTransitionText(OccurrenceEventKind kind) =>
        OccurrenceText[kind switch
        {
            OccurrenceEventKind.Cleared => "Histories_TransitionCleared",
            OccurrenceEventKind.Unavailable => "Histories_TransitionUnavailable",
            OccurrenceEventKind.Restored => "Histories_TransitionRestored",
            _ => "Histories_TransitionActivated",
        }];
    /// <summary>
    /// RunStarted and any reason not listed here share the Reason_RunStarted key.
    /// </summary>
    private string OccurrenceSessionText(OccurrenceObservationReason reason) =>
        L[reason switch
        {
            OccurrenceObservationReason.RunResumed => "Reason_RunResumed",
            OccurrenceObservationReason.OutsideRunResumed => "Reason_OutsideRunResumed",
            OccurrenceObservationReason.DefinitionChanged => "Reason_DefinitionChanged",
            OccurrenceObservationReason.WatcherStarted => "Reason_WatcherStarted",
            _ => "Reason_RunStarted",
        }];
    /// <summary>
    /// This invariant label is used by the CSV and JSON exports. Every scope other than Run counts
    /// as "Outside run".
    /// </summary>
    private static string OccurrenceScopeLabel(OccurrenceEvent occurrence) =>
        occurrence.Scope is OccurrenceEventScope.Run ? "Run" : "Outside run";

    private string OccurrenceScopeText(OccurrenceEvent occurrence) =>
        occurrence.Scope is OccurrenceEventScope.Run ? L["Scope_Run"] : L["Scope_OutsideRun"];

    /// <summary>
    /// Adds the procedure name only in Run scope and only when the name is not blank. For example,
    /// a procedure "Bake" gives "Run · Bake", and a blank name gives just "Run". Outside a run the
    /// procedure is ignored.
    /// </summary>
    private static string OccurrenceScopeContext(OccurrenceEvent occurrence) =>
        occurrence.Scope is OccurrenceEventScope.Run
            ? string.IsNullOrWhiteSpace(occurrence.ProcedureName)
                ? "Run"
                : "Run · " + occurrence.ProcedureName
            : "Outside run";

    /// <summary>
    /// This follows the same branching as OccurrenceScopeContext, but with resource strings.
    /// ProcedureName is non-blank on the Scope_RunWithProcedure branch.
    /// </summary>
    private string OccurrenceScopeContextText(OccurrenceEvent occurrence) =>
        occurrence.Scope is OccurrenceEventScope.Run
            ? string.IsNullOrWhiteSpace(occurrence.ProcedureName)
                ? L["Scope_Run"]
                : L["Scope_RunWithProcedure", occurrence.ProcedureName!]
            : L["Scope_OutsideRun"];

    /// <summary>
    /// Passes the page's Localization and Vocabulary on to the overload that takes them.
    /// </summary>
    private string HistoryEntryText(IEventJournalEntry entry) =>
        HistoryEntryText(entry, Localization, Vocabulary);
}
