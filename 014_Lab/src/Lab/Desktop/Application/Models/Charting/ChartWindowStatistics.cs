using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Models.Charting;

/// <summary>
/// What a chart has to say about the window it is currently showing — the cartridge report's PROCESS DATA block,
/// recast from "across the span" into "across the <i>span you are looking at</i>".
///
/// <para>
/// Computed <i>from the frame the chart set is already built for</i> and no other: a second read of the measurements
/// would be a second window to resynchronise. Feeding the chart and its statements from one value is what makes
/// the drawn trace and its Min/Max/Avg statements about the same instant.
/// </para>
///
/// <para>
/// There is no <i>latest</i> bullet, and the absence is the design: a window is contiguous, so its right edge is
/// the series' own newest sample, which the line already shows. Printing it would restate the line's tip next to
/// the line.
/// </para>
/// </summary>
public sealed record ChartWindowStatistics
{
    /// <summary>Nothing measured yet — no statement, withheld entirely by the composer.</summary>
    public static ChartWindowStatistics Empty { get; } = new() { Series = [], ReachesNewest = true };

    /// <summary>One entry per visible series, in the chart's own legend order.</summary>
    public required IReadOnlyList<ChartWindowStatistic> Series { get; init; }

    /// <summary>
    /// Whether the span covers the newest sample — the PDF's "Through current time.", which belongs above the live
    /// tail and nowhere else. False says the operator is reading the past, which is the report's "Before current
    /// time." switched on, and a chip has more room than a footer line to make the same distinction at full width.
    /// </summary>
    public required bool ReachesNewest { get; init; }

    /// <summary>The single chip that says which of the two it is — <e>Up to newest</e> or <e>Past newest</e>.</summary>
    public string Edge(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Two keys rather than one formatted around a placeholder.
        return text[ReachesNewest ? "Window_UpToNewest" : "Window_PastNewest"];
    }

    /// <summary>
    /// Folds exactly the samples <see cref="ChartVisibleRange.Frame"/> selects — the same half-open span the axis
    /// is drawn between — into Min/Average/Max: a bullet that disagreed with the drawn axis by one bucket at either
    /// end would be a statement about a window nobody is looking at.
    ///
    /// <para>
    /// NaN buckets are skipped for every bound including Minimum/Maximum: a gap must not poison a bound into NaN.
    /// </para>
    /// </summary>
    public static ChartWindowStatistics Of(ChartSpec drawn, ChartVisibleRange visible)
    {
        ArgumentNullException.ThrowIfNull(drawn);
        ArgumentNullException.ThrowIfNull(visible);

        // Sized for every series, since hidden ones are skipped and at most Series.Count entries
        // are added.
        var statistics = new List<ChartWindowStatistic>(drawn.Series.Count);
        var newest = double.NegativeInfinity;

        foreach (var series in drawn.Series)
        {
            if (!series.Visible)
            {
                continue;
            }

            // The same frame the axis bounds produce, so the numbers describe exactly the drawn
            // samples.
            var (start, end) = visible.Frame(series);
            var readings = 0;
            var min = double.PositiveInfinity;
            var max = double.NegativeInfinity;
            var sum = 0d;

            for (var i = start; i < end; i++)
            {
                var y = series.Ys[i];

                // Gaps are skipped: a non-finite X still sits inside the window's span and counts towards
                // Samples, but contributes no reading, and the axis draws it nowhere.
                //
                // NaN Y is a gap too, and on purpose: the bullets are statements about the measurements, and a
                // missing value must not enter MIN, MAX or AVG.
                if (!double.IsFinite(series.Xs[i]) || !double.IsFinite(y))
                {
                    continue;
                }

                readings++;

                min = Math.Min(min, y);
                max = Math.Max(max, y);
                sum += y;
            }

            statistics.Add(new ChartWindowStatistic
            {
                Label = series.Label,
                ColorHex = series.ColorHex,
                Samples = end - start,
                Readings = readings,
                Minimum = readings > 0 ? min : double.NaN,
                Average = readings > 0 ? sum / readings : double.NaN,
                Maximum = readings > 0 ? max : double.NaN,
            });

            // Hidden series are skipped above, so only visible series decide whether the window
            // reaches the newest sample.
            newest = Math.Max(newest, NewestFinite(series));
        }

        // With no finite sample there is no newest instant to fall short of, so the window counts as reaching it.
        return new ChartWindowStatistics
        {
            Series = statistics,
            ReachesNewest = !double.IsFinite(newest) || newest <= visible.Max,
        };
    }

    private static double NewestFinite(ChartSeriesSpec series)
    {
        // Sorted by the producers; tested at the end rather than assumed, for the reason ChartVisibleRange.Covering
        // gives — a non-finite tail on a sorted list must not decide this statement on its own.
        for (var i = Math.Min(series.Xs.Count, series.Ys.Count) - 1; i >= 0; i--)
        {
            if (double.IsFinite(series.Xs[i]))
            {
                return series.Xs[i];
            }
        }

        // Negative infinity leaves the running maximum unchanged for a series with no finite X.
        return double.NegativeInfinity;
    }
}
