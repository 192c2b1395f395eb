/*
 * Builds parts of a QuestPDF run report: a datalog chart image made from the history's
 * acquisitions, and small composer objects whose methods QuestPDF calls to fill table headers,
 * table rows, a signature row and footer cells. The chart method turns each visible channel into
 * one series that follows the acquisition timestamps. It stops early when no channel holds any
 * value; otherwise it renders a PNG under a timeout and returns a missing-chart image when nothing
 * comes back or the bytes fail the image check. Each nested composer reads only its public fields,
 * so they must be set before its methods are passed to QuestPDF. PlannedRowsComposer reaches the
 * planned run and the localizer through its finalization field.
 */
using Admission;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Reporting;

internal sealed partial class ReportComposer
{
    private async Task<RunChartImage> BuildHistorySummaryAsync(
        DaqHistory history,
        IReadOnlyList<DaqAcquisition> acquisitions,
        IReadOnlyList<RunAnnotation> annotations,
        CancellationToken cancellationToken)
    {
        // anyValue stays false until at least one channel yields a value at one acquisition, and
        // that flag alone decides whether a chart is rendered.
        var series = new List<ChartSeriesSpec>();
        var anyValue = false;
        var bands = RunChartBands.Of(history);

        // Hidden channels are dropped, and the GetOrder sort sets the order in which series are
        // added to the chart.
        foreach (var channel in history.Channels
                     .Where(ReportFormatting.Instance.IsVisibleOnChart)
                     .OrderBy(ReportFormatting.Instance.GetOrder))
        {
            // Every series gets one slot per acquisition, so all series have the same length and
            // share the same x values.
            var xs = new double[acquisitions.Count];
            var ys = new double[acquisitions.Count];
            for (var i = 0; i < acquisitions.Count; i++)
            {
                var acquisition = acquisitions[i];
                var value = ToNullableDouble(acquisition.ValueAt(channel.ChannelIndex));
                xs[i] = ChartAxisFormatting.ToOADate(acquisition.Timestamp);
                // A missing reading is stored as NaN instead of being skipped, which keeps xs and
                // ys index-aligned with the acquisitions.
                ys[i] = value ?? double.NaN;
                anyValue |= value.HasValue;
            }

            series.Add(new ChartSeriesSpec
            {
                Label = ChannelLabel(channel),
                Xs = xs,
                Ys = ys,
                ColorHex = channel.Color,
                Plot = RunChartBands.PlotOf(channel, bands),
            });
        }

        // For example, with two channels and three acquisitions that all read null, no series has
        // a value and rendering is skipped entirely.
        if (!anyValue)
        {
            return RunChartImage.NothingToPlot;
        }

        var presentation = RunChartBands.Chart(history);
        var spec = new ChartSpec
        {
            XAxis = new ChartXAxisSpec
            {
                Mode = ChartXAxisMode.AbsoluteTime,
                AbsoluteFormat = ChartAbsoluteTimeFormat.DateAndTime,
            },
            PrimaryYAxis = presentation.PrimaryYAxis.ToYAxis(),
            LowerPlots = [.. presentation.LowerPlots.Select(ReportFormatting.Instance.ConvertToPlotSpec)],
            Legend = ChartLegendPlacement.Outside,
            Series = series,
            Markers = [.. annotations.Select(ReportFormatting.Instance.BuildAnnotationMarker)],
        };

        // The render request is 1400 by 560 pixels and is wrapped by RenderWithTimeoutAsync with
        // LockTimeout; a null result is handled as a chart that was not drawn.
        var png = await RenderWithTimeoutAsync(
            chartRenderer.RenderPngAsync(spec, 1400, 560, false, cancellationToken),
            LockTimeout,
            cancellationToken);

        if (png is null)
        {
            AppLog.For(LogSource.Process).Warning("The report datalog chart was not drawn on this station. The report says the chart is missing.");
            return RunChartImage.Missing(processTextLocalizer);
        }

        // Bytes are checked before they are embedded, so a render that returns something other
        // than a drawable picture falls back to the missing-chart image instead of reaching the
        // page.
        if (IsValidImage(png))
        {
            return RunChartImage.FromBytes(png);
        }

        AppLog.For(LogSource.Process).Warning("The report datalog chart holds bytes that are not a picture the page can draw. The report says the chart is missing.");
        return RunChartImage.Missing(processTextLocalizer);
    }

