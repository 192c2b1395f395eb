using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Pages;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>
/// The Productivity Settings screen. The upper area holds the model's quantity window and its quantity
/// indicators - the ones a cockpit assumes. Each <b>Unit</b> in the lower area may follow that window
/// (its dashboards keep matching the model's) or configure its own, under which its cockpit is a
/// <i>by Unit</i> view.
///
/// <para>A unit's choice between the model's default and a configuration of its own is a radio pair,
/// and the card below it names the window in force. <b>Fields on the settings card advise; they do not
/// lock</b> (MDR-0039).</para>
/// </summary>
public class ProductivityPanel : ComponentBase
{
    [Inject] private ProcessWorkspaceState Workspace { get; set; } = default!;

    [Inject] private IStationMutationBoundary StationMutations { get; set; } = default!;

    [Inject] private IStringLocalizer<SharedStrings> SharedText { get; set; } = default!;

    [Inject] private IStringLocalizer<ProcessStrings> L { get; set; } = default!;

    /// <summary>
    /// Fully qualified because inside this namespace a bare Process resolves to the namespace, not
    /// the page type.
    /// </summary>
    [Parameter, EditorRequired] public Components.Pages.Process Page { get; set; } = default!;

    [Parameter, EditorRequired] public ProcessModel Model { get; set; } = default!;

    private IReadOnlyList<Unit> _units = [];
    private IReadOnlyList<QuantityIndicator> _quantities = [];

    /// <summary>
    /// A quantity just added and not yet in the model's collection - the same shape the procedure
    /// table's draft row has (MDA-0118): held here until <see cref="QuantityIndicatorSettings"/> adopts
    /// it, so an element being created is visible from its first field and the grid survives a rename.
    /// </summary>
    private QuantityIndicator? _draftQuantity;

