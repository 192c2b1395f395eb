/*
 * Builds a read-only submenu tree from a flat dashboard list. Create sets aside materialized
 * dashboards that name no folder, sorts the rest by Order and passes them to Group. Group files
 * each dashboard under a folder node at most two path levels deep, or keeps it as a root
 * dashboard. Build then turns the mutable FolderBuilder graph into DashboardFolderNode trees,
 * sorted by the lowest dashboard order beneath each folder. The finished tree is queried through
 * Find, TopLevel and AllFolderPaths, while the static Siblings and Neighbor work from a plain
 * dashboard list and need no tree.
 */
using Lab.Desktop.Domain.Features.Dashboard.Definitions;

namespace Lab.Desktop.Application.Presentation.Dashboard;

/// <summary>
/// Groups dashboards into the bottom bar's submenu tree and resolves a dashboard's
/// siblings and neighbours within its folder.
///
/// A dashboard's folder is a slash path; each distinct path prefix, down to two levels,
/// is one folder node. The tree is derived, not stored.
///
/// The default folder is flat: its dashboards are only those whose folder path names no
/// folder. Materialized dashboards in the default folder are kept apart as unit views.
/// </summary>
public sealed class DashboardSubmenuTree
{
    private DashboardSubmenuTree(
        IReadOnlyList<DashboardFolderNode> folders,
        IReadOnlyList<DashboardDefinition> rootDashboards,
        IReadOnlyList<DashboardDefinition> unitViews)
    {
        Folders = folders;
        RootDashboards = rootDashboards;
        UnitViews = unitViews;
    }

    public IReadOnlyList<DashboardFolderNode> Folders { get; }

    public IReadOnlyList<DashboardDefinition> RootDashboards { get; }

    /// <summary>
    /// Materialized dashboards filed in the default folder, kept apart from the folders
    /// and the root dashboards.
    /// </summary>
    public IReadOnlyList<DashboardDefinition> UnitViews { get; }

    /// <summary>
    /// Every folder's full path, depth-first.
    /// </summary>
    public IReadOnlyList<string> AllFolderPaths
    {
        // Builds a new list on every read by a pre-order walk, so a parent's path always comes
        // before its children's; for folders a and a/b the result is a, a/b.
        get
        {
            var collected = new List<string>();
            foreach (var folder in Folders)
            {
                Collect(folder, collected);
            }

            return collected;

            static void Collect(DashboardFolderNode folder, List<string> into)
            {
                into.Add(folder.Path);
                foreach (var child in folder.Children)
                {
                    Collect(child, into);
                }
            }
        }
    }

    /// <summary>
    /// The folder node at the given full path, whatever its depth, or null when there is none.
    /// </summary>
    public DashboardFolderNode? Find(string path)
    {
        // A path that fails to normalize, or normalizes to no folder at all, has no node, so both
        // cases return null before any search.
        if (!DashboardFolderPath.TryNormalize(path, out var folder) || folder is null)
        {
            return null;
        }

        return FindWithin(Folders, folder);
    }

    /// <summary>
    /// A root node of the given name that holds the top-level folders and the root dashboards.
    /// </summary>
    public DashboardFolderNode? TopLevel(string name)
    {
        // The root node gets an empty path and depth -1, one above the depth 0 that GetOrCreate
        // gives top-level folders.
        return new DashboardFolderNode(string.Empty, name, -1, Folders, RootDashboards);
    }

    /// <summary>
    /// Groups dashboards into folders. Folders come from the dashboards'
    /// paths and from explicitly declared folders, so an empty folder still shows as a
    /// destination for a new dashboard.
    /// </summary>
    public static DashboardSubmenuTree Create(
        IReadOnlyList<DashboardDefinition> dashboards,
        IReadOnlyList<string>? declaredFolders = null)
    {
        ArgumentNullException.ThrowIfNull(dashboards);

        // Materialized dashboards in the default folder are kept apart as unit views;
        // everything else is grouped by folder in its configured order.
        var shown = dashboards
            .Where(dashboard => !IsUnfiledUnitEntry(dashboard))
            .OrderBy(dashboard => dashboard.Order)
            .ToList();
        // Shown is already in Order sequence, so each folder's dashboards and the root dashboards
        // keep that order; declared folders default to none.
        var (folders, rootDashboards) = Group(shown, declaredFolders ?? Array.Empty<string>());
        var roots = folders;
        var locals = rootDashboards;
        var unfiled = new List<DashboardDefinition>();
        // Unit views come from the unfiltered input and keep its order, since they never pass
        // through the OrderBy above.
        unfiled.AddRange(dashboards.Where(IsUnfiledUnitEntry));
        return new DashboardSubmenuTree(roots, locals, unfiled);
    }

