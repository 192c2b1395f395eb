using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Components.Users;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>
/// The Actions folder: the model's ordered named actions, each owning an ordered command pipeline,
/// listed in a grid beside an inspector for the selected action.
/// Each command references a label template, report layout, logic action or database table by id only.
/// </summary>
public class ActionsFolderPanel : ComponentBase, IDisposable
{
    private static readonly string RemoveGlyph = char.ConvertFromUtf32(0xE667);
    private static readonly string MoveUpGlyph = char.ConvertFromUtf32(0xE1A5);
    private static readonly string MoveDownGlyph = char.ConvertFromUtf32(0xE0D3);

    [Inject] private ProcessWorkspaceState Workspace { get; set; } = null!;
    [Inject] private Lab.Desktop.Domain.Features.Process.Abstractions.IProcessLabelService Labels { get; set; } = null!;
    [Inject] private Lab.Desktop.Domain.Features.Process.Abstractions.IReportTemplateService ReportTemplates { get; set; } = null!;
    /// <summary>Resolves a logic action definition by id, for a logic-action command's detail.</summary>
    [Inject] private ILogicRuntime LogicActions { get; set; } = null!;
    /// <summary>
/// Resolves a device by id for a database command's detail line, from the connector's cached read.
/// </summary>
    [Inject] private Lab.Desktop.Domain.Components.Communication.Abstractions.ICommunicationService Communication { get; set; } = null!;
    [Inject] private WebCommandGate Gate { get; set; } = null!;
    [Inject] private IEngineeringLockService EngineeringLock { get; set; } = null!;
    /// <summary>
/// Exact-station edit block: a read-only station leaves these actions read-only, and its reason is
/// shown where writing is refused.
/// </summary>
    [Inject] private IStationMutationBoundary StationMutations { get; set; } = null!;
    /// <summary>Reports refusals and rejected input to the user.</summary>
    [Inject] private IActionFeed Feed { get; set; } = null!;
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.SharedStrings> Vocabulary { get; set; } = null!;
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.ProcessStrings> LayerText { get; set; } = null!;
    [Inject] private IStringLocalizer<Lab.Desktop.Web.Resources.SharedStrings> SharedText { get; set; } = null!;
    [Inject] private IStringLocalizer<Lab.Desktop.Web.Resources.ProcessStrings> L { get; set; } = null!;
    /// <summary>
/// Diagnostics markers cached per command, kept across renders and selection changes and cleared
/// when the label templates change.
/// </summary>
    private readonly Dictionary<Guid, ActionCommandDiagnostics.MarkerSnapshot> _markerCache = [];
    private readonly HashSet<Guid> _seenActionIds = [];
    [Parameter, EditorRequired] public ProcessModel Model { get; set; } = null!;
    [Parameter] public Guid? CreatedRow { get; set; }
    private Guid? _pickedCreated;
    private string? _labelTemplateError;
    private string? _reportTemplateError;

    /// <summary>
/// Whether the open user is allowed to change these actions at all. A read-only user sees the full
/// layout — the commands and their diagnostics — but enters no edits.
/// </summary>
    private bool CanConfigure => Gate.Can(LocalPermission.ProcessManage) && !EngineeringLock.IsEngineeringLocked && !StationMutations.IsReadOnly;

    /// <summary>
/// Why these actions sit read-only. A missing role is the answer first; otherwise the station's own
/// block reason, or the engineering lock.
/// </summary>
    private string ConfigurationBlockText
    {
        get
        {
            // A missing role is reported ahead of any station or lock reason, because editing
            // would stay refused even once those were lifted.
            if (!Gate.Can(LocalPermission.ProcessManage))
            {
                return L["Actions_RoleBlocks"].Value;
            }

            // With the role present, the station's own block reason wins when it has one, and the
            // engineering lock text is used otherwise.
            return StationMutations.MutationBlockReason ?? Lab.Desktop.Application.Shell.StationLockRefusalText.EngineeringLocked(Vocabulary);
        }
    }

    /// <summary>The model's actions, ordered, for the grid.</summary>
    private IReadOnlyList<ProcessAction> OrderedActions => Model.OrderedActions;

