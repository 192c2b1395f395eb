using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using System.Text;

namespace Lab.Desktop.Web.Components.Logs;

/// <summary>
/// One log entry as the log view shows it: the severity and origin kept bare, the timestamps already
/// read through the localization service, and every empty context property turned into null, so the
/// very same text stands in the view and in the copied text.
/// </summary>
public sealed class LogRow
{
    public LogRow(Log entry, ILocalizationService localization)
    {
        Entry = entry;
        Severity = entry.Severity;
        // An entry without an origin counts as the default source, App.
        Origin = entry.Origin ?? LogSource.App;
        Component = entry.Component;
        Timestamp = DateTimeReadout.Time(entry.TimestampUtc, localization);
        FullTimestamp = DateTimeReadout.Timestamp(entry.TimestampUtc, localization);
        Area = Origin.ToString();
        // Whitespace-only values count as empty too, so a blank property never produces a labelled
        // line in the copied text.
        Logger = EmptyToNull(entry.Logger);
        Device = EmptyToNull(entry.AssetName);
        Tag = EmptyToNull(entry.TagName);
        Operation = EmptyToNull(entry.Operation);
        Client = EmptyToNull(entry.Client);
        Session = EmptyToNull(entry.Session);
        Unit = EmptyToNull(entry.Unit);
        Procedure = EmptyToNull(entry.Procedure);
        Run = EmptyToNull(entry.RunId);
        RemoteDevice = EmptyToNull(entry.RemoteDevice);
        MessageText = entry.Message;

        // The exception is kept apart so the search covers it and the view can show it beside the
        // message.
        Detail = string.IsNullOrEmpty(entry.Exception) ? null : entry.Exception;
        // For example, message "Timeout" with exception "IOException" becomes
        // "Timeout\nIOException".
        Message = Detail is null ? entry.Message : entry.Message + "\n" + Detail;
    }

    /// <summary>
    /// The record the row was reshaped from.
    /// </summary>
    public Log Entry { get; }

    /// <summary>
    /// The entry's severity, kept bare so the view can pick its color.
    /// </summary>
    public LogSeverity Severity { get; }

    public LogSource Origin { get; }

    /// <summary>
    /// The component that reported the entry.
    /// </summary>
    public string Component { get; }

    /// <summary>
    /// The occurrence time, read through the localization service.
    /// </summary>
    public string Timestamp { get; }

    /// <summary>
    /// The full occurrence timestamp that leads the copied text.
    /// </summary>
    public string FullTimestamp { get; }

    /// <summary>
    /// The <see cref="Origin"/> rendered as text, for the search and the copied text.
    /// </summary>
    public string Area { get; }

    /// <summary>
    /// These hold null when the entry's value is empty or whitespace, despite the non-nullable
    /// type.
    /// </summary>
    public string Logger { get; }
    public string Device { get; }
    public string Tag { get; }
    public string Operation { get; }
    public string Client { get; }
    public string Session { get; }
    public string Unit { get; }
    public string Procedure { get; }
    public string Run { get; }
    public string RemoteDevice { get; }

    /// <summary>
    /// The bare message without its exception, kept so the view shows the exception apart from its
    /// own summary.
    /// </summary>
    public string MessageText { get; }

    /// <summary>
    /// The exception's text, or null when the entry carries none.
    /// </summary>
    public string Detail { get; }

    /// <summary>
    /// The message followed by its exception on a new line, when there is one.
    /// </summary>
    public string Message { get; }

    /// <summary>
    /// A case-insensitive ordinal match of the trimmed query over the message, its exception, and the
    /// entry's context; a blank query matches every row.
    /// </summary>
    public bool MatchesSearch(string query)
    {
        // Null, empty and whitespace-only queries all match every row.
        if (string.IsNullOrWhiteSpace(query))
            return true;

        // Trimming makes " pump " match "pump" inside a longer text.
        var needle = query.Trim();
        return
            Contains(MessageText, needle) ||
            Contains(Area, needle) || Contains(Component, needle) || Contains(Logger, needle) ||
            Contains(Device, needle) || Contains(Tag, needle) || Contains(Operation, needle) ||
            Contains(Client, needle) || Contains(Session, needle) || Contains(Unit, needle) ||
            Contains(Procedure, needle) || Contains(Run, needle) || Contains(RemoteDevice, needle) ||
            Contains(Detail, needle);
    }

    /// <summary>
    /// The entry on one line: timestamp, severity, area, component and message.
    /// </summary>
    public string ToLineText()
    {
        // The one-line form leaves out the context properties and the exception.
        return $"{FullTimestamp} [{Severity}] {Area} · {Component} {MessageText}";
    }

    /// <summary>
    /// The whole entry, copyable whole: the summary, then every populated context property on its own
    /// labelled line, then the exception.
    /// </summary>
    public string ToEntryText()
    {
        var text = new StringBuilder()
            .Append(FullTimestamp).Append(" [").Append(Severity).Append("] ")
            .Append(Area).Append(" · ").Append(Component).AppendLine()
            .AppendLine(MessageText);

        AppendContext(text, "Logger", Logger);
        AppendContext(text, "Device", Device);
        AppendContext(text, "Tag", Tag);
        AppendContext(text, "Operation", Operation);
        AppendContext(text, "Client", Client);
        AppendContext(text, "Session", Session);
        AppendContext(text, "Unit", Unit);
        AppendContext(text, "Procedure", Procedure);
        AppendContext(text, "Run", Run);
        AppendContext(text, "Remote device", RemoteDevice);

        // The blank line keeps the exception apart from the context lines above it.
        if (Detail is not null)
            text.AppendLine().Append(Detail);

        // The trim removes the final newline left by the last appended line.
        return text.ToString().TrimEnd();
    }

    /// <summary>
    /// The whole entry for the copy affordance.
    /// </summary>
    public string ToText() => ToEntryText();

    /// <summary>
    /// Returns null for whitespace-only input as well as empty input.
    /// </summary>
    private static string? EmptyToNull(string value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// A null value never matches, so absent properties can be passed straight in.
    /// </summary>
    private static bool Contains(string? value, string needle) =>
        value?.Contains(needle, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// One populated context property on its own labelled line.
    /// </summary>
    private static void AppendContext(StringBuilder text, string label, string? value)
    {
        if (value is not null)
            text.Append(label).Append(": ").AppendLine(value);
    }
}
