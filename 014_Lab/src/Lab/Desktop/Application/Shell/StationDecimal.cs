using System.Globalization;
using Lab.Desktop.Domain.Features.Settings;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Primitives;

namespace Lab.Desktop.Application.Shell;

/// <summary>Reading and showing decimal numbers in the station's chosen
/// <see cref="DecimalSeparatorStyle"/>.
///
/// The model stays invariant — "4.5", never "4,5" — so what is in a project file does not change
/// when a project moves between stations. A page that TYPES a number reads it here and writes it
/// back here, "," accepted under a comma-decimal station and normalised to "." before it reaches
/// the model.</summary>
public static class StationDecimal
{
    /// <summary>The station's chosen decimal separator — invariant when no service backs the
    /// page.</summary>
    public static DecimalSeparatorStyle Of(ILocalizationService? localization) =>
        localization is null ? DecimalSeparatorStyle.Point : localization.Settings.DecimalSeparator;

    /// <summary>Rewrites a TYPED decimal (<paramref name="value"/>) into the invariant form the model
    /// holds: text that already parses invariantly is kept, and "4,5" under
    /// <see cref="DecimalSeparatorStyle.Comma"/> comes back as "4.5". Anything else is
    /// handed back untouched with <c>false</c>.</summary>
    public static bool TryNormalize(string value, DecimalSeparatorStyle separator, out string normalized)
    {
        ArgumentNullException.ThrowIfNull(value);

        // Invariant parsing is tried first, so under a comma station "4.5" is still taken as four
        // and a half. NumberStyles.Float allows no thousands separator, so "4,5" fails here.
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
        {
            normalized = value;
            return true;
        }

        // The comma format uses "." for grouping, so text like "1.234,5" can pass this parse.
        if (separator is DecimalSeparatorStyle.Comma && double.TryParse(value, NumberStyles.Float, CommaDecimal, out _))
        {
            var invariant = value.Replace(',', '.');
            // This second check rejects such text: "1.234,5" becomes "1.234.5", which does not
            // parse, so it falls through to false.
            if (double.TryParse(invariant, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            {
                normalized = invariant;
                return true;
            }
        }

        normalized = value;
        return false;
    }

    /// <summary>What a typed field's text is worth as a number, in the station's separator.</summary>
    public static bool TryRead(string? text, DecimalSeparatorStyle separator, out double value)
    {
        // A null value fails without throwing, and value is always 0 on failure.
        if (text is not null
            && TryNormalize(text, separator, out var normalized)
            && double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            return true;

        value = 0;
        return false;
    }

    /// <summary>What a field is TAKEN as — for a page that reads the text at write time rather
    /// than binding it: the normalised text where it is a number, otherwise the text UNTOUCHED,
    /// so a refusal names the value that was actually typed.</summary>
    public static string Take(string? typed, DecimalSeparatorStyle separator)
    {
        // Null is taken as empty text, not as an error.
        if (typed is null)
            return string.Empty;

        return TryNormalize(typed, separator, out var normalized) ? normalized : typed;
    }

    /// <summary>Shows a MODEL value (invariant, as a binding hands it over) in the chosen style —
    /// "," under a comma station, untouched under an invariant one.</summary>
    /// <remarks>ONLY for a value that arrived INVARIANT. Text that is not a number is shown as it
    /// is.</remarks>
    public static string Show(string? invariantText, DecimalSeparatorStyle separator)
    {
        // An invariant station, null or empty input returns the input unchanged, with null
        // becoming "".
        if (string.IsNullOrEmpty(invariantText) || separator is not DecimalSeparatorStyle.Comma)
            return invariantText ?? string.Empty;

        if (!double.TryParse(invariantText, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            return invariantText;

        // Invariant text parsed with Float has no group separators, so the only '.' replaced is
        // the decimal point, as in "4.5" becoming "4,5".
        return invariantText.Replace('.', ',');
    }

    /// <summary>Formats a numeric value in the chosen style.</summary>
    public static string Write(double value, string format, DecimalSeparatorStyle separator) =>
        value.ToString(format, separator is DecimalSeparatorStyle.Comma ? CommaDecimal : CultureInfo.InvariantCulture);

    private static NumberFormatInfo CreateCommaDecimal()
    {
        // Cloned from invariant so every other symbol stays invariant, and only the two separators
        // are swapped.
        var info = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
        info.NumberDecimalSeparator = ",";
        info.NumberGroupSeparator = ".";
        // Marked read-only because this one instance is shared by every call.
        return NumberFormatInfo.ReadOnly(info);
    }

    /// <summary>
    /// This is the only static field, so it is built before any method of the class can use it.
    /// </summary>
    private static readonly NumberFormatInfo CommaDecimal = CreateCommaDecimal();
}
