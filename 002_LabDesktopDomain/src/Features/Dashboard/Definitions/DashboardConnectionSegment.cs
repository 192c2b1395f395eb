using Lab.Desktop.Domain.Features.Dashboard.Primitives;

namespace Lab.Desktop.Domain.Features.Dashboard.Definitions;

/// <summary>
/// One line of a network between two distinct nodes, routed automatically or through its
/// waypoints.
/// </summary>
public sealed record DashboardConnectionSegment
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid DashboardId { get; set; }
    public Guid NetworkId { get; set; }
    public DashboardConnectionNetwork? Network { get; set; }
    public Guid StartNodeId { get; set; }
    public DashboardConnectionNode? StartNode { get; set; }
    public Guid EndNodeId { get; set; }
    public DashboardConnectionNode? EndNode { get; set; }
    public DashboardConnectionRouteMode RouteMode { get; set; }

    /// <summary>Rises with every change of the segment's route.</summary>
    public long Revision { get; set; }

    /// <summary>True when a node of a manual route moved, so its stored bends may no longer suit it.</summary>
    public bool NeedsAdjustment { get; set; }

    public ICollection<DashboardConnectionWaypoint> Waypoints { get; set; } = new List<DashboardConnectionWaypoint>();

    /// <summary>Takes the source's own fields; Id, navigations and waypoints stay.</summary>
    public void CopyStateFrom(DashboardConnectionSegment source)
    {
        ArgumentNullException.ThrowIfNull(source);
        DashboardId = source.DashboardId;
        NetworkId = source.NetworkId;
        StartNodeId = source.StartNodeId;
        EndNodeId = source.EndNodeId;
        RouteMode = source.RouteMode;
        Revision = source.Revision;
        NeedsAdjustment = source.NeedsAdjustment;
    }

    /// <summary>A copy with the same Id and the same waypoints (copied), detached from any tracked network.</summary>
    public DashboardConnectionSegment CreateDetachedCopy()
    {
        var copy = new DashboardConnectionSegment { Id = Id };
        copy.CopyStateFrom(this);
        copy.Waypoints = Waypoints.Select(waypoint => waypoint.CreateDetachedCopy()).ToList();
        return copy;
    }
}

/// <summary>One bend of a manually routed segment, in order along it.</summary>
public sealed record DashboardConnectionWaypoint
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid SegmentId { get; set; }
    public DashboardConnectionSegment? Segment { get; set; }
    public int Order { get; set; }
    public double X { get; set; }
    public double Y { get; set; }

    public void CopyStateFrom(DashboardConnectionWaypoint source)
    {
        ArgumentNullException.ThrowIfNull(source);
        SegmentId = source.SegmentId;
        Order = source.Order;
        X = source.X;
        Y = source.Y;
    }

    /// <summary>A copy with the same Id, detached from any tracked segment.</summary>
    public DashboardConnectionWaypoint CreateDetachedCopy()
    {
        var copy = new DashboardConnectionWaypoint { Id = Id };
        copy.CopyStateFrom(this);
        return copy;
    }
}
