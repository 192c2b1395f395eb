using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Services.Configuration;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Configuration.Primitives;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Dashboard;

/// <summary>The shelf every list keeps: every dashboard, the unit's home views and screens and the
/// declared dashboards folders — all re-read together from the store by <see cref="LoadAsync()" />
/// so every view reads the same fresh rows.</summary>
public sealed class DashboardCatalogState : ObservableState
{
    /// <summary>The name a new dashboard is offered under, free of the shelf's other names.</summary>
    private const string NewDashboardName = "New dashboard";

    private readonly IDashboardService _service;
    private readonly UnitHomeViewBuilder _unitViews;
    private readonly IActionFeed _feed;
    private readonly ConfigurationMutationGate _configurationMutations;
    private readonly IDeclaredFolderService _declaredFolders;
    private readonly IUnitHomeFilingService _filings;
    private readonly IStringLocalizer<DashboardStrings> _text;
    private readonly IStringLocalizer<SharedStrings> _vocabulary;

    // Above zero while a batch of saves runs; their change notifications skip the re-read, the
    // batch's caller reloads once afterwards.
    private int _batchedSaveDepth;

    /// <summary>Serializes the shelf reads, so two overlapping reads cannot interleave and let an
    /// older read publish last.</summary>
    private readonly SemaphoreSlim _loadGate = new(1, 1);

    /// <summary>The ids of the model screens the last read found shown on a home.</summary>
    private IReadOnlySet<Guid> _screensOnHome = new HashSet<Guid>();

    /// <summary>Serializes every read and mutation of the published rows and the keep buffers
    /// a read in flight collects.</summary>
    private readonly Lock _rowsGate = new();

    /// <summary>The nav-row snapshot of every published dashboard: what an in-place save compares
    /// against to decide whether the page has to redraw. Rebuilt with the catalog under
    /// <see cref="_rowsGate" />.</summary>
    private Dictionary<Guid, DrawnRow> _drawn = new();

    // Saves and list writes that landed while a read was assembling; the read takes them over
    // its own answer when it publishes. Null while no read is in flight.
    private Dictionary<Guid, DashboardDefinition>? _savedDuringRead;
    private Dictionary<Guid, DashboardDefinition>? _placedDuringRead;

    /// <summary>The catalog's fresh rows.</summary>
    public IReadOnlyList<DashboardDefinition> Dashboards { get; private set; } = [];
    /// <summary>The catalog's fresh unit home views.</summary>
    public IReadOnlyList<UnitHomeView> UnitViews { get; private set; } = [];
    /// <summary>The catalog's fresh model screens.</summary>
    public IReadOnlyList<UnitHomeScreen> UnitScreens { get; private set; } = [];
    /// <summary>The catalog's declared dashboards folders.</summary>
    public IReadOnlyList<string> DeclaredFolders { get; private set; } = [];

    /// <summary>Wires the state to its two sources of change: an edit of the process models
    /// re-reads the shelf, and a dashboard save arrives here as a notification.</summary>
    public DashboardCatalogState(IDashboardService service, UnitHomeViewBuilder unitViews,
        IProcessService procedures, IActionFeed feed, ConfigurationMutationGate configurationMutations,
        IDeclaredFolderService declaredFolders, IUnitHomeFilingService filings,
        IStringLocalizer<DashboardStrings> text, IStringLocalizer<SharedStrings> vocabulary)
    {
        _service = service;
        _unitViews = unitViews;
        _feed = feed;
        _text = text;
        _vocabulary = vocabulary;
        _configurationMutations = configurationMutations;
        _declaredFolders = declaredFolders;
        _filings = filings;
        // Fire-and-forget. ReloadAsync catches and reports its own failures, so the event handler
        // never throws to the process service.
        procedures.ModelsChanged += (_, _) => _ = ReloadAsync();
        service.Changed += (_, saved) =>
        {
            // A batch of saves reloads once when it is done.
            if (Volatile.Read(ref _batchedSaveDepth) > 0)
            {
                return;
            }
            // A model screen only re-reads when it is on a home now or came off one.
            if (saved is { IsModelScreen: true })
            {
                // A screen that was on a home before this save but is now off still re-reads, so
                // its home entry disappears from the unit lists.
                if (saved.ShowOnHome || _screensOnHome.Contains(saved.Id))
                {
                    _ = ReloadAsync();
                }
                return;
            }
            // A null payload falls through to a full re-read.
            if (saved is not null && TakeInPlaceSave(saved, out var redrawn))
            {
                if (redrawn)
                {
                    // The revision rises only when a drawn field changed, so views keyed on it do
                    // not redraw for identical resaves.
                    Interlocked.Increment(ref _revision);
                    Raise();
                }
                return;
            }
            _ = ReloadAsync();
        };
    }

    /// <summary>The counter a view keys on — it rises with every publish and every in-place save
    /// that changed a drawn row.</summary>
    public long Revision => Interlocked.Read(ref _revision);

