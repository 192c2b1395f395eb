namespace Lab.Desktop.Application.Models.Charting;

/// <summary>
/// Windows a collected chart for the work the platform can actually do: per-frame reduction of the visible
/// window down to a scalable sample budget, and marker display below a point-count budget. It never
/// WRITES a <see cref="ChartSpec"/> — mutating the drawn geometry would let a zoomed view overwrite the full
/// collection that zooming back out depends on, and would lose precision each time.
///
/// Reduction follows the configured <see cref="ChartDrawing.Sampling"/> mode. A series that already fits the
/// window's budget is passed through unchanged. Only series over budget are replaced, and the new spec
/// becomes the draw input — while the drawn geometry, the layout and the session keep the full
/// <see cref="ChartSeriesSpec"/> collection.
/// </summary>
public static class ChartReducer
{
    private const int NavigatorDivisor = 4;
    private const int NavigatorSamplesPerPlot = 256;
    private const int MinimumSamples = 2;

    /// <summary>
    /// Windows <paramref name="drawn"/> for the displayed range. A null <paramref name="visible"/> covers the
    /// whole collection (first draw and the "fit whole range" action).
    /// </summary>
    /// <param name="drawn">The full collection spec.</param>
    /// <param name="visible">The displayed range, or null for the whole collection.</param>
    /// <param name="drawing">The sampling and marker settings.</param>
    /// <returns>The spec to bind to the renderer with its reduction diagnostics.</returns>
    public static ChartReduction Reduce(ChartSpec drawn, ChartVisibleRange? visible, ChartDrawing drawing)
    {
        ArgumentNullException.ThrowIfNull(drawn);
        ArgumentNullException.ThrowIfNull(drawing);
        // Without a range, the whole collection is framed, so a first draw and "fit whole range"
        // count every point.
        ChartVisibleRange range = visible ?? ChartVisibleRange.Covering(drawn);
        int plotting = 0;
        int points = 0;
        foreach (ChartSeriesSpec series in drawn.Series)
        {
            if (!series.Visible)
            {
                continue;
            }
            plotting++;
            (int lo, int hi) = range.Frame(series);
            points += hi - lo;
        }
        // The budget applies to the sum across visible series, not per series: two series of 6,000
        // visible points exceed a threshold of 10,000 together.
        bool overBudget = plotting > 0 && points > drawing.SamplingThreshold;
        // Markers only appear when nothing is sampled and the total fits a positive marker
        // threshold; a zero threshold disables them.
        bool showMarkers = !overBudget &&
            drawing.MarkerThreshold > 0 &&
            points <= drawing.MarkerThreshold;
        // The budget scaling: tighter per plot as plots appear, so the drawn vertex count stays bounded.
        int perSeries = Math.Max(
            MinimumSamples,
            drawing.SamplingThreshold / Math.Max(plotting, 1));
        // The navigator budget is a quarter of the per-series budget, never below 2: a per-series
        // budget of 5,000 gives 1,250 navigator samples.
        int navigatorSamples = Math.Max(
            MinimumSamples,
            perSeries / NavigatorDivisor);
        // Half the navigator budget goes to each out-of-view side, e.g. 625 per side for a
        // navigator budget of 1,250.
        int sharedHalo = navigatorSamples / 2;
        // The partition is built with at least NavigatorSamplesPerPlot samples so the same
        // partition can feed both the navigator background and the out-of-view halos.
        ChartFixedPartition? fixedPartition = ChartFixedPartition.Of(drawn, Math.Max(NavigatorSamplesPerPlot, sharedHalo));
        ChartFixedPartition? visiblePartition = fixedPartition?.FittedTo(sharedHalo);
        IReadOnlyList<ChartNavigatorLine> navigatorTrace = CompileBackground(drawn, fixedPartition);
        List<ChartSeriesSpec> reduced = new(drawn.Series.Count);
        foreach (ChartSeriesSpec series in drawn.Series)
        {
            // Hidden series are kept as-is so the reduced list stays index-aligned with the drawn
            // series.
            reduced.Add(series.Visible
                ? WindowSeries(series, range, overBudget ? perSeries : 0, navigatorSamples, visiblePartition, drawing, showMarkers)
                : series);
        }
        return new ChartReduction
        {
            Spec = drawn with { Series = reduced, Animate = drawing.Animate, NavigatorTrace = navigatorTrace },
            Range = range,
            VisiblePoints = points,
            Threshold = drawing.SamplingThreshold,
            Sampled = overBudget,
            Mode = drawing.Sampling,
            Markers = showMarkers
        };
    }

