namespace Lab.Desktop.Application.Models.Charting;

/*
 * The user-facing presentation knobs a dashboard config exposes for a chart
 * axis.
 *
 * Field semantics (all optional):
 *  - Label: free-text caption rendered next to the axis (e.g. "Time",
 *    "Temperature").
 *  - EngineeringUnit: short unit text (e.g. "°C", "bar").
 *  - Ticks: target number of tick divisions.
 *  - Side: which side of the plot the axis lives on.
 *  - Min / Max: optional hard range.
 */
public sealed record ChartAxisPresentation
{
    public string? Label { get; init; }
    public string? EngineeringUnit { get; init; }

    /// <summary>
    /// Zero is the default and passes straight through to SplitCount.
    /// </summary>
    public int Ticks { get; init; }
    public ChartAxisSide? Side { get; init; }

    /// <summary>
    /// Either bound may be null to leave that end of the range open.
    /// </summary>
    public double? Min { get; init; }
    public double? Max { get; init; }

    /*
     * Maps these settings onto the per-axis Y spec; Ticks becomes the split
     * count.
     */
    public ChartYAxisSpec ToYAxis()
        => new()
        {
            Label = Label,
            EngineeringUnit = EngineeringUnit,
            SplitCount = Ticks,
            Side = Side,
            Min = Min,
            Max = Max,
        };
}
