/*
 * Supplies the helpers a partial report composer uses while building a QuestPDF document: text
 * styles and table column layouts, key selectors and orderings for grouping occurrence markers and
 * events, small holders that write a finished Document to a PDF file, and a loader that reads
 * report data from an acquisition store. The loader needs Sections, Template, Options and
 * CancellationToken set before LoadAsync runs. Afterwards its fields hold the results, and the
 * field for any section that was not requested stays null.
 */
using Admission;
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Repository;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Reporting;

internal sealed partial class ReportComposer
{
    /// <summary>Shared selectors, text styles and column layouts used while a report is composed.</summary>
    private sealed partial class ReportFormatting
    {
        /// <summary>
        /// The conversion is delegated entirely to the presentation's own ToPlot.
        /// </summary>
        internal ChartPlotSpec ConvertToPlotSpec(ChartPlotPresentation presentation) => presentation.ToPlot();

        /// <summary>
        /// X is the annotation's At time passed through ChartAxisFormatting.ToOADate, and Label
        /// carries the annotation text unchanged.
        /// </summary>
        internal ChartMarkerSpec BuildAnnotationMarker(RunAnnotation annotation) =>
            new ChartMarkerSpec { X = ChartAxisFormatting.ToOADate(annotation.At), Label = annotation.Text };

        /// <summary>
        /// A faulted task's Exception is an AggregateException wrapping its failures, and it is
        /// null when the task did not fault.
        /// </summary>
        internal AggregateException GetTaskException(Task<byte[]> abandoned) => abandoned.Exception;

        /// <summary>
        /// Body text is 9 points and uses the FontFamilies font list.
        /// </summary>
        internal TextStyle ApplyBodyTextStyle(TextStyle style) => style.FontSize(9.0f).FontFamily(FontFamilies);

        /// <summary>Writes "current / total" page numbers in the footer style.</summary>
        internal void ComposePageNumberFooter(TextDescriptor text)
        {
            // The style is set first so the page-number spans that follow inherit it, which
            // renders for example "3 / 12".
            text.DefaultTextStyle(ApplyFooterTextStyle);
            text.CurrentPageNumber();
            text.Span(" / ");
            text.TotalPages();
        }

        internal TextStyle ApplyFooterTextStyle(TextStyle style) => style.FontSize(8.0f).FontColor(Colors.Grey.Darken1);

        internal void DefineMetadataColumns(TableColumnsDefinitionDescriptor columns)
        {
            // The four columns alternate a fixed 110-point column with a relative one, and the two
            // relative columns split the leftover width equally.
            columns.ConstantColumn(110.0f);
            columns.RelativeColumn();
            columns.ConstantColumn(110.0f);
            columns.RelativeColumn();
        }

        internal void DefineRatioColumns(TableColumnsDefinitionDescriptor columns)
        {
            // The relative weights are 2:3, so on a 500-point width the columns get 200 and 300
            // points.
            columns.RelativeColumn(2.0f);
            columns.RelativeColumn(3.0f);
        }

        /// <summary>
        /// This is the key used to order metadata rows by their Order value.
        /// </summary>
        internal int GetMetadataOrder(RunMetadataValue item) => item.Order;

        internal void DefineWideTableColumns(TableColumnsDefinitionDescriptor columns)
        {
            // Of the seven columns, two are fixed at 64 and 72 points and the rest share the
            // remaining width as 3:2:2:4:2. For example, with 390 points left the weights total
            // 13, so a weight-2 column gets 60 points.
            columns.RelativeColumn(3.0f);
            columns.RelativeColumn(2.0f);
            columns.RelativeColumn(2.0f);
            columns.ConstantColumn(64.0f);
            columns.RelativeColumn(4.0f);
            columns.RelativeColumn(2.0f);
            columns.ConstantColumn(72.0f);
        }

        internal void DefineNarrowTableColumns(TableColumnsDefinitionDescriptor columns)
        {
            // The single relative column absorbs whatever width the four fixed columns leave, and
            // those take 374 points together.
            columns.RelativeColumn(3.0f);
            columns.ConstantColumn(76.0f);
            columns.ConstantColumn(112.0f);
            columns.ConstantColumn(84.0f);
            columns.ConstantColumn(102.0f);
        }

