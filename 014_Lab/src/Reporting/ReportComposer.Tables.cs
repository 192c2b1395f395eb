/*
 * Nested helpers of ReportComposer that lay out the report's QuestPDF tables and a few small text
 * and lookup pieces. Each table helper is filled through its public fields, which start as null!
 * placeholders and must be set first. Its methods are then handed to QuestPDF as delegates for the
 * column definition, the header and the body. The helpers read the localizer and timestamp
 * formatting from the enclosing ReportComposer. Within each table, the number and order of cells
 * written per row must match the header cells and the column definition, because QuestPDF fills
 * cells left to right and wraps to the next row.
 */
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using Microsoft.Extensions.Localization;
using QuestPDF.Fluent;
using QuestPDF.Helpers;

namespace Reporting;

internal sealed partial class ReportComposer
{
    private sealed partial class CriteriaHeaderComposer
    {
        /// <summary>
        /// Writes seven header cells, in this order, for the criteria table; the matching column
        /// definition and body rows are expected to follow the same order.
        /// </summary>
        internal void ComposeCriteriaHeader(TableCellDescriptor header)
        {
            header.Cell().Element(SectionHeaderStyle).Text(Composer.processTextLocalizer["Report_ColumnCriterion"].Value);
            header.Cell().Element(SectionHeaderStyle).Text(Composer.processTextLocalizer["Report_ColumnChannel"].Value);
            header.Cell().Element(SectionHeaderStyle).Text(Composer.processTextLocalizer["Report_ColumnLimits"].Value);
            header.Cell().Element(SectionHeaderStyle).Text(Composer.processTextLocalizer["Report_ColumnSeverity"].Value);
            header.Cell().Element(SectionHeaderStyle).Text(Composer.processTextLocalizer["Report_ColumnEvidence"].Value);
            header.Cell().Element(SectionHeaderStyle).Text(Composer.processTextLocalizer["Report_ColumnAffected"].Value);
            header.Cell().Element(SectionHeaderStyle).Text(Composer.processTextLocalizer["Report_ColumnOutcome"].Value);
        }
    }

    /// <summary>
    /// Lays out one row per occurrence episode: name and severity, start, status, active time
    /// and the time the signal was unavailable.
    /// </summary>
    private sealed class OccurrenceTableComposer
    {
        /// <summary>
        /// Enclosing composer that supplies the localizer, timestamp formatting and episode
        /// descriptions; it must be set before ComposeTable runs.
        /// </summary>
        public ReportComposer Owner = null!;

        public IReadOnlyList<OccurrenceEpisode> Episodes = null!;

        /// <summary>
        /// Writes exactly five cells per episode, matching the five header cells in ComposeHeader,
        /// so each episode fills one row.
        /// </summary>
        internal void ComposeTable(TableDescriptor table)
        {
            table.ColumnsDefinition(ReportFormatting.Instance.DefineNarrowTableColumns);
            table.Header(ComposeHeader);
            IStringLocalizer<ProcessStrings> loc = Owner.processTextLocalizer;
            foreach (OccurrenceEpisode episode in Episodes)
            {
                // The first cell stacks the episode name in semibold over a small grey line of
                // severity and message.
                table.Cell().Element(SubtleRowStyle).Column(column =>
                {
                    column.Item().Text(episode.OccurrenceName).SemiBold();
                    // Joins the localized severity name and the message with " · ", using an em
                    // dash when there is no message.
                    column.Item().Text(ProcessOptionNames.For(episode.Severity, loc) + " · " + (episode.Message ?? "—"))
                        .FontSize(7f).FontColor(Colors.Grey.Darken1);
                });
                // An episode with no StartedAt shows the localized "unknown" text instead of a
                // timestamp.
                table.Cell().Element(SubtleRowStyle).Text(episode.StartedAt is { } started
                    ? Owner.FormatTimestamp(started)
                    : loc["Episode_Unknown"].Value);
                // The episode description is passed to ComposeSegmentedCell rather than written as
                // a single text line.
                ComposeSegmentedCell(table.Cell().Element(SubtleRowStyle), Owner.DescribeEpisode(episode));
                ComposeSubtitle(table.Cell().Element(SubtleRowStyle), OccurrenceEpisodePresentation.ActiveDurationText(episode, loc));
                ComposeSubtitle(table.Cell().Element(SubtleRowStyle),
                    OccurrenceEpisodePresentation.UnavailableDurationText(episode, loc));
            }
        }

