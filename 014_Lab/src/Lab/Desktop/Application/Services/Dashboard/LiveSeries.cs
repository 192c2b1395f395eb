namespace Lab.Desktop.Application.Services.Dashboard;

/// <summary>
/// The retained history of one logic address: a ring whose sole writer is the
/// fixed-rate collector, and which every reader reads through
/// <see cref="Snapshot"/> alone.
/// </summary>
public sealed class LiveSeries
{
    /// <summary>A gap is more than two cadences plus half a second (at least
    /// two seconds) without a sample, so a late tick is not a hole.</summary>
    private const double GapCadences = 2d;

    private readonly double cadenceSeconds;

    private readonly double gapSeconds;

    private readonly object gate = new();

    /// <summary>Sample times in epoch seconds, guarded by <see cref="gate"/>.</summary>
    private double[] times;

    private double[] values;

    private int start;

    private int count;

    /// <summary>
    /// Advances on every append and every re-budget, so an empty snapshot is
    /// not mistaken for a series that never ran.
    /// </summary>
    private long revision;

    internal LiveSeries(int capacity, int cadenceMs)
    {
        // Cadence is clamped before use, so a zero or negative cadence gives 100 ms and the gap
        // threshold stays finite; e.g. 100 ms gives max(0.2 + 0.5, 2) = 2 s, 5000 ms gives 10.5 s.
        cadenceSeconds = LiveSeriesBudget.Cadence(cadenceMs) / 1000d;
        gapSeconds = Math.Max(cadenceSeconds * GapCadences + 0.5, 2d);
        // A zero or negative capacity yields empty arrays; Append then returns early and
        // PhysicalIndex is never reached, which would otherwise divide by zero.
        times = capacity > 0 ? new double[capacity] : Array.Empty<double>();
        values = capacity > 0 ? new double[capacity] : Array.Empty<double>();
    }

    /// <summary>
    /// The samples this series can retain — the most it can return to a
    /// presenter's first draw.
    /// </summary>
    public int Capacity
    {
        get
        {
            lock (gate)
            {
                return times.Length;
            }
        }
    }

    /// <summary>Samples currently retained.</summary>
    public int Count
    {
        get
        {
            lock (gate)
            {
                return count;
            }
        }
    }

    /// <summary>
    /// Advances whenever this series appends or re-budgets, so an empty
    /// snapshot means <i>no new data</i> rather than <i>nothing yet</i>.
    /// </summary>
    public long Revision
    {
        get
        {
            lock (gate)
            {
                return revision;
            }
        }
    }

    /// <summary>
    /// Owned copies, oldest first. <paramref name="sinceEpochSeconds"/> turns
    /// incremental polling into one bounded copy per tick rather than a full
    /// window copy.
    /// </summary>
    public LiveSeriesSnapshot Snapshot(double? sinceEpochSeconds = null)
    {
        lock (gate)
        {
            var sk = 0;
            if (sinceEpochSeconds is { } since)
            {
                // Linear scan from the oldest sample; times are nondecreasing in logical order, so
                // the first sample at or after since ends the skip.
                while (sk < count && times[PhysicalIndex(sk)] < since)
                {
                    sk++;
                }
            }

            var n = count - sk;
            // Both an empty ring and a since past the newest sample return the shared empty
            // snapshot, which is why Revision is needed to tell them apart.
            if (n <= 0)
            {
                return LiveSeriesSnapshot.Empty;
            }

            var xs = new double[n];
            var ys = new double[n];
            for (var i = 0; i < n; i++)
            {
                var j = PhysicalIndex(sk + i);
                xs[i] = times[j];
                ys[i] = values[j];
            }

            return new LiveSeriesSnapshot(xs, ys);
        }
    }

    /// <summary>
    /// Appends one grid-filling sample: the value read, or <see cref="double.NaN"/>
    /// for a failed, missing or non-finite read. A silent spell longer than
    /// <see cref="GapCadences"/> cadences since the last sample is first
    /// marked as a gap. Called by the collector only.
    /// </summary>
    internal void Append(DateTimeOffset when, double? value)
    {
        var x = when.ToUnixTimeMilliseconds() / 1000d;
        // Null, NaN and infinities all collapse to one NaN marker, so a chart sees a single kind
        // of hole.
        var nan = value is not { } v || !double.IsFinite(v);
        lock (gate)
        {
            // A zero-capacity series, granted nothing, silently drops every sample.
            if (times.Length == 0)
            {
                return;
            }

            if (count > 0)
            {
                var lastIndex = PhysicalIndex(count - 1);
                var lastIsGap = double.IsNaN(values[lastIndex]);
                if (nan && lastIsGap)
                {
                    // A steady-state failure or an already-recorded outage:
                    // one NaN run per outage, not an entry per failed cycle.
                    return;
                }

                // Only a real value followed by a long silence gets a synthetic gap; after a NaN
                // the chart is already broken.
                if (!lastIsGap && x - times[lastIndex] > gapSeconds)
                {
                    // The gap moment stamps the cadence after the last sample,
                    // so a chart breaks once rather than twice.
                    Write(times[lastIndex] + cadenceSeconds, double.NaN);
                }
            }

            // The null-forgiving access is reached only when nan is false, which means value held
            // a finite number.
            Write(x, nan ? double.NaN : value!.Value);
        }
    }

    /// <summary>
    /// Re-budgets this series to one freshly granted sample count: keeps the
    /// newest samples across the resize (a trend survives it), drops the
    /// oldest past a tightening, and advances <see cref="Revision"/> so a
    /// presenter reset past the old count does not read as "no data".
    /// </summary>
    internal void Resize(int sx)
    {
        lock (gate)
        {
            // An unchanged size keeps start, count and revision as they are, so a repeated grant
            // does not look like new data.
            if (sx == times.Length)
            {
                return;
            }

            // Example: 500 retained, resized to 200, keeps logical positions 300 to 499, the
            // newest 200, oldest first.
            var keep = Math.Min(count, sx);
            var xs = sx > 0 ? new double[sx] : Array.Empty<double>();
            var ys = sx > 0 ? new double[sx] : Array.Empty<double>();
            for (var i = 0; i < keep; i++)
            {
                var src = PhysicalIndex(count - keep + i);
                xs[i] = times[src];
                ys[i] = values[src];
            }

            times = xs;
            values = ys;
            start = 0;
            count = keep;
            // Revision advances even when resizing to zero, so a presenter polling by revision
            // resets.
            revision++;
        }
    }

    /// <summary>Physical index of logical position <paramref name="k"/>.</summary>
    private int PhysicalIndex(int k)
    {
        // Callers must ensure times is not empty; every caller runs only after a length or count
        // check.
        return (start + k) % times.Length;
    }

    /// <summary>
    /// Writes one sample and overwrites the oldest once full.
    /// </summary>
    private void Write(double timeEpochSeconds, double value)
    {
        // When full this physical slot is the oldest sample, which start then steps past before it
        // is overwritten.
        var physical = PhysicalIndex(count);
        if (count == times.Length)
        {
            start = (start + 1) % times.Length;
        }
        else
        {
            count++;
        }

        times[physical] = timeEpochSeconds;
        values[physical] = value;
        revision++;
    }
}
