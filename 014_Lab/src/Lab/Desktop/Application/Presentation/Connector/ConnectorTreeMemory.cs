using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// What the connector tree had selected and expanded, remembered so it can be restored
/// after the tree's nodes have been rebuilt: the folder and server nodes are kept by
/// reference, every other node by its <see cref="ConnectorTreePlace"/> chain.
/// </summary>
public sealed class ConnectorTreeMemory
{
    /// <summary>
    /// The selected node when it is kept by reference (the drivers and servers folders,
    /// <c>ModbusServerNode</c>, <c>OpcUaServerNode</c> and <c>StationBrokerNode</c>).
    /// </summary>
    private readonly object? _keptSelection;

    /// <summary>
    /// The place chain of the selected node, the node first and then its parents up to
    /// its driver, so a node that is gone falls back to its nearest surviving ancestor.
    /// </summary>
    private readonly IReadOnlyList<ConnectorTreePlace> _selection;

    /// <summary>Expanded nodes kept by reference.</summary>
    private readonly IReadOnlyList<object> _keptExpanded;

    /// <summary>Expanded nodes by place.</summary>
    private readonly IReadOnlyList<ConnectorTreePlace> _expanded;

    private ConnectorTreeMemory(
        object? keptSelection,
        IReadOnlyList<ConnectorTreePlace> selection,
        IReadOnlyList<object> keptExpanded,
        IReadOnlyList<ConnectorTreePlace> expanded)
    {
        _keptSelection = keptSelection;
        _selection = selection;
        _keptExpanded = keptExpanded;
        _expanded = expanded;
    }

    /// <summary>
    /// Captures the selection and the expansion against the tree in <paramref name="groups"/>.
    /// </summary>
    public static ConnectorTreeMemory Capture(object? selected, IEnumerable<object> expanded, IReadOnlyList<DriverGroupNode> groups)
    {
        ArgumentNullException.ThrowIfNull(groups);
        return Capture(selected, expanded, node => ConnectorTreePlace.ChainOf(node, groups));
    }

    /// <summary>
    /// Captures against a rebuilt tree: a node still in <paramref name="now"/> by its
    /// current chain, a node no longer there by its chain in <paramref name="before"/>.
    /// </summary>
    public static ConnectorTreeMemory Capture(
        object? selected,
        IEnumerable<object> expanded,
        ConnectorTreeSnapshot before,
        IReadOnlyList<DriverGroupNode> now)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(now);
        return Capture(selected, expanded, node =>
        {
            var chain = ConnectorTreePlace.ChainOf(node, now);
            // An empty chain from the rebuilt tree means the node object was replaced; the
            // snapshot taken before the rebuild still knows where it sat, so its parents can be
            // found again by Id or path.
            return chain is { Count: > 0 } ? chain : before.ChainOf(node);
        });
    }

    private static ConnectorTreeMemory Capture(
        object? selected,
        IEnumerable<object> expanded,
        Func<object, IReadOnlyList<ConnectorTreePlace>> chainOf)
    {
        ArgumentNullException.ThrowIfNull(expanded);

        var keptExpanded = new List<object>();
        var expandedPlaces = new List<ConnectorTreePlace>();
        foreach (var node in expanded)
        {
            if (IsKept(node))
            {
                keptExpanded.Add(node);
            }
            else
            {
                var chain = chainOf(node);
                // A node that cannot be placed in either tree yields an empty chain and is dropped
                // from the expansion instead of throwing on chain[0].
                if (chain is { Count: >= 1 })
                {
                    // The node's own place comes first in its chain.
                    expandedPlaces.Add(chain[0]);
                }
            }
        }

        // Exactly one of the two selection fields carries the selection; a null selection falls
        // through IsKept to chainOf(null), which gives an empty chain, so SelectionIn returns
        // null.
        return new ConnectorTreeMemory(
            keptSelection: IsKept(selected) ? selected : null,
            selection: IsKept(selected) ? Array.Empty<ConnectorTreePlace>() : chainOf(selected),
            keptExpanded: keptExpanded,
            expanded: expandedPlaces);
    }

    /// <summary>
    /// The remembered selection in the fresh tree — the kept object itself, else the
    /// first place of the chain that can still be found (the node itself, else its
    /// nearest surviving ancestor), else null.
    /// </summary>
    public object? SelectionIn(IReadOnlyList<DriverGroupNode> groups)
    {
        ArgumentNullException.ThrowIfNull(groups);
        // Kept nodes are returned as the same objects, so this relies on them surviving the
        // rebuild.
        if (_keptSelection is not null)
        {
            return _keptSelection;
        }
        // The chain runs childmost first, so the first hit is the nearest surviving node; a chain
        // of a device, its folder "A/B" and its driver tries the device, then "A/B", then "A",
        // then the driver.
        foreach (var letter in _selection)
        {
            var node = letter.FindIn(groups);
            if (node is not null)
            {
                return node;
            }
        }
        return null;
    }

    /// <summary>
    /// The remembered expansion in the fresh tree: the kept nodes by reference, the
    /// placed ones through <see cref="ConnectorTreePlace.FindIn"/> (a place that is
    /// gone is simply dropped).
    /// </summary>
    public IReadOnlyList<object> ExpandedIn(IReadOnlyList<DriverGroupNode> groups)
    {
        ArgumentNullException.ThrowIfNull(groups);
        // Copied into a new list so the caller cannot change the remembered kept nodes.
        var result = new List<object>(_keptExpanded);
        foreach (var place in _expanded)
        {
            if (place.FindIn(groups) is { } node)
            {
                result.Add(node);
            }
        }
        return result;
    }

    /// <summary>
    /// These kinds are held by reference because they have no place kind in ConnectorTreePlace; a
    /// chain could not find them again.
    /// </summary>
    private static bool IsKept(object? node) =>
        node is DriversFolderNode or ServersFolderNode or ModbusServerNode or OpcUaServerNode or StationBrokerNode;
}
