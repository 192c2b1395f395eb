using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Navigation;

namespace Lab.Desktop.Web.Components.Pages;

/// <summary>
/// View navigation, tree menus, and model/template management.
/// </summary>
public partial class Process
{
    /// <summary>
    /// Resolves which addressed surface an editor route names, so it can be focused once
    /// the tree holds that surface's node.
    /// </summary>
    internal static (ProcessNode Node, Guid? UnitId)? FocusedScreen(IReadOnlyList<ProcessNode> roots, string? focus, string screen)
    {
        if (EditorFocus.Parse(focus) is not { } entity)
        {
            return null;
        }

        // A route that names no addressable surface gives null, so nothing is focused.
        ProcessNodeKind? kind = AddressedScreen(screen);
        if (kind is null)
        {
            return null;
        }

        // Datalogs nodes match on their owning model's id as well as their kind, because the
        // entity id names the model. Every other kind not listed falls through to the alias-set
        // match.
        ProcessNode? node = kind switch
        {
            ProcessNodeKind.Evaluation => FindNode(roots, node => node.Evaluation?.Id == entity),
            ProcessNodeKind.Recipe => FindNode(roots, node => node.Recipe?.Id == entity),
            ProcessNodeKind.Datalogs => FindNode(roots, node => node.Model.Id == entity && node.Kind == ProcessNodeKind.Datalogs),
            ProcessNodeKind.View => FindNode(roots, node => node.View?.Id == entity),
            ProcessNodeKind.ModelScreen => FindNode(roots, node => node.Screen?.Id == entity),
            _ => FindNode(roots, node => node.AliasSet?.Id == entity),
        };

        // When the entity is not in the tree, or not in it yet, null is returned and nothing is
        // expanded. The caller can try again after the tree fills.
        if (node is null)
        {
            return null;
        }

        // The path is expanded before returning, so the caller can focus a row that is already
        // rendered.
        ExpandTo(roots, node);

        // The units panel keys the Methods layer by unit and the editors ignore the rest.
        return (node, PicksNoUnit(kind.Value) ? null : entity);
    }

    /// <summary>
    /// Whether an addressed surface belongs to no unit, so arriving on it names none.
    /// </summary>
    private static bool PicksNoUnit(ProcessNodeKind kind) => kind is
        ProcessNodeKind.Evaluation
        or ProcessNodeKind.Recipe
        or ProcessNodeKind.Datalogs
        or ProcessNodeKind.View
        or ProcessNodeKind.ModelScreen;

