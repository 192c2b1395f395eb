/*
 * Links a source segment to a target component's anchor by id, with junction and target
 * coordinates.
 */
namespace Lab.Desktop.Web.Components.Canvas;

public sealed record DashboardSegmentBranchGesture
{
    public required string SourceSegmentId { get; init; }

    public required string TargetComponentId { get; init; }

    public required string TargetAnchorId { get; init; }

    /// <summary>
    /// Junction and target coordinates default to zero unless set.
    /// </summary>
    public double JunctionX { get; init; }

    public double JunctionY { get; init; }

    public double TargetX { get; init; }

    public double TargetY { get; init; }
}
