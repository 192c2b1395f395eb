using System.Text;
using System.Text.RegularExpressions;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>
/// The name of an S7 variable as it is written in a tag address, with quoted parts, array indices and dotted levels.
/// <c>#IP_Active_Pwr[4]</c> is an array element and <c>Line.Pwr</c> an instance variable. The spelling is kept as
/// written; the canonical form is what is compared and stored in a point key.
/// </summary>
public static class S7VariableName
{
    /// <summary>The character between the asset and the variable in a point key.</summary>
    private const char PointKeySeparator = '\n';

    /// <remarks>
    /// A variable is a plain or quoted name followed by any number of <c>[i]</c> or <c>[r, c, d]</c> index levels of
    /// integers, then optionally <c>.</c> and the same shape again.
    /// </remarks>
    private static readonly Regex Shape = new(
        "^(\"[^\"]+\"|[^.\"\\[\\]]+)(\\[\\s*-?\\d+\\s*(,\\s*-?\\d+\\s*)*\\])*(\\.(\"[^\"]+\"|[^.\"\\[\\]]+)(\\[\\s*-?\\d+\\s*(,\\s*-?\\d+\\s*)*\\])*)*$",
        RegexOptions.CultureInvariant);

    /// <summary>True when <paramref name="text"/> is a variable name of the accepted shape with no empty level.</summary>
    public static bool IsAccepted(string? text)
    {
        // A null or blank name is refused rather than thrown on, so callers can pass raw form
        // input.
        var spelled = text?.Trim() ?? string.Empty;
        // The shape alone lets a level of only spaces through, such as "a. .b"; the level check
        // refuses it.
        return spelled.Length > 0 && Shape.IsMatch(spelled) && Levels(spelled).All(level => level.Trim().Length > 0);
    }

    /// <summary>
    /// The name with no space inside an index, its quotation marks dropped and each dotted level trimmed, so two
    /// spellings of one variable compare as one name.
    /// </summary>
    /// <remarks>
    /// A name that is not accepted is returned trimmed and otherwise as it was written.
    /// </remarks>
    public static string Canonical(string? text)
    {
        var spelled = text?.Trim() ?? string.Empty;
        // A refused name is returned unchanged apart from trimming, so an invalid entry still
        // shows as typed.
        if (!IsAccepted(spelled)) return spelled;
        var result = new StringBuilder(spelled.Length);
        var quoted = false;
        var inIndex = false;
        foreach (var character in spelled)
        {
            if (character == '"')
            {
                // The marks themselves are dropped, so "Line"."Pwr" and Line.Pwr compare as one
                // name.
                quoted = !quoted;
                continue;
            }
            // Brackets inside quotes are part of the name and never open an index, so spaces there
            // are kept.
            if (!quoted && character == '[') inIndex = true;
            else if (!quoted && character == ']') inIndex = false;
            // Only spaces inside an index are removed; [ 4 , 2 ] becomes [4,2], while a space in a
            // plain name stays.
            if (!inIndex || !char.IsWhiteSpace(character)) result.Append(character);
        }
        // Levels are split again after the quotes are gone, so a '.' that was quoted now splits
        // too; "a.b" as one quoted level canonicalises to a.b.
        return string.Join('.', Levels(result.ToString()).Select(level => level.Trim()));
    }

    /// <summary>The point's storage key - its asset and canonical variable, joined by the separator.</summary>
    public static string PointKey(string assetName, string variable) => $"{assetName}{PointKeySeparator}{Canonical(variable)}";

    /// <summary>Reads <paramref name="key"/> back into its asset and variable; false when it holds no separator.</summary>
    public static bool TryReadPointKey(string? key, out string assetName, out string variable)
    {
        // The first separator is taken, so an asset name must not hold a newline or the key reads
        // back wrong.
        var separator = key?.IndexOf(PointKeySeparator, StringComparison.Ordinal) ?? -1;
        // A key that starts with the separator has an empty asset and is refused like one with
        // none.
        if (key is null || separator <= 0)
        {
            assetName = string.Empty;
            variable = string.Empty;
            return false;
        }
        assetName = key[..separator];
        variable = key[(separator + 1)..];
        // The out values are set even when this returns false for an empty variable.
        return variable.Length > 0;
    }

    /// <summary>
    /// The dotted levels of <paramref name="text"/>, a '.' inside a quoted level kept in it.
    /// </summary>
    public static IReadOnlyList<string> Levels(string? text)
    {
        var result = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        foreach (var character in text ?? string.Empty)
        {
            // The quote mark itself stays in the level; only Canonical removes it.
            if (character == '"') quoted = !quoted;
            if (character == '.' && !quoted)
            {
                result.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(character);
            }
        }
        // The last level is always added, so an empty text gives one empty level and "a." gives
        // "a" and "".
        result.Add(current.ToString());
        return result;
    }
}
