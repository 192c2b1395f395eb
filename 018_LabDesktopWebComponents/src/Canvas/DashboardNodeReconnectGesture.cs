/*
 * Names a node plus a target component and anchor by id, with target coordinates.
 */
namespace Lab.Desktop.Web.Components.Canvas;

public sealed record DashboardNodeReconnectGesture
{
    public required string NodeId { get; init; }

    public required string TargetComponentId { get; init; }

    public required string TargetAnchorId { get; init; }

    /// <summary>
    /// Target coordinates are optional and default to zero.
    /// </summary>
    public double TargetX { get; init; }

    public double TargetY { get; init; }
}
