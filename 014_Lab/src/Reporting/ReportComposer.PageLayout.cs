/*
 * Lays out one run report as a QuestPDF document. ReportPageLayout holds everything the page needs
 * in public fields, which must be set before ComposeDocument is called; QuestPDF then calls its
 * header, body and footer callbacks. The body always starts with the run identification, then
 * walks the template's section kinds in order and passes each non-empty section to a method on the
 * enclosing ReportComposer. The nested IdentificationSection, MetadataSection and
 * CriteriaHeaderComposer classes carry their data in fields in the same way and fill QuestPDF
 * tables. Labels come from the composer's processTextLocalizer.
 */
using Admission;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.History;
using Microsoft.Extensions.Localization;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Reporting;

internal sealed partial class ReportComposer
{
    /// <summary>The page frame of a run report: header, the sections in the template's order, and the footer.</summary>
    private sealed class ReportPageLayout
    {
        /// <summary>
        /// Only TopLeft, TopRight, BottomLeft and BottomRight draw a logo, and each of these
        /// dereferences LogoBytes with "!", so LogoBytes must be set whenever one of them is
        /// chosen.
        /// </summary>
        public ReportLogoPlacement LogoPlacement;
        public byte[]? LogoBytes;
        public string ReportTitle = null!;
        /// <summary>
        /// Fields marked null! must be assigned before ComposeDocument runs, or composing throws a
        /// NullReferenceException.
        /// </summary>
        public ReportComposer Composer = null!;
        public DaqHistory History = null!;
        public ReportTemplate Template = null!;
        public string? Subtitle;
        public RunImportReceipt? ImportReceipt;
        public IReadOnlyList<ReportSectionKind> SectionKinds = null!;
        public IReadOnlyList<RunMetadataValue> MetadataValues = null!;
        public RunChartImage Figure;
        public ChartFraming FigureCaption = null!;
        public IReadOnlyList<RunCriterionResult> CriteriaResults = null!;
        public IReadOnlyList<OccurrenceEpisode> OccurrenceEpisodes = null!;
        public IReadOnlyList<RunOccurrenceEvent> OccurrenceEvents = null!;
        public IReadOnlyList<RunOccurrenceObservationMarker> ObservationMarkers = null!;
        /// <summary>
        /// In the Recipe section, a non-null SingleRecipeWrite takes precedence, and RecipeWrites
        /// is then ignored.
        /// </summary>
        public RecipeResolver? SingleRecipeWrite;
        public IReadOnlyList<RunRecipeWrite> RecipeWrites = null!;
        public IReadOnlyList<RunComment> Comments = null!;

        internal void ComposeDocument(IDocumentContainer container)
        {
            // QuestPDF uses this one page definition for every page, so content that overflows
            // continues on new pages with the same header and footer.
            container.Page(ComposePage);
        }

        internal void ComposePage(PageDescriptor page)
        {
            page.Size(PageSizes.A4);
            // QuestPDF measures in points by default, so 36 is a half-inch margin on all four
            // sides.
            page.Margin(36);
            page.DefaultTextStyle(ReportFormatting.Instance.ApplyBodyTextStyle);
            page.Header().Column(ComposeHeader);
            page.Content().PaddingTop(8).Column(ComposeBody);
            page.Footer().Column(ComposeFooter);
        }

        internal void ComposeHeader(ColumnDescriptor column)
        {
            // Below the title row, the header text and subtitle are each skipped when null, empty
            // or whitespace; the empty item with a bottom border then closes the header with a
            // rule.
            column.Item().Row(ComposeHeaderRow);
            if (!string.IsNullOrWhiteSpace(Template.HeaderText))
            {
                column.Item().Text(Template.HeaderText).FontColor(Colors.Grey.Darken1);
            }

            if (!string.IsNullOrWhiteSpace(Subtitle))
            {
                column.Item().PaddingTop(2).Text(Subtitle).SemiBold().FontColor(Colors.Grey.Darken2);
            }

            column.Item().PaddingTop(6).BorderBottom(1).BorderColor(Colors.Grey.Medium);
        }