    /// <summary>The compact, read-only focus context from the exact same partition used by navigator reduction.</summary>
    /// <returns>Per visible series background geometry, or empty when it cannot be shared.</returns>
    private static IReadOnlyList<ChartNavigatorLine> CompileBackground(ChartSpec spec, ChartFixedPartition? partition)
    {
        // Background lines exist only in navigator zoom mode and when a partition could be built.
        if (spec.Zoom != ChartZoomMode.Navigator || partition is null)
        {
            return [];
        }
        ChartFixedPartition background = partition.FittedTo(NavigatorSamplesPerPlot);
        List<ChartNavigatorLine> lines = new(spec.Series.Count);
        foreach (ChartSeriesSpec series in spec.Series)
        {
            if (!series.Visible)
            {
                continue;
            }
            List<double> xs = new(NavigatorSamplesPerPlot * 2);
            List<double> ys = new(xs.Capacity);
            // Min of both counts guards against series whose X and Y lists differ in length.
            background.Cut(series, 0, Math.Min(series.Xs.Count, series.Ys.Count), xs, ys);
            // Series that produce no background samples are skipped, so the result can hold fewer
            // lines than visible series.
            if (xs.Count == 0)
            {
                continue;
            }
            lines.Add(new ChartNavigatorLine
            {
                Series = series.Identity,
                ColorHex = series.ColorHex,
                Xs = xs,
                Ys = ys
            });
        }
        return lines;
    }

    /// <summary>The reduced series: equal-time central cuts across a canonical global frame.</summary>
    private static ChartSeriesSpec WindowSeries(
        ChartSeriesSpec series,
        ChartVisibleRange range,
        int budget,
        int navigatorBudget,
        ChartFixedPartition? outside,
        ChartDrawing drawing,
        bool showMarkers)
    {
        int count = Math.Min(series.Xs.Count, series.Ys.Count);
        (int lo, int hi) = range.Frame(series);
        // The series is passed through only when nothing is sampled, out-of-view drawing is on and
        // each out-of-view side already fits its halo budget.
        bool full = budget <= 0 && drawing.DrawOutOfView && lo <= navigatorBudget && count - hi <= navigatorBudget;
        // Mismatched X/Y lengths disqualify pass-through so the copy below is truncated to
        // matching lengths.
        if (full && count == series.Xs.Count && count == series.Ys.Count)
        {
            // The original instance is returned when marker state already matches, avoiding a
            // copy.
            return showMarkers == series.ShowMarkers ? series : series with { ShowMarkers = showMarkers };
        }
        // Capacity budget plus both halos plus a small slack, capped at the point count so small
        // series don't over-allocate.
        List<double> xs = new(Math.Min(count, budget + (2 * navigatorBudget) + 8));
        List<double> ys = new(xs.Capacity);
        if (drawing.DrawOutOfView)
        {
            // Before, visible and after regions are appended in that order, so the output stays in
            // index order.
            CutRegion(series, 0, lo, outside, navigatorBudget, xs, ys);
        }
        CutRegion(series, lo, hi, budget, drawing.Sampling, xs, ys);
        if (drawing.DrawOutOfView)
        {
            CutRegion(series, hi, count, outside, navigatorBudget, xs, ys);
        }
        return series with { Xs = xs, Ys = ys, ShowMarkers = showMarkers };
    }

    /// <summary>
    /// Copies one continuous out-of-view region. A region longer than the budget is cut through the fixed
    /// partition; without a partition, or when the region fits, it is copied as is.
    /// </summary>
    private static void CutRegion(
        ChartSeriesSpec series,
        int start,
        int end,
        ChartFixedPartition? partition,
        int budget,
        List<double> xs,
        List<double> ys)
    {
        int length = end - start;
        if (length <= 0)
        {
            return;
        }
        // Without a partition there is no shared cut, so an over-budget out-of-view region is
        // copied whole.
        if (partition is null || length <= budget)
        {
            CutBetween(series, start, end, xs, ys);
            return;
        }
        partition.Cut(series, start, end, xs, ys);
    }

