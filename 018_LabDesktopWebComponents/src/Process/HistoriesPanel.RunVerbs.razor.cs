using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Features.Settings;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using Lab.Desktop.Domain.Repository;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Process;

public partial class HistoriesPanel : IDisposable
{
    /// <summary>The example moment the marker's time field shows, written in the station's decimal convention.</summary>
    private static string AnnotationTimeExample(DecimalSeparatorStyle separator) =>
        StationDecimal.Write(12.5, "0.0", separator);

    private DecimalSeparatorStyle DecimalSeparator => StationDecimal.Of(Localization);

    /// <summary>The same quote for a marker's tooltip, which names the marker rather than the note: a
    /// wording mentioning "a note" about a vanishing marker stops singling out what is about to go.</summary>
    internal static string AnnotationQuote(string marker, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return Quote(marker, text["Histories_ThisAnnotation"]);
    }

    /// <summary>A comment quoted to its first <see cref="CommentQuoteLength"/> characters for a tooltip,
    /// trimmed so a quote that ends mid-line carries no hanging space, and given an ellipsis only when
    /// it actually cuts something off.</summary>
    internal static string CommentQuote(string note, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return Quote(note, text["Histories_ThisNote"]);
    }

    private static string Quote(string text, string unnamed)
    {
        // Whitespace leaves no quote: an empty tooltip would print a dangling quote mark,
        // an empty noun would print nothing at all.
        var note = text?.Trim() ?? string.Empty;
        // For example a note of only spaces quotes as the localized "this note" noun.
        if (note.Length == 0) return unnamed;
        if (note.Length <= CommentQuoteLength) return note;
        // For example, with a limit of 10, "abcde fghij klm" becomes "abcde fghi…"; the text is
        // cut first and trimmed after, so a cut that ends on a space leaves no gap before the
        // ellipsis.
        return note[..CommentQuoteLength].TrimEnd() + "…";
    }

    /// <summary>The delete control's tooltip: the read-only installation's refusal while one holds,
    /// else the verb's own name.</summary>
    private string DeleteCommentTooltip => StationRefusal ?? L["Histories_DeleteComment"];

    private string DeleteAnnotationTooltip => StationRefusal ?? L["Histories_DeleteAnnotation"];

    private async Task DeleteCommentAsync(RunCommentRow row)
    {
        // StationReadOnly explains itself in the tooltip; without this guard the confirmation and the
        // refusal would follow the click anyway — the installation's gate is no gate to defy.
        if (!CanManageHistories || row is null) return;
        var session = SelectedHistory;
        if (session is null) return;
        // Checked after the permission and selection guards, so a refused write reports through
        // Feed without opening a confirmation.
        if (ConnectionDispatch.RefusesWrite(StationMutations, Feed)) return;

        if (!await _confirm.ConfirmAsync(
                L["Histories_DeleteComment"],
                ConfirmDialog.DeleteMessage(CommentQuote(row.Text, L),
                                            L["Histories_CommentLeavesFile"],
                                            SharedText))) return;

        try
        {
            // Nothing leaves the page before the file confirms the removal.
            await Acquisition.DeleteCommentAsync(session, row.Comment.Id);
            // The row leaves the local list only after the service confirms the removal, so a
            // failure keeps the page matching the file.
            _comments.Remove(row);
            // The chart is rebuilt from all local lists so it stays consistent with the rows.
            _chartSource.Set(_series, _annotations, _comments, _runStart);
        }
        catch (Exception ex)
        {
            ReportMutationFailure(L["Histories_CommentDeleteFailed"], ex);
        }
    }

