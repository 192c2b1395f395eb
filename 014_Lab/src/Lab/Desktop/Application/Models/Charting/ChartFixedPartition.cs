namespace Lab.Desktop.Application.Models.Charting;

/// <summary>
/// A fixed partition of the x-axis into whole slices of equal width, laid over
/// the whole acquired range of the visible series rather than the windowed one.
/// </summary>
public sealed record ChartFixedPartition
{
    /// <summary>One millisecond, in seconds.</summary>
    private const double MillisecondInSeconds = 0.001;

    /// <summary>One millisecond, in days: the unit of the absolute time axis.</summary>
    private const double MillisecondInDays = 1.1574074074074074e-08;

    /// <summary>The largest power-of-two exponent a width is raised by.</summary>
    private const int MaximumExponent = 64;

    /// <summary>The left boundary of the partition: the smallest first finite x-value of the visible series, rounded down to a whole width.</summary>
    public required double Anchor { get; init; }

    /// <summary>The length from <see cref="Anchor"/> to the largest last finite x-value.</summary>
    public required double Span { get; init; }

    /// <summary>One slice's width, and so the boundaries' spacing too.</summary>
    public required double Width { get; init; }

    /// <summary>How many whole slices the partition holds, from its left boundary to its right one.</summary>
    public int Count
    {
        get
        {
            // A span of exactly three widths still holds four slices, because the right boundary
            // starts a slice of its own; hence the added one.
            return (int)Math.Floor(Span / Width) + 1;
        }
    }

    /// <summary>
    /// The partition for a drawn spec: the axis unit, doubled as often as
    /// needed for the acquired range of the visible series to fit in no more
    /// than <paramref name="slices"/> slices.
    /// </summary>
    /// <param name="drawn">The spec whose visible series are partitioned.</param>
    /// <param name="slices">The slice budget; anything below one counts as one.</param>
    /// <returns>Null when the visible series span no finite, positive range.</returns>
    public static ChartFixedPartition? Of(ChartSpec drawn, int slices)
    {
        ArgumentNullException.ThrowIfNull(drawn);
        double first = double.PositiveInfinity;
        double last = double.NegativeInfinity;
        foreach (ChartSeriesSpec series in drawn.Series)
        {
            if (series.Visible)
            {
                // Only indices present in both lists count, so a longer x-list never extends the
                // range with samples that have no y.
                int count = Math.Min(series.Xs.Count, series.Ys.Count);
                for (int index = 0; index < count; index++)
                {
                    // Only the first finite x of each series is read, on the assumption that a
                    // series is in ascending x order.
                    if (double.IsFinite(series.Xs[index]))
                    {
                        first = Math.Min(first, series.Xs[index]);
                        break;
                    }
                }

                for (int index = count - 1; index >= 0; index--)
                {
                    if (double.IsFinite(series.Xs[index]))
                    {
                        last = Math.Max(last, series.Xs[index]);
                        break;
                    }
                }
            }
        }

        double range = last - first;
        // An empty, single-point or all-non-finite selection leaves an infinite or zero range, and
        // there is nothing to slice.
        if (!double.IsFinite(range) || range <= 0.0)
        {
            return null;
        }

        double unit = UnitOf(drawn.XAxis.Mode);
        int budget = Math.Max(1, slices);
        double width = unit;
        // For example, a range of 10 s at a unit of 0.001 s is 10 000 units; with a budget of 1000
        // the exponent is ceil(log2 10) = 4, a width of 0.016 s and 625 slices.
        if (range / unit > budget)
        {
            int exponent = (int)Math.Ceiling(Math.Log2(range / (unit * (double)budget)));
            // Clamping stops a width below the unit and keeps the scale within 2^64.
            width = Math.ScaleB(unit, Math.Clamp(exponent, 0, 64));
        }

        // Rounding the anchor down to a multiple of the width puts boundaries in the same places
        // for any series that shares the width.
        double anchor = Math.Floor(first / width) * width;
        return new ChartFixedPartition()
        {
            Anchor = anchor,
            Span = last - anchor,
            Width = width
        };
    }

