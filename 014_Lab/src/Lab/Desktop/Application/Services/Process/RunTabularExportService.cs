using System.Text;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Services.Process;

/// <summary>
/// Builds tabular run-export files from the durable DAQ store.
/// Completed runs are enumerated one bounded acquisition page at a time while writing.
/// </summary>
public sealed class RunTabularExportService
{
    // Number of acquisitions formatted and written per CSV page.
    private const int CsvPageSize = 512;

    // FileStream buffer size for the CSV export.
    private const int FileBufferSize = 64 * 1024;

    private readonly IDaqAcquisitionStoreFactory stores;
    private readonly IProcessService process;
    private readonly ILocalizationService localization;
    private readonly RunExportFileNameService fileNames;
    private readonly IStringLocalizer<ProcessStrings> text;

    public RunTabularExportService(
        IDaqAcquisitionStoreFactory stores,
        IProcessService process,
        ILocalizationService localization,
        RunExportFileNameService fileNames,
        IStringLocalizer<ProcessStrings> text
    )
    {
        // Only text is null-checked; the other dependencies are stored as given.
        ArgumentNullException.ThrowIfNull(text);
        this.text = text;
        this.stores = stores;
        this.process = process;
        this.localization = localization;
        this.fileNames = fileNames;
    }

    /// <summary>
    /// Writes the run's CSV into <paramref name="destinationDirectory"/> and returns the final
    /// path. Payload goes to a hidden temporary file and becomes visible through an atomic
    /// replacement; a cancelled or failed write removes the temporary file and never overwrites
    /// an existing export.
    /// </summary>
    public async Task<string> ExportCsvAsync(
        DaqSession session,
        string destinationDirectory,
        CancellationToken cancellationToken = default
    )
    {
        // A live run's metadata and acquisitions read through its private writer, so the
        // export is a snapshot of the run at this moment and the database is never opened
        // while the run still owns it.
        if (process.IsRunStoreLive(session.Id))
        {
            // A live run with no history yet cannot be exported. It throws before any file is
            // created, so there is nothing to clean up.
            var liveHistory =
                await process.GetHistoryAsync(session, cancellationToken)
                ?? throw NoLiveHeader();
            // The whole acquisition list is read into memory before writing starts, unlike the
            // paged streaming used for stored runs.
            var liveRows = await process.GetAcquisitionsAsync(session, cancellationToken);
            return await WriteCsvAsync(
                session,
                liveHistory,
                AsyncRows(liveRows),
                destinationDirectory,
                cancellationToken
            );
        }

        // The store stays open until the method returns, because StreamAcquisitionsAsync reads
        // from it lazily while the file is being written.
        await using var store = await stores.OpenAsync(session.DatabaseFileName, cancellationToken);
        var history = await store.GetHistoryAsync(cancellationToken)
            ?? throw NoRecordedHeader("CSV");
        return await WriteCsvAsync(
            session,
            history,
            store.StreamAcquisitionsAsync(cancellationToken),
            destinationDirectory,
            cancellationToken
        );
    }

    /// <summary>
    /// Writes the run's XLSX workbook into <paramref name="destinationDirectory"/> and returns
    /// the final path.
    /// Payload goes to a hidden temporary file and becomes visible through an atomic
    /// replacement; a cancelled or failed write removes the temporary file and never overwrites
    /// an existing export.
    /// </summary>
    public async Task<string> ExportXlsxAsync(
        DaqSession session,
        string destinationDirectory,
        CancellationToken cancellationToken = default
    )
    {
        // A live run snapshot mirrors ExportCsvAsync: metadata and acquisitions read through
        // the run's private writer so the database is never opened while the run owns it.
        if (process.IsRunStoreLive(session.Id))
        {
            var liveHistory =
                await process.GetHistoryAsync(session, cancellationToken)
                ?? throw NoLiveHeader();
            var liveMetadata = await process.GetRunMetadataAsync(session, cancellationToken);
            var liveRows = await process.GetAcquisitionsAsync(session, cancellationToken);
            return await WriteXlsxAsync(
                session,
                liveHistory,
                liveMetadata,
                AsyncRows(liveRows),
                destinationDirectory,
                cancellationToken
            );
        }

        await using var store = await stores.OpenAsync(session.DatabaseFileName, cancellationToken);
        var history = await store.GetHistoryAsync(cancellationToken)
            ?? throw NoRecordedHeader("XLSX");
        // Metadata is only read for XLSX. The CSV output is built from history and rows alone.
        var metadata = await store.GetMetadataAsync(cancellationToken);
        return await WriteXlsxAsync(
            session,
            history,
            metadata,
            store.StreamAcquisitionsAsync(cancellationToken),
            destinationDirectory,
            cancellationToken
        );
    }

    private InvalidOperationException NoLiveHeader() =>
        new(text["Export_NoLiveHeader"]);

    private InvalidOperationException NoRecordedHeader(string format) =>
        new(text["Export_NoRecordedHeader", format]);

