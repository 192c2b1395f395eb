/*
 * Finds a search term inside text the way a reader would. It uses the current UI culture's
 * comparison, with case, accents, kana type and width folded away.
 */
using System.Globalization;

namespace Lab.Desktop.Application.Shell;

public static class TextSearch
{
    /// <summary>How both sides are folded before they are compared: case, accents, kana type and character width are ignored.</summary>
    private const CompareOptions Rules = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth;

    /// <summary>Whether the text contains the search term; an empty term matches everything.</summary>
    public static bool Contains(string? text, string term)
    {
        if (string.IsNullOrEmpty(term))
        {
            return true;
        }

        // A null or empty text matches only the empty term; for example, searching cafe finds Café
        // because accents are ignored.
        return !string.IsNullOrEmpty(text) && CultureInfo.CurrentUICulture.CompareInfo.IndexOf(text, term, Rules) >= 0;
    }
}
