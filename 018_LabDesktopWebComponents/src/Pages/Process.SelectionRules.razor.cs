/*
 * Decides what the process page's detail pane may do and which tree node it shows. Station
 * read-only state, the engineering lock and the user's local permissions are combined by static
 * predicates over node kinds: lock-based blocking is kept apart from role-based read-only so that
 * each gets its own reason text. Selection starts from the focus/screen query or the first visible
 * root. It is then kept current as the workspace is rebuilt, permissions change or the address
 * moves to the run browser. After render, it runs the queued fullscreen order and the tree-row
 * reveal through JS interop.
 */
using Lab.Desktop.Application.Presentation;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Layout;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Components.Users;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Pages;

public partial class Process : ObservingComponent, IAsyncDisposable
{
    [Inject] private IEngineeringLockService EngineeringLock { get; set; } = null!;
    [Inject] private IStationMutationBoundary StationMutations { get; set; } = null!;
    [Inject] private IActionFeed Feed { get; set; } = null!;
    [Inject] private IProcessRunConsole RunConsole { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private CircuitLayoutState Layout { get; set; } = null!;
    [Inject] private CircuitOrigin Origin { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IShellWindow ShellWindow { get; set; } = null!;

    [SupplyParameterFromQuery(Name = "focus")]
    public string? Focus { get; set; }

    [SupplyParameterFromQuery(Name = "screen")]
    public string? Screen { get; set; }

    /// <summary>
    /// Reads the injected lock service on every access, so the value follows the lock as it changes
    /// and nothing is cached here.
    /// </summary>
    public bool EngineeringOperationLocked => EngineeringLock.IsEngineeringLocked;

    public bool StationReadOnly => StationMutations.IsReadOnly;

    public bool EngineeringLocked => EngineeringOperationLocked || StationReadOnly;

    /// <summary>
    /// The station's own block reason takes precedence; the generic engineering-locked text is used
    /// only when the station gives none.
    /// </summary>
    string MutationBlockReason =>
        StationMutations.MutationBlockReason ?? StationLockRefusalText.EngineeringLocked(Vocabulary);

    /// <summary>
    /// Tries each refusal translator in turn and takes the first non-null text, so station-lock
    /// refusals win over procedure and configuration-name refusals.
    /// </summary>
    string RefusalText(Exception exception) =>
        StationLockRefusalText.Of(exception, Vocabulary)
        ?? ProcedureRefusalText.Of(exception, LayerText, Vocabulary)
        ?? ConfigurationNameRefusalText.Of(exception, Vocabulary);

    /// <summary>
    /// Passes full permissions, so this is true only for station or engineering locks, never for a
    /// missing role.
    /// </summary>
    bool DetailLocked => LocksDetail(_selected?.Kind, StationReadOnly, EngineeringOperationLocked, true, true);

    /// <summary>
    /// Role-only read-only: for a Recipe with the recipe-edit permission missing and no locks, the
    /// first LocksDetail is false and the second is true, so this is true.
    /// </summary>
    bool DetailReadOnly =>
        ReadsOnlyByRole(_selected?.Kind, StationReadOnly, EngineeringOperationLocked, CanManageModels, CanEditRecipes);

    /// <summary>
    /// Navigation-only kinds show no editors, so a role read-only state there leaves no controls to
    /// hold.
    /// </summary>
    bool DetailReadOnlyHoldsControls => DetailReadOnly && !IsNavigationOnly(_selected?.Kind);

    string? DetailReadOnlyReason =>
        DetailReadOnly ? RoleReadOnlyReason(_selected?.Kind, L) : null;

    internal static bool IsNavigationOnly(ProcessNodeKind? kind) =>
        kind is ProcessNodeKind.Model or ProcessNodeKind.Structure or ProcessNodeKind.Library
            or ProcessNodeKind.Setup or ProcessNodeKind.Observation or ProcessNodeKind.Procedures
            or ProcessNodeKind.MetadataFields or ProcessNodeKind.Views or ProcessNodeKind.Screens
            or ProcessNodeKind.Steps or ProcessNodeKind.Counters or ProcessNodeKind.Recipes
            or ProcessNodeKind.Actions or ProcessNodeKind.Reports or ProcessNodeKind.ReportTemplates
            or ProcessNodeKind.LabelTemplates or ProcessNodeKind.Settings;

    /// <summary>
    /// True only when the node would be editable with full permissions but is blocked by the actual
    /// ones, which separates role denials from lock denials.
    /// </summary>
    internal static bool ReadsOnlyByRole(ProcessNodeKind? selected, bool stationReadOnly,
        bool engineeringOperationLocked, bool canManage, bool canEditRecipes) =>
        !LocksDetail(selected, stationReadOnly, engineeringOperationLocked, true, true)
        && LocksDetail(selected, false, false, canManage, canEditRecipes);

    /// <summary>
    /// Setup kinds report the recipe-edit denial; every other kind, including null, reports the
    /// manage denial.
    /// </summary>
    internal static string RoleReadOnlyReason(ProcessNodeKind? kind, IStringLocalizer text) =>
        (string)text[IsSetupKind(kind) ? EditRecipesDeniedKey : ManageDeniedKey];

    /// <summary>
    /// The checks run in order: Histories is never locked, then locks are applied, then lock-free
    /// surfaces are cleared, and only then permissions. Unit surfaces stay open under the
    /// engineering lock but not when the station is read-only.
    /// </summary>
    internal static bool LocksDetail(ProcessNodeKind? selected, bool stationReadOnly, bool engineeringOperationLocked,
        bool canManage = true, bool canEditRecipes = true)
    {
        if (selected is ProcessNodeKind.Histories)
            return false;
        if (stationReadOnly || (engineeringOperationLocked && !IsUnitSurface(selected)))
            return true;
        if (selected is null || IsUnitSurface(selected) || selected is ProcessNodeKind.Observation)
            return false;
        return IsSetupKind(selected) ? !canEditRecipes : !canManage;
    }

    /// <summary>
    /// Setup kinds are gated by the recipe-edit permission rather than the manage permission, both
    /// here and in CanMutateKind.
    /// </summary>
    internal static bool IsSetupKind(ProcessNodeKind? kind) => kind is
        ProcessNodeKind.Setup or ProcessNodeKind.Procedures or ProcessNodeKind.Procedure or ProcessNodeKind.MetadataFields
        or ProcessNodeKind.MetadataField or ProcessNodeKind.Steps or ProcessNodeKind.Step
        or ProcessNodeKind.Counters or ProcessNodeKind.Counter or ProcessNodeKind.Recipes
        or ProcessNodeKind.Recipe or ProcessNodeKind.Actions or ProcessNodeKind.ActionGroup or ProcessNodeKind.Action
        or ProcessNodeKind.Occurrence;

    bool CanMutateKind(ProcessNodeKind kind) => CanMutateKind(kind, CanManageModels, CanEditRecipes);

    /// <summary>
    /// Histories, unit surfaces and Observation never need a permission to mutate; this ignores
    /// locks, which callers must check separately.
    /// </summary>
    internal static bool CanMutateKind(ProcessNodeKind kind, bool canManage, bool canEditRecipes)
    {
        if (kind == ProcessNodeKind.Histories || IsUnitSurface(kind) || kind == ProcessNodeKind.Observation)
            return true;
        return IsSetupKind(kind) ? canEditRecipes : canManage;
    }

    internal static bool IsUnitSurface(ProcessNodeKind? kind) =>
        kind is ProcessNodeKind.Unit or ProcessNodeKind.UnitRun or ProcessNodeKind.UnitMonitor
            or ProcessNodeKind.UnitView or ProcessNodeKind.UnitGroup;

    /// <summary>
    /// Only these two kinds keep the frameless stage when they become selected; see SetSelected.
    /// </summary>
    internal static bool IsUnitOperatingSurface(ProcessNodeKind? kind) =>
        kind is ProcessNodeKind.UnitRun or ProcessNodeKind.UnitMonitor;

    /// <summary>
    /// Without the manage permission, the permission refusal replaces the lock reason.
    /// </summary>
    string LabelTemplateMutationBlockReason =>
        CanManageModels ? MutationBlockReason : (string)L["Refusal_ManageLabelTemplates"];

    string NewMenuTooltip =>
        EngineeringLocked ? MutationBlockReason : (string)L["Menu_New"];

    internal string? EngineeringSituationReason =>
        EngineeringLocked ? MutationBlockReason : null;

    /// <summary>
    /// With the permission, the result is null unless a lock applies. Without it, the permission
    /// text is returned even when unlocked.
    /// </summary>
    string? ManageBlockReason =>
        CanManageModels ? EngineeringSituationReason : (string)L[ManageDeniedKey];

    string? EditRecipesBlockReason =>
        CanEditRecipes ? EngineeringSituationReason : (string)L[EditRecipesDeniedKey];

    internal bool CanManageModels => Gate.Can(LocalPermission.ProcessManage);

    internal bool CanEditRecipes => Gate.Can(LocalPermission.ProcessEditRecipes);

    bool CanAuthorDashboards => Gate.Can(LocalPermission.DashboardEdit);

    bool CanRunUnits => Gate.Can(LocalPermission.ProcessRun);

    bool CanBrowseHistories => Gate.Can(LocalPermission.HistoriesView);

    public bool CanRenameProcess => CanManageModels && !EngineeringLocked;

    public Task<bool> ConfirmMetadataCounterScopeChangeAsync(MetadataField field, MetadataCounterScope targetScope, bool hasEmittedValues) =>
        _confirm.ConfirmAsync(
            (string)L["Confirm_CounterScopeTitle"],
            (string)L[hasEmittedValues ? "Confirm_CounterScopeEmitted" : "Confirm_CounterScope",
                field.Name, MetadataCounterScopeLabel(targetScope, L)]);

    static string MetadataCounterScopeLabel(MetadataCounterScope scope, IStringLocalizer text) => scope switch
    {
        MetadataCounterScope.Model => (string)text["CounterScope_Model"],
        MetadataCounterScope.Unit => (string)text["CounterScope_Unit"],
        MetadataCounterScope.Procedure => (string)text["CounterScope_Procedure"],
        MetadataCounterScope.ProcedureUnit => (string)text["CounterScope_ProcedureUnit"],
        _ => scope.ToString(),
    };

    /// <summary>
    /// Rebuilt on each access from the current roots and permissions, so a permission change shows
    /// up on the next read.
    /// </summary>
    IReadOnlyList<ProcessNode> VisibleRoots =>
        ProcessWorkspaceState.ProjectFor(Workspace.Roots, CanManageModels, CanEditRecipes, CanBrowseHistories,
            Gate.Can(LocalPermission.SettingsChange));

    /// <summary>
    /// Created once, but it reads VisibleRoots through a delegate, so expansion always walks the
    /// current projected tree.
    /// </summary>
    ITreeExpansion Expansion => _expansion ??= new TreeExpansion<ProcessNode>(
        () => VisibleRoots,
        node => node.Children,
        node => node.Children.Count > 0,
        (node, expanded) => node.IsExpanded = expanded,
        StateHasChanged);

    /// <summary>
    /// Turns a Unicode code point into its string, including code points beyond the basic plane
    /// that need a surrogate pair.
    /// </summary>
    static string G(int codePoint) => char.ConvertFromUtf32(codePoint);

    FramelessStage Stage => _stage ??= new FramelessStage(Layout, Origin, ShellWindow);

    /// <summary>
    /// DropUnreachableSelection and EndModelScreenEditWhenLocked are attached to Gate.Changed and
    /// the lock events before the Observe calls attach theirs. Multicast delegates run in that
    /// order, so the selection and edit state are settled before the observing handlers run.
    /// </summary>
    protected override void OnInitialized()
    {
        Workspace.Changed += ReResolveSelection;
        Observe(Workspace);
        Observe(Bindings);
        Gate.Changed += DropUnreachableSelection;
        Observe(h => Gate.Changed += h, h => Gate.Changed -= h);
        Observe(h => Templates.TemplatesChanged += h, h => Templates.TemplatesChanged -= h);
        Observe(h => Labels.TemplatesChanged += h, h => Labels.TemplatesChanged -= h);
        EngineeringLock.Changed += EndModelScreenEditWhenLocked;
        StationMutations.Changed += EndModelScreenEditWhenLocked;
        Observe(h => EngineeringLock.Changed += h, h => EngineeringLock.Changed -= h);
        Observe(h => StationMutations.Changed += h, h => StationMutations.Changed -= h);
        Nav.LocationChanged += OnLocationChanged;
        // The returned template tasks are discarded; the page does not wait for them before
        // choosing a selection.
        _ = Templates.GetTemplatesAsync(default);
        _ = Labels.GetTemplatesAsync(default);
        // A selection already present is kept. Otherwise the query focus wins, then Histories when
        // entered on the run browser, then the first visible root.
        _selected ??= FocusedSelection() ?? InitialSelection(VisibleRoots, EnteredOnTheRunBrowser);
        // When no root is visible yet, the flag lets ReResolveSelection make the first choice once
        // the workspace changes.
        _awaitingFirstSelection = _selected is null;
        _ = TrackSelectionAsync();
    }

    string CurrentPath => "/" + Nav.ToBaseRelativePath(Nav.Uri);

    bool EnteredOnTheRunBrowser => IsRunBrowserAddress(CurrentPath);

    internal static bool IsRunBrowserAddress(string path) =>
        string.Equals(AppShell.NormalizePath(path), RunBrowserRoute, StringComparison.OrdinalIgnoreCase);

    internal static ProcessNode? NavigatedSelection(IReadOnlyList<ProcessNode> roots, string path) =>
        IsRunBrowserAddress(path) ? roots.FirstOrDefault(root => root.Kind == ProcessNodeKind.Histories) : null;

    /// <summary>
    /// Navigation events can arrive outside the renderer's context, so the work is marshalled
    /// through InvokeAsync. Addresses other than the run browser leave the selection alone.
    /// </summary>
    void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        _ = InvokeAsync(async () =>
        {
            var navigated = NavigatedSelection(VisibleRoots, CurrentPath);
            if (navigated is null)
                return;
            await SelectAsync(navigated);
            StateHasChanged();
        });
    }

    /// <summary>
    /// With the run browser requested but no Histories root, this falls back to the first root. An
    /// empty list gives null.
    /// </summary>
    internal static ProcessNode? InitialSelection(IReadOnlyList<ProcessNode> roots, bool runBrowserRequested) =>
        (runBrowserRequested ? roots.FirstOrDefault(root => root.Kind == ProcessNodeKind.Histories) : null)
        ?? roots.FirstOrDefault();

    /// <summary>
    /// Yields a node only while the first selection is still awaited and nothing is selected, so it
    /// fires at most once.
    /// </summary>
    internal static ProcessNode? PendingInitialSelection(IReadOnlyList<ProcessNode> roots, bool runBrowserRequested,
        ProcessNode? selected, bool awaitingFirstSelection) =>
        !awaitingFirstSelection || selected is not null ? null : InitialSelection(roots, runBrowserRequested);

    /// <summary>
    /// Ignores the run-browser address, so a lost selection always falls back to the first visible
    /// root.
    /// </summary>
    ProcessNode? DefaultSelection() => InitialSelection(VisibleRoots, false);

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            Bindings.OnActivated();
            _activated = true;
            _selfRef = DotNetObjectReference.Create(this);
            // The object reference is created once on first render and handed to JS for key
            // callbacks. Each Safe call pairs the JS function name with a sentence describing the
            // degraded behaviour.
            await Safe("fentatiaDashboardShell.attachKeys", "F11 and Esc do nothing on this page",
                () => JS.InvokeVoidAsync("fentatiaDashboardShell.attachKeys", _selfRef).AsTask());
        }

