using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;

namespace Lab.Desktop.Web.Components.Dashboard;

/// <summary>
/// The values the Dashboards submenu treats as equivalent for its render memo.
///
/// <para>
/// Across these fields equality is observational sameness, i.e. that two snapshots render the
/// same submenu, rather than structural identity. The dashboard list, the declared folders and
/// the selection are compared by reference, so a snapshot taken over a freshly built list
/// compares unequal to an identical one taken earlier. The navigator entries, the expanded and
/// marked sets and every flag the menu reads are compared exactly: folder selection, the rename
/// target, the visible refusal and menu permission. This type and its comparison carry no Blazor
/// dependency and are asserted from plain .NET tests.
/// </para>
/// </summary>
public sealed class DashboardSubmenuInputs : IEquatable<DashboardSubmenuInputs>
{
    /// <summary>
    /// Compared by reference in Equals, so callers must hand over a new list instance whenever the
    /// contents change or the memo will hide the change.
    /// </summary>
    public IReadOnlyList<DashboardDefinition> Dashboards { get; init; } =
        Array.Empty<DashboardDefinition>();

    /// <summary>The persisted change counter.</summary>
    public long Revision { get; init; }

    /// <summary>The selected dashboard. The exact object is the `Selected` the view marks current.</summary>
    public DashboardDefinition? Selected { get; init; }

    /// <summary>
    /// The management home's navigator entries. A folder's leaves are the dashboards its view
    /// home renders, so they are compared node for node with the full entries, views included.
    /// </summary>
    public UnitHomeEntries UnitEntries { get; init; } =
        new(Array.Empty<UnitHomeView>(), Array.Empty<UnitHomeScreen>());

    /// <summary>
    /// Every declared folder, empty ones included. Their leaves are empty, but they are roots
    /// of the tree the menu renders and must survive a rebuild.
    /// </summary>
    public IReadOnlyList<string> DeclaredFolders { get; init; } = Array.Empty<string>();

    /// <summary>The expanded folders, compared on contents and membership.</summary>
    public IReadOnlySet<string> ExpandedFolders
    {
        get => _expandedFolders;
        // Copying into a set with the folder-path comparer makes SetEquals use that comparer
        // rather than whatever set the caller supplied.
        init => _expandedFolders = new HashSet<string>(value, DashboardFolderPath.Comparer);
    }

    private readonly IReadOnlySet<string> _expandedFolders = new HashSet<string>(DashboardFolderPath.Comparer);

    /// <summary>The folder whose toolbar is open, or null.</summary>
    public string? OpenFolder { get; init; }

    /// <summary>The folder being renamed, or null when none is.</summary>
    public string? RenamingFolder { get; init; }

    /// <summary>Exactly the text the view renders as the inline refusal, or null when none is shown.</summary>
    public string? RenameRefusal { get; init; }

    /// <summary>Whether the submenu has definitions loaded and menus are permitted.</summary>
    public bool MenusPermitted { get; init; }

    /// <summary>The marked dashboards, whichever folders they live in.</summary>
    public IReadOnlySet<Guid> MarkedDashboards { get; init; } = new HashSet<Guid>();

    /// <summary>
    /// Cheap reference checks come first so most unequal snapshots exit before the set and entry
    /// comparisons.
    /// </summary>
    public bool Equals(DashboardSubmenuInputs? other) => other is not null
        && ReferenceEquals(Dashboards, other.Dashboards)
        && Revision == other.Revision
        && ReferenceEquals(DeclaredFolders, other.DeclaredFolders)
        // Node for node with views, not by count: equal counts cannot stand in for equal leaves.
        && UnitEntries.Equals(other.UnitEntries)
        && ReferenceEquals(Selected, other.Selected)
        && MarkedDashboards.SetEquals(other.MarkedDashboards)
        && string.Equals(OpenFolder, other.OpenFolder, StringComparison.Ordinal)
        && string.Equals(RenamingFolder, other.RenamingFolder, StringComparison.Ordinal)
        && string.Equals(RenameRefusal, other.RenameRefusal, StringComparison.Ordinal)
        && MenusPermitted == other.MenusPermitted
        && _expandedFolders.SetEquals(other._expandedFolders);

    /// <summary>
    /// Any object that is not a DashboardSubmenuInputs, null included, compares unequal.
    /// </summary>
    public override bool Equals(object? obj) => Equals(obj as DashboardSubmenuInputs);

    /// <summary>Sizes and deliberate string identities only; <see cref="Equals(DashboardSubmenuInputs?)"/> is the contract.</summary>
    public override int GetHashCode() =>
        HashCode.Combine(
            Revision,
            _expandedFolders.Count,
            OpenFolder is null ? 0 : StringComparer.Ordinal.GetHashCode(OpenFolder),
            RenamingFolder is null ? 0 : StringComparer.Ordinal.GetHashCode(RenamingFolder));
}
