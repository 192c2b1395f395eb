namespace Lab.Desktop.Application.Models.Charting;

/// <summary>
/// A ready-to-draw series: chart-local X and Y values plus the presentation attributes the
/// operator's formatting dialog edits. The renderer consumes it without knowing where it came from.
/// </summary>
public sealed record ChartSeriesSpec
{
    /// <summary>The series name shown in the legend and the formatting dialog's layer picker.</summary>
    public required string Label { get; init; }

    /// <summary>
    /// Stable identity the frontend assigns. Two specs with the same <see cref="Identity"/> are the same
    /// series. May be empty for a frontend with no stable key — the label is the fallback identity
    /// (see <see cref="Identity"/>).
    /// </summary>
    public string? Id { get; init; }

    /// <summary>Chart-local X values.</summary>
    public required IReadOnlyList<double> Xs { get; init; }

    /// <summary>Y values, parallel to <see cref="Xs"/>.</summary>
    public required IReadOnlyList<double> Ys { get; init; }

    /// <summary>The drawing style of the series.</summary>
    public ChartSeriesType Type { get; init; }

    /// <summary>Stroke colour as <c>#rrggbb</c>.</summary>
    public string? ColorHex { get; init; }

    /// <summary>Which Y axis the series binds to.</summary>
    public ChartYAxisSide YAxis { get; init; }

    /// <summary>Which plot row the series draws in — 0 is the one main area.</summary>
    public int Plot { get; init; }

    /// <summary>Whether the series is drawn at all (hidden series stay listed in the formatting dialog).</summary>
    public bool Visible { get; init; } = true;

    /// <summary>Whether data points show markers.</summary>
    public bool ShowMarkers { get; init; }

    /// <summary>Whether the line bridges a run of no-data values instead of breaking.</summary>
    public bool ConnectNulls { get; init; }

    /// <summary>The number of digits shown after the decimal point; <c>null</c> keeps the chart's default format.</summary>
    public int? Decimals { get; init; }

    /// <summary>
    /// The key the chart matches this series to its row: <see cref="Id"/>, or <see cref="Label"/> when
    /// no stable key was assigned.
    /// </summary>
    public string Identity => string.IsNullOrEmpty(Id) ? Label : Id;

    /// <summary>
    /// A cheap fingerprint of the content-visible parts of the series — the paired length, the marker
    /// flag and the data, FNV-1a over the exact X/Y bits — used to redraw only a series that actually
    /// changed. The paired length is hashed too, so a grown (or shrunk) series at an unchanged prefix
    /// still hashes to something new. Pure arithmetic — no float formatting.
    /// </summary>
    public long Fingerprint()
    {
        // FNV-1a 64-bit offset basis; each step XORs in a value and then multiplies by the FNV
        // prime, so the order of the X and Y values matters to the result.
        ulong hash = 14695981039346656037UL;
        // Only the paired prefix is hashed, so a trailing X without a matching Y (or the reverse)
        // never changes the fingerprint; an empty series still hashes its zero length and marker
        // flag.
        var n = Math.Min(Xs.Count, Ys.Count);
        // Hashing the count first keeps a series that grew from three to four points from
        // colliding merely because its first three points match.
        hash = (hash ^ (uint)n) * 1099511628211UL;
        // Markers are drawn, so flipping them without moving a point still has to count as a change.
        hash = (hash ^ (ShowMarkers ? 1UL : 0UL)) * 1099511628211UL;
        for (var i = 0; i < n; i++)
        {
            // The raw IEEE bits are hashed, so 0.0 and -0.0, or two NaN payloads, count as
            // different values even though they draw alike.
            hash = (hash ^ (ulong)BitConverter.DoubleToInt64Bits(Xs[i])) * 1099511628211UL;
            hash = (hash ^ (ulong)BitConverter.DoubleToInt64Bits(Ys[i])) * 1099511628211UL;
        }
        // The unsigned result is reinterpreted as signed, so a fingerprint may be negative;
        // compare fingerprints only for equality.
        return (long)hash;
    }
}