        // A pending order exists only when the stage queued one: true enters browser fullscreen
        // and false exits it. Nothing is sent when no order is queued.
        if (_stage?.TakePendingBrowserOrder() is bool enter)
        {
            var call = enter ? "fentatiaDashboardShell.enterFullscreen" : "fentatiaDashboardShell.exitFullscreen";
            await Safe(call,
                enter ? "full screen stays inside the browser window" : "the browser stays in full screen until Esc",
                () => JS.InvokeVoidAsync(call).AsTask());
        }

        // The reveal is raised by FocusedSelection and served here because the selected row exists
        // in the DOM only after rendering.
        if (_treeReveal.Pending)
        {
            await Safe("fentatiaMasterDetail.revealSelectedTreeRow",
                "the tree stays where it was drawn, with the selected row out of sight",
                () => _treeReveal.ServeAsync(JS));
        }
    }

    /// <summary>
    /// Reselecting the same instance is a no-op, so edits and marks survive a repeated click. A
    /// real change drops any pending reveal, ends screen editing and clears the mark before
    /// switching.
    /// </summary>
    async Task SelectAsync(ProcessNode node)
    {
        if (ReferenceEquals(_selected, node))
            return;
        _awaitingFirstSelection = false;
        _treeReveal.Clear();
        EndModelScreenEdit();
        ClearMark();
        SetSelected(node);
        await TrackSelectionAsync();
    }

    /// <summary>
    /// Uses the nullable _stage so that no stage is created just to check it. Selecting any kind
    /// other than UnitRun or UnitMonitor, or null, leaves frameless mode.
    /// </summary>
    void SetSelected(ProcessNode? node)
    {
        if (_stage?.IsFrameless == true && !IsUnitOperatingSurface(node?.Kind))
            Stage.Exit();
        _selected = node;
    }

    void ToggleExpand() => Stage.ToggleExpand();

    void ToggleFullScreen() => Stage.ToggleFullScreen();

    /// <summary>
    /// Runs on permission changes. Matching is by SameNode rather than by reference, and a
    /// selection that is no longer visible falls back to DefaultSelection.
    /// </summary>
    void DropUnreachableSelection(object? sender, EventArgs e)
    {
        var stale = _selected;
        if (stale is not null && FindNode(VisibleRoots, node => SameNode(node, stale)) is null)
        {
            SetSelected(DefaultSelection());
            _ = TrackSelectionAsync();
        }
    }

    /// <summary>
    /// A workspace rebuild can produce new node instances, so the renaming folder and the selection
    /// are looked up again and the fresh instances are swapped in. This bypasses SelectAsync, so
    /// edits and marks are kept. A selection not found in the roots is left as it is.
    /// </summary>
    void ReResolveSelection()
    {
        if (_renamingFolder?.FolderPath is { } folderPath)
            _renamingFolder = Workspace.FindFolderNode(_renamingCategory, folderPath);

        if (_selected is { } selected)
        {
            var current = FindNode(Workspace.Roots, selected);
            if (current is not null && !ReferenceEquals(current, selected))
            {
                SetSelected(current);
                _ = TrackSelectionAsync();
            }
            return;
        }

        // With nothing selected, the first-selection path picks the focused node when the query
        // names one, else the pending initial node.
        var pending = PendingInitialSelection(VisibleRoots, EnteredOnTheRunBrowser, _selected, _awaitingFirstSelection);
        if (pending is not null)
        {
            _awaitingFirstSelection = false;
            SetSelected(FocusedSelection() ?? pending);
            _ = TrackSelectionAsync();
        }
    }

    /// <summary>
    /// Has side effects: it records the unit id carried by the focus and raises the tree reveal so
    /// the focused row is scrolled into view.
    /// </summary>
    ProcessNode? FocusedSelection()
    {
        if (FocusedScreen(VisibleRoots, Focus, Screen) is not { } focused)
            return null;
        if (focused.Item2 is Guid unitId)
            _pickedUnitId = unitId;
        _treeReveal.Raise();
        return focused.Item1;
    }

    /// <summary>
    /// Matches the query value exactly and case-sensitively; null or any other value gives null.
    /// </summary>
    internal static ProcessNodeKind? AddressedScreen(string? screen) => screen switch
    {
        "channels" => ProcessNodeKind.Channels,
        "automation" => ProcessNodeKind.Automation,
        "action" => ProcessNodeKind.Action,
        "procedure" => ProcessNodeKind.Procedure,
        "occurrence" => ProcessNodeKind.Occurrence,
        "view" => ProcessNodeKind.View,
        "screen" => ProcessNodeKind.Screen,
        _ => null,
    };
}
