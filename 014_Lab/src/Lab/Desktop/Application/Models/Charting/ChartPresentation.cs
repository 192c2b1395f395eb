namespace Lab.Desktop.Application.Models.Charting;

/// <summary>
/// Presentational chart settings the user can meaningfully change (title, axes, zoom behaviour, legend) applied
/// ON TOP of a drawn <see cref="ChartSpec"/>. Separated from the drawn geometry because every edit here —
/// renaming the chart, switching the x axis between relative and absolute, hiding the legend — changes HOW the
/// already collected data is presented without re-collecting or re-shaping any points (a time-mode switch must
/// not rewind the run, a unit edit must not redraw the curves).
/// </summary>
/// <remarks>
/// This is intentionally not a full spec-copying record: a full-history GD's <c>ToString</c>, equality and
/// copy-constructor recursively walk every (possibly millions) point of every series. Keeping the layout to a
/// handful of scalars lets operator-ui diff layout inputs without that cost.
/// </remarks>
public sealed record ChartPresentation
{
    /// <summary>User supplied chart caption drawn above the plot. Empty means no caption is drawn.</summary>
    public string Title { get; init; }

    /// <summary>How the shared Y signal is drawn (see <see cref="ChartSeriesType"/>).</summary>
    public ChartSeriesType SeriesType { get; init; }

    /// <summary>Relative elapsed time or absolute wall clock (see <see cref="ChartXAxisMode"/>).</summary>
    public ChartXAxisMode XAxisMode { get; init; }

    /// <summary>
    /// Formatting profile for absolute wall-clock ticks. It matters only when <see cref="XAxisMode"/> uses
    /// absolute labelling and otherwise stays inert configuration.
    /// </summary>
    public ChartAbsoluteTimeFormat AbsoluteTimeFormat { get; init; }

    /// <summary>Presentation of the shared X axis, including exact numbered-tick override.</summary>
    public ChartAxisPresentation XAxis { get; init; } = new();

    /// <summary>Presentation of the shared plot's <see cref="ChartSpec.PrimaryYAxis"/>.</summary>
    public ChartAxisPresentation PrimaryYAxis { get; init; } = new();

    /// <summary>
    /// Presentation of the optional shared-X secondary scale. Null lets the next compilation synchronize it to the
    /// next spec; otherwise all parts of the axis presentation, including an exact tick list, are preserved.
    /// </summary>
    public ChartAxisPresentation? SecondaryYAxis { get; init; }

    /// <summary>Stable layout entries, one per drawn lower plot, in the same order as <see cref="ChartSpec.LowerPlots"/>.</summary>
    public IReadOnlyList<ChartPlotPresentation> LowerPlots { get; init; } = [];

    /// <summary>Where (or whether) the legend is drawn.</summary>
    public ChartLegendPlacement Legend { get; init; }

    /// <summary>Wheel, navigator or both (see <see cref="ChartZoomMode"/>).</summary>
    public ChartZoomMode Zoom { get; init; } = ChartZoomMode.Wheel;

    /// <summary>Value equality that compares the lower plots element by element instead of by list reference.</summary>
    public bool Equals(ChartPresentation? other)
    {
        // Records compare list properties by reference, so a recompiled layout with identical
        // plots would otherwise count as changed; SequenceEqual also makes order part of equality.
        return other is not null &&
            Title == other.Title &&
            SeriesType == other.SeriesType &&
            XAxisMode == other.XAxisMode &&
            AbsoluteTimeFormat == other.AbsoluteTimeFormat &&
            XAxis == other.XAxis &&
            PrimaryYAxis == other.PrimaryYAxis &&
            SecondaryYAxis == other.SecondaryYAxis &&
            Legend == other.Legend &&
            Zoom == other.Zoom &&
            LowerPlots.SequenceEqual(other.LowerPlots);
    }

    /// <summary>Hash consistent with <see cref="Equals(ChartPresentation?)"/>, folding in every lower plot.</summary>
    public override int GetHashCode()
    {
        // Equal presentations must hash equally, so each plot is folded in order rather than
        // hashing the list reference, which would differ between equal instances.
        HashCode hash = default;
        hash.Add(Title);
        hash.Add(SeriesType);
        hash.Add(XAxisMode);
        hash.Add(AbsoluteTimeFormat);
        hash.Add(XAxis);
        hash.Add(PrimaryYAxis);
        hash.Add(SecondaryYAxis);
        hash.Add(Legend);
        hash.Add(Zoom);
        foreach (ChartPlotPresentation plot in LowerPlots)
        {
            hash.Add(plot);
        }
        return hash.ToHashCode();
    }

    /// <summary>
    /// Applies this layout to a freshly drawn spec WITHOUT mutating it: the data presentation (data presentation markers,
    /// trace mode, sampling) is kept as drawn, every user-facing knob above is overlaid.
    /// </summary>
    /// <param name="drawn">The freshly drawn spec. It is never mutated.</param>
    /// <returns>A copy of <paramref name="drawn"/> carrying this layout.</returns>
    public ChartSpec ApplyTo(ChartSpec drawn)
    {
        ArgumentNullException.ThrowIfNull(drawn);
        // The with-copy is shallow, so every collection and axis below is replaced by assignment
        // on the copy; the drawn spec's own lists stay untouched.
        // Only labelling fields of the X axis are overridden; the drawn X axis keeps everything
        // else it was compiled with, such as its data range. The Y axes are rebuilt entirely from
        // the layout, so no drawn Y-axis setting survives the overlay, and a null secondary
        // presentation yields a spec with no secondary axis, even when the drawn spec had one.
        // Plots are matched by position only: a layout holding three entries yields three plots
        // whatever the drawn spec held, and the rebuilt plots carry no series. Each series is
        // copied with the shared series type; the drawn series and their point lists are not
        // modified.
        ChartSpec overlaid = drawn with
        {
            Title = Title,
            Legend = Legend,
            Zoom = Zoom,
            XAxis = drawn.XAxis with
            {
                Mode = XAxisMode,
                AbsoluteFormat = AbsoluteTimeFormat,
                Label = XAxis.Label,
                EngineeringUnit = XAxis.EngineeringUnit,
                SplitCount = XAxis.Ticks
            },
            PrimaryYAxis = PrimaryYAxis.ToYAxis(),
            SecondaryYAxis = SecondaryYAxis?.ToYAxis(),
            LowerPlots = [.. LowerPlots.Select(static plot => plot.ToPlot())],
            Series = [.. drawn.Series.Select(WithSeriesType)],
        };
        return overlaid;
    }

    /// <summary>
    /// An instance method rather than a static lambda because it reads this layout's SeriesType.
    /// </summary>
    private ChartSeriesSpec WithSeriesType(ChartSeriesSpec series)
    {
        return series with { Type = SeriesType };
    }
}
