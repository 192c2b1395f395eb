/*
 * Describes a connection drag from a required source anchor to an optional target, either an
 * anchor, segment or node, with both end coordinates.
 */
namespace Lab.Desktop.Web.Components.Canvas;

public sealed record class DashboardTerminalConnectionGesture
{
    public required string SourceComponentId { get; init; }
    public required string SourceAnchorId { get; init; }
    public string? TargetComponentId { get; init; }
    public string? TargetAnchorId { get; init; }
    public string? TargetSegmentId { get; init; }
    public string? TargetNodeId { get; init; }
    public double SourceX { get; init; }
    public double SourceY { get; init; }
    public double TargetX { get; init; }
    public double TargetY { get; init; }
}
