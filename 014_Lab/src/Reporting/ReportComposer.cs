/*
 * Builds the content of a QuestPDF run report and the localized text and colors it shows. The
 * occurrence timeline is built from event rows plus one boundary row per later observation
 * session, then sorted into display order. Each section composer fills a small helper object
 * (owner, data, formatters) and passes that helper's method to QuestPDF as the table, row or
 * column callback. Enum-to-text and enum-to-color mappings and the shared cell styles are static
 * helpers used across sections.
 */
using Admission;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.Extensions.Localization;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Reporting;

internal sealed partial class ReportComposer
{
    /// <summary>
    /// Returns one row per event plus one boundary row for each later observation session returned
    /// by LaterSessions. A boundary row comes from the recorded marker when one exists, otherwise
    /// from the earliest matching event.
    /// </summary>
    internal static IReadOnlyList<OccurrenceEventReportRow> BuildOccurrenceTimeline(
        IReadOnlyList<RunOccurrenceEvent> events,
        IReadOnlyList<RunOccurrenceObservationMarker> observationSessions,
        IStringLocalizer text)
    {
        // Supplies the start time and sequence used as the first sort keys; its TimeLookup must be
        // assigned before the final sort runs.
        var timeResolver = new OccurrenceTimeResolver();
        ArgumentNullException.ThrowIfNull(events);
        ArgumentNullException.ThrowIfNull(observationSessions);
        ArgumentNullException.ThrowIfNull(text);

        // Duplicate markers for the same occurrence and observation pair collapse to the last one
        // in input order.
        var markers = observationSessions
            .GroupBy(marker => (marker.OccurrenceId, marker.ObservationId))
            .ToDictionary(group => group.Key, group => group.Last());
        var observations = OccurrenceObservationSessionOrdering.LaterSessions(
            events,
            observationSessions);
        timeResolver.TimeLookup = OccurrenceObservationSessionOrdering.TimelinePositions(
            events,
            observationSessions);
        // Each occurrence gets its first non-blank OccurrenceName, e.g. null, "" and "Pump" give
        // "Pump"; if every name is blank, the occurrence id string is used.
        var names = events.GroupBy(item => item.OccurrenceId)
            .ToDictionary(group => group.Key, group => group.Select(item => item.OccurrenceName)
                .FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) ?? group.Key.ToString());

        var reportable = events
            .Select(OccurrenceEventReportRow.FromEvent)
            .ToList();
        foreach (var observation in observations)
        {
            // A fresh matcher per session; its Matches method filters events for the synthesised
            // fallback below.
            var matcher = new ObservationMatcher();
            matcher.Key = observation;
            if (markers.TryGetValue(matcher.Key, out var marker))
            {
                reportable.Add(OccurrenceEventReportRow.FromBoundary(
                    marker.OccurrenceId,
                    marker.ObservationId,
                    marker.ObservationStartedAt,
                    names.GetValueOrDefault(marker.OccurrenceId),
                    ObservationReasonText(marker.ObservationReason, text)));
                // A recorded marker takes precedence, so no second boundary row is synthesised for
                // this session.
                continue;
            }

            // Earliest matching event by time, with ObservationSequence breaking ties between
            // events at the same instant.
            var synthesisedFact = events
                .Where(matcher.Matches)
                .OrderBy(item => item.At)
                .ThenBy(item => item.ObservationSequence)
                .FirstOrDefault();
            // When no event matches either, the session produces no boundary row at all.
            if (synthesisedFact is not null)
            {
                reportable.Add(OccurrenceEventReportRow.FromBoundary(
                    synthesisedFact.OccurrenceId,
                    synthesisedFact.ObservationId,
                    synthesisedFact.ObservationStartedAt,
                    synthesisedFact.OccurrenceName,
                    ObservationReasonText(synthesisedFact.ObservationReason, text)));
            }
        }

