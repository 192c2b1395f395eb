using Lab.Desktop.Domain.Components.Communication.Primitives;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace Lab.Desktop.Application.Diagnostics;

/// <summary>
/// The application's loggers, each stamped with the part of the program that writes through it. A logger taken
/// before the desktop log runtime starts still writes to the global logger installed later: every event goes to
/// whatever <see cref="Log.Logger"/> is at the moment it is written.
/// </summary>
public static class AppLog
{
    private static readonly ILogger Current = new LoggerConfiguration()
        .MinimumLevel.Verbose()
        .WriteTo.Sink(new CurrentLoggerSink())
        .CreateLogger();

    /// <summary>A logger whose events carry <paramref name="source"/> as their area and <paramref name="component"/> (else the area) as their component.</summary>
    public static ILogger For(LogSource source = LogSource.App, string? component = null)
    {
        string area = source.ToString();
        return Current
            .ForContext("Area", area)
            .ForContext("Component", string.IsNullOrWhiteSpace(component) ? area : component);
    }

    private sealed class CurrentLoggerSink : ILogEventSink
    {
        public void Emit(LogEvent logEvent) => Log.Logger.Write(logEvent);
    }
}