    /// <summary>
    /// The declared folders a tree is grouped from: all of them when folders can be
    /// organized, otherwise only those that still hold a dashboard.
    /// </summary>
    public static IReadOnlyList<string> DeclaredFoldersFor(
        IReadOnlyList<DashboardDefinition> dashboards,
        IReadOnlyList<string> declaredFolders,
        bool canOrganize)
    {
        ArgumentNullException.ThrowIfNull(dashboards);
        ArgumentNullException.ThrowIfNull(declaredFolders);

        // Every given dashboard counts toward keeping a folder, materialized ones included; when
        // organizing is not allowed, a declared folder with no dashboard within it is dropped.
        return canOrganize
            ? declaredFolders
            : declaredFolders
                .Where(folder => dashboards
                    .Any(dashboard => DashboardFolderPath.IsWithin(dashboard.FolderPath, folder)))
                .ToList();
    }

    // True for a materialized dashboard whose folder path names no folder, that is, one
    // placed directly in the default folder.
    private static bool IsUnfiledUnitEntry(DashboardDefinition dashboard)
    {
        // TryNormalize must succeed and yield a null folder; a dashboard whose path fails to
        // normalize is not unfiled, so it stays in the shown set.
        return dashboard.IsMaterialized
            && DashboardFolderPath.TryNormalize(dashboard.FolderPath, out var folder)
            && folder is null;
    }

    /// <summary>
    /// The dashboards filed in the same folder as this one, in their configured order.
    /// Materialized dashboards are left out.
    /// </summary>
    public static IReadOnlyList<DashboardDefinition> Siblings(
        IEnumerable<DashboardDefinition> dashboards,
        DashboardDefinition dashboard)
    {
        ArgumentNullException.ThrowIfNull(dashboards);
        ArgumentNullException.ThrowIfNull(dashboard);

        var siblings = new List<DashboardDefinition>();
        // Compares each dashboard's own folder path, not the two-level node Group files it under;
        // OrderBy is stable, so equal orders keep input order.
        siblings.AddRange(dashboards
            .Where(candidate => !candidate.IsMaterialized
                && DashboardFolderPath.IsSame(candidate.FolderPath, dashboard.FolderPath))
            .OrderBy(candidate => candidate.Order));
        return siblings;
    }

    /// <summary>
    /// The sibling one step before (negative direction) or after (positive) this one,
    /// or null when there is none — at either end of the folder, for a materialized
    /// dashboard, or when the dashboard is not among the given ones.
    /// </summary>
    public static DashboardDefinition? Neighbor(
        IEnumerable<DashboardDefinition> dashboards,
        DashboardDefinition dashboard,
        int direction)
    {
        // Checked before the lookup, because Siblings leaves materialized dashboards out and the
        // index search below could never find one.
        if (dashboard.IsMaterialized)
        {
            return null;
        }

        var siblings = Siblings(dashboards, dashboard);
        // Stays -1 when no sibling shares the dashboard's Id, which makes the range test below
        // return null.
        var index = -1;
        for (var i = 0; i < siblings.Count; i++)
        {
            if (siblings[i].Id == dashboard.Id)
            {
                index = i;
                break;
            }
        }

        // The target is index plus direction: for siblings A, B, C with B at index 1, direction -1
        // gives A and +1 gives C; from C, +1 gives 3, which is out of range, so the result is
        // null.
        var target = index + direction;
        return index >= 0 && target >= 0 && target < siblings.Count
            ? siblings[target]
            : null;
    }