    private long _revision;

    /// <summary>
    /// A unit's home view by its dashboard id, off the state's current resolve and safe to call
    /// from any thread (the answer can trail a refresh). Can be <see langword="null" />.
    /// </summary>
    public UnitHomeView FindUnitView(Guid entryId) =>
        UnitViews.FirstOrDefault(view => view.Entry.Id == entryId);

    /// <summary>
    /// A model screen's home by its dashboard id, off the state's current resolve and safe to call
    /// from any thread (the answer can trail a refresh). Can be <see langword="null" />.
    /// </summary>
    public UnitHomeScreen FindUnitScreen(Guid entryId) =>
        UnitScreens.FirstOrDefault(screen => screen.Entry.Id == entryId);

    /// <summary>
    /// The resolved homes in one view, off the state's current resolve.
    /// </summary>
    public UnitHomeEntries UnitEntries => new(UnitViews, UnitScreens);

    /// <summary>A dashboard's row glyph in the state's current reading — its own icon choice, or,
    /// off a materialised dashboard, the process or surface glyph it stands for. Empty when there
    /// is none.</summary>
    public string RowGlyph(DashboardDefinition dashboard) => RowGlyph(dashboard, UnitEntries);

    /// <summary>A row glyph in an explicit reading of the unit homes.</summary>
    public static string RowGlyph(DashboardDefinition dashboard, UnitHomeEntries unitEntries)
    {
        ArgumentNullException.ThrowIfNull(dashboard);
        ArgumentNullException.ThrowIfNull(unitEntries);
        var chosen = FluentIconCatalog.FindGlyph(dashboard.Icon);
        if (!string.IsNullOrEmpty(chosen))
        {
            return chosen;
        }
        if (!dashboard.IsMaterialized)
        {
            return string.Empty;
        }
        // A dashboard found among the unit views is drawn with the surface glyph; any other
        // materialised dashboard gets the process glyph.
        var isScreen = unitEntries.Views.Any(view => view.Entry.Id == dashboard.Id);
        return ProcessGlyphs.ForKind(isScreen ? ProcessNodeKind.Surface : ProcessNodeKind.Process);
    }

    /// <summary>A dashboard's row label in the state's current reading.</summary>
    public string RowLabel(DashboardDefinition dashboard) => RowLabel(dashboard, UnitEntries);

    /// <summary>
    /// A row label in an explicit reading of the unit homes. A materialised dashboard sitting under
    /// folders named after both its model and its unit reads by its surface's name alone; under
    /// only one of them the label adds the other name; outside both it keeps its own name.
    /// </summary>
    public static string RowLabel(DashboardDefinition dashboard, UnitHomeEntries unitEntries)
    {
        ArgumentNullException.ThrowIfNull(dashboard);
        ArgumentNullException.ThrowIfNull(unitEntries);
        if (!dashboard.IsMaterialized
            || !DashboardFolderPath.TryNormalize(dashboard.FolderPath, out var folderAddress)
            || folderAddress is null
            || !TryUnitParts(dashboard.Id, unitEntries, out var model, out var unit, out var surface))
        {
            return dashboard.Name;
        }
        var unitFolder = false;
        var modelFolder = false;
        foreach (var segment in DashboardFolderPath.Segments(folderAddress))
        {
            if (DashboardFolderPath.Comparer.Equals(segment, unit))
            {
                unitFolder = true;
            }
            if (DashboardFolderPath.Comparer.Equals(segment, model))
            {
                modelFolder = true;
            }
        }
        if (!unitFolder && !modelFolder)
        {
            return dashboard.Name;
        }
        if (unitFolder && modelFolder)
        {
            return surface;
        }
        // Model "Boiler", unit "B1", surface "Overview": under a "B1" folder alone this reads
        // "Boiler · Overview"; under "Boiler" alone it reads "B1 · Overview".
        return unitFolder ? $"{model} · {surface}" : $"{unit} · {surface}";
    }

    /// <summary>A materialised dashboard's model, unit and surface names.</summary>
    private static bool TryUnitParts(Guid entryId, UnitHomeEntries unitEntries,
        out string model, out string unit, out string surface)
    {
        var view = unitEntries.Views.FirstOrDefault(candidate => candidate.Entry.Id == entryId);
        if (view is not null)
        {
            model = view.Model.Name;
            unit = view.Unit.Name;
            surface = view.View.Name;
            return true;
        }
        var screen = unitEntries.Screens.FirstOrDefault(candidate => candidate.Entry.Id == entryId);
        if (screen is not null)
        {
            model = screen.Model.Name;
            unit = screen.Unit.Name;
            surface = screen.Screen.Name;
            return true;
        }
        model = unit = surface = string.Empty;
        return false;
    }