        internal void ComposeHeaderRow(RowDescriptor row)
        {
            if (LogoPlacement == ReportLogoPlacement.TopLeft)
            {
                // The fixed 36-point height with FitHeight scales the logo to that height and
                // keeps its aspect ratio.
                row.AutoItem().Height(36).PaddingRight(12).AlignMiddle().Image(LogoBytes!).FitHeight();
            }

            // RelativeItem takes all width that the auto-sized logo and verdict leave, so the
            // title sits between them.
            row.RelativeItem().Text(ReportTitle).FontSize(16f).SemiBold();
            row.AutoItem().AlignBottom().Text(ComposeVerdict);
            if (LogoPlacement == ReportLogoPlacement.TopRight)
            {
                row.AutoItem().Height(36).PaddingLeft(12).AlignMiddle().Image(LogoBytes!).FitHeight();
            }
        }

        internal void ComposeVerdict(TextDescriptor text)
        {
            text.Span(Composer.processTextLocalizer["Report_VerdictHeader"]).FontColor(Colors.Grey.Darken1);
            text.Span(" ");
            // The verdict's wording and colour both come from History.Verdict, through VerdictText
            // and VerdictColor.
            text.Span(VerdictText(History.Verdict, Composer.processTextLocalizer)).FontSize(12f).SemiBold()
                .FontColor(VerdictColor(History.Verdict));
        }

        internal void ComposeBody(ColumnDescriptor column)
        {
            // Identification comes first on every report, whatever order the template gives.
            Composer.ComposeRunIdentification(column, History, ImportReceipt);

            // The variable block composes the curated sections in the template's order.
            foreach (var section in SectionKinds)
            {
                // A section kind with no case here adds nothing. A kind listed twice in
                // SectionKinds is composed twice.
                switch (section)
                {
                    case ReportSectionKind.Metadata:
                        if (MetadataValues.Count > 0)
                        {
                            Composer.ComposeMetadata(column, MetadataValues);
                        }

                        break;
                    case ReportSectionKind.Chart:
                        // If there are bytes, the chart is drawn. Otherwise, an Absence message is
                        // printed under the title. If there is neither, the section produces
                        // nothing, not even its title.
                        var image = Figure.Bytes;
                        if (image is not null)
                        {
                            ComposeSectionTitle(column, FigureCaption.Title);
                            // FitWidth scales the image to the column's full width.
                            column.Item().Image(image).FitWidth();
                            if (FigureCaption.Caption is { } caption)
                            {
                                column.Item().PaddingTop(2).Text(caption).FontSize(8f).FontColor(Colors.Grey
                                    .Darken1);
                            }
                        }
                        else if (Figure.Absence is { } absence)
                        {
                            // Fail-soft: a recorded run whose curves cannot be rendered still prints a complete record.
                            ComposeSectionTitle(column, FigureCaption.Title);
                            column.Item().Text(absence).FontColor(Colors.Grey.Darken2);
                        }

                        break;
                    case ReportSectionKind.Criteria:
                        if (CriteriaResults.Count > 0)
                        {
                            Composer.ComposeCriteria(column, CriteriaResults, History.Channels);
                        }

                        break;
                    case ReportSectionKind.Occurrences:
                        if (OccurrenceEpisodes.Count > 0)
                        {
                            Composer.ComposeOccurrences(column, OccurrenceEpisodes);
                        }

                        // The audit timeline depends only on IncludeOccurrenceAudit, not on the
                        // episodes. Audit rows can therefore print even when there are no
                        // episodes, and with the flag off no timeline is built.
                        var occurrenceRows = !Template.IncludeOccurrenceAudit
                            ? Array.Empty<OccurrenceEventReportRow>()
                            : BuildOccurrenceTimeline(OccurrenceEvents, ObservationMarkers, Composer.processTextLocalizer);
                        if (occurrenceRows.Count > 0)
                        {
                            Composer.ComposeOccurrenceEvents(column, occurrenceRows);
                        }

                        break;
                    case ReportSectionKind.Recipe:
                        if (SingleRecipeWrite is not null)
                        {
                            Composer.ComposePlannedRecipe(column, SingleRecipeWrite);
                        }
                        else if (RecipeWrites.Count > 0)
                        {
                            // Several recipe writes are rendered through Composer.ComposeCriteria,
                            // together with the run's channels.
                            Composer.ComposeCriteria(column, RecipeWrites, History.Channels);
                        }

                        break;
                    case ReportSectionKind.Comments:
                        // The operator annotations in their own list; empty when there are none.
                        if (Comments.Count > 0)
                        {
                            Composer.ComposeComments(column, Comments);
                        }

                        break;
                }
            }

            // The signature block and the end marker always follow every template section, in this
            // order.
            if (Template.IncludeSignatureBlock)
            {
                Composer.ComposeSignatures(column, History);
            }

            if (Template.IncludeEndOfReport)
            {
                // The first padding leaves 14 points above the rule and the second leaves 4 points
                // between the rule and the centred end-of-report label.
                column.Item().PaddingTop(14).BorderTop(1).BorderColor(Colors.Grey.Medium).PaddingTop(4)
                    .AlignCenter().Text(Composer.processTextLocalizer["Report_EndOfReport"]).FontSize(8f).SemiBold()
                    .FontColor(Colors.Grey.Darken1);
            }
        }

