namespace Lab.Desktop.Web.Components.Shared.Navigation;

/// <summary>
/// A tree's two sweeps as a menu sees them — <see cref="TreeExpansion{TItem}"/>'s job
/// without the item type, because a menu serves every tree the application has rather
/// than one <c>CollectionMaster</c>.
/// </summary>
public interface ITreeExpansion
{
    /// <summary>Whether any item anywhere carries children; a leaf cannot change, so neither sweep applies.</summary>
    bool HasBranches { get; }

    /// <summary>Open every item that has children, and everything under it.</summary>
    void ExpandAll();

    /// <summary>Close every item that has children, and everything under them.</summary>
    void CollapseAll();
}