    /// <summary>
    /// The row the view should select from a fresh read — the same dashboard by id, else by name,
    /// else the startup one, else the first, else null while the catalog is still empty.
    /// </summary>
    public static DashboardDefinition ResolveSelection(
        IReadOnlyList<DashboardDefinition> dashboards, DashboardDefinition current)
    {
        if (current is not null)
        {
            // The name fallback picks up a row re-minted under a new id, such as a materialised
            // home after a rebuild. A duplicated name resolves to its first row.
            var sameIdentity = dashboards.FirstOrDefault(d => d.Id == current.Id)
                ?? dashboards.FirstOrDefault(d => d.Name == current.Name);
            if (sameIdentity is not null)
            {
                return sameIdentity;
            }
        }
        // Null only when the list is empty.
        return dashboards.FirstOrDefault(d => d.IsStartup) ?? dashboards.FirstOrDefault();
    }

    private async Task ReloadAsync()
    {
        try
        {
            await LoadAsync();
        }
        catch (Exception ex)
        {
            AppLog.For(LogSource.App, "Catalog").Error(
                ex, "The dashboards list could not be re-read after a change elsewhere.");
            _feed.Report(_text["Catalog_ReloadFailed"], isError: true);
        }
    }

    // How many shelf reads were asked for, and up to which request the published rows answer.
    // A read captures the count when it begins; a request an earlier read already covered
    // returns without reading again.
    private long _catalogVersion;
    private long _appliedCatalogVersion;

    /// <summary>Re-reads the shelf from the store and publishes it.</summary>
    public Task LoadAsync() => LoadAsync(Interlocked.Increment(ref _catalogVersion));

    private async Task LoadAsync(long requiredVersion)
    {
        await _loadGate.WaitAsync();
        try
        {
            // Requests are numbered in the order they were asked for. One at or below the applied
            // number was already answered by rows read after it was asked.
            if (Interlocked.Read(ref _appliedCatalogVersion) >= requiredVersion)
            {
                return; // a newer read already published — this estimate changes nothing
            }
            // Captured after the gate is entered, so this read also answers every request that
            // arrived while it waited. Three queued LoadAsync calls numbered 1, 2 and 3 are all
            // covered by the one read that sees 3, and the later two return early at the check
            // above.
            var targetVersion = Interlocked.Read(ref _catalogVersion);
            await ReadAndPublishAsync();
            // Recorded only after the publish succeeded. A read that throws leaves the applied
            // version behind, so the next request reads again.
            Interlocked.Exchange(ref _appliedCatalogVersion, targetVersion);
            Interlocked.Increment(ref _revision);
            Raise();
        }
        finally
        {
            _loadGate.Release();
        }
    }

    private async Task ReadAndPublishAsync()
    {
        // Open the keep window: a save landing from here until the publish is taken over the
        // store's possibly pre-save answer.
        using (_rowsGate.EnterScope())
        {
            // Both buffers are opened before the store is asked. Any save landing between here and
            // the publish below is recorded, even one the store's answer already missed.
            _savedDuringRead = new Dictionary<Guid, DashboardDefinition>();
            _placedDuringRead = new Dictionary<Guid, DashboardDefinition>();
        }
        var fetched = await _service.GetDashboardsAsync();
        var dashboards = new List<DashboardDefinition>(
            fetched.Where(dashboard => !dashboard.IsModelScreen));
        var modelScreens = fetched.Where(dashboard => dashboard.IsModelScreen).ToList();
        var entries = await _unitViews.MaterializeAsync(modelScreens);
        dashboards.AddRange(entries.All);
        var screensOnHome = modelScreens.Where(screen => screen.ShowOnHome).Select(screen => screen.Id)
            .ToHashSet();
        var folders = await _declaredFolders.ListAsync(DeclaredFolderArea.Dashboards, null);
        using (_rowsGate.EnterScope())
        {
            // Only rows the store owns outright (not materialised) are replaced from the keep
            // buffer. Materialised rows are rebuilt by the unit view builder and keep its reading.
            var keep = _savedDuringRead;
            if (keep is { Count: > 0 })
            {
                for (var index = 0; index < dashboards.Count; index++)
                {
                    if (!dashboards[index].IsMaterialized
                        && keep.TryGetValue(dashboards[index].Id, out var saved))
                    {
                        dashboards[index] = saved;
                    }
                }
            }
            // Closing the window under the same lock as the publish means a save either lands in
            // the buffer or lands on the published rows, never in between.
            _savedDuringRead = null;
            // A list write that landed while this read was assembling may have been read behind
            // the write; its placement is copied over the fetched row.
            var placements = _placedDuringRead;
            if (placements is { Count: > 0 })
            {
                foreach (var dashboard in dashboards)
                {
                    if (!dashboard.IsMaterialized
                        && placements.TryGetValue(dashboard.Id, out var placed))
                    {
                        // Only the placement fields are copied. Other fields from the fetched row
                        // stand, so a list write cannot undo a later full save in the same read.
                        Place(dashboard, placed);
                    }
                }
            }
            _placedDuringRead = null;
            var drawn = new Dictionary<Guid, DrawnRow>(dashboards.Count);
            foreach (var dashboard in dashboards)
            {
                drawn[dashboard.Id] = DrawnRow.Of(dashboard);
            }
            // Every published field is swapped under one lock, so a reader holding _rowsGate never
            // sees rows from one read beside folders or screens from another.
            _screensOnHome = screensOnHome;
            UnitViews = entries.Views;
            UnitScreens = entries.Screens;
            Dashboards = dashboards;
            DeclaredFolders = folders;
            _drawn = drawn;
        }
    }