    private sealed partial class HeaderCellsComposer
    {
        internal void ComposeHeaders(TableCellDescriptor header)
        {
            header.Cell().Element(SectionHeaderStyle).Text(Owner.processTextLocalizer["Report_ColumnTime"]);
            header.Cell().Element(SectionHeaderStyle).Text(Owner.processTextLocalizer["Report_ColumnChannel"]);
            header.Cell().Element(SectionHeaderStyle).Text(Owner.processTextLocalizer["Report_ColumnValue"]);
            header.Cell().Element(SectionHeaderStyle).Text(Owner.processTextLocalizer["Report_ColumnTarget"]);
            header.Cell().Element(SectionHeaderStyle).Text(Owner.processTextLocalizer["Report_ColumnOutcome"]);
        }
    }

    private sealed class FinalizationTableComposer
    {
        public ReportComposer composer;
        public RecipeResolver plannedRun;

        internal void ComposeTable(TableDescriptor table)
        {
            // DefineSplitColumns must supply exactly two columns, because each finalization row
            // below fills two cells in order.
            table.ColumnsDefinition(ReportFormatting.Instance.DefineSplitColumns);
            table.Header(ComposeHeaderCells);
            // QuestPDF places cells left to right and wraps by column count, so each row's channel
            // and value must be added together and in this order.
            foreach (var row in plannedRun.FinalizationRows)
            {
                table.Cell().Element(SubtleRowStyle).Text(row.Channel);
                table.Cell().Element(SubtleRowStyle).Text(row.Value);
            }
        }

        internal void ComposeHeaderCells(TableCellDescriptor header)
        {
            header.Cell().Element(SectionHeaderStyle).Text(composer.processTextLocalizer["Report_ColumnChannel"]);
            header.Cell().Element(SectionHeaderStyle).Text(composer.processTextLocalizer["Report_ColumnFinalValue"]);
        }
    }

    private sealed class PlannedRowsComposer
    {
        public bool showStageAndDuration;
        public FinalizationTableComposer finalization;

        internal void ComposeTable(TableDescriptor table)
        {
            table.ColumnsDefinition(ComposeColumns);
            table.Header(ComposeHeaderCells);
            // Each row adds four cells when stage and duration are shown and two otherwise,
            // matching ComposeColumns and ComposeHeaderCells.
            foreach (var row in finalization.plannedRun.Rows)
            {
                if (showStageAndDuration)
                {
                    table.Cell().Element(SubtleRowStyle).Text(row.Stage);
                }
                table.Cell().Element(SubtleRowStyle).Text(row.Channel);
                table.Cell().Element(SubtleRowStyle).Text(row.Value);
                if (showStageAndDuration)
                {
                    table.Cell().Element(SubtleRowStyle).Text(row.Duration);
                }
            }
        }

        /// <summary>
        /// With the flag set, the layout is a fixed 74-point stage column, then channel and value
        /// sharing the remaining width in a 2:3 ratio, then a fixed 90-point duration column;
        /// without it, only the 2:3 pair remains.
        /// </summary>
        internal void ComposeColumns(TableColumnsDefinitionDescriptor columns)
        {
            if (showStageAndDuration)
            {
                columns.ConstantColumn(74);
            }
            columns.RelativeColumn(2);
            columns.RelativeColumn(3);
            if (showStageAndDuration)
            {
                columns.ConstantColumn(90);
            }
        }

