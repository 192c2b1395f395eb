/*
 * Shows the units of one process model as an editable grid beside an inspector for the picked
 * unit, with a delete confirmation dialog rendered after the card. Each render sorts the model's
 * units by Order, and the page decides which unit is picked, whether editing is locked, and how
 * units are added and renamed. Code and notes edits write straight into the unit and then ask the
 * workspace to save the model, putting the old value back if the save fails. A newly created unit
 * is found through the page once, asked to be revealed, and forgotten after that render.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>
/// Builds its render tree by hand, so every sequence number is a fixed literal the renderer uses to
/// match frames between renders; new frames need numbers that are unique and never change.
/// </summary>
public class ModelUnitsSection : ComponentBase
{
    /// <summary>
    /// Used only to build the shared wording of the delete confirmation message.
    /// </summary>
    [Inject] private IStringLocalizer<SharedStrings> SharedText { get; set; } = default!;

    [Inject] private IStringLocalizer<ProcessStrings> L { get; set; } = default!;

    /// <summary>
    /// Shared workspace that computes channel coverage, saves the model and removes units; every
    /// save and remove is given StationMutations.
    /// </summary>
    [Inject] private ProcessWorkspaceState Workspace { get; set; } = default!;

    [Inject] private IStationMutationBoundary StationMutations { get; set; } = default!;

    /// <summary>
    /// Owning page that holds the picked unit, the engineering lock and its reason, the rename
    /// gate, the rename preview and commit, adding units and the created-row handoff.
    /// </summary>
    [Parameter, EditorRequired] public Pages.Process Page { get; set; } = default!;

    [Parameter, EditorRequired] public ProcessModel Model { get; set; } = default!;

    /// <summary>
    /// Filled by the reference capture on ConfirmDialog, so it stays null until the first render
    /// has finished.
    /// </summary>
    private ConfirmDialog? _confirm;

    /// <summary>
    /// Snapshot of Model.Units sorted by Order, rebuilt in OnParametersSet and given to the grid as
    /// its items.
    /// </summary>
    private IReadOnlyList<Unit> _units = Array.Empty<Unit>();

    /// <summary>
    /// Id of a unit that was just created and should be revealed; it lasts one render, because
    /// OnAfterRender clears it.
    /// </summary>
    private Guid? _revealUnitId;

    /// <summary>
    /// Icon glyph built once from a code point and shared by every remove button.
    /// </summary>
    private static readonly string RemoveGlyph = char.ConvertFromUtf32(0xE667);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Card>(0);
        builder.AddComponentParameter(1, "Class", "as-units-card");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)RenderCardContent);
        builder.CloseComponent();

        // Kept outside the card so the dialog does not depend on the card's layout; the capture
        // stores the instance that RemoveUnitAsync waits on.
        builder.OpenComponent<ConfirmDialog>(115);
        builder.AddComponentReferenceCapture(116, component => _confirm = (ConfirmDialog)component);
        builder.CloseComponent();
    }

    private void RenderCardContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DefinitionSectionHead>(3);
        builder.AddComponentParameter(4, "Title", L["Units_SectionTitle"].Value);
        builder.AddComponentParameter(5, "Line", L["Units_SectionLine"].Value);
        builder.AddComponentParameter(6, "AddLabel", L["Units_AddLabel"].Value);
        // Adding is blocked while engineering is locked, and the page's reason is passed along so
        // the header can say why.
        builder.AddComponentParameter(7, "AddDisabled", Page.EngineeringLocked);
        builder.AddComponentParameter(8, "AddBlockReason", Page.EngineeringSituationReason);
        builder.AddComponentParameter(9, "Add", EventCallback.Factory.Create(this, new Func<Task>(AddUnitAsync)));
        builder.CloseComponent();

        builder.OpenComponent<CollectionLayout>(11);
        builder.AddComponentParameter(12, "CollectionLabel", L["Units_CollectionLabel"].Value);
        builder.AddComponentParameter(13, "InspectorLabel", L["Units_InspectorLabel"].Value);
        builder.AddComponentParameter(14, "WidthKey", "process-units");
        // SelectedUnit asks the page each time, so the inspector follows any pick made elsewhere
        // on the page.
        builder.AddComponentParameter(15, "HasSelection", SelectedUnit is not null);
        builder.AddComponentParameter(16, "InspectorTitle", SelectedUnit?.Name);
        builder.AddComponentParameter(17, "NoSelectionText", NoSelectionText);
        builder.AddAttribute(18, "Collection", (RenderFragment)RenderUnitGrid);
        builder.AddAttribute(72, "Inspector", (RenderFragment)RenderInspector);
        builder.CloseComponent();
    }

    private void RenderUnitGrid(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DataGrid<Unit>>(19);
        builder.AddComponentParameter(20, "Items", _units);
        builder.AddComponentParameter(21, "Virtualized", false);
        builder.AddComponentParameter(22, "Compact", true);
        builder.AddComponentParameter(23, "EmptyText", L["Units_GridEmpty"].Value);
        // The grid calls IsPicked for each row, so highlighting is worked out from the page's
        // current pick and not from state stored here.
        builder.AddComponentParameter(24, "IsRowSelected", new Func<Unit, bool>(IsPicked));
        builder.AddComponentParameter(25, "OnRowSelected", EventCallback.Factory.Create<Unit>(this, new Action<Unit>(PickUnit)));
        // RevealUnit is non-null only on the render after a create, so the grid is asked to reveal
        // that row once.
        builder.AddComponentParameter(26, "RevealRow", RevealUnit);
        builder.AddAttribute(27, "Columns", (RenderFragment)RenderUnitColumns);
        builder.CloseComponent();
    }

    private void RenderUnitColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DataColumn<Unit>>(28);
        builder.AddComponentParameter(29, "Header", L["Units_ColumnName"].Value);
        builder.AddComponentParameter(30, "Width", "*");
        builder.AddComponentParameter(31, "MinWidth", "140px");
        builder.AddAttribute(32, "CellTemplate", (RenderFragment<Unit>)(unit => cell =>
        {
            cell.OpenComponent<RenameField>(33);
            cell.AddComponentParameter(34, "Value", unit.Name);
            cell.AddComponentParameter(35, "PreviewAsync",
                new Func<string, CancellationToken, Task<ConfigurationRenamePreview>>(
                    (value, token) => Page.PreviewUnitRenameAsync(unit, value, token)));
            cell.AddComponentParameter(36, "CommitAsync",
                new Func<string, Task>(value => Page.CommitUnitRenameAsync(unit, value)));
            // Renaming has its own gate, CanRenameProcess, separate from the engineering lock that
            // controls adding and removing.
            cell.AddComponentParameter(37, "Disabled", !Page.CanRenameProcess);
            // Keying by unit id keeps each rename field bound to its own unit when the sorted
            // order changes, so an edit in progress is not moved to a different row.
            cell.SetKey(unit.Id);
            cell.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<DataColumn<Unit>>(39);
        builder.AddComponentParameter(40, "Header", L["Units_ColumnCode"].Value);
        builder.AddComponentParameter(41, "Width", "104px");
        builder.AddAttribute(42, "CellTemplate", (RenderFragment<Unit>)(unit => cell =>
        {
            cell.OpenComponent<TextField>(43);
            // A null code is shown as an empty box; CommitCodeAsync turns empty input back into
            // null.
            cell.AddComponentParameter(44, "Value", unit.Code ?? string.Empty);
            cell.AddComponentParameter(45, "Placeholder", L["Units_CodePlaceholder"].Value);
            cell.AddComponentParameter(46, "CommitOnBlur", true);
            cell.AddComponentParameter(47, "Tooltip", L["Units_CodeTooltip"].Value);
            cell.AddComponentParameter(48, "ValueChanged",
                EventCallback.Factory.Create<string>(this, new Func<string, Task>(value => CommitCodeAsync(unit, value))));
            cell.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<DataColumn<Unit>>(50);
        builder.AddComponentParameter(51, "Header", L["Units_ColumnChannels"].Value);
        builder.AddComponentParameter(52, "Width", "150px");
        builder.AddAttribute(53, "CellTemplate", (RenderFragment<Unit>)(unit => cell =>
        {
            cell.OpenElement(54, "span");
            cell.AddAttribute(55, "class", CoverageClass(unit));
            cell.AddContent(56, CoverageOf(unit));
            cell.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<DataColumn<Unit>>(58);
        builder.AddComponentParameter(59, "Header", "");
        builder.AddComponentParameter(60, "Width", "44px");
        builder.AddAttribute(61, "CellTemplate", (RenderFragment<Unit>)(unit => cell =>
        {
            cell.OpenElement(62, "div");
            cell.AddAttribute(63, "class", "ui-grid-actions");
            // Stops click and focus from bubbling up from the action cell, so pressing remove does
            // not also select the row through OnRowSelected.
            cell.AddEventStopPropagationAttribute(64, "onclick", true);
            cell.AddEventStopPropagationAttribute(65, "onfocusin", true);
            cell.OpenComponent<IconButton>(66);
            cell.AddComponentParameter(67, "Glyph", RemoveGlyph);
            cell.AddComponentParameter(68, "Danger", true);
            // When the page gives a lock reason, it replaces the usual remove tooltip, telling the
            // user why the button is disabled.
            cell.AddComponentParameter(69, "Tooltip", Page.EngineeringSituationReason ?? L["Units_RemoveTooltip"].Value);
            cell.AddComponentParameter(70, "Disabled", Page.EngineeringLocked);
            cell.AddComponentParameter(71, "OnClick",
                EventCallback.Factory.Create(this, new Func<Task>(() => RemoveUnitAsync(unit))));
            cell.CloseComponent();
            cell.CloseElement();
        }));
        builder.CloseComponent();
    }

    private void RenderInspector(RenderTreeBuilder builder)
    {
        // Nothing is drawn without a pick; CollectionLayout then shows NoSelectionText because
        // HasSelection is false.
        Unit? unit = SelectedUnit;
        if (unit is null)
        {
            return;
        }

        builder.OpenElement(73, "div");
        builder.AddAttribute(74, "class", "ui-inspector");
        // Keying the inspector by unit id means choosing another unit rebuilds its fields, so text
        // typed for one unit is never carried over to the next.
        builder.SetKey(unit.Id);

        builder.OpenComponent<LabelledField>(75);
        builder.AddComponentParameter(76, "Label", L["Units_NameLabel"].Value);
        builder.AddComponentParameter(77, "Class", "ui-inspector-field");
        builder.AddAttribute(78, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<RenameField>(79);
            field.AddComponentParameter(80, "Value", unit.Name);
            field.AddComponentParameter(81, "Legend", L["Units_NameLegend"].Value);
            field.AddComponentParameter(82, "PreviewAsync",
                new Func<string, CancellationToken, Task<ConfigurationRenamePreview>>(
                    (value, token) => Page.PreviewUnitRenameAsync(unit, value, token)));
            field.AddComponentParameter(83, "CommitAsync",
                new Func<string, Task>(value => Page.CommitUnitRenameAsync(unit, value)));
            field.AddComponentParameter(84, "Disabled", !Page.CanRenameProcess);
            field.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<LabelledField>(86);
        builder.AddComponentParameter(87, "Label", L["Units_CodeLabel"].Value);
        builder.AddComponentParameter(88, "Class", "ui-inspector-field");
        builder.AddAttribute(89, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<TextField>(90);
            field.AddComponentParameter(91, "Value", unit.Code ?? string.Empty);
            field.AddComponentParameter(92, "Class", "w-180");
            field.AddComponentParameter(93, "Placeholder", L["Units_CodePlaceholder"].Value);
            field.AddComponentParameter(94, "CommitOnBlur", true);
            field.AddComponentParameter(95, "ValueChanged",
                EventCallback.Factory.Create<string>(this, new Func<string, Task>(value => CommitCodeAsync(unit, value))));
            field.CloseComponent();

            field.OpenElement(97, "div");
            field.AddAttribute(98, "class", "field-description");
            field.AddContent(99, L["Units_CodeNote"].Value);
            field.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<LabelledField>(101);
        builder.AddComponentParameter(102, "Label", L["Units_NotesLabel"].Value);
        builder.AddComponentParameter(103, "Class", "ui-inspector-field");
        builder.AddAttribute(104, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<TextField>(105);
            field.AddComponentParameter(106, "Value", unit.Notes ?? string.Empty);
            field.AddComponentParameter(107, "Multiline", true);
            field.AddComponentParameter(108, "MinHeightPx", 96);
            field.AddComponentParameter(109, "ValueChanged",
                EventCallback.Factory.Create<string>(this, new Func<string, Task>(value => CommitNotesAsync(unit, value))));
            field.CloseComponent();

            field.OpenElement(111, "div");
            field.AddAttribute(112, "class", "field-description");
            field.AddContent(113, L["Units_NotesNote"].Value);
            field.CloseElement();
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // A new sorted list is built on every parameter set, so edits, additions and removals in
        // the model show up after the parent re-renders.
        _units = new List<Unit>(Model.Units.OrderBy(unit => unit.Order));

        // The predicate lets the page give up its pending created id only if this list holds that
        // unit; when nothing matches, the reveal id is left as it was.
        Guid? created = Page.TakeCreatedRow(id => _units.Any(unit => unit.Id == id));
        if (created.HasValue)
        {
            _revealUnitId = created.Value;
        }
    }

    private Unit? RevealUnit => _revealUnitId is { } id ? _units.FirstOrDefault(unit => unit.Id == id) : null;

    /// <summary>
    /// Clearing after every render limits the reveal to the first render after a create, so later
    /// renders do not scroll back to it.
    /// </summary>
    protected override void OnAfterRender(bool firstRender) => _revealUnitId = null;

    private Unit? SelectedUnit => Page.PickedUnit(Model);

    private bool IsPicked(Unit unit) => SelectedUnit is { } selected && selected.Id == unit.Id;

    private void PickUnit(Unit unit) => Page.PickUnit(unit);

    private Task AddUnitAsync() => Page.AddUnitAsync(Model);

    /// <summary>
    /// Runs only from a rendered remove button, which is why the dialog reference can be assumed to
    /// be set.
    /// </summary>
    private async Task RemoveUnitAsync(Unit unit)
    {
        bool confirmed = await _confirm!.ConfirmAsync(L["Units_ConfirmDeleteTitle"],
            ConfirmDialog.DeleteMessage(unit.Name, L["Units_ConfirmDeleteBody"], SharedText));
        if (!confirmed)
        {
            return;
        }

        // Read before removal, because once the unit is gone IsPicked can no longer tell whether
        // it was the pick.
        bool wasPicked = IsPicked(unit);
        await Workspace.RemoveUnitAsync(Model, unit, StationMutations);

        // The pick is cleared only when the removed unit was picked and is really gone from the
        // model, so a removal that did not happen keeps the inspector open.
        if (wasPicked && Model.Units.All(candidate => candidate.Id != unit.Id))
        {
            Page.ClearPickedUnit();
        }
    }

    /// <summary>
    /// Separates a model with no units from a model where nothing has been picked yet.
    /// </summary>
    private string NoSelectionText => _units.Count == 0 ? L["Units_NoModelUnits"].Value : L["Units_NoSelection"].Value;

    /// <summary>
    /// Turns the workspace's covered and total channel counts into the shared label from
    /// ChannelsPanel, for example 2 covered of 3 as that label words it.
    /// </summary>
    private string CoverageOf(Unit unit)
    {
        (int covered, int total) = Workspace.Coverage(Model, unit);
        return ChannelsPanel.CoverageLabel(covered, total, L);
    }

    /// <summary>
    /// The warning class goes on while some of the unit's channels are not covered; a fully
    /// covered unit, or one with zero channels, gets no class.
    /// </summary>
    private string? CoverageClass(Unit unit) =>
        Workspace.Coverage(Model, unit) is var (covered, total) && covered < total ? "as-units-missing" : null;

    /// <summary>
    /// Picks the unit first, so editing a code in the grid also opens that unit in the inspector.
    /// Input is trimmed, and whitespace-only input becomes null: "  A1 " is stored as "A1", while "
    /// " clears the code. If the save fails, the earlier code is put back.
    /// </summary>
    private async Task CommitCodeAsync(Unit unit, string value)
    {
        Page.PickUnit(unit);
        string previous = unit.Code;
        unit.Code = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
        {
            unit.Code = previous;
        }
    }

    /// <summary>
    /// Unlike codes, notes are kept untrimmed so multiline text keeps its layout, and editing them
    /// does not change the pick; whitespace-only input still clears them to null, and the earlier
    /// notes come back if the save fails.
    /// </summary>
    private async Task CommitNotesAsync(Unit unit, string value)
    {
        string? previous = unit.Notes;
        unit.Notes = string.IsNullOrWhiteSpace(value) ? null : value;
        if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
        {
            unit.Notes = previous;
        }
    }
}