    /// <summary>
    /// Absorbs a save into the shelf snapshot when <paramref name="saved" /> is one of this
    /// catalog's rows: the save is kept for a read in flight, and its drawn identity
    /// (<see cref="DrawnRow" />) is compared against the snapshot — <paramref name="redrawn" />
    /// tells whether the page has to redraw. Returns false when the row is not on the shelf.
    /// </summary>
    private bool TakeInPlaceSave(DashboardDefinition saved, out bool redrawn)
    {
        var drawn = DrawnRow.Of(saved);
        using (_rowsGate.EnterScope())
        {
            redrawn = false;
            // A save of a row that is not on the shelf (for example a new dashboard) answers
            // false, and the caller falls back to a full re-read.
            if (!Dashboards.Contains(saved))
            {
                return false;
            }
            var keep = _savedDuringRead;
            if (keep is not null)
            {
                // Recorded even when nothing drawn changed. The read in flight may still hold the
                // pre-save row and must take this one over it.
                keep[saved.Id] = saved;
            }
            // Equal record values mean the resave changed nothing the list draws. The snapshot
            // stays as it is and no redraw is raised.
            if (_drawn.TryGetValue(saved.Id, out var previous) && previous == drawn)
            {
                return true;
            }
            _drawn[saved.Id] = drawn;
            redrawn = true;
            return true;
        }
    }

    /// <summary>Saves one list row and folds its placement into the catalog.</summary>
    private async Task SaveListRowAsync(DashboardDefinition row)
    {
        await _service.SaveDashboardAsync(row);
        TakeListWrite(row);
    }

    /// <summary>Folds one list-shape store write into the catalog: the row's placement is copied
    /// over the published row (<see cref="Place" />) and recorded in <see cref="_placedDuringRead" />
    /// so a read already assembling takes it too.</summary>
    private void TakeListWrite(DashboardDefinition stored)
    {
        using (_rowsGate.EnterScope())
        {
            var owned = Dashboards.FirstOrDefault(row => row.Id == stored.Id && !row.IsMaterialized);
            if (owned is not null)
            {
                Place(owned, stored);
            }
            var placements = _placedDuringRead;
            if (placements is not null)
            {
                placements[stored.Id] = stored;
            }
        }
    }

    /// <summary>Copies one list-shaped row's placement — order, folder, startup — over another
    /// instance's.</summary>
    private static void Place(DashboardDefinition row, DashboardDefinition stored)
    {
        row.Order = stored.Order;
        row.FolderPath = stored.FolderPath;
        row.IsStartup = stored.IsStartup;
    }

    /// <summary>Persists a new dashboard under a free name and reloads the rows; returns the
    /// reloaded definition, or null when the save failed.</summary>
    public async Task<DashboardDefinition?> NewDashboardAsync(string? folderPath = null)
    {
        // The catalog's highest current order plus one — the new dashboard lands after every
        // existing row. Placed in the named folder up front when the address is valid; an
        // invalid address lands it at the root.
        var dashboard = new DashboardDefinition
        {
            Name = UniqueNewName(),
            Order = Dashboards.Count == 0 ? 0 : Dashboards.Max(d => d.Order) + 1,
            FolderPath = DashboardFolderPath.TryNormalize(folderPath, out var address) ? address : null,
        };
        // This save is not batched, so its change notification may also trigger a reload. The
        // explicit LoadAsync below still guarantees the returned row is the fresh one.
        if (!await PersistAsync(dashboard))
        {
            return null;
        }
        await LoadAsync();
        // Null if the reload did not bring the row back.
        return Dashboards.FirstOrDefault(d => d.Id == dashboard.Id);
    }

