using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>Reads a rolling productivity window's length in words: the phrase a one-window length is named by, and the
/// face of the hour and day buttons.</summary>
public static class ProductivityWindowWords
{
    /// <summary>The phrase a one-window length replaces the number with, or null for a length of more than one, where the
    /// count stays. The hour unit reads the last hour; every other unit reads the last day.</summary>
    public static string? PhraseForOne(
        ProductivityTimeUnit unit,
        int length,
        IStringLocalizer text)
    {
        // A null localizer throws even when the length is more than one and null would be
        // returned.
        ArgumentNullException.ThrowIfNull(text);
        // Only a length of exactly one gets a phrase; zero and negative lengths return null like
        // any other count.
        return length == 1
            ? unit == ProductivityTimeUnit.Hour
                ? text["UnitProductivity_PhraseLastHour"]
                : text["UnitProductivity_PhraseLastDay"]
            : null;
    }

    /// <summary>The window a toolbar button takes as its face &#8212; the hour words for the hour unit, the day words for
    /// every other, each with its own one-window wording.</summary>
    public static string? Button(
        ProductivityTimeUnit unit,
        int length,
        IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Unlike PhraseForOne, this never returns null: every length gets a face, and lengths
        // other than one pass the count into the wording.
        return unit == ProductivityTimeUnit.Hour
            ? length == 1
                ? text["UnitProductivity_RollingButtonHourOne"]
                : text["UnitProductivity_RollingButtonHour", length]
            : length == 1
                ? text["UnitProductivity_RollingButtonDayOne"]
                : text["UnitProductivity_RollingButtonDay", length];
    }
}
