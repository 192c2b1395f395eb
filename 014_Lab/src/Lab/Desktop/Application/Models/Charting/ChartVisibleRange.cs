namespace Lab.Desktop.Application.Models.Charting;

/// <summary>
/// The closed window on the X axis a statement is made about — the span the operator is actually looking at —
/// in the axis' own units. Wall-clock offsets seconds for a trend, the record's sample index for an event plot.
///
/// <para>
/// Held as plain bounds rather than a pair of <see cref="DateTimeOffset"/>s so that one value type serves both
/// charts, and the comparison against a series' sorted X does not have to know which epoch it is holding.
/// </para>
/// </summary>
public sealed record ChartVisibleRange
{
    /// <summary>No bound at all — <b>everything</b> recorded. The statement a chart with no window to read makes.</summary>
    public static ChartVisibleRange Everything { get; } = new()
    {
        Min = double.NegativeInfinity,
        Max = double.PositiveInfinity,
    };

    /// <summary>
    /// Lower edge of the closed window, in the axis' own units; negative infinity leaves it open
    /// below, as in Everything.
    /// </summary>
    public required double Min { get; init; }

    /// <summary>
    /// Upper edge, inclusive; positive infinity leaves it open above. Nothing checks that Min is at
    /// most Max, and an inverted pair frames an empty span.
    /// </summary>
    public required double Max { get; init; }

    /// <summary>
    /// The window a freshly drawn chart covers when nothing is steering it — the X axis' own limits where it has
    /// them, otherwise the union of its visible series' own spans.
    ///
    /// <para>
    /// <see cref="Everything"/> where no visible series yields a finite span.
    /// </para>
    /// </summary>
    public static ChartVisibleRange Covering(ChartSpec drawn)
    {
        ArgumentNullException.ThrowIfNull(drawn);

        // Explicit limits win outright over the series' data, even where only one side is finite;
        // the other side is opened to infinity rather than fitted.
        if (drawn.XAxis.Limits is { } limits)
        {
            return new ChartVisibleRange
            {
                Min = double.IsFinite(limits.Min) ? limits.Min : double.NegativeInfinity,
                Max = double.IsFinite(limits.Max) ? limits.Max : double.PositiveInfinity,
            };
        }

        var oldest = double.PositiveInfinity;
        var newest = double.NegativeInfinity;

        foreach (var series in drawn.Series)
        {
            if (!series.Visible || series.Xs.Count == 0)
            {
                continue;
            }

            // Sorted by the producers; the ends are each tested on their own so a NaN or infinity at either
            // end cannot decide the span.
            var first = series.Xs[0];
            var last = series.Xs[^1];

            if (double.IsFinite(first))
            {
                oldest = Math.Min(oldest, first);
            }

            if (double.IsFinite(last))
            {
                newest = Math.Max(newest, last);
            }
        }

        // Both accumulators start inverted, so this test is false exactly when no visible series
        // gave a finite end, and the window falls back to Everything.
        return oldest <= newest
            ? new ChartVisibleRange { Min = oldest, Max = newest }
            : Everything;
    }

    /// <summary>
    /// The contiguous <c>[Start, End)</c> span of <paramref name="series"/>' sorted X values that falls inside
    /// this window — inclusive at both ends, the way the axis draws them.
    ///
    /// <para>
    /// Clamped to the shorter of the series' X and Y lists, so a series still mid-reload is read only as far as
    /// it actually holds.
    /// </para>
    ///
    /// <para>
    /// Each search probes only for the insertion point for its own bound; the two are independent and the
    /// O(log n) pair keeps the lookup flat as the record grows.
    /// </para>
    /// </summary>
    public (int Start, int End) Frame(ChartSeriesSpec series)
    {
        ArgumentNullException.ThrowIfNull(series);

        // The Y list is indexed with the same positions later, so both searches are bounded by the
        // shorter list and never read past it.
        var count = Math.Min(series.Xs.Count, series.Ys.Count);

        // First sample at-or-after Min, and first strictly after Max: the closed window, half-open.
        var start = FirstAtOrAfter(series.Xs, count, Min);
        var end = FirstAfter(series.Xs, count, Max);

        // An inverted window (Min above Max) can put end before start; clamping yields an empty
        // span instead of a negative length.
        return (start, Math.Max(start, end));
    }

    /// <summary>
    /// The first index whose X is <i>at or after</i> <paramref name="bound"/>. Where several samples draw at the
    /// one instant this lands on the first of them, so a request for that instant is answered within the statement
    /// it was asked about rather than dropped a tick short of it.
    /// </summary>
    private static int FirstAtOrAfter(IReadOnlyList<double> xs, int count, double bound)
    {
        var lo = 0;
        var hi = count;

        while (lo < hi)
        {
            // Unsigned addition keeps the midpoint correct even where lo + hi would overflow int;
            // both are non-negative, so the cast back is exact.
            var mid = (int)(((uint)lo + (uint)hi) >> 1);

            // A NaN X compares false here, so a NaN sample moves the search towards the left
            // rather than being skipped.
            if (xs[mid] < bound)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid;
            }
        }

        return lo;
    }

    /// <summary>The first index whose X is <i>strictly after</i> <paramref name="bound"/>; every sample at the bound itself stays inside.</summary>
    private static int FirstAfter(IReadOnlyList<double> xs, int count, double bound)
    {
        var lo = 0;
        var hi = count;

        while (lo < hi)
        {
            var mid = (int)(((uint)lo + (uint)hi) >> 1);

            // Using <= instead of < is the only difference from FirstAtOrAfter and keeps every
            // sample equal to Max inside. For Xs 1,2,2,3 and bound 2 this returns 3.
            if (xs[mid] <= bound)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid;
            }
        }

        return lo;
    }
}
