/*
 * Pairs a required anchor id with X/Y coordinates defaulting to zero.
 */
namespace Lab.Desktop.Web.Components.Canvas;

public sealed record DashboardMeasuredTerminal
{
    public required string AnchorId { get; init; }

    public double X { get; init; }

    public double Y { get; init; }
}
