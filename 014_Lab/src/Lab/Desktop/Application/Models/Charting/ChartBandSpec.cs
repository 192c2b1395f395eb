namespace Lab.Desktop.Application.Models.Charting;

/*
 * A horizontal Y-axis band spanning [MinY..MaxY] in user units. Either bound
 * may be null. Label and ColorHex are optional.
 */
public sealed record ChartBandSpec
{
    /// <summary>
    /// A null bound leaves that edge of the band open.
    /// </summary>
    public double? MinY { get; init; }
    public double? MaxY { get; init; }
    public string? Label { get; init; }
    public string? ColorHex { get; init; }
}
