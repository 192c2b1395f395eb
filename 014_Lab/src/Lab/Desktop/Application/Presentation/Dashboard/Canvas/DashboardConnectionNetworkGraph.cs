/*
 * Builds and edits dashboard connection networks: graphs of terminals, connection points,
 * junctions and open ends joined by segments that may carry manual waypoints. Every method that
 * edits an existing network first calls Clone and then changes only the copy, so the caller's
 * network object is never edited. Results come back either as a network or as a
 * DashboardConnectionNetworkMutation listing changed networks and removed ones. The network's
 * ConnectionTypeKey is recomputed from the type snapshots of its non-junction nodes whenever an
 * edit can change them. DeleteSegment chains three steps in order: junction normalization, pruning
 * of detached nodes, and splitting into connected pieces.
 */
using Lab.Desktop.Application.Services.Dashboard;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Dashboard.Primitives;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas;

/// <summary>
/// Pure graph operations for dashboard connection networks.  The UI can render
/// and present the operations, but this type contains the schema's authoring
/// rules and can be tested without a browser.
/// </summary>
public static class DashboardConnectionNetworkGraph
{
    /// <summary>
    /// Looks across all given networks for a Terminal node bound to this component and anchor, with
    /// the anchor compared ordinally (case-sensitive); nodes of other kinds never count as
    /// occupying a terminal.
    /// </summary>
    public static bool TerminalIsOccupied(
        IEnumerable<DashboardConnectionNetwork> networks,
        Guid componentId,
        string anchorId)
    {
        return networks
            .SelectMany(static network => network.Nodes)
            .Any(node => node.Kind == DashboardConnectionNodeKind.Terminal &&
                node.ComponentId == componentId &&
                string.Equals(node.AnchorId, anchorId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Creates a new network holding the two terminals and one automatic segment from the first to
    /// the second. The pair type is resolved before any node is built, so a type conflict without
    /// allowUndefined throws before anything exists. Each terminal keeps its own normalized type
    /// snapshot even when the network itself ends up untyped.
    /// </summary>
    public static DashboardConnectionNetwork CreateTerminalConnection(
        Guid dashboardId,
        Guid firstComponentId, string firstAnchorId, double firstX, double firstY,
        DashboardConnectionRole firstRole, DashboardConnectionDirection firstDirection, string? firstType,
        Guid secondComponentId, string secondAnchorId, double secondX, double secondY,
        DashboardConnectionRole secondRole, DashboardConnectionDirection secondDirection, string? secondType,
        bool allowUndefined)
    {
        var typeKey = ResolvePairType(firstType, secondType, allowUndefined);
        var network = NewNetwork(dashboardId, typeKey);
        // NewTerminal validates each side, so an empty component id, a blank anchor or a
        // non-finite position on either terminal throws ArgumentException.
        var first = NewTerminal(dashboardId, network.Id, firstComponentId, firstAnchorId, firstX, firstY, firstRole, firstDirection, firstType);
        var second = NewTerminal(dashboardId, network.Id, secondComponentId, secondAnchorId, secondX, secondY, secondRole, secondDirection, secondType);
        network.Nodes =
        [
            first,
            second
        ];
        network.Segments =
        [
            NewSegment(dashboardId, network.Id, first.Id, second.Id)
        ];
        return network;
    }

    /// <summary>
    /// Creates a terminal joined by one automatic segment to a new bidirectional connection point,
    /// with no type check; the network's type is the terminal type as found in the catalog.
    /// </summary>
    public static DashboardConnectionNetwork CreateTerminalToPointConnection(
        Guid dashboardId,
        Guid componentId, string anchorId, double terminalX, double terminalY,
        DashboardConnectionRole terminalRole, DashboardConnectionDirection terminalDirection, string? terminalType,
        double pointX, double pointY)
    {
        var network = NewNetwork(dashboardId, terminalType);
        var terminal = NewTerminal(dashboardId, network.Id, componentId, anchorId, terminalX, terminalY, terminalRole, terminalDirection, terminalType);
        // The point records the terminal type as given, not the catalog-normalized key used for
        // the terminal and the network.
        var point = new DashboardConnectionNode
        {
            DashboardId = dashboardId,
            NetworkId = network.Id,
            Kind = DashboardConnectionNodeKind.ConnectionPoint,
            X = pointX,
            Y = pointY,
            Role = DashboardConnectionRole.Bidirectional,
            Direction = DashboardConnectionDirection.Bidirectional,
            ConnectionTypeKeySnapshot = terminalType
        };
        network.Nodes = [terminal, point];
        network.Segments = [NewSegment(dashboardId, network.Id, terminal.Id, point.Id)];
        return network;
    }

    /// <summary>
    /// Creates a one-node network with no segments and no type, holding a single bidirectional
    /// connection point; non-finite x or y is refused before anything is built.
    /// </summary>
    public static DashboardConnectionNetwork CreateConnectionPoint(
        Guid dashboardId,
        double x, double y)
    {
        if (!Finite(x, y))
        {
            throw new ArgumentException("A connection point requires finite coordinates.");
        }

        var network = NewNetwork(dashboardId, null);
        network.Nodes =
        [
            new DashboardConnectionNode
            {
                DashboardId = dashboardId,
                NetworkId = network.Id,
                Kind = DashboardConnectionNodeKind.ConnectionPoint,
                X = x,
                Y = y,
                Role = DashboardConnectionRole.Bidirectional,
                Direction = DashboardConnectionDirection.Bidirectional
            }
        ];
        return network;
    }

    /// <summary>
    /// Inserts a junction into an existing segment and hangs a new terminal off it. The segment is
    /// replaced by two halves that meet at the junction, and a third segment runs from the junction
    /// to the terminal, so the junction ends with three segments. Branching is refused on an
    /// untyped network and when the terminal type differs from the network type.
    /// </summary>
    public static DashboardConnectionNetwork BranchFromTerminal(
        DashboardConnectionNetwork source,
        Guid segmentId,
        Guid componentId, string anchorId, double terminalX, double terminalY,
        DashboardConnectionRole terminalRole, DashboardConnectionDirection terminalDirection, string? terminalType,
        double junctionX, double junctionY)
    {
        // Both type checks read the source before cloning, so a refused branch allocates nothing.
        if (source.ConnectionTypeKey is not { } networkType)
        {
            throw new DashboardConfigurationException(DashboardRefusal.For(DashboardRefusalReason.BranchOnUndefinedConnection));
        }
        // The terminal type is compared as passed in, ordinally, without catalog normalization.
        if (!string.Equals(networkType, terminalType, StringComparison.Ordinal))
        {
            throw new DashboardConfigurationException(DashboardRefusal.For(DashboardRefusalReason.BranchTypeNotTheConnectionType));
        }
        var network = Clone(source);
        var existing = network.Segments.FirstOrDefault(segment => segment.Id == segmentId)
            ?? throw new InvalidOperationException("The selected connection segment no longer exists.");
        // The original segment is removed before its halves are added, so the network never holds
        // both the whole segment and its split form.
        network.Segments.Remove(existing);
        var junction = new DashboardConnectionNode
        {
            DashboardId = network.DashboardId,
            NetworkId = network.Id,
            Kind = DashboardConnectionNodeKind.Junction,
            X = junctionX,
            Y = junctionY
        };
        var terminal = NewTerminal(
            network.DashboardId, network.Id, componentId, anchorId,
            terminalX, terminalY, terminalRole, terminalDirection, terminalType);
        network.Nodes.Add(junction);
        network.Nodes.Add(terminal);
        // SplitSegmentAt shares the manual bends of the removed segment between the two halves
        // according to where the junction lies along the route.
        var split = SplitSegmentAt(network, existing, junction);
        network.Segments.Add(split.First);
        network.Segments.Add(split.Second);
        network.Segments.Add(NewSegment(network.DashboardId, network.Id, junction.Id, terminal.Id));
        return network;
    }

    /// <summary>
    /// Attaches a terminal to an existing non-terminal node. An open end, or a connection point
    /// that already has segments, is turned into the terminal in place, keeping its Id and
    /// segments. An isolated connection point or a junction instead gets a new terminal plus a
    /// segment to it. The network type is recomputed afterwards.
    /// </summary>
    public static DashboardConnectionNetwork ConnectTerminalToNode(
        DashboardConnectionNetwork source,
        Guid nodeId,
        Guid componentId, string anchorId, double terminalX, double terminalY,
        DashboardConnectionRole terminalRole, DashboardConnectionDirection terminalDirection, string? terminalType,
        bool allowUndefined)
    {
        var network = Clone(source);
        var endpoint = network.Nodes.FirstOrDefault(node => node.Id == nodeId)
            ?? throw new InvalidOperationException("The selected connection endpoint no longer exists.");
        if (endpoint.Kind == DashboardConnectionNodeKind.Terminal)
        {
            throw new DashboardConfigurationException(DashboardRefusal.For(DashboardRefusalReason.EndpointIsATerminal));
        }
        // Example: an open end always counts as linked; a connection point counts only with at
        // least one segment, so a lone point from CreateConnectionPoint gets a new terminal and
        // segment; a junction never counts and always gets a new terminal.
        var hasExistingLink = endpoint.Kind switch
        {
            DashboardConnectionNodeKind.ConnectionPoint => Degree(network, nodeId) > 0,
            DashboardConnectionNodeKind.OpenEnd => true,
            _ => false
        };
        // A junction on an untyped network is refused with the same reason BranchFromTerminal
        // uses.
        if (endpoint.Kind == DashboardConnectionNodeKind.Junction && network.ConnectionTypeKey is null)
        {
            throw new DashboardConfigurationException(DashboardRefusal.For(DashboardRefusalReason.BranchOnUndefinedConnection));
        }
        // From here the terminal type is the catalog key, or null when Find yields no entry; an
        // unresolved type then fails the junction check below.
        terminalType = ConnectionTypeCatalog.Find(terminalType)?.Key;
        // A junction is checked against the network type; a point or open end is checked against
        // its own snapshot.
        var networkType = endpoint.Kind == DashboardConnectionNodeKind.Junction
            ? network.ConnectionTypeKey
            : endpoint.ConnectionTypeKeySnapshot;
        if (endpoint.Kind == DashboardConnectionNodeKind.Junction && (terminalType is null || !string.Equals(networkType, terminalType, StringComparison.Ordinal)))
        {
            throw new DashboardConfigurationException(DashboardRefusal.For(DashboardRefusalReason.BranchTypeNotTheConnectionType));
        }
        // Example: a connection point with a null snapshot and a terminal of type "A" mismatch, so
        // the attach goes through only with allowUndefined. A junction that reached this line
        // already matched, so the check only affects points and open ends.
        if (networkType is null || terminalType is null || !string.Equals(networkType, terminalType, StringComparison.Ordinal))
        {
            if (!allowUndefined)
            {
                throw new InvalidOperationException("The endpoint and terminal types conflict. Confirm an undefined connection explicitly.");
            }
        }
        // Reusing the endpoint keeps every segment already attached to it; its name is cleared
        // because only connection points carry names.
        if (hasExistingLink)
        {
            endpoint.Kind = DashboardConnectionNodeKind.Terminal;
            endpoint.ComponentId = componentId;
            endpoint.AnchorId = anchorId;
            endpoint.X = terminalX;
            endpoint.Y = terminalY;
            endpoint.Name = null;
            endpoint.Role = terminalRole;
            endpoint.Direction = NormalizeDirection(terminalDirection);
            endpoint.ConnectionTypeKeySnapshot = terminalType;
        }
        else
        {
            // The new segment runs from the existing endpoint to the new terminal.
            var terminal = NewTerminal(network.DashboardId, network.Id, componentId, anchorId, terminalX, terminalY, terminalRole, terminalDirection, terminalType);
            network.Nodes.Add(terminal);
            network.Segments.Add(NewSegment(network.DashboardId, network.Id, endpoint.Id, terminal.Id));
        }
        // Recomputing the type can make the network untyped when an undefined attach brought in a
        // null or different type.
        ResolveNetworkType(network);
        return network;
    }

    /// <summary>
    /// Replaces one segment's route with the given bends, numbered by list position from zero.
    /// Points are checked before cloning, so an empty list or any non-finite bend throws
    /// ArgumentException. The segment becomes manual, its NeedsAdjustment flag is cleared, and its
    /// Revision goes up by one.
    /// </summary>
    public static DashboardConnectionNetwork SetManualRoute(
        DashboardConnectionNetwork source, Guid segmentId,
        IReadOnlyList<(double X, double Y)> points)
    {
        if (points.Count == 0 || points.Any(point => !Finite(point.X, point.Y)))
        {
            throw new ArgumentException("A manual route needs at least one finite bend.", nameof(points));
        }
        var network = Clone(source);
        var segment = network.Segments.FirstOrDefault(candidate => candidate.Id == segmentId)
            ?? throw new InvalidOperationException("The selected connection segment no longer exists.");
        segment.RouteMode = DashboardConnectionRouteMode.Manual;
        segment.NeedsAdjustment = false;
        // Checked arithmetic throws OverflowException at the maximum value instead of wrapping to
        // a negative revision.
        segment.Revision = checked(segment.Revision + 1);
        // New waypoint objects are built, so earlier waypoints and their ids are dropped rather
        // than updated.
        segment.Waypoints = points
            .Select((point, order) => new DashboardConnectionWaypoint { SegmentId = segment.Id, Order = order, X = point.X, Y = point.Y })
            .ToList();
        return network;
    }

    /// <summary>
    /// Returns the segment to automatic routing by dropping all its waypoints, clearing
    /// NeedsAdjustment and bumping Revision, as SetManualRoute does.
    /// </summary>
    public static DashboardConnectionNetwork ResetAutomaticRoute(
        DashboardConnectionNetwork source, Guid segmentId)
    {
        var network = Clone(source);
        var segment = network.Segments.FirstOrDefault(candidate => candidate.Id == segmentId)
            ?? throw new InvalidOperationException("The selected connection segment no longer exists.");
        segment.RouteMode = DashboardConnectionRouteMode.Automatic;
        segment.NeedsAdjustment = false;
        segment.Revision = checked(segment.Revision + 1);
        segment.Waypoints = [];
        return network;
    }

    /// <summary>
    /// Moves a non-terminal node; terminals are refused because they follow their component. Each
    /// manual segment touching the node is flagged NeedsAdjustment and gets a higher revision,
    /// since its stored bends were set for the old position. Automatic segments are left as they
    /// are.
    /// </summary>
    public static DashboardConnectionNetwork MoveNode(DashboardConnectionNetwork source, Guid nodeId, double x, double y)
    {
        if (!Finite(x, y))
        {
            throw new ArgumentException("A connection node needs finite coordinates.");
        }
        var network = Clone(source);
        var node = network.Nodes.FirstOrDefault(candidate => candidate.Id == nodeId)
            ?? throw new InvalidOperationException("The selected connection node no longer exists.");
        if (node.Kind == DashboardConnectionNodeKind.Terminal)
        {
            throw new DashboardConfigurationException(DashboardRefusal.For(DashboardRefusalReason.TerminalMovesWithItsSymbol));
        }
        node.X = x;
        node.Y = y;
        foreach (var incident in network.Segments.Where(segment => segment.StartNodeId == nodeId || segment.EndNodeId == nodeId))
        {
            if (incident.RouteMode == DashboardConnectionRouteMode.Manual)
            {
                incident.NeedsAdjustment = true;
                incident.Revision = checked(incident.Revision + 1);
            }
        }

        return network;
    }

    /// <summary>
    /// Removes a connection point. A point with no segments takes its whole network with it, and
    /// the removal carries the source Id and Revision. A point with segments is demoted to an open
    /// end that keeps its position and segments.
    /// </summary>
    public static DashboardConnectionNetworkMutation RemoveConnectionPoint(
        DashboardConnectionNetwork source, Guid nodeId)
    {
        var network = Clone(source);
        var node = network.Nodes.FirstOrDefault(candidate => candidate.Id == nodeId)
            ?? throw new InvalidOperationException("The selected connection point no longer exists.");
        if (node.Kind != DashboardConnectionNodeKind.ConnectionPoint)
        {
            throw new InvalidOperationException("Only an intentional connection point can be removed this way.");
        }

        var hadSegments = network.Segments.Any(segment => segment.StartNodeId == nodeId || segment.EndNodeId == nodeId);
        if (!hadSegments)
        {
            return new DashboardConnectionNetworkMutation([], [new DashboardConnectionNetworkRemoval(source.Id, source.Revision)]);
        }

        node.Kind = DashboardConnectionNodeKind.OpenEnd;
        node.Name = null;
        node.Role = DashboardConnectionRole.Bidirectional;
        node.Direction = NormalizeDirection(node.Direction);
        // An existing snapshot is kept; only a missing one takes the network's type, which may
        // also be null.
        node.ConnectionTypeKeySnapshot ??= network.ConnectionTypeKey;
        return new DashboardConnectionNetworkMutation([network], []);
    }

    /// <summary>
    /// Sets the name, role, direction and type of a connection point and then recomputes the
    /// network type. A blank name is stored as null, and other names are trimmed. A type for which
    /// the catalog Find yields no entry is stored as null, which leaves the network untyped.
    /// </summary>
    public static DashboardConnectionNetwork UpdateConnectionPoint(
        DashboardConnectionNetwork source, Guid nodeId,
        string? name, string? type, DashboardConnectionRole role,
        DashboardConnectionDirection direction)
    {
        var network = Clone(source);
        var node = network.Nodes.FirstOrDefault(candidate => candidate.Id == nodeId)
            ?? throw new InvalidOperationException("The selected connection point no longer exists.");
        if (node.Kind != DashboardConnectionNodeKind.ConnectionPoint)
        {
            throw new InvalidOperationException("Only an intentional connection point has configurable metadata.");
        }

        node.Name = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        node.Role = role;
        node.Direction = NormalizeDirection(direction);
        node.ConnectionTypeKeySnapshot = ConnectionTypeCatalog.Find(type)?.Key;
        ResolveNetworkType(network);
        return network;
    }

    /// <summary>
    /// Asks the caller for the current type of each bound terminal and carries type changes over to
    /// the connection points. When a terminal's known type changes to another known type, every
    /// connection point holding the old type takes the new one. TryAdd keeps the first mapping per
    /// old type: if one "A" terminal becomes "B" and another becomes "C", points holding "A" become
    /// "B". Junctions and open ends are not remapped.
    /// </summary>
    public static DashboardConnectionNetwork ReconcileTerminalTypes(
        DashboardConnectionNetwork source,
        Func<Guid, string, string?> resolveType)
    {
        ArgumentNullException.ThrowIfNull(resolveType);
        var network = Clone(source);
        var replacements = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var terminal in network.Nodes.Where(node =>
            node.Kind == DashboardConnectionNodeKind.Terminal &&
            node.ComponentId.HasValue && node.AnchorId is not null))
        {
            var previous = ConnectionTypeCatalog.Find(terminal.ConnectionTypeKeySnapshot)?.Key;
            // The resolver's value is stored as returned; only the before-and-after comparison
            // uses catalog keys.
            terminal.ConnectionTypeKeySnapshot = resolveType(terminal.ComponentId!.Value, terminal.AnchorId!);
            var resolved = ConnectionTypeCatalog.Find(terminal.ConnectionTypeKeySnapshot)?.Key;
            if (previous is not null && resolved is not null &&
                !string.Equals(previous, resolved, StringComparison.Ordinal))
            {
                replacements.TryAdd(previous, resolved);
            }
        }
        foreach (var point in network.Nodes.Where(node => node.Kind == DashboardConnectionNodeKind.ConnectionPoint))
        {
            var previous = ConnectionTypeCatalog.Find(point.ConnectionTypeKeySnapshot)?.Key;
            if (previous is not null && replacements.TryGetValue(previous, out var replacement))
            {
                point.ConnectionTypeKeySnapshot = replacement;
            }
        }
        ResolveNetworkType(network);
        return network;
    }

    /// <summary>
    /// Releases one component's terminals whose anchor is no longer in the retained set, or whose
    /// anchor is null. Each such terminal becomes a detached open end, keeping its position and
    /// segments. Only networks that held such a terminal are cloned and returned as changed; other
    /// networks are left out and nothing is removed. Anchors are compared ordinally.
    /// </summary>
    public static DashboardConnectionNetworkMutation ReleaseMissingTerminals(
        IEnumerable<DashboardConnectionNetwork> networks,
        Guid componentId,
        IReadOnlyCollection<string> retainedAnchorIds)
    {
        ArgumentNullException.ThrowIfNull(networks);
        ArgumentNullException.ThrowIfNull(retainedAnchorIds);

        var retained = retainedAnchorIds.ToHashSet(StringComparer.Ordinal);
        var changed = new List<DashboardConnectionNetwork>();
        foreach (var source in networks.Where(network => network.Nodes.Any(node =>
            node.Kind == DashboardConnectionNodeKind.Terminal &&
            node.ComponentId == componentId &&
            (node.AnchorId is null || !retained.Contains(node.AnchorId)))))
        {
            var network = Clone(source);
            foreach (var node in network.Nodes.Where(node =>
                node.Kind == DashboardConnectionNodeKind.Terminal &&
                node.ComponentId == componentId &&
                (node.AnchorId is null || !retained.Contains(node.AnchorId))))
            {
                node.Kind = DashboardConnectionNodeKind.OpenEnd;
                node.ComponentId = null;
                node.AnchorId = null;
                node.Name = null;
                node.Role = DashboardConnectionRole.Bidirectional;
                node.Direction = NormalizeDirection(node.Direction);
                // The released end keeps its own type, or takes the network type when it had none.
                node.ConnectionTypeKeySnapshot ??= network.ConnectionTypeKey;
            }
            changed.Add(network);
        }
        return new DashboardConnectionNetworkMutation(changed, []);
    }

    /// <summary>
    /// Deletes one segment and tidies what is left. Junctions left with two segments are merged
    /// away, a junction with one becomes an open end, and one with none is removed. Then every node
    /// that no longer touches any segment is dropped, including terminals and connection points.
    /// The remainder is split into connected networks.
    /// </summary>
    public static DashboardConnectionNetworkMutation DeleteSegment(
        DashboardConnectionNetwork source, Guid segmentId)
    {
        var network = Clone(source);
        var segment = network.Segments.FirstOrDefault(candidate => candidate.Id == segmentId)
            ?? throw new InvalidOperationException("The selected connection segment no longer exists.");
        network.Segments.Remove(segment);
        NormalizeDanglingJunctions(network);

        var attachedNodeIds = network.Segments
            .SelectMany(segment => new[] { segment.StartNodeId, segment.EndNodeId })
            .ToHashSet();
        // ToList takes a snapshot so nodes can be removed from the collection being filtered.
        foreach (var node in network.Nodes.Where(node => !attachedNodeIds.Contains(node.Id)).ToList())
        {
            network.Nodes.Remove(node);
        }
        // Example: deleting the only segment of a two-terminal network leaves both terminals
        // detached, so both are dropped and the whole network is reported as removed.
        if (network.Nodes.Count == 0)
        {
            return new DashboardConnectionNetworkMutation([], [new DashboardConnectionNetworkRemoval(source.Id, source.Revision)]);
        }
        // The first fragment keeps the source network's Id and Revision; any others come back as
        // new networks.
        return new DashboardConnectionNetworkMutation(SplitDisconnected(network), []);
    }

    /// <summary>
    /// Returns the first network holding the segment and hands that segment out; both are null when
    /// no network has it.
    /// </summary>
    public static DashboardConnectionNetwork? FindNetwork(
        IEnumerable<DashboardConnectionNetwork> networks,
        Guid segmentId,
        out DashboardConnectionSegment? segment)
    {
        foreach (var network in networks)
        {
            segment = network.Segments.FirstOrDefault(candidate => candidate.Id == segmentId);
            if (segment is not null)
            {
                return network;
            }
        }
        segment = null;
        return null;
    }

    /// <summary>
    /// Works like FindNetwork but matches a node id and hands out the node.
    /// </summary>
    public static DashboardConnectionNetwork? FindNetworkForNode(
        IEnumerable<DashboardConnectionNetwork> networks,
        Guid nodeId,
        out DashboardConnectionNode? node)
    {
        foreach (var network in networks)
        {
            node = network.Nodes.FirstOrDefault(candidate => candidate.Id == nodeId);
            if (node is not null)
            {
                return network;
            }
        }
        node = null;
        return null;
    }

    /// <summary>
    /// Copies the network and then sets the owner fields of every child from the copy itself: node
    /// and segment DashboardId and NetworkId, and waypoint SegmentId. Waypoints are also re-sorted
    /// by Order, so code that reads them by list position sees the stored order.
    /// </summary>
    public static DashboardConnectionNetwork Clone(DashboardConnectionNetwork source)
    {
        var clone = source.CreateDetachedCopy();
        foreach (var node in clone.Nodes)
        {
            node.DashboardId = clone.DashboardId;
            node.NetworkId = clone.Id;
        }
        foreach (var segment in clone.Segments)
        {
            segment.DashboardId = clone.DashboardId;
            segment.NetworkId = clone.Id;
            segment.Waypoints = segment.Waypoints.OrderBy(point => point.Order).ToList();
            foreach (var point in segment.Waypoints)
            {
                point.SegmentId = segment.Id;
            }
        }
        return clone;
    }

    /// <summary>
    /// The type is stored as the catalog key, or null when Find yields no entry, which leaves the
    /// network untyped.
    /// </summary>
    private static DashboardConnectionNetwork NewNetwork(Guid dashboardId, string? type)
    {
        return new DashboardConnectionNetwork
        {
            DashboardId = dashboardId,
            ConnectionTypeKey = ConnectionTypeCatalog.Find(type)?.Key
        };
    }

    /// <summary>
    /// Builds a terminal after checking for a non-empty component id, a non-blank anchor and finite
    /// coordinates. An Unspecified direction becomes Bidirectional, and the type is stored as the
    /// catalog key or null.
    /// </summary>
    private static DashboardConnectionNode NewTerminal(
        Guid dashboardId, Guid networkId, Guid componentId, string anchorId,
        double x, double y, DashboardConnectionRole role,
        DashboardConnectionDirection direction, string? type)
    {
        if (componentId == Guid.Empty || string.IsNullOrWhiteSpace(anchorId) || !Finite(x, y))
        {
            throw new ArgumentException("A terminal requires a component, anchor and finite position.");
        }
        return new DashboardConnectionNode
        {
            DashboardId = dashboardId,
            NetworkId = networkId,
            Kind = DashboardConnectionNodeKind.Terminal,
            ComponentId = componentId,
            AnchorId = anchorId,
            X = x,
            Y = y,
            Role = role,
            Direction = NormalizeDirection(direction),
            ConnectionTypeKeySnapshot = ConnectionTypeCatalog.Find(type)?.Key
        };
    }

    /// <summary>
    /// New segments are automatic; callers that need a manual route set it afterwards.
    /// </summary>
    private static DashboardConnectionSegment NewSegment(
        Guid dashboardId, Guid networkId, Guid startNodeId, Guid endNodeId)
    {
        return new DashboardConnectionSegment
        {
            DashboardId = dashboardId,
            NetworkId = networkId,
            StartNodeId = startNodeId,
            EndNodeId = endNodeId,
            RouteMode = DashboardConnectionRouteMode.Automatic
        };
    }

    /// <summary>
    /// Example: ("A","A") gives "A"; ("A", null) or ("A","B") gives null with allowUndefined and
    /// throws without it. Two null types are never treated as matching, because the first type must
    /// resolve.
    /// </summary>
    private static string? ResolvePairType(string? first, string? second, bool allowUndefined)
    {
        first = ConnectionTypeCatalog.Find(first)?.Key;
        second = ConnectionTypeCatalog.Find(second)?.Key;
        if (first is not null && string.Equals(first, second, StringComparison.Ordinal))
        {
            return first;
        }
        if (!allowUndefined)
        {
            throw new InvalidOperationException("The terminals do not resolve to the same connection type. Confirm an undefined connection explicitly.");
        }
        return null;
    }

    /// <summary>
    /// Typing comes only from terminals, connection points and open ends, never from junctions. The
    /// network gets a key only when at least one such node exists and all of them resolve to the
    /// same non-null key. Example: snapshots "A", "A" and null give null; a network holding only
    /// junctions is untyped.
    /// </summary>
    private static void ResolveNetworkType(DashboardConnectionNetwork network)
    {
        var resolved = network.Nodes
            .Where(node => node.Kind is DashboardConnectionNodeKind.Terminal or DashboardConnectionNodeKind.ConnectionPoint or DashboardConnectionNodeKind.OpenEnd)
            .Select(node => ConnectionTypeCatalog.Find(node.ConnectionTypeKeySnapshot)?.Key)
            .ToList();
        network.ConnectionTypeKey = resolved.Count > 0 && resolved.All(type => type is not null) &&
            resolved.Distinct(StringComparer.Ordinal).Count() == 1
            ? resolved[0]
            : null;
    }

    /// <summary>
    /// Each pass searches again from scratch because every change alters degrees. Every pass either
    /// removes the junction it found or turns it into an open end, so the loop ends once no
    /// junction with two or fewer segments is left.
    /// </summary>
    private static void NormalizeDanglingJunctions(DashboardConnectionNetwork network)
    {
        while (network.Nodes.FirstOrDefault(node =>
            node.Kind == DashboardConnectionNodeKind.Junction && Degree(network, node.Id) <= 2) is { } junction)
        {
            var incidentSegments = network.Segments
                .Where(segment => segment.StartNodeId == junction.Id || segment.EndNodeId == junction.Id)
                .ToList();
            if (incidentSegments.Count == 2)
            {
                var firstOther = Other(incidentSegments[0], junction.Id);
                var secondOther = Other(incidentSegments[1], junction.Id);
                // A junction with two segments is replaced by one segment between the two outer
                // nodes, keeping any manual route through the junction's position.
                var merged = MergeAcrossJunction(network, incidentSegments[0], firstOther, incidentSegments[1], secondOther, junction);
                network.Segments.Remove(incidentSegments[0]);
                network.Segments.Remove(incidentSegments[1]);
                network.Segments.Add(merged);
                network.Nodes.Remove(junction);
            }
            else if (incidentSegments.Count == 1)
            {
                // A junction with a single segment is kept as an open end so the wire's visible
                // end stays, typed with the network's current key.
                junction.Kind = DashboardConnectionNodeKind.OpenEnd;
                junction.Role = DashboardConnectionRole.Bidirectional;
                junction.Direction = DashboardConnectionDirection.Bidirectional;
                junction.ConnectionTypeKeySnapshot = network.ConnectionTypeKey;
            }
            else
            {
                network.Nodes.Remove(junction);
            }
        }
    }

    /// <summary>
    /// Finds connected pieces by breadth-first search over node ids and builds one network per
    /// piece. The piece found first, starting from whichever id the HashSet enumerates first, keeps
    /// the original network Id, Revision and node, segment and waypoint ids. Every other piece gets
    /// fresh Guids and Revision 0.
    /// </summary>
    private static IReadOnlyList<DashboardConnectionNetwork> SplitDisconnected(DashboardConnectionNetwork network)
    {
        var segmentById = network.Segments.ToDictionary(segment => segment.Id);
        var remaining = network.Nodes.Select(node => node.Id).ToHashSet();
        var components = new List<HashSet<Guid>>();
        while (remaining.Count > 0)
        {
            var component = new HashSet<Guid>();
            var queue = new Queue<Guid>();
            queue.Enqueue(remaining.First());
            while (queue.TryDequeue(out var nodeId))
            {
                // A node can be queued more than once through different segments; a failed Add
                // skips the repeat.
                if (!component.Add(nodeId))
                {
                    continue;
                }
                remaining.Remove(nodeId);
                foreach (var incident in segmentById.Values.Where(candidate => candidate.StartNodeId == nodeId || candidate.EndNodeId == nodeId))
                {
                    queue.Enqueue(Other(incident, nodeId));
                }
            }
            components.Add(component);
        }

        var result = new List<DashboardConnectionNetwork>(components.Count);
        for (var index = 0; index < components.Count; index++)
        {
            var nodeIds = components[index];
            var preserveIds = index == 0;
            // This maps old node ids to the ids used in the fragment: the same ids for the first
            // piece and fresh ones for the rest, so segment endpoints can be rewritten
            // consistently.
            var remappedNodeIds = nodeIds.ToDictionary(
                nodeId => nodeId,
                nodeId => preserveIds ? nodeId : Guid.NewGuid());
            var fragment = new DashboardConnectionNetwork(network)
            {
                Id = preserveIds ? network.Id : Guid.NewGuid(),
                DashboardId = network.DashboardId,
                Revision = preserveIds ? network.Revision : 0
            };
            fragment.Nodes = network.Nodes
                .Where(node => nodeIds.Contains(node.Id))
                .Select(node => CloneNode(node, fragment.Id, remappedNodeIds[node.Id]))
                .ToList();
            // A search component is closed under segments, so each segment has both ends in
            // exactly one component and lands in exactly one fragment.
            fragment.Segments = network.Segments
                .Where(segment => nodeIds.Contains(segment.StartNodeId) && nodeIds.Contains(segment.EndNodeId))
                .Select(segment => CloneSegment(segment, fragment.Id, fragment.DashboardId,
                    preserveIds ? segment.Id : Guid.NewGuid(),
                    remappedNodeIds[segment.StartNodeId], remappedNodeIds[segment.EndNodeId], preserveIds))
                .ToList();
            result.Add(fragment);
        }

        return result;
    }

    /// <summary>
    /// Copies a node under a new id and owning network; DashboardId stays as copied.
    /// </summary>
    private static DashboardConnectionNode CloneNode(
        DashboardConnectionNode node, Guid networkId, Guid nodeId)
    {
        var clone = node.CreateDetachedCopy();
        clone.Id = nodeId;
        clone.NetworkId = networkId;
        return clone;
    }

    /// <summary>
    /// Copies a segment with new ownership and endpoints, sorting waypoints by Order. Waypoint ids
    /// are regenerated unless preserveWaypointIds is set, so only the first fragment keeps the
    /// original ids.
    /// </summary>
    private static DashboardConnectionSegment CloneSegment(
        DashboardConnectionSegment segment, Guid networkId, Guid dashboardId,
        Guid segmentId, Guid startNodeId, Guid endNodeId, bool preserveWaypointIds)
    {
        var clone = segment.CreateDetachedCopy();
        clone.Id = segmentId;
        clone.DashboardId = dashboardId;
        clone.NetworkId = networkId;
        clone.StartNodeId = startNodeId;
        clone.EndNodeId = endNodeId;
        clone.Waypoints = clone.Waypoints.OrderBy(point => point.Order).ToList();
        foreach (var point in clone.Waypoints)
        {
            if (!preserveWaypointIds)
            {
                point.Id = Guid.NewGuid();
            }
            point.SegmentId = segmentId;
        }
        return clone;
    }

    /// <summary>
    /// Counts the segments that start or end at the node.
    /// </summary>
    private static int Degree(DashboardConnectionNetwork network, Guid nodeId)
    {
        return network.Segments.Count(segment => segment.StartNodeId == nodeId || segment.EndNodeId == nodeId);
    }

    /// <summary>
    /// Returns the segment's opposite end; when nodeId is the end node, or neither end, the start
    /// node is returned.
    /// </summary>
    private static Guid Other(DashboardConnectionSegment segment, Guid nodeId)
    {
        return segment.StartNodeId == nodeId ? segment.EndNodeId : segment.StartNodeId;
    }

    /// <summary>
    /// Builds the one segment that replaces the two segments meeting at a removed junction, running
    /// from the first outer node to the second. When neither side is manual the result stays
    /// automatic with no bends. Otherwise the route reads the first side's bends from its outer
    /// node to the junction, then the junction position, then the second side's bends onward,
    /// dropping non-finite points. Example: first stored junction→A with bends [p1,p2], second
    /// automatic: the result runs from A with bends [p2,p1,J].
    /// </summary>
    private static DashboardConnectionSegment MergeAcrossJunction(
        DashboardConnectionNetwork network,
        DashboardConnectionSegment first, Guid firstOther,
        DashboardConnectionSegment second, Guid secondOther,
        DashboardConnectionNode junction)
    {
        var merged = NewSegment(network.DashboardId, network.Id, firstOther, secondOther);
        if (first.RouteMode != DashboardConnectionRouteMode.Manual &&
            second.RouteMode != DashboardConnectionRouteMode.Manual)
        {
            return merged;
        }

        var points = OrientedWaypoints(first, firstOther, junction.Id)
            .Concat([(junction.X, junction.Y)])
            .Concat(OrientedWaypoints(second, junction.Id, secondOther))
            .Where(point => Finite(point.X, point.Y))
            .ToList();
        merged.RouteMode = DashboardConnectionRouteMode.Manual;
        // The merged revision is one more than the higher of the two, so it is above both removed
        // segments.
        merged.Revision = checked(Math.Max(first.Revision, second.Revision) + 1);
        merged.NeedsAdjustment = first.NeedsAdjustment || second.NeedsAdjustment;
        merged.Waypoints = points
            .Select((point, order) => new DashboardConnectionWaypoint
            {
                SegmentId = merged.Id,
                Order = order,
                X = point.X,
                Y = point.Y
            })
            .ToList();
        return merged;
    }

    /// <summary>
    /// Cuts a segment at a junction into a start→junction half and a junction→end half. For a
    /// manual route, the full polyline runs start node, ordered bends, end node, and the leg
    /// closest to the junction decides the cut; on a tie the earlier leg wins, because only a
    /// strictly smaller distance replaces the best.
    /// </summary>
    private static (DashboardConnectionSegment First, DashboardConnectionSegment Second) SplitSegmentAt(
        DashboardConnectionNetwork network,
        DashboardConnectionSegment source,
        DashboardConnectionNode junction)
    {
        var first = NewSegment(network.DashboardId, network.Id, source.StartNodeId, junction.Id);
        var second = NewSegment(network.DashboardId, network.Id, junction.Id, source.EndNodeId);
        if (source.RouteMode != DashboardConnectionRouteMode.Manual)
        {
            return (first, second);
        }

        // First throws InvalidOperationException if either endpoint node is missing from the
        // network.
        var startNode = network.Nodes.First(node => node.Id == source.StartNodeId);
        var endNode = network.Nodes.First(node => node.Id == source.EndNodeId);
        var points = new List<(double X, double Y)> { (startNode.X, startNode.Y) };
        points.AddRange(source.Waypoints.OrderBy(point => point.Order).Select(point => (point.X, point.Y)));
        points.Add((endNode.X, endNode.Y));

        var bestIndex = 0;
        var bestDistance = double.PositiveInfinity;
        for (var index = 0; index < points.Count - 1; index++)
        {
            var distance = DistanceToSegment(junction.X, junction.Y,
                points[index].X, points[index].Y, points[index + 1].X, points[index + 1].Y);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                bestIndex = index;
            }
        }

        // Example: polyline [S,w0,w1,E] with leg 1 (w0→w1) closest: the first half gets
        // Skip(1).Take(1) = [w0], and the second gets Skip(2).Take(4−1−2) = [w1]. With leg 0
        // closest, the first half gets no bends and stays automatic, and the second gets [w0,w1].
        ApplySplitWaypoints(first, points.Skip(1).Take(bestIndex).ToList(), source);
        ApplySplitWaypoints(second, points.Skip(bestIndex + 1).Take(points.Count - bestIndex - 2).ToList(), source);
        return (first, second);
    }

    /// <summary>
    /// A half with no bends is left automatic; otherwise it becomes manual with the bends
    /// renumbered from zero and the source's NeedsAdjustment flag.
    /// </summary>
    private static void ApplySplitWaypoints(
        DashboardConnectionSegment target,
        IReadOnlyList<(double X, double Y)> points,
        DashboardConnectionSegment source)
    {
        if (points.Count == 0)
        {
            return;
        }
        target.RouteMode = DashboardConnectionRouteMode.Manual;
        target.NeedsAdjustment = source.NeedsAdjustment;
        target.Waypoints = points
            .Select((point, order) => new DashboardConnectionWaypoint
            {
                SegmentId = target.Id,
                Order = order,
                X = point.X,
                Y = point.Y
            })
            .ToList();
    }

    /// <summary>
    /// Returns the distance from a point to a line segment, not to the infinite line, by clamping
    /// the projection to [0,1]. Example: point (5,5) against (0,0)–(10,0) projects to 0.5 and
    /// nearest (5,0), giving 5; point (15,0) projects to 1.5, is clamped to 1, and is 5 from
    /// (10,0). A zero-length leg falls back to the distance from its start.
    /// </summary>
    private static double DistanceToSegment(double pointX, double pointY, double startX, double startY, double endX, double endY)
    {
        var deltaX = endX - startX;
        var deltaY = endY - startY;
        var lengthSquared = deltaX * deltaX + deltaY * deltaY;
        if (lengthSquared <= double.Epsilon)
        {
            return Math.Sqrt(Math.Pow(pointX - startX, 2) + Math.Pow(pointY - startY, 2));
        }
        var projection = Math.Clamp(((pointX - startX) * deltaX + (pointY - startY) * deltaY) / lengthSquared, 0, 1);
        var nearestX = startX + projection * deltaX;
        var nearestY = startY + projection * deltaY;
        return Math.Sqrt(Math.Pow(pointX - nearestX, 2) + Math.Pow(pointY - nearestY, 2));
    }

    /// <summary>
    /// Returns bends in stored Order when the segment runs exactly from fromNodeId to toNodeId; in
    /// every other case they are reversed.
    /// </summary>
    private static IEnumerable<(double X, double Y)> OrientedWaypoints(
        DashboardConnectionSegment segment, Guid fromNodeId, Guid toNodeId)
    {
        var points = segment.Waypoints
            .OrderBy(point => point.Order)
            .Select(point => (point.X, point.Y));
        return segment.StartNodeId == fromNodeId && segment.EndNodeId == toNodeId
            ? points
            : points.Reverse();
    }

    /// <summary>
    /// Unspecified becomes Bidirectional, so stored nodes never carry Unspecified through this
    /// path.
    /// </summary>
    private static DashboardConnectionDirection NormalizeDirection(DashboardConnectionDirection direction)
    {
        return direction == DashboardConnectionDirection.Unspecified
            ? DashboardConnectionDirection.Bidirectional
            : direction;
    }

    /// <summary>
    /// Rejects NaN and either infinity on either axis.
    /// </summary>
    private static bool Finite(double x, double y) => double.IsFinite(x) && double.IsFinite(y);
}
