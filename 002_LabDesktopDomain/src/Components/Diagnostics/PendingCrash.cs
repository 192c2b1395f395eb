using System.Text;

namespace Lab.Desktop.Domain.Components.Diagnostics;

/// <summary>
/// A crash report kept for a later run: what was thrown, where, and in what context.
/// </summary>
public sealed record PendingCrash(
    DateTime OccurredAtUtc,
    string ExceptionType,
    string Message,
    string? StackTrace,
    string? Context)
{
    public static PendingCrash From(Exception exception, string? context, DateTime occurredAtUtc)
    {
        ArgumentNullException.ThrowIfNull(exception);
        return new PendingCrash(occurredAtUtc, exception.GetType().FullName ?? exception.GetType().Name,
            exception.Message, exception.ToString(), context);
    }

    /// <summary>The report's text as it is shown and copied: time, context, type, message and trace.</summary>
    public string BuildDetail()
    {
        var builder = new StringBuilder();
        builder.AppendLine(OccurredAtUtc.ToString("u", System.Globalization.CultureInfo.InvariantCulture));
        if (!string.IsNullOrWhiteSpace(Context))
            builder.AppendLine(Context);
        builder.Append(ExceptionType).Append(": ").AppendLine(Message);
        if (!string.IsNullOrWhiteSpace(StackTrace))
            builder.AppendLine(StackTrace);
        return builder.ToString().TrimEnd();
    }
}