    /// <summary>This partition with its width doubled as often as needed for its slices to fit in no more than <paramref name="slices"/>; itself when they already fit.</summary>
    /// <param name="slices">The slice budget; anything below one counts as one.</param>
    public ChartFixedPartition FittedTo(int slices)
    {
        int budget = Math.Max(1, slices);
        int count = Count;
        if (count <= budget)
        {
            return this;
        }

        // The exponent is clamped to at least one, because this line is only reached when the
        // count is over budget and the width must grow.
        int exponent = (int)Math.Ceiling(Math.Log2((double)count / (double)budget));
        return this with
        {
            Width = Math.ScaleB(Width, Math.Clamp(exponent, 1, 64))
        };
    }

    /// <summary>Which slice an x-value falls in, floored rather than truncated.</summary>
    public long SliceOf(double x)
    {
        // Floor rather than truncation keeps values just left of the anchor in slice -1 instead of
        // merging them into slice 0.
        return (long)Math.Floor((x - Anchor) / Width);
    }

    /// <summary>
    /// Appends to <paramref name="xs"/> and <paramref name="ys"/>, in index
    /// order, the lowest and highest sample of each run of samples that fall
    /// in one slice, over the indices <paramref name="from"/> up to but not
    /// including <paramref name="to"/>. A sample with a non-finite x or y ends
    /// the run and is appended as it is.
    /// </summary>
    public void Cut(ChartSeriesSpec series, int from, int to, List<double> xs, List<double> ys)
    {
        ArgumentNullException.ThrowIfNull(series);
        ArgumentNullException.ThrowIfNull(xs);
        ArgumentNullException.ThrowIfNull(ys);
        int low = -1;
        int high = -1;
        long slice = 0L;
        bool inSlice = false;
        for (int index = from; index < to; index++)
        {
            // A gap is appended as is so the line breaks there; the extremes gathered so far are
            // flushed first, so the order of the output is kept.
            if (!double.IsFinite(series.Xs[index]) || !double.IsFinite(series.Ys[index]))
            {
                AppendExtremes(series, ref low, ref high, xs, ys);
                inSlice = false;
                xs.Add(series.Xs[index]);
                ys.Add(series.Ys[index]);
            }
            else
            {
                long current = SliceOf(series.Xs[index]);
                if (!inSlice || current != slice)
                {
                    AppendExtremes(series, ref low, ref high, xs, ys);
                    slice = current;
                    inSlice = true;
                }

                // Ties keep the earlier index, so a flat slice gives one point rather than two.
                if (low < 0 || series.Ys[index] < series.Ys[low])
                {
                    low = index;
                }

                if (high < 0 || series.Ys[index] > series.Ys[high])
                {
                    high = index;
                }
            }
        }

        AppendExtremes(series, ref low, ref high, xs, ys);
    }

    private static void AppendExtremes(ChartSeriesSpec series, ref int low, ref int high, List<double> xs, List<double> ys)
    {
        if (low < 0)
        {
            return;
        }

        // The two extremes are written in index order so the drawn line does not run backwards in
        // x.
        int earlier = Math.Min(low, high);
        int later = Math.Max(low, high);
        xs.Add(series.Xs[earlier]);
        ys.Add(series.Ys[earlier]);
        // When one sample is both the lowest and the highest, it is written once.
        if (later != earlier)
        {
            xs.Add(series.Xs[later]);
            ys.Add(series.Ys[later]);
        }

        low = -1;
        high = -1;
    }

    /// <summary>
    /// The unit is the smallest width a slice can have on each axis: a millisecond in days or in
    /// seconds, or one sample.
    /// </summary>
    private static double UnitOf(ChartXAxisMode mode)
    {
        double unit;
        switch (mode)
        {
            case ChartXAxisMode.AbsoluteTime:
                unit = ChartFixedPartition.MillisecondInDays;
                break;
            case ChartXAxisMode.SampleCount:
                unit = 1.0;
                break;
            default:
                unit = 0.001;
                break;
        }

        return unit;
    }
}