    /// <summary>The action in the detail side, or null when the catalogue opens empty.</summary>
    private ProcessAction? SelectedAction
    {
        get
        {
            var id = _selectedActionId;
            return id is null ? null : Model.FindAction(id.Value);
        }
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PanelHeader>(0);
        builder.AddComponentParameter(1, "Glyph", ProcessGlyphs.ForKind(ProcessNodeKind.ActionsFolder));
        builder.AddComponentParameter(2, "Title", L["Actions_Title"].Value);
        builder.AddComponentParameter(3, "Sub", L["Actions_Sub"].Value);
        builder.CloseComponent();

        if (!CanConfigure)
        {
            RenderCaution(builder, 4, ConfigurationBlockText);
        }

        if (_labelTemplateError is not null)
        {
            RenderCaution(builder, 5, L["Action_LabelLibraryFailed", _labelTemplateError].Value);
        }

        if (_reportTemplateError is not null)
        {
            RenderCaution(builder, 6, L["Action_ReportLibraryFailed", _reportTemplateError].Value);
        }

        var selected = SelectedAction;
        builder.OpenComponent<CollectionLayout>(7);
        builder.AddComponentParameter(8, "CollectionLabel", L["Actions_Title"].Value);
        builder.AddComponentParameter(9, "InspectorLabel", L["Actions_InspectorLabel"].Value);
        builder.AddComponentParameter(10, "WidthKey", "process-model-actions");
        builder.AddComponentParameter(11, "HasSelection", selected is not null);
        builder.AddComponentParameter(12, "InspectorTitle", selected is null ? null : ActionLabel(selected));
        builder.AddComponentParameter(13, "NoSelectionText", L["Actions_NoSelection"].Value);
        builder.AddAttribute(14, "Collection", (RenderFragment)RenderActionsGrid);
        builder.AddAttribute(15, "Inspector", (RenderFragment)RenderInspector);
        builder.CloseComponent();

        builder.OpenComponent<ConfirmDialog>(16);
        builder.AddComponentReferenceCapture(17, value => _confirm = (ConfirmDialog)value);
        builder.CloseComponent();
    }

