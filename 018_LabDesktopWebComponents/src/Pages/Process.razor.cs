/*
 * Backs the process workspace page, served at both /process and /histories, and moves the user to
 * elements after they are created, moved, renamed or removed. Each add handler calls a Workspace
 * mutation and, when it returns an element, walks Workspace.Roots to that element, expands the
 * folders on the path, selects the target and raises the tree reveal. For a rename or removal,
 * ParentsOf records the node's ancestor chain as identity tokens while the node is still in the
 * tree, and LandOnParentAsync later resolves those tokens to the nearest ancestor that survived.
 * Two marks are kept: _markedNode highlights one tree node, and _createdRowId names one row in a
 * page's list until TakeCreatedRow hands it out.
 */
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Web.Components.Layout;
using Lab.Desktop.Web.Components.Process;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using LayerProcessStrings = Lab.Desktop.Application.Resources.ProcessStrings;
using LayerSharedStrings = Lab.Desktop.Application.Resources.SharedStrings;
using ProcessRunToken = (Lab.Desktop.Application.Presentation.Process.ProcessNodeKind Kind, System.Guid? SubjectId, string FormName);
using TreeContextMenu = Lab.Desktop.Web.Components.Shared.Navigation.ContextMenu;

namespace Lab.Desktop.Web.Components.Pages;

[Authorize(Policy = "ProcessWorkspace")]
[Layout(typeof(AppShell))]
[Route("/process")]
[Route("/histories")]
public partial class Process : ObservingComponent, IAsyncDisposable
{
    [Inject] private ProcessWorkspaceState Workspace { get; set; } = null!;
    [Inject] private ProcessUnitBindingState Bindings { get; set; } = null!;
    [Inject] private IStringLocalizer<ProcessStrings> L { get; set; } = null!;
    [Inject] private IStringLocalizer<SharedStrings> SharedText { get; set; } = null!;
    [Inject] private IStringLocalizer<LayerProcessStrings> LayerText { get; set; } = null!;
    [Inject] private IStringLocalizer<LayerSharedStrings> Vocabulary { get; set; } = null!;
    [Inject] private Lab.Desktop.Web.Components.Users.WebCommandGate Gate { get; set; } = null!;
    [Inject] private IReportTemplateService Templates { get; set; } = null!;
    [Inject] private IProcessLabelService Labels { get; set; } = null!;
    [Inject] private IConfigurationRenameService ConfigurationRenames { get; set; } = null!;

    /// <summary>
    /// Identity of the tree node to highlight, compared field by field in IsMarkedNode; set by
    /// LandOnAsync and cleared by ClearMark.
    /// </summary>
    private ProcessRunToken? _markedNode;

    /// <summary>
    /// Id of a row just added to a page's list, such as an action, command, channel or metadata
    /// field; TakeCreatedRow hands it out once.
    /// </summary>
    private Guid? _createdRowId;

    /// <summary>
    /// Matches the second route the page answers on.
    /// </summary>
    internal const string RunBrowserRoute = "/histories";

    private ConfirmDialog _confirm = null!;
    private TreeContextMenu _treeMenu = null!;
    private ReportSampleCommand _reportSample = null!;
    private UnitsBatchCommands _unitsBatch = null!;

    private ProcessNode? _selected;

    internal const string ManageDeniedKey = "Refusal_Manage";
    internal const string EditRecipesDeniedKey = "Refusal_EditRecipes";

    private ITreeExpansion _expansion = null!;
    private FramelessStage _stage = null!;
    private DotNetObjectReference<Process>? _selfRef;
    private bool _awaitingFirstSelection = true;
    private bool _activated;

    private ProcessNode? _renamingFolder;
    private ProcessNodeKind _renamingCategory;
    private DashboardDefinition? _editingScreen;
    private Guid? _pickedUnitId;