        internal void ComposeFooter(ColumnDescriptor column)
        {
            // The optional footer note sits above the generation row and is skipped when blank.
            if (!string.IsNullOrWhiteSpace(Template.FooterNote))
            {
                column.Item().PaddingBottom(3).Text(Template.FooterNote).FontSize(8f).FontColor(Colors.Grey
                    .Darken2);
            }

            column.Item().Row(ComposeFooterRow);
        }

        internal void ComposeFooterRow(RowDescriptor row)
        {
            if (LogoPlacement == ReportLogoPlacement.BottomRight)
            {
                row.AutoItem().Height(18).PaddingRight(8).AlignMiddle().Image(LogoBytes!).FitHeight();
            }

            // The timestamp is taken at composition time with DateTimeOffset.Now. It shows when
            // the PDF was produced, not when the run happened, and the zone label names the offset
            // used.
            row.RelativeItem().AlignMiddle().Text(Composer.processTextLocalizer["Report_GeneratedBy",
                    Composer.FormatTimestamp(DateTimeOffset.Now), DateTimeReadout.ZoneLabel()]).FontSize(8f)
                .FontColor(Colors.Grey.Darken1);
            // Page numbering is delegated to ReportFormatting's shared page-number text.
            row.AutoItem().AlignMiddle().Text(ReportFormatting.Instance.ComposePageNumberFooter);
            if (LogoPlacement == ReportLogoPlacement.BottomLeft)
            {
                row.AutoItem().Height(18).PaddingLeft(8).AlignMiddle().Image(LogoBytes!).FitHeight();
            }
        }
    }

    /// <summary>The run's identification and snapshot table, translated per the report's language.</summary>
    private sealed class IdentificationSection
    {
        public DaqHistory History = null!;
        public ReportComposer Composer = null!;
        public RunImportReceipt? ImportReceipt;

        internal void ComposeIdentificationTable(TableDescriptor table)
        {
            // TableHolder is a struct, since it is usable after only its field is assigned. It is
            // passed by ref to the pair helpers so they all work on this one holder rather than on
            // copies.
            TableHolder holder;
            holder.Table = table;
            holder.Table.ColumnsDefinition(ReportFormatting.Instance.DefineMetadataColumns);
            var localizer = Composer.processTextLocalizer;
            // A non-empty revision yields the localized "model with revision" text, with a null
            // name becoming empty. Otherwise the bare model name is used, which may be null.
            var model = History.ModelRevision is { Length: > 0 }
                ? localizer["Report_ModelWithRevision", History.ModelName ?? string.Empty, History.ModelRevision].Value
                : History.ModelName;
            // The duration derives from the run's own timestamps (start .. end). Null while the run is still unfinished.
            var duration = History.FinishedAt is { } end ? end - History.StartedAt : (TimeSpan?)null;
            // Fields are laid out two label–value pairs per call, except the unit, which goes
            // through ComposeLabelValue alone. The call order here is the reading order of the
            // table.
            ComposeIdentityPair(localizer["Report_FieldModel"], model,
                localizer["Report_FieldProcedure"], History.ProcedureName, ref holder);
            ComposeLabelValue(localizer["Report_FieldUnit"], History.UnitName, ref holder);
            ComposeIdentityPair(localizer["Report_FieldTerminationReason"],
                TerminationText(History.TerminationReason, localizer), localizer["Report_FieldVerdict"],
                VerdictText(History.Verdict, localizer), ref holder);
            ComposeIdentityPair(localizer["Report_FieldStarted"], Composer.FormatTimestamp(History.StartedAt),
                localizer["Report_FieldFinished"],
                History.FinishedAt is { } finished ? Composer.FormatTimestamp(finished) : null, ref holder);
            // Hours in "hh" stop at 23, so runs of a day or more add the day part. For example, 1
            // day 2 h 3 min 4 s gives "1.02:03:04", while 45 minutes gives "00:45:00".
            ComposeIdentityPair(localizer["Report_FieldDuration"], duration is { } value
                ? value.ToString(value.TotalDays >= 1 ? @"d\.hh\:mm\:ss" : @"hh\:mm\:ss") : null,
                localizer["Report_FieldSnapshotInterval"],
                localizer["Duration_Milliseconds", History.IntervalMs], ref holder);
            // The import row appears only for runs that carry an import receipt.
            if (ImportReceipt is { } imported)
            {
                ComposeIdentityPair(localizer["Report_FieldImported"], Composer.FormatTimestamp(imported.ImportedAt),
                    localizer["Report_FieldReceivedFile"], imported.ReceivedFileName, ref holder);
            }

            if (!string.IsNullOrWhiteSpace(History.Notes))
            {
                holder.Table.Cell().Element(LabelCellStyle).Text(localizer["Report_FieldNotes"]);
                // The notes value spans three columns beside its label, so long free text gets the
                // row's width.
                holder.Table.Cell().ColumnSpan(3).Element(ValueCellStyle).Text(History.Notes);
            }
        }
    }

