using System.IO.Compression;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Components.Diagnostics;
using Lab.Desktop.Domain.Components.Diagnostics.Primitives;
using Lab.Desktop.Domain.Repository;

namespace Lab.Desktop.Application.Diagnostics;

/// <summary>
/// The diagnostic log the user sees: the recent entries the log pipeline hands over (see
/// <see cref="DesktopLogRuntime"/>), the detail capture that can be turned on and off, and the
/// support package that bundles the log files.
/// </summary>
public sealed class DiagnosticLogService : IDiagnosticLogService
{
    /// <summary>The most entries kept for the view; the oldest fall out first.</summary>
    internal const int MaxEntries = 2000;

    private readonly IAppPaths _paths;
    private readonly TimeProvider _time;
    private readonly Lock _gate = new();
    private readonly List<Log> _entries = [];
    private DiagnosticCaptureState _capture = new(false, null);
    private ITimer? _captureEnd;

    public DiagnosticLogService(IAppPaths paths)
        : this(paths, TimeProvider.System)
    {
    }

    internal DiagnosticLogService(IAppPaths paths, TimeProvider time)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _time = time ?? throw new ArgumentNullException(nameof(time));
    }

    public IReadOnlyList<Log> Entries
    {
        get
        {
            lock (_gate)
            {
                return _entries.ToArray();
            }
        }
    }

    public event EventHandler<DiagnosticLogChangedEventArgs>? Changed;

    public DiagnosticCaptureState Capture
    {
        get
        {
            lock (_gate)
            {
                return _capture;
            }
        }
    }

    public event EventHandler? CaptureChanged;

    /// <summary>Adds an entry handed over by the log pipeline and reports it.</summary>
    internal void Append(Log entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        lock (_gate)
        {
            _entries.Add(entry);
            if (_entries.Count > MaxEntries)
            {
                _entries.RemoveRange(0, _entries.Count - MaxEntries);
            }
        }

        Changed?.Invoke(this, new DiagnosticLogChangedEventArgs(DiagnosticLogChangeKind.Add, entry));
    }

    public void ClearView()
    {
        lock (_gate)
        {
            _entries.Clear();
        }

        Changed?.Invoke(this, new DiagnosticLogChangedEventArgs(DiagnosticLogChangeKind.Clear));
    }

    public Task StartCaptureAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            if (_capture.IsActive)
            {
                return Task.CompletedTask;
            }

            _capture = new DiagnosticCaptureState(true, _time.GetUtcNow().UtcDateTime);
            // A capture lasts its window, then stops by itself.
            _captureEnd = _time.CreateTimer(_ => _ = StopCaptureAsync(), null, DiagnosticCaptureState.Window, Timeout.InfiniteTimeSpan);
        }

        CaptureChanged?.Invoke(this, EventArgs.Empty);
        AppLog.For(LogSource.App, "Diagnostic capture").Information("Diagnostic capture started.");
        return Task.CompletedTask;
    }

    public Task StopCaptureAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            if (!_capture.IsActive)
            {
                return Task.CompletedTask;
            }

            _capture = new DiagnosticCaptureState(false, null);
            _captureEnd?.Dispose();
            _captureEnd = null;
        }

        AppLog.For(LogSource.App, "Diagnostic capture").Information("Diagnostic capture stopped.");
        CaptureChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Zips the log files into a support package beside them and returns the package's path.
    /// </summary>
    public async Task<string> CreateSupportPackageAsync(CancellationToken cancellationToken = default)
    {
        var logs = _paths.LogsDirectory;
        Directory.CreateDirectory(logs);
        var packages = Path.Combine(logs, "support");
        Directory.CreateDirectory(packages);
        var package = Path.Combine(packages, $"support-{_time.GetUtcNow():yyyyMMdd-HHmmss}.zip");

        await using var stream = new FileStream(package, FileMode.Create, FileAccess.Write, FileShare.None);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Create);
        foreach (var file in Directory.EnumerateFiles(logs, "*.log"))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entry = archive.CreateEntry(Path.GetFileName(file), CompressionLevel.Optimal);
            await using var target = entry.Open();
            // The current day's file is still open for writing, so it is read with shared access.
            await using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
        }

        return package;
    }
}