    /// <summary>A caution banner carrying a single line of text.</summary>
    private static void RenderCaution(RenderTreeBuilder builder, int sequence, string text)
    {
        // The region gives each banner its own sequence space, so the same numbers inside it can
        // be reused at each call without clashing.
        builder.OpenRegion(sequence);
        builder.OpenComponent<Banner>(0);
        builder.AddComponentParameter(1, "Severity", Banner.BannerSeverity.Caution);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderActionsGrid(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DataGrid<ProcessAction>>(0);
        builder.AddComponentParameter(1, "Items", OrderedActions);
        builder.AddComponentParameter(2, "Virtualized", false);
        builder.AddComponentParameter(3, "Compact", true);
        builder.AddComponentParameter(4, "EmptyText", L["Actions_None"].Value);
        builder.AddComponentParameter(5, "IsRowSelected", (Func<ProcessAction, bool>)(candidate => candidate.Id == _selectedActionId));
        builder.AddComponentParameter(6, "OnRowSelected", EventCallback.Factory.Create<ProcessAction>(this, SelectAction));
        builder.AddComponentParameter(7, "RevealRow", RevealAction);
        builder.AddAttribute(8, "Columns", (RenderFragment)RenderColumns);
        builder.CloseComponent();
    }

    private void RenderColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DataColumn<ProcessAction>>(0);
        builder.AddComponentParameter(1, "Header", "#");
        builder.AddComponentParameter(2, "Width", "44px");
        builder.AddComponentParameter(3, "TextSelector", (Func<ProcessAction, string>)ActionOrdinal);
        builder.CloseComponent();

        builder.OpenComponent<DataColumn<ProcessAction>>(4);
        builder.AddComponentParameter(5, "Header", L["Action_NameLabel"].Value);
        builder.AddComponentParameter(6, "Width", "*");
        builder.AddComponentParameter(7, "MinWidth", "150px");
        builder.AddAttribute(8, "CellTemplate", (RenderFragment<ProcessAction>)(action => cell => RenderNameField(cell, 0, action)));
        builder.CloseComponent();

        builder.OpenComponent<DataColumn<ProcessAction>>(9);
        builder.AddComponentParameter(10, "Header", L["Action_CommandsLabel"].Value);
        builder.AddComponentParameter(11, "Width", "*");
        builder.AddComponentParameter(12, "MinWidth", "200px");
        builder.AddAttribute(13, "CellTemplate", (RenderFragment<ProcessAction>)(action => cell =>
        {
            cell.OpenElement(0, "span");
            cell.AddAttribute(1, "class", "ui-grid-readout");
            cell.AddAttribute(2, "title", CommandsTooltip(action));
            cell.AddContent(3, CommandsReadout(action));
            cell.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<DataColumn<ProcessAction>>(14);
        builder.AddComponentParameter(15, "Header", L["Action_ColumnState"].Value);
        builder.AddComponentParameter(16, "Width", "86px");
        // Ready means the action has no remarks at all, its group remark and every command's
        // remarks counted together.
        builder.AddAttribute(17, "CellTemplate", (RenderFragment<ProcessAction>)(action => cell => RenderStatePill(cell, 0, ActionDiagnostics(action).Count == 0)));
        builder.CloseComponent();

        builder.OpenComponent<DataColumn<ProcessAction>>(18);
        builder.AddComponentParameter(19, "Header", "");
        builder.AddComponentParameter(20, "Width", "112px");
        builder.AddAttribute(21, "CellTemplate", (RenderFragment<ProcessAction>)(action => cell => RenderRowButtons(cell, action)));
        builder.CloseComponent();
    }

    /// <summary>The in-place name editor, committed when it loses focus.</summary>
    private void RenderNameField(RenderTreeBuilder builder, int sequence, ProcessAction action)
    {
        // The name editor is drawn both in the grid cell and in the inspector, and the region
        // keeps its inner sequence numbers apart from whatever surrounds it.
        builder.OpenRegion(sequence);
        builder.OpenComponent<TextField>(0);
        builder.AddComponentParameter(1, "Value", action.Name);
        builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<string>(this, value => ChangeActionNameAsync(action, value)));
        builder.AddComponentParameter(3, "CommitOnBlur", true);
        builder.AddComponentParameter(4, "Disabled", !CanConfigure);
        builder.AddComponentParameter(5, "AriaLabel", L["Action_NameField"].Value);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>A ready or review pill.</summary>
    private void RenderStatePill(RenderTreeBuilder builder, int sequence, bool ready)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "as-pill " + (ready ? "as-pill-success" : "as-pill-caution"));
        builder.AddContent(2, L[ready ? "Action_StateReady" : "Action_StateReview"].Value);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>The move and remove buttons of a row; clicks on them do not select the row.</summary>
    private void RenderRowButtons(RenderTreeBuilder builder, ProcessAction action)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ui-grid-actions");
        // Stopping click and focus from bubbling keeps a press on a move or remove button from
        // also selecting the row beneath it.
        builder.AddEventStopPropagationAttribute(2, "onclick", true);
        builder.AddEventStopPropagationAttribute(3, "onfocusin", true);

        builder.OpenComponent<IconButton>(4);
        builder.AddComponentParameter(5, "Glyph", MoveUpGlyph);
        builder.AddComponentParameter(6, "Tooltip", L["Actions_MoveUp"].Value);
        builder.AddComponentParameter(7, "Disabled", !CanConfigure || IsFirstAction(action));
        builder.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create(this, () => MoveActionAsync(action, -1)));
        builder.CloseComponent();

        builder.OpenComponent<IconButton>(9);
        builder.AddComponentParameter(10, "Glyph", MoveDownGlyph);
        builder.AddComponentParameter(11, "Tooltip", L["Actions_MoveDown"].Value);
        builder.AddComponentParameter(12, "Disabled", !CanConfigure || IsLastAction(action));
        builder.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create(this, () => MoveActionAsync(action, 1)));
        builder.CloseComponent();