        internal void DefineEventTableColumns(TableColumnsDefinitionDescriptor columns)
        {
            // The two relative columns share the width left after 260 fixed points in a 2:3 ratio.
            columns.ConstantColumn(110.0f);
            columns.RelativeColumn(2.0f);
            columns.ConstantColumn(82.0f);
            columns.ConstantColumn(68.0f);
            columns.RelativeColumn(3.0f);
        }

        /// <summary>
        /// Pairing both ids makes one group per occurrence and observation combination rather than
        /// per occurrence alone.
        /// </summary>
        internal (Guid Occurrence, Guid Observation) GetMarkerGroupKey(RunOccurrenceObservationMarker marker) =>
            (marker.OccurrenceId, marker.ObservationId);

        internal (Guid Occurrence, Guid Observation) GetEventGroupKey(
            IGrouping<(Guid Occurrence, Guid Observation), RunOccurrenceObservationMarker> group) => group.Key;

        /// <summary>The earliest persisted marker of a group; unsequenced markers sort last.</summary>
        internal RunOccurrenceObservationMarker GetLatestOccurrenceName(
            IGrouping<(Guid Occurrence, Guid Observation), RunOccurrenceObservationMarker> group) =>
            group.OrderBy(GetSortableSequence).ThenBy(GetMarkerId).First();

        /// <summary>
        /// Non-positive sequences map to long.MaxValue, so they sort after every persisted
        /// sequence. For example, sequences 0, 5 and 2 order as 2, 5, 0, and ties, including
        /// several unsequenced markers, fall back to Id order.
        /// </summary>
        internal long GetSortableSequence(RunOccurrenceObservationMarker marker) =>
            marker.Sequence <= 0L ? long.MaxValue : marker.Sequence;

        /// <summary>
        /// This is the tie-breaker that keeps the choice of first marker deterministic when
        /// sequences are equal.
        /// </summary>
        internal Guid GetMarkerId(RunOccurrenceObservationMarker marker) => marker.Id;

        /// <summary>
        /// This is the key that groups events per occurrence, so each occurrence gets one latest
        /// name.
        /// </summary>
        internal Guid GetEventOccurrenceId(RunOccurrenceEvent @event) => @event.OccurrenceId;

        internal Guid GetEventGroupKey(IGrouping<Guid, RunOccurrenceEvent> group) => group.Key;

        /// <summary>The name carried by the most recent event of an occurrence.</summary>
        internal string GetLatestOccurrenceName(IGrouping<Guid, RunOccurrenceEvent> group) =>
            group.OrderBy(GetEventTime).Last().OccurrenceName;

        /// <summary>
        /// OrderBy is stable, so when several events share the same At, Last picks the one that
        /// came last in the input.
        /// </summary>
        internal DateTimeOffset GetEventTime(RunOccurrenceEvent @event) => @event.At;

        internal DateTimeOffset GetEventTimestamp(RunOccurrenceEvent @event) => @event.At;

        internal long GetEventObservationSequence(RunOccurrenceEvent @event) => @event.ObservationSequence;

        internal Guid GetRowOccurrenceId(OccurrenceEventReportRow row) => row.OccurrenceId;

        /// <summary>Boundary rows sort ahead of event rows.</summary>
        internal int GetRowBoundaryOrder(OccurrenceEventReportRow row) => !row.IsBoundary ? 1 : 0;

        internal Guid GetRowObservationId(OccurrenceEventReportRow row) => row.ObservationId;

        /// <summary>
        /// A row without an Event gets sequence 0, which sorts ahead of any positive observation
        /// sequence.
        /// </summary>
        internal long GetRowObservationSequence(OccurrenceEventReportRow row) => row.Event?.ObservationSequence ?? 0L;

        /// <summary>
        /// A row without an Event gets Guid.Empty, which sorts before any non-empty id.
        /// </summary>
        internal Guid GetRowEventId(OccurrenceEventReportRow row) => row.Event?.Id ?? Guid.Empty;

        internal void DefineOccurrenceColumns(TableColumnsDefinitionDescriptor columns)
        {
            // A fixed 110-point first column is followed by four relative columns weighted
            // 2:1:2:2.
            columns.ConstantColumn(110.0f);
            columns.RelativeColumn(2.0f);
            columns.RelativeColumn(1.0f);
            columns.RelativeColumn(2.0f);
            columns.RelativeColumn(2.0f);
        }

        internal void DefineSplitColumns(TableColumnsDefinitionDescriptor columns)
        {
            columns.RelativeColumn(2.0f);
            columns.RelativeColumn(3.0f);
        }

