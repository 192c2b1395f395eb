/*
 * Builds the Process page as a Blazor render tree: one MasterDetailLayout whose named
 * RenderFragment slots are filled from page state, then a context menu and a confirm dialog whose
 * instances are captured into fields. The selected tree node `_selected` drives three switch-based
 * slots. Its Kind picks the left and right toolbar commands and the detail panel. A null selection
 * leaves all three empty, because `_selected?.Kind` is null and matches no case. Tree callbacks
 * send selection, expansion, rename and context-menu events back into page methods, and those
 * methods change the state that the next render reads. Most commands take a permission flag
 * (CanManageModels, CanEditRecipes or CanAuthorDashboards) as Permitted and EngineeringLocked as
 * Disabled, with a block-reason string as tooltip.
 */
using System;
using System.Collections.Generic;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Web.Components.Canvas;
using Lab.Desktop.Web.Components.Layout;
using Lab.Desktop.Web.Components.Process;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Pages;

public partial class Process : ObservingComponent, IAsyncDisposable
{
    /// <summary>
    /// Blazor calls this on every render of the page. The numbers passed as the first argument are
    /// sequence numbers, which the renderer's diff uses to match frames between renders. Each is a
    /// fixed constant tied to one call site, and they rise through the method. If they are
    /// reordered or reused at another site, the diff pairs up the wrong frames and component
    /// instances get reused or dropped where they should not be.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Every parameter and slot from here down to the matching CloseComponent belongs to this
        // layout. The ContextMenu and ConfirmDialog after it are page-level siblings and sit
        // outside it.
        __builder.OpenComponent<MasterDetailLayout>(0);
        // Texts are looked up in L by resource key. The cast turns the indexer's result into the
        // string type the layout parameter is passed as. A change to a key here changes which
        // resource entry is shown, not the code path.
        __builder.AddComponentParameter(1, "PageTitle", (string)L["Page_Title"]);
        __builder.AddComponentParameter(2, "PageDescription", (string)L["Page_Description"]);
        __builder.AddComponentParameter(3, "TreePaneTitle", (string)L["Page_TreePaneTitle"]);
        // The page's Expansion value is handed to the layout as the tree pane's expansion setting,
        // so the pane follows whatever the page stores rather than keeping its own state.
        __builder.AddComponentParameter(4, "TreePaneExpansion", Expansion);
        // These four detail flags and the reason text are read fresh on each render. A change in
        // page state shows up in the layout only after the page re-renders.
        __builder.AddComponentParameter(5, "DetailLocked", DetailLocked);
        __builder.AddComponentParameter(6, "DetailReadOnly", DetailReadOnly);
        __builder.AddComponentParameter(7, "DetailReadOnlyHoldsControls", DetailReadOnlyHoldsControls);
        __builder.AddComponentParameter(8, "DetailReadOnlyReason", DetailReadOnlyReason);
        // The layout gets DetailSelectionKey as its SelectionKey. A new value reaches the layout
        // whenever the page computes a different key on a later render.
        __builder.AddComponentParameter(9, "SelectionKey", DetailSelectionKey);
        __builder.AddComponentParameter(10, "ToolbarVisible", ToolbarVisible);
        // Frameless mode is read from Stage on each render rather than stored on this page.
        __builder.AddComponentParameter(11, "Frameless", Stage.IsFrameless);
        // BodyClass is "editing" only while EditingModelScreen is true. Otherwise it is null, so
        // no class value is passed.
        __builder.AddComponentParameter(12, "BodyClass", EditingModelScreen ? "editing" : null);
        // DetailColumnsVisible uses the same flag as BodyClass, so the editing class and the
        // column visibility always switch together in one render.
        __builder.AddComponentParameter(13, "DetailColumnsVisible", EditingModelScreen);
        // The Notice slot always renders the EngineeringLockNotice and lets its Visible parameter
        // hide it. The component instance therefore stays in the tree whether or not a lock is
        // active, instead of being created and removed each time.
        __builder.AddAttribute(14, "Notice", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<EngineeringLockNotice>(15);
            // Visibility follows EngineeringOperationLocked. This is a different property from the
            // EngineeringLocked value that disables the commands in the toolbars and footer.
            __builder2.AddComponentParameter(16, "Visible", EngineeringOperationLocked);
            __builder2.CloseComponent();
        }));
        // Unlike the toolbar buttons, which stay rendered and get Permitted false, the footer's
        // create button is left out entirely when CanManageModels is false. The slot is then an
        // empty fragment.
        __builder.AddAttribute(17, "TreePaneFooter", (RenderFragment)(__builder2 =>
        {
            if (CanManageModels)
            {
                __builder2.OpenComponent<TreeCreateButton>(18);
                __builder2.AddComponentParameter(19, "Tooltip", NewMenuTooltip);
                // The button is present whenever the user may manage models, but EngineeringLocked
                // disables it. The tooltip is NewMenuTooltip rather than one of the block-reason
                // texts used in the toolbars.
                __builder2.AddComponentParameter(20, "Disabled", EngineeringLocked);
                // The callback is typed with ElementReference, so OpenNewMenu receives the element
                // reference the button supplies when it is pressed.
                __builder2.AddComponentParameter(21, "OnPress", EventCallback.Factory.Create<ElementReference>(this, OpenNewMenu));
                __builder2.CloseComponent();
            }
        }));
        // The tree pane slot holds a static divider and then a TreeView bound to ProcessNode. All
        // node data is reached through the delegates passed below rather than through a node
        // interface.
        __builder.AddAttribute(22, "TreePane", (RenderFragment)(__builder2 =>
        {
            // This is static markup, so the renderer can skip it when diffing. The embedded
            // whitespace is part of the emitted text.
            __builder2.AddMarkupContent(23, "<div class=\"lg-tree-divider\"></div>\r\n\r\n        ");
            __builder2.OpenComponent<TreeView<ProcessNode>>(24);
            // The roots come from VisibleRoots on each render, so any filtering done there decides
            // which top-level nodes the tree shows.
            __builder2.AddComponentParameter(25, "Items", (IReadOnlyList<ProcessNode>)VisibleRoots);
            // The display name is resolved through DisplayName(L), so tree labels are localized.
            // The rename text further down uses the raw Name instead.
            __builder2.AddComponentParameter(26, "ItemName", (Func<ProcessNode, string>)(n => n.DisplayName(L)));
            __builder2.AddComponentParameter(27, "Children", (Func<ProcessNode, IReadOnlyList<ProcessNode>>)(n => n.Children));
            // A node counts as having children only when its Children list has at least one entry.
            // An empty list makes it a leaf, so it presumably shows no expand control.
            __builder2.AddComponentParameter(28, "HasChildren", (Func<ProcessNode, bool>)(n => n.Children.Count > 0));
            __builder2.AddComponentParameter(29, "IsExpanded", (Func<ProcessNode, bool>)(n => n.IsExpanded));
            // Expansion state is written straight onto the ProcessNode objects. It survives
            // re-renders only while the tree keeps handing back the same node instances. A node
            // rebuilt as a new object starts with whatever IsExpanded its constructor gives it.
            __builder2.AddComponentParameter(30, "IsExpandedChanged", (Action<ProcessNode, bool>)((n, x) => n.IsExpanded = x));
            // Selection is tested by reference, not by value. If the tree rebuilds its nodes and
            // _selected still points at an old instance, no row in the new tree shows as selected,
            // even one with identical data.
            __builder2.AddComponentParameter(31, "IsSelected", (Func<ProcessNode, bool>)(n => ReferenceEquals(n, _selected)));
            // Selecting a node goes through SelectAsync. That method is the path by which
            // _selected changes, and _selected then drives the toolbars and detail panel on the
            // following render.
            __builder2.AddComponentParameter(32, "OnSelect", EventCallback.Factory.Create<ProcessNode>(this, SelectAsync));
            // Keyboard selection fires _treeReveal.Raise with no payload. It is a separate
            // callback from OnSelect.
            __builder2.AddComponentParameter(33, "OnKeyboardSelect", EventCallback.Factory.Create(this, _treeReveal.Raise));
            // The context-menu callback gets a tuple of the node and two double values and passes
            // it to OnTreeContextMenu as one argument.
            __builder2.AddComponentParameter(34, "OnContextMenu", EventCallback.Factory.Create<(ProcessNode, double, double)>(this, OnTreeContextMenu));
            // At most one node shows the rename editor: the one that is the same instance as
            // _renamingFolder. When that field is null, no node is in rename mode.
            __builder2.AddComponentParameter(35, "IsRenaming", (Func<ProcessNode, bool>)(n => ReferenceEquals(n, _renamingFolder)));
            // The editor starts from the node's raw Name, not its localized DisplayName, so the
            // user edits the stored name.
            __builder2.AddComponentParameter(36, "RenameText", (Func<ProcessNode, string>)(n => n.Name));
            // Commit sends the node together with the edited text. Cancel, on the next line, takes
            // no arguments and leaves it to CancelFolderRename to clear the rename state.
            __builder2.AddComponentParameter(37, "OnRenameCommit", EventCallback.Factory.Create<(ProcessNode, string)>(this, CommitFolderRenameAsync));
            __builder2.AddComponentParameter(38, "OnRenameCancel", EventCallback.Factory.Create(this, CancelFolderRename));
            // Row rendering is handed to NodeTemplate, which this page supplies.
            __builder2.AddComponentParameter(39, "NodeTemplate", NodeTemplate);
            __builder2.CloseComponent();
        }));
        // The left toolbar holds the create and edit commands for the selected node's kind. Each
        // case opens its own components under distinct sequence numbers, so switching kinds
        // replaces the toolbar contents.
        __builder.AddAttribute(40, "ToolbarLeft", (RenderFragment)(__builder2 =>
        {
            // A null selection or a kind with no case here renders nothing. For example,
            // ReportGroup, Histories, Channel and Unit have detail panels further down but no left
            // toolbar command.
            switch (_selected?.Kind)
            {
                // The Models root offers only "new model". Nothing is passed to NewModelAsync, so
                // the new model's placement comes from that method, not from the selected node.
                case ProcessNodeKind.Models:
                    __builder2.OpenComponent<ToolbarButton>(41);
                    __builder2.AddComponentParameter(42, "Glyph", AddGlyph);
                    __builder2.AddComponentParameter(43, "Label", (string)L["Verb_Model"]);
                    // Permitted comes from the role-based flag and Disabled from the engineering
                    // lock. The two are kept separate so a command can be visible but blocked
                    // (permitted and locked) or not permitted at all. The tooltip carries the
                    // reason.
                    __builder2.AddComponentParameter(44, "Permitted", CanManageModels);
                    __builder2.AddComponentParameter(45, "Disabled", EngineeringLocked);
                    __builder2.AddComponentParameter(46, "Tooltip", ManageBlockReason);
                    __builder2.AddComponentParameter(47, "OnClick", EventCallback.Factory.Create(this, NewModelAsync));
                    __builder2.CloseComponent();
                    break;
                // A selected folder gets three commands in a fixed order: create an item in it,
                // create a subfolder, and rename it.
                case ProcessNodeKind.Folder:
                    __builder2.OpenComponent<ToolbarButton>(48);
                    __builder2.AddComponentParameter(49, "Glyph", AddGlyph);
                    // The label of the first button is SelectedFolderCreateLabel rather than a
                    // fixed resource, so its text follows the selected folder.
                    __builder2.AddComponentParameter(50, "Label", SelectedFolderCreateLabel);
                    __builder2.AddComponentParameter(51, "Permitted", CanManageModels);
                    __builder2.AddComponentParameter(52, "Disabled", EngineeringLocked);
                    __builder2.AddComponentParameter(53, "Tooltip", ManageBlockReason);
                    __builder2.AddComponentParameter(54, "OnClick", EventCallback.Factory.Create(this, NewInSelectedFolderAsync));
                    __builder2.CloseComponent();
                    // This whitespace text separates the first two folder buttons. The rename
                    // button follows the subfolder button with no text node between them.
                    __builder2.AddMarkupContent(55, "\r\n                ");
                    __builder2.OpenComponent<ToolbarButton>(56);
                    __builder2.AddComponentParameter(57, "Glyph", AddGlyph);
                    __builder2.AddComponentParameter(58, "Label", (string)L["Verb_Folder"]);
                    __builder2.AddComponentParameter(59, "Permitted", CanManageModels);
                    // Subfolder creation is also disabled when CanNestInSelectedFolder is false.
                    // With the lock off but nesting refused, Disabled is false || true, which is
                    // true.
                    __builder2.AddComponentParameter(60, "Disabled", EngineeringLocked || !CanNestInSelectedFolder);
                    // ManageBlockReason wins when it is non-null. Only when it is null does
                    // FolderNestBlockReason become the tooltip. A user blocked for both reasons
                    // therefore sees only the manage reason.
                    __builder2.AddComponentParameter(61, "Tooltip", ManageBlockReason ?? FolderNestBlockReason);
                    __builder2.AddComponentParameter(62, "OnClick", EventCallback.Factory.Create(this, NewFolderInSelectedFolderAsync));
                    __builder2.CloseComponent();
                    __builder2.OpenComponent<ToolbarButton>(63);
                    __builder2.AddComponentParameter(64, "Glyph", RenameGlyph);
                    __builder2.AddComponentParameter(65, "Label", (string)L["Verb_RenameFolder"]);
                    __builder2.AddComponentParameter(66, "Permitted", CanManageModels);
                    __builder2.AddComponentParameter(67, "Disabled", EngineeringLocked);
                    __builder2.AddComponentParameter(68, "Tooltip", ManageBlockReason);
                    // The lambda reads the _selected field when the button is clicked, not when
                    // the toolbar was rendered. StartFolderRename therefore gets whatever node is
                    // selected at click time. The same holds for every later lambda that reads
                    // _selected.
                    __builder2.AddComponentParameter(69, "OnClick", EventCallback.Factory.Create(this, () => StartFolderRename(_selected)));
                    __builder2.CloseComponent();
                    break;
                // In a report-sample group, the "new report" command calls NewTemplateAsync. That
                // method gets no group argument here.
                case ProcessNodeKind.ReportSampleGroup:
                    __builder2.OpenComponent<ToolbarButton>(70);
                    __builder2.AddComponentParameter(71, "Glyph", AddGlyph);
                    __builder2.AddComponentParameter(72, "Label", (string)L["Verb_Report"]);
                    __builder2.AddComponentParameter(73, "Permitted", CanManageModels);
                    __builder2.AddComponentParameter(74, "Disabled", EngineeringLocked);
                    __builder2.AddComponentParameter(75, "Tooltip", ManageBlockReason);
                    __builder2.AddComponentParameter(76, "OnClick", EventCallback.Factory.Create(this, NewTemplateAsync));
                    __builder2.CloseComponent();
                    break;
                // Report samples use the ReportSampleCommand component instead of a plain button.
                // It gets the report itself and is blocked by EngineeringSituationReason rather
                // than ManageBlockReason.
                case ProcessNodeKind.ReportSample:
                    __builder2.OpenComponent<ReportSampleCommand>(77);
                    // This relies on Report being set on nodes of the ReportSample kind, because
                    // it is passed straight through without a check.
                    __builder2.AddComponentParameter(78, "Template", _selected.Report);
                    __builder2.AddComponentParameter(79, "Permitted", CanManageModels);
                    __builder2.AddComponentParameter(80, "Disabled", EngineeringLocked);
                    __builder2.AddComponentParameter(81, "BlockReason", EngineeringSituationReason);
                    // Blazor invokes the capture when this component instance is created, which
                    // stores it in _reportSample. Selecting another kind removes the component,
                    // but this method does not reset the field, so it keeps the last captured
                    // instance.
                    __builder2.AddComponentReferenceCapture(82, __value => _reportSample = (ReportSampleCommand)__value);
                    __builder2.CloseComponent();
                    break;
                // A label template group offers "new label" through NewLabelTemplateAsync, gated
                // like the other model-management commands.
                case ProcessNodeKind.LabelTemplateGroup:
                    __builder2.OpenComponent<ToolbarButton>(83);
                    __builder2.AddComponentParameter(84, "Glyph", AddGlyph);
                    __builder2.AddComponentParameter(85, "Label", (string)L["Verb_Label"]);
                    __builder2.AddComponentParameter(86, "Permitted", CanManageModels);
                    __builder2.AddComponentParameter(87, "Disabled", EngineeringLocked);
                    __builder2.AddComponentParameter(88, "Tooltip", ManageBlockReason);
                    __builder2.AddComponentParameter(89, "OnClick", EventCallback.Factory.Create(this, NewLabelTemplateAsync));
                    __builder2.CloseComponent();
                    break;
                // A selected model gets a copy command on the left and its delete command on the
                // right. CopySelectedModelAsync gets no argument and works from page state.
                case ProcessNodeKind.Model:
                    __builder2.OpenComponent<ToolbarButton>(90);
                    __builder2.AddComponentParameter(91, "Glyph", CopyGlyph);
                    __builder2.AddComponentParameter(92, "Label", (string)L["Verb_CopyModel"]);
                    __builder2.AddComponentParameter(93, "Permitted", CanManageModels);
                    __builder2.AddComponentParameter(94, "Disabled", EngineeringLocked);
                    __builder2.AddComponentParameter(95, "Tooltip", ManageBlockReason);
                    __builder2.AddComponentParameter(96, "OnClick", EventCallback.Factory.Create(this, CopySelectedModelAsync));
                    __builder2.CloseComponent();
                    break;
                // This group and the procedure, datalog, recipe, evaluation, occurrence and action
                // groups below are gated by CanEditRecipes and EditRecipesBlockReason, not by
                // model management.
                case ProcessNodeKind.AliasSetGroup:
                    __builder2.OpenComponent<ToolbarButton>(97);
                    __builder2.AddComponentParameter(98, "Glyph", AddGlyph);
                    __builder2.AddComponentParameter(99, "Label", (string)L["Verb_AliasSet"]);
                    __builder2.AddComponentParameter(100, "Permitted", CanEditRecipes);
                    __builder2.AddComponentParameter(101, "Disabled", EngineeringLocked);
                    __builder2.AddComponentParameter(102, "Tooltip", EditRecipesBlockReason);
                    // The new alias set goes to the model the group node belongs to.
                    // _selected.Model is read at click time.
                    __builder2.AddComponentParameter(103, "OnClick", EventCallback.Factory.Create(this, () => AddAliasSetAsync(_selected.Model)));
                    __builder2.CloseComponent();
                    break;
                // Unit groups get the UnitsBatchCommands component with the folder node. No
                // Permitted or Disabled value is passed here, so any gating is left to that
                // component.
                case ProcessNodeKind.UnitGroup:
                    __builder2.OpenComponent<UnitsBatchCommands>(104);
                    __builder2.AddComponentParameter(105, "Folder", _selected);
                    // The captured instance is stored in _unitsBatch under the same rules as
                    // _reportSample: it is set when an instance is created and not cleared by this
                    // method.
                    __builder2.AddComponentReferenceCapture(106, __value => _unitsBatch = (UnitsBatchCommands)__value);
                    __builder2.CloseComponent();
                    break;
                // The new procedure is added to the selected group's model, with the
                // recipe-editing gate.
                case ProcessNodeKind.ProcedureGroup:
                    __builder2.OpenComponent<ToolbarButton>(107);
                    __builder2.AddComponentParameter(108, "Glyph", AddGlyph);
                    __builder2.AddComponentParameter(109, "Label", (string)L["Verb_Procedure"]);
                    __builder2.AddComponentParameter(110, "Permitted", CanEditRecipes);
                    __builder2.AddComponentParameter(111, "Disabled", EngineeringLocked);
                    __builder2.AddComponentParameter(112, "Tooltip", EditRecipesBlockReason);
                    __builder2.AddComponentParameter(113, "OnClick", EventCallback.Factory.Create(this, () => AddProcedureAsync(_selected.Model)));
                    __builder2.CloseComponent();
                    break;
                // The new datalog is added to the selected group's model, with the recipe-editing
                // gate.
                case ProcessNodeKind.DatalogGroup:
                    __builder2.OpenComponent<ToolbarButton>(114);
                    __builder2.AddComponentParameter(115, "Glyph", AddGlyph);
                    __builder2.AddComponentParameter(116, "Label", (string)L["Verb_Datalog"]);
                    __builder2.AddComponentParameter(117, "Permitted", CanEditRecipes);
                    __builder2.AddComponentParameter(118, "Disabled", EngineeringLocked);
                    __builder2.AddComponentParameter(119, "Tooltip", EditRecipesBlockReason);
                    __builder2.AddComponentParameter(120, "OnClick", EventCallback.Factory.Create(this, () => AddDatalogAsync(_selected.Model)));
                    __builder2.CloseComponent();
                    break;
                // Dashboards in a group are created through NewModelScreenInSelectedAsync under
                // the model-management gate. The method reads the selection itself instead of
                // taking the node.
                case ProcessNodeKind.ModelScreenGroup:
                    __builder2.OpenComponent<ToolbarButton>(121);
                    __builder2.AddComponentParameter(122, "Glyph", AddGlyph);
                    __builder2.AddComponentParameter(123, "Label", (string)L["Verb_Dashboard"]);
                    __builder2.AddComponentParameter(124, "Permitted", CanManageModels);
                    __builder2.AddComponentParameter(125, "Disabled", EngineeringLocked);
                    __builder2.AddComponentParameter(126, "Tooltip", ManageBlockReason);
                    __builder2.AddComponentParameter(127, "OnClick", EventCallback.Factory.Create(this, NewModelScreenInSelectedAsync));
                    __builder2.CloseComponent();
                    break;
                // A view group offers a "new panel" command that adds a view to the group's model.
                case ProcessNodeKind.ViewGroup:
                    __builder2.OpenComponent<ToolbarButton>(128);
                    __builder2.AddComponentParameter(129, "Glyph", AddGlyph);
                    __builder2.AddComponentParameter(130, "Label", (string)L["Verb_Panel"]);
                    __builder2.AddComponentParameter(131, "Permitted", CanManageModels);
                    __builder2.AddComponentParameter(132, "Disabled", EngineeringLocked);
                    __builder2.AddComponentParameter(133, "Tooltip", ManageBlockReason);
                    __builder2.AddComponentParameter(134, "OnClick", EventCallback.Factory.Create(this, () => AddViewAsync(_selected.Model)));
                    __builder2.CloseComponent();
                    break;
                // A single view gets a switch instead of a button. Value shows SelectedViewOnHome
                // and ValueChanged reports the user's toggle. No Disabled value is passed;
                // blocking is expressed through BlockReason.
                case ProcessNodeKind.ModelView:
                    __builder2.OpenComponent<ToolbarSwitch>(135);
                    __builder2.AddComponentParameter(136, "Label", (string)L["Verb_ShowOnView"]);
                    __builder2.AddComponentParameter(137, "Permitted", CanManageModels);
                    __builder2.AddComponentParameter(138, "Value", SelectedViewOnHome);
                    // The switch receives the requested bool. The displayed Value changes only
                    // after SetSelectedViewOnHomeAsync has updated what SelectedViewOnHome reads
                    // and the page has re-rendered.
                    __builder2.AddComponentParameter(139, "ValueChanged", EventCallback.Factory.Create<bool>(this, SetSelectedViewOnHomeAsync));
                    __builder2.AddComponentParameter(140, "Tooltip", SelectedViewHomeTooltip);
                    __builder2.AddComponentParameter(141, "BlockReason", HomeSwitchBlockReason);
                    __builder2.CloseComponent();
                    break;
                // A dashboard gets two controls: an edit button gated by CanAuthorDashboards, and
                // the same "show on view" switch as views, bound to the screen's own home state.
                case ProcessNodeKind.ModelScreen:
                    __builder2.OpenComponent<ToolbarButton>(142);
                    __builder2.AddComponentParameter(143, "Glyph", EditScreenGlyph);
                    __builder2.AddComponentParameter(144, "Label", (string)L["Verb_EditDashboard"]);
                    __builder2.AddComponentParameter(145, "Permitted", CanAuthorDashboards);
                    __builder2.AddComponentParameter(146, "Disabled", EngineeringLocked);
                    __builder2.AddComponentParameter(147, "Tooltip", EditModelScreenBlockReason);
                    // EditSelectedModelScreen starts editing. The page is then expected to set
                    // _editingScreen, which makes the DetailColumns slot below render the editor.
                    __builder2.AddComponentParameter(148, "OnClick", EventCallback.Factory.Create(this, EditSelectedModelScreen));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(149, "\r\n                ");
                    __builder2.OpenComponent<ToolbarSwitch>(150);
                    __builder2.AddComponentParameter(151, "Label", (string)L["Verb_ShowOnView"]);
                    __builder2.AddComponentParameter(152, "Permitted", CanManageModels);
                    // The screen's switch reads SelectedScreenOnHome and writes through
                    // SetSelectedModelScreenOnHomeAsync. It shares HomeSwitchBlockReason with the
                    // view switch.
                    __builder2.AddComponentParameter(153, "Value", SelectedScreenOnHome);
                    __builder2.AddComponentParameter(154, "ValueChanged", EventCallback.Factory.Create<bool>(this, SetSelectedModelScreenOnHomeAsync));
                    __builder2.AddComponentParameter(155, "Tooltip", SelectedScreenHomeTooltip);
                    __builder2.AddComponentParameter(156, "BlockReason", HomeSwitchBlockReason);
                    __builder2.CloseComponent();
                    break;
                // A recipe group offers "new recipe" for the group's model under the
                // recipe-editing gate.
                case ProcessNodeKind.RecipeGroup:
                    __builder2.OpenComponent<ToolbarButton>(157);
                    __builder2.AddComponentParameter(158, "Glyph", AddGlyph);
                    __builder2.AddComponentParameter(159, "Label", (string)L["Verb_Recipe"]);
                    __builder2.AddComponentParameter(160, "Permitted", CanEditRecipes);
                    __builder2.AddComponentParameter(161, "Disabled", EngineeringLocked);
                    __builder2.AddComponentParameter(162, "Tooltip", EditRecipesBlockReason);
                    __builder2.AddComponentParameter(163, "OnClick", EventCallback.Factory.Create(this, () => AddRecipeAsync(_selected.Model)));
                    __builder2.CloseComponent();
                    break;
                // An evaluation group offers "new evaluation" for the group's model.
                case ProcessNodeKind.EvaluationGroup:
                    __builder2.OpenComponent<ToolbarButton>(164);
                    __builder2.AddComponentParameter(165, "Glyph", AddGlyph);
                    __builder2.AddComponentParameter(166, "Label", (string)L["Verb_Evaluation"]);
                    __builder2.AddComponentParameter(167, "Permitted", CanEditRecipes);
                    __builder2.AddComponentParameter(168, "Disabled", EngineeringLocked);
                    __builder2.AddComponentParameter(169, "Tooltip", EditRecipesBlockReason);
                    __builder2.AddComponentParameter(170, "OnClick", EventCallback.Factory.Create(this, () => AddEvaluationAsync(_selected.Model)));
                    __builder2.CloseComponent();
                    break;
                // An occurrence group offers "new occurrence" for the group's model.
                case ProcessNodeKind.OccurrenceGroup:
                    __builder2.OpenComponent<ToolbarButton>(171);
                    __builder2.AddComponentParameter(172, "Glyph", AddGlyph);
                    __builder2.AddComponentParameter(173, "Label", (string)L["Verb_Occurrence"]);
                    __builder2.AddComponentParameter(174, "Permitted", CanEditRecipes);
                    __builder2.AddComponentParameter(175, "Disabled", EngineeringLocked);
                    __builder2.AddComponentParameter(176, "Tooltip", EditRecipesBlockReason);
                    __builder2.AddComponentParameter(177, "OnClick", EventCallback.Factory.Create(this, () => AddOccurrenceAsync(_selected.Model)));
                    __builder2.CloseComponent();
                    break;
                // An action group offers "new action" for the group's model. Commands are added
                // from a single action node, as in the next case.
                case ProcessNodeKind.ActionGroup:
                    __builder2.OpenComponent<ToolbarButton>(178);
                    __builder2.AddComponentParameter(179, "Glyph", AddGlyph);
                    __builder2.AddComponentParameter(180, "Label", (string)L["Verb_Action"]);
                    __builder2.AddComponentParameter(181, "Permitted", CanEditRecipes);
                    __builder2.AddComponentParameter(182, "Disabled", EngineeringLocked);
                    __builder2.AddComponentParameter(183, "Tooltip", EditRecipesBlockReason);
                    __builder2.AddComponentParameter(184, "OnClick", EventCallback.Factory.Create(this, () => AddActionAsync(_selected.Model)));
                    __builder2.CloseComponent();
                    break;
                // A single action gets "new command". Both the model and the action are read from
                // _selected when clicked, so the command is added under that action.
                case ProcessNodeKind.Action:
                    __builder2.OpenComponent<ToolbarButton>(185);
                    __builder2.AddComponentParameter(186, "Glyph", AddGlyph);
                    __builder2.AddComponentParameter(187, "Label", (string)L["Verb_Command"]);
                    __builder2.AddComponentParameter(188, "Permitted", CanEditRecipes);
                    __builder2.AddComponentParameter(189, "Disabled", EngineeringLocked);
                    __builder2.AddComponentParameter(190, "Tooltip", EditRecipesBlockReason);
                    __builder2.AddComponentParameter(191, "OnClick", EventCallback.Factory.Create(this, () => AddCommandAsync(_selected.Model, _selected.Action)));
                    __builder2.CloseComponent();
                    break;
            }
        }));
        // The right toolbar holds only destructive commands, each marked Danger. Kinds with no
        // case, including every group kind, get an empty right toolbar.
        __builder.AddAttribute(192, "ToolbarRight", (RenderFragment)(__builder2 =>
        {
            // The switch is repeated on the same nullable kind, so a null selection leaves this
            // side empty as well.
            switch (_selected?.Kind)
            {
                case ProcessNodeKind.Folder:
                    __builder2.OpenComponent<ToolbarButton>(193);
                    __builder2.AddComponentParameter(194, "Glyph", DeleteGlyph);
                    __builder2.AddComponentParameter(195, "Label", (string)L["Verb_RemoveFolder"]);
                    __builder2.AddComponentParameter(196, "Danger", true);
                    __builder2.AddComponentParameter(197, "Permitted", CanManageModels);
                    __builder2.AddComponentParameter(198, "Disabled", EngineeringLocked);
                    __builder2.AddComponentParameter(199, "Tooltip", ManageBlockReason);
                    // The folder node itself is passed to RemoveFolderAsync, read from the field
                    // when the button is pressed.
                    __builder2.AddComponentParameter(200, "OnClick", EventCallback.Factory.Create(this, () => RemoveFolderAsync(_selected)));
                    __builder2.CloseComponent();
                    break;
                case ProcessNodeKind.ReportSample:
                    __builder2.OpenComponent<ToolbarButton>(201);
                    __builder2.AddComponentParameter(202, "Glyph", DeleteGlyph);
                    __builder2.AddComponentParameter(203, "Label", (string)L["Verb_DeleteReport"]);
                    __builder2.AddComponentParameter(204, "Danger", true);
                    __builder2.AddComponentParameter(205, "Permitted", CanManageModels);
                    __builder2.AddComponentParameter(206, "Disabled", EngineeringLocked);
                    __builder2.AddComponentParameter(207, "Tooltip", ManageBlockReason);
                    // Deleting a report passes the report object, not the node. This matches the
                    // OnRemove adapter used in the report group's overview panel.
                    __builder2.AddComponentParameter(208, "OnClick", EventCallback.Factory.Create(this, () => DeleteTemplateAsync(_selected.Report)));
                    __builder2.CloseComponent();
                    break;
                case ProcessNodeKind.LabelTemplate:
                    __builder2.OpenComponent<ToolbarButton>(209);
                    __builder2.AddComponentParameter(210, "Glyph", DeleteGlyph);
                    __builder2.AddComponentParameter(211, "Label", (string)L["Verb_DeleteLabel"]);
                    __builder2.AddComponentParameter(212, "Danger", true);
                    __builder2.AddComponentParameter(213, "Permitted", CanManageModels);
                    __builder2.AddComponentParameter(214, "Disabled", EngineeringLocked);
                    __builder2.AddComponentParameter(215, "Tooltip", ManageBlockReason);
                    // The label template is passed by its Label property, in the same way the
                    // label group's overview adapts nodes for removal.
                    __builder2.AddComponentParameter(216, "OnClick", EventCallback.Factory.Create(this, () => DeleteLabelTemplateAsync(_selected.Label)));
                    __builder2.CloseComponent();
                    break;
                case ProcessNodeKind.Model:
                    __builder2.OpenComponent<ToolbarButton>(217);
                    __builder2.AddComponentParameter(218, "Glyph", DeleteGlyph);
                    __builder2.AddComponentParameter(219, "Label", (string)L["Verb_DeleteModel"]);
                    __builder2.AddComponentParameter(220, "Danger", true);
                    __builder2.AddComponentParameter(221, "Permitted", CanManageModels);
                    __builder2.AddComponentParameter(222, "Disabled", EngineeringLocked);
                    __builder2.AddComponentParameter(223, "Tooltip", ManageBlockReason);
                    // Model deletion calls DeleteModelAsync with no argument, unlike most delete
                    // commands. The overview panel's remove action uses DeleteModelNodeAsync with
                    // a node instead.
                    __builder2.AddComponentParameter(224, "OnClick", EventCallback.Factory.Create(this, DeleteModelAsync));
                    __builder2.CloseComponent();
                    break;
                case ProcessNodeKind.Procedure:
                    __builder2.OpenComponent<ToolbarButton>(225);
                    __builder2.AddComponentParameter(226, "Glyph", DeleteGlyph);
                    __builder2.AddComponentParameter(227, "Label", (string)L["Verb_RemoveProcedure"]);
                    __builder2.AddComponentParameter(228, "Danger", true);
                    __builder2.AddComponentParameter(229, "Permitted", CanEditRecipes);
                    __builder2.AddComponentParameter(230, "Disabled", EngineeringLocked);
                    __builder2.AddComponentParameter(231, "Tooltip", EditRecipesBlockReason);
                    // Procedure, datalog, view, recipe, evaluation, occurrence, action and alias
                    // set deletions all go through the shared RemoveNodeAsync with the node. That
                    // method has to handle all eight kinds.
                    __builder2.AddComponentParameter(232, "OnClick", EventCallback.Factory.Create(this, () => RemoveNodeAsync(_selected)));
                    __builder2.CloseComponent();
                    break;
                case ProcessNodeKind.Datalog:
                    __builder2.OpenComponent<ToolbarButton>(233);
                    __builder2.AddComponentParameter(234, "Glyph", DeleteGlyph);
                    __builder2.AddComponentParameter(235, "Label", (string)L["Verb_RemoveDatalog"]);
                    __builder2.AddComponentParameter(236, "Danger", true);
                    __builder2.AddComponentParameter(237, "Permitted", CanEditRecipes);
                    __builder2.AddComponentParameter(238, "Disabled", EngineeringLocked);
                    __builder2.AddComponentParameter(239, "Tooltip", EditRecipesBlockReason);
                    __builder2.AddComponentParameter(240, "OnClick", EventCallback.Factory.Create(this, () => RemoveNodeAsync(_selected)));
                    __builder2.CloseComponent();
                    break;
                // Dashboards are removed through RemoveModelScreenAsync rather than
                // RemoveNodeAsync, with the model-management gate. The group overview's remove
                // action uses the same method.
                case ProcessNodeKind.ModelScreen:
                    __builder2.OpenComponent<ToolbarButton>(241);
                    __builder2.AddComponentParameter(242, "Glyph", DeleteGlyph);
                    __builder2.AddComponentParameter(243, "Label", (string)L["Verb_RemoveDashboard"]);
                    __builder2.AddComponentParameter(244, "Danger", true);
                    __builder2.AddComponentParameter(245, "Permitted", CanManageModels);
                    __builder2.AddComponentParameter(246, "Disabled", EngineeringLocked);
                    __builder2.AddComponentParameter(247, "Tooltip", ManageBlockReason);
                    __builder2.AddComponentParameter(248, "OnClick", EventCallback.Factory.Create(this, () => RemoveModelScreenAsync(_selected)));
                    __builder2.CloseComponent();
                    break;
                // View removal uses the generic RemoveNodeAsync but is gated by CanManageModels,
                // unlike the recipe-gated kinds around it.
                case ProcessNodeKind.ModelView:
                    __builder2.OpenComponent<ToolbarButton>(249);
                    __builder2.AddComponentParameter(250, "Glyph", DeleteGlyph);
                    __builder2.AddComponentParameter(251, "Label", (string)L["Verb_RemovePanel"]);
                    __builder2.AddComponentParameter(252, "Danger", true);
                    __builder2.AddComponentParameter(253, "Permitted", CanManageModels);
                    __builder2.AddComponentParameter(254, "Disabled", EngineeringLocked);
                    __builder2.AddComponentParameter(255, "Tooltip", ManageBlockReason);
                    __builder2.AddComponentParameter(256, "OnClick", EventCallback.Factory.Create(this, () => RemoveNodeAsync(_selected)));
                    __builder2.CloseComponent();
                    break;
                case ProcessNodeKind.Recipe:
                    __builder2.OpenComponent<ToolbarButton>(257);
                    __builder2.AddComponentParameter(258, "Glyph", DeleteGlyph);
                    __builder2.AddComponentParameter(259, "Label", (string)L["Verb_RemoveRecipe"]);
                    __builder2.AddComponentParameter(260, "Danger", true);
                    __builder2.AddComponentParameter(261, "Permitted", CanEditRecipes);
                    __builder2.AddComponentParameter(262, "Disabled", EngineeringLocked);
                    __builder2.AddComponentParameter(263, "Tooltip", EditRecipesBlockReason);
                    __builder2.AddComponentParameter(264, "OnClick", EventCallback.Factory.Create(this, () => RemoveNodeAsync(_selected)));
                    __builder2.CloseComponent();
                    break;
                case ProcessNodeKind.Evaluation:
                    __builder2.OpenComponent<ToolbarButton>(265);
                    __builder2.AddComponentParameter(266, "Glyph", DeleteGlyph);
                    __builder2.AddComponentParameter(267, "Label", (string)L["Verb_RemoveEvaluation"]);
                    __builder2.AddComponentParameter(268, "Danger", true);
                    __builder2.AddComponentParameter(269, "Permitted", CanEditRecipes);
                    __builder2.AddComponentParameter(270, "Disabled", EngineeringLocked);
                    __builder2.AddComponentParameter(271, "Tooltip", EditRecipesBlockReason);
                    __builder2.AddComponentParameter(272, "OnClick", EventCallback.Factory.Create(this, () => RemoveNodeAsync(_selected)));
                    __builder2.CloseComponent();
                    break;
                case ProcessNodeKind.Occurrence:
                    __builder2.OpenComponent<ToolbarButton>(273);
                    __builder2.AddComponentParameter(274, "Glyph", DeleteGlyph);
                    __builder2.AddComponentParameter(275, "Label", (string)L["Verb_RemoveOccurrence"]);
                    __builder2.AddComponentParameter(276, "Danger", true);
                    __builder2.AddComponentParameter(277, "Permitted", CanEditRecipes);
                    __builder2.AddComponentParameter(278, "Disabled", EngineeringLocked);
                    __builder2.AddComponentParameter(279, "Tooltip", EditRecipesBlockReason);
                    __builder2.AddComponentParameter(280, "OnClick", EventCallback.Factory.Create(this, () => RemoveNodeAsync(_selected)));
                    __builder2.CloseComponent();
                    break;
                case ProcessNodeKind.Action:
                    __builder2.OpenComponent<ToolbarButton>(281);
                    __builder2.AddComponentParameter(282, "Glyph", DeleteGlyph);
                    __builder2.AddComponentParameter(283, "Label", (string)L["Verb_RemoveAction"]);
                    __builder2.AddComponentParameter(284, "Danger", true);
                    __builder2.AddComponentParameter(285, "Permitted", CanEditRecipes);
                    __builder2.AddComponentParameter(286, "Disabled", EngineeringLocked);
                    __builder2.AddComponentParameter(287, "Tooltip", EditRecipesBlockReason);
                    __builder2.AddComponentParameter(288, "OnClick", EventCallback.Factory.Create(this, () => RemoveNodeAsync(_selected)));
                    __builder2.CloseComponent();
                    break;
                case ProcessNodeKind.AliasSet:
                    __builder2.OpenComponent<ToolbarButton>(289);
                    __builder2.AddComponentParameter(290, "Glyph", DeleteGlyph);
                    __builder2.AddComponentParameter(291, "Label", (string)L["Verb_RemoveAliasSet"]);
                    __builder2.AddComponentParameter(292, "Danger", true);
                    __builder2.AddComponentParameter(293, "Permitted", CanEditRecipes);
                    __builder2.AddComponentParameter(294, "Disabled", EngineeringLocked);
                    __builder2.AddComponentParameter(295, "Tooltip", EditRecipesBlockReason);
                    __builder2.AddComponentParameter(296, "OnClick", EventCallback.Factory.Create(this, () => RemoveNodeAsync(_selected)));
                    __builder2.CloseComponent();
                    break;
            }
        }));
        // The detail pane picks one panel per kind. Many cases call SetKey: a key tied to an
        // entity id keeps one panel instance for that entity, and any other key forces a fresh
        // instance when the key changes.
        __builder.AddAttribute(297, "Detail", (RenderFragment)(__builder2 =>
        {
            switch (_selected?.Kind)
            {
                case ProcessNodeKind.Models:
                    // Only this case wraps its panel in a plain div, carrying a data-tour
                    // attribute that gives the element a fixed marker in the DOM.
                    __builder2.OpenElement(298, "div");
                    __builder2.AddAttribute(299, "data-tour", "process-run");
                    __builder2.OpenComponent<FolderOverviewPanel>(300);
                    __builder2.AddComponentParameter(301, "Folder", _selected);
                    __builder2.AddComponentParameter(302, "Title", (string)L["Category_Models"]);
                    __builder2.AddComponentParameter(303, "Sub", (string)L["Group_ModelsSub"]);
                    __builder2.AddComponentParameter(304, "EmptyText", (string)L["Group_ModelsEmpty"]);
                    __builder2.AddComponentParameter(305, "OpenNode", EventCallback.Factory.Create<ProcessNode>(this, OpenChildAsync));
                    // IsMarkedNode is passed as a method group, so the panel can ask the page
                    // whether each child is marked.
                    __builder2.AddComponentParameter(306, "IsMarked", (Func<ProcessNode, bool>)IsMarkedNode);
                    // Children removed from the Models overview go to DeleteModelNodeAsync, which
                    // takes the node. The toolbar's DeleteModelAsync is a separate path.
                    __builder2.AddComponentParameter(307, "OnRemove", EventCallback.Factory.Create<ProcessNode>(this, DeleteModelNodeAsync));
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                    break;
                // Report groups have a detail panel but no toolbar commands on either side.
                case ProcessNodeKind.ReportGroup:
                    __builder2.OpenComponent<TemplatesPanel>(308);
                    __builder2.AddComponentParameter(309, "Node", _selected);
                    __builder2.AddComponentParameter(310, "OpenNode", EventCallback.Factory.Create<ProcessNode>(this, OpenChildAsync));
                    // The key is the node instance. If the user selects another report group, the
                    // key differs and the old TemplatesPanel is discarded rather than reused with
                    // new parameters. The same happens if the tree rebuilds the node as a new
                    // object.
                    __builder2.SetKey(_selected);
                    __builder2.CloseComponent();
                    break;
                // Folders are not keyed, so moving between folders reuses the same
                // FolderOverviewPanel instance and only updates its parameters. Any state kept
                // inside the panel carries over.
                case ProcessNodeKind.Folder:
                    __builder2.OpenComponent<FolderOverviewPanel>(311);
                    __builder2.AddComponentParameter(312, "Folder", _selected);
                    __builder2.AddComponentParameter(313, "Title", _selected.DisplayName(L));
                    __builder2.AddComponentParameter(314, "Sub", SelectedFolderSub);
                    __builder2.AddComponentParameter(315, "EmptyText", (string)L["Group_FolderEmpty"]);
                    __builder2.AddComponentParameter(316, "OpenNode", EventCallback.Factory.Create<ProcessNode>(this, OpenChildAsync));
                    __builder2.AddComponentParameter(317, "IsMarked", (Func<ProcessNode, bool>)IsMarkedNode);
                    __builder2.AddComponentParameter(318, "OnRemove", EventCallback.Factory.Create<ProcessNode>(this, RemoveFolderChildAsync));
                    __builder2.CloseComponent();
                    break;
                // The histories panel takes no parameters from this page.
                case ProcessNodeKind.Histories:
                    __builder2.OpenComponent<HistoriesPanel>(319);
                    __builder2.CloseComponent();
                    break;
                case ProcessNodeKind.ReportSampleGroup:
                    __builder2.OpenComponent<FolderOverviewPanel>(320);
                    __builder2.AddComponentParameter(321, "Folder", _selected);
                    __builder2.AddComponentParameter(322, "Title", (string)L["Category_Reports"]);
                    __builder2.AddComponentParameter(323, "Sub", (string)L["Group_ReportsSub"]);
                    __builder2.AddComponentParameter(324, "EmptyText", (string)L["Group_ReportsEmpty"]);
                    __builder2.AddComponentParameter(325, "OpenNode", EventCallback.Factory.Create<ProcessNode>(this, OpenChildAsync));
                    __builder2.AddComponentParameter(326, "IsMarked", (Func<ProcessNode, bool>)IsMarkedNode);
                    // The lambda adapts the panel's node argument to the report that
                    // DeleteTemplateAsync expects.
                    __builder2.AddComponentParameter(327, "OnRemove", EventCallback.Factory.Create<ProcessNode>(this, n => DeleteTemplateAsync(n.Report)));
                    __builder2.CloseComponent();
                    break;
                case ProcessNodeKind.ReportSample:
                    __builder2.OpenComponent<ReportPanel>(328);
                    __builder2.AddComponentParameter(329, "Template", _selected.Report);
                    // Keying by the report's Id keeps the panel when the node is rebuilt for the
                    // same report, and replaces it when a different report is selected. Report A
                    // with Id 1 to report B with Id 2 changes the key and gives a new instance.
                    __builder2.SetKey(_selected.Report.Id);
                    __builder2.CloseComponent();
                    break;
                case ProcessNodeKind.LabelTemplateGroup:
                    __builder2.OpenComponent<FolderOverviewPanel>(330);
                    __builder2.AddComponentParameter(331, "Folder", _selected);
                    __builder2.AddComponentParameter(332, "Title", (string)L["Category_Labels"]);
                    __builder2.AddComponentParameter(333, "Sub", (string)L["Group_LabelsSub"]);
                    __builder2.AddComponentParameter(334, "EmptyText", (string)L["Group_LabelsEmpty"]);
                    __builder2.AddComponentParameter(335, "OpenNode", EventCallback.Factory.Create<ProcessNode>(this, OpenChildAsync));
                    __builder2.AddComponentParameter(336, "IsMarked", (Func<ProcessNode, bool>)IsMarkedNode);
                    // Label removal from the overview adapts the node to its Label, like the
                    // report case.
                    __builder2.AddComponentParameter(337, "OnRemove", EventCallback.Factory.Create<ProcessNode>(this, n => DeleteLabelTemplateAsync(n.Label)));
                    __builder2.CloseComponent();
                    break;
                case ProcessNodeKind.LabelTemplate:
                    __builder2.OpenComponent<LabelTemplatePanel>(338);
                    __builder2.AddComponentParameter(339, "Template", _selected.Label);
                    // The label editor is disabled while EngineeringLocked is true, and it is
                    // keyed by the template's Id.
                    __builder2.AddComponentParameter(340, "Disabled", EngineeringLocked);
                    __builder2.SetKey(_selected.Label.Id);
                    __builder2.CloseComponent();
                    break;
                case ProcessNodeKind.Model:
                    __builder2.OpenComponent<ModelPanel>(341);
                    // The model panel receives the page itself as well as the node, so it can
                    // reach page members directly.
                    __builder2.AddComponentParameter(342, "Page", this);
                    __builder2.AddComponentParameter(343, "Node", _selected);
                    __builder2.AddComponentParameter(344, "OpenNode", EventCallback.Factory.Create<ProcessNode>(this, OpenChildAsync));
                    // Keyed by model Id: going from one model to another replaces the panel, while
                    // a node rebuilt for the same model keeps it.
                    __builder2.SetKey(_selected.Model.Id);
                    __builder2.CloseComponent();
                    break;
                // ModelGroupPanel is shared by the definition, visualization and setup groups.
                // Only title, subtitle and node differ, and each use is keyed by the node
                // instance.
                case ProcessNodeKind.ModelGroup:
                    __builder2.OpenComponent<ModelGroupPanel>(345);
                    __builder2.AddComponentParameter(346, "Node", _selected);
                    __builder2.AddComponentParameter(347, "Title", (string)L["Group_Definition"]);
                    __builder2.AddComponentParameter(348, "Sub", (string)L["Group_DefinitionSub"]);
                    __builder2.AddComponentParameter(349, "OpenNode", EventCallback.Factory.Create<ProcessNode>(this, OpenChildAsync));
                    __builder2.SetKey(_selected);
                    __builder2.CloseComponent();
                    break;
                case ProcessNodeKind.VisualizationGroup:
                    __builder2.OpenComponent<ModelGroupPanel>(350);
                    __builder2.AddComponentParameter(351, "Node", _selected);
                    __builder2.AddComponentParameter(352, "Title", (string)L["Group_Visualization"]);
                    __builder2.AddComponentParameter(353, "Sub", (string)L["Group_VisualizationSub"]);
                    __builder2.AddComponentParameter(354, "OpenNode", EventCallback.Factory.Create<ProcessNode>(this, OpenChildAsync));
                    __builder2.SetKey(_selected);
                    __builder2.CloseComponent();
                    break;
                case ProcessNodeKind.SetupGroup:
                    __builder2.OpenComponent<ModelGroupPanel>(355);
                    __builder2.AddComponentParameter(356, "Node", _selected);
                    __builder2.AddComponentParameter(357, "Title", (string)L["Group_Setup"]);
                    __builder2.AddComponentParameter(358, "Sub", (string)L["Group_SetupSub"]);
                    __builder2.AddComponentParameter(359, "OpenNode", EventCallback.Factory.Create<ProcessNode>(this, OpenChildAsync));
                    __builder2.SetKey(_selected);
                    __builder2.CloseComponent();
                    break;
                // Channels, metadata, automation, productivity and printers each get their own
                // panel, with the page and the model passed in. Each is keyed by the model Id, so
                // the same kind under another model gets a new instance.
                case ProcessNodeKind.Channel:
                    __builder2.OpenComponent<ChannelsPanel>(360);
                    __builder2.AddComponentParameter(361, "Page", this);
                    __builder2.AddComponentParameter(362, "Model", _selected.Model);
                    __builder2.SetKey(_selected.Model.Id);
                    __builder2.CloseComponent();
                    break;
                case ProcessNodeKind.Metadata:
                    __builder2.OpenComponent<MetadataPanel>(363);
                    __builder2.AddComponentParameter(364, "Page", this);
                    __builder2.AddComponentParameter(365, "Model", _selected.Model);
                    __builder2.SetKey(_selected.Model.Id);
                    __builder2.CloseComponent();
                    break;
                case ProcessNodeKind.Automation:
                    __builder2.OpenComponent<AutomationPanel>(366);
                    __builder2.AddComponentParameter(367, "Page", this);
                    __builder2.AddComponentParameter(368, "Model", _selected.Model);
                    __builder2.SetKey(_selected.Model.Id);
                    __builder2.CloseComponent();
                    break;
                case ProcessNodeKind.Productivity:
                    __builder2.OpenComponent<ProductivityPanel>(369);
                    __builder2.AddComponentParameter(370, "Page", this);
                    __builder2.AddComponentParameter(371, "Model", _selected.Model);
                    __builder2.SetKey(_selected.Model.Id);
                    __builder2.CloseComponent();
                    break;
                case ProcessNodeKind.Printers:
                    __builder2.OpenComponent<PrintersPanel>(372);
                    __builder2.AddComponentParameter(373, "Page", this);
                    __builder2.AddComponentParameter(374, "Model", _selected.Model);
                    __builder2.SetKey(_selected.Model.Id);
                    __builder2.CloseComponent();
                    break;
                // The units overview is not keyed, so it is reused across unit groups in the same
                // way as the folder panel.
                case ProcessNodeKind.UnitGroup:
                    __builder2.OpenComponent<UnitsOverviewPanel>(375);
                    __builder2.AddComponentParameter(376, "Folder", _selected);
                    __builder2.AddComponentParameter(377, "OpenNode", EventCallback.Factory.Create<ProcessNode>(this, OpenChildAsync));
                    __builder2.CloseComponent();
                    break;
                // A unit panel is keyed by node instance, so each unit selection or node rebuild
                // creates a new panel.
                case ProcessNodeKind.Unit:
                    __builder2.OpenComponent<UnitPanel>(378);
                    __builder2.AddComponentParameter(379, "Node", _selected);
                    __builder2.AddComponentParameter(380, "OpenNode", EventCallback.Factory.Create<ProcessNode>(this, OpenChildAsync));
                    __builder2.SetKey(_selected);
                    __builder2.CloseComponent();
                    break;
                // Unit views receive the expand and fullscreen glyphs plus page callbacks. The
                // layout toggles run in ToggleExpand and ToggleFullScreen on the page, not in the
                // panel.
                case ProcessNodeKind.UnitView:
                    __builder2.OpenComponent<UnitViewDetailPanel>(381);
                    __builder2.AddComponentParameter(382, "Node", _selected);
                    __builder2.AddComponentParameter(383, "ExpandGlyph", ExpandGlyph);
                    __builder2.AddComponentParameter(384, "FullscreenGlyph", FullscreenGlyph);
                    __builder2.AddComponentParameter(385, "OnToggleExpand", EventCallback.Factory.Create(this, ToggleExpand));
                    __builder2.AddComponentParameter(386, "OnToggleFullScreen", EventCallback.Factory.Create(this, ToggleFullScreen));
                    __builder2.SetKey(_selected);
                    __builder2.CloseComponent();
                    break;
                case ProcessNodeKind.UnitScreen:
                    __builder2.OpenComponent<UnitScreenPanel>(387);
                    __builder2.AddComponentParameter(388, "Node", _selected);
                    __builder2.AddComponentParameter(389, "ExpandGlyph", ExpandGlyph);
                    __builder2.AddComponentParameter(390, "FullscreenGlyph", FullscreenGlyph);
                    __builder2.AddComponentParameter(391, "OnToggleExpand", EventCallback.Factory.Create(this, ToggleExpand));
                    __builder2.AddComponentParameter(392, "OnToggleFullScreen", EventCallback.Factory.Create(this, ToggleFullScreen));
                    // Unit screens are keyed by the screen's Id rather than the node, unlike unit
                    // views, which are keyed by node instance.
                    __builder2.SetKey(_selected.Screen.Id);
                    __builder2.CloseComponent();
                    break;
                // The procedure group overview removes children through RemoveNodeAsync, the same
                // method as the toolbar's remove command for a single procedure.
                case ProcessNodeKind.ProcedureGroup:
                    __builder2.OpenComponent<FolderOverviewPanel>(393);
                    __builder2.AddComponentParameter(394, "Folder", _selected);
                    __builder2.AddComponentParameter(395, "Title", (string)L["Group_Procedures"]);
                    __builder2.AddComponentParameter(396, "Sub", (string)L["Group_ProceduresSub"]);
                    __builder2.AddComponentParameter(397, "EmptyText", (string)L["Group_ProceduresEmpty"]);
                    __builder2.AddComponentParameter(398, "OpenNode", EventCallback.Factory.Create<ProcessNode>(this, OpenChildAsync));
                    __builder2.AddComponentParameter(399, "IsMarked", (Func<ProcessNode, bool>)IsMarkedNode);
                    __builder2.AddComponentParameter(400, "OnRemove", EventCallback.Factory.Create<ProcessNode>(this, RemoveNodeAsync));
                    __builder2.CloseComponent();
                    break;
                case ProcessNodeKind.Procedure:
                    __builder2.OpenComponent<ProcedureDetailPanel>(401);
                    __builder2.AddComponentParameter(402, "Node", _selected);
                    // The procedure detail panel is keyed by the procedure's Id.
                    __builder2.SetKey(_selected.Procedure.Id);
                    __builder2.CloseComponent();
                    break;
                // The datalog group overview has the same shape as the procedure group one, with
                // its own resource keys.
                case ProcessNodeKind.DatalogGroup:
                    __builder2.OpenComponent<FolderOverviewPanel>(403);
                    __builder2.AddComponentParameter(404, "Folder", _selected);
                    __builder2.AddComponentParameter(405, "Title", (string)L["Group_Datalogs"]);
                    __builder2.AddComponentParameter(406, "Sub", (string)L["Group_DatalogsSub"]);
                    __builder2.AddComponentParameter(407, "EmptyText", (string)L["Group_DatalogsEmpty"]);
                    __builder2.AddComponentParameter(408, "OpenNode", EventCallback.Factory.Create<ProcessNode>(this, OpenChildAsync));
                    __builder2.AddComponentParameter(409, "IsMarked", (Func<ProcessNode, bool>)IsMarkedNode);
                    __builder2.AddComponentParameter(410, "OnRemove", EventCallback.Factory.Create<ProcessNode>(this, RemoveNodeAsync));
                    __builder2.CloseComponent();
                    break;
                case ProcessNodeKind.Datalog:
                    __builder2.OpenComponent<DatalogPanel>(411);
                    __builder2.AddComponentParameter(412, "Node", _selected);
                    // The datalog panel is keyed by the datalog's Id.
                    __builder2.SetKey(_selected.Datalog.Id);
                    __builder2.CloseComponent();
                    break;
                // The panel group overview lists views and removes them through RemoveNodeAsync.
                case ProcessNodeKind.ViewGroup:
                    __builder2.OpenComponent<FolderOverviewPanel>(413);
                    __builder2.AddComponentParameter(414, "Folder", _selected);
                    __builder2.AddComponentParameter(415, "Title", (string)L["Group_Panels"]);
                    __builder2.AddComponentParameter(416, "Sub", (string)L["Group_PanelsSub"]);
                    __builder2.AddComponentParameter(417, "EmptyText", (string)L["Group_PanelsEmpty"]);
                    __builder2.AddComponentParameter(418, "OpenNode", EventCallback.Factory.Create<ProcessNode>(this, OpenChildAsync));
                    __builder2.AddComponentParameter(419, "IsMarked", (Func<ProcessNode, bool>)IsMarkedNode);
                    __builder2.AddComponentParameter(420, "OnRemove", EventCallback.Factory.Create<ProcessNode>(this, RemoveNodeAsync));
                    __builder2.CloseComponent();
                    break;
                case ProcessNodeKind.ModelView:
                    __builder2.OpenComponent<ModelViewPanel>(421);
                    __builder2.AddComponentParameter(422, "Node", _selected);
                    // The view panel is keyed by the view's Id.
                    __builder2.SetKey(_selected.View.Id);
                    __builder2.CloseComponent();
                    break;
                case ProcessNodeKind.ModelScreenGroup:
                    __builder2.OpenComponent<FolderOverviewPanel>(423);
                    __builder2.AddComponentParameter(424, "Folder", _selected);
                    __builder2.AddComponentParameter(425, "Title", (string)L["Group_Dashboards"]);
                    __builder2.AddComponentParameter(426, "Sub", (string)L["Group_DashboardsSub"]);
                    __builder2.AddComponentParameter(427, "EmptyText", (string)L["Group_DashboardsEmpty"]);
                    __builder2.AddComponentParameter(428, "OpenNode", EventCallback.Factory.Create<ProcessNode>(this, OpenChildAsync));
                    __builder2.AddComponentParameter(429, "IsMarked", (Func<ProcessNode, bool>)IsMarkedNode);
                    // Dashboard removal from the group overview goes through
                    // RemoveModelScreenAsync, matching the toolbar path for a single dashboard.
                    __builder2.AddComponentParameter(430, "OnRemove", EventCallback.Factory.Create<ProcessNode>(this, RemoveModelScreenAsync));
                    __builder2.CloseComponent();
                    break;
                case ProcessNodeKind.ModelScreen:
                    __builder2.OpenComponent<ModelScreenPanel>(431);
                    __builder2.AddComponentParameter(432, "Node", _selected);
                    // ModelScreenPanel shows the selected dashboard, keyed by the screen's Id.
                    // Editing happens in the separate DashboardEditor in DetailColumns.
                    __builder2.SetKey(_selected.Screen.Id);
                    __builder2.CloseComponent();
                    break;
                // The recipe group overview removes recipes through RemoveNodeAsync.
                case ProcessNodeKind.RecipeGroup:
                    __builder2.OpenComponent<FolderOverviewPanel>(433);
                    __builder2.AddComponentParameter(434, "Folder", _selected);
                    __builder2.AddComponentParameter(435, "Title", (string)L["Group_Recipes"]);
                    __builder2.AddComponentParameter(436, "Sub", (string)L["Group_RecipesSub"]);
                    __builder2.AddComponentParameter(437, "EmptyText", (string)L["Group_RecipesEmpty"]);
                    __builder2.AddComponentParameter(438, "OpenNode", EventCallback.Factory.Create<ProcessNode>(this, OpenChildAsync));
                    __builder2.AddComponentParameter(439, "IsMarked", (Func<ProcessNode, bool>)IsMarkedNode);
                    __builder2.AddComponentParameter(440, "OnRemove", EventCallback.Factory.Create<ProcessNode>(this, RemoveNodeAsync));
                    __builder2.CloseComponent();
                    break;
                case ProcessNodeKind.Recipe:
                    __builder2.OpenComponent<RecipePanel>(441);
                    __builder2.AddComponentParameter(442, "Node", _selected);
                    // The recipe panel is keyed by the recipe's Id.
                    __builder2.SetKey(_selected.Recipe.Id);
                    __builder2.CloseComponent();
                    break;
                // The evaluation group overview removes evaluations through RemoveNodeAsync.
                case ProcessNodeKind.EvaluationGroup:
                    __builder2.OpenComponent<FolderOverviewPanel>(443);
                    __builder2.AddComponentParameter(444, "Folder", _selected);
                    __builder2.AddComponentParameter(445, "Title", (string)L["Group_Evaluations"]);
                    __builder2.AddComponentParameter(446, "Sub", (string)L["Group_EvaluationsSub"]);
                    __builder2.AddComponentParameter(447, "EmptyText", (string)L["Group_EvaluationsEmpty"]);
                    __builder2.AddComponentParameter(448, "OpenNode", EventCallback.Factory.Create<ProcessNode>(this, OpenChildAsync));
                    __builder2.AddComponentParameter(449, "IsMarked", (Func<ProcessNode, bool>)IsMarkedNode);
                    __builder2.AddComponentParameter(450, "OnRemove", EventCallback.Factory.Create<ProcessNode>(this, RemoveNodeAsync));
                    __builder2.CloseComponent();
                    break;
                case ProcessNodeKind.Evaluation:
                    // The evaluation panel also receives the page itself, and it is keyed by the
                    // evaluation's Id.
                    __builder2.OpenComponent<EvaluationPanel>(451);
                    __builder2.AddComponentParameter(452, "Page", this);
                    __builder2.AddComponentParameter(453, "Node", _selected);
                    __builder2.SetKey(_selected.Evaluation.Id);
                    __builder2.CloseComponent();
                    break;
                // The occurrence group overview removes occurrences through RemoveNodeAsync.
                case ProcessNodeKind.OccurrenceGroup:
                    __builder2.OpenComponent<FolderOverviewPanel>(454);
                    __builder2.AddComponentParameter(455, "Folder", _selected);
                    __builder2.AddComponentParameter(456, "Title", (string)L["Group_Occurrences"]);
                    __builder2.AddComponentParameter(457, "Sub", (string)L["Group_OccurrencesSub"]);
                    __builder2.AddComponentParameter(458, "EmptyText", (string)L["Group_OccurrencesEmpty"]);
                    __builder2.AddComponentParameter(459, "OpenNode", EventCallback.Factory.Create<ProcessNode>(this, OpenChildAsync));
                    __builder2.AddComponentParameter(460, "IsMarked", (Func<ProcessNode, bool>)IsMarkedNode);
                    __builder2.AddComponentParameter(461, "OnRemove", EventCallback.Factory.Create<ProcessNode>(this, RemoveNodeAsync));
                    __builder2.CloseComponent();
                    break;
                case ProcessNodeKind.Occurrence:
                    __builder2.OpenComponent<OccurrencePanel>(462);
                    __builder2.AddComponentParameter(463, "Node", _selected);
                    // The occurrence panel is keyed by the occurrence's Id.
                    __builder2.SetKey(_selected.Occurrence.Id);
                    __builder2.CloseComponent();
                    break;
                // Action groups use ActionsFolderPanel instead of the generic folder overview. It
                // gets the model and the page's CreatedRow value and is keyed by the model Id.
                case ProcessNodeKind.ActionGroup:
                    __builder2.OpenComponent<ActionsFolderPanel>(464);
                    __builder2.AddComponentParameter(465, "Model", _selected.Model);
                    __builder2.AddComponentParameter(466, "CreatedRow", CreatedRow);
                    __builder2.SetKey(_selected.Model.Id);
                    __builder2.CloseComponent();
                    break;
                case ProcessNodeKind.Action:
                    __builder2.OpenComponent<ActionPanel>(467);
                    __builder2.AddComponentParameter(468, "Node", _selected);
                    // CreatedRow is passed to the single-action panel too, so both action views
                    // read the same page value. This panel is keyed by the action's Id.
                    __builder2.AddComponentParameter(469, "CreatedRow", CreatedRow);
                    __builder2.SetKey(_selected.Action.Id);
                    __builder2.CloseComponent();
                    break;
                // The alias group overview removes alias sets through RemoveNodeAsync.
                case ProcessNodeKind.AliasSetGroup:
                    __builder2.OpenComponent<FolderOverviewPanel>(470);
                    __builder2.AddComponentParameter(471, "Folder", _selected);
                    __builder2.AddComponentParameter(472, "Title", (string)L["Group_Aliases"]);
                    __builder2.AddComponentParameter(473, "Sub", (string)L["Group_AliasesSub"]);
                    __builder2.AddComponentParameter(474, "EmptyText", (string)L["Group_AliasesEmpty"]);
                    __builder2.AddComponentParameter(475, "OpenNode", EventCallback.Factory.Create<ProcessNode>(this, OpenChildAsync));
                    __builder2.AddComponentParameter(476, "IsMarked", (Func<ProcessNode, bool>)IsMarkedNode);
                    __builder2.AddComponentParameter(477, "OnRemove", EventCallback.Factory.Create<ProcessNode>(this, RemoveNodeAsync));
                    __builder2.CloseComponent();
                    break;
                case ProcessNodeKind.AliasSet:
                    __builder2.OpenComponent<AliasSetPanel>(478);
                    __builder2.AddComponentParameter(479, "Node", _selected);
                    // The alias set panel is keyed by the alias set's Id.
                    __builder2.SetKey(_selected.AliasSet.Id);
                    __builder2.CloseComponent();
                    break;
            }
        }));
        // The extra detail columns show a dashboard editor only while a screen is being edited.
        // Otherwise the slot renders nothing.
        __builder.AddAttribute(480, "DetailColumns", (RenderFragment)(__builder2 =>
        {
            // The property pattern checks that _editingScreen is not null and copies it into a
            // local. The editor therefore gets the screen as it was when this slot ran.
            if (_editingScreen is { } screen)
            {
                __builder2.OpenComponent<DashboardEditor>(481);
                __builder2.AddComponentParameter(482, "Dashboard", screen);
                // When the dashboard is deleted from inside the editor,
                // ModelScreenDeletedInEditorAsync runs on the page.
                __builder2.AddComponentParameter(483, "OnDeleted", EventCallback.Factory.Create(this, ModelScreenDeletedInEditorAsync));
                // The editor's own Toolbar slot is a nested fragment built with a third builder.
                // Its frames belong to the DashboardEditor, not to the layout.
                __builder2.AddAttribute(484, "Toolbar", (RenderFragment)(__builder3 =>
                {
                    // The outer div and the left-aligned inner div give the done button the same
                    // toolbar structure the layout uses. The elements close in reverse order of
                    // opening.
                    __builder3.OpenElement(485, "div");
                    __builder3.AddAttribute(486, "class", "ui-md-toolbar");
                    __builder3.OpenElement(487, "div");
                    __builder3.AddAttribute(488, "class", "ui-md-toolbar-left");
                    __builder3.OpenComponent<ToolbarButton>(489);
                    __builder3.AddComponentParameter(490, "Glyph", EditScreenDoneGlyph);
                    __builder3.AddComponentParameter(491, "Label", (string)L["Verb_DoneEditing"]);
                    __builder3.AddComponentParameter(492, "Tooltip", (string)L["Verb_DoneEditingTooltip"]);
                    // The done button has no Permitted or Disabled input, so it stays usable even
                    // when engineering is locked. Pressing it runs EndModelScreenEdit.
                    __builder3.AddComponentParameter(493, "OnClick", EventCallback.Factory.Create(this, EndModelScreenEdit));
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                }));
                __builder2.CloseComponent();
            }
        }));
        // This closes the layout. The components after it are rendered at page level on every
        // render, independent of the selection.
        __builder.CloseComponent();
        __builder.AddMarkupContent(494, "\r\n\r\n");
        // The context menu is always in the tree, so the instance captured into _treeMenu exists
        // no matter which node is selected.
        __builder.OpenComponent<ContextMenu>(495);
        __builder.AddComponentReferenceCapture(496, __value => _treeMenu = (ContextMenu)__value);
        __builder.CloseComponent();
        __builder.AddMarkupContent(497, "\r\n\r\n");
        // The confirm dialog is likewise always rendered and captured into _confirm, so the page
        // can reach it from any command path.
        __builder.OpenComponent<ConfirmDialog>(498);
        __builder.AddComponentReferenceCapture(499, __value => _confirm = (ConfirmDialog)__value);
        __builder.CloseComponent();
    }
}