        // Sorts by resolved start, then occurrence, resolved sequence, boundary order,
        // observation, observation sequence and finally event id, which breaks any remaining ties.
        return
        [
            .. reportable
                .OrderBy(timeResolver.ResolveStart)
                .ThenBy(row => row.OccurrenceId)
                .ThenBy(timeResolver.ResolveSequence)
                .ThenBy(ReportFormatting.Instance.GetRowBoundaryOrder)
                .ThenBy(row => row.ObservationId)
                .ThenBy(ReportFormatting.Instance.GetRowObservationSequence)
                .ThenBy(ReportFormatting.Instance.GetRowEventId),
        ];
    }

    /// <summary>
    /// Returns the later of the row time and the position time, e.g. row at 10:00 with position
    /// 10:05 gives 10:05. The indexer throws if the pair has no entry.
    /// </summary>
    private static DateTimeOffset EffectiveStart(
        OccurrenceEventReportRow row,
        IReadOnlyDictionary<(Guid, Guid), (int, DateTimeOffset)> positions)
    {
        var position = positions[(row.OccurrenceId, row.ObservationId)];
        return row.At > position.Item2 ? row.At : position.Item2;
    }

    /// <summary>
    /// Any reason not listed, including a run start, maps to the run-started text.
    /// </summary>
    private static string ObservationReasonText(OccurrenceObservationReason reason, IStringLocalizer text)
    {
        var key = reason switch
        {
            OccurrenceObservationReason.RunResumed => "Report_ObservationRunResumed",
            OccurrenceObservationReason.OutsideRunResumed => "Report_ObservationOutsideRunResumed",
            OccurrenceObservationReason.DefinitionChanged => "Report_ObservationDefinitionChanged",
            OccurrenceObservationReason.WatcherStarted => "Report_ObservationWatcherStarted",
            _ => "Report_ObservationRunStarted",
        };
        return text[key];
    }

    /// <summary>
    /// The header composer receives the recipe writes, a target resolver and an alias resolver
    /// built from the same channels, and the station decimal separator; QuestPDF then calls
    /// ComposeHeader to fill the table.
    /// </summary>
    private void ComposeCriteria(
        ColumnDescriptor column,
        IReadOnlyList<RunRecipeWrite> writes,
        IEnumerable<DaqChannelSnapshot> channels)
    {
        var header = new HeaderCellsComposer();
        header.Owner = this;
        header.Writes = writes;
        ComposeSectionTitle(column, ReportSectionNames.For(ReportSectionKind.Recipe, processTextLocalizer));
        header.StatusFormatter = new RecipeTargetResolver(channels);
        header.ChannelFormatter = new ChannelAliasResolver(channels);
        header.Separator = StationDecimal.Of(localization);
        column.Item().Table(header.ComposeHeader);
    }

    /// <summary>
    /// Adds a caption line, then the planned rows table only when the recipe has rows. The
    /// finalization caption and table are added only when finalization rows exist.
    /// </summary>
    private void ComposePlannedRecipe(ColumnDescriptor column, RecipeResolver plannedRun)
    {
        var finalization = new FinalizationTableComposer();
        finalization.composer = this;
        finalization.plannedRun = plannedRun;
        ComposeSectionTitle(column, ReportSectionNames.PlannedRecipe(processTextLocalizer));
        column.Item()
            .PaddingBottom(2)
            .Text(processTextLocalizer["Report_PlannedRecipeLine"].Value)
            .FontSize(8)
            .FontColor(Colors.Grey.Darken1);
        if (finalization.plannedRun.Rows.Count > 0)
        {
            var rows = new PlannedRowsComposer();
            rows.finalization = finalization;
            // Stage and duration columns are shown only for temporal recipes.
            rows.showStageAndDuration = rows.finalization.plannedRun.Kind == RecipeKind.Temporal;
            column.Item().Table(rows.ComposeTable);
        }

        if (finalization.plannedRun.FinalizationRows.Count == 0)
        {
            return;
        }

        column.Item()
            .PaddingTop(8)
            .PaddingBottom(2)
            .Text(processTextLocalizer["Report_FinalizationLine"].Value)
            .FontSize(8)
            .FontColor(Colors.Grey.Darken1);
        column.Item().Table(finalization.ComposeTable);
    }

    /// <summary>
    /// The comments table is filled by CommentsTableComposer through its ComposeTable callback.
    /// </summary>
    private void ComposeComments(ColumnDescriptor column, IReadOnlyList<RunComment> comments)
    {
        var commentsTable = new CommentsTableComposer();
        commentsTable.composer = this;
        commentsTable.comments = comments;
        ComposeSectionTitle(column, ReportSectionNames.For(ReportSectionKind.Comments, processTextLocalizer));
        column.Item().Table(commentsTable.ComposeTable);
    }

    /// <summary>
    /// The signature row sits 16 points below the section title and is filled from the run history.
    /// </summary>
    private void ComposeSignatures(ColumnDescriptor column, DaqHistory history)
    {
        var signatures = new SignatureRowComposer();
        signatures.history = history;
        signatures.composer = this;
        ComposeSectionTitle(column, processTextLocalizer["Report_SignaturesTitle"]);
        column.Item().PaddingTop(16).Row(signatures.ComposeSignatureRow);
    }

    /// <summary>
    /// Shared title style for every report section: 11 pt semibold with spacing above.
    /// </summary>
    private static void ComposeSectionTitle(ColumnDescriptor column, string title)
    {
        column.Item()
            .PaddingTop(14)
            .PaddingBottom(2)
            .Text(title)
            .FontSize(11)
            .SemiBold();
    }

    /// <summary>
    /// Header cell style: light grey background, bottom border and semibold text.
    /// </summary>
    private static IContainer SectionHeaderStyle(IContainer container)
    {
        return container
            .Background(Colors.Grey.Lighten3)
            .BorderBottom(1)
            .BorderColor(Colors.Grey.Medium)
            .PaddingVertical(3)
            .PaddingHorizontal(4)
            .DefaultTextStyle(ReportFormatting.Instance.ApplySemiBoldStyle);
    }

    /// <summary>
    /// Row style with a thin light border separating consecutive data rows.
    /// </summary>
    private static IContainer SubtleRowStyle(IContainer container)
    {
        return container
            .BorderBottom(0.5f)
            .BorderColor(Colors.Grey.Lighten2)
            .PaddingVertical(2)
            .PaddingHorizontal(4);
    }

    /// <summary>
    /// Label cells use the muted text style so values stand out beside them.
    /// </summary>
    private static IContainer LabelCellStyle(IContainer container)
    {
        return container
            .PaddingVertical(2)
            .PaddingHorizontal(4)
            .DefaultTextStyle(ReportFormatting.Instance.ApplyMutedTextStyle);
    }

    private static IContainer ValueCellStyle(IContainer container)
    {
        return container
            .PaddingVertical(2)
            .PaddingHorizontal(4);
    }

    /// <summary>
    /// Formats with the report localization, so dates follow the same culture as the rest of the
    /// report.
    /// </summary>
    private string FormatTimestamp(DateTimeOffset at)
    {
        return DateTimeReadout.DateAndTime(at, localization);
    }

    /// <summary>
    /// Verdicts not listed, such as no verdict, map to the "Verdict_None" text.
    /// </summary>
    internal static string VerdictText(RunVerdict verdict, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var key = verdict switch
        {
            RunVerdict.Ok => "Verdict_Ok",
            RunVerdict.Nok => "Verdict_Nok",
            RunVerdict.Indeterminate => "Verdict_Indeterminate",
            _ => "Verdict_None",
        };
        return text[key];
    }

    /// <summary>
    /// Only an interlock stop has a localized explanation; every other reason shows a dash.
    /// </summary>
    internal static string TerminationText(RunTerminationReason reason, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (reason != RunTerminationReason.StopInterlock)
        {
            return "—";
        }

        return text["Termination_Interlock"].Value;
    }

    /// <summary>
    /// Unlisted verdicts get dark grey; the QuestPDF color is cast to a string for callers.
    /// </summary>
    private static string VerdictColor(RunVerdict verdict)
    {
        Color color = verdict switch
        {
            RunVerdict.Ok => Colors.Green.Darken2,
            RunVerdict.Nok => Colors.Red.Darken2,
            RunVerdict.Indeterminate => Colors.Orange.Darken2,
            _ => Colors.Grey.Darken1,
        };
        return (string)color;
    }

    /// <summary>
    /// An indeterminate outcome with an error message passes the error as a format argument; any
    /// other outcome not Ok or Nok reads as indeterminate, though OutcomeColor gives such values
    /// grey.
    /// </summary>
    internal static string CriterionText(RunCriterionResult result, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(text);
        if (result.Outcome == CriterionOutcome.Indeterminate && !string.IsNullOrEmpty(result.Error))
        {
            return text["Report_OutcomeIndeterminate", result.Error];
        }

        var key = result.Outcome switch
        {
            CriterionOutcome.Ok => "Verdict_Ok",
            CriterionOutcome.Nok => "Verdict_Nok",
            _ => "Verdict_Indeterminate",
        };
        return text[key];
    }

    /// <summary>
    /// Kinds not listed, including activation, map to the activated text.
    /// </summary>
    internal static string EventKindText(OccurrenceEventKind kind, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var key = kind switch
        {
            OccurrenceEventKind.Cleared => "Report_TransitionCleared",
            OccurrenceEventKind.Unavailable => "Report_TransitionUnavailable",
            OccurrenceEventKind.Restored => "Report_TransitionRestored",
            _ => "Report_TransitionActivated",
        };
        return text[key];
    }

    /// <summary>
    /// Matches VerdictColor: green for Ok, red for Nok, orange for indeterminate, grey otherwise.
    /// </summary>
    private static string OutcomeColor(CriterionOutcome outcome)
    {
        Color color = outcome switch
        {
            CriterionOutcome.Ok => Colors.Green.Darken2,
            CriterionOutcome.Nok => Colors.Red.Darken2,
            CriterionOutcome.Indeterminate => Colors.Orange.Darken2,
            _ => Colors.Grey.Darken1,
        };
        return (string)color;
    }

    /// <summary>
    /// Writes four cells, label and value twice; null values print as a dash. The holder is passed
    /// by ref so every call adds to the same table.
    /// </summary>
    private static void ComposeIdentityPair(
        string leftLabel,
        string leftValue,
        string rightLabel,
        string rightValue,
        ref TableHolder holder)
    {
        holder.Table.Cell().Element(LabelCellStyle).Text(leftLabel);
        holder.Table.Cell().Element(ValueCellStyle).Text(leftValue ?? "—");
        holder.Table.Cell().Element(LabelCellStyle).Text(rightLabel);
        holder.Table.Cell().Element(ValueCellStyle).Text(rightValue ?? "—");
    }

    /// <summary>
    /// Pads with two empty cells so the row has the same four-cell width as ComposeIdentityPair.
    /// </summary>
    private static void ComposeLabelValue(string label, string value, ref TableHolder holder)
    {
        holder.Table.Cell().Element(LabelCellStyle).Text(label);
        holder.Table.Cell().Element(ValueCellStyle).Text(value ?? "—");
        holder.Table.Cell().Element(LabelCellStyle).Text(string.Empty);
        holder.Table.Cell().Element(ValueCellStyle).Text(string.Empty);
    }

    /// <summary>
    /// Builds a column cell through FooterComposer, with the title and the given name as its note.
    /// </summary>
    internal static void ComposeDetailCell(IContainer container, string title, string name)
    {
        var footer = new FooterComposer();
        footer.title = title;
        footer.note = name;
        container.Column(footer.ComposeCell);
    }

    internal sealed partial class ChannelAliasResolver
    {
        /// <summary>
        /// Alias lookup keyed by channel name, filled from the channels passed to the resolver.
        /// </summary>
        private readonly Dictionary<string, string> aliasByName;
    }
}
