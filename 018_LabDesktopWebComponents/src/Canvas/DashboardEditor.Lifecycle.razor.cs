/*
 * Keeps the dashboard editor's view models, selection and JavaScript wiring in step with the
 * Dashboard parameter. Each new parameter value is compared with the last loaded instance and
 * leads to one of three paths: only re-apply focus, rebuild while keeping the selection, or reset
 * the editor's state and rebuild. Rebuild creates one view model per component and attaches the
 * callbacks that clamp and persist geometry edits. After the first render the canvas and tools
 * pane are attached through JS interop. Later renders resync the grid and carry out one-shot focus
 * requests.
 */
using System.Net;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Web.Components.Runtime;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Dashboard.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Application.Shell;
using Microsoft.AspNetCore.Components.Forms;

namespace Lab.Desktop.Web.Components.Canvas;

public partial class DashboardEditor : ComponentBase, IAsyncDisposable
{
    [Inject] internal IStringLocalizer<DashboardStrings> L { get; set; } = default!;
    [Inject] internal IStringLocalizer<Lab.Desktop.Application.Resources.DashboardStrings> Words { get; set; } = default!;
    [Inject] internal IStringLocalizer<SharedStrings> SharedText { get; set; } = default!;
    [Inject] internal IStringLocalizer<UsersStrings> RoleWords { get; set; } = default!;

    [Parameter, EditorRequired] public DashboardDefinition? Dashboard { get; set; }
    [Parameter] public RenderFragment? Toolbar { get; set; }
    [Inject] private IProcessService Procedures { get; set; } = default!;

    /// <summary>При старте выделить этот компонент.</summary>
    [Parameter] public Guid? FocusComponentId { get; set; }

    [Parameter] public EventCallback OnDeleted { get; set; }

    /// <summary>
    /// A null value is encoded as an empty string, so callers never get null back.
    /// </summary>
    private static string Escaped(string? value) => WebUtility.HtmlEncode(value ?? string.Empty);

    /// <summary>Подпись отката в ленте.</summary>
    private string UndoLabel => L["Feed_Undo"];
    private string UndoOutOfReachMessage => L["Feed_UndoOutOfReach"];

    private string ConnectionPointName => L["Add_ConnectionPointName"];
    private string ConnectionPointDescription => L["Add_ConnectionPointDescription"];
    /// <summary>
    /// Converts a code point to its string form, giving a surrogate pair above U+FFFF;
    /// ConvertFromUtf32 throws for surrogate code points or values above U+10FFFF.
    /// </summary>
    private static string G(int codePoint) => char.ConvertFromUtf32(codePoint);

    /// <summary>
    /// A selected segment takes precedence; the node id is consulted only when no segment id is
    /// set.
    /// </summary>
    private DashboardConnectionNetwork? SelectedConnectionNetwork
    {
        get
        {
            if (_selectedSegmentId is Guid segmentId)
            {
                return DashboardConnectionNetworkGraph.FindNetwork(Dashboard!.ConnectionNetworks, segmentId, out _);
            }
            else
            {
                if (_selectedConnectionNodeId is not Guid nodeId)
                {
                    return null;
                }

                return DashboardConnectionNetworkGraph.FindNetworkForNode(
                    Dashboard!.ConnectionNetworks, nodeId, out _);
            }
        }
    }

    private DashboardConnectionSegment? SelectedConnectionSegment
    {
        get
        {
            if (_selectedSegmentId is Guid segmentId)
            {
                // The segment is returned only when the network lookup succeeds, so a stale
                // segment id yields null rather than a dangling segment.
                if (DashboardConnectionNetworkGraph.FindNetwork(Dashboard!.ConnectionNetworks, segmentId, out var segment) != null)
                {
                    return segment;
                }
            }

            return null;
        }
    }