        internal void ComposeHeader(TableCellDescriptor header)
        {
            IStringLocalizer<ProcessStrings> loc = Owner.processTextLocalizer;
            header.Cell().Element(SectionHeaderStyle).Text(loc["Report_ColumnOccurrence"].Value);
            header.Cell().Element(SectionHeaderStyle).Text(loc["Report_ColumnStarted"].Value);
            header.Cell().Element(SectionHeaderStyle).Text(loc["Report_ColumnEndStatus"].Value);
            header.Cell().Element(SectionHeaderStyle).Text(loc["Report_ColumnActiveTime"].Value);
            header.Cell().Element(SectionHeaderStyle).Text(loc["Report_ColumnSignalUnavailable"].Value);
        }
    }

    /// <summary>
    /// Writes each " · "-separated segment of <see cref="Text"/> on its own line.
    /// </summary>
    private sealed class SegmentedTextComposer
    {
        public string Text = null!;

        /// <summary>
        /// Splitting on the exact " · " separator turns "Ended · 12 s" into two lines, "Ended" and
        /// "12 s". A text without the separator stays on a single line.
        /// </summary>
        internal void ComposeSegments(ColumnDescriptor column)
        {
            foreach (string segment in Text.Split(" · "))
            {
                column.Item().Text(segment);
            }
        }
    }

    /// <summary>
    /// Writes the first part as the main line and, when present, the second part as a small grey line.
    /// </summary>
    private sealed class PairTextComposer
    {
        public string[] Parts = null!;

        /// <summary>
        /// Parts must hold at least one element. Any element after the second is ignored.
        /// </summary>
        internal void ComposePairText(ColumnDescriptor column)
        {
            column.Item().Text(Parts[0]);
            if (Parts.Length > 1)
            {
                column.Item().Text(Parts[1]).FontSize(7f).FontColor(Colors.Grey.Darken1);
            }
        }
    }

    /// <summary>
    /// Lays out the occurrence event log; boundary rows span the whole table as an italic note.
    /// </summary>
    private sealed class EventTableComposer
    {
        public ReportComposer Owner = null!;

        public IReadOnlyList<OccurrenceEventReportRow> Entries = null!;

        /// <summary>
        /// Each entry produces either one full-width boundary note or five ordinary cells, so rows
        /// always stay aligned with the five header columns.
        /// </summary>
        internal void ComposeTable(TableDescriptor table)
        {
            table.ColumnsDefinition(ReportFormatting.Instance.DefineEventTableColumns);
            table.Header(ComposeHeader);
            IStringLocalizer<ProcessStrings> loc = Owner.processTextLocalizer;
            foreach (OccurrenceEventReportRow entry in Entries)
            {
                string? boundary = entry.Boundary;
                // A non-null Boundary marks the row as a note, and its Event is not read.
                // Otherwise the row's data comes from Event.
                if (boundary is not null)
                {
                    // When the boundary row has no occurrence name, the "Occurrence" column title
                    // is used as the name.
                    string name = entry.OccurrenceName ?? loc["Report_ColumnOccurrence"].Value;
                    // Spanning five columns makes this single cell take up a whole row of the
                    // event table.
                    table.Cell().ColumnSpan(5).Background(Colors.Grey.Lighten4).PaddingVertical(2).PaddingHorizontal(4)
                        .Text($"↳ {Owner.FormatTimestamp(entry.At)} · {name} · {boundary}")
                        .Italic().FontColor(Colors.Grey.Darken1);
                }
                else
                {
                    RunOccurrenceEvent occurrence = entry.Event;
                    table.Cell().Element(SubtleRowStyle).Text(Owner.FormatTimestamp(occurrence.At));
                    table.Cell().Element(SubtleRowStyle).Text(occurrence.OccurrenceName);
                    table.Cell().Element(SubtleRowStyle).Text(EventKindText(occurrence.Kind, loc));
                    table.Cell().Element(SubtleRowStyle).Text(ProcessOptionNames.For(occurrence.Severity, loc));
                    // A missing message is shown as an em dash so the cell is never empty.
                    table.Cell().Element(SubtleRowStyle).Text(occurrence.Message ?? "—");
                }
            }
        }

