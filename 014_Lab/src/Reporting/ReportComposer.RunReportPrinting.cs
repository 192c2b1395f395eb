/*
 * Prints a stored run report PDF to a named printer queue and records the attempt in the session's
 * acquisition store. PrintRunReportAsync checks its inputs, opens the store and loads the
 * artifact. It then chooses a PDF: the artifact's embedded bytes, written to a temporary file in
 * the reports directory, or otherwise the already published report file. PrintAttemptAsync stores
 * the attempt as Sending before calling the printer service, then completes it as Failed or
 * SentToQueue. RenderWithTimeoutAsync bounds a chart-drawing task by a deadline and yields null
 * when the deadline passes.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Process;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Repository;

namespace Reporting;

internal sealed partial class ReportComposer
{
    public async Task<RunReportPrintAttempt> PrintRunReportAsync(DaqSession session, Guid artifactId, string printerQueue, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (string.IsNullOrWhiteSpace(printerQueue))
        {
            throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.PrinterQueueNotChosen));
        }

        // The store stays open until the print attempt has been completed, because disposal
        // happens only when this method returns.
        await using IDaqAcquisitionStore store = await storeFactory.OpenAsync(session.DatabaseFileName, cancellationToken).ConfigureAwait(false);

        RunReportArtifact artifact = await store.GetReportArtifactAsync(artifactId, cancellationToken).ConfigureAwait(false);
        if (artifact == null)
        {
            throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.ReportArtifactMissing));
        }

        string reportsDirectory = paths.ReportsDirectory;
        string temporaryPath = null;
        string pdfPath;
        byte[] content = artifact.Content;
        // Embedded bytes take precedence; a null or zero-length array falls back to the published
        // file.
        if (content != null && content.Length > 0)
        {
            Directory.CreateDirectory(reportsDirectory);
            // A fresh Guid goes into the name, so two resends of the same artifact never write to
            // the same temporary file.
            temporaryPath = Path.Combine(reportsDirectory, $".{artifact.Id:N}.{Guid.NewGuid():N}.resend.pdf");
            await File.WriteAllBytesAsync(temporaryPath, content, cancellationToken).ConfigureAwait(false);
            pdfPath = temporaryPath;
        }
        else
        {
            string publishedPath = PublishedReportFile.PathOrNull(reportsDirectory, artifact.ReportFileName);
            if (publishedPath == null || !File.Exists(publishedPath))
            {
                throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.ReportArtifactMissing));
            }

            pdfPath = publishedPath;
        }

        try
        {
            // A whitespace-only queue was rejected above, so the trimmed name is never empty.
            return await PrintAttemptAsync(store, artifact, printerQueue.Trim(), pdfPath, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // The temporary file is removed whether printing succeeded, failed or threw.
            if (temporaryPath != null)
            {
                // Deletion is best effort: an exception here is swallowed so it cannot replace the
                // returned attempt or an error already in flight.
                try
                {
                    File.Delete(temporaryPath);
                }
                catch
                {
                }
            }
        }
    }

    private async Task<RunReportPrintAttempt> PrintAttemptAsync(IDaqAcquisitionStore store, RunReportArtifact artifact, string printerQueueName, string pdfPath, CancellationToken cancellationToken)
    {
        RunReportPrintAttempt attempt = new RunReportPrintAttempt
        {
            ArtifactId = artifact.Id,
            PrinterQueueName = printerQueueName,
            StartedAt = DateTimeOffset.UtcNow,
            Status = LabelPrintAttemptStatus.Sending
        };
        // The Sending record is written before printing, so the attempt exists in the store while
        // the print call runs.
        await store.BeginReportPrintAttemptAsync(artifact.Id, attempt, cancellationToken).ConfigureAwait(false);

        Exception printError = null;
        try
        {
            await printerService.PrintAsync(pdfPath, printerQueueName, "Fentatia Lab report · " + artifact.TemplateName, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            printError = ex;
        }

        if (printError != null)
        {
            attempt.Status = LabelPrintAttemptStatus.Failed;
            attempt.Error = printError.Message;
            attempt.CompletedAt = DateTimeOffset.UtcNow;
            try
            {
                // CancellationToken.None lets the outcome be recorded even after the caller's
                // token has been cancelled.
                await store.CompleteReportPrintAttemptAsync(attempt.Id, attempt.Status, attempt.Error, attempt.CompletedAt.Value, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception innerException)
            {
                // The print failure itself is already in the attempt; this exception signals only
                // that the store could not save it.
                throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.ReportSendNotRecorded), innerException);
            }

            return attempt;
        }

        attempt.Status = LabelPrintAttemptStatus.SentToQueue;
        attempt.CompletedAt = DateTimeOffset.UtcNow;
        try
        {
            await store.CompleteReportPrintAttemptAsync(attempt.Id, attempt.Status, null, attempt.CompletedAt.Value, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception innerException)
        {
            throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.ReportPrintFailureNotRecorded), innerException);
        }

        return attempt;
    }

    private static async Task<byte[]> RenderWithTimeoutAsync(Task<byte[]> drawing, TimeSpan deadline, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(drawing);

        try
        {
            // If the caller's token is cancelled first, the OperationCanceledException is not
            // caught here and propagates.
            return await drawing.WaitAsync(deadline, cancellationToken);
        }
        catch (TimeoutException)
        {
            // The drawing keeps running after the timeout. If it later faults, this continuation
            // reads its exception so it is not left unobserved. For example, with a 5 s deadline
            // and a drawing that finishes at 7 s, null is returned at 5 s and the late result is
            // discarded.
            drawing.ContinueWith(static (Task<byte[]> task) => task.Exception, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            AppLog.For(LogSource.Process).Warning("The report datalog chart was not drawn within {Deadline}; the station's drawing surface did not answer. The report says the chart is missing.", deadline);
            return null;
        }
    }
}
