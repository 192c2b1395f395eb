/*
 * Renders a card with a grid of four rows, one for each pairing of label or report kind with start
 * or completion trigger. Each row shows which actions use that slot and a combo box for choosing
 * its printer queue. When Unit is set, the queue is read from and written to the unit; otherwise
 * it goes to the model. Choosing a value normalizes it, writes it into the domain object, asks the
 * workspace to save the model, and restores the earlier queue if the save reports failure. The
 * static helpers build the row texts and option list from a localizer passed in as an argument.
 */
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>
/// Edits ONE printer queue per (kind, trigger) pair — the authorable destination of every action
/// command — for a template (Unit null) or a unit (Unit set). The legend is supplied by the host as
/// a standard field description.
/// </summary>
public class UnitPrintersPanel : ComponentBase
{
    /// <summary>
    /// Localizer key for the text that marks a slot no action uses. UsedBy returns this text and
    /// IsUnused compares against it, so both rely on the same key.
    /// </summary>
    internal const string NoActionKey = "UnitPrinters_NoAction";

    [Inject] private ProcessWorkspaceState Workspace { get; set; } = null!;
    [Inject] private IStationMutationBoundary StationMutations { get; set; } = null!;

    /// <summary>Local strings for the process page.</summary>
    [Inject] private IStringLocalizer<ProcessStrings> L { get; set; } = null!;

    /// <summary>The authorization state that decides whether the controls are editable.</summary>
    [Inject] private WebCommandGate Gate { get; set; } = null!;

    /// <summary>The template whose queues are edited.</summary>
    [Parameter, EditorRequired] public ProcessModel Model { get; set; } = null!;

    /// <summary>The unit whose override is edited; null edits the template defaults.</summary>
    [Parameter] public Unit? Unit { get; set; }

    /// <summary>The host's description text for the control, rendered as a standard field description.</summary>
    [Parameter] public string Legend { get; set; } = string.Empty;

    /// <summary>True while a run is locked; the controls are then not configurable.</summary>
    [Parameter] public bool Locked { get; set; }

    /// <summary>True while the control cannot be edited, independent of permission.</summary>
    [Parameter] public bool Disabled { get; set; }

    /// <summary>The installed queue names from the operating system; empty when nothing is installed.</summary>
    [Parameter] public IReadOnlyList<string> InstalledQueues { get; set; } = Array.Empty<string>();

    /// <summary>
    /// The grid title. Null falls back to the standard "Printers" heading.
    /// </summary>
    [Parameter] public string? Title { get; set; }

    /// <summary>Why the installed-queue list is unavailable; null when it loaded.</summary>
    [Parameter] public string? QueueError { get; set; }

    /// <summary>
    /// Editing needs both the ProcessManage permission and no run lock. Disabled is kept out of
    /// this property so the banner below can tell the two cases apart.
    /// </summary>
    private bool CanConfigure => Gate.Can(LocalPermission.ProcessManage) && !Locked;

    /// <summary>
    /// Rebuilt on every read, so each render recomputes the used-by text from the current model. It
    /// always yields four rows, in the order of Combinations.
    /// </summary>
    private IReadOnlyList<SlotRow> Rows
    {
        get
        {
            var list = new List<SlotRow>();
            list.AddRange(Combinations.Select(slot =>
                new SlotRow(slot.Kind, slot.Trigger, UsedBy(Model, slot.Kind, slot.Trigger, L))));
            return list;
        }
    }

