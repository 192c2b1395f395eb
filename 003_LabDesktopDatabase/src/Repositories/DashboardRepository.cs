/*
 * Loads, saves and deletes dashboards together with their components and connection networks
 * (nodes, segments and segment waypoints) through an EF Core context. Reads share one split-query
 * include graph and are not tracked. SaveAsync first gives the incoming graph ids and foreign keys
 * and detaches its navigation references, then, inside a transaction, either adds it or merges it
 * child by child into the tracked copy; in a finally block it clears the change tracker and puts
 * the detached references back. DeleteAsync removes each network's waypoints, segments and nodes
 * explicitly before removing the dashboard.
 */
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Repository;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Lab.Desktop.Database.Repositories;

internal sealed class DashboardRepository : IDashboardRepository
{
    /// <summary>
    /// Every query and change goes through this one context; SaveAsync clears its change tracker
    /// when it finishes, DeleteAsync does not.
    /// </summary>
    private readonly ConfigDbContext _context;

    public DashboardRepository(ConfigDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Untracked, so the returned graphs are detached and can be edited and passed back to
    /// SaveAsync.
    /// </summary>
    public async Task<IReadOnlyList<DashboardDefinition>> GetAllAsync(
        CancellationToken cancellationToken = default) =>
        await AggregateQuery()
            .AsNoTracking()
            .OrderBy(dashboard => dashboard.Order)
            .ToListAsync(cancellationToken);

    /// <summary>
    /// Returns null when no dashboard has this id.
    /// </summary>
    public async Task<DashboardDefinition?> GetAsync(
        Guid id,
        CancellationToken cancellationToken = default) =>
        await AggregateQuery()
            .AsNoTracking()
            .FirstOrDefaultAsync(dashboard => dashboard.Id == id, cancellationToken);

    public async Task SaveAsync(
        DashboardDefinition dashboard,
        CancellationToken cancellationToken = default)
    {
        // Records each navigation reference that normalization sets to null, so the caller's graph
        // gets its references back afterwards; the ids and foreign keys written by normalization
        // stay changed.
        var navigations = new SuspendedNavigations();

        try
        {
            // Runs before the lookup so an empty id has already been replaced: a dashboard with
            // Guid.Empty gets a new Guid, finds no match and is added.
            Normalize(dashboard, navigations);
            await using var transaction = await
                _context.Database.BeginTransactionAsync(cancellationToken);

            // Tracked query, unlike the reads, so the merge below is detected by SaveChangesAsync.
            var existing = await AggregateQuery()
                .FirstOrDefaultAsync(
                    candidate => candidate.Id == dashboard.Id,
                    cancellationToken);

            if (existing is null)
            {
                // Add follows the still-populated child collections, and with references cleared
                // EF relates the children through the foreign keys set in Normalize.
                await _context.Dashboards.AddAsync(dashboard, cancellationToken);
            }
            else
            {
                existing.CopyStateFrom(dashboard);
                SyncConnectionNetworks(existing, dashboard, navigations);
                SyncComponents(existing, dashboard, navigations);
            }

            await _context.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        finally
        {
            // Runs on failure too, so a half-applied merge is not left tracked for the next call;
            // the references are restored only after tracking stops.
            _context.ChangeTracker.Clear();
            navigations.Restore();
        }
    }

    public async Task DeleteAsync(
        Guid id,
        CancellationToken cancellationToken = default)
    {
        await using var transaction = await
            _context.Database.BeginTransactionAsync(cancellationToken);

        var existing = await AggregateQuery()
            .FirstOrDefaultAsync(
                dashboard => dashboard.Id == id,
                cancellationToken);

        if (existing is null)
        {
            // A missing dashboard is not an error: the empty transaction is committed and nothing
            // is deleted.
            await transaction.CommitAsync(cancellationToken);
            return;
        }

        // Iterates a copy because RemoveNetwork removes the network from this collection.
        foreach (var network in existing.ConnectionNetworks.ToList())
        {
            RemoveNetwork(existing, network);
        }

        _context.Dashboards.Remove(existing);
        await _context.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Split query loads each included collection with its own SQL query; ConnectionNetworks is
    /// included twice so both branches, Nodes and Segments with Waypoints, are loaded.
    /// </summary>
    private IQueryable<DashboardDefinition> AggregateQuery() =>
        _context.Dashboards
            .AsSplitQuery()
            .Include(dashboard => dashboard.Components)
            .Include(dashboard => dashboard.ConnectionNetworks)
            .ThenInclude(network => network.Nodes)
            .Include(dashboard => dashboard.ConnectionNetworks)
            .ThenInclude(network => network.Segments)
            .ThenInclude(segment => segment.Waypoints);

    /// <summary>
    /// Matches by id; each matched entry is removed from the dictionary, so only new components
    /// remain for the add loop. Example: existing {A, B}, incoming {B, C} deletes A, copies B's
    /// state and adds C. Duplicate incoming ids make ToDictionary throw.
    /// </summary>
    private void SyncComponents(
        DashboardDefinition existing,
        DashboardDefinition incoming,
        SuspendedNavigations navigations)
    {
        var incomingById = incoming.Components.ToDictionary(component => component.Id);

        // Iterates a copy because unmatched components are removed from the collection inside the
        // loop.
        foreach (var current in existing.Components.ToList())
        {
            if (incomingById.Remove(current.Id, out var update))
            {
                current.CopyStateFrom(update);
            }
            else
            {
                existing.Components.Remove(current);
                _context.DashboardComponents.Remove(current);
            }
        }

        foreach (var added in incomingById.Values)
        {
            added.DashboardId = existing.Id;
            // Detaches the component's Dashboard reference, recording it for restore when it is
            // not already null.
            navigations.Clear(added.Dashboard, value => added.Dashboard = value);
            _context.DashboardComponents.Add(added);
            existing.Components.Add(added);
        }
    }

    private void SyncConnectionNetworks(
        DashboardDefinition existing,
        DashboardDefinition incoming,
        SuspendedNavigations navigations)
    {
        var incomingById = incoming.ConnectionNetworks
            .ToDictionary(network => network.Id);

        foreach (var current in existing.ConnectionNetworks.ToList())
        {
            // Networks missing from the incoming dashboard are deleted with all their children.
            if (!incomingById.Remove(current.Id, out var update))
            {
                RemoveNetwork(existing, current);
                continue;
            }

            current.CopyStateFrom(update);
            SyncNetworkChildren(current, update, existing, navigations);
        }

        foreach (var added in incomingById.Values)
        {
            // Points the new network's keys, and those of its nodes, segments and waypoints, at
            // the tracked dashboard.
            NormalizeNetwork(added, existing.Id, navigations);
            _context.DashboardConnectionNetworks.Add(added);
            existing.ConnectionNetworks.Add(added);
        }
    }

    /// <summary>
    /// Segments are matched first but updated only after nodes are synced, because StartNode and
    /// EndNode are looked up in current.Nodes, which must by then hold the added nodes and no
    /// removed ones.
    /// </summary>
    private void SyncNetworkChildren(
        DashboardConnectionNetwork current,
        DashboardConnectionNetwork incoming,
        DashboardDefinition dashboard,
        SuspendedNavigations navigations)
    {
        var incomingSegmentsById = incoming.Segments
            .ToDictionary(segment => segment.Id);
        var matchingSegments = new Dictionary<Guid, DashboardConnectionSegment>();

        foreach (var currentSegment in current.Segments.ToList())
        {
            if (incomingSegmentsById.TryGetValue(
                currentSegment.Id,
                out var updatedSegment))
            {
                // The matched id stays in incomingSegmentsById until the update loop removes it,
                // so only new segments are left for the final loop.
                matchingSegments[currentSegment.Id] = updatedSegment;
                continue;
            }

            current.Segments.Remove(currentSegment);
            _context.DashboardConnectionSegments.Remove(currentSegment);
        }

        var incomingNodesById = incoming.Nodes
            .ToDictionary(node => node.Id);

        foreach (var currentNode in current.Nodes.ToList())
        {
            if (!incomingNodesById.Remove(currentNode.Id, out var updatedNode))
            {
                current.Nodes.Remove(currentNode);
                _context.DashboardConnectionNodes.Remove(currentNode);
                continue;
            }

            currentNode.CopyStateFrom(updatedNode);
            // Resolves the reference against the tracked dashboard's components; null when
            // ComponentId is null or no component there has that id.
            currentNode.Component = updatedNode.ComponentId is { } componentId
                ? dashboard.Components.FirstOrDefault(
                    component => component.Id == componentId)
                : null;
        }

        foreach (var addedNode in incomingNodesById.Values)
        {
            NormalizeNode(addedNode, dashboard.Id, current.Id, navigations);
            _context.DashboardConnectionNodes.Add(addedNode);
            current.Nodes.Add(addedNode);
        }

        foreach (var (segmentId, update) in matchingSegments)
        {
            // First throws if a segment's StartNodeId or EndNodeId is not among the network's
            // synced nodes; the exception leaves SaveAsync before CommitAsync, so disposing the
            // transaction rolls it back.
            var currentSegment = current.Segments.First(
                candidate => candidate.Id == segmentId);

            currentSegment.CopyStateFrom(update);
            currentSegment.StartNode = current.Nodes.First(
                node => node.Id == update.StartNodeId);
            currentSegment.EndNode = current.Nodes.First(
                node => node.Id == update.EndNodeId);

            SyncWaypoints(currentSegment, update, navigations);
            incomingSegmentsById.Remove(segmentId);
        }

        foreach (var added in incomingSegmentsById.Values)
        {
            NormalizeSegment(
                added,
                dashboard.Id,
                current.Id,
                navigations);
            _context.DashboardConnectionSegments.Add(added);
            current.Segments.Add(added);
        }
    }

    /// <summary>
    /// Same id-matching pattern as components: matched waypoints copy state, unmatched are deleted,
    /// leftover incoming ones are added under this segment.
    /// </summary>
    private void SyncWaypoints(
        DashboardConnectionSegment current,
        DashboardConnectionSegment incoming,
        SuspendedNavigations navigations)
    {
        var incomingById = incoming.Waypoints
            .ToDictionary(waypoint => waypoint.Id);

        foreach (var currentWaypoint in current.Waypoints.ToList())
        {
            if (incomingById.Remove(currentWaypoint.Id, out var update))
            {
                currentWaypoint.CopyStateFrom(update);
                continue;
            }

            current.Waypoints.Remove(currentWaypoint);
            _context.DashboardConnectionWaypoints.Remove(currentWaypoint);
        }

        foreach (var added in incomingById.Values)
        {
            NormalizeWaypoint(added, current.Id, navigations);
            _context.DashboardConnectionWaypoints.Add(added);
            current.Waypoints.Add(added);
        }
    }

    /// <summary>
    /// Deletes deepest children first (waypoints, segments, nodes) and relies on AggregateQuery
    /// having loaded these collections.
    /// </summary>
    private void RemoveNetwork(
        DashboardDefinition dashboard,
        DashboardConnectionNetwork network)
    {
        _context.DashboardConnectionWaypoints.RemoveRange(
            network.Segments.SelectMany(segment => segment.Waypoints));
        _context.DashboardConnectionSegments.RemoveRange(network.Segments);
        _context.DashboardConnectionNodes.RemoveRange(network.Nodes);
        dashboard.ConnectionNetworks.Remove(network);
        _context.DashboardConnectionNetworks.Remove(network);
    }

    private static void Normalize(
        DashboardDefinition dashboard,
        SuspendedNavigations navigations)
    {
        // Only Guid.Empty is replaced; any other id is kept and is what SaveAsync matches against
        // stored rows.
        dashboard.Id = dashboard.Id == Guid.Empty ? Guid.NewGuid() : dashboard.Id;

        foreach (var component in dashboard.Components)
        {
            component.Id = component.Id == Guid.Empty
                ? Guid.NewGuid()
                : component.Id;
            // Keys are copied downward so every child carries the dashboard id even when its
            // reference navigation is cleared.
            component.DashboardId = dashboard.Id;
            navigations.Clear(
                component.Dashboard,
                value => component.Dashboard = value);
        }

        foreach (var network in dashboard.ConnectionNetworks)
        {
            NormalizeNetwork(network, dashboard.Id, navigations);
        }
    }

    private static void NormalizeNetwork(
        DashboardConnectionNetwork network,
        Guid dashboardId,
        SuspendedNavigations navigations)
    {
        network.Id = network.Id == Guid.Empty ? Guid.NewGuid() : network.Id;
        network.DashboardId = dashboardId;
        navigations.Clear(
            network.Dashboard,
            value => network.Dashboard = value);

        foreach (var node in network.Nodes)
        {
            NormalizeNode(node, dashboardId, network.Id, navigations);
        }

        foreach (var segment in network.Segments)
        {
            NormalizeSegment(segment, dashboardId, network.Id, navigations);
        }
    }

    private static void NormalizeNode(
        DashboardConnectionNode node,
        Guid dashboardId,
        Guid networkId,
        SuspendedNavigations navigations)
    {
        // Nodes carry both the dashboard key and the network key.
        node.Id = node.Id == Guid.Empty ? Guid.NewGuid() : node.Id;
        node.DashboardId = dashboardId;
        node.NetworkId = networkId;
        navigations.Clear(node.Network, value => node.Network = value);
        navigations.Clear(node.Component, value => node.Component = value);
    }

    private static void NormalizeSegment(
        DashboardConnectionSegment segment,
        Guid dashboardId,
        Guid networkId,
        SuspendedNavigations navigations)
    {
        segment.Id = segment.Id == Guid.Empty ? Guid.NewGuid() : segment.Id;
        segment.DashboardId = dashboardId;
        segment.NetworkId = networkId;
        navigations.Clear(segment.Network, value => segment.Network = value);
        // Start and end nodes are cleared too; a new segment then relates to its nodes only
        // through its node id properties.
        navigations.Clear(segment.StartNode, value => segment.StartNode = value);
        navigations.Clear(segment.EndNode, value => segment.EndNode = value);

        foreach (var waypoint in segment.Waypoints)
        {
            NormalizeWaypoint(waypoint, segment.Id, navigations);
        }
    }

    private static void NormalizeWaypoint(
        DashboardConnectionWaypoint waypoint,
        Guid segmentId,
        SuspendedNavigations navigations)
    {
        waypoint.Id = waypoint.Id == Guid.Empty
            ? Guid.NewGuid()
            : waypoint.Id;
        // Waypoints are keyed only by their segment, not by the dashboard.
        waypoint.SegmentId = segmentId;
        navigations.Clear(waypoint.Segment, value => waypoint.Segment = value);
    }

    /// <summary>
    /// Holds undo actions for navigation references set to null during a save.
    /// </summary>
    private sealed class SuspendedNavigations
    {
        private readonly List<Action> _restores = [];

        public void Clear<TNavigation>(
            TNavigation? value,
            Action<TNavigation?> set)
            where TNavigation : class
        {
            // A reference that is already null is skipped, so Restore never writes null back.
            if (value is null)
            {
                return;
            }

            set(null);
            // The lambda captures the value read before set(null), which is what Restore writes
            // back.
            _restores.Add(() => set(value));
        }

        public void Restore()
        {
            foreach (var restore in _restores)
            {
                restore();
            }

            // Emptying the list makes a second Restore call do nothing.
            _restores.Clear();
        }
    }
}