    /// <summary>The next unused "New dashboard" name in the catalog — bounded so a pathological
    /// catalog can only ever duplicate the base name rather than loop forever.</summary>
    private string UniqueNewName()
    {
        var names = Dashboards.Select(dashboard => dashboard.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Probes "New dashboard", then "New dashboard 2" up to "New dashboard 99", ignoring case.
        // With all 99 taken, the base name is reused as a duplicate.
        for (var number = 1; number <= 99; number++)
        {
            var candidate = number == 1 ? NewDashboardName : $"{NewDashboardName} {number}";
            if (!names.Contains(candidate))
            {
                return candidate;
            }
        }
        return NewDashboardName;
    }

    /// <summary>
    /// A fresh copy of <paramref name="source" /> under <paramref name="name" />, same components
    /// and connections, its own identity, appended last. Component and node identities are
    /// re-minted consistently, so every copied wire references a copied node.
    /// </summary>
    public async Task<DashboardDefinition?> ForkAsync(DashboardDefinition source, string name)
    {
        // One mapping for the whole copy: components bound from any network's nodes resolve to the
        // same new ids as the copied components below.
        var componentIds = source.Components.ToDictionary(component => component.Id, _ => Guid.NewGuid());
        var forkNetworks = new List<DashboardConnectionNetwork>();
        foreach (var network in source.ConnectionNetworks)
        {
            var nodeIds = network.Nodes.ToDictionary(node => node.Id, _ => Guid.NewGuid());
            var networkId = Guid.NewGuid();
            // Revisions restart on every copy.
            forkNetworks.Add(network with
            {
                Id = networkId,
                Revision = 0,
                Nodes = network.Nodes.Select(node => node with
                {
                    Id = nodeIds[node.Id],
                    NetworkId = networkId,
                    ComponentId = node.ComponentId is { } boundTo ? componentIds.GetValueOrDefault(boundTo) : null,
                }).ToList(),
                Segments = network.Segments.Select(segment =>
                {
                    var segmentId = Guid.NewGuid();
                    return segment with
                    {
                        Id = segmentId,
                        NetworkId = networkId,
                        StartNodeId = nodeIds[segment.StartNodeId],
                        EndNodeId = nodeIds[segment.EndNodeId],
                        Revision = 0,
                        Waypoints = segment.Waypoints.Select(waypoint => waypoint with
                        {
                            Id = Guid.NewGuid(),
                            SegmentId = segmentId,
                        }).ToList(),
                    };
                }).ToList(),
            });
        }
        // The record copy keeps every other field of the source, such as icon, description and
        // visible roles.
        var forked = source with
        {
            Name = name,
            Order = Dashboards.Count == 0 ? 0 : Dashboards.Max(d => d.Order) + 1,
            IsMaterialized = false,
            IsStartup = false,
            ModelId = null,
            // The copy lands beside its source in the same folder; a copy of a materialised
            // dashboard lands at the root.
            FolderPath = source is { IsMaterialized: false } ? source.FolderPath : null,
            Components = source.Components.Select(component => component with
            {
                Id = componentIds[component.Id],
            }).ToList(),
            ConnectionNetworks = forkNetworks,
        };
        if (!await PersistAsync(forked))
        {
            return null;
        }
        await LoadAsync();
        return Dashboards.FirstOrDefault(d => d.Id == forked.Id);
    }

    /// <summary>
    /// Marks the dashboard as the startup one (clearing the flag on every other dashboard) or
    /// clears its flag, and reloads. Reports whether it was saved; a dashboard that is no longer
    /// there changes nothing.
    /// </summary>
    public async Task<bool> SetStartupAsync(Guid dashboardId, bool isStartup)
    {
        try
        {
            await _configurationMutations.RunSerializedAsync(async () =>
            {
                // The flag is set from the store's current rows, not the published ones, so a
                // concurrent edit elsewhere is not overwritten with stale placement.
                var all = new List<DashboardDefinition>(await _service.GetDashboardsAsync());
                if (all.FirstOrDefault(candidate => candidate.Id == dashboardId) is null)
                {
                    return;
                }
                var changed = new List<DashboardDefinition>();
                foreach (var dashboard in all)
                {
                    // Setting startup clears every other dashboard's flag; clearing it leaves
                    // other dashboards' flags as they are. With A startup and B chosen, A and B
                    // are both saved; clearing B saves only B.
                    var startup = dashboard.Id == dashboardId ? isStartup : !isStartup && dashboard.IsStartup;
                    if (dashboard.IsStartup != startup)
                    {
                        dashboard.IsStartup = startup;
                        changed.Add(dashboard);
                    }
                }
                // Batched: the explicit reload below covers the view's own catalog.
                Interlocked.Increment(ref _batchedSaveDepth);
                try
                {
                    foreach (var dashboard in changed)
                    {
                        await SaveListRowAsync(dashboard);
                    }
                }
                finally
                {
                    Interlocked.Decrement(ref _batchedSaveDepth);
                }
            });
            // Runs outside the serialized section, so the re-read does not hold up other
            // configuration mutations.
            await LoadAsync();
            return true;
        }
        catch (Exception saveFailure)
        {
            await ReloadAfterSaveFailureAsync(saveFailure);
            return false;
        }
    }

    /// <summary>
    /// The name a copy of <paramref name="source" /> takes in the catalog's current reading:
    /// <c>"Feed pump"</c> answers <c>"Feed pump (2)"</c>, then <c>"(3)"</c>, the first number no
    /// dashboard in the catalog claims.
    /// </summary>
    public string CopyNameFor(DashboardDefinition source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var claimed = Dashboards.Select(dashboard => dashboard.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var candidate = source.Name;
        var number = 2;
        // With "Feed pump" and "Feed pump (2)" taken, this returns "Feed pump (3)". A source name
        // no row claims is returned unchanged. The loop is unbounded but ends, because the claimed
        // set is finite.
        while (claimed.Contains(candidate))
        {
            candidate = $"{source.Name} ({number})";
            number++;
        }
        return candidate;
    }

    /// <summary>
    /// Whether <paramref name="dashboard" /> has a dashboard before it in its own folder.
    /// </summary>
    public bool CanMoveUp(DashboardDefinition dashboard) => dashboard is not null
        && DashboardSubmenuTree.Neighbor(Dashboards, dashboard, direction: -1) is not null;

    /// <summary>Whether <paramref name="dashboard" /> has a dashboard after it in its own folder.</summary>
    public bool CanMoveDown(DashboardDefinition dashboard) => dashboard is not null
        && DashboardSubmenuTree.Neighbor(Dashboards, dashboard, direction: 1) is not null;

    /// <summary>Swaps <paramref name="dashboard" /> with the dashboard before it in its own
    /// folder and reloads, so the view re-reads the rows in their new order. A dashboard that is
    /// no longer there, or has no such neighbour, does nothing.</summary>
    public Task MoveUpAsync(DashboardDefinition dashboard) => SwapWithNeighborAsync(dashboard, direction: -1);

    /// <inheritdoc cref="MoveUpAsync" />
    public Task MoveDownAsync(DashboardDefinition dashboard) => SwapWithNeighborAsync(dashboard, direction: 1);

    private async Task SwapWithNeighborAsync(DashboardDefinition dashboard, int direction)
    {
        try
        {
            // A mutation of the configuration's shared state — serialized with every other one.
            await _configurationMutations.RunSerializedAsync(async () =>
            {
                // Folder-bounded: the neighbour is the nearest row in the same folder, read
                // fresh from the store.
                var rows = new List<DashboardDefinition>(
                    (await _service.GetDashboardsAsync()).Where(candidate => !candidate.IsModelScreen));
                var current = rows.FirstOrDefault(candidate => candidate.Id == dashboard.Id);
                if (current is null)
                {
                    return;
                }
                var neighbor = DashboardSubmenuTree.Neighbor(rows, current, direction);
                if (neighbor is null)
                {
                    return;
                }
                (current.Order, neighbor.Order) = (neighbor.Order, current.Order);
                // Batched: the explicit reload covers the view's own catalog.
                Interlocked.Increment(ref _batchedSaveDepth);
                try
                {
                    // Two separate saves. If the second fails, the store keeps the first, and the
                    // failure path reloads to show that state.
                    await SaveListRowAsync(current);
                    await SaveListRowAsync(neighbor);
                }
                finally
                {
                    Interlocked.Decrement(ref _batchedSaveDepth);
                }
            });
            await LoadAsync();
        }
        catch (Exception saveFailure)
        {
            await ReloadAfterSaveFailureAsync(saveFailure);
        }
    }

    /// <summary>Declares an empty folder at <paramref name="folderPath" /> and returns its address,
    /// or <see langword="null" /> when the address is invalid or the declaration could not be
    /// saved. The optional <paramref name="dashboard" /> is moved into the new folder.</summary>
    public async Task<string?> CreateFolderAsync(string? folderPath, DashboardDefinition? dashboard = null)
    {
        // A null address is the root, which cannot be declared as a folder; it is refused with the
        // same message as an over-deep path.
        if (!DashboardFolderPath.TryNormalize(folderPath, out var folder) || folder is null)
        {
            // The argument 2 is passed into the message text.
            _feed.Report(_text["Catalog_FolderTooDeep", 2], isError: true);
            return null;
        }
        // Model screens are never filed. The folder is still declared without them.
        var filed = dashboard is { IsModelScreen: false } ? dashboard : null;
        UnitHomeFiling? seed = null;
        if (filed is { IsMaterialized: true })
        {
            seed = SeedFiling(filed);
            if (seed is null)
            {
                // A home missing from the unit lists — nothing to file.
                filed = null;
            }
        }
        var saved = await SaveFolderPathsAsync(
            (id, _) => (filed is not null && id == filed.Id, folder),
            declaration: () => _declaredFolders.DeclareAsync(
                DeclaredFolderArea.Dashboards, null, folder),
            seed: seed);
        return saved ? folder : null;
    }

    /// <summary>
    /// Moves <paramref name="dashboard" /> into <paramref name="folderPath" /> (the root when
    /// empty). A model screen is refused, and so is a materialised dashboard missing from the
    /// unit lists.
    /// </summary>
    public async Task<bool> MoveToFolderAsync(DashboardDefinition dashboard, string? folderPath)
    {
        ArgumentNullException.ThrowIfNull(dashboard);
        if (dashboard.IsModelScreen)
        {
            return false;
        }
        // Unlike folder creation, a null address is accepted here and means the root.
        if (!DashboardFolderPath.TryNormalize(folderPath, out var destination))
        {
            _feed.Report(_text["Catalog_FolderTooDeep", 2], isError: true);
            return false;
        }
        UnitHomeFiling? seed = null;
        if (dashboard.IsMaterialized)
        {
            seed = SeedFiling(dashboard);
            if (seed is null)
            {
                // A home not found in the unit lists would have no unit or surface to file, so the
                // move is refused.
                return false;
            }
        }
        return await SaveFolderPathsAsync((id, _) => (id == dashboard.Id, destination), seed: seed);
    }

    /// <summary>
    /// Renames a declared folder and rewrites every dashboard and home filed at the folder or
    /// beneath it to the new address. The answer says how the rename went: refused for a name
    /// that cannot stand as a segment or one already taken, or
    /// <see cref="DashboardFolderRename.NotSaved" /> when the change could not be written.
    /// </summary>
    public async Task<DashboardFolderRename> RenameFolderAsync(string folderPath, string newName)
    {
        if (!DashboardFolderPath.TryNormalize(folderPath, out var folder) || folder is null)
        {
            return DashboardFolderRename.Refused(_text["Catalog_FolderNeedsName"]);
        }
        if (!DashboardFolderPath.TryCombine(DashboardFolderPath.Parent(folder), newName, out var renamed)
            || renamed is null)
        {
            return DashboardFolderRename.Refused(_text["Catalog_FolderNeedsName"]);
        }
        // Ordinal comparison: a change of letter case alone is a real rename and is carried on.
        if (string.Equals(folder, renamed, StringComparison.Ordinal))
        {
            return DashboardFolderRename.Done; // the same address — nothing to rename
        }
        // The clash check is skipped when the new address matches the old under the folder
        // comparer, so a case-only rename is not refused against itself.
        if (!DashboardFolderPath.IsSame(folder, renamed)
            && DashboardSubmenuTree.Create(Dashboards, DeclaredFolders).AllFolderPaths
                .Any(existing => DashboardFolderPath.IsSame(existing, renamed)))
        {
            return DashboardFolderRename.Refused(_text["Catalog_FolderAlreadyHere", newName.Trim()]);
        }
        var saved = await SaveFolderPathsAsync(
            (_, path) => DashboardFolderPath.IsWithin(path, folder)
                ? (true, DashboardFolderPath.Rebase(path, folder, renamed))
                : (false, path),
            declaration: () => _declaredFolders.RebaseAsync(
                DeclaredFolderArea.Dashboards, null, folder, renamed));
        return saved ? DashboardFolderRename.Done : DashboardFolderRename.NotSaved;
    }

    /// <summary>
    /// Deletes a declared folder: every dashboard filed at the folder or beneath it moves to the
    /// root, homes filed there lose their filing, and the declaration is withdrawn. Reports
    /// whether it was all saved.
    /// </summary>
    public async Task<bool> DeleteFolderAsync(string folderPath)
    {
        if (!DashboardFolderPath.TryNormalize(folderPath, out var folder) || folder is null)
        {
            return false;
        }
        return await SaveFolderPathsAsync(
            (_, path) => (DashboardFolderPath.IsWithin(path, folder), (string?)null),
            declaration: () => _declaredFolders.WithdrawAsync(
                DeclaredFolderArea.Dashboards, null, folder));
    }

    /// <summary>Counts the dashboards the folder holds — it and everything beneath it, at every
    /// depth. Zero on the empty folder path.</summary>
    public int CountInFolder(string folderPath) =>
        Dashboards.ToList().Count(dashboard => !string.IsNullOrWhiteSpace(folderPath)
            && DashboardFolderPath.IsWithin(dashboard.FolderPath, folderPath));

    /// <summary>The subfolders nested inside the folder — every known folder strictly beneath
    /// it, at any depth.</summary>
    public int CountFoldersInFolder(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return 0;
        }
        return DashboardSubmenuTree.Create(Dashboards, DeclaredFolders).AllFolderPaths
            .Count(existing => !DashboardFolderPath.IsSame(existing, folderPath)
                && DashboardFolderPath.IsWithin(existing, folderPath));
    }

    private async Task<bool> SaveFolderPathsAsync(
        Func<Guid, string?, (bool Move, string? Destination)> destination,
        Func<Task>? declaration = null,
        UnitHomeFiling? seed = null)
    {
        try
        {
            // A mutation of the configuration's shared state — serialized with every other one.
            await _configurationMutations.RunSerializedAsync(async () =>
            {
                var moved = new List<DashboardDefinition>();
                foreach (var dashboard in await _service.GetDashboardsAsync())
                {
                    var (move, target) = destination(dashboard.Id, dashboard.FolderPath);
                    // Ordinal comparison, so rows already at the target are not saved again, while
                    // a case-only change is still written.
                    if (move && !string.Equals(dashboard.FolderPath, target, StringComparison.Ordinal))
                    {
                        dashboard.FolderPath = target;
                        moved.Add(dashboard);
                    }
                }
                var filings = (await _filings.GetAllAsync()).ToList();
                // A home with no stored filing gets the seed added here, so the same destination
                // rule files it. The seed is written only if that rule moves it.
                if (seed is not null && filings.All(filing => filing.Id != seed.Id))
                {
                    filings.Add(seed);
                }
                var refiled = new List<UnitHomeFiling>();
                var unfiled = new List<Guid>();
                foreach (var filing in filings)
                {
                    var (move, target) = destination(filing.Id, filing.FolderPath);
                    if (move && !string.Equals(filing.FolderPath, target, StringComparison.Ordinal))
                    {
                        // A filing without a folder is removed, not kept with a null path.
                        if (target is null)
                        {
                            unfiled.Add(filing.Id);
                        }
                        else
                        {
                            filing.FolderPath = target;
                            refiled.Add(filing);
                        }
                    }
                }
                // Batched: the explicit reload below covers the view's own catalog.
                Interlocked.Increment(ref _batchedSaveDepth);
                try
                {
                    foreach (var dashboard in moved)
                    {
                        await SaveListRowAsync(dashboard);
                    }
                    foreach (var filing in refiled)
                    {
                        await _filings.SaveAsync(filing);
                    }
                    foreach (var id in unfiled)
                    {
                        await _filings.DeleteAsync(id);
                    }
                }
                finally
                {
                    Interlocked.Decrement(ref _batchedSaveDepth);
                }
                // The declaration changes after every row and filing is written. If a row save
                // throws, the declared folder is left as it was.
                if (declaration is not null)
                {
                    await declaration();
                }
            });
            // One reload after the whole batch publishes every move, which the muted notifications
            // above skipped.
            await LoadAsync();
            return true;
        }
        catch (Exception saveFailure)
        {
            await ReloadAfterSaveFailureAsync(saveFailure);
            return false;
        }
    }

    /// <summary>
    /// A home's filing seeded for its current seat — its unit and the view or screen it stands
    /// for, no folder yet; null when the home is in neither unit list.
    /// </summary>
    private UnitHomeFiling? SeedFiling(DashboardDefinition dashboard)
    {
        var view = FindUnitView(dashboard.Id);
        if (view is not null)
        {
            return new UnitHomeFiling { Id = dashboard.Id, UnitId = view.Unit.Id, SurfaceId = view.View.Id, FolderPath = null };
        }
        var screen = FindUnitScreen(dashboard.Id);
        return screen is null
            ? null
            : new UnitHomeFiling { Id = dashboard.Id, UnitId = screen.Unit.Id, SurfaceId = screen.Screen.Id, FolderPath = null };
    }

    /// <summary>Reloads the shelf after a save failed, so the view reflects whatever the store now
    /// holds, and reports the failure rather than rethrowing.</summary>
    private async Task ReloadAfterSaveFailureAsync(Exception exception)
    {
        // The reload runs before the report, so the message appears over rows that already show
        // what the store holds. A failing reload propagates from here.
        await LoadAsync();
        // A station lock refusal takes precedence over the generic save failure.
        _feed.Report(StationLockRefusalText.Of(exception, _vocabulary)
            ?? _text["Catalog_SaveFailed", DashboardRefusalText.Of(exception, _text) ?? exception.Message],
            isError: true);
    }

    private async Task<bool> PersistAsync(DashboardDefinition dashboard)
    {
        try
        {
            // Not batched. The service's change notification may also start a reload alongside the
            // caller's own LoadAsync.
            await _service.SaveDashboardAsync(dashboard);
            return true;
        }
        catch (Exception exception)
        {
            await ReloadAfterSaveFailureAsync(exception);
            return false;
        }
    }

    /// <summary>The identity the shelf keeps for one saved dashboard, compared by value: an
    /// identical resave has nothing to draw, any change of these fields does.</summary>
    private sealed record DrawnRow(
        string Name, string? Icon, string? Description, string? FolderPath, int Order, bool IsStartup, string VisibleTo)
    {
        public static DrawnRow Of(DashboardDefinition dashboard) => new(
            dashboard.Name, dashboard.Icon, dashboard.Description, dashboard.FolderPath,
            dashboard.Order, dashboard.IsStartup, string.Join(',', dashboard.VisibleRoleIds));
    }
}
