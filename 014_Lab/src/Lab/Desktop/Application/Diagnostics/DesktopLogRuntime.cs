/*
 * Builds a layered Serilog pipeline and installs it as the global logger. The outer logger's
 * minimum level follows a switch that tracks diagnostic capture, and it forwards each event to an
 * inner logger. The inner logger hands every event to the in-process diagnostic sink. A mirror
 * branch of that inner logger passes Information-and-above events, minus diagnostic detail, to a
 * queued console/file logger and any extra sinks. StopAsync only tears down after a successful
 * Start, and disposal runs the same stop path before marking the instance unusable.
 */
using App.Validation;
using Lab.Desktop.Application.EdgeRuntime.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Repository;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace Lab.Desktop.Application.Diagnostics;

/// <summary>
/// Establishes the process-wide desktop diagnostic file sink and bridges log events into <see cref="DiagnosticLogService"/>.
/// </summary>
public sealed class DesktopLogRuntime : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// 50 MiB, which is 52,428,800 bytes; when a file reaches this size, writing rolls over to a
    /// new file even within the same day.
    /// </summary>
    private const long MaxLogFileBytes = 50L * 1024L * 1024L;
    private const string OutputTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] [{Area}] [{Component}] [{SourceContext}] {Message:lj} {Properties:j}{NewLine}{Exception}";

    private readonly IAppPaths _paths;
    private readonly DiagnosticLogService _diagnostics;
    /// <summary>
    /// A single permit serializes StopAsync, Dispose and DisposeAsync, so teardown runs once; a
    /// later caller finds _started false and does nothing.
    /// </summary>
    private readonly SemaphoreSlim _stopGate = new(initialCount: 1, maxCount: 1);
    private LoggingLevelSwitch? _levelSwitch;
    private bool _started;
    private bool _disposed;

    /// <summary>
    /// Initializes the process-wide bridge between Serilog and the runtime diagnostic capture service.
    /// </summary>
    public DesktopLogRuntime(IAppPaths paths, DiagnosticLogService diagnostics)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _diagnostics = diagnostics ?? throw new ArgumentNullException(nameof(diagnostics));
    }

    /// <summary>Installs Serilog as the global application logger.</summary>
    /// <param name="additionalSinks">
    /// Durable per-session sinks (headless panel host mirrors, etc.). They receive the same filtered Information-and-above
    /// events as the queued file pipeline; they are only taken into account by the first call that starts logging.
    /// </param>
    public void Start(IReadOnlyCollection<ILogEventSink>? additionalSinks = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A repeated Start returns before anything is rebuilt, so additionalSinks passed on a
        // later call are ignored.
        if (_started)
        {
            return;
        }

        _ = Directory.CreateDirectory(_paths.LogsDirectory);
        // The level is Verbose while capture is active and Information otherwise; OnCaptureChanged
        // keeps it in sync after startup.
        _levelSwitch = new LoggingLevelSwitch(_diagnostics.Capture.IsActive ? LogEventLevel.Verbose : LogEventLevel.Information);
        ILogger? filteredInfrastructureLogger = null;
        ILogger? desktopLogger = null;
        Logger? fileLogger = null;
        QueuedLogSink? queuedFileSink = null;
        try
        {
            fileLogger = new LoggerConfiguration()
                .MinimumLevel.Verbose()
                .WriteTo.Console(outputTemplate: OutputTemplate)
                .WriteTo.File(
                    path: Path.Combine(_paths.LogsDirectory, "fentatia-lab-.log"),
                    outputTemplate: OutputTemplate,
                    rollingInterval: RollingInterval.Day,
                    fileSizeLimitBytes: MaxLogFileBytes,
                    rollOnFileSizeLimit: true,
                    retainedFileCountLimit: 30)
                .CreateLogger();

            // The file side of the pipeline runs on a background worker so event producers never wait for disk.
            queuedFileSink = new QueuedLogSink([fileLogger], 4096);
            // Each local is cleared once it is wrapped by the next layer, so the catch block
            // disposes only objects not yet handed on.
            fileLogger = null;

            filteredInfrastructureLogger = new LoggerConfiguration()
                .MinimumLevel.Verbose()
                .WriteTo.Sink(new InProcessLogSink(_diagnostics))
                .WriteTo.Logger(mirror =>
                {
                    mirror
                        .MinimumLevel.Information()
                        .Filter.ByExcluding(static log => LogRedactor.IsDiagnosticDetailEnabled(log))
                        .WriteTo.Sink(queuedFileSink);
                    foreach (ILogEventSink extraSink in additionalSinks ?? [])
                    {
                        mirror.WriteTo.Sink(extraSink);
                    }
                })
                .CreateLogger();
            queuedFileSink = null;

            desktopLogger = new LoggerConfiguration()
                .MinimumLevel.ControlledBy(_levelSwitch)
                .Enrich.FromLogContext()
                .WriteTo.Sink(new SerilogEventSink(filteredInfrastructureLogger))
                .CreateLogger();
            filteredInfrastructureLogger = null;

            // Handlers are attached only after every logger has been built; the catch detaches
            // them, and removing a handler that was never added has no effect.
            _diagnostics.CaptureChanged += OnCaptureChanged;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            Log.Logger = desktopLogger;
            desktopLogger = null;
            // _started is set only when every step succeeded, so a failed Start leaves the
            // instance able to try again.
            _started = true;
        }
        catch
        {
            (desktopLogger as IDisposable)?.Dispose();
            (filteredInfrastructureLogger as IDisposable)?.Dispose();
            queuedFileSink?.Dispose();
            fileLogger?.Dispose();
            _diagnostics.CaptureChanged -= OnCaptureChanged;
            AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
            TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
            // With the switch cleared, a capture change arriving after a failed start has nothing
            // to update.
            _levelSwitch = null;
            throw;
        }

        AppLog.For(LogSource.App, "Desktop logging").Information("Desktop diagnostic logging started in {LogDirectory}.", _paths.LogsDirectory);
    }

    /// <summary>Completes queued file writes, flushes Serilog, and removes process-wide emitters.</summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        await _stopGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_started)
            {
                // Capture is stopped while the global logger is still open, so the following
                // message and anything capture emits while ending still reach the sinks.
                await _diagnostics.StopCaptureAsync(cancellationToken).ConfigureAwait(false);
                AppLog.For(LogSource.App, "Desktop logging").Information("Desktop diagnostic logging is stopping after application teardown.");
                _diagnostics.CaptureChanged -= OnCaptureChanged;
                AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
                TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
                // This disposes the global logger and flushes what it has buffered; a later Start
                // can build a fresh pipeline.
                Log.CloseAndFlush();
                _started = false;
            }
        }
        finally
        {
            _ = _stopGate.Release();
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // This blocks on the async stop. _disposed is set afterwards, so if stopping throws, the
        // instance is not marked disposed.
        StopAsync().GetAwaiter().GetResult();
        _disposed = true;
        _stopGate.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        // Same order as Dispose, so a second disposal call, sync or async, returns early.
        await StopAsync().ConfigureAwait(false);
        _disposed = true;
        _stopGate.Dispose();
    }

    private void OnCaptureChanged(object? sender, EventArgs e)
    {
        // A local copy keeps the null check and the assignment on the same reference, even if a
        // failed Start clears the field meanwhile.
        LoggingLevelSwitch? levelSwitch = _levelSwitch;
        if (levelSwitch != null)
        {
            levelSwitch.MinimumLevel = _diagnostics.Capture.IsActive ? LogEventLevel.Verbose : LogEventLevel.Information;
        }
    }

    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // When ExceptionObject is not an Exception, null is passed and only the message and the
        // terminating flag are logged.
        AppLog.For(LogSource.App, "Process").Error(e.ExceptionObject as Exception, "Unhandled process exception; terminating={IsTerminating}.", e.IsTerminating);
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        // Only the recognised shutdown race is marked observed and demoted to Debug; any other
        // fault is logged as an error and left unobserved.
        if (UnobservedFaultNoise.IsOpcUaShutdownRace(e.Exception))
        {
            e.SetObserved();
            AppLog.For(LogSource.Server, "OPC UA request queue")
                .Debug(e.Exception, "Ignored the known OPC UA request-queue shutdown race.");
            return;
        }

        AppLog.For(LogSource.App, "Task scheduler").Error(e.Exception, "An unobserved task exception reached the process scheduler.");
    }
}
