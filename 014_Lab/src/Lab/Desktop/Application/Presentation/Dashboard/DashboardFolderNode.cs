using System.Collections.Generic;
using System.Linq;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;

namespace Lab.Desktop.Application.Presentation.Dashboard;

/// <summary>
/// Папка подменю «Дашборды»: путь, дашборды, вложенные папки, размер поддерева.
/// </summary>
public sealed class DashboardFolderNode
{
    /// <summary>
    /// Children and dashboards are kept as given, not copied.
    /// </summary>
    public DashboardFolderNode(
        string path,
        string name,
        int depth,
        IReadOnlyList<DashboardFolderNode> children,
        IReadOnlyList<DashboardDefinition> dashboards)
    {
        Path = path;
        Name = name;
        Depth = depth;
        Children = children;
        Dashboards = dashboards;
    }

    public string Path { get; }
    public string Name { get; }
    public int Depth { get; }
    public IReadOnlyList<DashboardFolderNode> Children { get; }
    public IReadOnlyList<DashboardDefinition> Dashboards { get; }

    /// <summary>Сколько дашбордов в этой папке и во всех вложенных, чтобы свернутая папка показывала размер.</summary>
    public int TotalCount => Dashboards.Count + Children.Sum(child => child.TotalCount);
}
