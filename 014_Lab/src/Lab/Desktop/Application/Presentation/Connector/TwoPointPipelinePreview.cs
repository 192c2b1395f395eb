namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// One row of the two-point assistant's preview: the stage's output before the candidate correction,
/// after it, the value the correction alone makes of it (the expected value for a calibration point),
/// and the channel's final value with the candidate applied.
/// </summary>
public sealed record TwoPointPipelinePreview(double? Before, double? After, double? Corrected, double? Final)
{
    /// <summary>No preview: nothing was read.</summary>
    public static TwoPointPipelinePreview Empty { get; } = new(null, null, null, null);
}
