using Serilog;
using Serilog.Events;

namespace Lab.Desktop.Web.Hosting;

/// <summary>
/// Hands the web host's framework log to whatever logger the application holds at the moment of
/// writing (<see cref="Log.Logger"/>), so a logger reconfigured after the host started still
/// receives it.
/// </summary>
internal sealed class LiveSerilogBridge : Serilog.ILogger
{
    public void Write(LogEvent logEvent) => Log.Logger.Write(logEvent);

    public bool IsEnabled(LogEventLevel level) => Log.Logger.IsEnabled(level);
}