    /// <summary>Copies visible samples, sampling through finite runs and copying recorded non-finite gaps once.</summary>
    /// <remarks>
    /// A visible region that exceeds its budget uses the configured visible decimator, not the navigator cache.
    /// </remarks>
    private static void CutRegion(
        ChartSeriesSpec series,
        int start,
        int end,
        int budget,
        ChartSamplingMode sampling,
        List<double> xs,
        List<double> ys)
    {
        int length = end - start;
        if (length <= 0)
        {
            return;
        }
        // A budget of zero means the window is under the overall threshold, so visible samples are
        // copied unreduced.
        if (budget <= 0 || length <= budget)
        {
            CutBetween(series, start, end, xs, ys);
            return;
        }
        int finite = 0;
        for (int i = start; i < end; i++)
        {
            if (IsFinitePoint(series, i))
            {
                finite++;
            }
        }
        // With no finite points there is nothing to sample, so gaps are copied as recorded.
        if (finite == 0)
        {
            CutBetween(series, start, end, xs, ys);
            return;
        }
        int runStart = start;
        // The loop runs one past end so the final finite run is flushed.
        for (int i = start; i <= end; i++)
        {
            if (i < end && IsFinitePoint(series, i))
            {
                continue;
            }
            if (i > runStart)
            {
                // The budget is split by each run's share of finite points, at least 2 per run;
                // long arithmetic stops budget*length overflowing int. With a budget of 1,000 and
                // 10,000 finite points, a 2,500-point run gets 250.
                int share = Math.Max(2, (int)((long)budget * (i - runStart) / finite));
                DecimateRun(series, runStart, i, share, sampling, xs, ys);
            }
            if (i < end)
            {
                // Non-finite points are kept once each so gaps in the line still break the drawn
                // curve.
                AddPoint(series, i, xs, ys);
            }
            runStart = i + 1;
        }
    }

    /// <summary>Deterministically reduces one continuous finite range with the configured sampling mode.</summary>
    private static void DecimateRun(
        ChartSeriesSpec series,
        int start,
        int end,
        int budget,
        ChartSamplingMode mode,
        List<double> xs,
        List<double> ys)
    {
        int length = end - start;
        if (length <= budget)
        {
            CutBetween(series, start, end, xs, ys);
            return;
        }
        switch (mode)
        {
            case ChartSamplingMode.PreserveShape:
                DecimateLargestTriangle(series, start, end, budget, xs, ys);
                break;
            case ChartSamplingMode.Average:
                DecimateAverage(series, start, end, budget, xs, ys);
                break;
            default:
                DecimateMinMax(series, start, end, budget, xs, ys);
                break;
        }
    }

    /// <summary>
    /// Per-bucket minimum AND maximum, emitted in index order: the deviations that compression exists to hide
    /// survive. Every sample is an actual recording.
    /// </summary>
    private static void DecimateMinMax(
        ChartSeriesSpec series,
        int start,
        int end,
        int budget,
        List<double> xs,
        List<double> ys)
    {
        int length = end - start;
        // Each bucket contributes up to two points, so a budget of 100 yields 50 buckets plus the
        // endpoints.
        int buckets = Math.Max(1, budget / 2);
        AddPoint(series, start, xs, ys);
        int previous = start;
        for (int bucket = 0; bucket < buckets; bucket++)
        {
            // Integer boundaries spread the remainder across buckets; long math prevents overflow
            // on large runs.
            int from = start + (int)((long)bucket * length / buckets);
            int to = start + (int)((long)(bucket + 1) * length / buckets);
            if (to <= from)
            {
                continue;
            }
            int min = from;
            int max = from;
            for (int i = from + 1; i < to; i++)
            {
                if (series.Ys[i] < series.Ys[min])
                {
                    min = i;
                }
                if (series.Ys[i] > series.Ys[max])
                {
                    max = i;
                }
            }
            // Min and max are emitted in index order so the line never runs backwards in X.
            int first = Math.Min(min, max);
            int second = Math.Max(min, max);
            // previous prevents duplicating the start point or a point already emitted by an
            // adjacent bucket.
            if (first > previous)
            {
                AddPoint(series, first, xs, ys);
                previous = first;
            }
            if (second > previous)
            {
                AddPoint(series, second, xs, ys);
                previous = second;
            }
        }
        // The last sample is always kept so the run ends where the data ends.
        if (end - 1 > previous)
        {
            AddPoint(series, end - 1, xs, ys);
        }
    }

