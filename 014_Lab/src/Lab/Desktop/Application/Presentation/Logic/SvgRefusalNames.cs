/*
 * Turns an SVG refusal into localized words: its kind picks a resource key, and the kinds that
 * carry a detail pass it as the format argument; any kind not named falls to the empty-picture
 * wording.
 */
namespace Lab.Desktop.Application.Presentation.Logic;

using Lab.Desktop.Application.Services.UserAssets;
using Microsoft.Extensions.Localization;

/// <summary>The words for why an SVG picture was refused.</summary>
public static class SvgRefusalNames
{
    public static string For(SvgRefusalException refusal, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(refusal);
        ArgumentNullException.ThrowIfNull(text);

        // A missing detail becomes an empty argument, so the formatted text never carries a null.
        string detail = refusal.Detail ?? string.Empty;
        LocalizedString words = refusal.Refusal switch
        {
            SvgRefusal.TooLarge => text["Svg_TooLarge", detail],
            SvgRefusal.NotWellFormed => text["Svg_NotWellFormed", detail],
            SvgRefusal.InlineEntities => text["Svg_InlineEntities"],
            SvgRefusal.UnterminatedDoctype => text["Svg_UnterminatedDoctype"],
            SvgRefusal.MissingRoot => text["Svg_MissingRoot"],
            SvgRefusal.TooManyElements => text["Svg_TooManyElements", detail],
            SvgRefusal.TooManyAttributes => text["Svg_TooManyAttributes", detail],
            SvgRefusal.DuplicateId => text["Svg_DuplicateId", detail],
            SvgRefusal.PolicyViolated => text["Svg_PolicyViolated", detail],
            _ => text["Svg_Empty"],
        };

        // The LocalizedString converts implicitly to its resolved text.
        return words;
    }
}
