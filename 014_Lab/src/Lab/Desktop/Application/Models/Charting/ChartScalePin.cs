namespace Lab.Desktop.Application.Models.Charting;

/// <summary>
/// Where a chart's axes hold while the view refreshes.
/// <para>
/// Left unset, both axes follow the data: a time chart's right edge is always
/// "now" and a value axis fits the visible window, so every refresh that brings
/// new samples - or a new range - slides the axis and "the values jump around".
/// A set bound holds instead; an unset one still tracks.
/// </para>
/// </summary>
public sealed partial record ChartScalePin
{
    public static ChartScalePin Free { get; } = new();

    /// <summary>A time chart's left edge, absolute.</summary>
    public double? XStart { get; init; }

    /// <summary>
    /// A time chart's right edge, absolute. Unset is TIA's "now" behaviour - the
    /// pause (and an Overview's right edge) - so the spawn that asks for the
    /// opposite must ask for it explicitly.
    /// </summary>
    public double? XEnd { get; init; }

    public double? YMin { get; init; }

    public double? YMax { get; init; }

    /// <summary>Whether the time axis is held at either end.</summary>
    public bool PinsTime => XStart is not null || XEnd is not null;

    /// <summary>Whether the value axis is held at either end.</summary>
    public bool PinsValue => YMin is not null || YMax is not null;

    public bool Pinned => PinsTime || PinsValue;

    public ChartScalePin WithoutTime() => this with { XStart = null, XEnd = null };

    public ChartScalePin WithoutValue() => this with { YMin = null, YMax = null };

    /// <summary>
    /// The chart the engine draws: the drawn one, its axes held where this pin
    /// says. The drawn chart comes back unchanged when nothing is pinned.
    /// </summary>
    public ChartSpec ApplyTo(ChartSpec drawn)
    {
        ArgumentNullException.ThrowIfNull(drawn);
        if (!Pinned)
        {
            return drawn;
        }

        var spec = drawn;
        if (PinsTime)
        {
            // An unset bound keeps the drawn chart's resolved limit, or stays open at that end
            // with an infinity when the chart has none.
            var resolved = drawn.XAxis.Limits;
            spec = spec with
            {
                XAxis = spec.XAxis with
                {
                    Limits = (XStart ?? resolved?.Item1 ?? double.NegativeInfinity,
                        XEnd ?? resolved?.Item2 ?? double.PositiveInfinity),
                    MaxIsHeadroom = XEnd is null && spec.XAxis.MaxIsHeadroom,
                },
            };
        }

        if (PinsValue)
        {
            spec = spec with
            {
                PrimaryYAxis = spec.PrimaryYAxis with
                {
                    Min = YMin ?? spec.PrimaryYAxis.Min,
                    Max = YMax ?? spec.PrimaryYAxis.Max,
                },
            };
        }

        return spec;
    }

    /// <summary>Whether the drawn chart has samples but none of them shows in the held window.</summary>
    public bool HoldsNoSample(ChartSpec drawn)
    {
        ArgumentNullException.ThrowIfNull(drawn);
        if (!Pinned)
        {
            return false;
        }

        var any = false;
        foreach (var series in drawn.Series)
        {
            // Hidden series and series drawn in a lower plot (whose rulers the pin does not hold)
            // are left out, so they can never make the window look filled or empty.
            if (!series.Visible || series.Plot != 0)
            {
                continue;
            }

            // Only points that have both coordinates are checked; extra values in the longer list
            // are ignored.
            var count = Math.Min(series.Xs.Count, series.Ys.Count);
            for (var at = 0; at < count; at++)
            {
                var x = series.Xs[at];
                var y = series.Ys[at];
                // Non-finite points are not counted as samples at all.
                if (!double.IsFinite(x) || !double.IsFinite(y))
                {
                    continue;
                }

                // A finite point proves the chart has data, even when that point falls outside the
                // window.
                any = true;
                if (Within(x, XStart, XEnd) && Within(y, YMin, YMax))
                {
                    return false;
                }
            }
        }

        // False when there are no usable samples: an empty chart is not reported as held away from
        // its data.
        return any;
    }

    /// <summary>
    /// Inclusive at both ends, and a null bound is open; with min 0 and max 10, both 0 and 10 count
    /// as inside.
    /// </summary>
    private static bool Within(double value, double? min, double? max) =>
        !(min is { } floor && value < floor) && !(max is { } ceiling && value > ceiling);
}
