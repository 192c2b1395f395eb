using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Models.Charting;

/// <summary>
/// The chart models' colour shape -- a <see href="https://www.w3.org/TR/css-color-3/#hex-notation">CSS
/// seven-character hexadecimal colour</see> in uppercase: a <c>#</c> then six hexadecimal digits.
///
/// A <c>#RGB</c>, a <c>#RRGGBBAA</c> or a bare <c>RRGGBB</c> colour are REFUSED rather than normalised.
/// </summary>
public static class HexColor
{
    /// <summary>
    /// THE line a colour's validator words, in the locale of <paramref name="vocabulary"/>.
    /// </summary>
    public static string FormatReason(IStringLocalizer vocabulary)
    {
        ArgumentNullException.ThrowIfNull(vocabulary);
        return vocabulary["Color_FormatReason"];
    }

    /// <summary><c>true</c> for a colour of the valid shape.</summary>
    public static bool IsValid(string? value) => Normalize(value) is not null;

    /// <summary>The shape's COMPARISON form -- uppercase, as stored -- or <c>null</c> for a value that is
    /// not of it.</summary>
    public static string? Normalize(string? value)
    {
        // A null or whitespace-only value trims to empty and fails the length check, so it
        // normalises to null rather than throwing.
        string trimmed = value?.Trim() ?? string.Empty;
        if (trimmed.Length is not 7 || trimmed[0] is not '#')
        {
            return null;
        }

        ReadOnlySpan<char> digits = trimmed.AsSpan(1);
        // Any character outside the hex digits refuses the whole value; " #a1b2c3 " normalises to
        // "#A1B2C3", so comparisons ignore case and surrounding space.
        return digits.IndexOfAnyExcept("0123456789abcdefABCDEF".AsSpan()) >= 0 ? null : "#" + digits.ToString().ToUpperInvariant();
    }
}
