/*
 * A Serilog sink that redacts each log event and appends it to the diagnostic log service as a
 * Log. Its fields are filled from named event properties, and Area supplies both the component
 * fallback and the origin.
 */
using App.Validation;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Serilog.Core;
using Serilog.Events;

namespace Lab.Desktop.Application.EdgeRuntime.Diagnostics;

/// <summary>
/// Hands every log event, redacted, to the <see cref="DiagnosticLogService"/> the user sees.
/// </summary>
internal sealed class InProcessLogSink(DiagnosticLogService diagnostics) : ILogEventSink
{
    private readonly DiagnosticLogService _diagnostics = diagnostics ?? throw new ArgumentNullException(nameof(diagnostics));

    public void Emit(LogEvent logEvent)
    {
        // Properties are read from the redacted event. The rendered message and exception text are
        // redacted again as strings, and the exception text is capped at ExceptionMaxLength.
        var redacted = LogRedactor.RedactEvent(logEvent);
        string? Text(string name) => LogRedactor.GetPropertyText(redacted, name);
        // Origin is set only when Area parses, ignoring case, to a defined LogSource; an unknown
        // or missing Area gives null.
        var area = Text("Area");
        // Verbose and Debug both map to Debug, and Fatal falls through to Error.
        _diagnostics.Append(new Log
        {
            TimestampUtc = redacted.Timestamp.ToUniversalTime(),
            Severity = redacted.Level switch
            {
                LogEventLevel.Verbose or LogEventLevel.Debug => LogSeverity.Debug,
                LogEventLevel.Information => LogSeverity.Information,
                LogEventLevel.Warning => LogSeverity.Warning,
                _ => LogSeverity.Error,
            },
            Message = LogRedactor.RedactText(redacted.RenderMessage()),
            Component = Text("Component") ?? area ?? string.Empty,
            Exception = redacted.Exception is null ? null : LogRedactor.RedactText(redacted.Exception.ToString(), LogRedactor.ExceptionMaxLength),
            Logger = Text("SourceContext"),
            Origin = Enum.TryParse(area, true, out LogSource source) && Enum.IsDefined(source) ? source : null,
            AssetName = Text("AssetName"),
            TagName = Text("TagName"),
            Operation = Text("Operation"),
            Client = Text("Client"),
            Session = Text("Session"),
            Unit = Text("Unit"),
            Procedure = Text("Procedure"),
            RunId = Text("RunId"),
            RemoteDevice = Text("RemoteDevice"),
        });
    }
}
