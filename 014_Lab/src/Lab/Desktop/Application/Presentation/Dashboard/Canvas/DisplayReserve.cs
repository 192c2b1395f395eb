namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas;

using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// How much width to set aside for a readout whose value arrives later, reserved from what the
/// value may become rather than from its first value.
/// </summary>
public static class DisplayReserve
{
    /// <summary>What a value that cannot fit is shown instead.</summary>
    public const string OverflowMark = "####";
    /// <summary>
    /// Digits are clamped to 1 through 20 and characters to 1 through 40 before any width is
    /// computed.
    /// </summary>
    public const int MinDigits = 1;
    public const int MaxDigits = 20;
    public const int MaxCharacters = 40;
    public const int DefaultDigits = 5;
    public const int DefaultCharacters = 12;
    public const int DefaultDecimals = 2;

    /// <summary>The narrowest any reserve comes out, in ems.</summary>
    private const double MinReserve = 0.5;

    /// <summary>The scale the unit is set at, relative to the figure it names.</summary>
    private const double UnitScale = 0.54;

    /// <summary>0.15em: the air between figure and unit.</summary>
    private const double UnitGap = 0.15;

    /// <summary>The widest string the duration format reserves for.</summary>
    private const string ClockFace = "0.00:00:00";

    /// <summary>
    /// The width, in ems, of a number of the given shape and unit: each digit, a group separator
    /// for every three digits, the decimal point and decimals, and the unit. Never less than half an em.
    /// </summary>
    public static double ForNumber(int digits, int decimals, string? unit)
    {
        var whole = Math.Clamp(digits, MinDigits, MaxDigits);
        var fraction = Math.Clamp(decimals, 0, 15);

        // Each digit is taken as 0.58em, plus one separator per full group beyond the first: 7
        // digits give 7 × 0.58 plus two separators.
        var figures = whole * .58d + ((whole - 1) / 3) * TextAdvance.Em('.');

        if (fraction > 0)
        {
            // the point, then the decimals.
            figures += TextAdvance.Em('.') + fraction * .58d;
        }

        // The unit counts at UnitScale, and the total is floored at half an em.
        return Math.Max(figures + Unit(unit), MinReserve);
    }

    /// <summary>
    /// <see cref="ForNumber"/> for what a readout of this format is printed as: a percentage adds a
    /// non-breaking space and the sign, and a duration reserves its widest clock face.
    /// </summary>
    public static double ForReading(
        ScalarDisplayFormat format,
        int digits,
        int decimals,
        string? unit = null)
    {
        return format switch
        {
            ScalarDisplayFormat.Percent => ForNumber(digits, decimals, unit) + TextAdvance.Em("\u00A0%"),
            ScalarDisplayFormat.Duration => Math.Max(TextAdvance.Em(ClockFace) + Unit(unit), MinReserve),
            _ => ForNumber(digits, decimals, unit),
        };
    }

    /// <summary>The width, in ems, of a fixed text. Never less than half an em.</summary>
    public static double ForText(string text)
    {
        return Math.Max(TextAdvance.Em(text), MinReserve);
    }

    /// <summary>The width, in ems, of a text readout of the given number of characters and unit.</summary>
    public static double ForCharacters(int characters, string? unit = null)
    {
        var count = Math.Clamp(characters, 1, MaxCharacters);

        // Each character is taken as 0.98em.
        return Math.Max(count * .98d + Unit(unit), MinReserve);
    }

    /// <summary>Whether a formatted value needs more digit places than <paramref name="digits"/> reserved.</summary>
    public static bool NumberOverflows(string? formattedValue, int digits)
        => NumberOverflows(formattedValue, digits, null);

