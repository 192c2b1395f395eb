/*
 * Builds report documents from a session's stored run data and turns them into PDFs, either saved
 * in the reports directory or printed as a temporary sample. BuildReportDocumentAsync is the
 * shared core: it fills a ReportDataLoader from the run context's store when a context is given,
 * otherwise from the session's database file, then derives occurrence episodes, logo bytes, chart
 * framing and a chart before composing the document. PublishAsync names and writes that document,
 * while ExportReportAsync adds a sample banner, prints the file and deletes it.
 * ListRunReportsAsync only reads the stored report artifacts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Admission;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Features.Process;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Repository;
using QuestPDF.Fluent;

namespace Reporting;

internal sealed partial class ReportComposer
{
    /// <summary>
    /// Returns the full path of the written PDF; passing a null banner keeps the sample banner off
    /// published reports.
    /// </summary>
    public async Task<string> PublishAsync(
        DaqSession session,
        ReportTemplate template,
        RunContext? context,
        string? documentName,
        CancellationToken cancellationToken)
    {
        // The run returned here, whether loaded from the store or taken from the context header,
        // also feeds the file name below.
        var (document, run) = await BuildReportDocumentAsync(session, template, null, context, cancellationToken);

        string directory = paths.ReportsDirectory;
        // CreateDirectory does nothing when the directory already exists, so it can run on every
        // publish.
        Directory.CreateDirectory(directory);

        string baseName = await fileNames.GetBaseNameAsync(
            session.Id,
            run,
            cancellationToken);
        // A null document name is passed on as an empty string.
        string namedBase = RunExportFileNameBuilder.AppendDocumentName(
            baseName,
            documentName ?? string.Empty);
        string fileName = $"{namedBase}.pdf";

        string finalPath = Path.Combine(directory, fileName);
        await WriteDocumentAsync(
            document,
            directory,
            finalPath,
            cancellationToken);
        return finalPath;
    }

    public async Task<IReadOnlyList<RunReportArtifact>> ListRunReportsAsync(
        DaqSession session,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        // The store is disposed when the method returns, after the artifact list has been awaited.
        await using IDaqAcquisitionStore store =
            await storeFactory.OpenAsync(
                session.DatabaseFileName,
                cancellationToken).ConfigureAwait(false);
        return await store.GetReportArtifactsAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task ExportReportAsync(
        DaqSession session,
        ReportTemplate template,
        string printerQueueName,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        // A sample is printed on a chosen queue, so an empty or whitespace-only queue name is
        // refused before any document is built.
        if (string.IsNullOrWhiteSpace(printerQueueName))
        {
            throw new ProcessConfigurationException(ProcedureRefusal.For(
                ProcedureRefusalReason.PrinterQueueNotChosen));
        }

        var (document, _) = await BuildReportDocumentAsync(
            session,
            template,
            processTextLocalizer["Report_SampleBanner", template.Name],
            null,
            cancellationToken);

        string directory = paths.ReportsDirectory;
        Directory.CreateDirectory(directory);
        // A random GUID in "N" format (32 hex digits, no hyphens) gives each sample its own file,
        // so concurrent samples do not overwrite each other.
        string finalPath = Path.Combine(
            directory,
            $".sample.{Guid.NewGuid():N}.pdf");

        try
        {
            // The token only stops the task from starting, so cancellation during generation is
            // checked again before printing.
            await Task.Run(
                () => document.GeneratePdf(finalPath),
                cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            await printerService.PrintAsync(
                finalPath,
                printerQueueName.Trim(),
                "Fentatia Lab report sample · " + template.Name,
                cancellationToken);
        }
        finally
        {
            // A failed delete is swallowed so it cannot replace an exception from generation or
            // printing; the sample file may then remain on disk.
            try
            {
                File.Delete(finalPath);
            }
            catch
            {
            }
        }
    }

    public async Task<(Document Document, DaqHistory Run)> BuildReportDocumentAsync(
        DaqSession session,
        ReportTemplate template,
        string? sampleBanner,
        RunContext? context,
        CancellationToken cancellationToken)
    {
        // Collections start empty so later steps can read them even when loading fills nothing,
        // and History starts null so a run without history is caught below.
        var data = new ReportDataLoader
        {
            CancellationToken = cancellationToken,
            Options = context,
            Template = template,
            History = null,
            ImportReceipt = null,
            Metadata = [],
            RecipeWrites = [],
            CriterionResults = [],
            OccurrenceEvents = [],
            OccurrenceMarkers = [],
            Comments = [],
            Annotations = [],
            Acquisitions = []
        };
        data.Sections = template.EnabledSections();

        if (context is { } currentSource)
        {
            await data.LoadAsync(currentSource.Store);
            // The ??= keeps a history loaded from the store and falls back to the context header
            // only when the store supplied none.
            data.History ??= currentSource.Header;
        }
        else
        {
            // Only a store opened here is disposed at the end of this block; the context's store
            // is left open.
            await using IDaqAcquisitionStore store =
                await storeFactory.OpenAsync(
                    session.DatabaseFileName,
                    cancellationToken);
            await data.LoadAsync(store);
        }

        if (data.History is null)
        {
            throw new ProcessConfigurationException(ProcedureRefusal.For(
                ProcedureRefusalReason.RunFileHasNoHistory));
        }

        // For a run with no finish time, Now falls back to SavedAt while ObservationEndedAt stays
        // null.
        IReadOnlyList<OccurrenceEpisode> occurrenceEpisodes =
            data.Sections.Contains(ReportSectionKind.Occurrences)
                ? OccurrenceEpisodeBuilder.BuildRun(
                    data.OccurrenceEvents,
                    data.OccurrenceMarkers,
                    new OccurrenceEpisodeBuildOptions
                    {
                        Now = data.History.FinishedAt ?? data.History.SavedAt,
                        ObservationEndedAt = data.History.FinishedAt
                    })
                : [];

        byte[]? logoBytes = null;
        // The logo is read only when a placement is set and a path resolves; otherwise logoBytes
        // stays null.
        if (template.LogoPlacement != ReportLogoPlacement.None)
        {
            string? logoPath = ResolveLogoPath(template);
            if (logoPath is not null)
            {
                logoBytes = await ReadFileBytesAsync(logoPath, cancellationToken);
            }
        }

        ChartFraming framing = ChartFraming.Create(
            template,
            data.Acquisitions,
            localization,
            processTextLocalizer);
        // Acquisitions and annotations are both filtered through the same framing before charting,
        // and a disabled Chart section yields NothingToPlot.
        RunChartImage chart = data.Sections.Contains(ReportSectionKind.Chart)
            ? await BuildHistorySummaryAsync(
                data.History,
                framing.FilterAcquisitions(data.Acquisitions),
                framing.FilterByTime(data.Annotations, annotation => annotation.At),
                cancellationToken)
            : RunChartImage.NothingToPlot;

        Document document = ComposeDocument(
            template,
            data.Sections,
            sampleBanner,
            data.History,
            data.ImportReceipt,
            data.Metadata,
            data.RecipeWrites,
            context?.PlannedRecipe,
            data.CriterionResults,
            occurrenceEpisodes,
            data.OccurrenceMarkers,
            data.OccurrenceEvents,
            data.Comments,
            chart,
            framing,
            logoBytes);

        return (document, data.History);
    }
}
