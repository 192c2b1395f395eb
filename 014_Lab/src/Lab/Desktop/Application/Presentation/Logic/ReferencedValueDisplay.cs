namespace Lab.Desktop.Application.Presentation.Logic;

using System.Globalization;
using System.Text;

/// <summary>Tells how a referenced value's reading should be shown.</summary>
public static class ReferencedValueDisplay
{
    /// <summary>True when the reading is SVG markup.</summary>
    public static bool IsIconMarkup(string reading)
    {
        if (string.IsNullOrWhiteSpace(reading))
        {
            return false;
        }

        // Leading whitespace is skipped and case is ignored, so " <SVG" also counts as markup.
        return reading.AsSpan().TrimStart().StartsWith("<svg", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True when the reading is a single private-use character — an icon font glyph.</summary>
    public static bool IsIconGlyph(string reading)
    {
        if (string.IsNullOrEmpty(reading))
        {
            return false;
        }

        // The check runs over runes, not chars, so a glyph above the BMP (a surrogate pair) still
        // counts as one character.
        StringRuneEnumerator runes = reading.EnumerateRunes();
        if (!runes.MoveNext())
        {
            return false;
        }

        Rune first = runes.Current;
        // Exactly one rune: a second rune, even another private-use one, makes the reading plain
        // text.
        return !runes.MoveNext() && Rune.GetUnicodeCategory(first) == UnicodeCategory.PrivateUse;
    }
}
