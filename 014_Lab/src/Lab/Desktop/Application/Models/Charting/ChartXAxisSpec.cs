namespace Lab.Desktop.Application.Models.Charting;

/// <summary>
/// How a chart's <b>horizontal</b> axis is drawn. The horizontal twin of <see cref="ChartAxisSpec"/>, kept apart
/// because the two axes want different things of their values: a vertical range is <i>measurement</i> and never
/// invented, while a horizontal <i>Max</i> left open is the supervised line drawing up to now.
/// </summary>
public sealed record ChartXAxisSpec
{
    /// <remarks>
    /// Unused for axes whose labels are categorical text.
    /// </remarks>
    public ChartXAxisMode Mode { get; init; }

    /// <remarks>
    /// Unused for axes whose labels are categorical text.
    /// </remarks>
    public ChartAbsoluteTimeFormat AbsoluteFormat { get; init; }

    /// <summary>
    /// Display title, qualifier-free for the report renderer (see <see cref="ChartAxisSpec.Label"/>). For trends
    /// this is empty — the tick spacing proves the viewed span to the reader.
    /// </summary>
    public string? Label { get; init; }

    /// <summary>
    /// Appended in parentheses by ComposedLabel when known.
    /// </summary>
    public string? EngineeringUnit { get; init; }

    /// <summary>
    /// 0 keeps the renderer's automatic tick density. A trend sets this explicitly: automatic density scales with
    /// the chart size, so the same history would draw with different spacing full-frame, windowed and on a
    /// larger monitor.
    /// </summary>
    public int SplitCount { get; init; }

    /// <summary>
    /// Fixes the axis to a range; <see langword="null"/> lets the renderer fit it to the data.
    ///
    /// <para>
    /// Not the way to pin a <b>window</b> onto a chart the operator may navigate — that is
    /// <see cref="ChartVisibleRange"/>'s job.
    /// </para>
    /// </summary>
    public (double Min, double Max)? Limits { get; init; }

    /// <summary>
    /// Keeps the producer's <see cref="Limits"/> maximum <b>as headroom</b> rather than as a wall — for an axis
    /// that follows a clock it cannot see.
    ///
    /// <para>
    /// A live sweep may run ahead of now so a freshly discovered channel and its axis appear before any reading
    /// arrives. A hard maximum at that instant is a near-future number the next render refutes; kept as headroom,
    /// the axis grows again the instant a reading lands above it.
    /// </para>
    /// </summary>
    public bool MaxIsHeadroom { get; init; }

    /// <summary>
    /// Whether <see cref="Followed"/> extends the caller's bounds by <see cref="HeadroomShare"/>. <b>NaN or
    /// infinite on either side, or an empty span, keeps the bounds unchanged.</b>
    /// </summary>
    public bool FollowsWithHeadroom { get; init; }

    /// <summary>
    /// Resolves the bounds this chart should <i>draw</i>: the caller's (<paramref name="min"/>, <paramref name="max"/>)
    /// with <see cref="HeadroomShare"/> of the span added above the maximum, or those bounds unchanged where
    /// <see cref="FollowsWithHeadroom"/> declines.
    ///
    /// <para>
    /// No clock here, and none needed: the producer already pinned the bounds against its own wall for this window,
    /// which is what makes the non-finite test decisive.
    /// </para>
    /// </summary>
    public (double Min, double Max) Followed(double min, double max)
        => FollowsWithHeadroom && double.IsFinite(min) && double.IsFinite(max) && max > min
            ? (min, max + ((max - min) * HeadroomShare))
            : (min, max);

    /// <summary>
    /// The headroom's share of the span it extends: one twenty-fifth. The cost is a visible band of that share of
    /// the history at the live edge.
    /// </summary>
    public const double HeadroomShare = 0.04d;

    /// <summary>
    /// Title with its unit in parentheses when the unit is known — "Pressure (Pa)" rather than a bare "Pressure"
    /// the reader has to combine by convention; also the form the report renderer prints.
    /// </summary>
    public string? ComposedLabel => ChartAxisTitle.Compose(Label, EngineeringUnit);
}
