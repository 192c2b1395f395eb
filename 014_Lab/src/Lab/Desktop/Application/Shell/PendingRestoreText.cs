using Lab.Desktop.Domain.Features.Configuration.Definitions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Shell;

/// <summary>
/// The wording of a restore the operator asked for but did not fully get.
/// </summary>
public static class PendingRestoreText
{
    /// <summary>
    /// An established refusal opens the text; otherwise <c>Restore_FilesNotReplaced</c> does.
    /// A marker that was not cleared is added after it.
    /// </summary>
    public static string Failure(
        PendingRestoreResult result,
        IStringLocalizer words,
        IStringLocalizer refusals)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(words);
        ArgumentNullException.ThrowIfNull(refusals);

        // A refusal replaces the generic opening rather than being appended to it.
        var opening = result.Refusal is { } refusal
            ? ConfigBackupRefusalText.For(refusal, refusals)
            : words["Restore_FilesNotReplaced"].Value;
        // The marker note is added to both kinds of opening, so an uncleared marker is never
        // silent.
        return result.MarkerNotCleared
            ? Joined(opening, words["Restore_MarkerNotCleared"].Value)
            : opening;
    }

    /// <summary>
    /// null when there is nothing to add to a restore that took effect.
    /// </summary>
    public static string? Warning(PendingRestoreResult result, IStringLocalizer words)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(words);

        // There are at most two notes, and images come before the marker.
        var notes = new List<string>(2);
        // File outcomes stay BEFORE state outcomes.
        if (result.ImagesNotRestored)
        {
            var savedAs = result.PreRestoreSnapshot;
            // An empty snapshot name counts as none, so the plain wording is used.
            notes.Add(savedAs is { Length: > 0 }
                ? words["Restore_ImagesNotRestoredSavedBeside", savedAs].Value
                : words["Restore_ImagesNotRestored"].Value);
        }

        if (result.MarkerNotCleared)
            notes.Add(words["Restore_MarkerNotCleared"].Value);

        // With one note, Aggregate returns it unchanged; with two, they are joined with Joined.
        return notes.Count == 0 ? null : notes.Aggregate(Joined);
    }

    /// <summary>
    /// Joins two sentences: directly after full-width closing punctuation, with a space
    /// otherwise.
    /// </summary>
    private static string Joined(string first, string second) =>
        first.Length > 0
        && first[^1] is '。' or '！' or '？'
            ? first + second
            : first + " " + second;
}
