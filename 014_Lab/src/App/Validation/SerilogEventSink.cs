using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace App.Validation;

/// <summary>
/// Passes every event, redacted, on to another logger.
/// </summary>
internal sealed class SerilogEventSink(ILogger destination) : ILogEventSink, IDisposable
{
    public void Emit(LogEvent logEvent)
    {
        // Every event is redacted before it reaches the destination; nothing is passed on
        // unredacted.
        destination.Write(LogRedactor.RedactEvent(logEvent));
    }

    /// <summary>
    /// The destination is disposed with this sink, so it should not be shared with anything that
    /// outlives it.
    /// </summary>
    public void Dispose()
    {
        (destination as IDisposable)?.Dispose();
    }
}