    private static bool ExpandTo(IEnumerable<ProcessNode> nodes, ProcessNode target)
    {
        foreach (ProcessNode node in nodes)
        {
            // Matching here is by reference, so the target must be an instance taken from this
            // same tree. A copy never matches, and nothing gets expanded.
            if (ReferenceEquals(node, target))
            {
                return true;
            }

            if (ExpandTo(node.Children, target))
            {
                // Each ancestor on the way back up is expanded, so the target row is rendered. The
                // target itself is left as it is.
                node.IsExpanded = true;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The node equal to the target, or <see langword="null"/> when the tree holds no such node.
    /// </summary>
    internal static ProcessNode? FindNode(IEnumerable<ProcessNode> nodes, ProcessNode target)
    {
        foreach (ProcessNode candidate in nodes)
        {
            // Matching goes by recorded identity, not by reference, so a wrapper built elsewhere
            // still finds its live node. Parents are tested before their children, and the first
            // match in depth-first order wins.
            if (SameNode(candidate, target))
            {
                return candidate;
            }

            if (FindNode(candidate.Children, target) is { } child)
            {
                return child;
            }
        }

        return null;
    }

    /// <summary>
    /// Whether two nodes stand for the same element, by what the node records rather than
    /// by the wrapper instance: the module's host builds its own wrapper for the selection
    /// the workspace placed here, and reference equality takes the copy for a stranger.
    /// </summary>
    internal static bool SameNode(ProcessNode a, ProcessNode b) =>
        a.Kind == b.Kind
        && a.OwningModel?.Id == b.OwningModel?.Id
        && a.FolderCategory == b.FolderCategory
        && ProcessFolderPath.Comparer.Equals(a.FolderPath, b.FolderPath)
        && a.Unit?.Id == b.Unit?.Id
        && a.View?.Id == b.View?.Id
        && a.Procedure?.Id == b.Procedure?.Id
        && a.Datalog?.Id == b.Datalog?.Id
        && a.Action?.Id == b.Action?.Id
        && a.Screen?.Id == b.Screen?.Id
        && a.Recipe?.Id == b.Recipe?.Id
        && a.Evaluation?.Id == b.Evaluation?.Id
        && a.Occurrence?.Id == b.Occurrence?.Id
        && a.AliasSet?.Id == b.AliasSet?.Id
        && a.Report?.Id == b.Report?.Id
        && a.Label?.Id == b.Label?.Id;

    private static ProcessNode? FindNode(IEnumerable<ProcessNode> nodes, Func<ProcessNode, bool> match)
    {
        foreach (ProcessNode node in nodes)
        {
            // Preorder, depth-first: a parent that matches is returned ahead of any child that
            // also matches.
            if (match(node))
            {
                return node;
            }

            if (FindNode(node.Children, match) is { } child)
            {
                return child;
            }
        }

        return null;
    }

    /// <summary>
    /// Whether the selected view is a Home tile. Drives the toolbutton's on/off reading.
    /// </summary>
    private bool SelectedViewOnHome => _selected?.View?.ShowOnHome ?? false;

    /// <summary>
    /// Whether the selected dashboard screen is a Home tile. The same flag as a view's.
    /// </summary>
    private bool SelectedScreenOnHome => _selected?.Screen?.ShowOnHome ?? false;

    /// <summary>
    /// Why the tile switch cannot be used right now, or null. The engineering gate refuses
    /// the write while engineering is locked.
    /// </summary>
    private string? HomeSwitchBlockReason => EngineeringLocked
        ? MutationBlockReason
        : null;

    /// <summary>
    /// The toolbutton's tooltip while a view is selected.
    /// </summary>
    private string? SelectedViewHomeTooltip => HomeConsequence(SelectedViewOnHome, false, L);

    /// <summary>
    /// The toolbutton's tooltip while a dashboard screen is selected.
    /// </summary>
    private string? SelectedScreenHomeTooltip => HomeConsequence(SelectedScreenOnHome, true, L);

    /// <summary>
    /// The toolbutton's tooltip for a surface's current Home state, read from the given
    /// localizer.
    /// </summary>
    internal static string? HomeConsequence(bool onHome, bool isDashboard, IStringLocalizer text)
    {
        string key = (isDashboard, onHome) switch
        {
            (true, true) => "Switch_DashboardOnHome",
            (true, false) => "Switch_DashboardOffHome",
            (false, true) => "Switch_PanelOnHome",
            _ => "Switch_PanelOffHome",
        };

        return text[key];
    }

    /// <summary>
    /// Writes the selected view's Home flag from the tile switch. Home sits in the model
    /// file, so the model is saved.
    /// </summary>
    private async Task SetSelectedViewOnHomeAsync(bool onHome)
    {
        ProcessNode? node = _selected;
        // Only a view node carrying a view is acted on. Any other selection is ignored silently,
        // with no save.
        if (node is not { Kind: ProcessNodeKind.View, View: { } view })
        {
            return;
        }

        // The node's view may be a copy, so the write lands on the model's own view.
        lock (Workspace.TreeGate)
        {
            // Views are materialized under the tree gate, so no reload swaps the model's view list
            // while it is being rebuilt. The lookup after it then finds the model's own view and
            // not the node's copy.
            ProcessWorkspaceState.MaterializeViews(node.Model);
        }

        Lab.Desktop.Domain.Features.Process.Definitions.ProcessView? side = node.Model.FindView(view.Id);
        // If the view is gone from the model, for example after a reload removed it, nothing is
        // written and nothing is saved.
        if (side is null)
        {
            return;
        }

        side.ShowOnHome = onHome;
        await Workspace.TrySaveModelAsync(node.Model, StationMutations);
    }

    /// <summary>
    /// Writes the selected dashboard screen's Home flag from the tile switch. A screen's
    /// write is its whole route: it lives beside the model, not in it.
    /// </summary>
    private Task SetSelectedModelScreenOnHomeAsync(bool onHome)
    {
        if (_selected is not { Kind: ProcessNodeKind.ModelScreen, Screen: { } screen })
        {
            return Task.CompletedTask;
        }

        // The node's screen instance is written and saved directly. Unlike a view, a screen is not
        // looked up again through the model.
        screen.ShowOnHome = onHome;
        return Workspace.SaveModelScreenAsync(screen, StationMutations);
    }

    /// <summary>
    /// Opens a new report template at the workbench root. The minted "New report" row
    /// mounts renamable, so the name is typed in line.
    /// </summary>
    private Task NewTemplateAsync() => NewTemplateInAsync(null);

    /// <summary>
    /// Asks before erasing a report template: it and every listing of it are removed.
    /// </summary>
    private async Task DeleteTemplateAsync(ReportTemplate template)
    {
        if (EngineeringLocked)
        {
            // This gate runs before the confirmation, so a locked station never shows the dialog.
            Feed.Report(MutationBlockReason!, isError: true);
            return;
        }

        // A parent listing the report is captured before the delete, so the pick can land
        // on it after the report is gone.
        bool confirmed = await _confirm.ConfirmAsync(
            L["Verb_DeleteReport"],
            ConfirmDialog.DeleteMessage(template.Name, L["Confirm_DeleteReportBody"], SharedText));
        if (!confirmed)
        {
            return;
        }

        // Parents are read before the delete, because afterwards the tree no longer lists the
        // report under them.
        IReadOnlyList<(ProcessNodeKind Kind, Guid? EntityId, string FolderPath)> parents = ParentsOf(ProcessNodeKind.Report, template.Id);

        try
        {
            await Templates.DeleteTemplateAsync(template.Id);
        }
        catch (Exception error) when (error is StationReadOnlyException or EngineeringLockedException)
        {
            Feed.Report(RefusalText(error), isError: true);
            return;
        }

        await LandOnParentAsync(parents);
    }

    /// <summary>
    /// Opens a new label template at the workbench root. The minted "New label" row
    /// mounts renamable, so the name is typed in line.
    /// </summary>
    private Task NewLabelTemplateAsync() => NewLabelTemplateInAsync(null);

    /// <summary>
    /// Asks before erasing a label template: it and every listing of it are removed. The
    /// tree reload repaints the relation columns of models that named it.
    /// </summary>
    private async Task DeleteLabelTemplateAsync(LabelTemplate template)
    {
        // Labels also need the manage-models right, which the report delete does not check here.
        if (!CanManageModels || EngineeringLocked)
        {
            Feed.Report(LabelTemplateMutationBlockReason!, isError: true);
            return;
        }

        bool confirmed = await _confirm.ConfirmAsync(
            L["Verb_DeleteLabel"],
            ConfirmDialog.DeleteMessage(template.Name, L["Confirm_DeleteLabelBody"], SharedText));
        if (!confirmed)
        {
            return;
        }

        IReadOnlyList<(ProcessNodeKind Kind, Guid? EntityId, string FolderPath)> parents = ParentsOf(ProcessNodeKind.Label, template.Id);

        try
        {
            await Labels.DeleteTemplateAsync(template.Id);
            // The reload follows the delete inside the same guard. A refusal thrown by either call
            // is reported, and the landing is skipped.
            await Workspace.LoadAsync();
        }
        catch (Exception error) when (error is StationReadOnlyException or EngineeringLockedException)
        {
            Feed.Report(RefusalText(error), isError: true);
            return;
        }

        await LandOnParentAsync(parents);
    }

    /// <summary>
    /// The first of <paramref name="basis"/> and its "{basis} 2", "{basis} 3", ... that
    /// the siblings do not already hold. Trimmed and ignoring case, the same way the
    /// label service keys its own duplicate guard, so the candidate minted here passes
    /// the rename that follows.
    /// </summary>
    internal static string UniqueTemplateName(string basis, IEnumerable<string> existing)
    {
        HashSet<string> taken = existing
            .Select(name => name.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (!taken.Contains(basis))
        {
            // Names are checked trimmed and ignoring case, so " Label " or "LABEL" already holds
            // the basis "Label" and the loop starts at "Label 2". The basis itself is not trimmed,
            // so a basis carrying spaces matches no trimmed name. With an empty list the basis
            // comes back unchanged.
            return basis;
        }

        // Numbering starts at 2, since the bare basis counts as the first. With "Label" and "Label
        // 2" taken, the loop returns "Label 3". The loop ends because a finite set cannot hold
        // every number.
        int n = 2;

        while (true)
        {
            string candidate = $"{basis} {n}";
            if (!taken.Contains(candidate))
            {
                return candidate;
            }

            n++;
        }
    }

    /// <summary>
    /// Opens a new process model at the workbench root. The model carries its default
    /// Main view and the minted "New model" row mounts renamable, so the name is typed
    /// in line.
    /// </summary>
    private Task NewModelAsync() => NewModelInAsync(null);

    private async Task NewModelInAsync(string? folderPath)
    {
        ProcessNode? created = await Workspace.CreateModelAsync(folderPath, StationMutations);
        // A null result means the workspace made no model, for example because it was refused. In
        // that case nothing is selected.
        if (created is not null)
        {
            await LandOnAsync(created);
        }
    }

    private async Task OpenChildAsync(ProcessNode node)
    {
        // The path is expanded before selecting, so the reveal raised afterwards finds the row
        // already rendered.
        ExpandTo(Workspace.Roots, node);
        await SelectAsync(node);
        _treeReveal.Raise();
    }

    /// <summary>
    /// Whether the selection stands the sidebar's contextual toolbar: a process model's
    /// ribbon, a report template's, a timed test's, or a dashboard screen's.
    /// </summary>
    private bool ToolbarVisible => ToolbarStands(
        _selected?.Kind, CanManageModels, CanEditRecipes, CanAuthorDashboards, Gate.Can(LocalPermission.ProcessRun));

    /// <summary>
    /// Whether the selection stands the toolbar for the reader holding those rights.
    /// The ribbon and the report toolbar return while the permission that commands them
    /// stays held; lacking it, the tree reads and the selecting-without-opening rule is
    /// unchanged. A timed test stands the toolbar on RunTest. The dashboard themer's
    /// toolbar stands on either side of the toggle: manage restores it in engineering,
    /// author restores it in commissioning.
    /// </summary>
    internal static bool ToolbarStands(ProcessNodeKind? kind, bool canManage, bool canEditRecipes, bool canAuthorDashboards, bool canRun) =>
        IsToolbarKind(kind) && kind switch
        {
            ProcessNodeKind.DataTest => canRun,

            // The dashboard's form-header controls (name, source, columns, rows) follow
            // the dashboard's write route: author in a permitted Commissioning, manage
            // as today.
            ProcessNodeKind.ModelScreen => canAuthorDashboards || canManage,
            _ => CanMutateKind(kind!.Value, canManage, canEditRecipes),
        };

    /// <summary>
    /// A kind left off this list never stands the toolbar, whatever the reader's rights.
    /// </summary>
    private static bool IsToolbarKind(ProcessNodeKind? kind) => kind is
        ProcessNodeKind.ProcessModel
        or ProcessNodeKind.Test
        or ProcessNodeKind.DataTest
        or ProcessNodeKind.ReportTemplate
        or ProcessNodeKind.Recipe
        or ProcessNodeKind.Method
        or ProcessNodeKind.Case
        or ProcessNodeKind.ModelScreen
        or ProcessNodeKind.AliasSet
        or ProcessNodeKind.Processes
        or ProcessNodeKind.DataTests
        or ProcessNodeKind.Methods
        or ProcessNodeKind.Cases
        or ProcessNodeKind.Views
        or ProcessNodeKind.Datalogs
        or ProcessNodeKind.Screens
        or ProcessNodeKind.Alias
        or ProcessNodeKind.Report
        or ProcessNodeKind.LabelTemplate
        or ProcessNodeKind.Label
        or ProcessNodeKind.Procedure
        or ProcessNodeKind.View
        or ProcessNodeKind.Datalog
        or ProcessNodeKind.Action
        or ProcessNodeKind.Occurrence
        or ProcessNodeKind.Evaluation;

    private RenderFragment<ProcessNode> NodeTemplate => node => builder =>
    {
        // The sequence numbers are fixed per call site and leave gaps, so the renderer's diffing
        // stays stable whether or not the optional icon and badge are emitted.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ui-tree-rowline");
        builder.AddAttribute(2, "data-tour", TourMarkOf(node));
        if (node.HasGlyph)
        {
            builder.OpenComponent<Icon>(5);
            builder.AddAttribute(6, "Glyph", node.Glyph);
            builder.AddAttribute(7, "Size", 17);
            builder.CloseComponent();
        }

        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "ui-tree-label");
        if (node.Kind is ProcessNodeKind.Views or ProcessNodeKind.Outputs
            or ProcessNodeKind.ProcessModel or ProcessNodeKind.Screens or ProcessNodeKind.Histories)
        {
            builder.AddAttribute(12, "style", "font-weight:var(--font-weight-semibold)");
        }

        // The displayed name and the title over it are one expression, named once.
        string label = node.DisplayName(L);
        builder.AddAttribute(13, "title", label);
        builder.AddContent(14, label);
        builder.CloseElement();

        // Row-end count badge; counts are owned by tree parents.
        string? count = node.CountMark(LayerText);
        // A null or empty count emits no badge element at all, rather than an empty span.
        if (count is not null and not "")
        {
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "ui-tree-info");
            builder.AddAttribute(22, "title", count);
            builder.AddContent(23, count);
            builder.CloseElement();
        }

        builder.CloseElement();
    };

    /// <summary>
    /// The tour mark a node's row carries: the models and outputs rows lead their tour
    /// passes; every other row leaves the mark unset.
    /// </summary>
    private static string? TourMarkOf(ProcessNode node) => node.Kind switch
    {
        ProcessNodeKind.ProcessModel => "process-models",
        ProcessNodeKind.Outputs => "process-outputs",
        _ => null,
    };

    /// <summary>
    /// Builds and shows the New menu under the New button: one item per kind, only for
    /// those who may manage models while engineering is open.
    /// </summary>
    private void OpenNewMenu(ElementReference anchor)
    {
        // The menu does not open at all without the manage right or while engineering is locked.
        // The per-item disabling below covers the other blocks that ManageBlockReason reports.
        if (!CanManageModels || EngineeringLocked)
        {
            return;
        }

        _treeMenu.ShowFor(anchor, BuildNewMenu());
    }

    /// <summary>
    /// The New menu's markup: one item per kind, then the New Folder submenu listing the
    /// categories a folder can be created in.
    /// </summary>
    private RenderFragment BuildNewMenu() => builder =>
    {
        // Items from the top-level menu always create at the root. The folder path is passed as
        // null.
        AddNewItem(builder, NodeGlyphs.Model, L["Menu_NewModel"], NewModelInAsync);
        AddNewItem(builder, NodeGlyphs.Report, L["Menu_NewReport"], NewTemplateInAsync);
        AddNewItem(builder, NodeGlyphs.LabelTemplate, L["Menu_NewLabel"], NewLabelTemplateInAsync);

        MenuContent.Separator(builder);
        MenuContent.Submenu(builder, NodeGlyphs.Folder, L["Menu_NewFolder"], destinations =>
        {
            AddNewFolderDestination(destinations, ProcessNodeKind.ProcessModel, L["Category_Models"]);
            AddNewFolderDestination(destinations, ProcessNodeKind.ReportTemplate, L["Category_Reports"]);
            AddNewFolderDestination(destinations, ProcessNodeKind.LabelTemplate, L["Category_Labels"]);
        }, disabled: ManageBlockReason is not null, tooltip: ManageBlockReason);
    };

    /// <summary>
    /// Adds one New item that runs the creator at the root, disabled with the reason while
    /// managing is blocked.
    /// </summary>
    private void AddNewItem(RenderTreeBuilder builder, string glyph, string label, Func<string?, Task> create)
        => MenuContent.Item(builder, this, glyph, label, () => create(null), disabled: ManageBlockReason is not null, tooltip: ManageBlockReason);

    /// <summary>
    /// One item of the New Folder submenu: a category to create a folder in.
    /// </summary>
    private void AddNewFolderDestination(RenderTreeBuilder builder, ProcessNodeKind category, string categoryName)
        => MenuContent.Item(builder, this, NodeGlyphs.Folder, categoryName, () => NewFolderAsync(category), disabled: ManageBlockReason is not null, tooltip: ManageBlockReason);

    /// <summary>
    /// The node's owning category and folder path, if the node has one — read from its own
    /// reference first, then recovered by matching the live catalog.
    /// </summary>
    private (ProcessNodeKind Category, string Path)? FilingOf(ProcessNode node) =>
        FindFiling(Workspace.Roots, category: null, folder: null, node, byReference: true)
        ?? FindFiling(Workspace.Roots, category: null, folder: null, node, byReference: false);
}