        builder.OpenComponent<IconButton>(14);
        builder.AddComponentParameter(15, "Glyph", RemoveGlyph);
        builder.AddComponentParameter(16, "Tooltip", L["Actions_Remove"].Value);
        builder.AddComponentParameter(17, "Danger", true);
        builder.AddComponentParameter(18, "Disabled", !CanConfigure);
        builder.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create(this, () => RemoveActionAsync(action)));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>The selected action's name, its commands with their state, and its remarks.</summary>
    private void RenderInspector(RenderTreeBuilder builder)
    {
        if (SelectedAction is not { } action)
        {
            return;
        }

        var diagnostics = ActionDiagnostics(action);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ui-inspector");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "ui-inspector-field");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "input-label");
        builder.AddContent(6, L["Action_NameLabel"].Value);
        builder.CloseElement();
        RenderNameField(builder, 7, action);
        builder.CloseElement();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "ui-inspector-field");
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "input-label");
        builder.AddContent(12, L["Action_CommandsLabel"].Value);
        builder.CloseElement();
        if (action.OrderedCommands.Count == 0)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "field-description");
            builder.AddContent(15, L["Actions_NoCommandsYet"].Value);
            builder.CloseElement();
        }
        else
        {
            foreach (var command in action.OrderedCommands)
            {
                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "class", "as-card-head-row");
                // Keying each row by command id lets the renderer match rows by command rather
                // than by position when the commands are reordered.
                builder.SetKey(command.Id);
                builder.OpenElement(18, "span");
                builder.AddAttribute(19, "class", "ui-grid-readout");
                builder.AddAttribute(20, "title", CommandLine(command));
                builder.AddContent(21, CommandLine(command));
                builder.CloseElement();
                // The pill reflects this command's own remarks only; the action-level group remark
                // shows up in the banner below.
                RenderStatePill(builder, 22, CommandDiagnostics(command).Count == 0);
                builder.CloseElement();
            }

            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "field-description");
            builder.AddContent(25, L["Actions_CommandsEditedOnItsPage"].Value);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        // The banner appears only when there is at least one remark, so an action with no problems
        // shows none.
        if (diagnostics.Count > 0)
        {
            builder.OpenComponent<Banner>(26);
            builder.AddComponentParameter(27, "Severity", Banner.BannerSeverity.Caution);
            builder.AddComponentParameter(28, "Title", L["Action_NeedsReview"].Value);
            builder.AddComponentParameter(29, "Class", "as-mt");
            builder.AddAttribute(30, "ChildContent", (RenderFragment)(list =>
            {
                list.OpenElement(0, "ul");
                foreach (var remark in diagnostics)
                {
                    list.OpenElement(1, "li");
                    list.AddContent(2, remark);
                    list.CloseElement();
                }

                list.CloseElement();
            }));
            builder.CloseComponent();
        }
    }

    /// <inheritdoc />
    protected override void OnParametersSet()
    {
        var orderedActions = OrderedActions;

        // An action missing from the ids seen on the previous pass is one the model has just gained;
        // the first pass has nothing to compare against, so it gains nothing.
        var createdAction = _seenActionIds.Count == 0
            ? null
            : orderedActions.FirstOrDefault(action => !_seenActionIds.Contains(action.Id));
        // The seen set is rebuilt from the current list on every pass, so an action that was
        // removed and then added back counts as new again.
        _seenActionIds.Clear();
        foreach (var seen in orderedActions)
        {
            _seenActionIds.Add(seen.Id);
        }

        // The parameter that names the created row selects that row exactly once.
        if (CreatedRow != _pickedCreated)
        {
            _pickedCreated = CreatedRow;
            // An id that does not match any action in the model is still recorded as handled, so
            // it is not tried again on later passes.
            if (CreatedRow is { } createdRow && Model.FindAction(createdRow) is { } found)
            {
                createdAction = found;
            }
        }

        if (createdAction is not null)
        {
            _selectedActionId = createdAction.Id;
            _revealActionId = createdAction.Id;
            // A new action takes both the selection and the reveal, and the check for a lost
            // selection is skipped because the new action is certainly present.
            return;
        }

        // Selection follows the data: with nothing selected, or the selected action gone, the first
        // action is selected.
        if (_selectedActionId is not { } selectedActionId
            || orderedActions.All(candidate => candidate.Id != selectedActionId))
        {
            // An empty model leaves the selection null, and the inspector then shows its
            // no-selection text.
            _selectedActionId = orderedActions.Count > 0 ? orderedActions[0].Id : null;
        }
    }

    private Guid? _selectedActionId;
    private Lab.Desktop.Web.Components.Shared.Feedback.ConfirmDialog? _confirm;

    /// <summary>Selects the row the grid reports as selected.</summary>
    private void SelectAction(ProcessAction action) => _selectedActionId = action.Id;

    /// <summary>The row to bring into view once, after an action has just been added.</summary>
    private Guid? _revealActionId;
    private ProcessAction? RevealAction => _revealActionId is { } id ? Model.FindAction(id) : null;

    /// <inheritdoc />
    protected override void OnAfterRender(bool firstRender)
    {
        // Once the grid has rendered the row there is nothing left to do, and leaving it set would
        // ask again on every unrelated render.
        _revealActionId = null;
    }

    /// <summary>
    /// This is a linear scan by id, not by reference, so a row instance from before a reload still
    /// finds its place. It returns minus one when the action is not in the model.
    /// </summary>
    private int ActionIndex(ProcessAction action)
    {
        var ordered = OrderedActions;
        for (var index = 0; index < ordered.Count; index++)
        {
            if (ordered[index].Id == action.Id)
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>The cataloguing order, one-based, written beside each action.</summary>
    private string ActionOrdinal(ProcessAction action)
    {
        var index = ActionIndex(action);
        // The invariant culture keeps the ordinal in plain digits whatever the user's culture is.
        return index >= 0 ? (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
    }

    /// <summary>The name an action reads under; a nameless one is said to be unnamed, not blank.</summary>
    private string ActionLabel(ProcessAction action) =>
        string.IsNullOrWhiteSpace(action.Name)
            ? L["Actions_UnnamedAction", ActionIndex(action) + 1].Value
            : action.Name;

    /// <summary>
    /// An action not found in the list gives minus one and counts as first, so its move-up button
    /// stays disabled.
    /// </summary>
    private bool IsFirstAction(ProcessAction action) => ActionIndex(action) <= 0;
    /// <summary>
    /// This is only true when the action is found, since minus one never equals the last index, so
    /// a stale row keeps its move-down button.
    /// </summary>
    private bool IsLastAction(ProcessAction action) => ActionIndex(action) == OrderedActions.Count - 1;
    private string CommandsReadout(ProcessAction action)
    {
        var commands = action.OrderedCommands;
        return commands.Count == 0
            ? L["Actions_NoneYet"].Value
            : L[
                "Actions_CommandsReadout",
                commands.Count,
                ProcedureActionSelection.Emission(action, LayerText)]
                .Value;
    }

    /// <summary>
/// The full command sequence as the cell's tooltip. The columned readout shows a count, so the hover
/// answers "what will run" without opening the inspector.
/// </summary>
    private string CommandsTooltip(ProcessAction action)
    {
        var commands = action.OrderedCommands;
        return commands.Count == 0
            ? L["Actions_NoCommandsYet"].Value
            : string.Join(
                '\n',
                commands.Select((command, index) => L["Actions_CommandLine", index + 1, CommandLine(command)].Value));
    }

    /// <summary>
/// One command as a single line: what kind it is, what it waits for, and what it performs. A report
/// names its layout, a logic action its definition, a database save its table and device, a label
/// print its template.
/// </summary>
    private string CommandLine(ProcessActionCommand command)
    {
        var subject = command.Kind switch
        {
            ProcessActionKind.Report => FindReportLayout(command.ReportTemplateId)?.Name ?? L["Actions_NoReport"].Value,
            ProcessActionKind.LogicAction => FindLogicAction(command.LogicActionId)?.Name ?? L["Actions_NoLogicAction"].Value,
            ProcessActionKind.DatabaseRow => string.IsNullOrWhiteSpace(command.DatabaseTable)
                ? L["Actions_NoDatabaseTable"].Value
                : L["Actions_DatabaseTarget", command.DatabaseTable, FindDevice(command.DatabaseDeviceId)?.Name ?? L["Actions_NoDatabaseDevice"].Value].Value,
            _ => FindLabelTemplate(command.LabelTemplateId)?.Name ?? L["Actions_NoTemplate"].Value,
        };

        return L[
            "Actions_CommandSummary",
            ActionCommandDiagnostics.KindLabel(command.Kind, LayerText),
            ActionCommandDiagnostics.TriggerLabel(command.Trigger, LayerText),
            subject]
            .Value;
    }

    /// <summary>
/// Why an action's commands will not run as written, listed as plain remarks under the selected
/// action. An empty list is no remarks.
/// </summary>
    private IReadOnlyList<string> ActionDiagnostics(ProcessAction action)
    {
        var remarks = new List<string>();
        if (ActionCommandDiagnostics.GroupDiagnostic(action, LayerText) is { } group)
        {
            remarks.Add(group);
        }

        foreach (var command in action.OrderedCommands)
        {
            foreach (var remark in CommandDiagnostics(command))
            {
                // Each command remark starts with the command's summary line, so the banner shows
                // which command it belongs to.
                remarks.Add(L["Actions_CommandRemark", CommandLine(command), remark].Value);
            }
        }

        return remarks;
    }

    private IReadOnlyList<string> CommandDiagnostics(ProcessActionCommand command) =>
        ActionCommandDiagnostics.CommandDiagnostics(
            Model,
            command,
            FindLabelTemplate,
            FindReportLayout,
            _markerCache,
            LayerText,
            FindLogicAction,
            FindDevice);

    /// <summary>
/// An action command's referenced logic action definition.
/// </summary>
    private ActionDefinition? FindLogicAction(Guid? id) => id is { } logicActionId ? LogicActions.ResolveActionById(logicActionId) : null;

    /// <summary>
/// Resolves a device by id from the connector's cached read, or null while the device is missing.
/// </summary>
    private Device? FindDevice(Guid? id)
    {
        if (id is not { } deviceId)
        {
            return null;
        }

        // Finding a device is a linear search over the connector's cached list, so a device not
        // yet read shows as missing.
        return Communication.Connector.Devices.FirstOrDefault(device => device.Id == deviceId);
    }

    private async Task ChangeActionNameAsync(ProcessAction action, string value)
    {
        // The buttons and field are already disabled when editing is blocked, but the check is
        // repeated here because the role, the lock or the station can change after the last
        // render.
        if (!EnsureCanConfigure())
        {
            return;
        }

        // A name made only of spaces is trimmed to empty and refused, so a stored name is never
        // blank and never carries leading or trailing spaces.
        var name = value.Trim();
        if (name.Length == 0)
        {
            Feed.Report(L["Action_NameRequired"].Value, true);
            return;
        }

        var previous = action.Name;
        // The name is written onto the action before saving because the save reads from the model;
        // a refused save puts the previous name back so the field does not show an unsaved value.
        action.Name = name;
        if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
        {
            action.Name = previous;
        }
    }

    /// <summary>
/// Moves an action up or down, then reindexes the whole model so the order stays a dense 0..n-1
/// sequence; a refused save restores the previous order.
/// </summary>
    private async Task MoveActionAsync(ProcessAction action, int offset)
    {
        if (!EnsureCanConfigure())
        {
            return;
        }

        var ordered = OrderedActions.ToList();
        // The action is looked up in a fresh copy of the ordered list, so removing and inserting
        // it never changes the model's own list while it is being worked on.
        var currentIndex = ordered.IndexOf(action);
        var targetIndex = currentIndex + offset;
        // A stale row no longer in the list gives an index of minus one, and a move past either
        // end is ignored rather than wrapped. The buttons are disabled at the ends, but a click
        // can still arrive before the next render.
        if (currentIndex < 0 || targetIndex < 0 || targetIndex >= ordered.Count)
        {
            return;
        }

        // The snapshot covers every action in the model, so a refused save can restore each order,
        // not only the two that traded places.
        var orders = Model.Actions.ToDictionary(candidate => candidate.Id, candidate => candidate.Order);
        ordered.RemoveAt(currentIndex);
        ordered.Insert(targetIndex, action);
        // Renumbering every action rather than swapping two values keeps the order a dense run
        // from zero, even where the stored orders had gaps or duplicates before the move. For
        // example, orders 0, 2, 5 with the last moved up become 0, 1, 2 in the new sequence.
        for (var index = 0; index < ordered.Count; index++)
        {
            ordered[index].Order = index;
        }

        // The orders are changed in memory before the save, so a refusal has to put each saved
        // value back or the grid would show an order the store never took.
        if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
        {
            foreach (var candidate in Model.Actions)
            {
                // Only actions that existed when the snapshot was taken are restored; one absent
                // from it keeps whatever order it has.
                if (orders.TryGetValue(candidate.Id, out var order))
                {
                    candidate.Order = order;
                }
            }
        }
    }

    private async Task RemoveActionAsync(ProcessAction action)
    {
        if (!EnsureCanConfigure())
        {
            return;
        }

        // The dialog reference is captured during the first render, and a remove button exists
        // only in rendered rows, so it is set by the time a click arrives.
        if (!await _confirm!.ConfirmAsync(
            L["Actions_DeleteTitle"].Value,
            ConfirmDialog.DeleteMessage(ActionLabel(action), L["Actions_DeleteNote"].Value, SharedText)))
        {
            return;
        }

        await Workspace.RemoveActionAsync(Model, action, StationMutations);
        // The selection moves on only when the action is really gone from the model. A refused or
        // failed removal leaves the action, and the selection, where they were.
        if (_selectedActionId == action.Id && Model.Actions.All(candidate => candidate.Id != action.Id))
        {
            // After a removal the first remaining action is selected, the same rule the parameter
            // pass uses; an empty model leaves nothing selected.
            _selectedActionId = OrderedActions.Count > 0 ? OrderedActions[0].Id : null;
        }
    }

    private bool EnsureCanConfigure()
    {
        if (CanConfigure)
        {
            return true;
        }

        Feed.Report(ConfigurationBlockText, true);
        return false;
    }

    /// <inheritdoc />
    protected override async Task OnInitializedAsync()
    {
        Labels.TemplatesChanged += OnLabelTemplatesChanged;
        ReportTemplates.TemplatesChanged += OnReportTemplatesChanged;
        LogicActions.Changed += OnLogicChanged;

        // Load the label templates, then the saved report layouts, so a failed load surfaces as a
        // banner above the panel.
        try
        {
            // Each load has its own try block, so a failure in the label templates still lets the
            // report layouts load, and each failure gets its own banner.
            await Labels.GetTemplatesAsync();
        }
        catch (Exception exception)
        {
            // Only the message is kept for the banner; it is cleared when the matching templates
            // later change.
            _labelTemplateError = exception.Message;
        }


        try
        {
            await ReportTemplates.GetTemplatesAsync();
        }
        catch (Exception exception)
        {
            _reportTemplateError = exception.Message;
        }
    }

    /// <summary>
/// Releases the template and logic change subscriptions, so none keeps a reference into a
/// disconnected circuit.
/// </summary>
    public void Dispose()
    {
        Labels.TemplatesChanged -= OnLabelTemplatesChanged;
        ReportTemplates.TemplatesChanged -= OnReportTemplatesChanged;
        LogicActions.Changed -= OnLogicChanged;
    }

    private void OnLogicChanged(object? sender, EventArgs args) => InvokeAsync(StateHasChanged);

    /// <summary>Drops the cached markers and the load error when the label templates change elsewhere.</summary>
    private void OnLabelTemplatesChanged(object? sender, EventArgs args)
    {
        // The markers come from the label templates, so they are out of date as soon as the
        // templates change and are dropped here.
        _markerCache.Clear();
        _labelTemplateError = null;
        // Change events can be raised off the renderer's sync context, which is why the re-render
        // goes through InvokeAsync.
        InvokeAsync(StateHasChanged);
    }

    private void OnReportTemplatesChanged(object? sender, EventArgs args)
    {
        _reportTemplateError = null;
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
/// Reads a label template from the service's cached set by id.
/// </summary>
    private LabelTemplate? FindLabelTemplate(Guid? id) => id is { } templateId ? Labels.GetCachedTemplates().FirstOrDefault(template => template.Id == templateId) : null;

    /// <summary>
/// Reads a report template from the service's cached set by id.
/// </summary>
    private ReportTemplate? FindReportLayout(Guid? id) =>
        id is { } templateId
            ? ReportTemplates.GetCachedTemplates().FirstOrDefault(template => template.Id == templateId)
            : null;
}
