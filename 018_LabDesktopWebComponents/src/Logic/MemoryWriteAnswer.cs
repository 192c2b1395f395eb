using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Resources;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Logic;

/// <summary>
/// The written answer to a memory write commit: one local sentence describing the recorded
/// outcome, never a server error or a fabricated runtime body.
/// </summary>
internal static class MemoryWriteAnswer
{
    /// <summary>
    /// The written sentence for the commit's outcome: done; the stopped-PLC wording when the
    /// PLC is not running or no reason was recorded; otherwise the recorded reason.
    /// </summary>
    public static string For(
        LogicWriteOutcome outcome,
        IStringLocalizer<LogicStrings> text,
        IStringLocalizer vocabulary)
    {
        // Both localizers are checked before the outcome is read, so a missing one fails even for
        // a written result.
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(vocabulary);
        // Written wins over Status and Reason, so a done outcome never shows refusal text.
        if (outcome.Written)
        {
            return text["Write_Done"];
        }

        // A refused write with no recorded reason falls back to the stopped-runtime wording, so
        // the answer is never empty; RuntimeUnavailable (the PLC is not running) uses that wording even when a reason exists.
        return outcome.Status == LogicWriteStatus.RuntimeUnavailable
            ? StationLockRefusalText.RuntimeStopped(vocabulary)
            : outcome.Reason ?? StationLockRefusalText.RuntimeStopped(vocabulary);
    }

    /// <summary>
    /// The "could not be read" sentence naming the typed text and the lowercase name of the
    /// value category it would have to be.
    /// </summary>
    public static string NotParsed(
        string typed,
        ApplicationDataType outputType,
        IStringLocalizer<LogicStrings> text,
        IStringLocalizer vocabulary)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(vocabulary);
        // The category name comes from the shared vocabulary localizer, while the sentence
        // template comes from the logic strings.
        return text["Write_CouldNotParse", typed, ValueCategoryNames.Lowercase(outputType, vocabulary)];
    }
}