    /// <summary>
    /// The selected quantity row's stable identity. A grid row is an index into whatever the
    /// collection happens to be, and the draft row changes that collection every time it is added.
    /// </summary>
    private Guid? _selectedQuantityId;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position and must stay unique within each builder.
        // The gaps between them are harmless, but reusing a number for a different element
        // confuses the renderer's diff.
        builder.OpenComponent<PanelHeader>(0);
        builder.AddComponentParameter(1, "Glyph", NodeGlyphs.Productivity);
        builder.AddComponentParameter(2, "Title", L["Productivity_Title"].Value);
        builder.AddComponentParameter(3, "Sub", L["Productivity_Sub"].Value);
        builder.AddComponentParameter(4, "Pills", (RenderFragment)(pills =>
        {
            pills.OpenElement(5, "span");
            pills.AddAttribute(6, "class", "as-pill");
            pills.AddContent(7, UnitPill);
            pills.CloseElement();
            pills.AddMarkupContent(8, "\n");
            pills.OpenElement(9, "span");
            pills.AddAttribute(10, "class", "as-pill");
            pills.AddContent(11, DetachedLabel);
            pills.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<StackedAreas>(13);
        builder.AddComponentParameter(14, "HeightKey", "process-productivity-stack");
        builder.AddComponentParameter(15, "WidthKey", "process-productivity");
        builder.AddComponentParameter(16, "TopLabel", L["Productivity_TopLabel"].Value);
        builder.AddComponentParameter(17, "BottomLabel", L["Productivity_BottomLabel"].Value);
        builder.AddComponentParameter(18, "HasSelection", SettingsHasSelection);
        builder.AddComponentParameter(19, "SettingsTitle", SettingsTitle);
        builder.AddComponentParameter(20, "SelectionKey", SettingsKey);
        builder.AddComponentParameter(21, "SettingsSource", SettingsSource);
        builder.AddComponentParameter(22, "NoSelectionText", SettingsNoSelectionText);
        builder.AddComponentParameter(23, "TopHead", (RenderFragment)RenderDefinitionHead);
        builder.AddComponentParameter(31, "Top", (RenderFragment)RenderQuantities);
        builder.AddComponentParameter(85, "BottomHead", (RenderFragment)RenderUnitsHead);
        builder.AddComponentParameter(88, "Bottom", (RenderFragment)RenderUnits);
        builder.AddComponentParameter(120, "Settings", (RenderFragment)RenderSettings);
        builder.CloseComponent();

        builder.OpenComponent<ConfirmDialog>(172);
        // _confirm is only assigned after the first render. RemoveQuantityAsync runs from a click,
        // so by then it is set.
        builder.AddComponentReferenceCapture(173, dialog => _confirm = (ConfirmDialog)dialog);
        builder.CloseComponent();
    }

    private void RenderDefinitionHead(RenderTreeBuilder head)
    {
        head.OpenComponent<DefinitionSectionHead>(24);
        head.AddComponentParameter(25, "Title", L["Productivity_DefinitionTitle"].Value);
        head.AddComponentParameter(26, "Line", L["Productivity_DefinitionLine"].Value);
        head.AddComponentParameter(27, "AddLabel", L["Productivity_AddQuantity"].Value);
        head.AddComponentParameter(28, "AddDisabled", AddQuantityDisabled);
        head.AddComponentParameter(29, "AddBlockReason", AddQuantityBlockReason);
        head.AddComponentParameter(30, "Add", EventCallback.Factory.Create(this, AddQuantity));
        head.CloseComponent();
    }

    private void RenderQuantities(RenderTreeBuilder top)
    {
        top.OpenComponent<ProductivityWindowFields>(32);
        top.AddComponentParameter(33, "Model", Model);
        top.AddComponentParameter(34, "Unit", (Unit?)null);
        top.CloseComponent();

        top.OpenElement(36, "div");
        top.AddAttribute(37, "class", "as-mt");
        top.OpenComponent<DataGrid<QuantityIndicator>>(38);
        top.AddComponentParameter(39, "Items", _quantities);
        top.AddComponentParameter(40, "Virtualized", false);
        top.AddComponentParameter(41, "Compact", true);
        top.AddComponentParameter(42, "EmptyText", L["Productivity_QuantitiesEmpty"].Value);
        top.AddComponentParameter(43, "IsRowSelected",
            (Func<QuantityIndicator, bool>)(row => _selectedQuantityId == row.Id));
        top.AddComponentParameter(44, "OnRowSelected",
            EventCallback.Factory.Create<QuantityIndicator>(this, SelectQuantity));
        top.AddComponentParameter(45, "Columns", (RenderFragment)(columns =>
        {
            columns.OpenComponent<DataColumn<QuantityIndicator>>(46);
            columns.AddComponentParameter(47, "Header", L["Productivity_ColumnQuantity"].Value);
            columns.AddComponentParameter(48, "Width", "*");
            columns.AddComponentParameter(49, "MinWidth", "160px");
            columns.AddComponentParameter(50, "TextSelector", (Func<QuantityIndicator, string>)(quantity => quantity.Name));
            columns.CloseComponent();

            columns.OpenComponent<DataColumn<QuantityIndicator>>(52);
            columns.AddComponentParameter(53, "Header", L["Productivity_ColumnCountedIn"].Value);
            columns.AddComponentParameter(54, "Width", "130px");
            columns.AddComponentParameter(55, "CellTemplate", (RenderFragment<QuantityIndicator>)(quantity => cell =>
            {
                string outputUnit = QuantityIndicatorSettings.OutputUnit(Model, quantity, L);
                cell.OpenElement(56, "span");
                // A unit text the settings class does not recognise as readable gets the
                // missing-units style. The tooltip explains why.
                cell.AddAttribute(57, "class", QuantityIndicatorSettings.IsUnitReadable(outputUnit, L) ? null : "as-units-missing");
                cell.AddAttribute(58, "title", QuantityIndicatorSettings.OutputUnitHint(outputUnit, L));
                cell.AddContent(59, outputUnit);
                cell.CloseElement();
            }));
            columns.CloseComponent();

            columns.OpenComponent<DataColumn<QuantityIndicator>>(61);
            columns.AddComponentParameter(62, "Header", L["Productivity_ColumnSums"].Value);
            columns.AddComponentParameter(63, "Width", "*");
            columns.AddComponentParameter(64, "MinWidth", "180px");
            columns.AddComponentParameter(65, "CellTemplate", (RenderFragment<QuantityIndicator>)(quantity => cell =>
            {
                string sources = QuantityIndicatorSettings.SourcesLabel(Model, quantity, L);
                cell.OpenElement(66, "span");
                // A quantity with zero sources sums nothing, so it is marked the same way as an
                // unreadable unit.
                cell.AddAttribute(67, "class", quantity.Sources.Count == 0 ? "as-units-missing" : null);
                cell.AddAttribute(68, "title", sources);
                cell.AddContent(69, sources);
                cell.CloseElement();
            }));
            columns.CloseComponent();

            columns.OpenComponent<DataColumn<QuantityIndicator>>(71);
            columns.AddComponentParameter(72, "Header", "");
            columns.AddComponentParameter(73, "Width", "44px");
            columns.AddComponentParameter(74, "CellTemplate", (RenderFragment<QuantityIndicator>)(quantity => cell =>
            {
                cell.OpenElement(75, "div");
                cell.AddAttribute(76, "class", "ui-grid-actions");
                // Stops the click and focus from reaching the row, so pressing remove does not
                // also select the quantity.
                cell.AddEventStopPropagationAttribute(77, "onclick", true);
                cell.AddEventStopPropagationAttribute(78, "onfocusin", true);
                cell.OpenComponent<IconButton>(79);
                cell.AddComponentParameter(80, "Glyph", RemoveGlyph);
                cell.AddComponentParameter(81, "Tooltip", L["Productivity_RemoveQuantity"].Value);
                cell.AddComponentParameter(82, "Danger", true);
                // The button is disabled under the engineering lock, but RemoveQuantityAsync
                // checks the lock again itself.
                cell.AddComponentParameter(83, "Disabled", Page.EngineeringLocked);
                cell.AddComponentParameter(84, "OnClick", EventCallback.Factory.Create(this, () => RemoveQuantityAsync(quantity)));
                cell.CloseComponent();
                cell.CloseElement();
            }));
            columns.CloseComponent();
        }));
        top.CloseComponent();
        top.CloseElement();
    }

    private void RenderUnitsHead(RenderTreeBuilder head)
    {
        head.OpenComponent<UnitsSectionHead>(86);
        // Managing units is handed to the page, which owns the units list for this model.
        head.AddComponentParameter(87, "ManageUnits", EventCallback.Factory.Create(this, () => Page.OpenUnitsAsync(Model)));
        head.CloseComponent();
    }

    private void RenderUnits(RenderTreeBuilder bottom)
    {
        bottom.OpenComponent<DataGrid<Unit>>(89);
        bottom.AddComponentParameter(90, "Items", _units);
        bottom.AddComponentParameter(91, "Virtualized", false);
        bottom.AddComponentParameter(92, "Compact", true);
        bottom.AddComponentParameter(93, "EmptyText", L["Productivity_UnitsEmpty"].Value);
        bottom.AddComponentParameter(94, "IsRowSelected", (Func<Unit, bool>)IsPicked);
        bottom.AddComponentParameter(95, "OnRowSelected", EventCallback.Factory.Create<Unit>(this, PickUnit));
        bottom.AddComponentParameter(96, "Columns", (RenderFragment)(columns =>
        {
            columns.OpenComponent<DataColumn<Unit>>(97);
            columns.AddComponentParameter(98, "Header", L["Productivity_ColumnUnit"].Value);
            columns.AddComponentParameter(99, "Width", "*");
            columns.AddComponentParameter(100, "MinWidth", "120px");
            columns.AddComponentParameter(101, "TextSelector", (Func<Unit, string>)(unit => unit.Name));
            columns.CloseComponent();

            columns.OpenComponent<DataColumn<Unit>>(103);
            columns.AddComponentParameter(104, "Header", L["Productivity_ColumnConfiguration"].Value);
            columns.AddComponentParameter(105, "Width", "170px");
            columns.AddComponentParameter(106, "CellTemplate", (RenderFragment<Unit>)(unit => cell =>
            {
                cell.OpenElement(107, "span");
                // Only detached units are styled, so units following the model read as the plain
                // default.
                cell.AddAttribute(108, "class", unit.ProductivityFollowsModel ? null : "as-unit-detached");
                cell.AddContent(109, SourceLabel(unit, L));
                cell.CloseElement();
            }));
            columns.CloseComponent();

            columns.OpenComponent<DataColumn<Unit>>(111);
            columns.AddComponentParameter(112, "Header", L["Productivity_ColumnPeriod"].Value);
            columns.AddComponentParameter(113, "Width", "100px");
            columns.AddComponentParameter(114, "TextSelector", (Func<Unit, string>)PeriodLabel);
            columns.CloseComponent();

            columns.OpenComponent<DataColumn<Unit>>(116);
            columns.AddComponentParameter(117, "Header", L["Productivity_ColumnQuantities"].Value);
            columns.AddComponentParameter(118, "Width", "120px");
            columns.AddComponentParameter(119, "TextSelector", (Func<Unit, string>)QuantitiesLabel);
            columns.CloseComponent();
        }));
        bottom.CloseComponent();
    }

    private void RenderSettings(RenderTreeBuilder settings)
    {
        // A picked unit takes the pane before any selected quantity. OnParametersSet and PickUnit
        // also clear the quantity selection, so only one of the two is live.
        if (SettingsOnUnit && SelectedUnit is { } unit)
        {
            settings.OpenElement(121, "div");
            settings.AddAttribute(122, "class", "as-unit-cards");
            // Keyed by unit Id so switching units rebuilds the cards instead of carrying field
            // state from the previous unit.
            settings.SetKey(unit.Id);

            settings.OpenComponent<Card>(123);
            settings.AddComponentParameter(124, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenElement(125, "span");
                card.AddAttribute(126, "class", "as-card-title");
                // A fixed id is enough because at most one unit card is rendered at a time. The
                // radiogroup's aria-labelledby points at it.
                card.AddAttribute(127, "id", "unit-productivity-source-label");
                card.AddContent(128, L["Productivity_WhereFrom"].Value);
                card.CloseElement();

                card.OpenElement(130, "div");
                card.AddAttribute(131, "class", "ui-radio-group as-mt");
                card.AddAttribute(132, "role", "radiogroup");
                card.AddAttribute(133, "aria-labelledby", "unit-productivity-source-label");

                // FollowChoices lists true first, so the follow-the-model radio always comes
                // before own configuration.
                foreach (bool follows in FollowChoices)
                {
                    card.OpenElement(134, "label");
                    card.AddAttribute(135, "class", "ui-radio");
                    card.OpenElement(136, "input");
                    card.AddAttribute(137, "type", "radio");
                    // The shared name makes the two inputs one radio group.
                    card.AddAttribute(138, "name", "unit-productivity-source");
                    card.AddAttribute(139, "checked", unit.ProductivityFollowsModel == follows);
                    card.AddAttribute(140, "onchange",
                        EventCallback.Factory.Create<ChangeEventArgs>(this, _ => SetFollowsModelAsync(unit, follows)));
                    card.CloseElement();
                    card.AddMarkupContent(141, "\n");
                    card.OpenElement(142, "span");
                    card.AddContent(143, FollowChoiceLabel(follows, L));
                    card.CloseElement();
                    card.CloseElement();
                }

                card.CloseElement();

                card.OpenElement(145, "div");
                card.AddAttribute(146, "class", "field-description");
                card.AddContent(147, L[unit.ProductivityFollowsModel ? "Productivity_FollowsNote" : "Productivity_OwnNote"].Value);
                card.CloseElement();
            }));
            settings.CloseComponent();

            settings.OpenComponent<ProductivitySettingsCard>(149);
            settings.AddComponentParameter(150, "Model", Model);
            // A following unit passes null, so the card shows the model's window, read-only. A
            // detached unit passes itself and can be edited.
            settings.AddComponentParameter(151, "Unit", unit.ProductivityFollowsModel ? null : unit);
            settings.AddComponentParameter(152, "Disabled", unit.ProductivityFollowsModel);
            settings.AddComponentParameter(153, "Title",
                L[unit.ProductivityFollowsModel ? "Productivity_InForceModelDefault" : "Productivity_InForceOwn"].Value);
            settings.AddComponentParameter(154, "Legend",
                L[unit.ProductivityFollowsModel ? "Productivity_FollowsLegend" : "Productivity_OwnLegend"].Value);
            settings.CloseComponent();

            settings.CloseElement();
            return;
        }

        if (SelectedQuantity is { } quantity)
        {
            settings.OpenComponent<Card>(155);
            settings.AddComponentParameter(156, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenElement(157, "span");
                card.AddAttribute(158, "class", "as-card-title");
                card.AddContent(159, L["Productivity_QuantityCardTitle"].Value);
                card.CloseElement();

                card.OpenElement(161, "div");
                card.AddAttribute(162, "class", "field-description");
                card.AddContent(163, L["Productivity_QuantityCardNote"].Value);
                card.CloseElement();

                card.OpenComponent<QuantityIndicatorSettings>(165);
                card.AddComponentParameter(166, "Model", Model);
                card.AddComponentParameter(167, "Unit", (Unit?)null);
                card.AddComponentParameter(168, "Indicator", quantity);
                // The draft is recognised by reference, because before adoption it exists only in
                // this component.
                card.AddComponentParameter(169, "IsDraft", ReferenceEquals(quantity, _draftQuantity));
                card.AddComponentParameter(170, "Adopted", EventCallback.Factory.Create(this, OnDraftAdopted));
                card.CloseComponent();
            }));
            // Keyed by quantity Id so the settings card is rebuilt when the selection moves to
            // another quantity or to the draft.
            settings.SetKey(quantity.Id);
            settings.CloseComponent();
        }
    }

    protected override void OnParametersSet()
    {
        // Units are ordered by Order here once per parameter set. The grid, the pill and the
        // detached count all read this list.
        _units = Model.Units.OrderBy(unit => unit.Order).ToList();

        // Once the model holds an indicator with the draft's Id, the draft has been adopted.
        // Dropping it here keeps the row from being listed twice.
        if (_draftQuantity is not null && Model.QuantityIndicators.Any(quantity => quantity.Id == _draftQuantity.Id))
        {
            _draftQuantity = null;
        }

        _quantities = ListQuantities();

        // A picked unit owns the settings pane, and a quantity that left the collection leaves nothing
        // to select - one module, one selection.
        if (SelectedUnit is not null || SelectedQuantity is null)
        {
            _selectedQuantityId = null;
        }
    }

    /// <summary>
    /// The selected quantity indicator, resolved through its identity so it stays the same row after a
    /// rename, a sort or an added draft.
    /// </summary>
    private QuantityIndicator? SelectedQuantity => _selectedQuantityId is Guid id
        ? _quantities.FirstOrDefault(quantity => quantity.Id == id)
        : null;

    private void SelectQuantity(QuantityIndicator quantity)
    {
        _selectedQuantityId = quantity.Id;

        // Picking a quantity cancels a per-unit settings page - one module, one selection (MDR-0037).
        Page.ClearPickedUnit();
    }

    private void AddQuantity()
    {
        // The head button is disabled in the same states, but this guard also refuses a callback
        // that still arrives.
        if (AddQuantityDisabled)
        {
            return;
        }

        // The new indicator is created against the model's collection but not added to it. It
        // stays a draft until adopted.
        _draftQuantity = ProductivitySettingsCard.NewIndicator(Model, null, Model.QuantityIndicators);
        // Appended to the local list at once, so the row shows before any parameter update.
        _quantities = [.. _quantities, _draftQuantity];
        // Selecting through SelectQuantity also clears a picked unit, so the draft's card takes
        // the pane.
        SelectQuantity(_draftQuantity);
    }

    /// <summary>
    /// Adding a quantity is refused while engineering locks the file or while a draft is still waiting
    /// to be adopted (MDR-0039).
    /// </summary>
    private bool AddQuantityDisabled => Page.EngineeringLocked || _draftQuantity is not null;

    /// <summary>
    /// Why the model-wide tab cannot take the change; null when it can. Engineering wins - it is the
    /// reason the application will not write the file at all.
    /// </summary>
    private string? AddQuantityBlockReason
    {
        get
        {
            // Engineering lock reasons come first. The draft notice shows only when the file
            // itself is writable.
            if (Page.EngineeringSituationReason is { } reason)
            {
                return reason;
            }

            return _draftQuantity is null ? null : L["Productivity_DraftWaiting"].Value;
        }
    }

    /// <summary>
    /// <see cref="QuantityIndicatorSettings"/> moved a freshly added quantity into the model's
    /// collection: draft identity has nothing left to do.
    /// </summary>
    private void OnDraftAdopted()
    {
        _draftQuantity = null;
        // Rebuilt from the model alone, because the draft is now one of its indicators.
        _quantities = [.. Model.QuantityIndicators.OrderBy(quantity => quantity.Order)];
    }

    private async Task RemoveQuantityAsync(QuantityIndicator quantity)
    {
        // Mirrors the disabled button. No change is made to a locked file.
        if (Page.EngineeringLocked)
        {
            return;
        }

        // A draft was never in the model - discarding it is not a deletion and needs no question.
        if (ReferenceEquals(quantity, _draftQuantity))
        {
            // Clearing the selection first means the pane does not look for a row that is about to
            // vanish.
            if (_selectedQuantityId == quantity.Id)
            {
                _selectedQuantityId = null;
            }

            _draftQuantity = null;
            // With the draft gone, the list is the ordered model indicators only.
            _quantities = [.. Model.QuantityIndicators.OrderBy(current => current.Order)];
            return;
        }

        // A quantity can already be part of the process file or reports restored from history (MDA-0032).
        if (!await _confirm.ConfirmAsync(
                L["Productivity_ConfirmDeleteTitle"],
                ConfirmDialog.DeleteMessage(quantity.Name, L["Productivity_ConfirmDeleteBody"], SharedText)))
        {
            return;
        }

        // The selection is cleared once the user confirms, before the collection changes.
        if (_selectedQuantityId == quantity.Id)
        {
            _selectedQuantityId = null;
        }

        // If the indicator was not in the collection, nothing changed and nothing is saved.
        if (!Model.QuantityIndicators.Remove(quantity))
        {
            return;
        }

        if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
        {
            // The file did not take it - put the quantity back so what is on screen is what is on disk.
            Model.QuantityIndicators.Add(quantity);
        }

        _quantities = ListQuantities();
    }

    /// <summary>
    /// The draft is always appended after the ordered model indicators. Example: three
    /// indicators plus a draft give four rows with the draft last.
    /// </summary>
    private List<QuantityIndicator> ListQuantities() => _draftQuantity is null
        ? Model.QuantityIndicators.OrderBy(quantity => quantity.Order).ToList()
        : [.. Model.QuantityIndicators.OrderBy(quantity => quantity.Order), _draftQuantity];

    private ConfirmDialog _confirm = default!;

    // --- Units ---------------------------------------------------------------

    private bool SettingsOnUnit => SelectedUnit is not null;

    private bool SettingsHasSelection => SettingsOnUnit || SelectedQuantity is not null;

    private string? SettingsTitle => SettingsOnUnit ? SelectedUnit?.Name : SelectedQuantity?.Name;

    /// <summary>
    /// Prefixed so a unit and a quantity with the same Id still give different selection keys.
    /// </summary>
    private string? SettingsKey => SettingsOnUnit
        ? $"unit:{SelectedUnit!.Id}"
        : (SelectedQuantity is { } quantity ? $"quantity:{quantity.Id}" : null);

    /// <summary>
    /// Only the quantity card names a settings source. A unit's cards explain their own source.
    /// </summary>
    private string? SettingsSource => SettingsOnUnit
        ? null
        : L["Productivity_SettingsSource"].Value;

    /// <summary>
    /// "{0} unit(s)" for the title strip, counted through the same one/several pair the Model tab
    /// uses (MDR-0040).
    /// </summary>
    private string UnitPill => _units.Count == 1
        ? L["ModelPanel_UnitPillOne"]
        : L["ModelPanel_UnitPillMany", _units.Count];

    private string SettingsNoSelectionText => L["Productivity_NoSelection"];

    private Unit? SelectedUnit => Page.PickedUnit(Model);

    private bool IsPicked(Unit unit) => SelectedUnit is { } picked && picked.Id == unit.Id;

    private void PickUnit(Unit unit)
    {
        Page.PickUnit(unit);

        // One module, one selection: a per-unit page and a quantity page are never open together
        // (MDR-0037, MDA-0019).
        _selectedQuantityId = null;
    }

    /// <summary>
    /// The Model-or-own choice, advised not enforced (MDR-0032, MDR-0039). Internal for the test
    /// project (MDA-0019): the radio pair's labels are checked directly.
    /// </summary>
    internal static string FollowChoiceLabel(bool followsModel, IStringLocalizer text) =>
        text[followsModel ? "Productivity_FollowsModel" : "Productivity_OwnConfiguration"];

    private static string SourceLabel(Unit unit, IStringLocalizer text) =>
        text[unit.ProductivityFollowsModel ? "Productivity_SourceModelDefault" : "Productivity_SourceOwn"];

    private string PeriodLabel(Unit unit) => L["Productivity_PeriodLabel",
        Model.ProductivityWindowLengthFor(unit),
        ProductivityWindowFields.WindowUnitLabel(Model.ProductivityWindowUnitFor(unit), L)];

    private string QuantitiesLabel(Unit unit)
    {
        int count = Model.QuantityIndicatorsFor(unit).Count;
        // A unit with no named quantities is shown as counted per procedure rather than as "0
        // quantities".
        return count == 0 ? L["Productivity_PerProcedure"] : L["Productivity_NamedQuantities", count];
    }

    private string DetachedLabel
    {
        get
        {
            // Counts units on their own configuration. Example: two detached out of five units
            // gives the "some on their own" text with 2 and 5.
            int detached = _units.Count(unit => !unit.ProductivityFollowsModel);

            return detached == 0
                ? L["Productivity_AllOnModelDefault"]
                : L["Productivity_SomeOnTheirOwn", detached, _units.Count];
        }
    }

    /// <summary>
    /// Applies the radio pair's choice to a unit and picks it. The settings card below names the
    /// in-force window for both choices (MDR-0032).
    ///
    /// <para>Choosing <i>own configuration</i> from a unit still on the model's default copies the
    /// model's window and indicators into it first - a split always adopts a complete configuration to
    /// diverge from (MDA-0026). A failed save puts the unit back as it was.</para>
    /// </summary>
    private async Task SetFollowsModelAsync(Unit unit, bool followsModel)
    {
        // Re-selecting the current choice is a no-op: the unit is not picked and nothing is saved.
        if (unit.ProductivityFollowsModel == followsModel)
        {
            return;
        }

        // Picking first clears any quantity selection, so the pane shows this unit's cards while
        // the save runs.
        PickUnit(unit);
        // The flag is captured before SwitchFollowsModel changes it, so a failed save can put it
        // back.
        bool previous = unit.ProductivityFollowsModel;

        SeededConfiguration? seeded = SwitchFollowsModel(Model, unit, followsModel);

        if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
        {
            // Restores the flag, then undoes any seeded copy. When no copy was made (seeded is
            // null), only the flag reverts.
            unit.ProductivityFollowsModel = previous;
            seeded?.Undo(unit);
        }
    }

    /// <summary>
    /// Flips a unit between the model's window and its own (MDA-0026). Choosing own configuration from
    /// the default seeds it with a <b>copy</b> of the model's window and indicators - a split always
    /// adopts a complete configuration to diverge from - and returns what was copied so a failed save
    /// can pull the copy back out.
    /// </summary>
    internal static SeededConfiguration? SwitchFollowsModel(
        ProcessModel model, Unit unit, bool followsModel)
    {
        // Seeds only when moving to own configuration and the unit has none yet. A unit that
        // returned to the model keeps its earlier configuration, so choosing own again does not
        // copy a second set of indicators.
        SeededConfiguration? seeded = !followsModel && !unit.ProductivityHasOwnConfiguration
            ? SeedFromModel(model, unit)
            : null;

        // The flag is set after seeding so the unit never shows as detached without a
        // configuration.
        unit.ProductivityFollowsModel = followsModel;
        return seeded;
    }

    /// <summary>
    /// Copies the model's window and a copy of each of its indicators onto the unit and marks it as
    /// owning its configuration. Returns what was copied so a failed save can be undone
    /// (MDA-0026).
    /// </summary>
    private static SeededConfiguration SeedFromModel(ProcessModel model, Unit unit)
    {
        // Captures the unit's window before it is overwritten. Undo needs these values.
        var previous = new SeededConfiguration(
            unit.ProductivityWindowLength,
            unit.ProductivityWindowUnit);

        // Copies the model's window values, so the unit starts from the same window as the model.
        unit.ProductivityWindowLength = model.ProductivityWindowLength;
        unit.ProductivityWindowUnit = model.ProductivityWindowUnit;
        unit.ProductivityHasOwnConfiguration = true;

        foreach (QuantityIndicator indicator in model.QuantityIndicators.OrderBy(indicator => indicator.Order))
        {
            // Each copy gets this unit's UnitId.
            var copy = new QuantityIndicator(indicator) { UnitId = unit.Id };

            foreach (QuantityIndicatorSource source in indicator.Sources)
            {
                // Sources are rebuilt to point at the copy's Id rather than the original's. The
                // copy keeps the same procedures but belongs only to this unit.
                copy.Sources.Add(new QuantityIndicatorSource
                {
                    IndicatorId = copy.Id,
                    ProcedureId = source.ProcedureId,
                });
            }

            unit.QuantityIndicators.Add(copy);
            // Tracked so Undo removes exactly these copies and leaves the unit's other indicators
            // in place.
            previous.Added.Add(copy);
        }

        return previous;
    }

    /// <summary>
    /// What choosing <i>own configuration</i> from the default copied into a unit, kept so a failed
    /// save can be undone (MDA-0026).
    /// </summary>
    /// <param name="WindowLength">The unit's window length before the copy.</param>
    /// <param name="WindowUnit">The unit's window unit before the copy.</param>
    internal sealed record SeededConfiguration(int WindowLength, ProductivityTimeUnit WindowUnit)
    {
        public List<QuantityIndicator> Added { get; } = [];

        public void Undo(Unit unit)
        {
            unit.ProductivityWindowLength = WindowLength;
            unit.ProductivityWindowUnit = WindowUnit;
            // Clears the ownership mark, so the next choice of own configuration seeds afresh.
            unit.ProductivityHasOwnConfiguration = false;

            foreach (QuantityIndicator indicator in Added)
            {
                // Removes by the instances added during seeding.
                unit.QuantityIndicators.Remove(indicator);
            }
        }
    }

    /// <summary>
    /// Order matters: it sets the order of the radios in the card.
    /// </summary>
    private static readonly IReadOnlyList<bool> FollowChoices = [true, false];

    /// <summary>The app's Remove glyph (U+E667).</summary>
    private static readonly string RemoveGlyph = char.ConvertFromUtf32(0xE667);
}
