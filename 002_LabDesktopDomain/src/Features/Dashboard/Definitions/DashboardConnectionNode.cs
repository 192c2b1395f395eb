using Lab.Desktop.Domain.Features.Dashboard.Primitives;

namespace Lab.Desktop.Domain.Features.Dashboard.Definitions;

/// <summary>
/// One node of a connection network: a component's terminal (component and anchor), a free
/// connection point, a junction or an open end, at a place on the dashboard.
/// </summary>
public sealed record DashboardConnectionNode
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid DashboardId { get; set; }
    public Guid NetworkId { get; set; }
    public DashboardConnectionNetwork? Network { get; set; }
    public Guid? ComponentId { get; set; }
    public DashboardComponent? Component { get; set; }
    public string? AnchorId { get; set; }
    public string? Name { get; set; }
    public DashboardConnectionNodeKind Kind { get; set; }
    public DashboardConnectionRole Role { get; set; }
    public DashboardConnectionDirection Direction { get; set; }
    public string? ConnectionTypeKeySnapshot { get; set; }
    public double X { get; set; }
    public double Y { get; set; }

    /// <summary>Takes the source's own fields; Id and the navigations stay.</summary>
    public void CopyStateFrom(DashboardConnectionNode source)
    {
        ArgumentNullException.ThrowIfNull(source);
        DashboardId = source.DashboardId;
        NetworkId = source.NetworkId;
        ComponentId = source.ComponentId;
        AnchorId = source.AnchorId;
        Name = source.Name;
        Kind = source.Kind;
        Role = source.Role;
        Direction = source.Direction;
        ConnectionTypeKeySnapshot = source.ConnectionTypeKeySnapshot;
        X = source.X;
        Y = source.Y;
    }

    /// <summary>A copy with the same Id, detached from any tracked network.</summary>
    public DashboardConnectionNode CreateDetachedCopy()
    {
        var copy = new DashboardConnectionNode { Id = Id };
        copy.CopyStateFrom(this);
        return copy;
    }
}