    /// <summary>
    /// Largest-Triangle-Three-Buckets: keeps, per bucket, the actual input sample forming the largest triangle
    /// with the next bucket's mean and the previous selected sample, while the endpoints stay.
    /// </summary>
    private static void DecimateLargestTriangle(
        ChartSeriesSpec series,
        int start,
        int end,
        int budget,
        List<double> xs,
        List<double> ys)
    {
        // With fewer than three samples no inner bucket exists, so only the endpoints are kept.
        if (budget < 3)
        {
            AddPoint(series, start, xs, ys);
            AddPoint(series, end - 1, xs, ys);
            return;
        }
        int length = end - start;
        int innerBudget = budget - 2;
        // Overall input span divided by committed bucket count, excluding the leading and trailing endpoints.
        double bucketWidth = (double)(length - 2) / innerBudget;
        AddPoint(series, start, xs, ys);
        int anchor = start;
        for (int bucket = 0; bucket < innerBudget; bucket++)
        {
            // Indices are clamped to end-1 because truncating bucketWidth multiples can reach past
            // the last inner sample.
            int from = Math.Min((start + 1) + (int)((bucket + 1) * bucketWidth), end - 1);
            int to = Math.Min((start + 1) + (int)((bucket + 2) * bucketWidth), end - 1);
            // An empty next bucket is widened to one sample so the average never divides by zero.
            if (to <= from)
            {
                to = Math.Min(from + 1, end - 1);
            }
            // The next bucket (or the trailing endpoint for the last bucket) is the average range.
            double averageX = 0;
            double averageY = 0;
            int averageLength = Math.Max(1, to - from);
            for (int i = from; i < from + averageLength && i < end; i++)
            {
                averageX += series.Xs[i];
                averageY += series.Ys[i];
            }
            averageX /= averageLength;
            averageY /= averageLength;
            int walkFrom = Math.Min((start + 1) + (int)(bucket * bucketWidth), end - 1);
            int walkTo = Math.Min((start + 1) + (int)((bucket + 1) * bucketWidth), end - 1);
            int best = walkFrom;
            double bestArea = -1;
            for (int i = walkFrom; i < walkTo; i++)
            {
                // The selected anchor supplies A; B is the candidate; the bucket average supplies C.
                double area = Math.Abs(((series.Xs[anchor] - averageX) * (series.Ys[i] - series.Ys[anchor])) -
                    ((series.Xs[anchor] - series.Xs[i]) * (averageY - series.Ys[anchor])));
                if (area > bestArea)
                {
                    bestArea = area;
                    best = i;
                }
            }
            // Only forward picks are accepted, keeping output indices strictly increasing.
            if (best > anchor)
            {
                AddPoint(series, best, xs, ys);
                anchor = best;
            }
        }
        if (end - 1 > anchor)
        {
            AddPoint(series, end - 1, xs, ys);
        }
    }

    /// <summary>
    /// Emits bucket means, which are synthetic points rather than recordings, and neither endpoint
    /// is guaranteed to be preserved. With a budget of 4 over 10 points, the buckets span 2, 3, 2
    /// and 3 points.
    /// </summary>
    private static void DecimateAverage(
        ChartSeriesSpec series,
        int start,
        int end,
        int budget,
        List<double> xs,
        List<double> ys)
    {
        int length = end - start;
        for (int bucket = 0; bucket < budget; bucket++)
        {
            int from = start + (int)((long)bucket * length / budget);
            int to = start + (int)((long)(bucket + 1) * length / budget);
            if (to <= from)
            {
                continue;
            }
            double x = 0;
            double y = 0;
            for (int i = from; i < to; i++)
            {
                x += series.Xs[i];
                y += series.Ys[i];
            }
            int n = to - from;
            xs.Add(x / n);
            ys.Add(y / n);
        }
    }

    private static bool IsFinitePoint(ChartSeriesSpec s, int i)
    {
        return double.IsFinite(s.Xs[i]) && double.IsFinite(s.Ys[i]);
    }

    private static void AddPoint(ChartSeriesSpec s, int i, List<double> xs, List<double> ys)
    {
        xs.Add(s.Xs[i]);
        ys.Add(s.Ys[i]);
    }

    private static void CutBetween(ChartSeriesSpec s, int start, int end, List<double> xs, List<double> ys)
    {
        for (int i = start; i < end; i++)
        {
            xs.Add(s.Xs[i]);
            ys.Add(s.Ys[i]);
        }
    }
}
