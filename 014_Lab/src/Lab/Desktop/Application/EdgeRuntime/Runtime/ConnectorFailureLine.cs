namespace Lab.Desktop.Application.EdgeRuntime.Runtime;

/// <summary>
/// How <see cref="ConnectorSessionControl"/> words a logged failure line, and how the cause is read back
/// out of such a line. The "Repeated equal failures" clause at the end of a run's opening line is the
/// promise the summary line then keeps.
/// </summary>
internal static class ConnectorFailureLine
{
    /// <summary>
    /// Framed finds the line kind from these fragments, so any change to them must be made in the
    /// templates too, or CauseOf stops finding the cause.
    /// </summary>
    private const string FailedFor = " failed for device ";
    private const string StillFailingFor = " is still failing for device ";
    private const string RetryingIn = " Retrying in the background (next attempt in ";
    private const string WillBeSummarized = " Repeated equal failures will be summarized.";
    private const string SummaryCause = " Cause: ";
    private const string RefusedDevice = " Device '";
    private const string StaysDisconnected = "' stays disconnected until its configuration changes.";

    /// <summary>
    /// The glue between a run-time sentence and the driver's own words.
    /// </summary>
    internal const string DriverSaid = " The driver said: ";

    /// <summary>
    /// The template of the line a failed attempt that will be retried writes.
    /// </summary>
    internal const string RetryingTemplate =
        "{Operation:l} failed for device {Device:l}: {Cause:l}"
        + RetryingIn + "{RetryMs} ms).";

    /// <summary>
    /// The template of the line the first failure of a failing run writes.
    /// </summary>
    internal const string StartedTemplate =
        "{Operation:l} failed for device {Device:l}{TagSuffix:l}: {Cause:l}"
        + WillBeSummarized;

    /// <summary>
    /// The template of the summary line of a failing run: how many equal failures were suppressed, over how
    /// long, the total number of failures, and the run's cause at the end.
    /// </summary>
    internal const string SummaryTemplate =
        "{Operation:l} is still failing for device {Device:l}{TagSuffix:l}: "
        + "{SuppressedCount} equal failure(s) suppressed over {DurationSeconds:F1}s"
        + " ({TotalFailures} total)." + SummaryCause + "{Cause:l}";

    /// <summary>
    /// The template of the one line a refusal earns: the refusal's cause, then the device that stays
    /// disconnected.
    /// </summary>
    internal const string RefusalTemplate =
        "{Cause:l}" + RefusedDevice + "{DeviceName:l}" + StaysDisconnected;

    /// <summary>
    /// The reasons the connector itself gives a failed read: each ends with its own full stop.
    /// </summary>
    internal const string DisconnectedAsset = "The driver returned a disconnected asset.";
    internal const string NoValue = "The driver returned no value.";

    /// <summary>
    /// The reasons the connector itself gives a failed write, in the same form.
    /// </summary>
    internal const string DeviceDisconnected = "The driver reported that the device is disconnected.";
    internal const string WriteRefused = "The driver refused the write.";

    /// <summary>
    /// The cause a caught exception travels under: its type name, ": " and the full message.
    /// </summary>
    internal static string Thrown(Exception failure, string message)
    {
        ArgumentNullException.ThrowIfNull(failure);
        return failure.GetType().Name + ": " + message;
    }

    /// <summary>
    /// The cause a logged failure line carries: the framed cause (or the whole line), without a leading
    /// exception type label and without a leading run-time sentence and its "The driver said" glue.
    /// <paramref name="line"/> unchanged is the answer when nothing is left.
    /// </summary>
    internal static string CauseOf(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            // Null comes back as empty; a blank line comes back unchanged.
            return line ?? string.Empty;
        }

        var framed = Framed(line) ?? line;
        // Only the first exception label is removed, and only at the very start, so a nested
        // "XException: " inside the message stays.
        var cause = ExceptionLabel.Replace(framed.Trim(), string.Empty, 1);
        // Only the first matching sentence is stripped, and only when the "The driver said: " glue
        // follows it; a bare run-time sentence is kept as the cause.
        foreach (var sentence in RuntimeSentences)
        {
            if (cause.StartsWith(sentence + DriverSaid, StringComparison.Ordinal))
            {
                cause = cause[(sentence.Length + DriverSaid.Length) ..];
                break;
            }
        }

        cause = cause.Trim();
        // Falls back to the whole line rather than an empty cause, so callers always get some
        // text.
        return cause.Length == 0 ? line : cause;
    }

    /// <summary>
    /// The part of a failure line that frames its cause, when it is there: after " Cause: " in a summary line,
    /// after ": " in a failed-attempt line (without its retry or summary clause), and before " Device '" in a
    /// refusal line. Null when the line carries no such cause.
    /// </summary>
    private static string? Framed(string line)
    {
        var summary = line.IndexOf(StillFailingFor, StringComparison.Ordinal);
        // The summary check runs first because a summary line also contains ": " after the device
        // and would otherwise be read as a failed-attempt line. Position greater than zero
        // requires an operation name before the fragment.
        if (summary > 0)
        {
            // The search for " Cause: " starts after the device clause so an earlier occurrence
            // cannot be picked up.
            var reason = line.IndexOf(SummaryCause, summary + StillFailingFor.Length, StringComparison.Ordinal);
            return reason >= 0 ? line[(reason + SummaryCause.Length)..] : null;
        }

        var operation = line.IndexOf(FailedFor, StringComparison.Ordinal);
        if (operation > 0)
        {
            // The first ": " after the device ends the device name; a device name containing ": "
            // would cut the cause short.
            var separator = line.IndexOf(": ", operation + FailedFor.Length, StringComparison.Ordinal);
            if (separator < 0)
            {
                return null;
            }

            var after = line[(separator + 2)..];
            // LastIndexOf takes the final retry clause, so a cause that itself contains the retry
            // wording keeps its own text.
            var retry = after.LastIndexOf(RetryingIn, StringComparison.Ordinal);
            return retry >= 0
                ? after[..retry]
                : after.EndsWith(WillBeSummarized, StringComparison.Ordinal)
                    ? after[..^WillBeSummarized.Length]
                    : after;
        }

        if (line.EndsWith(StaysDisconnected, StringComparison.Ordinal))
        {
            // LastIndexOf takes the final " Device '", so a cause that mentions another device
            // stays whole; zero is excluded so an empty cause yields null.
            var refusal = line.LastIndexOf(RefusedDevice, StringComparison.Ordinal);
            if (refusal > 0)
            {
                return line[..refusal];
            }
        }

        return null;
    }

    /// <summary>
    /// The run-time sentences that may open a cause ahead of the driver's own words.
    /// </summary>
    private static readonly string[] RuntimeSentences =
    [
        DisconnectedAsset,
        NoValue,
        DeviceDisconnected,
        WriteRefused,
    ];

    /// <summary>
    /// The exception type label at the start of a cause that came off an exception: only the type is
    /// stripped, never the message.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ExceptionLabel =
        new("^[A-Za-z_][A-Za-z0-9_]*Exception: ",
            System.Text.RegularExpressions.RegexOptions.Compiled
            | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}