    /// <summary>
    /// <see cref="NumberOverflows(string?, int)"/> counting only the places before the decimals,
    /// where they can be told apart. A leading sign counts as a place.
    /// </summary>
    public static bool NumberOverflows(string? formattedValue, int digits, int? decimals)
    {
        // Empty text and text with letters or other symbols never count as overflow, so a
        // formatted word or error text is not replaced by the overflow mark.
        if (string.IsNullOrEmpty(formattedValue) || !WritesANumber(formattedValue))
        {
            return false;
        }

        var count = 0;
        var integer = IntegerSide(formattedValue, decimals);

        for (var i = 0; i < integer.Length; i++)
        {
            if (char.IsAsciiDigit(integer[i]))
            {
                count++;
            }
        }

        // a leading sign is a place of its own.
        var first = formattedValue[0];
        // Both the ASCII hyphen and the Unicode minus sign count as a sign.
        if (first is '+' or '-' or '−')
        {
            count++;
        }

        return count > digits;
    }

    /// <summary>The declared places, otherwise the derived ones, clamped between one and <see cref="MaxDigits"/>.</summary>
    public static int Digits(int? declared, int derived) => Digits(declared, derived, MaxDigits);

    /// <summary>Like <see cref="Digits(int?, int)"/>, for a consumer whose places range up to <paramref name="most"/>.</summary>
    public static int Digits(int? declared, int derived, int most)
        => Math.Clamp(declared ?? derived, 1, most);

    /// <summary>
    /// The places the larger magnitude of a range's bounds occupies, plus one for the sign of a
    /// negative minimum. At least one, at most <see cref="MaxDigits"/>; a bound that is not finite counts as zero.
    /// </summary>
    public static int DigitsForRange(double min, double max)
    {
        // the larger bound's whole places.
        var larger = Math.Floor(Math.Max(
            double.IsFinite(min) ? Math.Abs(min) : 0d,
            double.IsFinite(max) ? Math.Abs(max) : 0d));

        var digits = 1;

        // Counts whole places: 12345 gives 5; capped at 20 so huge bounds stop the loop.
        while (digits < MaxDigits && larger >= 10)
        {
            larger = Math.Floor(larger / 10);
            digits++;
        }

        // a negative minimum reserves a place for its sign.
        return double.IsFinite(min) && min < 0 ? Math.Min(digits + 1, MaxDigits) : digits;
    }

    /// <summary>The unit's measured advance and the gap between figure and unit — what <see cref="Unit"/> is before UnitScale.</summary>
    public static double ForUnit(string? unit) =>
        string.IsNullOrEmpty(unit) ? 0 : UnitGap + TextAdvance.Em(unit);

    private static double Unit(string? unit) => UnitScale * ForUnit(unit);

    private static bool WritesANumber(string value)
    {
        // digits, the grouping, the decimal point, the sign, the percent sign and spaces.
        // Anything else is not a plain number.
        foreach (var character in value)
        {
            if (!char.IsAsciiDigit(character)
                && character != ' '
                && character is not '%' and not '+' and not ',' and not '-' and not '.' and not '\u00a0' and not '−')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The part of the string before the decimals: the whole of it when there is no separator,
    /// when no decimals are claimed, or when the run after the last separator does not answer
    /// the claim. Without a claim, a run of exactly three digits is read as grouping.
    /// </summary>
    private static ReadOnlySpan<char> IntegerSide(string value, int? decimals)
    {
        // Either '.' or ',' may be the decimal point, so the last of them is taken as the
        // candidate.
        var separator = value.LastIndexOfAny(SeparatorChars);

        if (separator < 0 || decimals is 0)
        {
            return value.AsSpan();
        }

        // the run of digits after the last separator.
        var fraction = 0;

        for (var i = separator + 1; i < value.Length && char.IsAsciiDigit(value[i]); i++)
        {
            fraction++;
        }

        // With no claim, exactly three trailing digits are read as a group, "1,234" keeping all
        // four places; with a claim, the trailing run must match it, "12.50" with 2 decimals
        // keeping "12".
        if (decimals is not { } declared ? fraction == 3 : fraction != declared)
        {
            return value.AsSpan();
        }

        return value.AsSpan(0, separator);
    }

    /// <summary>The characters that may separate decimals or groups.</summary>
    private static readonly char[] SeparatorChars = ['.', ','];
}