        internal void ComposeHeader(TableCellDescriptor header)
        {
            IStringLocalizer<ProcessStrings> loc = Owner.processTextLocalizer;
            header.Cell().Element(SectionHeaderStyle).Text(loc["Report_ColumnTime"].Value);
            header.Cell().Element(SectionHeaderStyle).Text(loc["Report_ColumnOccurrence"].Value);
            header.Cell().Element(SectionHeaderStyle).Text(loc["Report_ColumnTransition"].Value);
            header.Cell().Element(SectionHeaderStyle).Text(loc["Report_ColumnSeverity"].Value);
            header.Cell().Element(SectionHeaderStyle).Text(loc["Report_ColumnMessage"].Value);
        }
    }

    /// <summary>
    /// Looks up start times and sequence numbers for event rows by their occurrence and observation
    /// ids. TimeLookup must be set first.
    /// </summary>
    private sealed class OccurrenceTimeResolver
    {
        public IReadOnlyDictionary<(Guid OccurrenceId, Guid ObservationId), (int Sequence, DateTimeOffset Timestamp)> TimeLookup = null!;

        internal DateTimeOffset ResolveStart(OccurrenceEventReportRow row)
        {
            return EffectiveStart(row, TimeLookup);
        }

        /// <summary>
        /// Reads the indexer directly, so a row whose id pair is not in TimeLookup throws
        /// KeyNotFoundException instead of returning a default.
        /// </summary>
        internal int ResolveSequence(OccurrenceEventReportRow row)
        {
            return TimeLookup[(row.OccurrenceId, row.ObservationId)].Sequence;
        }
    }

    private sealed class ObservationMatcher
    {
        /// <summary>
        /// Id pair that an event must equal on both parts to match.
        /// </summary>
        public (Guid OccurrenceId, Guid ObservationId) Key;

        /// <summary>
        /// Returns true only when both the occurrence id and the observation id are equal.
        /// </summary>
        internal bool Matches(RunOccurrenceEvent occurrence)
        {
            return occurrence.OccurrenceId == Key.OccurrenceId && occurrence.ObservationId == Key.ObservationId;
        }
    }

    /// <summary>
    /// Lays out the recipe writes applied during the run with their channel, value, target and result.
    /// </summary>
    private sealed partial class HeaderCellsComposer
    {
        public ReportComposer Owner = null!;

        public IReadOnlyList<RunRecipeWrite> Writes = null!;

        public ChannelAliasResolver ChannelFormatter = null!;

        public DecimalSeparatorStyle Separator;

        public RecipeTargetResolver StatusFormatter = null!;

        /// <summary>
        /// Writes five cells per recipe write, using the column definition, header and resolvers
        /// set in the fields above.
        /// </summary>
        internal void ComposeHeader(TableDescriptor table)
        {
            table.ColumnsDefinition(ReportFormatting.Instance.DefineOccurrenceColumns);
            table.Header(ComposeHeaders);
            IStringLocalizer<ProcessStrings> loc = Owner.processTextLocalizer;
            foreach (RunRecipeWrite? write in Writes)
            {
                // Picks the result text in priority order. Succeeded wins over Superseded, which
                // wins over a failure. A failure includes the error text only when Error is
                // non-empty; otherwise the plain failure text is used.
                LocalizedString result = write is null
                    ? loc["Report_WriteFailed"]
                    : write.Succeeded
                        ? loc["Report_WriteOk"]
                        : write.Superseded
                            ? loc["Report_WriteSuperseded"]
                            : string.IsNullOrEmpty(write.Error)
                                ? loc["Report_WriteFailed"]
                                : loc["Report_WriteFailedWithError", write.Error!];

                table.Cell().Element(SubtleRowStyle).Text(Owner.FormatTimestamp(write!.WrittenAt));
                table.Cell().Element(SubtleRowStyle).Text(ChannelFormatter.Resolve(write.ChannelName));
                // The value is shown with the configured decimal separator style.
                table.Cell().Element(SubtleRowStyle).Text(StationDecimal.Show(write.Value, Separator));
                table.Cell().Element(SubtleRowStyle).Text(StatusFormatter.ResolveTarget(write));
                // Succeeded and superseded writes are shown in dark grey, and all other writes in
                // dark red.
                table.Cell().Element(SubtleRowStyle).Text(result.Value)
                    .FontColor(write.Succeeded || write.Superseded ? Colors.Grey.Darken2 : Colors.Red.Darken2);
            }
        }
    }
}
