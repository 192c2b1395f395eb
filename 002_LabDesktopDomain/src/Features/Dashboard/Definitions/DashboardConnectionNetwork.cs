namespace Lab.Desktop.Domain.Features.Dashboard.Definitions;

/// <summary>
/// One connected drawing on a dashboard: its nodes and the segments between them, of one
/// connection type. <see cref="Revision"/> rises with every change so concurrent edits are seen.
/// </summary>
public sealed record DashboardConnectionNetwork
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid DashboardId { get; set; }
    public DashboardDefinition? Dashboard { get; set; }
    public string? ConnectionTypeKey { get; set; }
    public long Revision { get; set; }

    public ICollection<DashboardConnectionNode> Nodes { get; set; } = new List<DashboardConnectionNode>();
    public ICollection<DashboardConnectionSegment> Segments { get; set; } = new List<DashboardConnectionSegment>();

    public DashboardConnectionNetwork()
    {
    }

    /// <summary>
    /// A copy of the source's own fields under a fresh Id; nodes and segments are not copied.
    /// </summary>
    public DashboardConnectionNetwork(DashboardConnectionNetwork source)
    {
        CopyStateFrom(source);
    }

    /// <summary>Takes the source's own fields; Id and the child collections stay.</summary>
    public void CopyStateFrom(DashboardConnectionNetwork source)
    {
        ArgumentNullException.ThrowIfNull(source);
        DashboardId = source.DashboardId;
        ConnectionTypeKey = source.ConnectionTypeKey;
        Revision = source.Revision;
    }

    /// <summary>
    /// A copy with the same Id whose nodes and segments (with their waypoints) are copies too,
    /// detached from any tracked dashboard.
    /// </summary>
    public DashboardConnectionNetwork CreateDetachedCopy()
    {
        var copy = new DashboardConnectionNetwork(this) { Id = Id };
        copy.Nodes = Nodes.Select(node => node.CreateDetachedCopy()).ToList();
        copy.Segments = Segments.Select(segment => segment.CreateDetachedCopy()).ToList();
        return copy;
    }
}

/// <summary>A network to remove, with the revision the remover saw.</summary>
public sealed record DashboardConnectionNetworkRemoval(Guid NetworkId, long Revision);
