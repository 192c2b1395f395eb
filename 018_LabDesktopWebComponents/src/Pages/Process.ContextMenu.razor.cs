/*
 * Builds the right-click menus for the process tree on this page. OnTreeContextMenu selects the
 * clicked row, checks RowMenuIsPermitted, and then asks BuildContextMenu for a render fragment
 * chosen by the row's kind. Category rows offer a create item, and book and link rows offer add or
 * remove items. Model, report and label rows go through BuildFiledRowMenu, which pairs a move
 * submenu from AddMoveItem with a delete item. The move submenu's destinations come from
 * FoldersOf, and FindFiling walks the tree recursively to report which category and folder a row
 * sits in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Process;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.Navigation;

namespace Lab.Desktop.Web.Components.Pages;

public partial class Process : ObservingComponent, IAsyncDisposable
{
    // where a tree row lives right now, or null when it is gone
    private static (ProcessNodeKind category, string? folder)? FindFiling(
        IEnumerable<ProcessNode> rows, ProcessNodeKind? category, string? folder, ProcessNode target, bool byReference)
    {
        // Depth-first, parent before children; the first matching row ends the search.
        foreach (var node in rows)
        {
            // A category root row (Models, Reports or Labels) sets the category for its whole
            // subtree; every other row inherits its parent's category, which is null above any
            // root.
            var inCategory = node.Kind is ProcessNodeKind.Models or ProcessNodeKind.Reports or ProcessNodeKind.Labels
                ? node.Kind
                : category;
            // A folder row passes its own full path down to its descendants; other rows pass on
            // the inherited folder.
            var filed = node.Kind == ProcessNodeKind.Folder ? node.FolderPath : folder;

            // byReference matches only the identical object; otherwise SameNode decides.
            if (byReference ? ReferenceEquals(node, target) : SameNode(node, target))
            {
                // For models, reports and labels, the item's own FolderPath wins over the tree
                // position; any other row, a folder included, reports the folder it carries, which
                // for a folder is its own path.
                var filing = node.Kind switch
                {
                    ProcessNodeKind.Model => node.OwningModel?.FolderPath,
                    ProcessNodeKind.Report => node.Report?.FolderPath,
                    ProcessNodeKind.Label => node.Label?.FolderPath,
                    _ => filed,
                };
                // A match outside every category root returns null, just like no match, so a
                // caller's loop goes on to search the remaining rows.
                return inCategory is null ? null : (inCategory.Value, filing);
            }

            // Recurse with this row's category and folder as the inherited values.
            var deeper = FindFiling(node.Children, inCategory, filed, target, byReference);
            if (deeper is not null)
            {
                return deeper;
            }
        }

        return null;
    }

    /// <summary>Every full filing path a folder may take inside a category, for a move's destination list.</summary>
    IReadOnlyList<string> FoldersOf(ProcessNodeKind category)
    {
        // With no root row of that kind, the list is empty.
        var rows = FindNode(Workspace.Roots, n => n.Kind == category)?.Children ?? [];
        // Paths come out in tree order, each folder before its subfolders, at every depth.
        var paths = new List<string>();
        Collect(rows);
        return paths;

        void Collect(IEnumerable<ProcessNode> folders)
        {
            foreach (var node in folders)
            {
                // the row's own full path, not its segment: names are unique only among siblings, so a nested
                // destination shown by name alone cannot tell which folder it means
                if (node.Kind == ProcessNodeKind.Folder)
                {
                    // A folder row is assumed to always carry a path, hence the null-forgiving
                    // operator.
                    paths.Add(node.FolderPath!);
                }

                // Recurses into every row's children, not only folders', so folders below
                // non-folder rows are found too.
                Collect(node.Children);
            }
        }
    }

    private async Task MoveModelAsync(ProcessModel model, string? folderPath)
    {
        // The moved model is opened only when the workspace reports that the move succeeded.
        if (await Workspace.MoveModelAsync(model, folderPath, StationMutations))
        {
            OpenMovedModel(model);
        }
    }

    private void AddMoveItem(
        RenderTreeBuilder builder,
        ProcessNodeKind category,
        string categoryRootLabel,
        string? current,
        bool barred,
        string? refusal,
        Func<string?, Task> move)
    {
        // The row's current folder is dropped from the list because moving it there would do
        // nothing; the category root is offered separately below.
        var destinations = FoldersOf(category).Where(path => !ProcessFolderPath.Comparer.Equals(path, current ?? string.Empty)).ToArray();
        MenuContent.Submenu(builder, MoveGlyph, L["Menu_MoveTo"], sub =>
        {
            // Creates a folder at the top of the category, handing the move callback on to
            // NewFolderAsync.
            MenuContent.Item(sub, this, NodeGlyphs.Folder, L["Menu_MoveToNewFolder"], () => NewFolderAsync(category, null, move), false, barred, refusal);
            // A subfolder of the current folder is offered only when ProcessFolderPath.Depth gives
            // 1 for it, that is, when the row sits in a top-level folder.
            if (ProcessFolderPath.Depth(current) == 1)
            {
                MenuContent.Item(sub, this, NodeGlyphs.Folder, L["Menu_MoveToNewSubfolder"], () => NewFolderAsync(category, current, move), false, barred, refusal);
            }

            // Splits the create items from the destinations. The root item below is also disabled
            // when current is null, which means the row is already at the root.
            MenuContent.Separator(sub);
            // the category's own root, always among the destinations, named by its role
            MenuContent.Item(sub, this, NodeGlyphs.Folder, categoryRootLabel, () => move(null), false, barred || current is null, refusal);
            foreach (var destination in destinations)
            {
                // Each destination is labelled and targeted by its full path, and each lambda
                // captures its own loop variable.
                MenuContent.Item(sub, this, NodeGlyphs.Folder, destination, () => move(destination), false, barred, refusal);
            }
        }, barred, refusal);
        // Keeps the move submenu apart from whatever the caller adds next, such as the delete
        // item.
        MenuContent.Separator(builder);
    }

    private async Task OnTreeContextMenu((ProcessNode Node, double X, double Y) e)
    {
        // The row is selected before the permission check, so even a refused right-click changes
        // the selection.
        await SelectAsync(e.Node);
        // An operator who may not act on this row gets no menu at all.
        if (!RowMenuIsPermitted(e.Node.Kind))
        {
            return;
        }

        var content = BuildContextMenu(e.Node);
        // Null comes back for kinds with no menu, including the units row when CanRunUnits is
        // false.
        if (content is not null)
        {
            _treeMenu.ShowAt(e.X, e.Y, content);
        }
    }

    // mirrors what BuildContextMenu can offer on this row, so an unsanctioned operator gets no menu
    // rather than one whose every item lands as refused
    private bool RowMenuIsPermitted(ProcessNodeKind kind) => CanMutateKind(kind)
        || (kind == ProcessNodeKind.ModelScreenLink && CanAuthorDashboards);

    /// <summary>
    /// The units arm is the only guarded one; when its guard fails it falls through to the default
    /// arm and yields no menu.
    /// </summary>
    private RenderFragment? BuildContextMenu(ProcessNode node) => node.Kind switch
    {
        ProcessNodeKind.Models => builder => AddManageItem(builder, AddGlyph, L["Menu_NewModel"], false, NewModelAsync),
        ProcessNodeKind.Model => BuildModelRowMenu(node),

        ProcessNodeKind.Reports => builder => AddManageItem(builder, AddGlyph, L["Menu_NewReport"], false, NewTemplateAsync),
        ProcessNodeKind.Report => builder =>
        {
            // Disabled while engineering is locked. The tooltip shows the situation reason when
            // there is one, else the purpose text. With no sample component present, the click
            // does nothing.
            AddItem(builder, ReportSampleCommand.PrintGlyph, L["Sample_Print"], false,
                () => _reportSample?.OpenAsync() ?? Task.CompletedTask,
                EngineeringLocked, EngineeringSituationReason ?? L["Sample_PrintPurpose"]);
            // The filed-row fragment is invoked straight away on the same builder, so its move and
            // delete items follow the print item in one menu.
            BuildFiledRowMenu(ProcessNodeKind.Reports, L["Menu_MoveToReportsRoot"], node.Report?.FolderPath,
                path => MoveTemplateAsync(node.Report!, path), L["Verb_DeleteReport"], () => DeleteTemplateAsync(node.Report!))(builder);
        },

        ProcessNodeKind.Labels => builder => AddManageItem(builder, AddGlyph, L["Menu_NewLabel"], false, NewLabelTemplateAsync),
        ProcessNodeKind.Label => BuildFiledRowMenu(ProcessNodeKind.Labels, L["Menu_MoveToLabelsRoot"], node.Label?.FolderPath,
            path => MoveLabelTemplateAsync(node.Label!, path), L["Verb_DeleteLabel"], () => DeleteLabelTemplateAsync(node.Label!)),

        ProcessNodeKind.Folder => BuildFolderMenu(node),

        ProcessNodeKind.Units when CanRunUnits => builder =>
        {
            // whole-tree execute: every unit here, with nothing chosen on this screen
            AddItem(builder, UnitsBatchCommands.StartGlyph, L["Batch_StartAll"], false, () => _unitsBatch?.StartAllAsync() ?? Task.CompletedTask,
                !RunConsole.CanExecuteAny(UnitsBatchCommands.UnitsOf(node), ProcessRunCommand.Start), L["Batch_StartAllTooltip"]);
            // Each batch item is disabled unless the run console can execute that command on at
            // least one unit under this row.
            AddItem(builder, UnitsBatchCommands.StopGlyph, L["Batch_StopAll"], false, () => _unitsBatch?.StopAllAsync() ?? Task.CompletedTask,
                !RunConsole.CanExecuteAny(UnitsBatchCommands.UnitsOf(node), ProcessRunCommand.Stop), L["Batch_StopAllTooltip"]);
        },

        ProcessNodeKind.Procedures => builder => AddManageItem(builder, AddGlyph, L["Menu_AddChannel"], false, () => AddChannelAsync(node.Model)),
        ProcessNodeKind.Metadata => builder => AddManageItem(builder, AddGlyph, L["Menu_AddField"], false, () => AddMetadataFieldAsync(node.Model)),
        ProcessNodeKind.ExecutionProfile => builder => AddSetupItem(builder, AddGlyph, L["Menu_AddProcedure"], false, () => AddProcedureAsync(node.Model)),
        ProcessNodeKind.MethodLink => builder => AddSetupItem(builder, DeleteGlyph, L["Verb_RemoveProcedure"], true, () => RemoveNodeAsync(node)),
        ProcessNodeKind.DatalogBook => builder => AddSetupItem(builder, AddGlyph, L["Menu_AddDatalog"], false, () => AddDatalogAsync(node.Model)),
        ProcessNodeKind.DatalogLink => builder => AddSetupItem(builder, DeleteGlyph, L["Verb_RemoveDatalog"], true, () => RemoveNodeAsync(node)),
        ProcessNodeKind.ModelScreen => builder => AddManageItem(builder, AddGlyph, L["Menu_AddDashboard"], false, () => NewModelScreenAsync(node.Model)),
        ProcessNodeKind.ModelScreenLink => builder =>
        {
            // Each dashboard item has its own gate, so this menu may hold edit, remove, both or
            // neither.
            if (CanAuthorDashboards)
            {
                AddItem(builder, EditScreenGlyph, L["Verb_EditDashboard"], false,
                    () => { EditSelectedModelScreen(); return Task.CompletedTask; },
                    EngineeringLocked, EditModelScreenBlockReason);
            }
            if (CanManageModels)
            {
                AddManageItem(builder, DeleteGlyph, L["Verb_RemoveDashboard"], danger: true, () => RemoveModelScreenAsync(node));
            }
        },
        ProcessNodeKind.ViewBook => builder => AddManageItem(builder, AddGlyph, L["Menu_AddPanel"], false, () => AddViewAsync(node.Model)),
        ProcessNodeKind.ViewLink => builder => AddManageItem(builder, DeleteGlyph, L["Verb_RemovePanel"], true, () => RemoveNodeAsync(node)),
        ProcessNodeKind.AliasBook => builder => AddSetupItem(builder, AddGlyph, L["Menu_AddRecipe"], false, () => AddRecipeAsync(node.Model)),
        ProcessNodeKind.AliasLink => builder => AddSetupItem(builder, DeleteGlyph, L["Verb_RemoveRecipe"], true, () => RemoveNodeAsync(node)),
        ProcessNodeKind.EventBook => builder => AddSetupItem(builder, AddGlyph, L["Menu_AddEvaluation"], false, () => AddEvaluationAsync(node.Model)),
        ProcessNodeKind.EventLink => builder => AddSetupItem(builder, DeleteGlyph, L["Verb_RemoveEvaluation"], true, () => RemoveNodeAsync(node)),
        ProcessNodeKind.OccurrenceBook => builder => AddSetupItem(builder, AddGlyph, L["Menu_AddOccurrence"], false, () => AddOccurrenceAsync(node.Model)),
        ProcessNodeKind.OccurrenceLink => builder => AddSetupItem(builder, DeleteGlyph, L["Verb_RemoveOccurrence"], true, () => RemoveNodeAsync(node)),
        ProcessNodeKind.ActionBook => builder => AddSetupItem(builder, AddGlyph, L["Menu_AddAction"], false, () => AddActionAsync(node.Model)),
        ProcessNodeKind.CommandBook => builder =>
        {
            // The command is added under this row's action, and the remove item below acts on this
            // same book row through RemoveNodeAsync.
            AddSetupItem(builder, AddGlyph, L["Menu_AddCommand"], false, () => AddCommandAsync(node.Model, node.Action));
            AddSetupItem(builder, DeleteGlyph, L["Verb_RemoveAction"], true, () => RemoveNodeAsync(node));
        },
        ProcessNodeKind.TraceAssociationBook => builder => AddSetupItem(builder, AddGlyph, L["Menu_AddAliasSet"], false, () => AddAliasSetAsync(node.Model)),
        ProcessNodeKind.TraceAssociationLink => builder => AddSetupItem(builder, DeleteGlyph, L["Verb_RemoveAliasSet"], true, () => RemoveNodeAsync(node)),
        _ => null,
    };

    /// <summary>
    /// Disabled by the engineering lock, with ManageBlockReason as the refusal text.
    /// </summary>
    private void AddManageItem(RenderTreeBuilder builder, string glyph, string label, bool danger, Func<Task> onClick)
        => AddItem(builder, glyph, label, danger, onClick, EngineeringLocked, ManageBlockReason);

    /// <summary>
    /// Same lock as manage items, but it shows EditRecipesBlockReason instead.
    /// </summary>
    private void AddSetupItem(RenderTreeBuilder builder, string glyph, string label, bool danger, Func<Task> onClick)
        => AddItem(builder, glyph, label, danger, onClick, EngineeringLocked, EditRecipesBlockReason);

    private RenderFragment? BuildModelRowMenu(ProcessNode node) => builder =>
    {
        // Model row items are barred by ManageBlockReason being set, not by the engineering lock.
        AddItem(builder, CopyGlyph, L["Verb_CopyModel"], false, CopySelectedModelAsync, ManageBlockReason is not null, ManageBlockReason);
        AddItem(builder, AddGlyph, L["Menu_AddUnit"], false, () => AddUnitAsync(node.Model), ManageBlockReason is not null, ManageBlockReason);
        MenuContent.Separator(builder);
        // The current folder comes from the owning model, while the move and the new unit act on
        // node.Model.
        BuildFiledRowMenu(ProcessNodeKind.Models, L["Menu_MoveToModelsRoot"], node.OwningModel?.FolderPath,
            path => MoveModelAsync(node.Model, path), L["Verb_DeleteModel"], DeleteModelAsync)(builder);
    };

    // a move plus a remove, for the leaf rows whose only filed operations those are
    private RenderFragment BuildFiledRowMenu(
        ProcessNodeKind category,
        string categoryRootLabel,
        string? current,
        Func<string?, Task> move,
        string deleteLabel,
        Func<Task> delete) => builder =>
    {
        // The bar and its reason both come from ManageBlockReason, so the move submenu and delete
        // are always enabled or disabled together.
        var barred = ManageBlockReason is not null;
        var reason = ManageBlockReason;
        // The move submenu ends with its own separator, which sets it apart from the delete item
        // added next.
        AddMoveItem(builder, category, categoryRootLabel, current, barred, reason, move);
        AddItem(builder, DeleteGlyph, deleteLabel, true, delete, barred, reason);
    };
}
