using System;
using System.Globalization;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Domain.Features.Settings.Abstractions;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// The scalar condition readouts — bar, gauge and number — and what they write.
/// </summary>
public static class ScalarReadout
{
    /// <summary>
    /// What stands in for a value the reading cannot show — non-finite, or a duration past
    /// <see cref="TimeSpan.MaxValue"/>. One constant, so the number, the percent and the duration all agree
    /// on it.
    /// </summary>
    public const string Gap = "—";

    /// <summary>
    /// A non-breaking space keeps the percent sign from wrapping onto its own line.
    /// </summary>
    public const string PercentSuffix = "\u00A0%";

    public const int MinDecimals = 0;

    public const int MaxDecimals = 15;

    /// <summary>
    /// The format a numeric readout resolves <see cref="ScalarDisplayFormat.Text"/> to: a readout has no
    /// original text to show, so it shows the number.
    /// </summary>
    public static ScalarDisplayFormat Numeric(ScalarDisplayFormat format)
    {
        // Every other format passes through unchanged, so Percent and Duration keep their meaning.
        return format == ScalarDisplayFormat.Text ? ScalarDisplayFormat.Number : format;
    }

    /// <summary>
    /// What the value reads as in the given format: a number, a percentage or a duration clock.
    /// </summary>
    public static string Text(
        double value,
        ScalarDisplayFormat format,
        DurationUnit durationUnit,
        int? decimals,
        ILocalizationService localization)
    {
        // NaN and infinities never reach a formatter or the duration conversion; all formats share
        // the same gap.
        if (!double.IsFinite(value))
        {
            return Gap;
        }

        return format switch
            {
                ScalarDisplayFormat.Percent => Number(value, decimals, localization) + PercentSuffix,
                ScalarDisplayFormat.Duration => Clock(value, durationUnit),
                _ => Number(value, decimals, localization)
            };
    }

    /// <summary>
    /// A number to the requested precision — the count chosen or a general format — and never the
    /// negative zero rounding can produce.
    /// </summary>
    /// <remarks>
    /// Without a localization service the number is written in the invariant culture.
    /// </remarks>
    public static string Number(double value, int? decimals, ILocalizationService localization)
    {
        if (!double.IsFinite(value))
        {
            return Gap;
        }

        string written;

        if (localization is not null)
        {
            written = decimals is { } places
                ? localization.FormatNumber(value, places)
                : localization.FormatNumber(value);
        }
        else
        {
            written = decimals is { } invariantPlaces
                ? value.ToString($"F{invariantPlaces}", CultureInfo.InvariantCulture)
                : value.ToString(CultureInfo.InvariantCulture);
        }

        // Rounding a small negative value, say -0.004 to two places, writes "-0.00"; this turns it
        // into "0.00".
        return WithoutNegativeZero(written);
    }

    /// <summary>
    /// Drops the leading minus sign of a written number that has no non-zero digit.
    /// </summary>
    private static string WithoutNegativeZero(string written)
    {
        if (written.Length == 0 || written[0] != '-')
        {
            return written;
        }

        for (var i = 1; i < written.Length; i++)
        {
            var character = written[i];

            // Only digits 1 to 9 count, so "-0.000" and "-0,00" are both treated as zero whatever
            // the culture's separator.
            if (character >= '1' && character <= '9')
            {
                return written;
            }
        }

        // Every digit was zero, so only the minus sign is dropped.
        return written.Substring(1);
    }

    /// <summary>
    /// The readout shows a duration as a clock rather than as the magnitude.
    /// <c>TimeSpan.MaxValue.TotalSeconds</c> is the hard ceiling: the conversions below can manufacture a
    /// large magnitude from a small input, so an overrun renders as the gap rather than throwing out of a
    /// render pass.
    /// </summary>
    private static string Clock(double value, DurationUnit unit)
    {
        var seconds = unit switch
            {
                DurationUnit.Milliseconds => value / 1000d,
                DurationUnit.Minutes => value * 60d,
                _ => value
            };

        // Converting 1e18 minutes multiplies to 6e19 seconds, past the limit; TimeSpan.FromSeconds
        // would throw there, so the gap is returned instead.
        if (Math.Abs(seconds) >= TimeSpan.MaxValue.TotalSeconds)
        {
            return Gap;
        }

        // The magnitude is formatted and the sign added back, so -90 seconds shows as a minus
        // before the clock for 90 seconds.
        var elapsed = OccurrenceEpisodePresentation.Clock(TimeSpan.FromSeconds(Math.Abs(seconds)));

        return seconds < 0
            ? $"-{elapsed}"
            : elapsed;
    }
}
