namespace Lab.Desktop.Web.Components.Shared.Navigation;

/// <summary>
/// The two sweeps a menu's tree-level rows make: every branch open, or every branch closed.
/// Caller-owned state: a <c>CollectionMaster</c> writes its own renders out, and this is only
/// the rule for walking them.
/// </summary>
/// <typeparam name="TItem">The tree's own item type.</typeparam>
/// <remarks>
/// Expanding is its own row next to collapsing, but both sweeps are one recursive walk.
/// </remarks>
public sealed class TreeExpansion<TItem> : ITreeExpansion
{
    private readonly Func<IReadOnlyList<TItem>> _roots;
    private readonly Func<TItem, IReadOnlyList<TItem>> _children;
    private readonly Func<TItem, bool> _hasChildren;
    private readonly Action<TItem, bool> _setExpanded;
    private readonly Action _redraw;

    public TreeExpansion(
        Func<IReadOnlyList<TItem>> roots,
        Func<TItem, IReadOnlyList<TItem>> children,
        Func<TItem, bool> hasChildren,
        Action<TItem, bool> setExpanded,
        Action redraw)
    {
        ArgumentNullException.ThrowIfNull(roots);
        ArgumentNullException.ThrowIfNull(children);
        ArgumentNullException.ThrowIfNull(hasChildren);
        ArgumentNullException.ThrowIfNull(setExpanded);
        ArgumentNullException.ThrowIfNull(redraw);

        _roots = roots;
        _children = children;
        _hasChildren = hasChildren;
        _setExpanded = setExpanded;
        _redraw = redraw;
    }

    /// <inheritdoc />
    public bool HasBranches
    {
        get
        {
            // Only the roots are looked at: a tree whose roots are all leaves reports no branches.
            foreach (var item in _roots())
            {
                if (_hasChildren(item)) return true;
            }

            return false;
        }
    }

    /// <inheritdoc />
    public void ExpandAll() => Sweep(expanded: true);

    /// <inheritdoc />
    public void CollapseAll() => Sweep(expanded: false);

    /// <summary>
    /// Writes every branch the same way and redraws once: redrawing per item would step
    /// through states the tree never holds between the two clicks.
    /// </summary>
    private void Sweep(bool expanded)
    {
        // Roots are fetched fresh on every sweep, so items added since construction are included.
        Walk(_roots(), expanded);
        _redraw();
    }

    private void Walk(IReadOnlyList<TItem> items, bool expanded)
    {
        foreach (var item in items)
        {
            // Leaves are never written, and their children are never asked for.
            if (!_hasChildren(item)) continue;

            _setExpanded(item, expanded);
            // Recursion goes as deep as the tree, so the call stack has to hold every level of
            // nesting.
            Walk(_children(item), expanded);
        }
    }
}
