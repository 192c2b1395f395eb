using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Runtime.ExceptionServices;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Presentation;
using Lab.Desktop.Application.Presentation.Dashboard;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Web.Components.Canvas;
using Lab.Desktop.Web.Components.Dashboard;
using Lab.Desktop.Web.Components.Layout;
using Lab.Desktop.Web.Components.Process;
using Lab.Desktop.Web.Components.Runtime;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Hosting;
using Lab.Desktop.Web.Resources;

namespace Lab.Desktop.Web.Components.Pages;

[Authorize]
[Layout(typeof(AppShell))]
[Route("/")]
[Route("/view")]
[Route("/home")]
[Route("/d/{Id}")]
public partial class Home : ComponentBase, IAsyncDisposable, IDashboardNavigator
{
    [Inject] private DashboardCatalogState Catalog { get; set; } = null!;
    [Inject] private DashboardReadingHealthState ReadingHealth { get; set; } = null!;
    [Inject] private DashboardCatalogProvider Provider { get; set; } = null!;
    [Inject] private IDashboardService Dashboards { get; set; } = null!;
    [Inject] private ILogicAddressSpace AddressSpace { get; set; } = null!;
    [Inject] private WebHostOptions Options { get; set; } = null!;
    [Inject] private WebCommandGate Gate { get; set; } = null!;
    [Inject] private CircuitLayoutState Layout { get; set; } = null!;
    [Inject] private CircuitOrigin Origin { get; set; } = null!;
    [Inject] private ILogicRuntime Runtime { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IEngineeringLockService EngineeringLock { get; set; } = null!;
    [Inject] private IStationMutationBoundary StationMutations { get; set; } = null!;
    [Inject] private IActionFeed Feed { get; set; } = null!;
    [Inject] private IStringLocalizer<HomeStrings> L { get; set; } = null!;
    [Inject] private IStringLocalizer<DashboardStrings> ScreenText { get; set; } = null!;
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.SharedStrings> Vocabulary { get; set; } = null!;
    [Inject] private IShellWindow ShellWindow { get; set; } = null!;
    [Inject] private StationDeviceContext Device { get; set; } = null!;
    [Inject] private StationRuntimeState StationRuntime { get; set; } = null!;

    /// <summary>The dashboard to show. Empty for "the first one you are allowed to see".</summary>
    [Parameter] public string? Id { get; set; }

    /// <summary><c>?edit=1</c> — go straight into editing (the editor's "Edit screen" link).</summary>
    [SupplyParameterFromQuery(Name = "edit")] public string? Edit { get; set; }

    /// <summary>
    /// <c>?focus=&lt;component guid&gt;</c> — with <c>edit</c>, open the editor with that component selected.
    /// </summary>
    [SupplyParameterFromQuery(Name = "focus")] public string? Focus { get; set; }

    private DashboardDefinition? _selected;
    private string? _openFolder;
    private bool _topLevelOpen;
    private Guid? _markedScreen;
    private DashboardDefinition? _addressedModelScreen;
    private Guid? _focusComponentId;
    private bool _isEditMode;
    private bool _isSubmenuPinned;
    private bool _isNavigationCollapsed;
    private bool _isNavigationOverlayOpen;
    private (Guid Dashboard, string? Folder)? _revealedPlace;
    private string? _renamingFolder;
    private string? _renameRefusal;
    private DashboardDefinition? _builtFor;
    private Guid? _pumpFaultFor;
    private CancellationTokenSource? _tickCts;
    private EventHandler? _gateHandler;
    private bool _wasLockedOnDevice;
    private EventHandler? _engineeringLockHandler;
    private EventHandler? _stationMutationHandler;
    private DotNetObjectReference<Home>? _selfRef;
    private ElementReference _treePane;
    private ElementReference _splitter;
    private ElementReference _navigationToggle;
    private ElementReference _navigationOverlay;
    private DashboardPageToolbar? _pageToolbar;
    private bool _splitterWired;
    private bool _focusNavigationToggle;
    private bool _focusNavigationOverlay;
    private bool _focusNavigationPane;
    private bool _focusEditToggle;
    private ITreeExpansion? _expansion;

    /// <summary>The folders the submenu shows open.</summary>
    private readonly HashSet<string> _expandedFolders =
        new(Lab.Desktop.Domain.Features.Dashboard.Definitions.DashboardFolderPath.Comparer);

    private readonly CircuitDashboardList _list = new();

    private IReadOnlyList<ComponentViewModel> _components = Array.Empty<ComponentViewModel>();

    private readonly LiveTick _tick = new(LogSource.Web, "Home page");

    private static readonly string DashboardGlyph = NodeGlyphs.Screen;
    private static readonly string ProcessGlyph = NodeGlyphs.Process;
    private static readonly string FullscreenGlyph = G(0xE941);
    private static readonly string ExpandGlyph = G(0xE115);
    private static readonly string EditGlyph = G(0xE82D);
    private static readonly string EditDoneGlyph = G(0xE45C);
    private static readonly string NewGlyph = G(0xE00D);
    private static readonly string MoveGlyph = G(0xE10F);
    private static readonly string CopyGlyph = G(0xE5D3);
    private static readonly string MoveUpGlyph = G(0xE1A5);
    private static readonly string MoveDownGlyph = G(0xE0D3);
    private static readonly string ExitGlyph = G(0xE943);
    private static readonly string HandleGlyph = G(0xE48A);
    private static readonly string PinGlyph = G(0xEE47);
    private static readonly string PinnedGlyph = G(0xEE4B);
    private static readonly string DeleteGlyph = G(0xE667);
    private static readonly string FolderGlyph = NodeGlyphs.Folder;

    private static string G(int codePoint) => char.ConvertFromUtf32(codePoint);

    private IReadOnlyList<DashboardDefinition> VisibleDashboards => Cut().Visible;

    /// <summary>What a selection may settle on — the visible list, plus a model screen opened by its address.</summary>
    private IReadOnlyList<DashboardDefinition> SelectableDashboards =>
        _addressedModelScreen is { } model ? [.. VisibleDashboards, model] : VisibleDashboards;

    private bool HasDashboards => VisibleDashboards.Count > 0;

    /// <summary>What the menu lists the circuit's declared folders from.</summary>
    private IReadOnlyList<string> CircuitDeclaredFolders => Cut().DeclaredFolders;

    private bool HasViews => HasDashboards || CircuitDeclaredFolders.Count > 0 || _addressedModelScreen is not null;

    private DashboardSubmenuTree Tree => Cut().Tree;

    /// <summary>
    /// The circuit's cut of the catalog: the dashboards it may see, the declared folders and the submenu tree,
    /// read against the catalog's revision, the gate and whether this circuit may organize views.
    /// </summary>
    private CircuitDashboardList Cut()
    {
        // Read runs on every property access; it is handed the revision so the list is rebuilt
        // only when the catalog or the gate has changed.
        _list.Read(Catalog.Dashboards, Catalog.DeclaredFolders, Gate.CanSee, CanOrganizeViews, Catalog.Revision);
        return _list;
    }

    /// <summary>The folder the stage is currently showing — or the top level, when that is open.</summary>
    private DashboardFolderNode? OpenFolder
    {
        get
        {
            if (_topLevelOpen)
            {
                return Tree.TopLevel(Lab.Desktop.Web.Components.Dashboard.DashboardFolderView.TopLevelName(ScreenText));
            }

            return _openFolder is null ? null : Tree.Find(_openFolder);
        }
    }

    private bool EngineeringOperationLocked => EngineeringLock.IsEngineeringLocked;
    private bool StationReadOnly => StationMutations.IsReadOnly;
    private bool EngineeringLocked => EngineeringOperationLocked || StationReadOnly;
    private string EditBlockReason =>
        StationMutations.MutationBlockReason ?? (EngineeringOperationLocked
            ? Lab.Desktop.Application.Shell.StationLockRefusalText.EngineeringLocked(Vocabulary)
            : L["Command_EditDashboard"]);

    /// <summary>Whether this circuit may edit dashboard *definitions* at all — used to decide whether a
    /// materialized selection still offers a way in to <b>edit</b> (a unit view isn't a
    /// <see cref="DashboardDefinition"/>, so it can't go through the definition editor).</summary>
    private bool CanEditDashboards => Gate.Can(LocalPermission.DashboardEdit);

    private bool ShowEdit => CanEditDashboards && !(_selected?.IsMaterialized ?? false);

    /// <summary>Whether Copy shows at all — a materialized view or screen has no definition to copy.</summary>
    private bool CopyPermitted => CanEditDashboards && !(_selected?.IsMaterialized ?? false);

    /// <summary>The permission gate only — the part of <see cref="CanEditSelected"/> that ignores the locks.</summary>
    private bool CanShowEditSelected =>
        _selected is { IsMaterialized: false } && CanEditDashboards;

    private bool CanEditSelected => CanShowEditSelected && !EngineeringLocked;
    private string? EditCommandBlockReason => _selected is null
        ? L["Edit_NoScreenOpen"]
        : EngineeringLocked ? EditBlockReason : null;

    // ── Edit in process ──────────────────────────────────────────────────────────────
    // Unit views and unit screens are workspace assets: editing one opens the process editor on that entry
    // instead of the dashboard definition editor.

    /// <summary>The unit entry the current selection is, when it is a unit <b>view</b>.</summary>
    private Lab.Desktop.Application.Services.Process.UnitHomeView? SelectedUnitView =>
        _selected is { IsMaterialized: true } ? Catalog.FindUnitView(_selected.Id) : null;

    /// <summary>When the selection is a unit screen, the screen entry.</summary>
    private Lab.Desktop.Application.Services.Process.UnitHomeScreen? SelectedUnitScreen =>
        _selected is { IsMaterialized: true } ? Catalog.FindUnitScreen(_selected.Id) : null;

    /// <summary>Whether "Edit in process" shows — the current selection is a unit's view or screen, and
    /// this circuit may edit units.</summary>
    private bool ShowEditInProcess => _selected is { IsMaterialized: true }
        && (SelectedUnitView is not null || SelectedUnitScreen is not null)
        && Gate.Can(LocalPermission.ProcessManage);

    // ── Copy (fork a checked-in definition) ──────────────────────────────────────────
    // Copying a unit view or screen is unavailable: those are workspace assets placed by unit assembly.

    private bool CanCopySelected => _selected is { IsMaterialized: false } && CanEditDashboards && !EngineeringLocked;
    private string? CopyBlockReason => _selected is null
        ? L["Copy_NoScreenOpen"]
        : EngineeringLocked ? EditBlockReason : null;

    /// <summary>
    /// The route of the process editor that owns the selected unit asset — a unit view focused as
    /// "view", a unit screen as "screen". Null when the selection is no unit asset.
    /// </summary>
    internal static string? EditInProcessRoute(
        Lab.Desktop.Application.Services.Process.UnitHomeView? view,
        Lab.Desktop.Application.Services.Process.UnitHomeScreen? screen) =>
        view is not null
            ? EditorFocus.On("/process", view.View.Id, "view")
            : screen is not null
                ? EditorFocus.On("/process", screen.Screen.Id, "screen")
                : null;

    /// <summary>Navigates into the process editor at the unit asset.</summary>
    private void EditInProcess()
    {
        var route = EditInProcessRoute(SelectedUnitView, SelectedUnitScreen);
        if (route is not null) Nav.NavigateTo(route);
    }

    protected override async Task OnInitializedAsync()
    {
        Catalog.Changed += OnCatalogChanged;
        ReadingHealth.Changed += OnReadingHealthChanged;
        // A gate change may move the open item in or out of the list; ReconcileOpenView decides what follows.
        _gateHandler = (_, _) => InvokeAsync(() =>
        {
            // The gate decides what the cut may see, so the cached list is dropped before anything
            // reads it again.
            _list.Invalidate();
            // Reset to the start screen only on the transition into locked; a gate change while
            // already locked keeps the current screen through ReconcileOpenView.
            if (LockedOnDevice && !_wasLockedOnDevice)
            {
                _isEditMode = false;
                _openFolder = null;
                _topLevelOpen = false;
                ClearMark();
                _addressedModelScreen = null;
                SetSelection(DeviceStartScreen);
            }
            else
            {
                ReconcileOpenView();
            }
            _wasLockedOnDevice = LockedOnDevice;
            // Runs after the selection settles, since the permission may now deny editing the
            // screen that is open.
            if (_isEditMode && !CanEditSelected) _isEditMode = false;
            RebuildComponents();
            ApplyCommanding();
            StateHasChanged();
        });
        Gate.Changed += _gateHandler;
        _engineeringLockHandler = (_, _) => InvokeAsync(async () =>
        {
            // Only the change into locked acts; unlocking just re-renders and leaves the user out
            // of the editor.
            if (EngineeringOperationLocked)
            {
                _isEditMode = false;
                // Leaving the editor discards its unsaved placement, so reload the catalog.
                await Catalog.LoadAsync();
                ReconcileOpenView();
                RebuildComponents();
            }
            StateHasChanged();
        });
        EngineeringLock.Changed += _engineeringLockHandler;
        _stationMutationHandler = (_, _) => InvokeAsync(() =>
        {
            if (StationReadOnly)
            {
                _isEditMode = false;
                RebuildComponents();
            }
            ApplyCommanding();
            StateHasChanged();
        });
        StationMutations.Changed += _stationMutationHandler;

        // Load the catalog first if nothing has yet.
        if (Catalog.Dashboards.Count == 0) await Catalog.LoadAsync();

        // A working selection is set first so the route lookup and the feed message have a
        // fallback to name.
        SetSelection(DashboardCatalogState.ResolveSelection(VisibleDashboards, current: null));
        _wasLockedOnDevice = LockedOnDevice;
        // A locked station ignores the route and always opens on its start screen, or stays on the
        // fallback when none is visible.
        if (LockedOnDevice) SetSelection(DeviceStartScreen);
        else await SelectFromRouteAsync();
        Device.ReturnToStartRequested += OnReturnToStartRequested;
        // ?edit=1 is honored only when the screen that ended up selected may be edited and the
        // station is not locked; otherwise it is silently ignored.
        if ((Edit == "1" || bool.TryParse(Edit, out var edit) && edit) && CanEditSelected && !LockedOnDevice) _isEditMode = true;
        _focusComponentId = EditorFocus.Parse(Focus);
        RebuildComponents();
    }

    /// <summary>When the page is opened by <c>/d/{id}</c> (a bookmark), show that dashboard.</summary>
    private async Task SelectFromRouteAsync()
    {
        // A missing or malformed id falls to the station's start screen when it has one, else
        // keeps the fallback selection, with no message.
        if (string.IsNullOrEmpty(Id) || !Guid.TryParse(Id, out var id))
        {
            if (DeviceStartScreen is { } defaultTarget) SetSelection(defaultTarget);
            return;
        }

        var found = VisibleDashboards.FirstOrDefault(d => d.Id == id);
        if (found is not null)
        {
            SetSelection(found);
            return;
        }

        // Not in the visible list. A model screen may still be addressable directly.
        if (CanAddressModelScreen(CanEditDashboards, Gate.Can(LocalPermission.ProcessView)))
        {
            // The visible list leaves model screens out, so the full list is fetched from the
            // service; only an id that is also a model screen opens this way.
            var model = (await Dashboards.GetDashboardsAsync()).FirstOrDefault(
                dashboard => dashboard.Id == id && dashboard.IsModelScreen);
            if (model is not null)
            {
                _addressedModelScreen = model;
                SetSelection(model);
                return;
            }
        }

        // Nothing here opens it. Say so, once, rather than quietly showing the fallback.
        var hidden = Catalog.Dashboards.FirstOrDefault(d => d.Id == id);
        Feed.Report(hidden is not null
            ? L["Link_HiddenScreen", hidden.Name, OpenedInstead]
            : L["Link_UnknownScreen", OpenedInstead], isError: true);
    }

    /// <summary>Whether this circuit may open a <b>model</b> screen directly by the address bar.</summary>
    internal static bool CanAddressModelScreen(bool canEditDashboards, bool canSeeModels)
        => canEditDashboards && canSeeModels;

    /// <summary>What the page ended up on — the route's dashboard if there was one and it is visible, else the
    /// working selection it fell back to.</summary>
    private string OpenedInstead => _selected is { Name.Length: > 0 } current
        ? $"'{current.Name}'"
        : L["Link_TheList"];

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Live values refresh on a timer from the first render on.
            StartTicking();

            _selfRef = DotNetObjectReference.Create(this);
            // The reference is kept so the browser can call OnFullscreenKey, OnEscapeKey and
            // OnBrowserFullscreenExited; it is disposed only after detachKeys.
            await Safe("fentatiaDashboardShell.attachKeys", "F11 and Esc do nothing on this page",
                () => JS.InvokeVoidAsync("fentatiaDashboardShell.attachKeys", _selfRef).AsTask());
        }

