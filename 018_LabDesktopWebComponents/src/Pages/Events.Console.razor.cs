/*
 * Code behind the Events page's console view. It tracks the selected log row, copies lines or
 * entries to the clipboard through JS interop, clears the view, toggles capture, opens the console
 * in a separate window, and exports the filtered rows as CSV, JSON or a support package. Most
 * actions first ask a refusal check and report their outcome through Feed, whose second argument
 * marks an error. Downloads reach the browser as a DotNetStreamReference, not as one large interop
 * argument. DisposeAsync removes the four event handlers, tears down the capture timer and
 * detaches the browser scroll listener.
 */
using System.Text;
using System.Text.Json;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Components.Diagnostics;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Web.Components.Logs;
using Lab.Desktop.Web.Components.Shared.DataDisplay;

using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

using Microsoft.JSInterop;
namespace Lab.Desktop.Web.Components.Pages;

/// <summary>
/// Events — the console.
///
/// Everything the application emits as it runs, in one place, with copying
/// of single lines and entries, capture control and export.
/// </summary>
public partial class Events : IAsyncDisposable
{
    /// <summary>
    /// Selection is matched on the wrapped Log entry by reference, so a different LogRow instance
    /// around the same entry, such as one made by a rebuild, still shows as selected.
    /// </summary>
    private bool IsSelected(LogRow row) =>
        _selectedRow is not null && ReferenceEquals(row.Entry, _selectedRow.Entry);

    private void SelectRow(LogRow row) => _selectedRow = row;

    private void CloseDetail() => _selectedRow = null;

    private async Task CopyLine(LogRow row)
    {
        // The refusal text is reported with the error flag set, so a failed copy shows as an error
        // and a successful one as a plain notice.
        var copied = await CopyToClipboardAsync(row.ToLineText());
        Feed.Report(copied ? L["Copy_LineCopied"] : L["Copy_Refused"], !copied);
    }

    private async Task CopyEntry()
    {
        // The selection is read once into a local, so the null check and the text being copied
        // refer to the same row.
        var row = _selectedRow;
        if (row is null)
        {
            return;
        }

        var copied = await CopyToClipboardAsync(row.ToEntryText());
        Feed.Report(copied ? L["Copy_EntryCopied"] : L["Copy_Refused"], !copied);
    }

    private async Task<bool> CopyToClipboardAsync(string text)
    {
        // Starts false and is set only by the interop result, so any path where the JS call does
        // not return true counts as a refusal.
        var copied = false;
        await InteropGuard.OptionalAsync(async () =>
        {
            copied = await JS.InvokeAsync<bool>("fentatiaClipboard.copy", text);
        });
        return copied;
    }

    private void ClearView()
    {
        // The refusal check runs before anything is cleared, so a refused request leaves the view
        // and counters untouched.
        if (ClearViewRefused())
        {
            return;
        }

        try
        {
            // A read-only station raises StationReadOnlyException here; the handler reports it and
            // returns before the unseen count or selection are reset.
            DiagnosticLogs.ClearView();
        }
        catch (StationReadOnlyException exception)
        {
            Feed.Report(StationLockRefusalText.StationReadOnly(exception, Vocabulary), true);
            return;
        }

        // The counters are reset only after the clear succeeded, then the rows are rebuilt from
        // the buffer so the list matches the cleared state.
        _unseenCount = 0;
        _selectedRow = null;
        RebuildFromBuffer();
        Feed.Report(L["ClearView_Done"], false);
    }

    private async Task ToggleCaptureAsync()
    {
        // _captureBusy drops a second toggle that arrives while a start or stop is still being
        // awaited.
        if (CaptureRefused() || _captureBusy)
        {
            return;
        }

        _captureBusy = true;
        try
        {
            // The return inside this branch still runs the finally block, so the busy flag and
            // capture clock are handled the same way for stop, start and failure.
            if (CaptureActive)
            {
                await DiagnosticLogs.StopCaptureAsync(CancellationToken.None);
                Feed.Report(L["Capture_Stopped"], false);
                return;
            }

            await DiagnosticLogs.StartCaptureAsync(CancellationToken.None);
            Feed.Report(L["Capture_Started"], false);
        }
        catch (Exception exception)
        {
            Feed.Report(exception.Message, true);
        }
        finally
        {
            _captureBusy = false;
            RefreshCaptureClock();
        }
    }

    private async Task OpenInWindow()
    {
        // Builds an absolute URL to this page with the console view in the query string, so the
        // new window opens directly on the console.
        var url = Nav.ToAbsoluteUri("/events?view=" + QueryValue(EventsView.Console)).ToString();
        var opened = false;
        await InteropGuard.OptionalAsync(async () =>
        {
            opened = await JS.InvokeAsync<bool>("fentatiaEvents.openWindow", url);
        });

        if (!opened)
        {
            Feed.Report(L["Window_Refused"], true);
        }
    }