    /// <summary>The operator-chosen metadata values in sequence order.</summary>
    private sealed class MetadataSection
    {
        public IReadOnlyList<RunMetadataValue> MetadataValues = null!;
        public ReportComposer Composer = null!;

        internal void ComposeMetadataTable(TableDescriptor table)
        {
            table.ColumnsDefinition(ReportFormatting.Instance.DefineRatioColumns);
            // OrderBy is a stable sort, so values with equal order keys keep their incoming
            // sequence.
            foreach (var value in MetadataValues.OrderBy(ReportFormatting.Instance.GetMetadataOrder))
            {
                table.Cell().Element(LabelCellStyle).Text(value.Name);
                // Values are formatted with Composer.localization, while labels elsewhere come
                // from processTextLocalizer.
                table.Cell().Element(ValueCellStyle).Text(RunMetadataPresentation.ValueText(value, Composer.localization));
            }
        }
    }

    /// <summary>Renders every finished criterion result once, one row each.</summary>
    private sealed partial class CriteriaHeaderComposer
    {
        public ReportComposer Composer = null!;
        public IReadOnlyList<RunCriterionResult> CriteriaResults = null!;
        public ChannelAliasResolver ChannelNameFormatter = null!;

        internal void ComposeCriteriaTable(TableDescriptor table)
        {
            table.ColumnsDefinition(ReportFormatting.Instance.DefineWideTableColumns);
            // A QuestPDF table header repeats at the top of each page the table spans.
            table.Header(ComposeCriteriaHeader);
            foreach (var result in CriteriaResults)
            {
                // Each result writes exactly seven cells in a fixed order. These must match
                // DefineWideTableColumns and the header, or rows shift into the wrong columns.
                table.Cell().Element(SubtleRowStyle).Text(result.CriterionName);
                // Channel names are passed through the alias resolver, so the table shows resolved
                // names rather than raw ones.
                table.Cell().Element(SubtleRowStyle).Text(ChannelNameFormatter.Resolve(result.ChannelName));
                table.Cell().Element(SubtleRowStyle).Text(result.Limits);
                table.Cell().Element(SubtleRowStyle).Text(ProcessOptionNames.For(result.Severity, Composer.processTextLocalizer));
                var evidence = CriterionEvidenceFormatter.Summary(result, Composer.processTextLocalizer);
                // When a worst excursion exists, the summary is wrapped with it through the
                // Report_EvidenceWorst text; otherwise the summary stands alone.
                if (result.WorstExcursion is not null)
                {
                    evidence = Composer.processTextLocalizer["Report_EvidenceWorst", evidence,
                        CriterionEvidenceFormatter.Worst(result, Composer.localization)];
                }

                // The evidence goes through ComposeSegmentedCell rather than plain Text.
                ComposeSegmentedCell(table.Cell().Element(SubtleRowStyle), evidence);
                // With no affected names, the formatter's fallback text is shown. Otherwise, each
                // name is resolved and joined with commas, so two channels print as "first,
                // second".
                table.Cell().Element(SubtleRowStyle).Text(result.AffectedChannelNames.Count == 0
                    ? CriterionEvidenceFormatter.AffectedChannels(result)
                    : string.Join(", ", result.AffectedChannelNames.Select(ChannelNameFormatter.Resolve)));
                // The last cell holds the outcome in bold, coloured by OutcomeColor for that
                // result's outcome.
                table.Cell().Element(SubtleRowStyle).Text(CriterionText(result, Composer.processTextLocalizer))
                    .SemiBold().FontColor(OutcomeColor(result.Outcome));
            }
        }
    }
}
