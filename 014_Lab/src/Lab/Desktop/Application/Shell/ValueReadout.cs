using System.Globalization;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Components = Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

namespace Lab.Desktop.Application.Shell;

/// <summary>
/// How a value is written for a person.
/// </summary>
public static class ValueReadout
{
    /// <summary>Whole numbers are shown exactly under this magnitude.</summary>
    private const double ExactWholeLimit = 9_007_199_254_740_992d;

    /// <summary>How a value is written in its place.</summary>
    public static string Text(object? value, ILocalizationService localization)
        => Written(value, tag: null, localization);

    /// <summary>
    /// How a point's reading is written, to its tag's own precision where the
    /// point targets a tag.
    /// </summary>
    public static string Point(LogicPointHandle handle, ILocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(handle);
        return Written(handle.ReadValue(), handle.Target as Tag, localization);
    }

    /// <summary>
    /// How a value is written as words: a date and time as such, anything else
    /// as its text.
    /// </summary>
    public static string Words(object? value, ILocalizationService localization) => value switch
    {
        DateTimeOffset offset => DateTimeReadout.DateAndTime(offset, localization),
        DateTime dateTime => DateTimeReadout.DateAndTime(dateTime, localization),
        _ => ValueConversion.ToText(value),
    };

    /// <summary>
    /// How a value is written in a requested display format. The text format,
    /// or a value that is no number, is written as words.
    /// </summary>
    public static string Formatted(
        object? value, ScalarDisplayFormat format, DurationUnit durationUnit, int? decimals, ILocalizationService localization)
    {
        // The text format and any non-number go straight to words, so a date or string is never
        // pushed through number formatting.
        if (format == ScalarDisplayFormat.Text || !IsNumber(value))
            return Words(value, localization);

        var number = ValueConversion.ToReal(value) ?? double.NaN;
        // A NaN or infinity, or a value the conversion cannot read, is written as its plain text
        // rather than formatted as figures.
        if (!double.IsFinite(number)) return ValueConversion.ToText(value);

        return format switch
        {
            ScalarDisplayFormat.Percent => Figures(value, number, decimals, localization) + "\u00A0%",
            ScalarDisplayFormat.Duration => Components.ScalarReadout.Text(number, format, durationUnit, decimals, localization),
            _ => Figures(value, number, decimals, localization),
        };
    }

    /// <summary>
    /// Whether a value is a number at all, whole or real.
    /// </summary>
    public static bool IsNumber([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] object? value)
        => IsWholeNumber(value) || value is float or double or decimal;

    /// <summary>
    /// The decimal places a value is written to — those given, a whole number's
    /// none, and otherwise nothing at all.
    /// </summary>
    public static int? Places(object? value, int? decimals)
        => decimals is { } places ? places : IsWholeNumber(value) ? 0 : null;

    private static string Written(object? value, Tag? tag, ILocalizationService localization) => value switch
    {
        sbyte or byte or short or ushort or int or uint or long or ulong
            => Whole(value, 0, localization),
        float or double or decimal => Real(value, tag, localization),
        _ => Words(value, localization),
    };

    private static bool IsWholeNumber([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] object? value)
        => value is sbyte or byte or short or ushort or int or uint or long or ulong;

    /// <summary>
    /// How a number already known to be finite is written — left to a whole
    /// number's exactness below the limit, fit otherwise by the same decimals.
    /// </summary>
    private static string Figures(object? value, double number, int? decimals, ILocalizationService localization)
    {
        // Only whole-number types take the whole path; a float, double or decimal is formatted
        // from the double already converted.
        if (!IsWholeNumber(value)) return Components.ScalarReadout.Number(number, decimals, localization);
        return Whole(value, decimals ?? 0, localization);
    }

    private static string Whole(object? value, int places, ILocalizationService localization)
    {
        var number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
        // 9,007,199,254,740,992 is 2^53, past which a double can no longer hold every whole
        // number, so a long such as 2^60 is written from its own text instead of a rounded double.
        return Math.Abs(number) < ExactWholeLimit
            ? Components.ScalarReadout.Number(number, places, localization)
            : ValueConversion.ToText(value);
    }

    private static string Real(object? value, Tag? tag, ILocalizationService localization)
    {
        var raw = ValueConversion.ToReal(value) ?? double.NaN;
        if (!double.IsFinite(raw)) return ValueConversion.ToText(value);

        // The raw value is passed on as it is; only the decimal places come from the tag.
        double rounded = raw;
        // Without a tag the places stay null, leaving the precision to the number formatter; with
        // one they follow the tag's decimals setting and the value itself.
        int? decimals = tag is null
            ? null
            : ReadoutPlaces.OfTag(tag.DecimalsEnabled, tag.Decimals, raw);
        return Components.ScalarReadout.Number(rounded, decimals, localization);
    }
}