    private void OpenExportMenu()
    {
        if (ExportRefused())
        {
            return;
        }

        // The menu content is built on each open, so the support item's Disabled state reflects
        // _supportExportBusy at that moment.
        _exportMenu.ShowFor(_exportButton, BuildExportMenu());
    }

    private RenderFragment BuildExportMenu() => builder =>
    {
        // Sequence numbers are fixed literals spaced by ten per item, giving each item its own
        // block, which lets Blazor's diff match items across renders.
        builder.OpenComponent<MenuItem>(0);
        builder.AddAttribute(1, nameof(MenuItem.Label), L["Menu_ExportCsv"].Value);
        builder.AddAttribute(2, nameof(MenuItem.OnClick), EventCallback.Factory.Create(this, ExportCsvAsync));
        builder.CloseComponent();

        builder.OpenComponent<MenuItem>(10);
        builder.AddAttribute(11, nameof(MenuItem.Label), L["Menu_ExportJson"].Value);
        builder.AddAttribute(12, nameof(MenuItem.OnClick), EventCallback.Factory.Create(this, ExportJsonAsync));
        builder.CloseComponent();

        // A separator item carries no label or click handler.
        builder.OpenComponent<MenuItem>(20);
        builder.AddAttribute(21, nameof(MenuItem.Separator), true);
        builder.CloseComponent();

        builder.OpenComponent<MenuItem>(30);
        builder.AddAttribute(31, nameof(MenuItem.Label), L["Menu_SupportPackage"].Value);
        builder.AddAttribute(32, nameof(MenuItem.Glyph), SupportGlyph);
        builder.AddAttribute(33, nameof(MenuItem.Disabled), _supportExportBusy);
        builder.AddAttribute(34, nameof(MenuItem.OnClick), EventCallback.Factory.Create(this, ExportSupportPackageAsync));
        builder.CloseComponent();
    };

    private async Task ExportCsvAsync()
    {
        if (ExportRefused())
        {
            return;
        }

        // Only the rows passing the current filter are exported; materialising them once makes the
        // reported count match exactly what was written.
        var rows = _filtered.Select(row => row.Entry).ToArray();
        var csv = BuildConsoleCsv(rows, Localization);
        // The name uses local time to the second, so two exports within the same second get the
        // same file name.
        var name = $"app-logs-{DateTime.Now:yyyyMMdd-HHmmss}.csv";
        if (await StreamToBrowserAsync(name, "text/csv", Encoding.UTF8.GetBytes(csv)))
        {
            Feed.Report(ExportedRowsText(rows.Length, name), false);
        }
    }

    private async Task ExportJsonAsync()
    {
        if (ExportRefused())
        {
            return;
        }

        var rows = _filtered.Select(row => row.Entry).ToArray();
        var json = BuildConsoleJson(rows, Localization);
        var name = $"app-logs-{DateTime.Now:yyyyMMdd-HHmmss}.json";
        if (await StreamToBrowserAsync(
                name,
                "application/json",
                Encoding.UTF8.GetBytes(json)))
        {
            Feed.Report(ExportedRowsText(rows.Length, name), false);
        }
    }

    /// <summary>
    /// Only a count of exactly 1 takes the singular text; 0 and every other count use the plural
    /// one.
    /// </summary>
    private string ExportedRowsText(int rows, string fileName) => rows == 1
        ? L["Export_RowsOne", rows, fileName]
        : L["Export_RowsMany", rows, fileName];

    /// <summary>
    /// The console's CSV carries its timezone label on the timestamp column
    /// header.
    /// </summary>
    internal static string BuildConsoleCsv(IEnumerable<Log> entries, ILocalizationService localization)
    {
        // The zone label goes on the timestamp header only: a header H equal to TimestampColumn is
        // written as "H (zone)". Every line, including the last, ends in '\n', null values become
        // empty fields, and with no entries only the header line is produced.
        var zone = DateTimeReadout.ZoneLabel();
        var separator = SeparatorFor(localization);
        var csv = new StringBuilder();
        csv.AppendJoin(
            separator,
            ConsoleExportColumns.Select(column => column.Header == TimestampColumn
                ? column.Header + " (" + zone + ")"
                : column.Header));
        csv.Append('\n');
        foreach (var entry in entries)
        {
            for (var i = 0; i < ConsoleExportColumns.Length; i++)
            {
                if (i > 0)
                {
                    csv.Append(separator);
                }

                // Each field is escaped with the same separator that joins the fields, since the
                // quoting depends on which separator is in use.
                csv.Append(Csv(
                    ConsoleExportColumns[i].Value(entry, localization) ?? string.Empty,
                    separator));
            }

            csv.Append('\n');
        }

        return csv.ToString();
    }

