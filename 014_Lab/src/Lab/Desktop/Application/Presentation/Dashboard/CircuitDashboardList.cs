namespace Lab.Desktop.Application.Presentation.Dashboard;

using System;
using System.Collections.Generic;
using System.Linq;
using Admission;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;

/// <summary>
/// The circuit's per-user memo of the shared dashboard catalog. It holds the entries the user's
/// grant test admits, the declared folders they reach and the submenu tree built from both. The
/// catalog is shared BY REFERENCE, never copied. The memo only remembers which inputs the current
/// result was built from and rebuilds when any of them differs.
/// </summary>
public sealed class CircuitDashboardList
{
    /// <summary>
    /// Held only to compare references against the next Read; never read for data.
    /// </summary>
    private IReadOnlyList<DashboardDefinition>? _catalog;
    private IReadOnlyList<string>? _declaredFolders;

    private long _revision;
    private bool _canOrganize;
    /// <summary>
    /// False until the first Read and after Invalidate, so the cached inputs are ignored until a
    /// rebuild.
    /// </summary>
    private bool _cut;

    /// <summary>The circuit's visible catalog — the shared catalog's entries the given grant test admits, in
    /// catalog order.</summary>
    public IReadOnlyList<DashboardDefinition> Visible { get; private set; } = [];

    /// <summary>Declared folders reachable by <see cref="Visible"/> (see
    /// <see cref="DashboardSubmenuTree.DeclaredFoldersFor"/>).</summary>
    public IReadOnlyList<string> DeclaredFolders { get; private set; } = [];

    /// <summary>The submenu tree over <see cref="Visible"/> and
    /// <see cref="DeclaredFolders"/>.</summary>
    public DashboardSubmenuTree Tree { get; private set; } = DashboardSubmenuTree.Create([], null);

    /// <summary>
    /// Guarded read — the single entry every connected view uses. A no-op when the memo already
    /// holds a result built from the same catalog instance, the same declared-folder instance, the
    /// same revision and the same organizer capability. Otherwise the visible list, the declared
    /// folders and the tree are rebuilt.
    /// </summary>
    /// <param name="catalog">The shared catalog — the SAME instance every member holds (shared by
    /// reference, never copied).</param>
    /// <param name="declaredFolders">The shared declared-folder list.</param>
    /// <param name="canSee">Per-user grant test.</param>
    /// <param name="canOrganize">Organizer capability.</param>
    /// <param name="revision">The cut's version; 0 = no version to compare.</param>
    public void Read(
        IReadOnlyList<DashboardDefinition> catalog,
        IReadOnlyList<string> declaredFolders,
        Func<DashboardDefinition, bool> canSee,
        bool canOrganize,
        long revision = 0)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(declaredFolders);
        ArgumentNullException.ThrowIfNull(canSee);

        // Identity, not contents: a catalog or folder list mutated in place keeps the same
        // reference and is not noticed, so a caller changing contents must pass a new instance,
        // bump the revision or call Invalidate.
        if (_cut
            && ReferenceEquals(_catalog, catalog)
            && ReferenceEquals(_declaredFolders, declaredFolders)
            && _revision == revision
            && _canOrganize == canOrganize)
        {
            return;
        }

        // Inputs are recorded before the rebuild, so if canSee or the tree builders throw, the
        // next Read with the same inputs returns early and the old result stays.
        _catalog = catalog;
        _declaredFolders = declaredFolders;
        _revision = revision;
        _canOrganize = canOrganize;
        _cut = true;

        var visible = new List<DashboardDefinition>();
        visible.AddRange(catalog.Where(canSee));
        // Visible is wrapped over a list no one else holds, so callers cannot cast it back and
        // alter the memo.
        Visible = new ListReadOnlyWrapper<DashboardDefinition>(visible);
        // Folders depend on the visible entries and on canOrganize, so they must be derived after
        // Visible and before the tree.
        DeclaredFolders = DashboardSubmenuTree.DeclaredFoldersFor(Visible, declaredFolders, canOrganize);
        Tree = DashboardSubmenuTree.Create(Visible, DeclaredFolders);
    }

    /// <summary>Forgets the cut membership only (the result stays), so that the NEXT
    /// <see cref="Read"/> rebuilds it.</summary>
    public void Invalidate() => _cut = false;
}
