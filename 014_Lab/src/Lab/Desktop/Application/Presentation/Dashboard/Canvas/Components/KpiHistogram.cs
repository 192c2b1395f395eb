using Lab.Desktop.Application.Services.Dashboard;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// How the opc_kpi widget's distribution strip laid the live window out.
/// </summary>
public readonly record struct KpiHistogram(
    double Lowest,
    double Highest,
    IReadOnlyList<int> Counts,
    int Total)
{
    /// <summary>
    /// Fewest bins a histogram may have; below it "where the samples are" has nothing to say.
    /// </summary>
    public const int MinBins = 2;

    /// <summary>
    /// Most bins a histogram may have; beyond it each bin is too thin to read.
    /// </summary>
    /// <remarks>
    /// <see cref="Of"/> clamps to it no matter what a caller asks for.
    /// </remarks>
    public const int MaxBins = 40;

    /// <summary>The least samples a window needs before its spread is worth spreading out.</summary>
    public const int MinSamples = 2;

    /// <summary>Whether there is anything to draw — an empty buffer draws no bin at all.</summary>
    public bool Any => Total > 0;

    /// <summary>How many bins this histogram has.</summary>
    public int Bins => Counts.Count;

    /// <summary>The width of one bin, on the value axis.</summary>
    public double BinWidth => Counts.Count > 0 ? (Highest - Lowest) / Counts.Count : 0;

    /// <summary>The lowest value bin <paramref name="index"/> covers.</summary>
    public double LowerBound(int index) => Lowest + (BinWidth * index);

    /// <summary>The highest value bin <paramref name="index"/> covers.</summary>
    public double UpperBound(int index) =>
        index < Counts.Count - 1 ? Lowest + (BinWidth * (index + 1)) : Highest;

    /// <summary>The middle of bin <paramref name="index"/>'s value range.</summary>
    public double Midpoint(int index) => (LowerBound(index) + UpperBound(index)) / 2;

    /// <summary>Distributes the most recent samples of a series across bins.</summary>
    /// <remarks>
    /// Reads the last <paramref name="samples"/> readings (at least <see cref="MinSamples"/>),
    /// skipping non-finite ones, and spreads them over between <see cref="MinBins"/> and
    /// <see cref="MaxBins"/> bins. With no finite reading it returns <see cref="Empty"/>; a flat
    /// stream lands in a single bin.
    /// </remarks>
    public static KpiHistogram Of(LiveSeriesSnapshot series, int bins, int samples)
    {
        var readings = series.Ys;
        // The bin count is clamped into MinBins..MaxBins whatever the caller asks, so a request of
        // 0 gives 2 bins and a request of 100 gives 40.
        var count = Math.Max(MinBins, Math.Min(bins, MaxBins));
        // A series shorter than the request reads what it has.
        var reading = Math.Max(0, readings.Count - Math.Max(samples, MinSamples));

        // The range and the count of finite readings come from the same window the bins are
        // filled from, so no reading can land outside the range it was measured against.
        var lowest = double.PositiveInfinity;
        var highest = double.NegativeInfinity;
        var total = 0;
        // The window is the last max(samples, MinSamples) readings; with 500 readings and samples
        // 120, reading starts at 380.
        for (var index = reading; index < readings.Count; index++)
        {
            var value = readings[index];
            if (!double.IsFinite(value))
            {
                continue;
            }
            if (value < lowest) lowest = value;
            if (value > highest) highest = value;
            total++;
        }
        // Every reading in the window was NaN or infinite, or the window was empty, so there is no
        // range to bin against.
        if (total == 0)
        {
            return Empty;
        }

        // Both ends are finite here, but their difference can still overflow to infinity for
        // extreme readings, which the next check treats as flat.
        var span = highest - lowest;

        // A flat stream spreads nothing: every reading goes in a single bin.
        if (!double.IsFinite(span) || span <= 0)
        {
            // A single bin whose bounds are equal, so BinWidth is 0 and every bound and midpoint
            // equals that value.
            return new KpiHistogram(lowest, highest, [total], total);
        }

        var binned = new int[count];
        for (var index = reading; index < readings.Count; index++)
        {
            var value = readings[index];
            if (!double.IsFinite(value))
            {
                continue;
            }
            // The highest reading maps to exactly count, one past the last bin; with lowest 0,
            // span 10 and count 10, a value of 10 gives position 10.
            var position = (int)(((value - lowest) / span) * count);
            // The clamp folds that top edge into the last bin and guards against rounding pushing
            // a position just outside the array.
            binned[Math.Clamp(position, 0, count - 1)]++;
        }
        // Total counts only finite readings, so it matches the sum of the bins, not the window
        // length.
        return new KpiHistogram(lowest, highest, binned, total);
    }

    /// <summary>A histogram with no bins and no samples.</summary>
    public static KpiHistogram Empty { get; } = new KpiHistogram(0, 0, [], 0);
}
