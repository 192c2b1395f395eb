/*
 * Loads, saves and deletes dashboards and their connection networks, resolving an
 * IDashboardRepository from a new async service scope for each operation and running every write
 * through the configuration mutation gate. Dashboard saves, network saves, component deletes and
 * restores each reload the stored dashboard, change a copy or the fresh load, validate grid
 * placement and the connection graph, and save. They then advance a process-wide save generation,
 * copy the saved state back into the caller's instance, record it as that instance's baseline and
 * raise Changed. A dashboard save is merged onto the stored state when another save of the same
 * dashboard has overtaken the caller's baseline. Connection networks carry optimistic revisions:
 * an edit must present the stored revision, and each write advances it by one. Components deleted
 * here are stripped from later dashboard saves until a restore takes them back out of the deleting
 * set.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Services.Configuration;
using Lab.Desktop.Application.Services.Dashboard;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Dashboard.Primitives;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace Reporting;

// Dashboard persistence is opened, written and closed for each operation: every
// load or save resolves its repository from its own service scope, so nothing
// stays open between operations. Writes run through the configuration
// mutation gate.
internal sealed class DashboardService(
    IServiceScopeFactory scopeFactory,
    ConfigurationMutationGate configurationMutations) : IDashboardService
{
    /// <summary>
    /// Upper bound on a connection node's Name length, checked in ValidateNode. A null name passes,
    /// because the lifted comparison null &gt; 200 is false.
    /// </summary>
    private const int MAX_D_LEN_200 = 200;

    // Components deleted by this process. A stale caller instance that still
    // holds one must not save it again until an undo restores it.
    private readonly HashSet<Guid> _deleting = new();

    // The last saved structural revision assigned by this process for each
    // dashboard identifier. The map never evicts an entry: stale
    // post-operation baselines must keep being recognised after a dashboard is
    // deleted and its identifier is reused.
    private readonly ConcurrentDictionary<Guid, long> _lastTransientSaveByDashboard = new();
    /// <summary>
    /// Process-wide save generation. TrackTransientSave raises it with Interlocked.Increment, so
    /// the first save gets 1 and each later save gets a larger, unique value. A read of 0 means
    /// nothing has been saved yet.
    /// </summary>
    private long _transientSaveCounter;

    // Groups a retained dashboard instance with the generation it was last
    // synchronised at and the stored state it matched then. A save from an
    // instance that a later save has overtaken is merged onto the current
    // stored state.
    private readonly ConditionalWeakTable<DashboardDefinition, Baseline> _matchedBaselines = new();

    // Notifies whenever a dashboard changes so that a provider can push the
    // update.
    public event EventHandler<DashboardDefinition?>? Changed;

    // Each operation resolves its repository from its own scope.
    private readonly IServiceScopeFactory _scopeFactory = scopeFactory;

    // ------------------------------------------------------------------
    // Load
    // ------------------------------------------------------------------

    /// <inheritdoc />
    /// <remarks>
    /// Returns every saved dashboard, loaded in its own scope. Each returned
    /// instance remembers a copy of the state it was loaded with, so a later
    /// save from it can be merged if another save overtook it.
    /// </remarks>
    public async Task<IReadOnlyList<DashboardDefinition>> GetDashboardsAsync(
        CancellationToken cancellationToken = default)
    {
        // Capture the generation before the load. A mutation that lands while the
        // collection is being materialized must not become the comparison value
        // for an instance that this collection returns.
        long writtenBefore = Interlocked.Read(ref _transientSaveCounter);
        // The scope and the repository it provides are disposed when this method returns, so the
        // returned definitions outlive the repository that loaded them.
        await using var scope = _scopeFactory.CreateAsyncScope();
        var repo = scope.ServiceProvider.GetRequiredService<IDashboardRepository>();
        var dashboards = await repo.GetAllAsync(cancellationToken);
        foreach (var dashboard in dashboards)
        {
            // The baseline is a clone, because the caller edits the returned instance while the
            // baseline must keep the loaded state. For example, if the generation read before the
            // load was 5 and a save of the same dashboard lands at 6 during the load, the baseline
            // says 5. A later save from this instance then sees 6 > 5 and merges.
            RecordMatchedBaseline(dashboard, writtenBefore, DashboardMerger.CloneDashboard(dashboard));
        }
        // The caller receives the same instances that were just registered in the weak baseline
        // table.
        return dashboards;
    }

    // ------------------------------------------------------------------
    // Save dashboard
    // ------------------------------------------------------------------

    /// <summary>
    /// Persists a dashboard to the repository in its own scope.
    /// </summary>
    /// <param name="dashboard">The configured dashboard to save.</param>
    /// <param name="cancellationToken">Token to cancel the operation.</param>
    /// <exception cref="ArgumentNullException"><paramref name="dashboard"/> is <see langword="null"/>.</exception>
    /// <remarks>
    /// A detached copy of <paramref name="dashboard"/> is written. Connection
    /// networks are kept as stored; they are saved through
    /// <see cref="SaveConnectionNetworksAsync"/>. After the save the saved state
    /// is copied back into <paramref name="dashboard"/>.
    /// </remarks>
    public Task SaveDashboardAsync(DashboardDefinition dashboard, CancellationToken cancellationToken = default)
    {
        // Rejecting null here throws synchronously, before anything is queued behind the mutation
        // gate.
        ArgumentNullException.ThrowIfNull(dashboard);
        return configurationMutations.RunOptimisticAsync(() => SaveDashboardCoreAsync(dashboard, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Saves a dashboard whose only difference is symbol geometry.
    /// </summary>
    public Task SaveDashboardAfterSymbolGeometryChangeAsync(
        DashboardDefinition dashboard,
        IReadOnlyCollection<Guid> componentIds,
        CancellationToken cancellationToken = default)
    {
        // Both arguments are checked for null before queueing. The save itself takes the same core
        // path as SaveDashboardAsync.
        ArgumentNullException.ThrowIfNull(dashboard);
        ArgumentNullException.ThrowIfNull(componentIds);
        return configurationMutations.RunOptimisticAsync(() => SaveDashboardCoreAsync(dashboard, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Reads the stored row, builds the copy to write, optionally merges it, strips deleted
    /// components, assigns identities, settles networks, validates, saves, and only then updates
    /// the caller's instance and baseline. Any throw before SaveAsync leaves both storage and the
    /// caller's instance unchanged.
    /// </summary>
    private async Task SaveDashboardCoreAsync(
        DashboardDefinition dashboard, CancellationToken cancellationToken)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var repo = scope.ServiceProvider.GetRequiredService<IDashboardRepository>();
        // A null result means this is a new dashboard. Otherwise the stored row is used both for
        // the merge and for the networks kept.
        var existingDashboard = await repo.GetAsync(dashboard.Id, cancellationToken);
        // All edits go into this copy. The caller's instance is only rewritten by CopyDashboard
        // after the repository save returns.
        DashboardDefinition saved = dashboard.CreateDetachedCopy();
        if (existingDashboard is not null)
        {
            // A baseline comes back only when a later save of this dashboard has overtaken the
            // instance. An instance that was current at its last sync is written as it stands.
            DashboardDefinition? matchedBaseline = MatchedBaselineFor(dashboard);
            if (matchedBaseline is not null)
            {
                // Three inputs reach the merger: the edited copy that will be written, the state
                // this instance last matched, and the current stored state. The merger adjusts the
                // copy in place.
                DashboardMerger.MergeDashboard(saved, matchedBaseline, existingDashboard);
            }
        }
        // Done after the merge, so a component that this process deleted is dropped even if a
        // stale instance or the merge brought it back.
        RemoveDeletedComponents(saved);
        // Identities are assigned last, after the merge and removal, so only rows that are really
        // written get new identifiers.
        EnsureIdentifiers(saved);
        if (existingDashboard is null)
        {
            // A new dashboard brings its networks with it; they start at
            // revision one.
            foreach (DashboardConnectionNetwork network in saved.ConnectionNetworks)
            {
                // A network on a brand-new dashboard must come in at revision 0. For example, one
                // carrying revision 3 is refused before anything is written.
                if (network.Revision != 0L)
                {
                    throw new DashboardConfigurationException(DashboardRefusal.For(
                        DashboardRefusalReason.NewDashboardNetworkRevisionNotZero));
                }
                // Raised from 0 to 1 in the copy being written. The caller sees the 1 after
                // CopyDashboard.
                network.Revision = 1L;
            }
        }
        else
        {
            // Whatever networks the caller's instance holds are replaced with the stored ones
            // here.
            KeepStoredConnections(existingDashboard, saved);
        }
        // Both checks run against the final copy. A refusal throws a
        // DashboardConfigurationException before SaveAsync.
        Validate(saved);
        ValidateConnections(saved);
        await repo.SaveAsync(saved, cancellationToken);
        // The generation is taken only after a successful write, so a failed save never makes
        // other instances' baselines look stale.
        long savedRevision = TrackTransientSave(saved.Id);
        CopyDashboard(dashboard, saved);
        // The baseline takes the same generation that was just recorded for this identifier. The
        // next save from this instance finds lastSave <= Written and skips the merge, unless
        // another save of the dashboard comes in between.
        RecordMatchedBaseline(dashboard, savedRevision, saved);
        // The caller's instance is passed, now holding the saved state. It is never the detached
        // copy.
        Changed?.Invoke(this, dashboard);
    }

    // Networks are saved on their own, so a dashboard save keeps the stored
    // ones. A stored component that a kept terminal still attaches to stays,
    // unless this process deleted it.
    private void KeepStoredConnections(DashboardDefinition stored, DashboardDefinition target)
    {
        // The stored networks, as copies, replace the target's list completely.
        target.ConnectionNetworks = stored.ConnectionNetworks
            .Select(network => network.CreateDetachedCopy()).ToList();
        // Identifiers of components the caller still holds after the merge and the
        // deleted-component strip.
        var presentIds = target.Components.Select(component => component.Id).ToHashSet();
        // Only Terminal nodes count. OfType<Guid> drops terminals whose ComponentId is null.
        var attachedIds = stored.ConnectionNetworks
            .SelectMany(network => network.Nodes)
            .Where(node => node.Kind == DashboardConnectionNodeKind.Terminal)
            .Select(node => node.ComponentId)
            .OfType<Guid>()
            .ToHashSet();
        // Example: the stored dashboard has symbols A and B, a kept terminal attaches to B, and
        // the caller dropped B. B is added back as a copy, so the kept terminal still has its
        // symbol when ValidateConnections runs. A component in _deleting is left out.
        foreach (DashboardComponent component in stored.Components)
        {
            if (attachedIds.Contains(component.Id) && !presentIds.Contains(component.Id) &&
                !_deleting.Contains(component.Id))
            {
                target.Components.Add(component.CreateDetachedCopy());
            }
        }
    }

    /// <summary>
    /// Validates and writes a batch of network replacements, inserts and removals against the
    /// stored dashboard. It returns saved copies of the upserts, in input order, carrying their new
    /// revisions.
    /// </summary>
    public Task<IReadOnlyList<DashboardConnectionNetwork>> SaveConnectionNetworksAsync(
        DashboardDefinition dashboard,
        IReadOnlyCollection<DashboardConnectionNetwork> upserts,
        IReadOnlyCollection<DashboardConnectionNetworkRemoval> removals,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(dashboard);
        ArgumentNullException.ThrowIfNull(upserts);
        ArgumentNullException.ThrowIfNull(removals);

        // Detach every input before queueing, so a queued operation does not
        // copy state that changed while it waited behind an earlier save.
        var savedNetworks = upserts.Select(network => network.CreateDetachedCopy()).ToArray();
        foreach (DashboardConnectionNetwork network in savedNetworks)
        {
            // A network is its own aggregate root; a brand-new one gets its
            // identity here.
            network.Id = network.Id == Guid.Empty ? Guid.NewGuid() : network.Id;
        }
        // Only the collection is snapshotted here; the removal objects in the array are the
        // caller's own.
        var deletions = removals.ToArray();

        // Network batches go through the gate's serialized path, the same one used by component
        // delete and restore.
        return configurationMutations.RunSerializedAsync(() =>
            SaveConnectionNetworksCoreAsync(dashboard, savedNetworks, deletions, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Every check runs before the network list is rebuilt: duplicates, removal shape, overlap,
    /// revisions, then graph validation of the whole dashboard. A throw at any step writes nothing
    /// and leaves the caller's instance untouched.
    /// </summary>
    private async Task<IReadOnlyList<DashboardConnectionNetwork>> SaveConnectionNetworksCoreAsync(
        DashboardDefinition dashboard,
        IReadOnlyList<DashboardConnectionNetwork> upserts,
        IReadOnlyCollection<DashboardConnectionNetworkRemoval> removals,
        CancellationToken cancellationToken)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var repo = scope.ServiceProvider.GetRequiredService<IDashboardRepository>();
        // The dashboard must still be stored. There is nothing to attach networks to otherwise.
        var stored = await repo.GetAsync(dashboard.Id, cancellationToken)
            ?? throw new DashboardConfigurationException(DashboardRefusal.For(
                DashboardRefusalReason.DashboardGone));
        // Upsert identities are already non-empty, because they were assigned before queueing, so
        // only repeats are checked.
        var upsertIds = new HashSet<Guid>();
        foreach (DashboardConnectionNetwork network in upserts)
        {
            if (!upsertIds.Add(network.Id))
            {
                throw new DashboardConfigurationException(DashboardRefusal.For(
                    DashboardRefusalReason.NetworkRepeatedInBatch, network.Id));
            }
        }
        // Each removal must be present, name a non-empty identity, carry a non-negative revision
        // and appear once in the batch.
        var removedIds = new HashSet<Guid>();
        foreach (DashboardConnectionNetworkRemoval removal in removals)
        {
            if (removal is null)
            {
                throw new DashboardConfigurationException(DashboardRefusal.For(
                    DashboardRefusalReason.NetworkRemovalMissing));
            }
            if (removal.NetworkId == Guid.Empty)
            {
                throw new DashboardConfigurationException(DashboardRefusal.For(
                    DashboardRefusalReason.NetworkRemovalIdentityEmpty));
            }
            if (removal.Revision < 0L)
            {
                throw new DashboardConfigurationException(DashboardRefusal.For(
                    DashboardRefusalReason.NetworkRemovalRevisionInvalid, removal.NetworkId));
            }
            if (!removedIds.Add(removal.NetworkId))
            {
                throw new DashboardConfigurationException(DashboardRefusal.For(
                    DashboardRefusalReason.NetworkRepeatedInRemovalBatch, removal.NetworkId));
            }
        }
        // One network cannot be both replaced and removed in the same batch.
        if (upsertIds.Overlaps(removedIds))
        {
            throw new DashboardConfigurationException(DashboardRefusal.For(
                DashboardRefusalReason.NetworkReplacedAndRemoved));
        }
        // Stored networks indexed by identity. ToDictionary throws ArgumentException if the stored
        // list repeats an identity.
        var storedById = stored.ConnectionNetworks.ToDictionary(network => network.Id);
        var validatedRevisions = new Dictionary<Guid, long>();
        foreach (DashboardConnectionNetwork network in upserts)
        {
            // Optimistic check. Example: stored revision 4 and an upsert carrying 4 validates to
            // 5. An upsert carrying 3 throws the revision conflict.
            if (storedById.TryGetValue(network.Id, out DashboardConnectionNetwork? current))
            {
                if (network.Revision != current.Revision)
                    throw ConnectionNetworkRevisionConflict(network.Id, network.Revision, current.Revision);
                validatedRevisions[network.Id] = NextConnectionNetworkRevision(current.Revision, network.Id);
            }
            else
            {
                // An identity not in storage is an insert and must come in at revision 0. It is
                // written as revision 1.
                if (network.Revision != 0L)
                {
                    throw new DashboardConfigurationException(DashboardRefusal.For(
                        DashboardRefusalReason.NewNetworkRevisionNotZero, network.Id));
                }
                validatedRevisions[network.Id] = 1L;
            }
        }
        // A removal must name a network that is still stored and carry its current revision. A
        // removal of an already-gone network is refused, not ignored.
        foreach (DashboardConnectionNetworkRemoval removal in removals)
        {
            if (!storedById.TryGetValue(removal.NetworkId, out DashboardConnectionNetwork? current))
            {
                throw new DashboardConfigurationException(DashboardRefusal.For(
                    DashboardRefusalReason.NetworkGone, removal.NetworkId));
            }
            if (removal.Revision != current.Revision)
            {
                throw ConnectionNetworkRevisionConflict(
                    removal.NetworkId, removal.Revision, current.Revision);
            }
        }

        // Preserve the complete stored network collection. Replace only
        // validated current revisions, insert only truly new rows and retire
        // only identities named by the caller's removals.
        var networks = stored.ConnectionNetworks
            .Where(network => !removedIds.Contains(network.Id))
            .Select(network => network.CreateDetachedCopy())
            .ToList();
        // Index into the rebuilt list, used to find the row an upsert replaces and later to build
        // the return value.
        var savedById = networks.ToDictionary(network => network.Id);
        foreach (DashboardConnectionNetwork upsert in upserts)
        {
            // Saved rows carry the revision validated against the stored row,
            // never the preview's own number.
            DashboardConnectionNetwork saved = upsert.CreateDetachedCopy();
            // The lookup always succeeds, because the validation loop above added an entry for
            // every upsert.
            saved.Revision = validatedRevisions[saved.Id];
            // Children are pointed at the stored dashboard's identifier, whatever dashboard
            // identifier the caller's copy carried.
            EnsureNetworkIdentifiers(saved, stored.Id);
            if (savedById.TryGetValue(saved.Id, out DashboardConnectionNetwork? replaced))
            {
                // Replacement keeps the stored list order. New networks are appended in upsert
                // order.
                networks[networks.IndexOf(replaced)] = saved;
            }
            else
            {
                networks.Add(saved);
            }
            // Afterwards the entry refers to the saved row, so the return value reflects revision
            // and identity assignment.
            savedById[saved.Id] = saved;
        }
        // The fresh load now holds the merged list and is validated whole, so the new networks are
        // checked against the stored components.
        stored.ConnectionNetworks = networks;
        ValidateConnections(stored);
        await repo.SaveAsync(stored, cancellationToken);
        // The network save counts as a dashboard save for the baseline logic, so older dashboard
        // instances will merge on their next save.
        long savedDashboardRevision = TrackTransientSave(stored.Id);
        CopyDashboard(dashboard, stored);
        RecordMatchedBaseline(dashboard, savedDashboardRevision, stored);

        // Only an actually persisted network list changes aggregate data for the
        // provider.
        Changed?.Invoke(this, dashboard);
        // Returned as copies, so the caller cannot change rows held by its refreshed dashboard.
        return upserts.Select(network => savedById[network.Id].CreateDetachedCopy()).ToArray();
    }

    // ------------------------------------------------------------------
    // Delete component
    // ------------------------------------------------------------------

    /// <summary>
    /// Removes a component from the stored dashboard and persists the change.
    /// Terminals attached to it become open ends. The caller's dashboard is
    /// only updated after the save succeeds, so a failed delete leaves it
    /// untouched.
    /// </summary>
    /// <returns>
    /// <see langword="true"/> when the component was removed and the dashboard
    /// was saved; <see langword="false"/> when the identifier is empty, the
    /// dashboard is not stored or the component is already missing.
    /// </returns>
    public Task<bool> DeleteDashboardComponentAsync(
        DashboardDefinition dashboard, Guid componentId, CancellationToken cancellationToken = default)
    {
        // An empty identifier returns false straight away, without queueing or touching storage.
        ArgumentNullException.ThrowIfNull(dashboard);
        if (componentId == Guid.Empty)
            return Task.FromResult(false);

        return configurationMutations.RunSerializedAsync(() =>
            DeleteDashboardComponentCoreAsync(dashboard, componentId, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Works on a fresh load: terminals on the component become open ends, revisions advance, the
    /// component is removed, and the result is validated and saved. Only after the save is the
    /// component marked as deleted and the caller refreshed.
    /// </summary>
    private async Task<bool> DeleteDashboardComponentCoreAsync(
        DashboardDefinition dashboard, Guid componentId, CancellationToken cancellationToken)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var repo = scope.ServiceProvider.GetRequiredService<IDashboardRepository>();
        // The dashboard no longer being stored is reported as false, and the caller's instance
        // stays as it is.
        var fresh = await repo.GetAsync(dashboard.Id, cancellationToken);
        if (fresh is null)
            return false;

        DashboardComponent? stored = fresh.Components.FirstOrDefault(c => c.Id == componentId);
        // When the component is already gone, the caller is resynced to the stored state at the
        // current generation, and false is returned without a write.
        if (stored is null)
        {
            CopyDashboard(dashboard, fresh);
            RecordMatchedBaseline(dashboard, Interlocked.Read(ref _transientSaveCounter), fresh);
            return false;
        }

        // Every network is scanned, since more than one network may attach to the component.
        foreach (DashboardConnectionNetwork network in fresh.ConnectionNetworks)
        {
            bool detached = false;
            foreach (DashboardConnectionNode node in network.Nodes.Where(node =>
                         node.Kind == DashboardConnectionNodeKind.Terminal && node.ComponentId == componentId))
            {
                // Turn the terminal into an open end in the same row, so the
                // branch stays in the network without its component.
                node.Kind = DashboardConnectionNodeKind.OpenEnd;
                node.ComponentId = null;
                node.Component = null;
                node.AnchorId = null;
                node.Name = null;
                // An open end is not a Junction, so ValidateNode would refuse it unless its
                // snapshot equals the network's type key. A null snapshot takes that key here.
                node.ConnectionTypeKeySnapshot ??= network.ConnectionTypeKey;
                detached = true;
            }
            if (detached)
            {
                // The revision advances once per network, however many terminals were detached.
                // For example, revision 2 becomes 3 even if two terminals changed.
                network.Revision = NextConnectionNetworkRevision(network.Revision, network.Id);
            }
        }
        // The component goes only after its terminals are detached, so ValidateConnections finds
        // no terminal pointing at a missing symbol.
        fresh.Components.Remove(stored);
        ValidateConnections(fresh);
        await repo.SaveAsync(fresh, cancellationToken);

        long savedRevision = TrackTransientSave(fresh.Id);
        // Marked only after a successful save. From here on, dashboard saves strip it, and
        // KeepStoredConnections will not re-add it.
        _deleting.Add(componentId);
        CopyDashboard(dashboard, fresh);
        RecordMatchedBaseline(dashboard, savedRevision, fresh);
        Changed?.Invoke(this, dashboard);
        return true;
    }

    // ------------------------------------------------------------------
    // Restore undone component
    // ------------------------------------------------------------------

    /// <summary>
    /// Restores components removed by an undone delete command and the branch
    /// terminals that were converted to open ends. Each network whose
    /// terminals were restored has its revision advanced once for the whole
    /// batch.
    /// </summary>
    /// <returns>
    /// The number of restored attachment terminals.
    /// </returns>
    public Task<int> RestoreDashboardComponentsAsync(
        DashboardDefinition dashboard,
        IReadOnlyCollection<DashboardComponent> components,
        IReadOnlyCollection<DashboardConnectionNode> terminals,
        CancellationToken cancellationToken = default)
    {
        // An empty component list returns 0 without queueing, even when terminals were given.
        ArgumentNullException.ThrowIfNull(dashboard);
        ArgumentNullException.ThrowIfNull(components);
        ArgumentNullException.ThrowIfNull(terminals);
        if (components.Count == 0)
        {
            return Task.FromResult(0);
        }
        // Inputs are detached before queueing, so a wait behind an earlier operation cannot pick
        // up later edits to the caller's objects.
        var detachedComponents = components.Select(component => component.CreateDetachedCopy()).ToArray();
        var detachedTerminals = terminals.Select(terminal => terminal.CreateDetachedCopy()).ToArray();
        return configurationMutations.RunSerializedAsync(
            () => RestoreDashboardComponentsCoreAsync(dashboard, detachedComponents, detachedTerminals, cancellationToken),
            cancellationToken);
    }

    /// <summary>
    /// Adds the components back to a fresh load, turns matching open ends back into terminals,
    /// advances each touched network once, validates and saves. It then clears the components from
    /// the deleting set.
    /// </summary>
    private async Task<int> RestoreDashboardComponentsCoreAsync(
        DashboardDefinition dashboard,
        IReadOnlyList<DashboardComponent> components,
        IReadOnlyList<DashboardConnectionNode> terminals,
        CancellationToken cancellationToken)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var repo = scope.ServiceProvider.GetRequiredService<IDashboardRepository>();
        var fresh = await repo.GetAsync(dashboard.Id, cancellationToken)
            ?? throw new DashboardConfigurationException(DashboardRefusal.For(
                DashboardRefusalReason.DashboardGone));

        // Nothing is saved until every component is checked. A component that
        // no longer fits the grid is rejected.
        var storedIdentifiers = new HashSet<Guid>();
        foreach (DashboardComponent component in components)
        {
            // Recorded even when the component is already stored, so its terminals can still be
            // restored.
            storedIdentifiers.Add(component.Id);
            // An already stored component is not added twice and is not fit-checked.
            if (fresh.Components.Any(stored => stored.Id == component.Id))
                continue;
            // Fit is checked against the current grid, which may have shrunk since the delete. A
            // single misfit refuses the whole batch before any write.
            if (!DashboardLayout.CanPresent(component, fresh.Columns, fresh.Rows))
            {
                throw new DashboardConfigurationException(DashboardRefusal.For(
                    DashboardRefusalReason.RestoredComponentDoesNotFit,
                    new DashboardComponentKind(component.Kind), component.X, component.Y, component.W, component.H,
                    fresh.Columns, fresh.Rows));
            }
            // The restored copy is bound to this dashboard by identifier only.
            component.DashboardId = fresh.Id;
            component.Dashboard = null;
            fresh.Components.Add(component);
        }

        var touchedNetworkIds = new HashSet<Guid>();
        int restoredTerminals = 0;
        foreach (DashboardConnectionNode terminal in terminals)
        {
            // Terminals for components outside this batch, or with no component, are skipped.
            if (terminal.ComponentId is not Guid componentId ||
                !storedIdentifiers.Contains(componentId))
            {
                continue;
            }
            // Only a node that still exists in its recorded network and is still an open end is
            // restored. A node that was removed or reconnected meanwhile is skipped and not
            // counted.
            DashboardConnectionNetwork? network = fresh.ConnectionNetworks.FirstOrDefault(item => item.Id == terminal.NetworkId);
            DashboardConnectionNode? existing = network?.Nodes.FirstOrDefault(node => node.Id == terminal.Id);
            bool restorable = network is not null &&
                existing?.Kind == DashboardConnectionNodeKind.OpenEnd;
            if (!restorable) continue;
            // The same row is turned back into a terminal, so its identity and its segment links
            // stay as they are.
            existing!.Kind = DashboardConnectionNodeKind.Terminal;
            existing.ComponentId = componentId;
            existing.AnchorId = terminal.AnchorId;
            existing.Name = terminal.Name;
            existing.Role = terminal.Role;
            existing.Direction = terminal.Direction;
            existing.ConnectionTypeKeySnapshot = terminal.ConnectionTypeKeySnapshot;
            touchedNetworkIds.Add(network!.Id);
            ++restoredTerminals;
        }

        // One revision step per touched network. For example, three restored terminals in a
        // network at revision 5 leave it at 6.
        foreach (DashboardConnectionNetwork network in fresh.ConnectionNetworks.Where(item => touchedNetworkIds.Contains(item.Id)))
        {
            network.Revision = NextConnectionNetworkRevision(network.Revision, network.Id);
        }
        // Validation runs on the restored graph; for instance, an anchor that is already taken
        // refuses the whole batch.
        ValidateConnections(fresh);
        await repo.SaveAsync(fresh, cancellationToken);
        long savedRevision = TrackTransientSave(fresh.Id);

        // Only after a successful save, so later dashboard saves stop stripping these components.
        foreach (DashboardComponent component in components)
        {
            _deleting.Remove(component.Id);
        }
        CopyDashboard(dashboard, fresh);
        RecordMatchedBaseline(dashboard, savedRevision, fresh);
        Changed?.Invoke(this, dashboard);
        return restoredTerminals;
    }

    // ------------------------------------------------------------------
    // Delete dashboard
    // ------------------------------------------------------------------

    /// <inheritdoc />
    public Task DeleteDashboardAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // The identifier is passed straight to the repository without checks.
        return configurationMutations.RunOptimisticAsync(() => DeleteDashboardCoreAsync(id, cancellationToken), cancellationToken);
    }

    private async Task DeleteDashboardCoreAsync(Guid id, CancellationToken cancellationToken)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var repo = scope.ServiceProvider.GetRequiredService<IDashboardRepository>();
        await repo.DeleteAsync(id, cancellationToken);
        // Advancing the generation on delete makes every remaining baseline for this identifier
        // stale. An instance saved after the identifier is reused then merges instead of
        // overwriting.
        TrackTransientSave(id);
        // A null payload tells the provider that a dashboard was deleted.
        Changed?.Invoke(this, null);
    }

    /// <summary>
    /// Returns a unique, increasing generation and records it as the last save of the given
    /// identifier. When two saves race, the dictionary keeps whichever write lands last.
    /// </summary>
    private long TrackTransientSave(Guid dashboardId)
    {
        long revision = Interlocked.Increment(ref _transientSaveCounter);
        _lastTransientSaveByDashboard[dashboardId] = revision;
        return revision;
    }

    private void RecordMatchedBaseline(
        DashboardDefinition dashboard, long writtenRevision, DashboardDefinition matched)
    {
        // The table is keyed by instance reference, so each instance has at most one baseline,
        // replaced on each sync. An entry goes away when its instance is collected.
        _matchedBaselines.AddOrUpdate(dashboard, new Baseline(writtenRevision, matched));
    }

    // Returns the stored state an instance last matched, but only when a later
    // save of the same dashboard has overtaken it.
    private DashboardDefinition? MatchedBaselineFor(DashboardDefinition dashboard)
    {
        // Example: baseline written at 7 and last save at 7 returns null, since the instance is
        // current. Last save at 9 returns the matched state. An instance with no baseline, or an
        // identifier never saved in this process, also returns null.
        if (!_matchedBaselines.TryGetValue(dashboard, out Baseline? baseline) ||
            !_lastTransientSaveByDashboard.TryGetValue(dashboard.Id, out long lastSaveOfSameDashboard) ||
            lastSaveOfSameDashboard <= baseline.Written)
        {
            return null;
        }
        return baseline.Matched;
    }

    private void RemoveDeletedComponents(DashboardDefinition dashboard)
    {
        // The filter result is copied with ToList first, because removing from the collection
        // while it is being enumerated would throw.
        foreach (DashboardComponent component in dashboard.Components.Where(IsBeingDeleted).ToList())
        {
            dashboard.Components.Remove(component);
        }
    }

    private static void Validate(DashboardDefinition dashboard)
    {
        // The grid needs at least one column and one row.
        if (dashboard.Columns < 1 || dashboard.Rows < 1)
        {
            throw new DashboardConfigurationException(DashboardRefusal.For(
                DashboardRefusalReason.GridTooSmall));
        }
        // Every component must be presentable on the grid. The first one that is not is named in
        // the refusal.
        DashboardComponent? outside = dashboard.Components.FirstOrDefault(component =>
            !DashboardLayout.CanPresent(component, dashboard.Columns, dashboard.Rows));
        if (outside is not null)
        {
            throw new DashboardConfigurationException(DashboardRefusal.For(
                DashboardRefusalReason.ComponentOutsideGrid, new DashboardComponentKind(outside.Kind), outside.X, outside.Y, outside.W, outside.H,
                dashboard.Columns, dashboard.Rows));
        }
    }

    /// <summary>
    /// Checks the whole connection graph of a dashboard. Identity sets span all networks, so
    /// network, node, segment and waypoint identifiers must be unique across the dashboard, and
    /// each symbol anchor may take only one terminal across all networks.
    /// </summary>
    private static void ValidateConnections(DashboardDefinition dashboard)
    {
        // ToDictionary throws ArgumentException if two components share an identifier.
        var componentsById = dashboard.Components.ToDictionary(component => component.Id);
        var networkIds = new HashSet<Guid>();
        var nodeIds = new HashSet<Guid>();
        var segmentIds = new HashSet<Guid>();
        var waypointIds = new HashSet<Guid>();
        var occupiedTerminals = new HashSet<(Guid ComponentId, string AnchorId)>();
        foreach (DashboardConnectionNetwork network in dashboard.ConnectionNetworks)
        {
            // An empty identity, or one already used by an earlier network, is refused.
            if (network.Id == Guid.Empty || !networkIds.Add(network.Id))
            {
                throw new DashboardConfigurationException(DashboardRefusal.For(DashboardRefusalReason.NetworkIdentityInvalid));
            }
            if (network.Revision < 0L)
            {
                throw new DashboardConfigurationException(DashboardRefusal.For(
                    DashboardRefusalReason.NetworkRevisionInvalid, network.Id));
            }
            // A null type key passes. A non-null key must be found in ConnectionTypeCatalog.
            RequireKnownConnectionType(network.ConnectionTypeKey, DashboardRefusalReason.NetworkTypeNotInCatalog, network.Id);
            // An empty network is refused here. ValidateNetworkShape relies on this, because it
            // starts its walk from the first node.
            if (network.Nodes.Count == 0)
            {
                throw new DashboardConfigurationException(DashboardRefusal.For(DashboardRefusalReason.NetworkWithoutNodes, network.Id));
            }

            var nodesById = new Dictionary<Guid, DashboardConnectionNode>();
            foreach (DashboardConnectionNode node in network.Nodes)
            {
                // A node identity must be non-empty and unused in every network seen so far.
                if (node.Id == Guid.Empty || !nodeIds.Add(node.Id) || !nodesById.TryAdd(node.Id, node))
                {
                    throw new DashboardConfigurationException(DashboardRefusal.For(DashboardRefusalReason.NodeIdentityInvalid));
                }
                // Node coordinates must lie within 0..Columns and 0..Rows, bounds included.
                RequireFinite(node.X, node.Y, dashboard, DashboardRefusalReason.NodeOutsideGrid, node.Id);
                RequireKnownConnectionType(node.ConnectionTypeKeySnapshot, DashboardRefusalReason.NodeTypeNotInCatalog, node.Id);
                ValidateNode(node, network, componentsById, occupiedTerminals);
            }

            // Every node starts at degree zero, so a node that no segment touches is checked at
            // degree 0.
            var degreeByNode = nodesById.Keys.ToDictionary(id => id, _ => 0);
            var connectedPairs = new HashSet<(Guid A, Guid B)>();
            foreach (DashboardConnectionSegment segment in network.Segments)
            {
                if (segment.Id == Guid.Empty || !segmentIds.Add(segment.Id))
                {
                    throw new DashboardConfigurationException(DashboardRefusal.For(DashboardRefusalReason.SegmentIdentityInvalid));
                }
                if (segment.Revision < 0L)
                {
                    throw new DashboardConfigurationException(DashboardRefusal.For(
                        DashboardRefusalReason.SegmentRevisionInvalid, segment.Id));
                }
                if (!Enum.IsDefined(typeof(DashboardConnectionRouteMode), segment.RouteMode))
                {
                    throw new DashboardConfigurationException(DashboardRefusal.For(
                        DashboardRefusalReason.SegmentRouteModeUnknown, segment.Id));
                }
                // A segment must join two different nodes of its own network. A node from another
                // network counts as unknown.
                if (!nodesById.ContainsKey(segment.StartNodeId) ||
                    !nodesById.ContainsKey(segment.EndNodeId) ||
                    segment.StartNodeId == segment.EndNodeId)
                {
                    throw new DashboardConfigurationException(DashboardRefusal.For(DashboardRefusalReason.SegmentJoinsOneNode, segment.Id));
                }
                (Guid, Guid) pair = segment.StartNodeId.CompareTo(segment.EndNodeId) < 0
                    ? (segment.StartNodeId, segment.EndNodeId)
                    : (segment.EndNodeId, segment.StartNodeId);
                // The pair is ordered first, so a segment from A to B and another from B to A
                // count as the same repeat.
                if (!connectedPairs.Add(pair))
                {
                    throw new DashboardConfigurationException(DashboardRefusal.For(
                        DashboardRefusalReason.NetworkSegmentRepeated, network.Id));
                }
                // Degrees feed the per-kind limits in ValidateNetworkShape.
                ++degreeByNode[segment.StartNodeId];
                ++degreeByNode[segment.EndNodeId];
                ValidateSegment(segment, dashboard, waypointIds);
            }

            ValidateNetworkShape(network, nodesById, degreeByNode);
        }
    }

    private static void ValidateNode(
        DashboardConnectionNode node,
        DashboardConnectionNetwork network,
        IReadOnlyDictionary<Guid, DashboardComponent> componentsById,
        ISet<(Guid ComponentId, string AnchorId)> occupiedTerminals)
    {
        // Enum.IsDefined refuses values cast from integers that are not declared members.
        if (!Enum.IsDefined(typeof(DashboardConnectionNodeKind), node.Kind) ||
            !Enum.IsDefined(typeof(DashboardConnectionRole), node.Role) ||
            !Enum.IsDefined(typeof(DashboardConnectionDirection), node.Direction))
        {
            throw new DashboardConfigurationException(DashboardRefusal.For(DashboardRefusalReason.NodeMetadataUnknown, node.Id));
        }
        // Uses MAX_D_LEN_200; a name of 201 characters is refused.
        if (node.Name?.Length > MAX_D_LEN_200)
        {
            throw new DashboardConfigurationException(DashboardRefusal.For(
                DashboardRefusalReason.NodeNameTooLong, node.Id, MAX_D_LEN_200));
        }
        // In a typed network, every node except junctions must snapshot exactly the network's key,
        // compared ordinally. Untyped networks skip this check.
        if (network.ConnectionTypeKey is not null &&
            node.Kind is not DashboardConnectionNodeKind.Junction &&
            !string.Equals(node.ConnectionTypeKeySnapshot, network.ConnectionTypeKey, StringComparison.Ordinal))
        {
            throw new DashboardConfigurationException(DashboardRefusal.For(
                DashboardRefusalReason.NodeTypeNotTheNetworkType, node.Id, network.ConnectionTypeKey));
        }

        if (node.Kind == DashboardConnectionNodeKind.Terminal)
        {
            // A terminal needs a component and a non-blank anchor of at most 128 characters.
            if (node.ComponentId is not Guid terminalComponentId || string.IsNullOrWhiteSpace(node.AnchorId) ||
                node.AnchorId.Length > 128)
            {
                throw new DashboardConfigurationException(DashboardRefusal.For(
                    DashboardRefusalReason.TerminalWithoutComponentOrAnchor, node.Id));
            }
            // The component must be on this dashboard, and its Kind must be exactly "Symbol", case
            // included.
            if (!componentsById.TryGetValue(terminalComponentId, out DashboardComponent? component) ||
                !string.Equals(component.Kind, "Symbol", StringComparison.Ordinal))
            {
                throw new DashboardConfigurationException(DashboardRefusal.For(
                    DashboardRefusalReason.TerminalNotOnASymbol, node.Id));
            }
            if (node.Direction == DashboardConnectionDirection.Unspecified)
            {
                throw new DashboardConfigurationException(DashboardRefusal.For(
                    DashboardRefusalReason.TerminalWithoutDirection, node.Id));
            }
            // Each anchor of a symbol takes at most one terminal.
            if (!occupiedTerminals.Add((terminalComponentId, node.AnchorId)))
            {
                throw new DashboardConfigurationException(DashboardRefusal.For(
                    DashboardRefusalReason.AnchorAlreadyConnected, node.AnchorId));
            }
        }
        else if (node.ComponentId is not null || node.AnchorId is not null)
        {
            // Only terminals may name a component or an anchor.
            throw new DashboardConfigurationException(DashboardRefusal.For(
                DashboardRefusalReason.NonTerminalNamesAnAnchor));
        }
        else if (node.Kind == DashboardConnectionNodeKind.ConnectionPoint &&
                 node.Direction == DashboardConnectionDirection.Unspecified)
        {
            // A connection point must also declare a direction.
            throw new DashboardConfigurationException(DashboardRefusal.For(
                DashboardRefusalReason.ConnectionPointWithoutDirection, node.Id));
        }
    }

    private static void ValidateSegment(
        DashboardConnectionSegment segment, DashboardDefinition dashboard, ISet<Guid> waypointIds)
    {
        // Automatic routing must carry no waypoints and no adjustment flag.
        if (segment.RouteMode == DashboardConnectionRouteMode.Automatic)
        {
            if (segment.Waypoints.Count != 0 || segment.NeedsAdjustment)
            {
                throw new DashboardConfigurationException(DashboardRefusal.For(
                    DashboardRefusalReason.AutomaticSegmentKeepsManualRoute, segment.Id));
            }
            return;
        }
        // Any other route mode needs at least one waypoint.
        if (segment.Waypoints.Count == 0)
        {
            throw new DashboardConfigurationException(DashboardRefusal.For(
                DashboardRefusalReason.ManualSegmentWithoutBendPoint, segment.Id));
        }
        // Waypoints are checked in Order sequence and must number 0..n-1 without gaps. For
        // example, orders {2,0,1} pass, while {0,2} fail at index 1.
        DashboardConnectionWaypoint[] waypoints = segment.Waypoints.OrderBy(point => point.Order).ToArray();
        for (int index = 0; index < waypoints.Length; ++index)
        {
            DashboardConnectionWaypoint waypoint = waypoints[index];
            // Waypoint identities must be non-empty and unique across the dashboard.
            if (waypoint.Id == Guid.Empty || !waypointIds.Add(waypoint.Id))
            {
                throw new DashboardConfigurationException(DashboardRefusal.For(
                    DashboardRefusalReason.WaypointIdentityInvalid));
            }
            if (waypoint.Order != index)
            {
                throw new DashboardConfigurationException(DashboardRefusal.For(
                    DashboardRefusalReason.WaypointOrderNotContiguous, segment.Id));
            }
            RequireFinite(waypoint.X, waypoint.Y, dashboard, DashboardRefusalReason.WaypointOutsideGrid, waypoint.Id);
        }
    }

    private static void ValidateNetworkShape(
        DashboardConnectionNetwork network,
        IReadOnlyDictionary<Guid, DashboardConnectionNode> nodesById,
        IReadOnlyDictionary<Guid, int> degreeByNode)
    {
        // Per-kind limits: Junction needs at least 3 segments, Terminal and OpenEnd exactly 1, and
        // ConnectionPoint at most 1. Other kinds have no limit.
        foreach ((Guid nodeId, int degree) in degreeByNode)
        {
            switch (nodesById[nodeId].Kind)
            {
                case DashboardConnectionNodeKind.Junction when degree < 3:
                    throw new DashboardConfigurationException(DashboardRefusal.For(
                        DashboardRefusalReason.JunctionJoinsTooFewSegments, nodeId));
                case DashboardConnectionNodeKind.Terminal when degree != 1:
                    throw new DashboardConfigurationException(DashboardRefusal.For(
                        DashboardRefusalReason.TerminalDoesNotEndOneSegment, nodeId));
                case DashboardConnectionNodeKind.OpenEnd when degree != 1:
                    throw new DashboardConfigurationException(DashboardRefusal.For(
                        DashboardRefusalReason.OpenEndDoesNotEndOneSegment, nodeId));
                case DashboardConnectionNodeKind.ConnectionPoint when degree > 1:
                    throw new DashboardConfigurationException(DashboardRefusal.For(
                        DashboardRefusalReason.ConnectionPointTakesMoreThanOneSegment, nodeId));
            }
        }

        // Depth-first walk from the first node over this network's segments, without regard to
        // direction.
        var reached = new HashSet<Guid>();
        var remaining = new Stack<Guid>();
        remaining.Push(nodesById.Keys.First());
        while (remaining.TryPop(out Guid current))
        {
            if (!reached.Add(current))
            {
                continue;
            }
            // Every segment is scanned for each node popped, so the cost grows with nodes times
            // segments.
            foreach (DashboardConnectionSegment segment in network.Segments)
            {
                if (segment.StartNodeId == current)
                {
                    remaining.Push(segment.EndNodeId);
                }
                else if (segment.EndNodeId == current)
                {
                    remaining.Push(segment.StartNodeId);
                }
            }
        }
        // Every node must be reached. For example, two separate pairs of connected nodes in one
        // network reach only 2 of 4 and are refused.
        if (reached.Count != nodesById.Count)
        {
            throw new DashboardConfigurationException(DashboardRefusal.For(
                DashboardRefusalReason.NetworkDisconnected, network.Id));
        }
    }

    private static void RequireKnownConnectionType(
        string? connectionTypeKey, DashboardRefusalReason reason, Guid id)
    {
        // A null key is accepted. Only a non-null key that the catalog cannot find is refused.
        if (connectionTypeKey is not null && ConnectionTypeCatalog.Find(connectionTypeKey) is null)
        {
            throw new DashboardConfigurationException(DashboardRefusal.For(reason, connectionTypeKey, id));
        }
    }

    private static void RequireFinite(
        double x, double y, DashboardDefinition dashboard, DashboardRefusalReason reason, Guid id)
    {
        // NaN and infinities are refused, and the bounds are inclusive. With 12 columns, x = 12
        // passes and x = 12.5 fails.
        if (!double.IsFinite(x) || !double.IsFinite(y) || x < 0d || y < 0d ||
            x > dashboard.Columns || y > dashboard.Rows)
        {
            throw new DashboardConfigurationException(DashboardRefusal.For(reason, id));
        }
    }

    private static long NextConnectionNetworkRevision(long currentRevision, Guid networkId)
    {
        // Refusing negative values and long.MaxValue means the +1 below can never overflow.
        if (currentRevision < 0L || currentRevision == long.MaxValue)
        {
            throw new DashboardConfigurationException(DashboardRefusal.For(
                DashboardRefusalReason.NetworkRevisionExhausted, networkId));
        }
        return currentRevision + 1L;
    }

    /// <summary>
    /// A conflict is an InvalidOperationException, not a DashboardConfigurationException, and its
    /// message carries both revisions.
    /// </summary>
    private static InvalidOperationException ConnectionNetworkRevisionConflict(
        Guid networkId, long draftRevision, long currentRevision) =>
        new($"Connection network {networkId} changed while this edit was waiting " +
            $"(draft revision {draftRevision}, current revision {currentRevision}). Reload and retry.");

    // Gives every row of the detached copy that is about to be written an
    // identity and points its children at their parents by identifier only.
    private static void EnsureIdentifiers(DashboardDefinition dashboard)
    {
        dashboard.Id = dashboard.Id == Guid.Empty ? Guid.NewGuid() : dashboard.Id;
        foreach (DashboardComponent component in dashboard.Components)
        {
            component.Id = component.Id == Guid.Empty ? Guid.NewGuid() : component.Id;
            // The navigation is cleared, so the link to the dashboard rests on the identifier
            // alone.
            component.DashboardId = dashboard.Id;
            component.Dashboard = null;
        }
        foreach (DashboardConnectionNetwork network in dashboard.ConnectionNetworks)
        {
            EnsureNetworkIdentifiers(network, dashboard.Id);
        }
    }

    /// <summary>
    /// Fills empty identities on the network, its nodes, segments and waypoints, sets each child's
    /// parent identifiers and clears every navigation property. Segments keep their ends only
    /// through StartNodeId and EndNodeId.
    /// </summary>
    private static void EnsureNetworkIdentifiers(DashboardConnectionNetwork network, Guid dashboardId)
    {
        network.Id = network.Id == Guid.Empty ? Guid.NewGuid() : network.Id;
        network.DashboardId = dashboardId;
        network.Dashboard = null;
        foreach (DashboardConnectionNode node in network.Nodes)
        {
            node.Id = node.Id == Guid.Empty ? Guid.NewGuid() : node.Id;
            node.DashboardId = dashboardId;
            node.NetworkId = network.Id;
            node.Network = null;
            node.Component = null;
        }
        foreach (DashboardConnectionSegment segment in network.Segments)
        {
            segment.Id = segment.Id == Guid.Empty ? Guid.NewGuid() : segment.Id;
            segment.DashboardId = dashboardId;
            segment.NetworkId = network.Id;
            segment.Network = null;
            segment.StartNode = null;
            segment.EndNode = null;
            foreach (DashboardConnectionWaypoint waypoint in segment.Waypoints)
            {
                waypoint.Id = waypoint.Id == Guid.Empty ? Guid.NewGuid() : waypoint.Id;
                waypoint.SegmentId = segment.Id;
                waypoint.Segment = null;
            }
        }
    }

    private static void CopyDashboard(DashboardDefinition target, DashboardDefinition source)
    {
        // The identity is copied first, so an identifier assigned during the save reaches a caller
        // whose instance was new.
        target.Id = source.Id;
        target.CopyStateFrom(source);
        var sourceById = source.Components.ToDictionary(component => component.Id);

        // Iterate a snapshot so removing from target.Components cannot disturb
        // this pass. Existing component instances, which an open window may
        // observe, are kept and take the saved state.
        foreach (DashboardComponent targetComponent in target.Components.ToList())
        {
            // Remove with out both finds the match and takes it off the dictionary, so only
            // components the target did not hold remain afterwards.
            if (sourceById.Remove(targetComponent.Id, out DashboardComponent? sourceComponent))
            {
                targetComponent.DashboardId = sourceComponent.DashboardId;
                targetComponent.Dashboard = null;
                targetComponent.CopyStateFrom(sourceComponent);
            }
            else
            {
                // Components that were not saved leave the caller's instance.
                target.Components.Remove(targetComponent);
            }
        }

        // Saved components the target did not hold yet are added as copies.
        foreach (DashboardComponent missing in sourceById.Values)
        {
            target.Components.Add(missing.CreateDetachedCopy());
        }

        // The caller gets its own network copies, never the instances that were saved.
        target.ConnectionNetworks = source.ConnectionNetworks
            .Select(network => network.CreateDetachedCopy()).ToList();
    }

    /// <summary>
    /// Predicate over the process-wide deleting set, used by RemoveDeletedComponents.
    /// </summary>
    private bool IsBeingDeleted(DashboardComponent component) => _deleting.Contains(component.Id);

    /// <summary>
    /// Written is the generation at which Matched was the stored state for the instance.
    /// </summary>
    private sealed record Baseline(long Written, DashboardDefinition Matched);
}
