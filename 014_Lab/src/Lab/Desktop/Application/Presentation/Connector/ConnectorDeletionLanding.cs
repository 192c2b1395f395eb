using Lab.Desktop.Application.Shell;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// Deleting a node deletes what hangs beneath it, so the tree lands not on the
/// node that was deleted but on the nearest parent still in the tree, with the
/// drivers folder behind anything that could not be reached.
/// </summary>
public static class ConnectorDeletionLanding
{
    /// <summary>
    /// The places above <paramref name="deleted"/>, nearest first, taken before
    /// the delete so the landing can look for them afterwards.
    /// </summary>
    public static IReadOnlyList<ConnectorTreePlace> ParentsOf(
        object deleted, IReadOnlyList<DriverGroupNode> groups)
    {
        ArgumentNullException.ThrowIfNull(deleted);
        ArgumentNullException.ThrowIfNull(groups);

        // The chain starts with the deleted node itself, so skipping one leaves only its parents;
        // a missing chain or a top-level node has none.
        var chain = ConnectorTreePlace.ChainOf(deleted, groups);
        if (chain is null || chain.Count <= 1)
            return [];
        return [.. chain.Skip(1)];
    }

    /// <summary>
    /// The nearest parent that still stands, with every node above it opened.
    /// When none of the parents is left the drivers folder itself is the place
    /// to land.
    /// </summary>
    public static DeletionLanding<object> Of(DriversFolderNode drivers, IReadOnlyList<ConnectorTreePlace> parents)
    {
        ArgumentNullException.ThrowIfNull(drivers);
        ArgumentNullException.ThrowIfNull(parents);

        var groups = drivers.Drivers;

        // Places are resolved after the delete, so a parent removed with the node resolves to null
        // and the next one up is tried.
        if (parents.Select(place => place.FindIn(groups)).FirstOrDefault(row => row is not null)
            is not { } marked)
        {
            // Nothing above survived, so the drivers folder is both the landing and the only node
            // opened.
            return new DeletionLanding<object>(drivers, [drivers]);
        }

        // The chain runs nearest first; reversing it puts the outermost node first so opening
        // proceeds top down, and places that no longer resolve are dropped.
        var open = ConnectorTreePlace.ChainOf(marked, groups)
            .Select(place => place.FindIn(groups))
            .OfType<object>()
            .Reverse();
        return new DeletionLanding<object>(marked, [drivers, ..open]);
    }
}