    private static (IReadOnlyList<DashboardFolderNode> Folders,
        IReadOnlyList<DashboardDefinition> RootDashboards) Group(
        IEnumerable<DashboardDefinition> dashboards,
        IEnumerable<string> declaredFolders)
    {
        // Keyed by full path with the shared path comparer, so two spellings the comparer treats
        // as equal land in one folder.
        var builders = new Dictionary<string, FolderBuilder>(DashboardFolderPath.Comparer);
        var roots = new List<FolderBuilder>();
        var local = new List<DashboardDefinition>();

        // Declared folders are created first so they exist even with no dashboards; their final
        // position comes only from the sort in Build.
        foreach (var folder in declaredFolders)
        {
            GetOrCreate(folder);
        }

        foreach (var dashboard in dashboards)
        {
            // A null target means the path has no segments, so the dashboard stays at the root.
            var target = GetOrCreate(dashboard.FolderPath);
            if (target is null)
            {
                local.Add(dashboard);
                continue;
            }

            target.Dashboards.Add(dashboard);
        }

        return (Build(roots), local);

        // Creates the folder and its missing parent, at most two levels deep, returning
        // the deepest one, or null when the path has no segments.
        FolderBuilder? GetOrCreate(string? path)
        {
            FolderBuilder? parent = null;
            string? parentPath = null;
            // Only the first two segments are used, so a dashboard in a/b/c is filed in a/b.
            foreach (var name in DashboardFolderPath.Segments(path).Take(2))
            {
                // The child path is built from the stored path of the parent found in the
                // dictionary, so the first spelling seen for a folder is the one its descendants
                // carry.
                var full = parentPath is null ? name : $"{parentPath}/{name}";
                if (!builders.TryGetValue(full, out var builder))
                {
                    builder = new FolderBuilder(full, name, (parent?.Depth ?? -1) + 1);
                    builders[full] = builder;
                    (parent?.Children ?? roots).Add(builder);
                }

                parent = builder;
                parentPath = builder.Path;
            }

            return parent;
        }
    }

    // Folders are ordered by the earliest order of any dashboard they or their subfolders
    // hold, with the folder name settling ties.
    private static IReadOnlyList<DashboardFolderNode> Build(IReadOnlyList<FolderBuilder> builders)
    {
        var folders = new List<DashboardFolderNode>();
        // A folder with no dashboard anywhere below it has FirstOrder int.MaxValue, so it sorts
        // after all others, and such folders are ordered among themselves by name.
        folders.AddRange(builders
            .OrderBy(builder => builder.FirstOrder)
            .ThenBy(builder => builder.Name, DashboardFolderPath.Comparer)
            .Select(builder => new DashboardFolderNode(
                builder.Path,
                builder.Name,
                builder.Depth,
                Build(builder.Children),
                builder.Dashboards)));
        return folders;
    }

    private static DashboardFolderNode? FindWithin(
        IReadOnlyList<DashboardFolderNode> folders,
        string path)
    {
        foreach (var folder in folders)
        {
            // Matches are checked in pre-order, so a folder is tested before its children and the
            // first match wins.
            if (DashboardFolderPath.IsSame(folder.Path, path))
            {
                return folder;
            }

            if (FindWithin(folder.Children, path) is { } nested)
            {
                return nested;
            }
        }

        return null;
    }

    private sealed class FolderBuilder
    {
        public FolderBuilder(string path, string name, int depth)
        {
            Path = path;
            Name = name;
            Depth = depth;
        }

        public string Path { get; }

        public string Name { get; }

        public int Depth { get; }

        public List<FolderBuilder> Children { get; } = [];

        public List<DashboardDefinition> Dashboards { get; } = [];

        /// <summary>
        /// Recomputed recursively on each read as the smallest Order among the folder's own
        /// dashboards and its children's FirstOrder; a folder holding orders 5 and 9 with a child
        /// holding 3 yields 3, and an empty folder yields int.MaxValue.
        /// </summary>
        public int FirstOrder =>
            Dashboards.Count == 0
                ? Children.Count == 0 ? int.MaxValue : Children.Min(child => child.FirstOrder)
                : Math.Min(Dashboards.Min(dashboard => dashboard.Order),
                    Children.Count == 0 ? int.MaxValue : Children.Min(child => child.FirstOrder));
    }
}