    private async Task<string> WriteCsvAsync(
        DaqSession session,
        DaqHistory history,
        IAsyncEnumerable<DaqAcquisition> rows,
        string destinationDirectory,
        CancellationToken cancellationToken
    )
    {
        var style = localization.Settings.DecimalSeparator;
        var baseName = await fileNames.GetBaseNameAsync(session.Id, history, cancellationToken);
        var final = CombinePath(destinationDirectory, baseName, ".csv");
        // Each call gets a fresh random name. Concurrent exports to the same folder therefore
        // never share a temporary file, though the last move wins when their final names match.
        var partial = PartialPath(destinationDirectory);
        var succeeded = false;
        try
        {
            // The writer and the stream are disposed before the move. This flushes the buffered
            // data and releases the exclusive handle that FileShare.None would otherwise keep on
            // the file being renamed.
            await using (var stream = new FileStream(
                             partial,
                             FileMode.Create, FileAccess.Write, FileShare.None, FileBufferSize, useAsync: true))
            {
                await using (var writer = new StreamWriter(stream, Encoding.UTF8))
                {
                    await WriteCsvAsync(writer, history, rows, style, localization, cancellationToken);
                }
            }
            // A cancellation that arrives after the last write still stops here, before the move.
            // The finally block then deletes the temporary file, and any earlier export is left
            // untouched.
            cancellationToken.ThrowIfCancellationRequested();
            // The temporary file sits in the destination folder, so this is a rename within one
            // directory that replaces any earlier export of the same name in one step.
            File.Move(partial, final, overwrite: true); // atomic replacement of a prior export
            succeeded = true;
            return final;
        }
        finally
        {
            // succeeded becomes true only after the move, so every exception or cancellation
            // before that point removes the temporary file.
            if (!succeeded)
            {
                TryDelete(partial);
            }
        }
    }

    /// <summary>
    /// Writes the CSV header once, then every page's data rows without repeating the header.
    /// </summary>
    internal static async Task WriteCsvAsync(
        TextWriter writer,
        DaqHistory history,
        IAsyncEnumerable<DaqAcquisition> rows,
        DecimalSeparatorStyle style,
        ILocalizationService localization,
        CancellationToken cancellationToken = default
    )
    {
        // Building with no rows gives only the header. Its length is the offset used to cut the
        // header off every later page.
        var prelude = RunCsvBuilder.Build(history, Array.Empty<DaqAcquisition>(), style, localization);
        await writer.WriteAsync(prelude.AsMemory(), cancellationToken);

        // The header is written once up front, and each page of up to CsvPageSize rows is rebuilt
        // by RunCsvBuilder and then cut after prelude.Length characters. This relies on the
        // builder producing the same header text for any row set. Example: with 1,300 rows, three
        // pages of 512, 512 and 276 are formatted, and memory holds at most one page.
        var carried = new List<DaqAcquisition>(CsvPageSize);
        await foreach (var row in rows.WithCancellation(cancellationToken))
        {
            carried.Add(row);
            if (carried.Count < CsvPageSize)
            {
                continue;
            }
            await WriteRowsAsync(writer, history, carried, prelude.Length, style,
                localization, cancellationToken);
            carried.Clear();
        }
        if (carried.Count > 0)
        {
            await WriteRowsAsync(writer, history, carried, prelude.Length, style,
                localization, cancellationToken);
        }
    }

    // Formats one page with the builder and writes everything after the header prefix.
    private static Task WriteRowsAsync(
        TextWriter writer,
        DaqHistory history,
        IReadOnlyList<DaqAcquisition> rows,
        int headerLength,
        DecimalSeparatorStyle style,
        ILocalizationService localization,
        CancellationToken cancellationToken
    )
    {
        var csv = RunCsvBuilder.Build(history, rows, style, localization);
        // Skips the header prefix that the builder puts at the start of every page. If the header
        // ever depended on the rows it was given, the cut would land in the wrong place.
        return writer.WriteAsync(csv.AsMemory(headerLength), cancellationToken);
    }

    private async Task<string> WriteXlsxAsync(
        DaqSession session,
        DaqHistory history,
        IReadOnlyList<RunMetadataValue> metadata,
        IAsyncEnumerable<DaqAcquisition> rows,
        string destinationDirectory,
        CancellationToken cancellationToken
    )
    {
        var baseName = await fileNames.GetBaseNameAsync(session.Id, history, cancellationToken);
        var final = CombinePath(destinationDirectory, baseName, ".xlsx");
        var partial = PartialPath(destinationDirectory);
        var succeeded = false;
        try
        {
            await RunXlsxWriter.WriteAsync(partial, session, history, metadata, rows, localization, text,
                cancellationToken
            );
            // Same cancellation check as the CSV path: a late cancellation never replaces an
            // earlier export.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(partial, final, overwrite: true); // atomic replacement of a prior export
            succeeded = true;
            return final;
        }
        finally
        {
            if (!succeeded)
            {
                TryDelete(partial);
            }
        }
    }

    private static string CombinePath(string directory, string baseName, string extension)
    {
        // Creates the destination folder when it is missing, which also happens for a folder that
        // already exists. This runs before the temporary path is used, so the FileStream or XLSX
        // writer can create its file.
        Directory.CreateDirectory(directory);
        return Path.Combine(directory, baseName + extension);
    }

    // Hidden temporary name: `~` followed by 12 hex characters.
    private static string PartialPath(string directory) =>
        Path.Combine(directory, "~" + Guid.NewGuid().ToString("N")[..12] + ".tmp");

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
            // best-effort cleanup; nothing to surface from a failed partial delete
        }
    }

    /// <summary>
    /// Adapts a live run's drained acquisition snapshot to the export seam's async enumerable.
    /// The snapshot was fully read before this call, so no store or reader faults can surface
    /// while the CSV/XLSX writers consume it.
    /// </summary>
    private static async IAsyncEnumerable<DaqAcquisition> AsyncRows(
        IReadOnlyList<DaqAcquisition> rows)
    {
        // The async iterator needs an await; this one completes synchronously, so rows are yielded
        // with no real suspension.
        await Task.CompletedTask;

        foreach (var row in rows)
        {
            yield return row;
        }
    }
}
