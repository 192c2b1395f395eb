/*
 * Finds where the cursor should land after a dashboard is deleted, climbing from the deleted
 * dashboard's parent folder. Each candidate path, from the normalized parent up through its
 * ancestors, is tried against the tree with DeletionLandings.Of. The first match gives the page
 * path and the paths of the folders to open. The result is null if the parent cannot be normalized
 * or no candidate exists in the tree.
 */
using System;
using System.Linq;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;

namespace Lab.Desktop.Application.Presentation.Dashboard;

    /// <summary>
    /// Где окажется курсор после удаления дашборда: на ближайшем уцелевшем
    /// предке родителя, как в обозревателе файлов. Только пути, без дерева.
    /// </summary>
    public static class DashboardDeletionLanding
    {
        public static DeletionLanding<string>? Of(DashboardSubmenuTree tree, string? parentFolder)
        {
            ArgumentNullException.ThrowIfNull(tree);
            if (!DashboardFolderPath.TryNormalize(parentFolder, out var parent)) return null;

            for (var candidate = parent; candidate is not null; candidate = DashboardFolderPath.Parent(candidate))
            {
                // A for-loop variable is one variable shared by every iteration. This copy fixes
                // the path for the predicate even if the lambda is kept and called later.
                var wanted = candidate;
                var landing = DeletionLandings.Of(tree.Folders, node => node.Children,
                    node => DashboardFolderPath.IsSame(node.Path, wanted));
                if (landing is null) continue;

                return new DeletionLanding<string>(landing.Page.Path, [.. landing.Open.Select(node => node.Path)]);
            }
            return null;
        }
    }