    /// <summary>Enter in the comment box submits it.</summary>
    private async Task OnCommentKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter") await AddCommentAsync();
    }

    /// <summary>True once the marker has a label to place.</summary>
    private bool HasAnnotationText => !string.IsNullOrWhiteSpace(_newAnnotationText);

    /// <summary>The add button's title: its purpose once a label is written, else that there is
    /// nothing to place yet.</summary>
    private string AddAnnotationTitle => L[HasAnnotationText ? "Histories_AddAnnotationPurpose" : "Histories_AddAnnotationEmpty"];

    private async Task AddAnnotationAsync()
    {
        if (!CanManageHistories) return;
        if (ConnectionDispatch.RefusesWrite(StationMutations, Feed)) return;

        // The run's start in hand: without it the marker could not be placed on the run's time axis.
        if (SelectedHistory is not { } session)
        {
            Feed.Report(L["Histories_OpenRunFirst"], true);
            return;
        }
        if (_runStart is not { } runStart)
        {
            Feed.Report(L["Histories_NoRecordedStart"], true);
            return;
        }
        if (string.IsNullOrWhiteSpace(_newAnnotationText))
        {
            Feed.Report(L["Histories_WriteMarkerFirst"], true);
            return;
        }

        // The moment the operator read, in the station's decimal convention.
        if (!StationDecimal.TryRead(_newAnnotationTimeText, DecimalSeparator, out var seconds))
        {
            Feed.Report(AnnotationTimeRefusal(L, DecimalSeparator), true);
            return;
        }

        try
        {
            // The time field places the marker at that many seconds after the run's start.
            var annotation = await Acquisition.AddAnnotationAsync(
                session, runStart.AddSeconds(seconds), _newAnnotationText);
            _annotations.Add(annotation);
            // Both fields are cleared only on success, so a failed add keeps the operator's text
            // for a retry.
            _newAnnotationText = string.Empty;
            _newAnnotationTimeText = string.Empty;
            _chartSource.Set(_series, _annotations, _comments, _runStart);
        }
        catch (Exception ex)
        {
            // A read-only station says so rather than dressing its refusal in this verb's context.
            ReportMutationFailure(L["Histories_AnnotationFailed"], ex);
        }
    }

    /// <summary>Removes a marker from the run's record once the operator confirms.</summary>
    private async Task DeleteAnnotationAsync(RunAnnotation annotation)
    {
        // StationReadOnly explains itself in the tooltip; without this guard the confirmation and the
        // refusal would follow the click anyway — the installation's gate is no gate to defy.
        if (!CanManageHistories || annotation is null) return;
        var session = SelectedHistory;
        if (session is null) return;
        if (ConnectionDispatch.RefusesWrite(StationMutations, Feed)) return;
        if (!await _confirm.ConfirmAsync(
                L["Histories_DeleteAnnotation"],
                ConfirmDialog.DeleteMessage(AnnotationQuote(annotation.Text, L),
                                            L["Histories_AnnotationLeavesFile"],
                                            SharedText))) return;

        try
        {
            await Acquisition.DeleteAnnotationAsync(session, annotation.Id);
            _annotations.Remove(annotation);
            _chartSource.Set(_series, _annotations, _comments, _runStart);
        }
        catch (Exception ex)
        {
            ReportMutationFailure(L["Histories_AnnotationDeleteFailed"], ex);
        }
    }

    private async Task OnAnnotationKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter") await AddAnnotationAsync();
    }

    /// <summary>The run as CSV, streamed to the browser's file-save hook.</summary>
    private Task ExportCsvAsync() => ExportTabularAsync(
        "CSV", static (service, session, directory, cancellationToken) => service.ExportCsvAsync(session, directory, cancellationToken),
        "text/csv");

    private Task ExportXlsxAsync() => ExportTabularAsync(
        "XLSX", static (service, session, directory, cancellationToken) => service.ExportXlsxAsync(session, directory, cancellationToken),
        "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");

    private async Task ExportTabularAsync(
        string format,
        Func<RunTabularExportService, DaqSession, string, CancellationToken, Task<string>> export,
        string contentType)
    {
        // Export refuses to start while another run-bound verb is busy; the GLAB export, import
        // and label verbs have no such check and replace the running verb through BeginRunVerb
        // instead.
        if (SelectedHistory is not { } session || !CanExportData || _runVerbBusy) return;

        var operation = BeginRunVerb();
        // Each export gets its own directory under the temp path, named with a fresh GUID in "N"
        // form (32 hex digits, no hyphens), so two exports never share or delete each other's
        // files.
        var directory = Path.Combine(Path.GetTempPath(), "fentatia-run-export-" + Guid.NewGuid().ToString("N"));
        try
        {
            var path = await export(TabularExports, session, directory, operation.Token);
            var fileName = Path.GetFileName(path);
            await StreamToBrowserAsync("saveAsFile", fileName, contentType, path, operation.Token);
            Feed.Report(L["Histories_ExportedFile", format, fileName], false);
        }
        catch (OperationCanceledException) when (operation.IsCancellationRequested)
        {
            // A replaced verb: this finish owns no notice any longer.
        }
        catch (Exception ex)
        {
            Feed.Report(L["Histories_ExportFileFailed", format, Refused(ex)], true);
        }
        finally
        {
            // The temporary directory goes whether the export succeeded, failed or was cancelled;
            // a failed cleanup is swallowed so it cannot hide the verb's own outcome or keep
            // EndRunVerb from running.
            try { Directory.Delete(directory, recursive: true); }
            catch { }

            // EndRunVerb runs last so the busy mark stays up until the temporary files are gone.
            EndRunVerb(operation);
        }
    }

    /// <summary>GLAB: the run as one file. It is the run's record, so the data-export gate covers it
    /// like the other exports.</summary>
    private async Task ExportGlabAsync()
    {
        // GLAB export also needs the general data-export permission.
        if (SelectedHistory is not { } session || !CanExportGlab || !CanExportData) return;

        var operation = BeginRunVerb();
        var directory = Path.Combine(Path.GetTempPath(), "fentatia-run-glab-" + Guid.NewGuid().ToString("N"));

        try
        {
            Feed.Report(L["Histories_ExportingGlab", session.Name], false);
            var path = await GlabTransfer.ExportAsync(session, directory, operation.Token);
            var fileName = Path.GetFileName(path);
            var size = FileSizeReadout.Of(new FileInfo(path).Length, Localization);
            await StreamToBrowserAsync("saveAsFile", fileName, "application/octet-stream", path, operation.Token);
            Feed.Report(L["Histories_ExportedGlab", fileName, size], false);
        }
        catch (OperationCanceledException) when (operation.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            Feed.Report(L["Histories_GlabExportFailed", Refused(ex)], true);
        }
        finally
        {
            try { Directory.Delete(directory, recursive: true); }
            catch { }

            EndRunVerb(operation);
        }
    }

    /// <summary>Imports a GLAB file as a new run and opens it for review.</summary>
    private async Task ImportGlabAsync(InputFileChangeEventArgs args)
    {
        if (!CanImport || args.File is not { } file) return;

        var operation = BeginRunVerb();
        var directory = Path.Combine(Path.GetTempPath(), "fentatia-run-glab-import-" + Guid.NewGuid().ToString("N"));
        // The upload is staged under a fixed name inside a per-import directory; the operator's
        // file name is only passed along as the import's display name and never becomes a path.
        var tempPath = Path.Combine(directory, "incoming.glab");

        try
        {
            Directory.CreateDirectory(directory);
            Feed.Report(L["Histories_Importing", file.Name], false);

            // The cap is a real ceiling: OpenReadStream's own default is 500 KiB, and a
            // GLAB of a long, many-channel run outruns that legitimately.
            await using (var source = file.OpenReadStream(maxAllowedSize: MaxImportBytes, cancellationToken: operation.Token))
            await using (var destination = File.Create(tempPath))
            {
                // The copy finishes and the destination is closed at the end of this block before
                // the size is read and the importer opens the file.
                await source.CopyToAsync(destination, operation.Token);
            }

            // The received size, read from the staged file.
            var receivedSize = FileSizeReadout.Of(new FileInfo(tempPath).Length, Localization);

            var imported = await GlabTransfer.ImportAsync(tempPath, file.Name, operation.Token);
            await RefreshAsync();
            // The panel moves to the imported run when the refresh lists it; otherwise the current
            // selection stays.
            SelectedHistory = _runs.FirstOrDefault(s => s.Id == imported.Id) ?? _selectedHistory;
            Feed.Report(L["Histories_ImportedRun", imported.Name, file.Name, receivedSize], false);
        }
        catch (OperationCanceledException) when (operation.IsCancellationRequested)
        {
            return;
        }
        catch (GlabImportException refusal)
        {
            // The import's own refusal, in the business layer's wording.
            Feed.Report(GlabImportRefusalText.For(refusal, LayerText), true);
        }
        catch (Exception ex)
        {
            ReportMutationFailure(L["Histories_ImportFailed"], ex);
        }
        finally
        {
            try { Directory.Delete(directory, recursive: true); }
            catch { }

            EndRunVerb(operation);
        }
    }

    private async Task GenerateReportAsync()
    {
        if (SelectedHistory is not { } session || !CanGenerateReport || !CanExportData) return;

        // One run-bound verb at a time.
        if (_runVerbBusy) return;

        var operation = BeginRunVerb();
        try
        {
            Feed.Report(L["Histories_GeneratingReport", session.Name], false);
            var path = await Acquisition.GenerateReportAsync(session, _reportTemplateId, operation.Token);
            Feed.Report(L["Histories_ReportReady", System.IO.Path.GetFileName(path)], false);

            // The report service may return a path with no file behind it; the ready notice has
            // already been shown, and nothing is opened.
            if (!System.IO.File.Exists(path)) return;

            var fileName = Path.GetFileName(path);
            if (Origin.IsHost)
            {
                // On the host machine the PDF opens locally; only a failed open falls back
                // to the browser.
                if (await FileOpener.OpenAsync(path)) return;

                Feed.Report(L["Histories_ReportOpenFailed"], true);
            }

            // Reached off the host, or on the host after a failed local open, which has already
            // been reported.
            await StreamToBrowserAsync("openInNewTab", fileName, "application/pdf", path,
                                       operation.Token);
        }
        catch (OperationCanceledException) when (operation.IsCancellationRequested)
        {
            // A replaced verb: this finish owns no notice any longer.
        }
        catch (Exception ex)
        {
            Feed.Report(L["Histories_ReportFailed", Refused(ex)], true);
        }
        finally
        {
            EndRunVerb(operation);
        }
    }

    /// <summary>Generates a new label for the reviewed run from the chosen design; the outputs beside
    /// the chart re-scan when that run is still open.</summary>
    private async Task GenerateLabelAsync()
    {
        if (SelectedHistory is not { } session || !CanGenerateLabel || !CanEmitLabels) return;

        var operation = BeginRunVerb();
        try
        {
            var artifact = await Labels.GenerateHistoricalArtifactAsync(session, _labelCommandId, operation.Token);
            Feed.Report(L["Histories_NewLabelRecorded", artifact.TemplateName], false);

            // The label is attached to the session that started the verb; outputs are rescanned
            // only if the operator has not moved to another run meanwhile.
            if (SelectedHistory?.Id == session.Id) _labelArtifactsRevision++;
        }
        catch (OperationCanceledException) when (operation.IsCancellationRequested)
        {
            // A replaced verb.
        }
        catch (Exception ex)
        {
            Feed.Report(L["Histories_NewLabelFailed", Refused(ex)], true);
        }
        finally
        {
            EndRunVerb(operation);
        }
    }

    /// <summary>Streams a local file to an existing browser download function.</summary>
    private async Task StreamToBrowserAsync(
        string jsMethod,
        string fileName,
        string contentType,
        string path,
        CancellationToken cancellationToken = default)
    {
        await using var stream = File.OpenRead(path);
        // The browser reads the file through this reference while the call is in progress; the
        // file stream is disposed only after the interop call returns.
        using var streamRef = new DotNetStreamReference(stream);
        // The verb's token reaches the interop call, so a cancelled verb stops the transfer.
        await JS.InvokeVoidAsync($"fentatiaDownload.{jsMethod}", cancellationToken,
                                 fileName, contentType, streamRef);
    }

    /// <summary>Marks a run-bound verb in flight and hands it its own cancellation source,
    /// cancelling the one still running; the mark re-renders the page so every run-bound
    /// button reflects the verb for its length.</summary>
    private CancellationTokenSource BeginRunVerb()
    {
        // Starting a verb cancels the one in flight, so its catch filter on
        // IsCancellationRequested sees the cancellation and ends without a notice; the old source
        // is disposed here, and its EndRunVerb later finds it is no longer current.
        _runVerbCts?.Cancel();
        _runVerbCts?.Dispose();
        _runVerbCts = new CancellationTokenSource();
        _runVerbBusy = true;
        // Fire-and-forget re-render: the caller may be mid-handler, and every run-bound button has
        // to show the busy state for the verb's whole length.
        _ = InvokeAsync(StateHasChanged);
        return _runVerbCts;
    }

    /// <summary>Ends the mark for its own source only: a verb that was replaced must
    /// not clear its replacement — whoever holds the source owns the mark.</summary>
    private void EndRunVerb(CancellationTokenSource operation)
    {
        // A verb replaced by BeginRunVerb still disposes its own source here but leaves the busy
        // mark and the current source alone, because those now belong to its replacement; only the
        // holder of the current source clears the mark.
        if (!ReferenceEquals(_runVerbCts, operation))
        {
            operation.Dispose();
            return;
        }

        _runVerbCts = null;
        operation.Dispose();
        _runVerbBusy = false;
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>One run's delete chain; the run is gone from the panel only once the
    /// service has removed it, and the selection drops with it.</summary>
    private async Task DeleteHistoryAsync()
    {
        if (SelectedHistory is not { } session || !CanDelete) return;

        if (!await _confirm.ConfirmAsync(
                L["Histories_DeleteRunTitle"],
                L["Histories_DeleteRunMessage", session.Name])) return;

        try
        {
            // The selection and the ticked entry are dropped only after the service has deleted
            // the run.
            await Acquisition.DeleteSessionAsync(session);
            _checked.Remove(session.Id);
            SelectedHistory = null;
            await RefreshAsync();
            Feed.Report(L["Histories_DeletedRun", session.Name], false);
        }
        catch (Exception ex)
        {
            Feed.Report(L["Histories_DeleteRefused", session.Name, Refused(ex)], true);
        }
    }

    /// <summary>Deletes every ticked run the policy allows, confirmed as one choice; the sweep
    /// reports what was removed and what was refused. Off the panel while a delete chain runs:
    /// a confirmed sweep must not be restarted underneath itself.</summary>
    private async Task DeleteCheckedAsync()
    {
        if (!CanManageHistories || _deleteBusy || StationReadOnly) return;

        // Only runs the policy allows are counted, so the number in the confirmation matches what
        // is actually attempted.
        var targets = _checked.Values.Where(IsDeletable).ToList();
        if (targets.Count == 0) return;

        // The count the confirmation names is the count the action targets:
        // runs the policy would refuse are not aimed at.
        var single = targets.Count == 1;
        if (!await _confirm.ConfirmAsync(
                single ? L["Histories_DeleteOneTitle"] : L["Histories_DeleteManyTitle", targets.Count],
                single ? L["Histories_DeleteOneMessage"] : L["Histories_DeleteManyMessage", targets.Count])) return;

        _deleteBusy = true;
        // Awaited so the busy state is rendered before the first delete starts.
        await InvokeAsync(StateHasChanged);

        var deleted = 0;
        var refused = 0;
        string firstRefusal = null;
        try
        {
            foreach (var run in targets)
            {
                try
                {
                    // Each run is deleted on its own: one refusal does not stop the rest, and only
                    // the first reason is kept for the notice.
                    await Acquisition.DeleteSessionAsync(run);
                    _checked.Remove(run.Id);
                    if (_selectedHistory?.Id == run.Id) SelectedHistory = null;
                    deleted++;
                }
                catch (Exception ex)
                {
                    refused++;
                    firstRefusal ??= Refused(ex);
                }
            }
        }
        finally
        {
            // Reset in finally so an unexpected throw cannot leave the sweep control disabled for
            // good.
            _deleteBusy = false;
        }

        // Refreshed once after the whole sweep, not once per run.
        await RefreshAsync();

        // One notice for the sweep: what was removed and, if any, what was refused.
        if (refused == 0)
            Feed.Report(deleted == 1
                ? L["Histories_DeletedOne"]
                : L["Histories_DeletedMany", deleted], false);
        else
            Feed.Report(L["Histories_DeletedSomeRefused", deleted, targets.Count, refused, firstRefusal ?? string.Empty],
                true);
    }

    private void ReportMutationFailure(string context, Exception exception)
    {
        // A read-only lock is reported in its own wording, without the verb's context.
        Feed.Report(exception is StationReadOnlyException stationLock
            ? StationLockRefusalText.StationReadOnly(stationLock, Vocabulary)
            : L["Histories_FailureWithReason", context, Refused(exception)].Value,
            true);
    }

    /// <summary>The refusal a run-bound chain ends with: the station lock's wording when one
    /// applies (<see cref="StationLockRefusalText"/>), then the domain's, else the exception's
    /// message.</summary>
    private string Refused(Exception exception) =>
        StationLockRefusalText.Of(exception, Vocabulary)
        ?? ProcedureRefusalText.Of(exception, LayerText, Vocabulary)
        ?? exception.Message;

    public void Dispose()
    {
        // Unsubscribed first so a late change event cannot reach a disposed panel; a running verb
        // is then cancelled and its source released.
        StationMutations.Changed -= OnStationMutationBoundaryChanged;
        StopLiveOccurrenceTick();
        _runVerbCts?.Cancel();
        _runVerbCts?.Dispose();
        _runVerbCts = null;
    }
}