    /// <summary>
    /// Null nodes never match; otherwise all three parts of the tuple must be equal, so the same
    /// kind and subject with a different FormName is not the marked node.
    /// </summary>
    internal bool IsMarkedNode(ProcessNode node) =>
        node is not null && _markedNode is { } marked &&
        node.Identity == (marked.Kind, marked.SubjectId, marked.FormName);

    /// <summary>
    /// Hands out the created row id at most once: it is cleared only when the caller's list reports
    /// the row as present. If listed returns false, the call yields null and the id is kept for a
    /// later call, for example after the list has reloaded.
    /// </summary>
    internal Guid? TakeCreatedRow(Func<Guid, bool> listed)
    {
        ArgumentNullException.ThrowIfNull(listed);
        if (_createdRowId is not { } id || !listed(id)) return null;
        _createdRowId = null;
        return id;
    }

    /// <summary>
    /// Descends the loaded tree to the element that was just created,
    /// naming every folder opened on the way down.
    /// </summary>
    internal static CreationLanding<ProcessNode>? LandingOf(
        IEnumerable<ProcessNode> roots,
        Func<ProcessNode, bool> isCreated) =>
        CreationLandings.Of(roots, node => node.Children, isCreated);

    /// <summary>
    /// The identity is read once here, so the predicate matches by value any node with that
    /// identity, including a new instance built after a reload.
    /// </summary>
    internal static Func<ProcessNode, bool> CreatedAs(ProcessNode created)
    {
        ArgumentNullException.ThrowIfNull(created);
        var identity = created.Identity;
        return node => node.Identity == identity;
    }

    /// <summary>
    /// Only Kind and the subject id (Item2) are compared and FormName is ignored, so any node of
    /// that kind for that subject matches.
    /// </summary>
    internal static Func<ProcessNode, bool> CreatedAs(ProcessNodeKind kind, Guid entity) =>
        node => node.Kind == kind && node.Identity.Item2 == entity;

    private Task LandOnAsync(ProcessNode created) => LandOnAsync(CreatedAs(created));

    private Task LandOnAsync(ProcessNodeKind kind, Guid entity) =>
        LandOnAsync(CreatedAs(kind, entity));

    /// <summary>
    /// Opens the chain down to the element that was just created or
    /// moved, selects it — landing on a form that is not loaded yet —
    /// and draws its eye to the marked row.
    /// </summary>
    private async Task LandOnAsync(Func<ProcessNode, bool> isCreated)
    {
        // The walk happens inside the tree gate scope, and the scope ends before any await below,
        // so it is never held across a suspension.
        CreationLanding<ProcessNode>? landing;
        using (Workspace.TreeGate.EnterScope())
        {
            landing = LandingOf(Workspace.Roots, isCreated);
        }
        if (landing is null) return;

        // Expanding the folders is done after leaving the scope, on the nodes the walk returned.
        foreach (var folder in landing.Open) folder.IsExpanded = true;

        // Prefers the matching node from the visible roots and falls back to the node the walk
        // returned when none is found; the selection is skipped if that node is already selected,
        // so an unchanged selection is not reloaded.
        var row = FindNode(VisibleRoots, landing.Page) ?? landing.Page;
        if (_selected is null || !SameNode(_selected, row))
        {
            await SelectAsync(row);
        }
        _treeReveal.Raise();
        // The mark is set only after the selection has completed, and it uses landing.Marked
        // rather than the Page that was selected.
        _markedNode = landing.Marked.Identity;
    }

    /// <summary>
    /// Opens down to the element just created and names that element's
    /// row where it lives, so a rename or an add can land on it.
    /// </summary>
    /// <remarks>
    /// Nothing is opened when the element is no longer in the loaded tree
    /// or cannot be resolved. The ancestors were only expanded to lead
    /// there, so they stay open too.
    /// </remarks>
    internal static CreationLanding<ProcessNode>? OpenTo(
        IEnumerable<ProcessNode> roots,
        Func<ProcessNode, bool> isRow)
    {
        var landing = LandingOf(roots, isRow);
        if (landing is null) return null;

        foreach (var folder in landing.Open) folder.IsExpanded = true;
        return landing;
    }