        /// <summary>
        /// The header order mirrors ComposeColumns so each caption sits above its column.
        /// </summary>
        internal void ComposeHeaderCells(TableCellDescriptor header)
        {
            var localizer = finalization.composer.processTextLocalizer;
            if (showStageAndDuration)
            {
                header.Cell().Element(SectionHeaderStyle).Text(localizer["Report_ColumnSegment"]);
            }
            header.Cell().Element(SectionHeaderStyle).Text(localizer["Report_ColumnChannel"]);
            header.Cell().Element(SectionHeaderStyle).Text(localizer["Report_ColumnPlannedValue"]);
            if (showStageAndDuration)
            {
                header.Cell().Element(SectionHeaderStyle).Text(localizer["Report_ColumnDuration"]);
            }
        }
    }

    private sealed class CommentsTableComposer
    {
        public ReportComposer composer;
        public IReadOnlyList<RunComment> comments;

        internal void ComposeTable(TableDescriptor table)
        {
            // DefineIndexColumns must provide three columns, because each comment adds time, phase
            // and text cells.
            table.ColumnsDefinition(ReportFormatting.Instance.DefineIndexColumns);
            table.Header(ComposeHeaderCells);
            foreach (var comment in comments)
            {
                table.Cell().Element(SubtleRowStyle).Text(composer.FormatTimestamp(comment.At));
                // The phase cell shows a localized run or post-run label chosen by IsPostRun, in a
                // darker grey than the other cells.
                table.Cell().Element(SubtleRowStyle)
                    .Text(composer.processTextLocalizer[comment.IsPostRun ? "RunComment_PhasePostRun" : "RunComment_PhaseRun"])
                    .FontColor(Colors.Grey.Darken1);
                var cell = table.Cell().Element(SubtleRowStyle);
                // An edited comment is shown through a localized format that combines the text
                // with the formatted edit time; an unedited comment shows its text as stored.
                var text = comment.EditedAt is { } editedAt
                    ? composer.processTextLocalizer["Report_CommentEdited", comment.Text, composer.FormatTimestamp(editedAt)].Value
                    : comment.Text;
                cell.Text(text);
            }
        }

        internal void ComposeHeaderCells(TableCellDescriptor header)
        {
            header.Cell().Element(SectionHeaderStyle).Text(composer.processTextLocalizer["Report_ColumnTime"]);
            header.Cell().Element(SectionHeaderStyle).Text(composer.processTextLocalizer["Report_ColumnPhase"]);
            header.Cell().Element(SectionHeaderStyle).Text(composer.processTextLocalizer["Report_ColumnComment"]);
        }
    }

    private sealed class SignatureRowComposer
    {
        public DaqHistory history;
        public ReportComposer composer;

        internal void ComposeSignatureRow(RowDescriptor row)
        {
            // The tested-by name is filled in only when a user started the run; any other kind of
            // starter leaves that cell empty.
            var testedBy = history.StartedBy.Kind == RunActorKind.User ? history.StartedBy.Display : null;
            ComposeDetailCell(row.RelativeItem(), composer.processTextLocalizer["Report_SignatureTested"], testedBy);
            // A fixed 36-point item separates the two signature cells.
            row.ConstantItem(36);
            // The approval cell always gets null, so it is left for a handwritten entry.
            ComposeDetailCell(row.RelativeItem(), composer.processTextLocalizer["Report_SignatureApproved"], null);
        }
    }

    private sealed class FooterComposer
    {
        public string title;
        public string note;

        internal void ComposeCell(ColumnDescriptor column)
        {
            // A 1-point grey rule is drawn above the caption.
            column.Item().BorderBottom(1).BorderColor(Colors.Grey.Darken1);
            column.Item().PaddingTop(2).Text(title).FontSize(8).FontColor(Colors.Grey.Darken1);
            // The note line is added only when the note has non-whitespace text, so an empty note
            // adds no blank item.
            if (!string.IsNullOrWhiteSpace(note))
            {
                column.Item().Text(note).FontSize(8);
            }
        }
    }
}
