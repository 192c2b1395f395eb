using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Models.Charting;

/// <summary>
/// One series' statement about the window a chart is painting: the readings currently inside it, and the bullets
/// that say so — read the cartridge report's per-variable PROCESS DATA block.
///
/// <para>
/// It is <i>three</i> numbers and not five: the span is exactly what the axis is set between, and the newest
/// sample is always the right edge — both standing states that say nothing on their own.
/// </para>
/// </summary>
public sealed record ChartWindowStatistic
{
    /// <summary>The series' own caption, already localised by its producer — qualified variable names included.</summary>
    public required string Label { get; init; }

    /// <summary>Its line colour (<c>#RRGGBB</c>), so the chip marks which trace the numbers belong to.</summary>
    public string? ColorHex { get; init; }

    /// <summary>Buckets present at all in the window, finite or not. Zero means the series never reached it.</summary>
    public int Samples { get; init; }

    /// <summary>Buckets carrying a finite value — the only ones a bound can be read from.</summary>
    public int Readings { get; init; }

    /// <summary>Bound values; <c>NaN</c> when <see cref="Readings"/> is zero. <see cref="HasReading"/> is the check.</summary>
    public double Minimum { get; init; } = double.NaN;

    public double Average { get; init; } = double.NaN;

    public double Maximum { get; init; } = double.NaN;

    /// <summary>Whether a finite reading backs the three bounds. Separate so a series genuinely at zero reads as zero, not silence.</summary>
    public bool HasReading => Readings > 0;

    /// <summary>
    /// The chip text standing in for the bounds when there is no reading to print: a series that never reached
    /// the window says so, and one that reached it only with gaps says that instead. <see langword="null"/> when
    /// there is a reading.
    /// </summary>
    public string Silence(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // The null is suppressed for the compiler; callers check HasReading before relying on a
        // non-null result.
        return HasReading
            ? null!
            : Samples == 0
                ? text["Window_NeverSampled"].Value
                : text["Window_AllGaps"].Value;
    }
}
