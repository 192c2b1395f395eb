/*
 * Pairs a segment id with an ordered, read-only list of waypoints.
 */
namespace Lab.Desktop.Web.Components.Canvas;

public sealed record DashboardManualRouteGesture
{
    public required string SegmentId { get; init; }

    public required IReadOnlyList<DashboardConnectionPoint> Waypoints { get; init; }
}
