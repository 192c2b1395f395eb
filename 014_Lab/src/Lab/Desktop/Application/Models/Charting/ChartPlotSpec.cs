namespace Lab.Desktop.Application.Models.Charting;

/// <summary>
/// Drawn geometry of ONE lower plot: the <see cref="SeriesOwnership.LowerPlot"/> series share that owns this
/// plot's panel under <see cref="ChartPlotMode.Multiple"/>. The UPPER plot is not a <see cref="ChartPlotSpec"/> —
/// it lives across <see cref="ChartSpec.PrimaryYAxis"/>, the optional <see cref="ChartSpec.SecondaryYAxis"/> and
/// the <see cref="ChartSeriesOwners.Upper"/> series the primary scale <see cref="ChartYAxisAssignment.Mixed"/>.
/// </summary>
public sealed record ChartPlotSpec
{
    /// <summary>
    /// The ordinate system of this plot's panel: every series this plot owns is drawn against it (DE3 Q7 — each plot
    /// keeps its own scale). Its <see cref="ChartYAxisSpec.EngineeringUnit"/> labels the panel and is where a plot's
    /// single shared unit (DE3 Q1) surfaces.
    /// </summary>
    public ChartYAxisSpec YAxis { get; init; } = new();

    /// <summary>
    /// The minimum requested share of the lower (plotting) area once every filtered plot fits. It stays the user's
    /// relative ratio; the limited-area layout may allocate more when label chrome needs extra pixels (DE3 Q2, four
    /// equal plots, any combination). A zero, negative or non-finite height falls back to the equal minimum share.
    /// </summary>
    public double Height { get; init; } = 1d;

    /// <summary>
    /// The effective minimum share used by layouts: a concrete finite height greater than zero is the relative
    /// ratio, otherwise the equal minimum share. Heights, not canvas coordinates, remain the only serialized
    /// arrangement input; pixel heights exist solely in a compiled layout result for this viewport.
    /// </summary>
    /// <remarks>
    /// A selection serialized before this field existed deserializes the height as <c>0</c> and so lands on the
    /// equal minimum share. The clamp also absorbs a ratio set crossing a storage boundary as text.
    /// </remarks>
    public double Share => !double.IsFinite(Height) || Height <= 0d ? 1d : Height;
}