    /// <summary>
    /// Keeps the user's place when a model moves. If the current selection belongs to that model,
    /// the chain down to that selection is opened. Otherwise, or when that node can no longer be
    /// found, the chain down to the model node itself is opened.
    /// </summary>
    private void OpenMovedModel(ProcessModel model)
    {
        using (Workspace.TreeGate.EnterScope())
        {
            var open = _selected is { OwningModel.Id: var owner } && owner == model.Id
                ? _selected
                : null;
            if (open is null || OpenTo(Workspace.Roots, row => SameNode(row, open)) is null)
            {
                OpenTo(Workspace.Roots, CreatedAs(ProcessNodeKind.Model, model.Id));
            }
        }

        // The reveal is raised only when the selection sits inside the moved model, so a move
        // elsewhere does not scroll the tree away from what the user is viewing.
        if (_selected?.OwningModel?.Id == model.Id)
        {
            _treeReveal.Raise();
        }
    }

    private void OpenMovedRow(ProcessNodeKind kind, Guid entity)
    {
        using (Workspace.TreeGate.EnterScope())
        {
            OpenTo(Workspace.Roots, CreatedAs(kind, entity));
        }
        // The reveal is raised only when the selected node has the same kind and subject id as the
        // moved row.
        if (_selected is { Kind: var selected } && selected == kind &&
            _selected.Identity.Item2 == entity)
        {
            _treeReveal.Raise();
        }
    }

    /// <summary>
    /// Clears the picked unit before naming the new row and requests a re-render so the list can
    /// pick up the id.
    /// </summary>
    private void MarkCreatedRow(Guid id)
    {
        _pickedUnitId = null;
        _createdRowId = id;
        StateHasChanged();
    }

    internal Guid? CreatedRow => _createdRowId;

    /// <summary>
    /// Leaves a page behind one of its rows and lands on that row:
    /// selecting the page loads its form, opening its folders puts the
    /// page's row list on screen, and raising the reveal names the row.
    /// </summary>
    private async Task GoToRowPageAsync(Func<ProcessNode, bool> isPage)
    {
        CreationLanding<ProcessNode>? landing;
        using (Workspace.TreeGate.EnterScope())
        {
            landing = LandingOf(Workspace.Roots, isPage);
        }
        if (landing is null) return;

        foreach (var folder in landing.Open) folder.IsExpanded = true;

        // Unlike LandOnAsync, this selects landing.Marked, the page the predicate matched, and
        // leaves _markedNode untouched; callers then set _createdRowId to name the row on that
        // page.
        var page = FindNode(VisibleRoots, landing.Marked) ?? landing.Marked;
        if (_selected is null || !SameNode(_selected, page))
        {
            await SelectAsync(page);
        }
        _treeReveal.Raise();
    }

    /// <summary>Picks the node of a kind that owns a given model.</summary>
    internal static Func<ProcessNode, bool> PageOfModel(
        ProcessNodeKind kind,
        ProcessModel model) =>
        node => node.Kind == kind && node.OwningModel?.Id == model.Id;

    /// <summary>Picks the action node that carries a given action.</summary>
    internal static Func<ProcessNode, bool> PageOfAction(ProcessAction action) =>
        node => node.Kind is ProcessNodeKind.Action &&
                node.Action?.Id == action.Id;

    /// <summary>
    /// Returns the identities of the folders above the matched node, excluding the node itself. It
    /// returns an empty list when nothing matches, so it must be called while the node is still in
    /// the tree.
    /// </summary>
    internal static IReadOnlyList<ProcessRunToken> ParentsOf(
        IEnumerable<ProcessNode> roots,
        Func<ProcessNode, bool> isDeleted)
    {
        var landing = LandingOf(roots, isDeleted);
        if (landing is null) return [];

        return [.. landing.Open.Select(row => row.Identity)];
    }