    /// <summary>
    /// The whole panel sits inside a Card, and its body is passed as the Card's child content.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Card>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)RenderCardContent);
        builder.CloseComponent();
    }

    private void RenderCardContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "as-card-head-row");
        builder.OpenElement(2, "div");
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "as-card-title");
        // Only a null Title falls back to the localized default. An empty string is rendered as
        // given.
        builder.AddContent(5, Title ?? L["UnitPrinters_DefaultTitle"].Value);
        builder.CloseElement();
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "field-description");
        builder.AddContent(8, Legend);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The banner shows only when the host has not disabled the control but permission or the
        // lock blocks editing. For example, Locked true and Disabled false shows it; Disabled true
        // hides it whatever the permission.
        if (!Disabled && !CanConfigure)
        {
            builder.OpenComponent<Banner>(9);
            builder.AddComponentParameter(10, "Severity", Banner.BannerSeverity.Caution);
            builder.AddComponentParameter(11, "Class", "as-mt");
            builder.AddAttribute(12, "ChildContent", (RenderFragment)(content =>
                content.AddContent(0, L["UnitPrinters_PermissionBanner"].Value)));
            builder.CloseComponent();
        }

        // The queue error appears as its own banner, and the grid is still rendered below it, so
        // configured values stay visible.
        if (QueueError is not null)
        {
            builder.OpenComponent<Banner>(13);
            builder.AddComponentParameter(14, "Severity", Banner.BannerSeverity.Caution);
            builder.AddComponentParameter(15, "Title", L["Printers_QueuesUnavailable"].Value);
            builder.AddComponentParameter(16, "Class", "as-mt");
            builder.AddAttribute(17, "ChildContent", (RenderFragment)(content =>
                content.AddContent(0, QueueError)));
            builder.CloseComponent();
        }

        // Virtualization is off; the grid only ever holds the four slot rows.
        builder.OpenComponent<DataGrid<SlotRow>>(18);
        builder.AddComponentParameter(19, "Items", Rows);
        builder.AddComponentParameter(20, "Virtualized", false);
        builder.AddComponentParameter(21, "Compact", true);
        builder.AddComponentParameter(22, "Class", "as-mt");
        builder.AddAttribute(23, "Columns", (RenderFragment)RenderColumns);
        builder.CloseComponent();
    }

    private void RenderColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DataColumn<SlotRow>>(0);
        builder.AddComponentParameter(1, "Header", L["UnitPrinters_ColumnType"].Value);
        builder.AddComponentParameter(2, "Width", "80px");
        builder.AddAttribute(3, "CellTemplate", (RenderFragment<SlotRow>)(row => cell =>
        {
            cell.OpenElement(0, "span");
            cell.AddAttribute(1, "title", TypeTooltip(row.Kind, L));
            cell.AddContent(2, TypeText(row.Kind, L));
            cell.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<DataColumn<SlotRow>>(4);
        builder.AddComponentParameter(5, "Header", L["UnitPrinters_ColumnWhen"].Value);
        builder.AddComponentParameter(6, "Width", "100px");
        builder.AddComponentParameter(7, "TextSelector", new Func<SlotRow, string>(row => TriggerText(row.Trigger, L)));
        builder.CloseComponent();

        builder.OpenComponent<DataColumn<SlotRow>>(8);
        builder.AddComponentParameter(9, "Header", L["UnitPrinters_ColumnUsedBy"].Value);
        builder.AddComponentParameter(10, "Width", "*");
        builder.AddComponentParameter(11, "MinWidth", "140px");
        builder.AddComponentParameter(12, "TextSelector", new Func<SlotRow, string>(row => row.UsedBy));
        builder.CloseComponent();

        builder.OpenComponent<DataColumn<SlotRow>>(13);
        builder.AddComponentParameter(14, "Header", L["UnitPrinters_ColumnQueue"].Value);
        builder.AddComponentParameter(15, "Width", "260px");
        builder.AddAttribute(16, "CellTemplate", (RenderFragment<SlotRow>)(row => cell =>
        {
            // Read on each cell render. A missing queue becomes an empty string, which matches the
            // value of the "not configured" option.
            var current = QueueName(row);
            cell.OpenComponent<ComboBox<QueueOption, string>>(0);
            cell.AddComponentParameter(1, "Items", QueueOptions(InstalledQueues, current, L));
            cell.AddComponentParameter(2, "DisplaySelector", new Func<QueueOption, string>(option => option.Label));
            cell.AddComponentParameter(3, "ValueSelector", new Func<QueueOption, string>(option => option.Value));
            cell.AddComponentParameter(4, "Value", current);
            cell.AddComponentParameter(5, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => SetQueueAsync(row, value)));
            // The same condition that SetQueueAsync checks before writing.
            cell.AddComponentParameter(6, "Disabled", Disabled || !CanConfigure);
            cell.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The compact description of the actions currently using the slot.
    /// </summary>
    internal static string UsedBy(ProcessModel model, ProcessActionKind kind,
        ProcessActionTrigger trigger, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(text);

        // An action counts when any of its commands matches both kind and trigger. Names keep
        // OrderedActions order, and case-insensitive duplicates collapse to the first spelling.
        // For example, matching actions "Print", "print" and "Ship" give "Print, Ship".
        var names = model.OrderedActions
            .Where(action => action.OrderedCommands.Any(command => command.Kind == kind && command.Trigger == trigger))
            .Select(action => action.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // With no matching action, the localized no-action text is returned instead of an empty
        // string.
        return names.Count == 0 ? text[NoActionKey] : string.Join(", ", names);
    }

    /// <summary>True when the used-by text is the no-action text.</summary>
    internal static bool IsUnused(string usedBy, IStringLocalizer text) =>
        usedBy == text[NoActionKey].Value;

    /// <summary>The short kind label used in the type column.</summary>
    internal static string TypeText(ProcessActionKind kind, IStringLocalizer text) =>
        text[kind == ProcessActionKind.Report ? "UnitPrinters_TypeReport" : "UnitPrinters_TypeLabel"];

    /// <summary>The short trigger label used as the "when" column value.</summary>
    internal static string TriggerText(ProcessActionTrigger trigger, IStringLocalizer text) =>
        text[trigger == ProcessActionTrigger.Completion ? "UnitPrinters_TriggerCompletion" : "UnitPrinters_TriggerStart"];

    /// <summary>
    /// The four slots in display order. Rows iterates this array, so the grid's row order comes
    /// from here.
    /// </summary>
    private static readonly (ProcessActionKind Kind, ProcessActionTrigger Trigger)[] Combinations =
    [
        (ProcessActionKind.Label, ProcessActionTrigger.Start),
        (ProcessActionKind.Label, ProcessActionTrigger.Completion),
        (ProcessActionKind.Report, ProcessActionTrigger.Start),
        (ProcessActionKind.Report, ProcessActionTrigger.Completion),
    ];

    /// <summary>The display label with the execution-time slot name and action type, e.g. "At Start (Label)".</summary>
    internal static string SlotLabel(ProcessActionKind kind, ProcessActionTrigger trigger, IStringLocalizer text) =>
        text[trigger == ProcessActionTrigger.Completion ? "UnitPrinters_SlotAtCompletion" : "UnitPrinters_SlotAtStart", TypeText(kind, text)];

    /// <summary>
    /// Any kind other than Report gets the label tooltip, the same split TypeText uses.
    /// </summary>
    internal static string TypeTooltip(ProcessActionKind kind, IStringLocalizer text) =>
        text[kind == ProcessActionKind.Report ? "UnitPrinters_ReportTooltip" : "UnitPrinters_LabelTooltip"];

    /// <summary>
    /// Reads from the unit when one is set, otherwise from the template. A null queue becomes an
    /// empty string.
    /// </summary>
    private string QueueName(SlotRow row) =>
        (Unit is not null ? Unit.PrinterQueueFor(row.Kind, row.Trigger) : Model.PrinterQueueFor(row.Kind, row.Trigger)) ?? string.Empty;

    /// <summary>The fixed first option is the empty "not configured" entry.</summary>
    internal static IReadOnlyList<QueueOption> QueueOptions(
        IReadOnlyList<string> installedQueues, string current, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(installedQueues);
        ArgumentNullException.ThrowIfNull(text);

        // The first entry has an empty value, so choosing it clears the queue through the
        // whitespace check in SetQueueAsync.
        var options = new List<QueueOption>
        {
            new(string.Empty, text["UnitPrinters_QueueNotConfigured"])
        };
        // Installed names are sorted case-insensitively, and each one serves as both value and
        // label.
        options.AddRange(installedQueues.OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .Select(name => new QueueOption(name, name)));
        // A configured queue that is not installed, compared case-insensitively, is inserted right
        // after the empty entry with a "not installed" label, so the combo box can still show it.
        // For example, installed ["b", "A"] and current "Old" give [not configured, Old (not
        // installed), A, b]. A blank current value adds nothing.
        if (!string.IsNullOrWhiteSpace(current) &&
            !installedQueues.Contains(current, StringComparer.OrdinalIgnoreCase))
        {
            options.Insert(1, new QueueOption(current, text["UnitPrinters_QueueNotInstalled", current]));
        }

        return options;
    }

    private async Task SetQueueAsync(SlotRow row, string value)
    {
        // When editing is blocked, nothing is written to the domain objects and nothing is saved.
        if (Disabled || !CanConfigure)
        {
            return;
        }

        // Empty or whitespace-only input becomes null, which clears the slot. Other input is
        // trimmed, so "  Q1 " is stored as "Q1".
        var normalized = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        if (Unit is not null)
        {
            // The earlier value is captured before the write so it can be restored if the save
            // fails.
            var previous = Unit.PrinterQueueFor(row.Kind, row.Trigger);
            Unit.SetPrinterQueue(row.Kind, row.Trigger, normalized);
            // The save is called with Model in both branches, even when the change is on the unit.
            if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
            {
                // On a failed save, the unit's slot goes back to its earlier value, which may be
                // null.
                Unit.SetPrinterQueue(row.Kind, row.Trigger, previous);
            }
        }
        else
        {
            // The template branch follows the same capture, write, save and restore order as the
            // unit branch.
            var previous = Model.PrinterQueueFor(row.Kind, row.Trigger);
            Model.SetPrinterQueue(row.Kind, row.Trigger, normalized);
            if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
            {
                Model.SetPrinterQueue(row.Kind, row.Trigger, previous);
            }
        }
    }

    /// <summary>
    /// Value is what gets stored as the queue name; Label is what the combo box displays.
    /// </summary>
    internal sealed record QueueOption(string Value, string Label);

    /// <summary>
    /// UsedBy is computed once when the row is built and is not recomputed until Rows is read
    /// again.
    /// </summary>
    private sealed record SlotRow(ProcessActionKind Kind, ProcessActionTrigger Trigger, string UsedBy);
}
