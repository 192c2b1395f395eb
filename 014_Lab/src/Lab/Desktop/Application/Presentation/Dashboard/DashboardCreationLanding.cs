/*
 * Works out where the cursor lands after a dashboard is created. If the dashboard sits at the
 * root, the result has no folder and nothing to open. Otherwise a depth-first search finds the
 * first folder that holds the id and collects the folder paths from the top level down to it. The
 * result is null when the id is in no folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lab.Desktop.Application.Presentation.Dashboard;

    /// <summary>
    /// Где курсор после создания дашборда: в корне, если дашборд лежит там,
    /// иначе в папке, где он лежит; путь до этой папки раскрывается.
    /// </summary>
    public static class DashboardCreationLanding
    {
        public static DashboardLanding? Of(DashboardSubmenuTree tree, Guid created)
        {
            ArgumentNullException.ThrowIfNull(tree);
            if (tree.RootDashboards.Any(dashboard => dashboard.Id == created))
                return new DashboardLanding(null, created, Array.Empty<string>());

            var pathOfManaged = new List<string>();
            var node = FindNode(tree.Folders, pathOfManaged);
            return node is null ? null : new DashboardLanding(node.Path, created, pathOfManaged);

            DashboardFolderNode? FindNode(IReadOnlyList<DashboardFolderNode> level, List<string> path)
            {
                foreach (var folder in level)
                {
                    path.Add(folder.Path);
                    // A folder's own dashboards are checked before its children are searched, so
                    // the shallowest folder holding the id wins.
                    if (folder.Dashboards.Any(dashboard => dashboard.Id == created)) return folder;

                    var deeper = FindNode(folder.Children, path);
                    if (deeper is not null) return deeper;

                    path.RemoveAt(path.Count - 1);
                }
                return null;
            }
        }
    }