        // Wire the splitter only when it is actually in the tree: with nothing to list there is nothing
        // draggable to attach.
        if (!HasViews) _splitterWired = false;
        else if (!_splitterWired)
        {
            await Safe("fentatiaMasterDetail.attachSplitter", "the hairline will not drag",
                () => JS.InvokeVoidAsync("fentatiaMasterDetail.attachSplitter", _splitter, _treePane,
                    260, 600).AsTask());
            _splitterWired = true;
        }

        // At most one of the three navigation focus requests runs per render, the overlay first,
        // then the toggle, then the pane.
        if (_focusNavigationOverlay)
        {
            _focusNavigationOverlay = false;
            _ = await ElementFocus.TryFocusAsync(_navigationOverlay, preventScroll: true);
        }
        else if (_focusNavigationToggle)
        {
            _focusNavigationToggle = false;
            _ = await ElementFocus.TryFocusAsync(_navigationToggle, preventScroll: true);
        }
        else if (_focusNavigationPane)
        {
            _focusNavigationPane = false;
            _ = await ElementFocus.TryFocusAsync(_treePane, preventScroll: true);
        }

        if (_focusEditToggle)
        {
            _focusEditToggle = false;
            await FocusEditToggleAsync();
        }

        // A pending full-screen change for the browser runs here, where a failure has somewhere to go.
        if (Stage.TakePendingBrowserOrder() is { } browserFullScreen)
        {
            var call = browserFullScreen ? "fentatiaDashboardShell.enterFullscreen" : "fentatiaDashboardShell.exitFullscreen";
            await Safe(call, browserFullScreen ? "full screen stays inside the browser window" : "the browser stays in full screen until Esc",
                () => JS.InvokeVoidAsync(call).AsTask());
        }
    }

    private void SelectDashboard(DashboardDefinition dashboard)
    {
        _focusComponentId = null;
        // Selecting a dashboard from the overlay closes it and hands focus back to its toggle.
        _focusNavigationToggle = _isNavigationOverlayOpen;
        _isNavigationOverlayOpen = false;
        _addressedModelScreen = null;
        _openFolder = null;
        _topLevelOpen = false;
        ClearMark();
        SetSelection(dashboard);
        if (dashboard.IsMaterialized) _isEditMode = false;
        RebuildComponents();
    }

    /// <summary>Open the folder named by the path on the stage.</summary>
    private void OpenFolderOnStage(string path)
    {
        // A path that does not normalize leaves the page as it is.
        if (!DashboardFolderPath.TryNormalize(path, out var normalized) || normalized is null)
        {
            return;
        }

        _focusNavigationToggle = _isNavigationOverlayOpen;
        _isNavigationOverlayOpen = false;
        _focusComponentId = null;
        _addressedModelScreen = null;
        _isEditMode = false;
        _openFolder = normalized;
        _topLevelOpen = false;
        ClearMark();
        // A folder on the stage and a selected dashboard are exclusive, so the selection is
        // cleared and the canvas components are disposed.
        SetSelection(null);
        RebuildComponents();
    }

    /// <summary>Re-settle the open place against the cut's current lists.</summary>
    /// <remarks>
    /// An open top level stays while it still has folders or dashboards; an open folder stays while it still
    /// exists; a station that opens locked keeps its dashboard or falls back to its start screen; anything
    /// else re-resolves the selection against what may be selected.
    /// </remarks>
    private void ReconcileOpenView()
    {
        if (_topLevelOpen)
        {
            // The top level stays open while it has anything to show, even after the open item
            // moved.
            if (Tree.Folders.Count > 0 || Tree.RootDashboards.Count > 0)
            {
                SetSelection(null);
                return;
            }

            _topLevelOpen = false;
            ClearMark();
        }

        if (_openFolder is not null)
        {
            if (OpenFolder is not null)
            {
                SetSelection(null);
                return;
            }

            _openFolder = null;
            ClearMark();
        }

        // A station that opens locked keeps the dashboard it shows, or its own start screen.
        if (LockedOnDevice)
        {
            var fixedDashboard = _selected;
            // Looks up the visible copy by id so the station shows the catalog's current object; a
            // screen that is no longer visible falls back to the start screen, which can be null.
            SetSelection(fixedDashboard is not null && VisibleDashboards.Any(dashboard => dashboard.Id == fixedDashboard.Id)
                ? VisibleDashboards.First(dashboard => dashboard.Id == fixedDashboard.Id)
                : DeviceStartScreen);
            return;
        }

        // Unlocked circuits also accept an addressed model screen, which is not in the visible
        // list.
        SetSelection(DashboardCatalogState.ResolveSelection(SelectableDashboards, _selected));
    }

    /// <summary>Whether this station opens in read-only kiosk mode.</summary>
    private bool LockedOnDevice => Device.OpensLocked;

    /// <summary>The station's start screen, when it names one that is visible.</summary>
    private DashboardDefinition? DeviceStartScreen
    {
        get
        {
            if (Device.StartScreenId is not { } start) return null;
            return VisibleDashboards.FirstOrDefault(dashboard => dashboard.Id == start);
        }
    }

    private void OnReturnToStartRequested()
    {
        InvokeAsync(() =>
        {
            _isEditMode = false;
            _openFolder = null;
            _topLevelOpen = false;
            ClearMark();
            _addressedModelScreen = null;
            _focusComponentId = null;
            _isNavigationOverlayOpen = false;
            // With no visible start screen it falls back to the first screen the circuit may see,
            // which may be none.
            SetSelection(DeviceStartScreen ?? DashboardCatalogState.ResolveSelection(VisibleDashboards, current: null));
            RebuildComponents();
            StateHasChanged();
        });
    }

    /// <summary>
    /// The catalog's own copy of the dashboard currently in the editor, looked up by id — <b>not</b> the
    /// selection, which may be an older object once the catalog changed.
    /// </summary>
    private DashboardDefinition? ScreenInEditor() =>
        _isEditMode && CanEditSelected && _selected is { } editing
            ? Catalog.Dashboards.FirstOrDefault(dashboard => dashboard.Id == editing.Id)
            : null;

    private async Task ToggleEdit()
    {
        // Leaving edit mode is always allowed; only entering it is checked, and a blocked attempt
        // reports its reason once.
        if (!_isEditMode && !CanEditSelected)
        {
            var blockReason = EditCommandBlockReason;
            if (blockReason is not null) Feed.Report(blockReason, isError: true);
            return;
        }

        _isEditMode = !_isEditMode;
        // Focus returns to the edit toggle, which the editor and canvas layouts each render in a
        // different place.
        _focusEditToggle = true;
        _focusComponentId = null;

        // Leaving the editor reloads the catalog, discarding unsaved placement.
        if (!_isEditMode) await Catalog.LoadAsync();

        RebuildComponents();
    }

    private void CollapseNavigation()
    {
        _isNavigationCollapsed = true;
        _isNavigationOverlayOpen = false;
        _focusNavigationToggle = true;
    }

    private void ToggleNavigationOverlay()
    {
        _isNavigationOverlayOpen = !_isNavigationOverlayOpen;
        _focusNavigationOverlay = _isNavigationOverlayOpen;
        _focusNavigationToggle = !_isNavigationOverlayOpen;
    }

    private void CloseNavigationOverlay()
    {
        if (!_isNavigationOverlayOpen) return;
        _isNavigationOverlayOpen = false;
        _focusNavigationToggle = true;
    }

    private void PinNavigation()
    {
        _isNavigationCollapsed = false;
        _isNavigationOverlayOpen = false;
        _focusNavigationPane = true;
    }

    /// <summary>Create a screen at the top level and land on it.</summary>
    private async Task NewDashboard()
    {
        // No toolbar gate stands in front of this button's handler, so permission and lock are
        // checked here as well.
        if (!Gate.Can(LocalPermission.DashboardEdit) || EngineeringLocked) return;
        var created = await Catalog.NewDashboardAsync(null);
        if (created is not null) LandOn(created);

        RebuildComponents();
    }

    /// <summary>Copy the selected screen into a fresh one under its copy name, and land on the copy.</summary>
    private async Task CopySelectedAsync()
    {
        if (!CanCopySelected || _selected is not { } original) return;
        var copy = await Catalog.ForkAsync(original, Catalog.CopyNameFor(original));
        if (copy is not null) LandOn(copy);
    }

    /// <summary>Where a freshly-created screen appears: its branch opens, the stage shows the place it
    /// landed in, and the new screen is marked there.</summary>
    private void LandOn(DashboardDefinition created)
    {
        // Null when the new screen does not show in this circuit's tree; then nothing moves and
        // the page stays where it is.
        var landing = Lab.Desktop.Application.Presentation.Dashboard.DashboardCreationLanding.Of(Tree, created.Id);
        if (landing is null) return;

        // The revealed branch opens with its ancestors, so the new screen is never stranded behind a closed branch.
        foreach (var path in landing.Open) _expandedFolders.Add(path);

        _focusNavigationToggle = _isNavigationOverlayOpen;
        _isNavigationOverlayOpen = false;
        _focusComponentId = null;
        _addressedModelScreen = null;
        _isEditMode = false;
        _openFolder = landing.FolderPath;
        // A screen created without a folder lands on the top level page rather than on a folder.
        _topLevelOpen = landing.FolderPath is null;
        SetSelection(null);
        // The mark is set after SetSelection, since SetSelection would otherwise clear it through
        // the paths that call ClearMark.
        _markedScreen = landing.Marked;
        RebuildComponents();
    }

    private void ClearMark() => _markedScreen = null;

    private Task MoveSelectedUp() => _selected is null ? Task.CompletedTask : Catalog.MoveUpAsync(_selected);

    private Task MoveSelectedDown() => _selected is null ? Task.CompletedTask : Catalog.MoveDownAsync(_selected);

    /// <summary>
    /// Whether this circuit may organize the navigator — new, rename, remove and the submenu items' <b>Move to …</b>.
    /// These are edits, so they want the same permission as editing.
    /// </summary>
    private bool CanOrganizeViews => Gate.Can(LocalPermission.DashboardEdit);

    // The folder toolbar's Rename and Remove act on the open folder.
    private Task RenameOpenFolderAsync() =>
        _openFolder is { } folder ? StartRename(folder) : Task.CompletedTask;

    private Task RemoveOpenFolderAsync() =>
        _openFolder is { } folder ? RemoveFolderAsync(folder) : Task.CompletedTask;

    // ── The menu surfaces ───────────────────────────────────────────────
    // The page owns the one shared context menu and the confirm dialog.

    private ContextMenu? _viewsMenu;
    private ConfirmDialog? _viewsConfirm;

    /// <summary>The "New" button's menu — creation only, at the top level.</summary>
    private void OpenNewMenu(ElementReference anchor)
    {
        if (!CanOrganizeViews || EngineeringLocked) return;
        _viewsMenu!.ShowFor(anchor, BuildNewMenu());
    }

    private RenderFragment BuildNewMenu() =>
        builder =>
        {
            var blocked = EngineeringLocked;
            var reason = blocked ? EditBlockReason : null;
            MenuContent.Item(builder, this, NewGlyph, L["Command_NewDashboard"], () => NewDashboardInAsync(null), disabled: blocked, tooltip: reason);
            MenuContent.Separator(builder);
            MenuContent.Item(builder, this, FolderGlyph, L["Command_NewFolder"], () => NewFolderAsync(null, null), disabled: blocked, tooltip: reason);
        };

    /// <summary>A folder row clicked — flip its fold.</summary>
    private void ToggleFolder(string path)
    {
        // Remove reports whether the path was open, so one call folds an open folder and unfolds a
        // closed one.
        if (!_expandedFolders.Remove(path)) _expandedFolders.Add(path);
    }

    /// <summary>Open every ancestor of a folder, so something created deep inside one shows.</summary>
    private void RevealFolder(string? path)
    {
        // Walks up until Parent returns null; a null path opens nothing.
        for (var ancestor = path; ancestor is not null; ancestor = DashboardFolderPath.Parent(ancestor))
        {
            _expandedFolders.Add(ancestor);
        }
    }

    /// <summary>The lens the folder tree's fold state runs through.</summary>
    private ITreeExpansion Expansion => _expansion ??= new TreeExpansion<DashboardFolderNode>(
        () => Tree.Folders,
        folder => folder.Children,
        _ => true,
        SetFolderExpanded,
        StateHasChanged);

    private void SetFolderExpanded(DashboardFolderNode folder, bool expanded)
    {
        if (expanded) _expandedFolders.Add(folder.Path);
        else _expandedFolders.Remove(folder.Path);
    }

    /// <summary>A dashboard item's context menu was requested — the shared menu opens at the pointer over it.
    /// The right-click selects that dashboard first, so the menu works on what the stage is showing.</summary>
    private void OnDashboardMenu((DashboardDefinition Dashboard, double X, double Y) e)
    {
        if (!RowMenusPermitted) return;
        ClearMark();
        SetSelection(e.Dashboard);
        if (e.Dashboard.IsMaterialized) _isEditMode = false;
        RebuildComponents();
        // The selection still moves even when the circuit has no verb to offer, so a right-click
        // opens the screen without a menu.
        if (!CanOrganizeViews && !CopyPermitted && !ShowEdit && !ShowEditInProcess) return;

        _viewsMenu?.ShowAt(e.X, e.Y, BuildDashboardMenu(e.Dashboard));
    }

    /// <summary>The gate that lets row menus open at all. Each verb carries its own gate below.</summary>
    private bool RowMenusPermitted => CanOrganizeViews || Gate.Can(LocalPermission.ProcessManage);

    /// <summary>A folder item's context menu was requested — nesting, renaming and removal are edits,
    /// so the shared menu offers it only to a circuit allowed to organize.</summary>
    private void OnFolderMenu((string Path, double X, double Y) e)
    {
        if (!CanOrganizeViews) return;
        _viewsMenu?.ShowAt(e.X, e.Y, BuildFolderMenu(e.Path));
    }

    private RenderFragment BuildDashboardMenu(DashboardDefinition dashboard) =>
        builder =>
        {
            var blocked = EngineeringLocked;
            var reason = blocked ? EditBlockReason : null;
            if (CopyPermitted)
            {
                MenuContent.Item(builder, this, CopyGlyph, ScreenText["PageToolbar_Copy"], CopySelectedAsync,
                    disabled: !CanCopySelected, tooltip: CopyBlockReason ?? ScreenText["PageToolbar_CopyPurpose"]);
            }
            if (ShowEdit)
            {
                MenuContent.Item(builder, this, _isEditMode ? EditDoneGlyph : EditGlyph,
                    _isEditMode ? ScreenText["PageToolbar_DoneEditing"] : ScreenText["PageToolbar_Edit"], ToggleEdit,
                    disabled: !_isEditMode && EditCommandBlockReason is not null,
                    tooltip: _isEditMode
                        ? ScreenText["PageToolbar_DoneEditingPurpose"]
                        : EditCommandBlockReason ?? ScreenText["PageToolbar_EditPurpose"]);
            }
            if (ShowEditInProcess)
            {
                MenuContent.Item(builder, this, ProcessGlyph, ScreenText["PageToolbar_EditInProcess"],
                    () =>
                    {
                        EditInProcess();
                        return Task.CompletedTask;
                    },
                    tooltip: ScreenText["PageToolbar_EditInProcessPurpose"]);
            }
            // The move items need the organize permission; a circuit that may only edit units
            // stops after the edit verbs.
            if (!CanOrganizeViews) return;

            if (CopyPermitted || ShowEdit || ShowEditInProcess) MenuContent.Separator(builder);
            MenuContent.Submenu(builder, MoveGlyph, L["Menu_MoveTo"], submenu =>
            {
                MenuContent.Item(submenu, this, FolderGlyph, L["Menu_MoveToNewFolder"],
                    () => NewFolderAsync(dashboard, null), disabled: blocked, tooltip: reason);
                // A subfolder is offered only inside a first-level folder; together with the depth
                // check in the folder menu, nesting stops at two levels.
                if (DashboardFolderPath.Depth(dashboard.FolderPath) == 1)
                {
                    MenuContent.Item(submenu, this, FolderGlyph, L["Menu_MoveToNewSubfolder"],
                        () => NewFolderAsync(dashboard, dashboard.FolderPath), disabled: blocked, tooltip: reason);
                }
                MenuContent.Separator(submenu);
                MenuContent.Item(submenu, this, DashboardGlyph, L["Menu_MoveToTopLevel"],
                    () => MoveToFolderAsync(dashboard, null),
                    disabled: blocked || DashboardFolderPath.Depth(dashboard.FolderPath) == 0, tooltip: reason);
                foreach (var path in Tree.AllFolderPaths)
                {
                    MenuContent.Item(submenu, this, FolderGlyph, path, () => MoveToFolderAsync(dashboard, path),
                        disabled: blocked || DashboardFolderPath.IsSame(dashboard.FolderPath, path), tooltip: reason);
                }
            }, blocked, reason);
        };

    private RenderFragment BuildFolderMenu(string path) =>
        builder =>
        {
            var blocked = EngineeringLocked;
            var reason = blocked ? EditBlockReason : null;
            MenuContent.Item(builder, this, NewGlyph, L["Command_NewDashboard"], () => NewDashboardInAsync(path), disabled: blocked, tooltip: reason);
            // Folders at depth 0 or 1 may gain a child, so no folder is created deeper than two
            // levels.
            if (DashboardFolderPath.Depth(path) < 2)
            {
                MenuContent.Item(builder, this, FolderGlyph, L["Command_NewFolder"], () => NewFolderAsync(null, path), disabled: blocked, tooltip: reason);
            }

            MenuContent.Separator(builder);
            MenuContent.Item(builder, this, EditGlyph, L["Command_RenameFolder"], () => StartRename(path), disabled: blocked, tooltip: reason);
            MenuContent.Item(builder, this, DeleteGlyph, L["Command_RemoveFolder"], () => RemoveFolderAsync(path), danger: true, disabled: blocked, tooltip: reason);
        };

    private async Task NewFolderAsync(DashboardDefinition? dashboard, string? parent)
    {
        if (EngineeringLocked) return;
        // Null when all 99 candidate names are taken; no folder is created then.
        var path = UniqueFolderPath(parent);
        if (path is null) return;

        var created = await Catalog.CreateFolderAsync(path, dashboard);
        if (created is null) return;
        // The new folder opens with its ancestors and goes straight into inline rename.
        RevealFolder(created);
        _renamingFolder = created;
    }

    private async Task MoveToFolderAsync(DashboardDefinition dashboard, string? path)
    {
        if (EngineeringLocked) return;
        // Only a successful move into a folder reveals it; a move to the top level has nothing to
        // open.
        if (await Catalog.MoveToFolderAsync(dashboard, path) && path is not null) RevealFolder(path);
    }

    /// <summary>
    /// Create a <em>screen</em> inside the given folder (the top level for null) and land on it.
    /// </summary>
    private async Task NewDashboardInAsync(string? path)
    {
        if (!CanOrganizeViews || EngineeringLocked) return;
        RevealFolder(path);
        var created = await Catalog.NewDashboardAsync(path);
        if (created is not null) LandOn(created);
        RebuildComponents();
    }

    private Task StartRename(string path)
    {
        if (EngineeringLocked)
        {
            _renamingFolder = null;
            return Task.CompletedTask;
        }

        // A rename needs the tree visible, so a collapsed pane reopens unless the overlay is
        // already showing it.
        if (_isNavigationCollapsed && !_isNavigationOverlayOpen) _isNavigationCollapsed = false;
        RevealFolder(DashboardFolderPath.Parent(path));
        _renamingFolder = path;
        _renameRefusal = null;
        return Task.CompletedTask;
    }

    private void CancelRename()
    {
        _renamingFolder = null;
        _renameRefusal = null;
    }

    /// <summary>
    /// Commit an inline rename, carrying the open folder, the open branches and the revealed place along to the
    /// new path. When the catalog refuses it, the circuit goes back to where it was.
    /// </summary>
    private async Task CommitRenameAsync((string Folder, string? Name) rename)
    {
        _renameRefusal = null;
        if (EngineeringLocked || !CanOrganizeViews)
        {
            _renamingFolder = null;
            return;
        }

        // A name that cannot form a valid path is still sent to the catalog, so the refusal text
        // comes from the catalog rather than from this page.
        var hierarchyValid = DashboardFolderPath.TryCombine(DashboardFolderPath.Parent(rename.Folder), rename.Name!, out var renamedHierarchy);
        if (!hierarchyValid)
        {
            // Nothing was rebased on this branch, so there is nothing to restore whatever the
            // outcome.
            var bareOutcome = await Catalog.RenameFolderAsync(rename.Folder, rename.Name);
            KeepNaming(rename.Folder, bareOutcome);
            return;
        }

        string renamed = renamedHierarchy!;
        var wasOpen = _openFolder;
        // Snapshots taken before the paths are rebased, so a refused rename can restore the
        // circuit exactly as the command found it.
        var wasExpanded = _expandedFolders.ToList();
        var wasRevealed = _revealedPlace;

        // Rebase returns null for paths outside the renamed branch only if it is built that way;
        // OfType drops any nulls so the set never holds a null entry.
        var openedDescendants = _expandedFolders.Select(path => DashboardFolderPath.Rebase(path, rename.Folder, renamed)).OfType<string>().ToList();
        _expandedFolders.Clear();
        _expandedFolders.UnionWith(openedDescendants);
        _openFolder = DashboardFolderPath.Rebase(_openFolder, rename.Folder, renamed);
        if (_revealedPlace is { } moved) _revealedPlace = (moved.Dashboard, DashboardFolderPath.Rebase(moved.Folder, rename.Folder, renamed));

        // The fold state and open folder are moved to the new path before the catalog call,
        // because the catalog's change event may re-render and reconcile while the call is in
        // flight.
        var outcome = await Catalog.RenameFolderAsync(rename.Folder, rename.Name);
        KeepNaming(rename.Folder, outcome);
        if (outcome.Renamed) return;

        // Not renamed: leave the circuit where the command found it.
        _openFolder = wasOpen;
        _revealedPlace = wasRevealed;
        _expandedFolders.Clear();
        _expandedFolders.UnionWith(wasExpanded);
    }

    private void KeepNaming(string path, DashboardFolderRename outcome)
    {
        if (outcome.Renamed)
        {
            _renamingFolder = null;
            _renameRefusal = null;
        }
        else
        {
            _renamingFolder = path;
            _renameRefusal = outcome.Refusal;
        }
    }

    private async Task RemoveFolderAsync(string path)
    {
        if (EngineeringLocked || !CanOrganizeViews) return;

        // Show what removing this branch affects — the screens in it and its subfolders.
        var moves = Catalog.CountInFolder(path);
        var branches = Catalog.CountFoldersInFolder(path);

        var lead = new List<string> { L["Folders_RemoveQuestion", DashboardFolderPath.Name(path)] };
        // The lead reads as one sentence: e.g. 3 screens and 1 subfolder give the question, the
        // many-screens line, the nested-one line and the keeps-screens line, joined by spaces.
        if (moves > 0) lead.Add(moves == 1 ? L["Folders_RemoveMovesOne"] : L["Folders_RemoveMovesMany", moves]);
        if (branches > 0) lead.Add(branches == 1 ? L["Folders_RemoveNestedOne"] : L["Folders_RemoveNestedMany", branches]);
        if (moves > 0) lead.Add(L["Folders_RemoveKeepsScreens"]);
        var outcome = string.Join(' ', lead);

        var confirmed = await _viewsConfirm!.ConfirmAsync(L["Command_RemoveFolder"], outcome);
        if (!confirmed) return;

        var removed = await Catalog.DeleteFolderAsync(path);
        // Folds under the branch are dropped even if removal failed; only a successful removal
        // moves the stage to the parent.
        _expandedFolders.RemoveWhere(opened => DashboardFolderPath.IsWithin(opened, path));
        if (removed) LandOnParent(DashboardFolderPath.Parent(path));
    }

    /// <summary>
    /// The first free folder name — <c>Folders_NewName</c>, then <c>Folders_NewNameNumbered</c> 2, 3, …
    /// Scans the displayed tree for collisions.
    /// </summary>
    private string? UniqueFolderPath(string? parent)
    {
        // The tree is built from the visible screens and the catalog's declared folders, not the
        // circuit's cut, so folders this circuit cannot see but which exist still count as taken.
        var existing = DashboardSubmenuTree.Create(VisibleDashboards, Catalog.DeclaredFolders).AllFolderPaths;

        // Up to 99 names are tried; n=1 uses the plain name, so the first numbered one is 2.
        for (var n = 1; n <= 99; n++)
        {
            var leaf = n == 1 ? L["Folders_NewName"] : L["Folders_NewNameNumbered", n];
            if (DashboardFolderPath.TryCombine(parent, leaf, out var candidate) && candidate is not null
                && !existing.Any(e => DashboardFolderPath.IsSame(e, candidate)))
            {
                return candidate;
            }
        }

        return null;
    }

    private FramelessStage? _stage;
    /// <summary>
    /// Created on first use, since the injected services are not set yet when field initializers
    /// run.
    /// </summary>
    private FramelessStage Stage => _stage ??= new FramelessStage(Layout, Origin, ShellWindow);

    /// <summary>Also true on a station that opens locked, even with no frameless view switched on.</summary>
    private bool IsFrameless => Stage.IsFrameless || LockedOnDevice;

    private void SetFullScreen(bool active)
    {
        Stage.SetFullScreen(active);
        // Leaving full screen keeps the overlay state as it was.
        if (active) _isNavigationOverlayOpen = false; // The overlay must not linger on the fullscreen stage.
    }

    private void ToggleFullScreen() => SetFullScreen(!Stage.IsFullScreen);

    /// <summary>Esc left fullscreen; the stage has to follow.</summary>
    private void ExitFullScreen() => SetFullScreen(false);

    private void SetExpanded(bool active)
    {
        Stage.SetExpanded(active);
        if (active) _isNavigationOverlayOpen = false;
    }

    private void ToggleExpand() => SetExpanded(!Stage.IsExpanded);

    /// <summary>Back to the ordinary app shell.</summary>
    private void ExitFrameless() => Stage.Exit();

    private void ToggleSubmenuPin() => _isSubmenuPinned = !_isSubmenuPinned;

    /// <summary>Select a dashboard (or none), revealing its folder when the selection moves to a new place.</summary>
    private void SetSelection(DashboardDefinition? dashboard)
    {
        _selected = dashboard;
        // Revealing happens only when the place changes, so a user who folded the branch of the
        // open screen is not forced open again on every refresh of the same selection.
        if (MovesTheOpenPlace(_revealedPlace, dashboard)) RevealFolder(dashboard?.FolderPath);
        // Recorded after the check so the next call compares against this arrival; a null
        // selection clears it, and the next arrival is then always treated as a move.
        _revealedPlace = dashboard is not null ? (dashboard.Id, dashboard.FolderPath) : null;
        // With no selection the status bar defaults to shown.
        Stage.SetStatusBar(_selected?.ShowStatusBarInFullScreen ?? true);
    }

    /// <summary>Whether arriving at this dashboard is a different place than the one last revealed.</summary>
    internal static bool MovesTheOpenPlace((Guid Dashboard, string? Folder)? revealed, DashboardDefinition? arriving)
    {
        // Clearing the selection never counts as moving, so it never opens folders.
        if (arriving is null) return false;
        if (revealed is { } place && place.Dashboard == arriving.Id)
        {
            // Same dashboard but a different folder means it was moved, so its new folder is
            // revealed.
            return !DashboardFolderPath.IsSame(place.Folder, arriving.FolderPath);
        }

        return true;
    }

    private void DashboardDeletedInEditor()
    {
        // A model screen opened by its address has no folder in this circuit's tree, so it lands
        // by reconciling instead.
        var folder = _addressedModelScreen is null ? _selected?.FolderPath : null;
        _isEditMode = false;
        _focusComponentId = null;
        _addressedModelScreen = null;
        if (!LandOnParent(folder))
        {
            ReconcileOpenView();
            RebuildComponents();
        }
    }

    /// <summary>After a deletion, open the place that held the removed item.</summary>
    private bool LandOnParent(string? folder)
    {
        // A folder that no longer shows returns null, and the caller falls back to reconciling.
        var landing = DashboardDeletionLanding.Of(Tree, folder);
        if (landing is null) return false;

        foreach (var path in landing.Open) _expandedFolders.Add(path);

        _focusComponentId = null;
        _addressedModelScreen = null;
        _isEditMode = false;
        _openFolder = landing.Page;
        _topLevelOpen = false;
        ClearMark();
        SetSelection(null);
        RebuildComponents();
        return true;
    }

    /// <summary>Build the live components of the selected dashboard, once per selection; none while editing.</summary>
    private void RebuildComponents()
    {
        if (_selected is { } selected && !_isEditMode)
        {
            // Building is keyed on object identity, not id: a catalog reload hands back new
            // definition objects, so the same screen rebuilds its components, while a repeated
            // SetSelection with the same object keeps the live ones.
            if (ReferenceEquals(selected, _builtFor)) return;
            _builtFor = selected;
            ComponentViewModel.DisposeAll(_components);
            _components = Provider.BuildComponents(selected);
            ApplyCommanding();
            if (PumpLive() is not null) ReportPumpHealth(true);
        }
        else
        {
            _builtFor = null;
            ComponentViewModel.DisposeAll(_components);
            _components = Array.Empty<ComponentViewModel>();
        }
    }

    private void ApplyCommanding()
    {
        // The surface changes what the authorization allows, so unit views and ordinary screens
        // are judged differently.
        var surface = (_selected?.IsMaterialized ?? false) ? DashboardCommandSurface.UnitView : DashboardCommandSurface.Dashboard;
        foreach (var command in _components.OfType<CommandComponentViewModel>())
        {
            command.Runtime = Runtime;
            command.Navigator = this;
            // A stopped station denies every command before the usual evaluation, using its own
            // reason when it has one.
            command.ConfigureAuthorization(target => StationRuntime?.IsStopped ?? false
                ? CommandAuthorizationResult.Deny(StationRuntime.Reason ?? StationLockRefusalText.RuntimeStopped(Vocabulary))
                : DashboardCommandAuthorization.Evaluate(command, target, surface, Gate, ScreenText));
            command.ConfigureActor(() => DashboardCommandAuthorization.ActorOf(Gate));
        }
    }

    public string? NameOf(Guid dashboardId) =>
        VisibleDashboards.FirstOrDefault(dashboard => dashboard.Id == dashboardId)?.Name;

    public bool Open(Guid dashboardId)
    {
        var target = VisibleDashboards.FirstOrDefault(dashboard => dashboard.Id == dashboardId);
        if (target is null) return false;
        // Re-opening the screen already shown keeps the live components and the page state as they
        // are.
        if (!ReferenceEquals(target, _selected))
        {
            SelectDashboard(target);
            StateHasChanged();
        }

        return true;
    }

    [JSInvokable]
    public void OnFullscreenKey()
    {
        // The F11 key only toggles while a screen is shown outside the editor, and never on a
        // locked station.
        if (_isEditMode || _openFolder is not null || _topLevelOpen || LockedOnDevice) return;
        ToggleFullScreen();
        InvokeAsync(StateHasChanged);
    }

    [JSInvokable]
    public void OnEscapeKey()
    {
        // Esc undoes one layer at a time: rename, then overlay, then full screen, then the
        // expanded view.
        if (_renamingFolder is not null)
        {
            CancelRename();
            InvokeAsync(StateHasChanged);
            return;
        }

        if (_isNavigationOverlayOpen)
        {
            CloseNavigationOverlay();
            InvokeAsync(StateHasChanged);
            return;
        }

        if (Stage.IsFullScreen)
        {
            ExitFullScreen();
            InvokeAsync(StateHasChanged);
            return;
        }

        if (Stage.IsExpanded)
        {
            SetExpanded(false);
            InvokeAsync(StateHasChanged);
        }
    }

    [JSInvokable]
    public void OnBrowserFullscreenExited()
    {
        // Only a remote browser is followed; the host window manages its own full screen.
        if (Stage.IsFullScreen && !Origin.IsHost)
        {
            SetFullScreen(false);
            InvokeAsync(StateHasChanged);
        }
    }

    private async Task FocusEditToggleAsync()
    {
        if (_pageToolbar is not null) await _pageToolbar.FocusEditAsync();
    }

    private void OnCatalogChanged()
    {
        InvokeAsync(() =>
        {
            var editing = ScreenInEditor();
            if (editing is not null) SetSelection(editing);
            else ReconcileOpenView();
            if (_isEditMode && !CanEditSelected) _isEditMode = false;
            RebuildComponents();
            StateHasChanged();
        });
    }

    private void OnReadingHealthChanged() => InvokeAsync(StateHasChanged);

    private void StartTicking()
    {
        _tickCts?.Cancel();
        _tickCts = new CancellationTokenSource();
        _ = TickLoopAsync(_tickCts.Token);
    }

    /// <summary>Refresh live values on a timer — slower when serving remote clients, paused while editing.</summary>
    private Task TickLoopAsync(CancellationToken cancellationToken) =>
        _tick.RunAsync(TimeSpan.FromMilliseconds(Options.ServesRemoteClients ? 400 : 150), () => _isEditMode
            ? Task.CompletedTask
            : InvokeAsync(() =>
            {
                // The pump failure is rethrown after the render so the tick loop sees the fault;
                // the health report and render still happen first, so the marker shows even when
                // the loop logs the exception.
                var fault = PumpLive();
                ReportPumpHealth(fault is not null);
                StateHasChanged();
                if (fault is not null) ExceptionDispatchInfo.Throw(fault);
            }), cancellationToken);

    private void ReportPumpHealth(bool failing)
    {
        var current = _builtFor?.Id;
        // A fault already reported is cleared unless it is still failing on the same dashboard;
        // moving to another screen or recovering drops the old mark before a new one is set.
        if (_pumpFaultFor is { } reported && !(failing && reported == current))
        {
            ReadingHealth.ReportLivePump(reported, false);
            _pumpFaultFor = null;
        }

        if (failing && current is { } id)
        {
            ReadingHealth.ReportLivePump(id, true);
            _pumpFaultFor = id;
        }
    }

    /// <summary>Update every component's live value; returns the first failure, if any.</summary>
    private Exception? PumpLive()
    {
        Exception? first = null;
        // One timestamp for the whole pass, so every component in a tick is stamped with the same
        // instant.
        var now = DateTimeOffset.Now;
        foreach (var component in _components)
        {
            try
            {
                component.UpdateLive(AddressSpace, now);
                if (component is CommandComponentViewModel command) command.RefreshAuthorization();
            }
            catch (Exception ex)
            {
                // Only the first failure is kept; every other component still updates, so one
                // broken reading does not freeze the rest of the screen.
                first ??= ex;
            }
        }

        return first;
    }

    public async ValueTask DisposeAsync()
    {
        Catalog.Changed -= OnCatalogChanged;
        Device.ReturnToStartRequested -= OnReturnToStartRequested;
        // Any health mark this page set is cleared before the handler is unhooked, so the screen
        // is not left marked failing after the page closes.
        ReportPumpHealth(false);
        ReadingHealth.Changed -= OnReadingHealthChanged;
        if (_gateHandler is not null) Gate.Changed -= _gateHandler;
        if (_engineeringLockHandler is not null) EngineeringLock.Changed -= _engineeringLockHandler;
        if (_stationMutationHandler is not null) StationMutations.Changed -= _stationMutationHandler;

        // Read before Stage.Exit, which leaves full screen and would make this false.
        var leaveBrowserFullscreen = Stage.IsFullScreen && !Origin.IsHost;
        if (IsFrameless) Stage.Exit();

        _tickCts?.Cancel();
        _tickCts?.Dispose();
        ComponentViewModel.DisposeAll(_components);
        _components = Array.Empty<ComponentViewModel>();

        await Safe("fentatiaMasterDetail.detachSplitter", "its drag listeners stay behind",
            () => JS.InvokeVoidAsync("fentatiaMasterDetail.detachSplitter", _splitter).AsTask());
        if (leaveBrowserFullscreen)
        {
            await Safe("fentatiaDashboardShell.exitFullscreen", "the browser stays in full screen until Esc",
                () => JS.InvokeVoidAsync("fentatiaDashboardShell.exitFullscreen").AsTask());
        }

        // Only a page that attached its keys detaches them, and the reference is disposed only
        // after the browser has let go of it.
        if (_selfRef is not null)
        {
            await Safe("fentatiaDashboardShell.detachKeys", "its keydown listener stays behind",
                () => JS.InvokeVoidAsync("fentatiaDashboardShell.detachKeys").AsTask());
            _selfRef.Dispose();
        }
    }

    /// <summary>Run a browser call; a browser error is logged with its consequence, a gone circuit is ignored.</summary>
    private static async Task Safe(string call, string consequence, Func<Task> action)
    {
        // A gone circuit or a cancelled call only means the page is closing, so those are
        // swallowed; only a browser error is logged.
        try
        {
            await action();
        }
        catch (JSException ex)
        {
            AppLog.For(LogSource.Web, "Web dashboard").Warning(ex, "The browser did not answer '{Call}'; {Consequence}.", call, consequence);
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