    private DashboardConnectionNode? SelectedConnectionNode
    {
        get
        {
            if (_selectedConnectionNodeId is Guid nodeId)
            {
                if (DashboardConnectionNetworkGraph.FindNetworkForNode(Dashboard!.ConnectionNetworks, nodeId, out var node) != null)
                {
                    return node;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// True only when the selected node is the start or end of at least one segment in the network
    /// that SelectedConnectionNetwork resolves, which prefers the segment selection.
    /// </summary>
    private bool SelectedNodeCarriesSegment
    {
        get
        {
            var network = SelectedConnectionNetwork;
            var node = SelectedConnectionNode;
            return network != null && node != null &&
                   network.Segments.Any(segment => segment.StartNodeId == node.Id || segment.EndNodeId == node.Id);
        }
    }

    protected override void OnInitialized()
    {
        // Subscribed in OnInitialized, which runs before the first OnParametersSet.
        Dashboards.Changed += OnDashboardServiceChanged;
    }

    protected override void OnParametersSet()
    {
        // Reference identity, not Id, decides this: a new definition instance with the same Id
        // still counts as a reload.
        if (ReferenceEquals(_loaded, Dashboard))
        {
            ApplyFocus();
            return;
        }

        var switchedTo = _loaded;
        // Example: a saved edit arrives as a new instance with the same Id, so sameSource is true
        // and the user's selection survives the rebuild.
        var sameSource = switchedTo != null && switchedTo.Id == Dashboard!.Id;
        _loaded = Dashboard;
        // Stays null when the dashboard has no ModelId, no cached model matches, or Procedures is
        // null.
        _screenModel = Dashboard!.ModelId is { } modelId
            ? Procedures?.GetCachedModels().FirstOrDefault(model => model.Id == modelId)
            : null;
        // Flagged on every instance change because Columns or Rows may differ; OnAfterRenderAsync
        // consumes it through GridNeedsSync.
        _gridNeedsSync = true;
        if (sameSource)
        {
            RebuildKeepingSelection();
            ApplyFocus();
            return;
        }

        // A different dashboard resets the active area, pickers, overlay and connection selection
        // before the full rebuild.
        _gridError = null;
        _activeArea = DashboardEditorArea.Components;
        _addSymbolPicker = false;
        _dashboardIconPickerOpen = false;
        _toolsOverlayOpen = false;
        DropToolsBodyFocus();
        ClearConnectionSelection();
        Rebuild();
        ApplyFocus();
    }

    private void ApplyFocus()
    {
        // Each FocusComponentId value is applied once, so a re-render with the same parameter does
        // not take back a selection the user changed. An id that matches no component is still
        // marked as applied.
        if (FocusComponentId is not { } focus || focus == _focusApplied) return;
        _focusApplied = focus;
        var target = _components.FirstOrDefault(c => c.Component.Id == focus);
        if (target != null) SetSelected(target);
    }

    /// <summary>
    /// Component view models are recreated in ascending Z order. OrderBy is stable, so components
    /// with equal Z keep their source order. The previous view models are disposed.
    /// </summary>
    private void Rebuild(Guid? selectedId = null)
    {
        _writtenElsewhere = false;
        InvalidateComponentList();
        // The selection is cleared before the old view models are disposed, so it never refers to
        // a disposed instance.
        SetSelected(null);
        ComponentViewModel.DisposeAll(_components);
        _components = new List<ComponentViewModel>();
        foreach (var comp in Dashboard!.Components.OrderBy(c => c.Z))
        {
            var vm = Catalog.CreateResolvedOrPlaceholderViewModel(comp);
            vm.Localization = Localization;
            if (vm is CommandComponentViewModel command)
            {
                DashboardCommandAuthorization.Bind(
                    command,
                    DashboardCommandSurface.CustomDashboard,
                    Gate,
                    L);
            }

            // Returns false and persists nothing when the clamped rectangle equals the current
            // bounds. Symbols persist through the geometry path; other components persist the
            // whole dashboard.
            vm.BoundsRequested = (target, rect) =>
            {
                var clamped = DashboardLayout.Clamp(rect, Dashboard!.Columns, Dashboard.Rows);
                if (clamped == target.Bounds) return false;
                target.ApplyBounds(clamped);
                if (target is SymbolComponentViewModel resizedSymbol)
                {
                    PersistSymbolGeometryAsync(resizedSymbol);
                }
                else
                {
                    PersistAsync();
                }

                return true;
            };
            // The typed local is captured so the lambda calls the symbol path without casting
            // again.
            SymbolComponentViewModel? editedSymbol = vm as SymbolComponentViewModel;
            vm.PropertiesEdited = editedSymbol == null
                ? (Action?)(() => PersistAsync())
                : () => PersistSymbolGeometryAsync(editedSymbol);
            _components.Add(vm);
        }
        if (selectedId is { } id)
        {
            var target = _components.FirstOrDefault(c => c.Component.Id == id);
            SetSelected(target);

            // When the component exists in the dashboard but has no view model, its id is still
            // kept, so SelectedComponentItem can still find it in the list.
            if (target == null &&
                Dashboard.Components.Any(component => component.Id == id))
            {
                _selectedComponentId = id;
            }
        }
        ClearMissingConnectionSelection();
        PumpLive();
    }

    /// <summary>Перестройка после изменения набора компонентов с сохранением выделения.</summary>
    private void RebuildKeepingSelection()
    {
        // Ids are captured before Rebuild, which clears the selection and replaces every view
        // model. The primary id is added when it is not part of the multi-selection.
        var ids = _selection.Select(c => c.Component.Id).ToList();
        var primaryId = _selectedComponentId;
        if (primaryId is { } primary && !ids.Contains(primary))
        {
            ids.Add(primary);
        }

        Rebuild();
        foreach (var id in ids)
        {
            // Ids whose component disappeared have no view model and silently drop out of the
            // selection.
            var target = _components.FirstOrDefault(c => c.Component.Id == id);
            if (target != null)
            {
                _selection.Add(target);
                target.IsSelected = true;
            }
        }

        // Example: selection [A, B] with primary C removed gives B. A surviving primary keeps its
        // role, and an empty selection gives null.
        _selected = _selection.FirstOrDefault(c => c.Component.Id == primaryId)
                    ?? (_selection.Count > 0 ? _selection[^1] : null);
        _selectedComponentId = _selected?.Component.Id;
        // Same fallback as in Rebuild: a primary that exists only in the dashboard model keeps its
        // id.
        if (_selectedComponentId == null && primaryId is { } kept &&
            Dashboard!.Components.Any(component => component.Id == kept))
        {
            _selectedComponentId = kept;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            var columns = Dashboard!.Columns;
            var rows = Dashboard.Rows;
            // Passed to JS so it can call back into this component; the attached columns and rows
            // are recorded as the synced grid size.
            _ref = DotNetObjectReference.Create(this);
            await CanvasInteropAsync("fentatiaEditor.attach", _gridId, _ref, columns, rows);
            _syncedGridColumns = columns;
            _syncedGridRows = rows;
            _gridNeedsSync = false;
            await ToolsPaneWiringAsync(
                "fentatiaMasterDetail.attachEndSplitter",
                _toolsSplitter,
                _toolsPane,
                320);
            // The tools pane is wired as background wiring, so a JS failure here is only journaled
            // and never shown to the user.
            await ToolsPaneWiringAsync("fentatiaMasterDetail.setEndPaneCollapsed", _toolsPane, false);
            StartTicking();
        }
        else if (GridNeedsSync)
        {
            await SyncGridAsync();
        }

        if (_focusCanvas)
        {
            // Each flag is cleared before the await, so a render triggered during the call does
            // not issue it a second time.
            _focusCanvas = false;
            await CanvasInteropAsync("fentatiaEditor.focusGrid", _gridId);
        }
        if (_focusActiveAreaHeading)
        {
            _focusActiveAreaHeading = false;
            await Shared.ElementFocus.TryFocusAsync(_activeAreaHeading);
        }
        if (_focusToolsRail)
        {
            _focusToolsRail = false;
            await Shared.ElementFocus.TryFocusAsync(_toolsRail, preventScroll: true);
        }

        await SyncDashboardIconPickerWatchAsync();
    }

    /// <summary>
    /// Returns true on success. A JSException is reported to the feed through _canvasOutage.
    /// InvalidOperationException (for example when JS interop is not yet available), a disconnected
    /// circuit or a cancellation returns false without a report.
    /// </summary>
    private async Task<bool> CanvasInteropAsync(string call, params object?[] args)
    {
        try
        {
            await JS.InvokeVoidAsync(call, args);
            return true;
        }
        catch (JSException ex)
        {
            _canvasOutage.Report(Feed, ex, call, Words);
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (Microsoft.JSInterop.JSDisconnectedException)
        {
            return false;
        }
        catch (TaskCanceledException)
        {
            return false;
        }
    }

    private Task ToolsPaneWiringAsync(string call, params object?[] args)
        => ToolsPaneInteropAsync(call, commanded: false, args);

    /// <summary>Явная команда панели: отказ виден как уведомление.</summary>
    private Task ToolsPaneCommandAsync(string call, params object?[] args)
        => ToolsPaneInteropAsync(call, commanded: true, args);

    /// <summary>
    /// Only a JSException is recorded: as a visible report when commanded, otherwise just
    /// journaled. Unavailable interop, disconnection and cancellation are ignored in both modes.
    /// </summary>
    private async Task ToolsPaneInteropAsync(string call, bool commanded, object?[] args)
    {
        try
        {
            await JS.InvokeVoidAsync(call, args);
        }
        catch (InvalidOperationException)
        {
        }
        catch (Microsoft.JSInterop.JSDisconnectedException)
        {
        }
        catch (TaskCanceledException)
        {
        }
        catch (JSException ex)
        {
            if (commanded)
            {
                _toolsPaneOutage.Report(Feed, ex, call, Words);
            }
            else
            {
                _toolsPaneOutage.Journal(ex, call);
            }
        }
    }

    private string CellStyle(ComponentViewModel vm)
    {
        var layer = RenderedComponentLayer(vm.Z);
        // CSS grid lines start at 1, hence the +1. Example: X=0, W=3 gives "grid-column:1 / span
        // 3".
        return $"grid-column:{vm.Bounds.X + 1} / span {vm.Bounds.W};" +
               $"grid-row:{vm.Bounds.Y + 1} / span {vm.Bounds.H};z-index:{layer};";
    }

    private static int RenderedComponentLayer(int layer)
        => Math.Clamp(layer, -1000000000, 1000000000);

    private string SelectionStyle(DashboardComponentListItem item)
    {
        var component = item.Component;
        // Placed from the component model rather than a view model, so items without a view model
        // can still be outlined.
        return $"grid-column:{component.X + 1} / span {component.W};" +
               $"grid-row:{component.Y + 1} / span {component.H};z-index:{int.MaxValue};";
    }

    private IDictionary<string, object?> ViewParameters(ComponentViewModel vm)
    {
        var parameters = new Dictionary<string, object?> { ["Vm"] = vm };
        // Non-symbol views receive only Vm. Symbols also receive terminals and their
        // presentations; clicking a terminal selects the owning symbol, and dismissing one clears
        // the connection selection.
        if (vm is not SymbolComponentViewModel symbol) return parameters;

        parameters["Terminals"] = symbol.CurrentTerminals;
        parameters["ShowTerminals"] = true;
        parameters["AnchorPresentations"] = TerminalPresentations(symbol);
        parameters["TerminalInvoked"] = EventCallback.Factory.Create<string>(
            this, _ => SelectTerminalOwner(symbol));
        parameters["TerminalDismissed"] = EventCallback.Factory.Create(this, ClearConnectionSelection);
        return parameters;
    }

    private IReadOnlyList<Lab.Desktop.Web.Components.Dashboard.SymbolAnchorPresentation> TerminalPresentations(
        SymbolComponentViewModel symbol)
        => symbol.CurrentTerminals.Select((terminal) =>
        {
            // Takes the first network that has a Terminal node on this component with the same
            // anchor id, compared ordinally.
            var network = Dashboard!.ConnectionNetworks
                .FirstOrDefault((candidate) => candidate.Nodes.Any((node) =>
                    node.Kind == DashboardConnectionNodeKind.Terminal &&
                    node.ComponentId == symbol.Component.Id &&
                    string.Equals(node.AnchorId, terminal.AnchorId, StringComparison.Ordinal)));
            // With no network the terminal is Free. Otherwise it is Occupied, with the
            // Incompatible flag added when the network has no connection type key.
            var state = network == null
                ? Lab.Desktop.Web.Components.Dashboard.SymbolAnchorVisualState.Free
                : Lab.Desktop.Web.Components.Dashboard.SymbolAnchorVisualState.Occupied;
            if (network != null && network.ConnectionTypeKey == null)
            {
                state |= Lab.Desktop.Web.Components.Dashboard.SymbolAnchorVisualState.Incompatible;
            }

            return new Lab.Desktop.Web.Components.Dashboard.SymbolAnchorPresentation
            {
                AnchorId = terminal.AnchorId,
                State = state,
                Disabled = _connectionBusy,
                TypeKey = symbol.ResolveTerminalType(terminal.AnchorId),
                AccentColor = network == null
                    ? null
                    : ConnectionAppearances.Find(network.ConnectionTypeKey)?.Color,
                Description = network == null
                    ? L["Terminal_Free", TypeLabel(symbol.ResolveTerminalType(terminal.AnchorId), L)].Value
                    : network.ConnectionTypeKey == null
                        ? L["Terminal_OccupiedUndefined"].Value
                        : L["Terminal_Occupied",
                            TypeLabel(network.ConnectionTypeKey, L)].Value
            };
        }).ToList();

    private void SelectTerminalOwner(SymbolComponentViewModel symbol)
    {
        // The connection selection is cleared first, so the component selection replaces it before
        // the properties area opens.
        ClearConnectionSelection();
        SetSelected(symbol);
        ActivateProperties();
    }

    /// <summary>Сбрасывает кэшированные списки компонентов.</summary>
    private void InvalidateComponentList()
    {
        // The next read of ComponentList rebuilds the projection from the current components.
        _componentList = null;
        _searchedComponentList = null;
    }

    /// <summary>
    /// Computed lazily and cached until InvalidateComponentList resets it.
    /// </summary>
    private IReadOnlyList<DashboardComponentListItem> ComponentList =>
        _componentList ??= DashboardComponentListProjection.Create(
            Dashboard!.Components,
            _components,
            Catalog);

    /// <summary>
    /// Looks up by id, so it also finds components whose view model could not be matched.
    /// </summary>
    private DashboardComponentListItem? SelectedComponentItem =>
        _selectedComponentId is { } id
            ? ComponentList.FirstOrDefault(item => item.Component.Id == id)
            : null;
}
