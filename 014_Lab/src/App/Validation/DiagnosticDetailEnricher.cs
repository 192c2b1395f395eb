using System;
using System.IO;
using System.Text;
using System.Threading;
using Lab.Desktop.Application.EdgeRuntime.Common;
using Serilog.Core;
using Serilog.Events;
using Serilog.Parsing;

namespace App.Validation;

// Keeps the newest meaningful error-level log message, with the underlying failure reason
// appended, so it can be attached to reports. Account is empty until an error is captured
// or after it has been cleared.
internal sealed class DiagnosticDetailEnricher : ILogEventEnricher
{
    private const int MaxLength = 512;
    private string account;

    public string Account => Volatile.Read(ref account);

    // Clears the captured message.
    public void ClearAccount() => Volatile.Write(ref account, null);

    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        // Only Error and Fatal events are kept; warnings and below leave the current message
        // untouched.
        if (logEvent.Level < LogEventLevel.Error)
        {
            return;
        }

        // A failure logged with a deliberately minimized message is not captured.
        if (logEvent.Properties.TryGetValue("DiagnosticDetail", out var diagnosticDetail)
            && diagnosticDetail is ScalarValue { Value: false })
        {
            return;
        }

        var rendered = BuildMessage(logEvent);
        if (rendered.Length is 0)
        {
            return;
        }

        // Longer messages are cut to the first 512 characters so a single huge message cannot
        // bloat a report; each newer error replaces the older one.
        Volatile.Write(ref account, rendered.Length <= MaxLength ? rendered : rendered.Substring(0, MaxLength));
    }

    // The rendered message carries no exception, so the underlying reason is appended
    // unless the message already contains it.
    private static string BuildMessage(LogEvent logEvent)
    {
        var rendered = CollapseWhitespace(RenderMessage(logEvent));
        var failure = logEvent.Exception;
        if (failure is null || string.IsNullOrWhiteSpace(failure.GetBaseException().Message))
        {
            return rendered;
        }

        var reason = DriverFailureReason.Of(failure);
        // Skips appending when the reason is already in the text, so it is not repeated.
        if (rendered.Contains(reason, StringComparison.Ordinal))
        {
            return rendered;
        }

        // A message ending in one of .!?: or ; gets a space before the reason; otherwise ": " is
        // inserted, e.g. "Upload failed" becomes "Upload failed: timeout".
        return rendered.Length is 0
            ? reason
            : $"{rendered}{(".!?:;".IndexOf(rendered[^1]) >= 0 ? " " : ": ")}{reason}";
    }

    private static string RenderMessage(LogEvent logEvent)
    {
        var builder = new StringBuilder();
        using var writer = new StringWriter(builder, System.Globalization.CultureInfo.InvariantCulture);
        foreach (var token in logEvent.MessageTemplate.Tokens)
        {
            // String values are written raw so they appear without the quotes Serilog's default
            // rendering adds.
            if (token is PropertyToken property
                && logEvent.Properties.TryGetValue(property.PropertyName, out var value)
                && value is ScalarValue { Value: string s })
            {
                writer.Write(s);
            }
            else
            {
                token.Render(logEvent.Properties, writer, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        return builder.ToString();
    }

    private static string CollapseWhitespace(string message)
    {
        // Splitting on null splits on any whitespace, so "a \n  b" becomes "a b". An
        // all-whitespace message becomes empty and is then ignored.
        return string.Join(' ', message.Split((char[])null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }
}
