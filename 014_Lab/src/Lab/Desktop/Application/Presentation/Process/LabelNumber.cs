using System;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>
/// Prints a number as a label field value: at fixed places when the field
/// gives a precision, otherwise as plain invariant digits without exponent
/// notation.
/// </summary>
public static class LabelNumber
{
    /// <summary>The most decimal places a printed value carries.</summary>
    public const int MostPlaces = 9;

    /// <summary>The exactness boundary of <see cref="Printed"/>'s whole-number
    /// path — whole values inside it print without decimals, beyond it the
    /// as-recorded form lands.</summary>
    private const double ExactWhole = 1e15;

    /// <summary>
    /// A number's field value — <paramref name="value"/> at
    /// <paramref name="places"/> fixed decimal places, invariant format so the
    /// saved text holds plain digits. Without a precision, a measured value is
    /// held to float precision, a whole value prints without decimals and any
    /// other value prints with at most <see cref="MostPlaces"/> decimal places.
    /// </summary>
    /// <remarks><paramref name="source"/> names what produced the value. A value
    /// that is not measured on the readings is printed as recorded.</remarks>
    public static string Printed(LabelFieldSourceKind source, double value, int? places = null)
    {
        // Only a measured criterion value is reduced to float precision, so a reading stored as a
        // float prints its float digits rather than double noise.
        double printed = MeasuredOnReadings(source) ? Lab.Desktop.Domain.Components.Communication.Primitives.ValueConversion.AtFloatPrecision(value) : value;
        if (places is { } fixedPlaces)
        {
            // Places outside 0 to MostPlaces throw instead of being clamped.
            ArgumentOutOfRangeException.ThrowIfNegative(fixedPlaces, nameof(places));
            ArgumentOutOfRangeException.ThrowIfGreaterThan(fixedPlaces, MostPlaces, nameof(places));
            return printed.ToString($"F{fixedPlaces}", System.Globalization.CultureInfo.InvariantCulture);
        }
        // Whole values below 1e15 print as digits with no decimals, e.g. 42.0 as "42"; larger ones
        // go through AsRecorded, which never uses exponent notation.
        return printed == Math.Truncate(printed) && Math.Abs(printed) < ExactWhole
            ? printed.ToString("F0", System.Globalization.CultureInfo.InvariantCulture)
            : printed.ToString(AsRecorded, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Whether a value of this source is measured by the run's readings instead of
    /// held as declared.
    /// </summary>
    private static bool MeasuredOnReadings(LabelFieldSourceKind source) =>
        source == LabelFieldSourceKind.CriterionWorstExcursion;

    /// <summary>The format of a value printed as recorded: ungrouped, invariant,
    /// at most <see cref="MostPlaces"/> decimal places, no notation marker.</summary>
    private static readonly string AsRecorded = "0." + new string('#', MostPlaces);
}
