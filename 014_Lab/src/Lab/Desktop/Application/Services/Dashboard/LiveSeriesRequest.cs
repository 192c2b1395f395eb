namespace Lab.Desktop.Application.Services.Dashboard;

/// <summary>
/// Parameters of one live line-chart series — the row the Home page asks
/// its series provider to sample.
/// </summary>
public sealed record LiveSeriesRequest
{
    /// <summary>
    /// The resolved address of the component whose history is charted.
    /// </summary>
    public required string Address { get; init; }

    /// <summary>The series sampling cadence in milliseconds.</summary>
    public required int CadenceMs { get; init; }

    /// <summary>
    /// The stored <c>Component</c> that anchors the row.
    /// </summary>
    public required Guid Component { get; init; }

    /// <summary>
    /// The retention window in whole seconds; defaults to 60.
    /// </summary>
    public int WindowSeconds { get; init; } = 60;

    /// <summary>
    /// The sample-retention rule applied to the series.
    /// </summary>
    public Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.SampleRetention Retention { get; init; } = new();
}
