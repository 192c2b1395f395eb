using System.Diagnostics.CodeAnalysis;

namespace Lab.Desktop.Domain.Features.Dashboard.Definitions;

/// <summary>
/// One dashboard: its catalog place (folder, order, icon), its grid, who may see it, and the
/// components and connection networks drawn on it. A dashboard bound to a process model
/// (<see cref="ModelId"/>) is that model's screen.
/// </summary>
public sealed record DashboardDefinition
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public required string Name { get; set; }
    public string? Description { get; set; }
    public string? Icon { get; set; }
    public string? FolderPath { get; set; }
    public int Order { get; set; }
    public Guid? ModelId { get; set; }
    /// <summary>The grid's width in cells; a new dashboard starts on the 24 by 12 grid the sample pages use.</summary>
    public int Columns { get; set; } = 24;
    public int Rows { get; set; } = 12;
    public bool IsStartup { get; set; }
    public bool ShowOnHome { get; set; }
    public bool ShowStatusBarInFullScreen { get; set; }

    /// <summary>The roles that see the dashboard; empty means every role.</summary>
    public ICollection<Guid> VisibleRoleIds { get; set; } = new List<Guid>();

    /// <summary>
    /// True for a unit's view materialized in memory from a process model's screen (never stored); not a column.
    /// </summary>
    public bool IsMaterialized { get; set; }

    /// <summary>True when the dashboard is a process model's screen; not a column.</summary>
    public bool IsModelScreen => ModelId is not null;

    public ICollection<DashboardComponent> Components { get; set; } = new List<DashboardComponent>();
    public ICollection<DashboardConnectionNetwork> ConnectionNetworks { get; set; } = new List<DashboardConnectionNetwork>();

    public DashboardDefinition()
    {
    }

    /// <summary>
    /// A copy of the source's own fields under a fresh Id; components and networks are not copied.
    /// </summary>
    [SetsRequiredMembers]
    public DashboardDefinition(DashboardDefinition source)
    {
        CopyStateFrom(source);
    }

    /// <summary>Takes every scalar field of the source; Id and the child collections stay.</summary>
    public void CopyStateFrom(DashboardDefinition source)
    {
        ArgumentNullException.ThrowIfNull(source);
        Name = source.Name;
        Description = source.Description;
        Icon = source.Icon;
        FolderPath = source.FolderPath;
        Order = source.Order;
        ModelId = source.ModelId;
        Columns = source.Columns;
        Rows = source.Rows;
        IsStartup = source.IsStartup;
        ShowOnHome = source.ShowOnHome;
        ShowStatusBarInFullScreen = source.ShowStatusBarInFullScreen;
        VisibleRoleIds = source.VisibleRoleIds.ToList();
        IsMaterialized = source.IsMaterialized;
    }

    /// <summary>
    /// A copy with the same Id whose components and connection networks are copies too, detached
    /// from any tracked context, so changing it leaves this instance as it was.
    /// </summary>
    public DashboardDefinition CreateDetachedCopy()
    {
        var copy = new DashboardDefinition(this) { Id = Id };
        copy.Components = Components.Select(component => component.CreateDetachedCopy()).ToList();
        copy.ConnectionNetworks = ConnectionNetworks.Select(network => network.CreateDetachedCopy()).ToList();
        return copy;
    }
}
