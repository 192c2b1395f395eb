using System.Globalization;

using Array = System.Array;

namespace Lab.Desktop.Application.Models.Charting;

/// <summary>
/// The reference lines under a chart. One per chart wherever the chart lives:
/// they belong to the chart region, not to the window that shows it, so a
/// split's panes and a chart's copy in another view all carry the same lines.
/// </summary>
public sealed record ChartReferenceSet
{
    private static readonly ChartReferenceSet Nothing = new();

    public static ChartReferenceSet Empty => Nothing;

    /// <summary>
    /// Order is kept: Without removes by position, and Key joins the lines in this order.
    /// </summary>
    public IReadOnlyList<ChartReferenceLine> Lines { get; init; } = Array.Empty<ChartReferenceLine>();

    public bool Any => Lines.Count > 0;

    /// <summary>
    /// A stable fingerprint of the lines, so a chart copied into another window
    /// reloads only when its lines really changed.
    /// </summary>
    public string Key => Any
        ? string.Join(";", Lines.Select(c => string.Create(
            CultureInfo.InvariantCulture,
            $"{c.Axis}:{c.At:R}:{c.ColorHex}:{c.Text}")))
        : string.Empty;

    public ChartReferenceSet With(ChartReferenceLine line)
    {
        ArgumentNullException.ThrowIfNull(line);
        // Appends even when an equal line is already held; duplicates are kept.
        return this with { Lines = [.. Lines, line] };
    }

    /// <summary>
    /// An index out of range returns this same instance unchanged rather than throwing.
    /// </summary>
    public ChartReferenceSet Without(int index) => index >= 0 && index < Lines.Count
        ? this with { Lines = [.. Lines.Where((_, at) => at != index)] }
        : this;

    /// <summary>
    /// The chart to hand the engine: the drawn one with these lines added.
    /// Added as markers, so the engine's own marker layer draws
    /// them - labelled, over the plot - and the two axes stay free to rescale
    /// over the plotted data alone.
    /// <para>
    /// One thing it cannot do, and this does not pretend otherwise: a value
    /// line cannot step across a split into two value axes, so a reference
    /// line belongs to one chart.
    /// </para>
    /// </summary>
    public ChartSpec ApplyTo(ChartSpec drawn)
    {
        ArgumentNullException.ThrowIfNull(drawn);
        if (!Any)
        {
            return drawn;
        }

        // The drawn chart's own markers come first, so the reference lines sit after them in the
        // list.
        var markers = new List<ChartMarkerSpec>(drawn.Markers.Count + Lines.Count);
        markers.AddRange(drawn.Markers);
        foreach (var line in Lines)
        {
            // A NaN or infinite position would give the engine no place to draw it, so the line is
            // skipped but stays in the set.
            if (!double.IsFinite(line.At))
            {
                continue;
            }

            markers.Add(line.Axis == ChartReferenceAxis.Time
                ? new ChartMarkerSpec { X = line.At, Label = line.Text ?? string.Empty, ColorHex = line.ColorHex }
                : new ChartMarkerSpec
                {
                    X = double.NaN,
                    Y = line.At,
                    Label = line.Text ?? string.Empty,
                    ColorHex = line.ColorHex,
                });
        }

        return drawn with { Markers = markers };
    }
}
