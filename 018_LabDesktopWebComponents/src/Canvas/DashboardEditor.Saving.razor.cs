using System.Linq;
using System.Collections.Generic;
using System;
using System.Threading.Tasks;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using System.Threading;
using Microsoft.JSInterop;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using System.Runtime.ExceptionServices;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Microsoft.AspNetCore.Components;
using Lab.Desktop.Application.Resources;
using static Lab.Desktop.Application.Presentation.Dashboard.DashboardRefusalText;
using Microsoft.Extensions.Localization;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Features.Dashboard.Primitives;
using Lab.Desktop.Domain.Features.LocalUsers.Abstractions;
using Lab.Desktop.Application.Presentation.Dashboard;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Web.Resources;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;
using Lab.Desktop.Web.Components.Users;

namespace Lab.Desktop.Web.Components.Canvas;

/// <summary>
/// The editing surface where an Operator arranges a <see cref="DashboardDefinition"/>: toolbox palette,
/// grid canvas, components panel, and the property inspector for the selected component.
/// </summary>
public partial class DashboardEditor : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Unique per editor instance so several editors on one page address different grids when JS
    /// measures terminals.
    /// </summary>
    private readonly string _gridId = $"edit-{Guid.NewGuid():N}";
    /// <summary>
    /// Serializes symbol-geometry saves. A second reshape waits until the first has cloned,
    /// reconciled and saved its networks, so two saves never stage graphs from the same stale
    /// network.
    /// </summary>
    private readonly SemaphoreSlim _symbolGeometrySave = new(1, 1);
    private readonly SemaphoreSlim _connectionSave = new(1, 1);
    private readonly CanvasInteropNotice _canvasOutage = new(CanvasInteropLoss.BoardInput);
    private readonly CanvasInteropNotice _connectionOutage = new(CanvasInteropLoss.ConnectionInput);
    private readonly CanvasInteropNotice _toolsPaneOutage = new(CanvasInteropLoss.ToolsPaneSplitter);
    private List<ComponentViewModel> _components = [];
    private readonly List<ComponentViewModel> _selection = [];
    private DashboardEditorArea _activeArea = DashboardEditorArea.Components;
    private string _addSearch = string.Empty;
    private string _addCategory = string.Empty;
    private SymbolLibrarySnapshot _symbolLibrary = SymbolLibrarySnapshot.Empty;
    private string _lastAddedSymbolReference = string.Empty;
    private string _componentsSearch = string.Empty;
    private string _searchedFor = string.Empty;
    private string _dashboardIconSearch = string.Empty;
    private readonly string _dashboardIconWatchToken = $"dashboard-icon-{Guid.NewGuid():N}";
    private readonly InteropGuard _iconPickerInterop = new(LogSource.Web, "Web canvas");
    private readonly LiveTick _tick = new(LogSource.Web, "Web canvas");

    [Inject]
    private NavigationManager Nav { get; set; } = default!;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Inject]
    private WebCommandGate Gate { get; set; } = default!;

    [Inject]
    private ILocalUserService LocalUsers { get; set; } = default!;

    [Inject]
    private ILocalizationService Localization { get; set; } = default!;

    [Inject]
    private ILogicAddressSpace AddressSpace { get; set; } = default!;

    [Inject]
    private ComponentCatalog Catalog { get; set; } = default!;

    [Inject]
    private IActionFeed Feed { get; set; } = default!;

    [Inject]
    private DashboardCatalogState CatalogState { get; set; } = default!;

    [Inject]
    private IConnectionTypeAppearanceService ConnectionAppearances { get; set; } = default!;

    [Inject]
    private IDashboardService Dashboards { get; set; } = default!;

    /// <summary>Validates, applies, and saves one fully measured symbol-geometry update.</summary>
    private async Task PersistSymbolGeometryAsync(SymbolComponentViewModel symbol)
    {
        InvalidateComponentList();
        await _symbolGeometrySave.WaitAsync();
        try
        {
            await InvokeAsync(StateHasChanged);

            IReadOnlyList<DashboardMeasuredTerminal> measured;
            try
            {
                // The browser owns vector geometry. Its anchor names and grid units are
                // the sole source of persisted node coordinates for a component.
                measured = await JS.InvokeAsync<DashboardMeasuredTerminal[]>(
                    "fentatiaConnections.measureComponentTerminals",
                    _gridId,
                    symbol.Component.Id.ToString("D"));
            }
            catch (InvalidOperationException)
            {
                // An empty measurement leaves every node position unchanged. Roles, directions,
                // detachment and type reconciliation still run, and the dashboard is still saved.
                measured = [];
            }
            catch (JSDisconnectedException)
            {
                measured = [];
            }
            catch (OperationCanceledException)
            {
                measured = [];
            }
            catch (JSException exception)
            {
                measured = [];
                // Only a script error reports a connection outage. Disconnects, cancellation and
                // invalid-operation failures fall back silently to the same empty measurement.
                _connectionOutage.Report(Feed, exception, "fentatiaConnections.measureComponentTerminals", Words);
            }

            // ToDictionary throws on a duplicate AnchorId. That throw lands in the outer catch and
            // reloads the catalog instead of saving.
            var measuredById = measured.ToDictionary(terminal => terminal.AnchorId, StringComparer.Ordinal);
            var upserts = new List<DashboardConnectionNetwork>();
            foreach (var network in Dashboard.ConnectionNetworks.Where(network => network.Nodes.Any(node =>
                node.Kind == DashboardConnectionNodeKind.Terminal && node.ComponentId == symbol.Component.Id)))
            {
                // Network clones are full-graph snapshots. Stage reconciliation inside one
                // clone, then persist that same graph once; independent clones would race.
                var clone = DashboardConnectionNetworkGraph.Clone(network);
                // ToList snapshots the matching nodes first, because the loop rewrites Kind and
                // ComponentId, which the filter reads.
                foreach (var node in clone.Nodes.Where(node =>
                    node.Kind == DashboardConnectionNodeKind.Terminal
                    && node.ComponentId == symbol.Component.Id).ToList())
                {
                    var definition = symbol.CurrentTerminals.FirstOrDefault(candidate =>
                        string.Equals(candidate.AnchorId, node.AnchorId, StringComparison.Ordinal));
                    if (definition is null)
                    {
                        // The symbol no longer defines this anchor: detach the node so
                        // the measured state cannot reintroduce it.
                        node.Kind = DashboardConnectionNodeKind.OpenEnd;
                        node.ComponentId = null;
                        node.AnchorId = null;
                        node.Role = DashboardConnectionRole.Bidirectional;
                        // A detached free node keeps any explicit direction. Only Unspecified
                        // becomes Bidirectional, so the node never ends up with no direction.
                        if (node.Direction == DashboardConnectionDirection.Unspecified)
                        {
                            node.Direction = DashboardConnectionDirection.Bidirectional;
                        }
                    }
                    else
                    {
                        var moved = false;
                        if (node.AnchorId is not null
                            && measuredById.TryGetValue(node.AnchorId, out var measuredTerminal))
                        {
                            // Nearly tolerates measurement noise, so an unchanged symbol does not
                            // bump segment revisions or force rerouting.
                            moved = !Nearly(node.X, measuredTerminal.X)
                                    || !Nearly(node.Y, measuredTerminal.Y);
                            if (moved)
                            {
                                node.X = measuredTerminal.X;
                                node.Y = measuredTerminal.Y;
                            }
                        }

                        // Role and direction are refreshed even when the node did not move,
                        // because the symbol's terminal definition may have changed while its
                        // position did not.
                        node.Role = SymbolTerminalResolver.ResolveRole(definition.Role);
                        node.Direction = ResolveDirection(symbol, definition);
                        if (moved)
                        {
                            // Claim each manual route segment immediately. Routing awaits
                            // JS afterwards and can observe this canonical model revision
                            // before the global dirty pump reaches an off-screen section.
                            foreach (var segment in clone.Segments.Where(segment =>
                                (segment.StartNodeId == node.Id || segment.EndNodeId == node.Id)
                                && segment.RouteMode == DashboardConnectionRouteMode.Manual))
                            {
                                segment.NeedsAdjustment = true;
                                // checked makes a revision overflow throw rather than wrap. The
                                // outer catch then treats it as a save failure.
                                segment.Revision = checked(segment.Revision + 1);
                            }
                        }
                    }
                }

                // Clone construction cannot supply a binding snapshot for every structurally
                // new terminal node; the editable graph still owns the snapshots of its
                // retained nodes. Rebind the same complete network so a symbol that changes
                // a BACnet terminal to CAN cannot keep the stored BACnet type key.
                var typeSnapshots = clone.Nodes.Where(node =>
                        node.Kind == DashboardConnectionNodeKind.Terminal
                        && node.ComponentId.HasValue
                        && node.AnchorId is not null)
                    .ToDictionary(
                        node => (node.ComponentId!.Value, node.AnchorId!),
                        node => node.ConnectionTypeKeySnapshot,
                        EqualityComparer<(Guid ComponentId, string AnchorId)>.Default);
                clone = DashboardConnectionNetworkGraph.ReconcileTerminalTypes(clone, (componentId, anchorId) =>
                {
                    if (componentId == symbol.Component.Id)
                    {
                        return symbol.ResolveTerminalType(anchorId);
                    }

                    // Terminals of other components on the same network resolve against the live
                    // view-models first. A stored snapshot is used only when no view-model, or no
                    // type, is found.
                    var component = _components.OfType<SymbolComponentViewModel>()
                        .FirstOrDefault(candidate => candidate.Component.Id == componentId)
                        ?.ResolveTerminalType(anchorId);
                    return component ?? typeSnapshots.GetValueOrDefault((componentId, anchorId));
                });
                upserts.Add(clone);
            }

            // The dashboard geometry is saved before the networks. If the network save then fails,
            // the catch reloads the catalog so the partial write is not the only record.
            await Dashboards.SaveDashboardAfterSymbolGeometryChangeAsync(
                Dashboard,
                [symbol.Component.Id],
                CancellationToken.None);
            // Skips the network save when no network touches this symbol.
            if (upserts.Count > 0)
            {
                await Dashboards.SaveConnectionNetworksAsync(
                    Dashboard,
                    upserts,
                    Array.Empty<DashboardConnectionNetworkRemoval>(),
                    CancellationToken.None);
            }
        }
        catch (Exception exception)
        {
            // Any failure, including a failure to measure or reconcile, reloads the catalog and
            // reports the error. The semaphore is still released in finally.
            await ReloadAfterSaveFailureAsync(exception);
        }
        finally
        {
            _symbolGeometrySave.Release();
        }
    }

    private async Task PersistAsync()
    {
        // Every save path invalidates the component list first, so a reload after a failure
        // rebuilds it.
        InvalidateComponentList();
        try
        {
            await Dashboards.SaveDashboardAsync(Dashboard, CancellationToken.None);
        }
        catch (Exception e)
        {
            await ReloadAfterSaveFailureAsync(e);
        }
    }

    private async Task PersistSelectionAsync()
    {
        await PersistAsync();
        // A symbol's instance metadata is not part of every component patch. Flush its
        // complete lifecycle state as well, so selection removal or discard cannot reopen
        // a stale editor value.
        foreach (var symbol in _selection.OfType<SymbolComponentViewModel>().ToList())
        {
            // Each symbol save takes the geometry semaphore in turn, so these run one after
            // another after the plain dashboard save.
            await PersistSymbolGeometryAsync(symbol);
        }
    }

    /// <summary>
    /// A selected-object edit that the host could not save. Neither the service's shared model
    /// nor a disposable editor clone may remain the only record, and disk permission errors or
    /// clock skew have no reliable hard-refresh conflict signature.
    /// </summary>
    private async Task ReloadAfterSaveFailureAsync(Exception exception)
    {
        await CatalogState.LoadAsync();
        // The localized refusal text is preferred. The raw exception message is shown only when no
        // refusal text maps the exception.
        Feed.Report(L["Feed_EditNotSaved",
            Lab.Desktop.Application.Presentation.Dashboard.DashboardRefusalText.Of(exception, Words) ?? exception.Message],
            true);
    }

    private void StartTicking()
    {
        _tickCts = new CancellationTokenSource();
        // Fire-and-forget. The loop ends only through _tickCts, which DisposeAsync cancels.
        _ = TickLoopAsync(_tickCts.Token);
    }

    /// <summary>
    /// Runs every 200 ms. Each tick is marshalled onto the renderer's synchronization context
    /// through InvokeAsync.
    /// </summary>
    private Task TickLoopAsync(CancellationToken cancellationToken) => _tick.RunAsync(
        TimeSpan.FromMilliseconds(200),
        () => InvokeAsync(() =>
        {
            // The loop is stopped during disposal; one component or render failure must
            // not suppress live cleanup for its siblings or stop later refresh ticks.
            var firstFailure = PumpLive();
            StateHasChanged();

            // Present once, after cleanup and the next render exist.
            if (firstFailure is not null)
            {
                // Rethrows with the original stack after the render, so the failure reaches the
                // tick runner without skipping StateHasChanged.
                ExceptionDispatchInfo.Throw(firstFailure);
            }
        }),
        cancellationToken);

    /// <summary>
    /// One pass of per-component live work. A throwing view-model is isolated from its
    /// siblings; the first such failure is returned for the loop to present.
    /// </summary>
    private Exception? PumpLive()
    {
        // Increments once per pass, including passes where every component throws.
        _liveRevision++;
        Exception? firstFailure = null;
        // One timestamp is shared by all components in a pass so they update against the same
        // instant.
        var now = DateTimeOffset.Now;
        foreach (var view in _components)
        {
            try
            {
                view.UpdateLive(AddressSpace, now);
                if (view is CommandComponentViewModel command)
                {
                    command.RefreshAuthorization();
                }
            }
            catch (Exception exception)
            {
                // Only the first failure is kept. Later ones in the same pass are swallowed so the
                // remaining components still update.
                firstFailure ??= exception;
            }
        }

        return firstFailure;
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Set first so late callbacks can see that disposal has started before resources go away.
        _disposed = true;
        Dashboards.Changed -= OnDashboardServiceChanged;
        // Cancelling before the view-models are disposed keeps a tick from pumping components that
        // are already disposed.
        _tickCts?.Cancel();
        _tickCts?.Dispose();
        ClearConnectionSelection();
        SetSelected(null);
        ComponentViewModel.DisposeAll(_components);
        // Replaced with an empty list so any later pass iterates nothing.
        _components = [];

        await StopDashboardIconWatchAsync();
        _ref?.Dispose();
        try
        {
            // The page can disappear before Blazor unmounts this child, or its Task can recycle non-Exception faults.
            await JS.InvokeVoidAsync("fentatiaMasterDetail.detachSplitter", _toolsSplitter);
        }
        catch (JSException exception)
        {
            // Only a script error is logged. Disconnect, invalid-operation and cancellation during
            // teardown are expected and ignored.
            AppLog.For(LogSource.Web, "Web canvas").Warning(exception,
                "The browser did not answer '{Call}'; {Consequence}.",
                "fentatiaMasterDetail.detachSplitter", "its drag listeners stay behind");
        }
        catch (JSDisconnectedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
        catch (TaskCanceledException)
        {
        }
    }
}
