using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Pages;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>
/// "Printers" step. Two stacked areas: the top lists the printer slots of the
/// model (Label/Report at start/completion) and which steps use each; the bottom
/// lists the units and the queues they use. Select a slot or a unit to edit its
/// queue in the panel below. Every change saves at once. The queue choices are
/// the printers installed on this PC.
/// </summary>
public class PrintersPanel : ComponentBase
{
    /// <summary>The follow-or-own choices, in display order.</summary>
    private static readonly IReadOnlyList<bool> FollowChoices = [true, false];

    /// <summary>Each (action, command) combination a unit carries a queue for.</summary>
    private static readonly (ProcessActionKind Kind, ProcessActionTrigger Trigger)[] Combinations =
    [
        (ProcessActionKind.Label, ProcessActionTrigger.Start),
        (ProcessActionKind.Label, ProcessActionTrigger.Completion),
        (ProcessActionKind.Report, ProcessActionTrigger.Start),
        (ProcessActionKind.Report, ProcessActionTrigger.Completion),
    ];

    /// <summary>
    /// One row of the printer-slot table: a label/report slot (label-start,
    /// label-completion, report-start, report-completion) of the model, which
    /// steps use it, and its selected queue. Selected, it opens in the panel
    /// below to edit the queue.
    /// </summary>
    /// <param name="Label">The display name of the slot.</param>
    /// <param name="Kind">The slot's action kind.</param>
    /// <param name="Trigger">The slot's command.</param>
    /// <param name="UsedBy">Which steps use this queue.</param>
    /// <param name="Queue">The selected queue, or a note when none is chosen yet.</param>
    /// <param name="Missing">Whether a slot still in use has no queue chosen.</param>
    private sealed record SlotRow(
        string Label,
        ProcessActionKind Kind,
        ProcessActionTrigger Trigger,
        string UsedBy,
        string Queue,
        bool Missing);

    /// <summary>What a follow or own switch overwrote, kept to undo it.</summary>
    /// <param name="LabelStart">The label-start slot's selected queue.</param>
    /// <param name="LabelCompletion">The label-completion slot's selected queue.</param>
    /// <param name="ReportStart">The report-start slot's selected queue.</param>
    /// <param name="ReportCompletion">The report-completion slot's selected queue.</param>
    private sealed record SeededSlots(
        string? LabelStart,
        string? LabelCompletion,
        string? ReportStart,
        string? ReportCompletion)
    {
        /// <summary>Puts the slots back to what they held before the switch.</summary>
        public void Undo(Unit unit)
        {
            // All four slots are restored, including nulls, so the unit returns to exactly what it
            // held before the switch.
            unit.LabelStartPrinterQueue = LabelStart;
            unit.LabelCompletionPrinterQueue = LabelCompletion;
            unit.ReportStartPrinterQueue = ReportStart;
            unit.ReportCompletionPrinterQueue = ReportCompletion;
        }
    }

    /// <summary>The process workspace that saves the model.</summary>
    [Inject]
    private ProcessWorkspaceState Workspace { get; set; } = null!;

    /// <summary>The boundary station changes go through.</summary>
    [Inject]
    private IStationMutationBoundary StationMutations { get; set; } = null!;

    /// <summary>The label service that lists the installed queues.</summary>
    [Inject]
    private IProcessLabelService Labels { get; set; } = null!;

    /// <summary>The permission gate for the current user.</summary>
    [Inject]
    private WebCommandGate Gate { get; set; } = null!;

    /// <summary>The string table.</summary>
    [Inject]
    private IStringLocalizer<ProcessStrings> L { get; set; } = null!;

    /// <summary>The model page.</summary>
    [Parameter, EditorRequired]
    public Pages.Process Page { get; set; } = null!;

    /// <summary>The model this panel drives.</summary>
    [Parameter, EditorRequired]
    public ProcessModel Model { get; set; } = null!;

    /// <summary>The units the table shows, in model order.</summary>
    private IReadOnlyList<Unit> _units = [];

