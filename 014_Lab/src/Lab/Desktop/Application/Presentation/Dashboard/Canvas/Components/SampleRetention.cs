namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// How long a tag trend keeps what it has sampled, either by time or by count.
/// </summary>
public sealed record SampleRetention
{
    /// <summary>
    /// The smallest duration, in seconds, a user may set.
    /// </summary>
    public const int MinSeconds = 5;

    /// <summary>
    /// The largest duration, in seconds, a user may set: one week.
    /// </summary>
    public const int MaxSeconds = 604800;

    /// <summary>
    /// What to measure retention by.
    /// </summary>
    public SampleRetentionMode Mode { get; init; }

    /// <summary>
    /// How long retained samples remain, in seconds; the default is ten minutes.
    /// </summary>
    public int Seconds { get; init; } = 600;

    /// <summary>
    /// How many samples are kept when retention is measured by count.
    /// </summary>
    public int Samples { get; init; } = 2000;
}