    internal static string BuildConsoleJson(IEnumerable<Log> entries, ILocalizationService localization)
    {
        var rows = entries.Select(entry =>
        {
            // Each entry becomes an ordinal-keyed map from column header to raw value; unlike the
            // CSV, headers stay unmodified and the zone is stored once at document level.
            var row = new Dictionary<string, object?>(StringComparer.Ordinal);
            foreach (var (header, value) in ConsoleExportColumns)
            {
                row[header] = value(entry, localization);
            }

            return row;
        }).ToList();
        var document = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["TimeZone"] = DateTimeReadout.ZoneLabel(),
            ["Entries"] = rows,
        };
        return JsonSerializer.Serialize(
            document,
            new JsonSerializerOptions { WriteIndented = true });
    }

    private async Task ExportSupportPackageAsync()
    {
        // The busy flag keeps a second package from being staged while one is still being built or
        // downloaded.
        if (ExportRefused() || _supportExportBusy)
        {
            return;
        }

        _supportExportBusy = true;
        // Declared outside the try so the finally block can delete whatever archive was staged,
        // even when a later step throws.
        string? path = null;
        try
        {
            path = await DiagnosticLogs.CreateSupportPackageAsync(CancellationToken.None);

            var name = Path.GetFileName(path);
            // A read-only, sequential, asynchronous stream with a 64 KB buffer suits a single
            // front-to-back read into the download.
            await using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 64 * 1024,
                FileOptions.SequentialScan | FileOptions.Asynchronous);

            // Stream the file straight from disk rather than loading it as a
            // byte array on the circuit's heap.
            using var streamRef = new DotNetStreamReference(stream, leaveOpen: false);
            await JS.InvokeVoidAsync(
                "fentatiaDownload.saveAsFile", name, "application/zip", streamRef);

            Feed.Report(L["Support_Created", name], false);
        }
        catch (Exception exception)
        {
            // The exception message is passed into the localized failure text, so the user sees
            // the cause.
            Feed.Report(L["Support_Failed", exception.Message], true);
        }
        finally
        {
            // The staged archive is transient and is removed however the
            // export ended.
            if (path is not null)
            {
                // A failed delete is ignored, so cleanup never replaces the export's own reported
                // outcome.
                try
                {
                    File.Delete(path);
                }
                catch
                {
                }
            }

            // The flag is cleared last, after the staged file is handled, so a new export cannot
            // start while deletion is still pending.
            _supportExportBusy = false;
        }
    }

    private async Task<bool> StreamToBrowserAsync(
        string fileName,
        string contentType,
        byte[] bytes)
    {
        // Any failure while streaming reports the generic export failure and returns false, so
        // callers report the row count only after a successful hand-off.
        try
        {
            await using var stream = new MemoryStream(bytes);
            using var streamRef = new DotNetStreamReference(stream, leaveOpen: false);
            await JS.InvokeVoidAsync(
                "fentatiaDownload.saveAsFile",
                fileName,
                contentType,
                streamRef);
            return true;
        }
        catch
        {
            Feed.Report(L["Export_Failed"], true);
            return false;
        }
    }

    private static string Csv(string value, char separator) =>
        CsvText.Field(value, separator);

    /// <summary>
    /// Renders a toggle button whose class gains " on" when active, for example "log-chip
    /// log-chip-error on" for an active chip with token "error". aria-pressed mirrors the same
    /// state, followed by an 8-pixel state dot, the label and the count.
    /// </summary>
    private RenderFragment RenderLevelChip(LogSeverity severity, string token, string label, StateDot.DotState dot, bool on, Action toggle, int count) => builder =>
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "log-chip log-chip-" + token + (on ? " on" : string.Empty));
        builder.AddAttribute(3, "title", label);
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create(this, toggle));
        builder.AddAttribute(5, "aria-pressed", PressedState(on));

        builder.OpenComponent<StateDot>(6);
        builder.AddAttribute(7, nameof(StateDot.State), dot);
        builder.AddAttribute(8, nameof(StateDot.Size), 8);
        builder.CloseComponent();

        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "log-chip-label");
        builder.AddContent(11, label);
        builder.CloseElement();

        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "log-chip-count");
        builder.AddContent(14, count);
        builder.CloseElement();

        builder.CloseElement();
    };

    public async ValueTask DisposeAsync()
    {
        // Handlers are removed first, so no further change events reach the component while it is
        // being torn down.
        DiagnosticLogs.Changed -= OnDiagnosticLogsChanged;
        DiagnosticLogs.CaptureChanged -= OnCaptureChanged;
        StationMutations.Changed -= OnStationMutationBoundaryChanged;
        Gate.Changed -= OnGateChanged;
        DisposeHistory();

        // The timer is stopped and unhooked before disposal, so no elapsed callback runs on a
        // disposed component.
        if (_captureTimer is not null)
        {
            _captureTimer.Stop();
            _captureTimer.Elapsed -= OnCaptureTimerElapsed;
            _captureTimer.Dispose();
        }

        // A non-null _selfRef means the browser side was wired up; the listener is detached before
        // the reference is disposed, so the browser is not left holding a live callback into a
        // disposed object.
        if (_selfRef is not null)
        {
            await _interop.WiringAsync(
                "fentatiaEvents.detach",
                "the console's scroll listener stays behind in the browser",
                () => JS.InvokeVoidAsync("fentatiaEvents.detach", _listEl).AsTask());
            _selfRef.Dispose();
        }
    }
}
