/*
 * Carries a required node id and X/Y coordinates, zero unless set.
 */
namespace Lab.Desktop.Web.Components.Canvas;

public sealed record DashboardNodeMoveGesture
{
    public required string NodeId { get; init; }

    public double X { get; init; }

    public double Y { get; init; }
}
