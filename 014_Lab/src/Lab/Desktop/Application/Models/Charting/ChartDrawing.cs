namespace Lab.Desktop.Application.Models.Charting;

/*
 * Engine-agnostic drawing knobs for a chart: the sampling threshold and
 * sampling mode, the marker threshold, and the DrawOutOfView, Animate and
 * ShowStateIndicator flags.
 *
 * Defaults: a 2000-point sampling threshold, a 200-point marker threshold
 * and DrawOutOfView on; Animate and ShowStateIndicator are off.
 */
public sealed record ChartDrawing
{
    /// <summary>
    /// The initializer is not clamped; only WithSamplingThreshold keeps the value in range.
    /// </summary>
    public int SamplingThreshold { get; init; } = 2000;
    public ChartSamplingMode Sampling { get; init; }

    // Marker threshold in points; WithMarkerThreshold clamps it to
    // [0, MaxMarkerThreshold].
    public int MarkerThreshold { get; init; } = 200;

    public bool DrawOutOfView { get; init; } = true;
    public bool Animate { get; init; }
    public bool ShowStateIndicator { get; init; }

    /*
     * Range limits. The sampling threshold is clamped between 100 and
     * 100,000; the marker threshold between 0 and 5000.
     */
    public const int MinSamplingThreshold = 100;
    public const int MaxSamplingThreshold = 100000;
    public const int MaxMarkerThreshold = 5000;

    /// <summary>
    /// Shared instance holding the defaults; records are immutable, so callers derive changes with
    /// the With methods.
    /// </summary>
    public static ChartDrawing Default { get; } = new();

    /// <summary>
    /// Out-of-range input is clamped, not rejected: 50 becomes 100 and 250000 becomes 100000.
    /// </summary>
    public ChartDrawing WithSamplingThreshold(int points) =>
        this with { SamplingThreshold = Math.Clamp(points, MinSamplingThreshold, MaxSamplingThreshold) };

    /// <summary>
    /// Negative input becomes 0 and 8000 becomes 5000.
    /// </summary>
    public ChartDrawing WithMarkerThreshold(int points) =>
        this with { MarkerThreshold = Math.Clamp(points, 0, MaxMarkerThreshold) };

    /*
     * The preset matching the current combination of knobs.
     */
    public ChartDrawingPreset Preset => ChartDrawingPresets.Of(this);
}