    /// <summary>
    /// The model's action sets, in model order, whose commands decide which units'
    /// queue cells are marked as missing a queue.
    /// </summary>
    private IReadOnlyList<ProcessAction> _actions = [];

    /// <summary>The printer slots, one per (action kind, command) combination the model has.</summary>
    private IReadOnlyList<SlotRow> _slots = [];

    /// <summary>The selected printer slot's label, or null if none is selected.</summary>
    private string? _selectedSlot;

    /// <summary>Queues installed on this PC.</summary>
    private IReadOnlyList<string> _installedQueues = [];

    /// <summary>Whether the installed queues are loading.</summary>
    private bool _loadingQueues;

    /// <summary>Error message if the queues can't be read, else null.</summary>
    private string? _queueError;

    /// <summary>Inline glyph constant: "refresh" icon.</summary>
    private static readonly string RefreshGlyph =
        char.ConvertFromUtf32(0xE16F);

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PanelHeader>(0);
        builder.AddComponentParameter(1, "Glyph", NodeGlyphs.LabelTemplate);
        builder.AddComponentParameter(2, "Title", L["Printers_Title"].Value);
        builder.AddComponentParameter(3, "Sub", L["Printers_Sub"].Value);
        builder.AddComponentParameter(4, "Pills", (RenderFragment)(pills =>
        {
            // Both pills are recomputed on each render from the current unit list.
            pills.OpenElement(5, "span");
            pills.AddAttribute(6, "class", "as-pill");
            pills.AddContent(7, UnitPill);
            pills.CloseElement();
            pills.OpenElement(8, "span");
            pills.AddAttribute(9, "class", "as-pill");
            pills.AddContent(10, DetachedLabel);
            pills.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<StackedAreas>(11);
        builder.AddComponentParameter(12, "HeightKey", "process-printers-stack");
        builder.AddComponentParameter(13, "WidthKey", "process-printers");
        builder.AddComponentParameter(14, "TopLabel", L["Printers_TopLabel"].Value);
        builder.AddComponentParameter(15, "BottomLabel", L["Printers_BottomLabel"].Value);
        builder.AddComponentParameter(16, "HasSelection", SettingsHasSelection);
        builder.AddComponentParameter(17, "SettingsTitle", SettingsTitle);
        builder.AddComponentParameter(18, "SelectionKey", SettingsKey);
        builder.AddComponentParameter(19, "SettingsSource", SettingsSource);
        builder.AddComponentParameter(20, "NoSelectionText", SettingsNoSelectionText);
        builder.AddComponentParameter(21, "TopHead", (RenderFragment)RenderTopHead);
        builder.AddComponentParameter(22, "Top", (RenderFragment)RenderTop);
        builder.AddComponentParameter(23, "BottomHead", (RenderFragment)RenderBottomHead);
        builder.AddComponentParameter(24, "Bottom", (RenderFragment)RenderBottom);
        builder.AddComponentParameter(25, "Settings", (RenderFragment)RenderSettings);
        builder.CloseComponent();
    }

    /// <summary>The head of the slot area, with the refresh button.</summary>
    private void RenderTopHead(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DefinitionSectionHead>(0);
        builder.AddComponentParameter(1, "Title", L["Printers_DefinitionTitle"].Value);
        builder.AddComponentParameter(2, "Line", L["Printers_DefinitionLine"].Value);
        builder.AddComponentParameter(3, "Actions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<ToolbarButton>(4);
            actions.AddComponentParameter(5, "Glyph", RefreshGlyph);
            actions.AddComponentParameter(6, "Label",
                L[_loadingQueues ? "Printers_Refreshing" : "Printers_RefreshQueues"].Value);
            actions.AddComponentParameter(7, "Disabled", _loadingQueues);
            actions.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create(this, RefreshQueuesAsync));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>The slot area: a queue error, if any, and the slot table.</summary>
    private void RenderTop(RenderTreeBuilder builder)
    {
        // The error banner sits above the slot table, and the slot table is still shown when the
        // queues cannot be read.
        if (_queueError is not null)
        {
            builder.OpenComponent<Banner>(0);
            builder.AddComponentParameter(1, "Severity", Banner.BannerSeverity.Caution);
            builder.AddComponentParameter(2, "Title", L["Printers_QueuesUnavailable"].Value);
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(content =>
                content.AddContent(4, _queueError)));
            builder.CloseComponent();
        }

        builder.OpenComponent<DataGrid<SlotRow>>(5);
        builder.AddComponentParameter(6, "Items", _slots);
        builder.AddComponentParameter(7, "Virtualized", false);
        builder.AddComponentParameter(8, "Compact", true);
        // Rows are matched by label, so selection survives the slot list being rebuilt with new
        // row instances.
        builder.AddComponentParameter(9, "IsRowSelected", new Func<SlotRow, bool>(row => _selectedSlot == row.Label));
        builder.AddComponentParameter(10, "OnRowSelected", EventCallback.Factory.Create<SlotRow>(this, SelectSlot));
        builder.AddComponentParameter(11, "Columns", (RenderFragment)(columns =>
        {
            columns.OpenComponent<DataColumn<SlotRow>>(12);
            columns.AddComponentParameter(13, "Header", L["Printers_ColumnType"].Value);
            columns.AddComponentParameter(14, "Width", "90px");
            columns.AddComponentParameter(15, "TextSelector",
                new Func<SlotRow, string>(row => UnitPrintersPanel.TypeText(row.Kind, L)));
            columns.CloseComponent();

            columns.OpenComponent<DataColumn<SlotRow>>(16);
            columns.AddComponentParameter(17, "Header", L["Printers_ColumnWhen"].Value);
            columns.AddComponentParameter(18, "Width", "110px");
            columns.AddComponentParameter(19, "TextSelector",
                new Func<SlotRow, string>(row => UnitPrintersPanel.TriggerText(row.Trigger, L)));
            columns.CloseComponent();

            columns.OpenComponent<DataColumn<SlotRow>>(20);
            columns.AddComponentParameter(21, "Header", L["Printers_ColumnUsedBy"].Value);
            columns.AddComponentParameter(22, "Width", "*");
            columns.AddComponentParameter(23, "MinWidth", "140px");
            columns.AddComponentParameter(24, "TextSelector", new Func<SlotRow, string>(row => row.UsedBy));
            columns.CloseComponent();

            columns.OpenComponent<DataColumn<SlotRow>>(25);
            columns.AddComponentParameter(26, "Header", L["Printers_ColumnQueue"].Value);
            columns.AddComponentParameter(27, "Width", "*");
            columns.AddComponentParameter(28, "MinWidth", "180px");
            columns.AddComponentParameter(29, "CellTemplate", (RenderFragment<SlotRow>)(row => cell =>
            {
                cell.OpenElement(30, "span");
                cell.AddAttribute(31, "class", row.Missing ? "as-units-missing" : null);
                cell.AddAttribute(32, "title", row.Queue);
                cell.AddContent(33, row.Queue);
                cell.CloseElement();
            }));
            columns.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>The head of the unit area, with the way to manage the units.</summary>
    private void RenderBottomHead(RenderTreeBuilder builder)
    {
        builder.OpenComponent<UnitsSectionHead>(0);
        builder.AddComponentParameter(1, "ManageUnits",
            EventCallback.Factory.Create(this, () => Page.OpenUnitsAsync(Model)));
        builder.CloseComponent();
    }

    /// <summary>The unit table.</summary>
    private void RenderBottom(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DataGrid<Unit>>(0);
        builder.AddComponentParameter(1, "Items", _units);
        builder.AddComponentParameter(2, "Virtualized", false);
        builder.AddComponentParameter(3, "Compact", true);
        builder.AddComponentParameter(4, "EmptyText", L["Printers_UnitsEmpty"].Value);
        builder.AddComponentParameter(5, "IsRowSelected", new Func<Unit, bool>(IsPicked));
        builder.AddComponentParameter(6, "OnRowSelected", EventCallback.Factory.Create<Unit>(this, PickUnit));
        builder.AddComponentParameter(7, "Columns", (RenderFragment)(columns =>
        {
            columns.OpenComponent<DataColumn<Unit>>(8);
            columns.AddComponentParameter(9, "Header", L["Printers_ColumnUnit"].Value);
            columns.AddComponentParameter(10, "Width", "*");
            columns.AddComponentParameter(11, "MinWidth", "140px");
            columns.AddComponentParameter(12, "TextSelector", new Func<Unit, string>(unit => unit.Name));
            columns.CloseComponent();

            columns.OpenComponent<DataColumn<Unit>>(13);
            columns.AddComponentParameter(14, "Header", L["Printers_ColumnQueues"].Value);
            columns.AddComponentParameter(15, "Width", "170px");
            columns.AddComponentParameter(16, "CellTemplate", (RenderFragment<Unit>)(unit => cell =>
            {
                cell.OpenElement(17, "span");
                cell.AddAttribute(18, "class", RowClass(unit));
                cell.AddContent(19, QueuesLabel(unit));
                cell.CloseElement();
            }));
            columns.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>The panel below: the picked unit's queue source and queues, or the selected slot's queue.</summary>
    private void RenderSettings(RenderTreeBuilder builder)
    {
        // A picked unit takes priority over a selected slot, and this branch returns early, so
        // only one card is ever shown.
        if (SettingsOnUnit && SelectedUnit is { } unit)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "as-unit-cards");
            // Keying by the unit's Id rebuilds the cards when another unit is picked, so radio and
            // combo state does not carry over from the previous unit.
            builder.SetKey(unit.Id);

            builder.OpenComponent<Card>(2);
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenElement(4, "span");
                card.AddAttribute(5, "class", "as-card-title");
                card.AddAttribute(6, "id", "unit-printers-source-label");
                card.AddContent(7, L["Printers_WhereFrom"].Value);
                card.CloseElement();

                card.OpenElement(8, "div");
                card.AddAttribute(9, "class", "ui-radio-group as-mt");
                card.AddAttribute(10, "role", "radiogroup");
                card.AddAttribute(11, "aria-labelledby", "unit-printers-source-label");
                foreach (var follows in FollowChoices)
                {
                    card.OpenElement(12, "label");
                    card.AddAttribute(13, "class", "ui-radio");
                    card.OpenElement(14, "input");
                    card.AddAttribute(15, "type", "radio");
                    card.AddAttribute(16, "name", "unit-printers-source");
                    card.AddAttribute(17, "checked", unit.PrintersFollowModel == follows);
                    card.AddAttribute(18, "disabled", !CanConfigure);
                    card.AddAttribute(19, "onchange",
                        EventCallback.Factory.Create<ChangeEventArgs>(this, _ => SetFollowsModelAsync(unit, follows)));
                    card.CloseElement();
                    card.OpenElement(20, "span");
                    card.AddContent(21, FollowChoiceLabel(follows, L));
                    card.CloseElement();
                    card.CloseElement();
                }
                card.CloseElement();

                card.OpenElement(22, "div");
                card.AddAttribute(23, "class", "field-description");
                card.AddContent(24, L[unit.PrintersFollowModel ? "Printers_FollowsNote" : "Printers_OwnNote"].Value);
                card.CloseElement();
            }));
            builder.CloseComponent();

            builder.OpenComponent<UnitPrintersPanel>(25);
            builder.AddComponentParameter(26, "Model", Model);
            // While the unit follows the model, no unit is passed and the queue panel is disabled,
            // so it shows the model's queues read-only.
            builder.AddComponentParameter(27, "Unit", unit.PrintersFollowModel ? null : unit);
            builder.AddComponentParameter(28, "Locked", Page.EngineeringLocked);
            builder.AddComponentParameter(29, "Disabled", unit.PrintersFollowModel);
            builder.AddComponentParameter(30, "Title",
                L[unit.PrintersFollowModel ? "Printers_InForceModelDefault" : "Printers_InForceOwn"].Value);
            builder.AddComponentParameter(31, "Legend",
                L[unit.PrintersFollowModel ? "Printers_FollowsLegend" : "Printers_OwnLegend"].Value);
            builder.AddComponentParameter(32, "InstalledQueues", _installedQueues);
            builder.AddComponentParameter(33, "QueueError", _queueError);
            builder.CloseComponent();

            builder.CloseElement();
            return;
        }

        if (SelectedSlot is { } slot)
        {
            builder.OpenComponent<Card>(34);
            builder.AddComponentParameter(35, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenElement(36, "span");
                card.AddAttribute(37, "class", "as-card-title");
                card.AddContent(38, slot.Label);
                card.CloseElement();

                card.OpenElement(39, "div");
                card.AddAttribute(40, "class", "field-description");
                card.AddContent(41, UnitPrintersPanel.TypeTooltip(slot.Kind, L));
                card.CloseElement();

                if (!CanConfigure)
                {
                    card.OpenComponent<Banner>(42);
                    card.AddComponentParameter(43, "Severity", Banner.BannerSeverity.Caution);
                    card.AddComponentParameter(44, "Class", "as-mt");
                    card.AddComponentParameter(45, "ChildContent", (RenderFragment)(content =>
                        content.AddContent(46, L["UnitPrinters_PermissionBanner"].Value)));
                    card.CloseComponent();
                }

                card.OpenComponent<LabelledField>(47);
                card.AddComponentParameter(48, "Label", L["Printers_QueueLabel"].Value);
                card.AddComponentParameter(49, "Class", "ui-field-stack as-mt");
                card.AddComponentParameter(50, "ChildContent", (RenderFragment)(field =>
                {
                    field.OpenComponent<ComboBox<UnitPrintersPanel.QueueOption, string>>(51);
                    field.AddComponentParameter(52, "Items",
                        UnitPrintersPanel.QueueOptions(_installedQueues, ModelQueue(slot), L));
                    field.AddComponentParameter(53, "DisplaySelector",
                        new Func<UnitPrintersPanel.QueueOption, string>(option => option.Label));
                    field.AddComponentParameter(54, "ValueSelector",
                        new Func<UnitPrintersPanel.QueueOption, string>(option => option.Value));
                    field.AddComponentParameter(55, "Value", ModelQueue(slot));
                    field.AddComponentParameter(56, "ValueChanged",
                        EventCallback.Factory.Create<string>(this, value => SetModelQueueAsync(slot, value)));
                    field.AddComponentParameter(57, "Disabled", !CanConfigure);
                    field.AddComponentParameter(58, "Class", "w-260");
                    field.CloseComponent();

                    field.OpenComponent<FieldLegend>(59);
                    field.AddComponentParameter(60, "Text", L["Printers_QueueLegend"].Value);
                    field.AddComponentParameter(61, "Effect", L["Printers_QueueUsedBy", slot.UsedBy].Value);
                    field.CloseComponent();
                }));
                card.CloseComponent();
            }));
            // Keying by slot label rebuilds the card when another slot is selected.
            builder.SetKey(slot.Label);
            builder.CloseComponent();
        }
    }

    /// <inheritdoc />
    protected override void OnParametersSet()
    {
        // The lists are rebuilt on every parameter set, so changes made elsewhere to the units,
        // actions or queues show up on the next render. The units are sorted by their Order value.
        _units = [.. Model.Units.OrderBy(u => u.Order)];
        _actions = [.. Model.OrderedActions];
        // Slots are always built from the four fixed combinations in Combinations order, so the
        // table has exactly four rows.
        _slots = [.. Combinations.Select(BuildSlot)];
        // A picked unit takes over the panel below, so no slot stays selected.
        if (SelectedUnit is not null)
        {
            _selectedSlot = null;
        }
    }

    /// <summary>Builds the table row for one printer slot.</summary>
    /// <param name="slot">The slot (action kind and command).</param>
    /// <returns>The row, naming who uses the slot and its selected queue.</returns>
    private SlotRow BuildSlot((ProcessActionKind Kind, ProcessActionTrigger Trigger) slot)
    {
        var queue = Model.PrinterQueueFor(slot.Kind, slot.Trigger);
        var usedBy = UnitPrintersPanel.UsedBy(Model, slot.Kind, slot.Trigger, L);
        // A slot is flagged only when it has no queue and at least one step still uses it. An
        // unused slot with no queue is not flagged.
        var missing = string.IsNullOrWhiteSpace(queue)
            && !UnitPrintersPanel.IsUnused(usedBy, L);
        return new SlotRow(
            UnitPrintersPanel.SlotLabel(slot.Kind, slot.Trigger, L),
            slot.Kind,
            slot.Trigger,
            usedBy,
            string.IsNullOrWhiteSpace(queue) ? L["Printers_NotConfigured"].Value : queue,
            missing);
    }

    /// <summary>The selected printer slot's row, resolved against the current slot list.</summary>
    private SlotRow? SelectedSlot =>
        _selectedSlot is null ? null : _slots.FirstOrDefault(slot => slot.Label == _selectedSlot);

    /// <summary>Selects a printer slot and clears any selected unit so the panel edits the slot.</summary>
    /// <param name="slot">The slot to select.</param>
    private void SelectSlot(SlotRow slot)
    {
        _selectedSlot = slot.Label;
        // Clearing the picked unit is needed because a picked unit takes priority over a slot in
        // the panel below.
        Page.ClearPickedUnit();
    }

    /// <summary>The slot's queue as the model holds it, empty when none is chosen yet.</summary>
    /// <param name="slot">The slot the panel is editing.</param>
    /// <returns>The raw queue, for the combo to highlight when it is installed.</returns>
    private string ModelQueue(SlotRow slot) =>
        Model.PrinterQueueFor(slot.Kind, slot.Trigger) ?? string.Empty;

    /// <summary>Sets a printer slot's queue on the model and saves.</summary>
    /// <param name="slot">The slot to change.</param>
    /// <param name="value">The new queue, or empty for none.</param>
    private async Task SetModelQueueAsync(SlotRow slot, string value)
    {
        // This repeats the disabled state of the combo box, so no change can reach the model
        // without permission or while locked.
        if (!CanConfigure)
        {
            return;
        }
        // Blank or whitespace input is stored as null, meaning no queue. Any other value is
        // trimmed, so " Q1 " is stored as "Q1".
        var queue = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        // The previous queue is captured before the change so a failed save puts the model back to
        // what it held.
        var previous = Model.PrinterQueueFor(slot.Kind, slot.Trigger);
        Model.SetPrinterQueue(slot.Kind, slot.Trigger, queue);
        // The model is changed in place before saving. If the save reports failure, the slot is
        // reset to its old queue so the table does not show an unsaved value.
        if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
        {
            Model.SetPrinterQueue(slot.Kind, slot.Trigger, previous);
        }
    }

    /// <summary>Whether the configuration panel is editing a unit rather than a slot.</summary>
    private bool SettingsOnUnit => SelectedUnit is not null;

    /// <summary>Whether anything is selected, so the card below is shown at all.</summary>
    private bool SettingsHasSelection => SettingsOnUnit || SelectedSlot is not null;

    /// <summary>The selected thing's name, for the card below.</summary>
    private string? SettingsTitle => SettingsOnUnit
        ? SelectedUnit?.Name
        : SelectedSlot?.Label;

    /// <summary>The key of the card below, so picking another thing rebuilds it.</summary>
    private string? SettingsKey => SettingsOnUnit
        ? $"unit:{SelectedUnit!.Id}"
        : SelectedSlot is { } slot ? $"slot:{slot.Label}" : null;

    /// <summary>A note that the card's queue is the one the whole model uses, for a slot.</summary>
    private string? SettingsSource => SettingsOnUnit
        ? null
        : L["Printers_SettingsSource"].Value;

    /// <summary>Units count pill text.</summary>
    private string UnitPill => _units.Count == 1
        ? L["ModelPanel_UnitPillOne"]
        : L["ModelPanel_UnitPillMany", _units.Count];

    /// <inheritdoc />
    protected override async Task OnInitializedAsync()
    {
        // Queues are read once when the panel starts. After that, only the refresh button reads
        // them again.
        await RefreshQueuesAsync();
    }

    /// <summary>Reads the installed queues.</summary>
    private async Task RefreshQueuesAsync()
    {
        // The flag disables the refresh button and changes its label while reading, so a second
        // read cannot start in the middle of one.
        _loadingQueues = true;
        // The old error is cleared first so a successful retry removes the banner.
        _queueError = null;
        try
        {
            _installedQueues = await Labels.GetInstalledPrinterQueuesAsync();
        }
        catch (Exception ex)
        {
            // On any failure the list is emptied and the message is shown in the banner, so no
            // stale queues are offered for selection.
            _installedQueues = [];
            _queueError = ex.Message;
        }
        finally
        {
            // The flag is reset in finally, so the button is enabled again even after a failure.
            _loadingQueues = false;
        }
    }

    /// <summary>The unit picked for editing, or null when none is.</summary>
    private Unit? SelectedUnit => Page.PickedUnit(Model);

    /// <summary>Whether this unit is the one picked for editing.</summary>
    /// <param name="unit">The unit to test.</param>
    private bool IsPicked(Unit unit)
    {
        var selected = SelectedUnit;
        return selected is not null && selected.Id == unit.Id;
    }

    /// <summary>Picks a unit for editing and closes any selected printer slot.</summary>
    /// <param name="unit">The unit to pick.</param>
    private void PickUnit(Unit unit)
    {
        Page.PickUnit(unit);
        // The slot selection is cleared so that, once the unit is unpicked, an old slot does not
        // reappear in the panel.
        _selectedSlot = null;
    }

    /// <summary>The text the panel below shows when nothing is selected.</summary>
    private string? SettingsNoSelectionText => L["Printers_NoSelection"];

    /// <summary>Whether the caller can change printer settings; false while engineering settings are locked.</summary>
    private bool CanConfigure => Gate.Can(LocalPermission.ProcessManage) && !Page.EngineeringLocked;

    /// <summary>The label of one follow-or-own choice.</summary>
    /// <param name="followsModel">Whether the choice means follow (rather than own).</param>
    /// <param name="text">The string table.</param>
    internal static string FollowChoiceLabel(bool followsModel, IStringLocalizer text) =>
        followsModel ? text["Printers_FollowsModel"] : text["Printers_OwnQueues"];

    /// <summary>How many of a unit's queues are filled in.</summary>
    /// <param name="unit">The unit to count.</param>
    /// <returns>The number of commands carrying a queue.</returns>
    private int QueuesSet(Unit unit)
    {
        var count = 0;
        foreach (var (kind, trigger) in Combinations)
        {
            // A queue counts only when it is not blank or whitespace. The count therefore ranges
            // from 0 to 4.
            if (!string.IsNullOrWhiteSpace(Model.PrinterQueueFor(unit, kind, trigger)))
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Whether any command of the model's actions has no queue this unit will send it
    /// to -- what marks its queue column.
    /// </summary>
    /// <param name="unit">The unit to check.</param>
    private bool MissingUsedQueue(Unit unit)
        => _actions.SelectMany(action => action.Commands)
            .Any(command => string.IsNullOrWhiteSpace(Model.PrinterQueueFor(unit, command.Kind, command.Trigger)));

    /// <summary>The row's text colour class: attention wins over detached.</summary>
    /// <param name="unit">The unit of the row.</param>
    private string? RowClass(Unit unit)
    {
        // A missing queue takes priority over the detached style, so a unit with its own queues
        // still shows as missing when a used command has no queue.
        if (MissingUsedQueue(unit))
        {
            return "as-units-missing";
        }
        return unit.PrintersFollowModel ? null : "as-unit-detached";
    }

    /// <summary>One unit's queue cell: whether it follows the model, or how many own queues it has.</summary>
    /// <param name="unit">The unit of the row.</param>
    private string QueuesLabel(Unit unit) => unit.PrintersFollowModel
        ? L["Printers_RowFollowsModel"]
        : L["Printers_RowOwnQueues", QueuesSet(unit)];

    /// <summary>Header pill text: whether any unit sets its own queues.</summary>
    private string DetachedLabel
    {
        get
        {
            var detached = _units.Count(unit => !unit.PrintersFollowModel);
            // Examples: with 0 detached units the "all on model" text is shown. With 2 of 5
            // detached, the text is given 2 and 5.
            return detached == 0
                ? L["Printers_AllOnModelDefault"]
                : L["Printers_SomeOnTheirOwn", detached, _units.Count];
        }
    }

    /// <summary>Switches one unit between following the model's queues and its own.</summary>
    /// <param name="unit">The unit to switch.</param>
    /// <param name="followsModel">True to follow the model's queues.</param>
    private async Task SetFollowsModelAsync(Unit unit, bool followsModel)
    {
        // A click on the radio that is already checked does nothing, so no save is sent. Without
        // permission, or while engineering settings are locked, nothing changes either, even if
        // the radio's disabled state is bypassed.
        if (!CanConfigure || unit.PrintersFollowModel == followsModel)
        {
            return;
        }
        // The switched unit is picked first so the panel below shows the unit being changed, and
        // any selected slot is closed.
        PickUnit(unit);
        var previous = unit.PrintersFollowModel;
        // Own queues: turning the switch fills them from the model's per-action
        // queues rather than leaving the unit with nothing chosen -- but only
        // when they really are empty, so a set of queues is never clobbered.
        var seeded = !followsModel && OwnSlotsAllEmpty(unit) ? SeedFromModel(unit) : null;
        // The flag is flipped after seeding, so the slots already hold the model's queues when the
        // unit starts using its own.
        unit.PrintersFollowModel = followsModel;
        // The switch and any seeded queues go out in one save. If the save fails, both the flag
        // and the seeded slots are rolled back, so the unit never shows a half-applied switch.
        if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
        {
            unit.PrintersFollowModel = previous;
            // This is null when nothing was seeded, so a failed save only restores the flag and
            // leaves queues the unit already had.
            seeded?.Undo(unit);
        }
    }

    /// <summary>Whether every one of a unit's own queues is still empty.</summary>
    /// <param name="unit">The unit to check.</param>
    private static bool OwnSlotsAllEmpty(Unit unit) => Combinations
        .All(slot => string.IsNullOrWhiteSpace(unit.PrinterQueueFor(slot.Kind, slot.Trigger)));

    /// <summary>Fills a unit's own queues from the model's per-action queues.</summary>
    /// <param name="unit">The unit to fill.</param>
    private SeededSlots SeedFromModel(Unit unit)
    {
        // The unit's four queues are captured before being overwritten, so Undo can restore them
        // exactly.
        var previous = new SeededSlots(
            unit.LabelStartPrinterQueue,
            unit.LabelCompletionPrinterQueue,
            unit.ReportStartPrinterQueue,
            unit.ReportCompletionPrinterQueue);
        foreach (var (kind, trigger) in Combinations)
        {
            // Each own slot is copied from the model's queue for that combination, which may be
            // null, so a model slot with no queue stays empty on the unit.
            unit.SetPrinterQueue(kind, trigger, Model.PrinterQueueFor(kind, trigger));
        }
        return previous;
    }
}