    /// <summary>
    /// Like ParentsOf, but the matched node's own identity is appended as the last token.
    /// </summary>
    internal static IReadOnlyList<ProcessRunToken> ChainTo(
        IEnumerable<ProcessNode> roots,
        Func<ProcessNode, bool> isNode)
    {
        var landing = LandingOf(roots, isNode);
        if (landing is null) return [];

        return [.. landing.Open.Select(row => row.Identity), landing.Marked.Identity];
    }

    /// <summary>
    /// Follows the tokens level by level and stops at the first one with no match. For tokens [A,
    /// B, C] where B is gone, the chain is [A] and the landing is A, the nearest surviving
    /// ancestor.
    /// </summary>
    internal static DeletionLanding<ProcessNode>? ParentLandingOf(
        IEnumerable<ProcessNode> roots,
        IReadOnlyList<ProcessRunToken> parents)
    {
        ArgumentNullException.ThrowIfNull(roots);
        ArgumentNullException.ThrowIfNull(parents);

        var chain = new List<ProcessNode>();
        IEnumerable<ProcessNode> level = roots;
        foreach (var identity in parents)
        {
            var node = level.FirstOrDefault(candidate => candidate.Identity == identity);
            // Children below a missing level cannot be reached, so the walk ends here rather than
            // skipping ahead.
            if (node is null) break;
            chain.Add(node);
            level = node.Children;
        }
        // An empty token list, or a first token with no match among the roots, yields null.
        return chain.Count > 0
            ? new DeletionLanding<ProcessNode>(chain[^1], chain)
            : null;
    }

    /// <summary>
    /// Records a deleted node's ancestors, trying reference equality first and identity second.
    /// </summary>
    private IReadOnlyList<ProcessRunToken> ParentsOf(ProcessNode deleted)
    {
        using (Workspace.TreeGate.EnterScope())
        {
            // A row resolves by reference; a page that has been loaded
            // since has its own, and resolves by identity.
            var parents = ParentsOf(Workspace.Roots, row => row == deleted);
            return parents.Count > 0
                ? parents
                : ParentsOf(Workspace.Roots, CreatedAs(deleted));
        }
    }

    /// <summary>
    /// Same recording for an element known only by kind and subject id; FormName is ignored, as in
    /// CreatedAs.
    /// </summary>
    private IReadOnlyList<ProcessRunToken> ParentsOf(
        ProcessNodeKind kind,
        Guid entity)
    {
        using (Workspace.TreeGate.EnterScope())
        {
            return ParentsOf(Workspace.Roots, CreatedAs(kind, entity));
        }
    }

    /// <summary>
    /// Opens the live parent chain of a renamed or removed node and lands
    /// on its nearest survivor.
    /// </summary>
    private async Task LandOnParentAsync(IReadOnlyList<ProcessRunToken> parents)
    {
        DeletionLanding<ProcessNode>? landing;
        using (Workspace.TreeGate.EnterScope())
        {
            landing = ParentLandingOf(Workspace.Roots, parents);
        }
        if (landing is null)
        {
            // The node sat loose at the root level; nothing opened, so the
            // selection is only touched when it is empty or pointed at what
            // is gone.
            if (_selected is null ||
                FindNode(VisibleRoots, _selected) is null)
            {
                SetSelected(DefaultSelection());
                await TrackSelectionAsync();
                _treeReveal.Raise();
            }
            return;
        }

        foreach (var row in landing.Open) row.IsExpanded = true;

        // Select the live row the walk reached — a placeholder is not in the
        // sidebar, so no list row would mark it.
        var destination = FindNode(VisibleRoots, landing.Page) ?? landing.Page;
        // As in LandOnAsync, selection is skipped when the destination is already selected, but
        // the reveal is still raised.
        if (_selected is null || !SameNode(_selected, destination))
        {
            await SelectAsync(destination);
        }
        _treeReveal.Raise();
    }

