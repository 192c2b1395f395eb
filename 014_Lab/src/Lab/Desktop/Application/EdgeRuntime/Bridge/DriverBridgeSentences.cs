using System.Globalization;

namespace Lab.Desktop.Application.EdgeRuntime.Bridge;

/// <summary>
/// The sentences the station shows when a driver helper process does not start, stops, or is
/// paused before it may start again.
/// </summary>
internal static class DriverBridgeSentences
{
    /// <summary>The helper stopped on its own; it is not started again until the pause has run out.</summary>
    public static string Paused(string because, int seconds)
        => string.Format(
            CultureInfo.InvariantCulture,
            "{0} It is started again in {1} second{2}.",
            Sentence(because),
            seconds,
            seconds == 1 ? string.Empty : "s");

    public static string CouldNotStart(string driver, string reason)
        => Sentence($"The {driver} driver helper could not be started: {reason}");

    public static string Stopped(string driver, string why)
        => Sentence($"The {driver} driver helper stopped: {why}");

    public static string NotRunning(string driver)
        => $"The {driver} driver helper is not running.";

    public static string StoppedDuring(string driver, string operation, string why)
        => Sentence($"The {driver} driver helper stopped during '{operation}': {why}");

    /// <summary>Why the helper ended, from its exit code, to be read after "it" or a colon.</summary>
    public static string ExitCode(int exitCode)
        => exitCode == 0
            ? "it ended"
            : string.Format(CultureInfo.InvariantCulture, "it ended with exit code {0}", exitCode);

    /// <summary>The helper ended before it connected: its exit code and the last of what it wrote to its error output.</summary>
    public static string EndedBeforeConnecting(int exitCode, string? errorOutput)
    {
        var said = LastLine(errorOutput);
        return said is null
            ? Sentence($"The driver helper ended before it connected: {ExitCode(exitCode)}")
            : Sentence($"The driver helper ended before it connected: {ExitCode(exitCode)} ({said})");
    }

    private static string? LastLine(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        return text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault();
    }

    private static string Sentence(string text)
    {
        var trimmed = text.TrimEnd();
        return trimmed.Length == 0 || trimmed[^1] is '.' or '!' or '?' ? trimmed : trimmed + ".";
    }
}
