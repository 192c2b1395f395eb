using System.Globalization;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>
/// How the answer to one SCPI query becomes a tag's value: a tag may read the whole answer or one of its
/// comma-separated fields, so several tags can share one query.
/// </summary>
/// <remarks>
/// A single quoted value is read as the answer's text. SCPI's not-a-number (9.91E37 in any spelling) reads as a
/// floating-point NaN for Float and Double tags.
/// </remarks>
public static class ScpiAnswer
{
    /// <summary>SCPI's decimal not-a-number.</summary>
    public const double NotANumber = 9.91e37;

    /// <summary>The tag types an answer's text becomes.</summary>
    public static IReadOnlySet<OpcUaDataType> SupportedTypes => GenericValueText.SupportedTypes;

    /// <summary>
    /// The comma-separated fields of <paramref name="answer"/>, outside quotation marks, each trimmed.
    /// </summary>
    /// <remarks>
    /// A comma inside quotation marks belongs to that field.
    /// </remarks>
    public static IReadOnlyList<string> Fields(string answer)
    {
        ArgumentNullException.ThrowIfNull(answer);
        var fields = new List<string>();
        var current = new System.Text.StringBuilder();
        var quoted = false;
        foreach (var character in answer)
        {
            // Doubled quotes inside a quoted field toggle twice and leave it quoted, so "a""b,c"
            // stays one field.
            if (character == '"') quoted = !quoted;
            if (character == ',' && !quoted)
            {
                fields.Add(current.ToString().Trim());
                current.Clear();
            }
            else
            {
                current.Append(character);
            }
        }
        // A trailing comma yields a final empty field, so "1,2," counts three values.
        fields.Add(current.ToString().Trim());
        return fields;
    }

    /// <summary>
    /// The tag's value from <paramref name="answer"/> - its field <paramref name="field"/>, counted from 1, or the
    /// whole answer when <paramref name="field"/> is null.
    /// </summary>
    public static bool TryRead(string answer, int? field, OpcUaDataType type, out object? value, out string? reason)
    {
        ArgumentNullException.ThrowIfNull(answer);
        value = null;
        reason = null;
        // Whole-answer reads use the trimmed text; field reads split the raw answer, as each field
        // is trimmed anyway.
        var text = answer.Trim();
        if (field is { } wanted)
        {
            var fields = Fields(answer);
            // Fields count from 1; zero or a number past the last field is refused with the field
            // count in the reason.
            if (wanted < 1 || wanted > fields.Count)
            {
                reason = string.Create(CultureInfo.InvariantCulture, $"The answer '{Shown(answer)}' has {fields.Count} value(s), and the tag reads value {wanted}.");
                return false;
            }
            text = fields[wanted - 1];
        }

        if (type == OpcUaDataType.String)
        {
            // String tags take the text as is, so SCPI's not-a-number in a string tag stays its
            // digits.
            value = Unquoted(text);
            return true;
        }
        // The not-a-number test runs before the generic reader, which would otherwise read 9.91E37
        // as an ordinary number or overflow the integer types.
        if (type is OpcUaDataType.Int32 or OpcUaDataType.Int64 or OpcUaDataType.Float or OpcUaDataType.Double
            && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && IsNotANumber(number))
        {
            switch (type)
            {
                case OpcUaDataType.Float:
                    value = float.NaN;
                    return true;
                case OpcUaDataType.Double:
                    value = double.NaN;
                    return true;
                default:
                    // Integer tags have no NaN, so the value is refused rather than turned into a
                    // number.
                    reason = $"The instrument answered '{text}', SCPI's not-a-number, and a {type} tag holds whole numbers only.";
                    return false;
            }
        }
        return GenericValueText.TryRead(text, type, decimalComma: false, out value, out reason);
    }

    /// <summary>
    /// True when <paramref name="answer"/> reads as an entry of SCPI's error queue - an error number, optionally
    /// followed by a comma and a quoted description, such as <c>-102, "Syntax error"</c>. A bare number reads only
    /// when it is zero.
    /// </summary>
    public static bool TryReadError(string answer, out int code, out string description)
    {
        code = 0;
        description = string.Empty;
        var text = answer?.Trim() ?? string.Empty;
        var separator = text.IndexOf(',', StringComparison.Ordinal);
        var number = (separator < 0 ? text : text[..separator]).Trim();
        // A leading sign is allowed for negative codes like -102; spaces were trimmed before.
        if (!int.TryParse(number, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out code)) return false;
        // A bare non-zero number is refused so that an ordinary numeric reading is not mistaken
        // for an error entry; "0" alone reads as no error.
        if (separator < 0 && code != 0) return false;
        // Only the first comma splits, so a description holding commas is kept whole.
        description = separator < 0 ? string.Empty : Unquoted(text[(separator + 1)..].Trim());
        return true;
    }

    /// <summary>True when <paramref name="number"/> is SCPI's not-a-number in any usual rendering.</summary>
    public static bool IsNotANumber(double number) => Math.Abs(number - NotANumber) <= 9.91e31;

    /// <summary>
    /// <paramref name="text"/> trimmed, with the quotation marks around it taken off and each doubled one inside
    /// made single.
    /// </summary>
    public static string Unquoted(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var trimmed = text.Trim();
        // A lone quote or a text quoted only on one side is returned trimmed, not unquoted.
        if (trimmed.Length < 2 || trimmed[0] != '"' || trimmed[^1] != '"') return trimmed;
        return trimmed[1..^1].Replace("\"\"", "\"", StringComparison.Ordinal);
    }

    /// <summary>
    /// 117 characters plus "..." keep a shown answer at 120 at most.
    /// </summary>
    private static string Shown(string text) => text.Length > 120 ? string.Concat(text.AsSpan(0, 117), "...") : text;
}