    /// <summary>
    /// Drops both marks at once, so neither the highlighted tree node nor the pending list row
    /// survives.
    /// </summary>
    private void ClearMark()
    {
        _markedNode = null;
        _createdRowId = null;
    }

    /// <summary>
    /// Each add handler below follows the same pattern: a null result from the workspace means
    /// nothing was created and nothing moves; otherwise the handler lands on the new element by
    /// kind and id.
    /// </summary>
    private async Task AddProcedureAsync(ProcessModel model)
    {
        var created = await Workspace.AddProcedureAsync(model, StationMutations);
        if (created is not null)
        {
            await LandOnAsync(ProcessNodeKind.Procedure, created.Id);
        }
    }

    private async Task AddDatalogAsync(ProcessModel model)
    {
        var created = await Workspace.AddDatalogAsync(model, StationMutations);
        if (created is not null)
        {
            await LandOnAsync(ProcessNodeKind.Datalog, created.Id);
        }
    }

    private async Task AddViewAsync(ProcessModel model)
    {
        var created = await Workspace.AddViewAsync(model, StationMutations);
        if (created is not null)
        {
            await LandOnAsync(ProcessNodeKind.View, created.Id);
        }
    }

    private async Task AddRecipeAsync(ProcessModel model)
    {
        var created = await Workspace.AddRecipeAsync(model, StationMutations);
        if (created is not null)
        {
            await LandOnAsync(ProcessNodeKind.Recipe, created.Id);
        }
    }

    private async Task AddEvaluationAsync(ProcessModel model)
    {
        var created = await Workspace.AddEvaluationAsync(model, StationMutations);
        if (created is not null)
        {
            await LandOnAsync(ProcessNodeKind.Evaluation, created.Id);
        }
    }

    private async Task AddOccurrenceAsync(ProcessModel model)
    {
        var created = await Workspace.AddOccurrenceAsync(model, StationMutations);
        if (created is not null)
        {
            await LandOnAsync(ProcessNodeKind.Occurrence, created.Id);
        }
    }

    private async Task AddAliasSetAsync(ProcessModel model)
    {
        var created = await Workspace.AddAliasSetAsync(model, StationMutations);
        if (created is not null)
        {
            await LandOnAsync(ProcessNodeKind.AliasSet, created.Id);
        }
    }

    private async Task AddActionAsync(ProcessModel model)
    {
        var created = await Workspace.AddActionAsync(model, StationMutations);
        if (created is not null)
        {
            // An action is both a tree node and a list row, so after landing on its node its id is
            // also kept as the created row, without clearing _pickedUnitId as MarkCreatedRow does.
            await LandOnAsync(ProcessNodeKind.Action, created.Id);
            _createdRowId = created.Id;
            StateHasChanged();
        }
    }

    private async Task AddCommandAsync(ProcessModel model, ProcessAction action)
    {
        var command = await Workspace.AddCommandAsync(model, action, StationMutations);
        if (command is not null)
        {
            // A command has no tree node of its own, so the handler goes to the page of the action
            // that owns it and names the command as the created row there.
            await GoToRowPageAsync(PageOfAction(action));
            _createdRowId = command.Id;
            StateHasChanged();
        }
    }

    internal async Task AddChannelAsync(ProcessModel model)
    {
        var created = await Workspace.AddChannelAsync(model, StationMutations);
        if (created is not null)
        {
            await GoToRowPageAsync(PageOfModel(ProcessNodeKind.Channel, model));
            // Channels and metadata fields are rows on their model's Channel or Metadata page, so
            // the handler lands on that page and then marks the row through MarkCreatedRow.
            MarkCreatedRow(created.Id);
        }
    }

    internal async Task AddMetadataFieldAsync(ProcessModel model)
    {
        var created = await Workspace.AddMetadataFieldAsync(model, StationMutations);
        if (created is not null)
        {
            await GoToRowPageAsync(PageOfModel(ProcessNodeKind.Metadata, model));
            MarkCreatedRow(created.Id);
        }
    }
}