        internal void DefineIndexColumns(TableColumnsDefinitionDescriptor columns)
        {
            // Two fixed columns of 110 and 66 points come first, and the last column takes all
            // remaining width.
            columns.ConstantColumn(110.0f);
            columns.ConstantColumn(66.0f);
            columns.RelativeColumn(1.0f);
        }

        internal TextStyle ApplySemiBoldStyle(TextStyle style) => style.SemiBold();

        internal TextStyle ApplyMutedTextStyle(TextStyle style) => style.FontColor(Colors.Grey.Darken1);
    }

    /// <summary>Writes a compiled document to a PDF file.</summary>
    private sealed class PdfSaveAction
    {
        /// <summary>
        /// Document and FilePath must both be set before SavePdf runs, because GeneratePdf writes
        /// to that path.
        /// </summary>
        public Document Document;
        public string FilePath;

        internal void SavePdf()
        {
            Document.GeneratePdf(FilePath);
        }
    }

    /// <summary>Writes a compiled document to a PDF file.</summary>
    private sealed class PdfExportAction
    {
        /// <summary>
        /// As with the save holder, both fields must be assigned before ExportPdf is called.
        /// </summary>
        public Document Document;
        public string FilePath;

        internal void ExportPdf()
        {
            Document.GeneratePdf(FilePath);
        }
    }

    /// <summary>
    /// Loads everything a report needs from the acquisition store: the run history and import
    /// receipt always, and each section's data only when the template asks for that section.
    /// </summary>
    private sealed class ReportDataLoader
    {
        /// <summary>
        /// This token is passed to every store read that LoadAsync makes.
        /// </summary>
        public CancellationToken CancellationToken;
        /// <summary>
        /// A null Options is what makes the loader fetch recorded recipe writes.
        /// </summary>
        public RunContext Options;
        public ReportTemplate Template;
        public DaqHistory History;
        public RunImportReceipt ImportReceipt;
        /// <summary>
        /// Sections must be non-null because every conditional read tests it with Contains.
        /// </summary>
        public IReadOnlyList<ReportSectionKind> Sections;
        public IReadOnlyList<RunMetadataValue> Metadata;
        public IReadOnlyList<RunRecipeWrite> RecipeWrites;
        public IReadOnlyList<RunCriterionResult> CriterionResults;
        public IReadOnlyList<RunOccurrenceObservationMarker> OccurrenceMarkers;
        public IReadOnlyList<RunOccurrenceEvent> OccurrenceEvents;
        public IReadOnlyList<RunComment> Comments;
        public IReadOnlyList<DaqAcquisition> Acquisitions;
        public IReadOnlyList<RunAnnotation> Annotations;

        internal async Task LoadAsync(IDaqAcquisitionStore store)
        {
            // History and the import receipt are read for every report. The reads are awaited one
            // after another, so each store call finishes before the next begins.
            History = await store.GetHistoryAsync(CancellationToken);
            ImportReceipt = await store.GetImportReceiptAsync(CancellationToken);

            if (Sections.Contains(ReportSectionKind.Metadata))
            {
                Metadata = await store.GetMetadataAsync(CancellationToken);
            }

            // Recorded recipe writes are read only when no live run context supplies them.
            if (Sections.Contains(ReportSectionKind.Recipe) && Options is null)
            {
                RecipeWrites = await store.GetRecipeWritesAsync(CancellationToken);
            }

            if (Sections.Contains(ReportSectionKind.Criteria))
            {
                CriterionResults = await store.GetCriterionResultsAsync(CancellationToken);
            }

            if (Sections.Contains(ReportSectionKind.Occurrences))
            {
                // The occurrence section needs both markers and events, so both are read together.
                OccurrenceMarkers = await store.GetOccurrenceObservationMarkersAsync(CancellationToken);
                OccurrenceEvents = await store.GetOccurrenceEventsAsync(CancellationToken);
            }

            if (Sections.Contains(ReportSectionKind.Comments))
            {
                Comments = await store.GetCommentsAsync(CancellationToken);
            }

            if (Sections.Contains(ReportSectionKind.Chart))
            {
                Acquisitions = await store.GetAcquisitionsAsync(CancellationToken);
                // Annotations are read only when the Chart section is requested and the template
                // flag is set; otherwise the field stays null.
                if (Template.IncludeAnnotations)
                {
                    Annotations = await store.GetAnnotationsAsync(CancellationToken);
                }
            }
        }
    }
}
