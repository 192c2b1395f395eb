using System.Linq;

namespace Lab.Desktop.Application.Diagnostics;

/// <summary>
/// Why Fentatia Lab opened a dialog and exited during startup.
/// </summary>
public sealed record StartupFailure(string Title, string Message)
{
    /// <summary>
    /// Every startup failure exits with the same code, so a script tells them apart only by the
    /// console line.
    /// </summary>
    public const int ExitCode = 1;

    private const string ClosesNow = "The app will close now.";
    private const string StartAgainInstruction = "Start Fentatia Lab again to try once more.";

    /// <summary>
    /// What the console prints for this failure, as one line a person and a script can both
    /// read: <c>&lt;Title&gt;: &lt;Message&gt;</c>.
    /// </summary>
    public string ConsoleLine => $"{Title}: {Message}";

    /// <summary>The launch settings file asked for something the application will not do.</summary>
    public static StartupFailure LaunchSettingsRefused(Exception error)
        => new(
            Title: "Fentatia Lab could not start",
            Message: "This launch was started with settings the app cannot honor. "
                + $"{FirstReason(error)} {ClosesNow} "
                + "Correct what the launch declares, then start again.");

    /// <summary>The launch asked for an isolated profile that could not be given to it.</summary>
    public static StartupFailure ToolingProfileNotClaimed(Exception error)
        => new(
            Title: "Fentatia Lab could not start",
            Message: "This launch runs on a separate test profile and could not take ownership of its folder. "
                + $"{FirstReason(error)} {ClosesNow} "
                + "Check that the folder the launch names exists and can be written to, then start again.");

    /// <summary>
    /// The application could not open its own log, which is why the dialog says where
    /// the text that would have explained this would have gone.
    /// </summary>
    public static StartupFailure JournalNotOpened(Exception error, string? logsDirectory)
        => new(
            Title: "Fentatia Lab could not start",
            Message: $"The app could not open its log file, so it stopped instead of running with no record of "
                + $"what it does. {FirstReason(error)} {ClosesNow} "
                + (string.IsNullOrWhiteSpace(logsDirectory)
                    ? "Check that the app's data folder can be written to, then start again."
                    : "Check that this folder exists and can be written to: " + logsDirectory + ". Then start again."));

    /// <summary>
    /// The launch's isolated profile, which is emptied and rebuilt on every start, could
    /// not be emptied.
    /// </summary>
    public static StartupFailure ToolingProfileNotReset(Exception error)
        => new(
            Title: "Fentatia Lab could not start",
            Message: "This launch runs on a separate test profile, which is emptied and rebuilt on every start, "
                + $"and that could not be done. {FirstReason(error)} {ClosesNow} "
                + "Check that nothing else is holding files in that folder open, then start again.");

    /// <summary>
    /// Startup stopped part way through.
    /// </summary>
    public static StartupFailure BootDidNotFinish(Exception error, string? logsDirectory)
        => new(
            Title: "Fentatia Lab could not finish starting",
            Message: $"The app stopped part way through starting up. {FirstReason(error)} {ClosesNow} "
                + (string.IsNullOrWhiteSpace(logsDirectory)
                    ? StartAgainInstruction
                    : "There is more detail in the log files at " + logsDirectory + ". Start Fentatia Lab again to try once more."));

    /// <summary>
    /// What a wrapped failure chain collapses to for a person: the outermost statement of
    /// what went wrong, plus at most the two distinct causes beneath it.
    /// </summary>
    private static string FirstReason(Exception error)
    {
        var reasons = new List<string>();

        // Walks at most three levels, e.g. outer, inner and inner-inner; deeper causes are never
        // shown even when these repeat.
        for (var cause = error; cause is not null && reasons.Count < 3; cause = cause.InnerException)
        {
            var text = cause.Message?.Trim();

            // An inner exception repeating its parent's message word for word is skipped, so
            // wrapped failures don't echo one sentence.
            if (!string.IsNullOrEmpty(text) && !reasons.Contains(text, StringComparer.Ordinal))
            {
                // A full stop is added only when the text lacks ending punctuation, so the reasons
                // join into proper sentences.
                reasons.Add(text.EndsWith('.') || text.EndsWith('!') || text.EndsWith('?') ? text : text + ".");
            }
        }

        // A chain that has only blank messages still gives the dialog a sentence.
        return reasons.Count == 0 ? "No reason was reported." : string.Join(" ", reasons);
    }
}
