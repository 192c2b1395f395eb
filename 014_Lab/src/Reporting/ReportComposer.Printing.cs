using Admission;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Process;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Repository;
using QuestPDF.Fluent;

namespace Reporting;

/// <summary>
/// Renders a run's PDF report, publishes it under the reports directory, archives it in the run's store and, when the emitting action
/// asks for it, hands it to a printer queue.
/// </summary>
internal sealed partial class ReportComposer
{
    /// <summary>
    /// Writes the document to a scratch file in <paramref name="directory"/> and moves it over <paramref name="destinationPath"/>,
    /// one writer per destination at a time.
    /// </summary>
    private static async Task WriteDocumentAsync(Document document, string directory, string destinationPath, CancellationToken cancellationToken)
    {
        SemaphoreSlim fileLock = LockFor(destinationPath);
        await fileLock.WaitAsync(cancellationToken);
        // The scratch file sits in the destination directory so the move stays on one volume; the
        // "~" prefix and ".tmp" extension keep it apart from published report names.
        string tempPath = Path.Combine(directory, $"~{Guid.NewGuid().ToString("N")[..12]}.tmp");
        try
        {
            try
            {
                await Task.Run(() => document.GeneratePdf(tempPath), cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                // The move happens only after the PDF is fully written, so readers of the
                // destination never see a half-written report; cancellation after rendering leaves
                // the old file in place.
                File.Move(tempPath, destinationPath, overwrite: true);
            }
            finally
            {
                // After a successful move the scratch file no longer exists, so this delete only
                // matters when rendering or moving failed; any error here is swallowed so it
                // cannot hide the original exception.
                try
                {
                    File.Delete(tempPath);
                }
                catch
                {
                }
            }
        }
        finally
        {
            // Released only after cleanup, so the next writer for the same destination never races
            // this writer's move.
            fileLock.Release();
        }
    }

    /// <summary>
    /// Reads the logo file; returns null when it cannot be read or does not hold a drawable picture.
    /// </summary>
    private static async Task<byte[]?> ReadFileBytesAsync(string logoPath, CancellationToken cancellationToken)
    {
        byte[] bytes;
        try
        {
            bytes = await File.ReadAllBytesAsync(logoPath, cancellationToken);
        }
        catch (IOException)
        {
            // Only I/O failures are mapped to a missing logo; other exceptions, including
            // cancellation, still propagate.
            return null;
        }

        if (IsValidImage(bytes))
        {
            return bytes;
        }

        AppLog.For(LogSource.Process).Warning("The report logo {Path} holds bytes that are not a picture the page can draw. The report was composed without it.", logoPath);
        return null;
    }

    /// <summary>
    /// Records a print attempt for the artifact that ended as failed with the given reason.
    /// </summary>
    private static async Task SendToPrinterAsync(IDaqAcquisitionStore store, RunReportArtifact artifact, string queueName, string failureReason, CancellationToken cancellationToken)
    {
        RunReportPrintAttempt attempt = new()
        {
            ArtifactId = artifact.Id,
            PrinterQueueName = queueName,
            StartedAt = DateTimeOffset.UtcNow,
            Status = LabelPrintAttemptStatus.Sending
        };
        await store.BeginReportPrintAttemptAsync(artifact.Id, attempt, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        // The completion is recorded with CancellationToken.None so that a cancellation after the
        // pending row is written cannot leave the attempt stuck as pending.
        await store.CompleteReportPrintAttemptAsync(attempt.Id, LabelPrintAttemptStatus.Failed, failureReason, DateTimeOffset.UtcNow, CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>
    /// Archives the published report of an action in the run's store (opening the run's own store when none is given) and prints it
    /// when the action asks for it.
    /// </summary>
    public async Task PrintAndFreezeAsync(DaqSession session, string reportPath, ReportTemplate template, ActionEntry action, IDaqAcquisitionStore? store, CancellationToken cancellationToken)
    {
        // The report bytes are stored in the run only when the action freezes its report there;
        // otherwise the artifact keeps just the file name.
        byte[]? content = action.FreezeInRun
            ? await File.ReadAllBytesAsync(reportPath, cancellationToken).ConfigureAwait(continueOnCapturedContext: false)
            : null;
        RunReportArtifact artifact = new()
        {
            SourceCommandId = action.CommandId,
            SourceTemplateId = template.Id,
            ActionName = action.Name,
            TemplateName = template.Name,
            ReportFileName = Path.GetFileName(reportPath),
            Trigger = action.Trigger,
            GeneratedAt = DateTimeOffset.UtcNow,
            Content = content
        };
        // When the caller passes no store, one is opened on the session's database and disposed
        // here; a caller-supplied store is never disposed by this method.
        IDaqAcquisitionStore? ownedStore = store is null
            ? await storeFactory.OpenAsync(session.DatabaseFileName, cancellationToken).ConfigureAwait(continueOnCapturedContext: false)
            : null;
        IDaqAcquisitionStore activeStore = ownedStore ?? store!;
        try
        {
            await PrintArtifactAsync(activeStore, session, artifact, reportPath, action.AutoPrint, action.PrinterQueueName, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
        finally
        {
            if (ownedStore is not null)
            {
                await ownedStore.DisposeAsync().ConfigureAwait(continueOnCapturedContext: false);
            }
        }
    }

    private async Task PrintArtifactAsync(IDaqAcquisitionStore store, DaqSession session, RunReportArtifact artifact, string reportPath, bool printEnabled, string? printerQueue, CancellationToken cancellationToken)
    {
        // The artifact is appended before any print attempt, so a print attempt always refers to
        // an artifact already stored, and a printing failure never loses the archive record.
        await store.AppendReportArtifactAsync(artifact, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        if (!printEnabled)
        {
            return;
        }

        // Blank or whitespace-only queue names count as unconfigured; a configured name is trimmed
        // before use.
        string? queue = string.IsNullOrWhiteSpace(printerQueue) ? null : printerQueue.Trim();
        if (queue is null)
        {
            // A missing queue still leaves a failed attempt on record, so the run's history shows
            // that printing was expected but could not happen.
            await SendToPrinterAsync(store, artifact, "(not configured)", "No printer queue is configured for this action on the Unit.", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            AppLog.For(LogSource.Process).Warning("Automatic report printing is enabled for run {Run} but the emitting action has no printer queue on the Unit.", session.Name);
            return;
        }

        RunReportPrintAttempt attempt = await PrintAttemptAsync(store, artifact, queue, reportPath, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        if (attempt.Status == LabelPrintAttemptStatus.SentToQueue)
        {
            AppLog.For(LogSource.Process).Information("Report for run {Run} was sent to queue {Queue}", session.Name, queue);
        }
        else
        {
            AppLog.For(LogSource.Process).Warning("Report for run {Run} failed on queue {Queue}: {Reason}", session.Name, queue, attempt.Error);
        }
    }

    /// <summary>
    /// Renders the report of an archived artifact again and publishes it under its recorded file name in the reports directory.
    /// Throws when the recorded file name does not resolve to a path there.
    /// </summary>
    public async Task<string> RenderReportAsync(DaqSession session, RunReportArtifact artifact, ReportTemplate template, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(artifact);
        ArgumentNullException.ThrowIfNull(template);
        string reportsDirectory = paths.ReportsDirectory;
        // A recorded file name that does not resolve under the reports directory is refused before
        // anything is rendered or written.
        string publishedPath = PublishedReportFile.PathOrNull(reportsDirectory, artifact.ReportFileName)
            ?? throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.ExportFileNameUnavailable));
        Document document = (await BuildReportDocumentAsync(session, template, null, null, cancellationToken)).Item1;
        // The directory may not exist yet when an archived report is rendered again, and the
        // scratch file needs it.
        Directory.CreateDirectory(reportsDirectory);
        await WriteDocumentAsync(document, reportsDirectory, publishedPath, cancellationToken);
        return publishedPath;
    }
}
