/*
 * Renders the automation tab of a process. It shows a header with a unit-count pill, then two
 * stacked areas: a grid holding the plant's single stop-interlock declaration above a grid of the
 * model's units, plus a settings pane for whatever is picked. OnParametersSet rebuilds the ordered
 * unit list and the one declaration row from the model, and BuildRenderTree hands StackedAreas
 * render fragments that read those cached lists. Selection is split: the picked unit lives on the
 * page, while a picked declaration is held here by name, and picking either one clears the other.
 * Signal text for both grids comes from ModelStopInterlockCard helpers, with source names looked
 * up in the workspace's catalog.
 */
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Interlocks;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Resources;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>
/// The automation tab: what the process declares beside what it observes.
/// This panel only observes.
/// </summary>
public class AutomationPanel : ComponentBase
{
    /// <summary>
    /// Supplies the catalog of interlock sources searched by NameOf, and is passed on to
    /// UnitAutomationPanel.
    /// </summary>
    [Inject] private ProcessWorkspaceState Workspace { get; set; } = null!;
    [Inject] private IStringLocalizer<ProcessStrings> L { get; set; } = null!;
    /// <summary>
    /// The page owns unit selection (PickedUnit, PickUnit, ClearPickedUnit), the engineering lock
    /// and the units dialog; this panel reads and changes the unit pick only through it.
    /// </summary>
    [Parameter, EditorRequired] public Pages.Process Page { get; set; } = null!;
    [Parameter, EditorRequired] public ProcessModel Model { get; set; } = null!;

    /// <summary>
    /// This localized title is the declaration row's Name, so it is also the value stored in
    /// _selectedDeclaration and compared in IsRowSelected and in the settings key.
    /// </summary>
    private string ExternalStop => L["Interlock_ModelTitle"];

    /// <summary>
    /// The declaration the operator picked — the plant's interlock — or null when none is picked.
    /// </summary>
    private string? _selectedDeclaration;

    /// <summary>
    /// Exactly one unit uses the singular string; zero or several use the plural one formatted with
    /// the count, so 3 units passes 3 as its argument.
    /// </summary>
    private string UnitPill => _units.Count == 1
        ? L["ModelPanel_UnitPillOne"]
        : L["ModelPanel_UnitPillMany", _units.Count];

    protected override void OnParametersSet()
    {
        // The list is rebuilt and sorted by Order on every parameter set, so the grid follows
        // additions, removals and reordering in Model.Units.
        _units = Model.Units.OrderBy(unit => unit.Order).ToList();

        // The plant's interlock is the one declaration.
        var (signal, signalClass) = ModelSignalLine();
        // The single row's Observed text is enabled or off from StopInterlockEnabled, and its
        // signal columns come from ModelSignalLine.
        _declarations = new[]
        {
            new DeclarationRow(
                ExternalStop,
                L[Model.StopInterlockEnabled ? "Automation_StateEnabled" : "Automation_StateOff"],
                signal, signalClass),
        };

        // Picking a unit in the tree supersedes a declaration picked on this tab.
        if (SelectedUnit is not null)
        {
            // The declaration is cleared only when the page reports a picked unit, so a
            // declaration pick survives re-renders while no unit is picked.
            _selectedDeclaration = null;
        }
    }

    /// <summary>
    /// The gaps in the sequence numbers here line up with the numbers used inside the fragments:
    /// 5–7, 20–22, 24–55, 57–58, 60–87 and 89–102.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PanelHeader>(0);
        builder.AddComponentParameter(1, "Glyph", NodeGlyphs.Automation);
        builder.AddComponentParameter(2, "Title", L["Automation_Title"].Value);
        builder.AddComponentParameter(3, "Sub", L["Automation_Sub"].Value);
        // The method is passed as a RenderFragment, so it runs when PanelHeader renders it and
        // reads UnitPill at that time.
        builder.AddComponentParameter(4, "Pills", (RenderFragment)RenderPills);
        builder.CloseComponent();

        builder.OpenComponent<StackedAreas>(9);
        builder.AddComponentParameter(10, "HeightKey", "process-automation-stack");
        builder.AddComponentParameter(11, "WidthKey", "process-automation");
        builder.AddComponentParameter(12, "TopLabel", L["Automation_TopLabel"].Value);
        builder.AddComponentParameter(13, "BottomLabel", L["Automation_BottomLabel"].Value);
        // HasSelection, title, key, source and empty text are recomputed on each render from the
        // page's picked unit and _selectedDeclaration.
        builder.AddComponentParameter(14, "HasSelection", SettingsHasSelection);
        builder.AddComponentParameter(15, "SettingsTitle", SettingsTitle);
        builder.AddComponentParameter(16, "SelectionKey", SettingsKey);
        builder.AddComponentParameter(17, "SettingsSource", SettingsSource);
        builder.AddComponentParameter(18, "NoSelectionText", SettingsNoSelectionText);
        builder.AddComponentParameter(19, "TopHead", (RenderFragment)RenderDefinitionHead);
        builder.AddComponentParameter(23, "Top", (RenderFragment)RenderDeclarations);
        builder.AddComponentParameter(56, "BottomHead", (RenderFragment)RenderUnitsHead);
        builder.AddComponentParameter(59, "Bottom", (RenderFragment)RenderUnits);
        builder.AddComponentParameter(88, "Settings", (RenderFragment)RenderSettings);
        builder.CloseComponent();
    }

    private void RenderPills(RenderTreeBuilder pills)
    {
        pills.OpenElement(5, "span");
        pills.AddAttribute(6, "class", "as-pill");
        pills.AddContent(7, UnitPill);
        pills.CloseElement();
    }

    private void RenderDefinitionHead(RenderTreeBuilder head)
    {
        head.OpenComponent<DefinitionSectionHead>(20);
        head.AddComponentParameter(21, "Title", L["Automation_DefinitionTitle"].Value);
        head.AddComponentParameter(22, "Line", L["Automation_DefinitionLine"].Value);
        head.CloseComponent();
    }

    /// <summary>The declarations grid, followed by the note that this tab only observes.</summary>
    private void RenderDeclarations(RenderTreeBuilder top)
    {
        top.OpenComponent<DataGrid<DeclarationRow>>(24);
        // Declaration rows carry no id, so the selection is matched on Name alone.
        top.AddComponentParameter(25, "Items", _declarations);
        top.AddComponentParameter(26, "Virtualized", false);
        top.AddComponentParameter(27, "Compact", true);
        top.AddComponentParameter(28, "EmptyText", L["Automation_DeclarationsEmpty"].Value);
        top.AddComponentParameter(29, "IsRowSelected",
            (Func<DeclarationRow, bool>)(row => _selectedDeclaration == row.Name));
        // Selecting a row runs SelectDeclaration; because the callback's receiver is this panel,
        // the panel re-renders after the handler returns.
        top.AddComponentParameter(30, "OnRowSelected",
            EventCallback.Factory.Create<DeclarationRow>(this, SelectDeclaration));
        top.AddComponentParameter(31, "Columns", (RenderFragment)RenderDeclarationColumns);
        top.CloseComponent();

        top.OpenElement(53, "div");
        top.AddAttribute(54, "class", "ui-principle as-mt");
        // The localized value is inserted as raw markup, so any HTML tags in the resource string
        // render as elements.
        top.AddContent(55, new MarkupString(L["Automation_MonitoringOnly"].Value));
        top.CloseElement();
    }

    private void RenderDeclarationColumns(RenderTreeBuilder columns)
    {
        columns.OpenComponent<DataColumn<DeclarationRow>>(32);
        columns.AddComponentParameter(33, "Header", L["Automation_ColumnDeclaration"].Value);
        columns.AddComponentParameter(34, "Width", "*");
        columns.AddComponentParameter(35, "MinWidth", "150px");
        columns.AddComponentParameter(36, "TextSelector", (Func<DeclarationRow, string>)(row => row.Name));
        columns.CloseComponent();

        columns.OpenComponent<DataColumn<DeclarationRow>>(38);
        columns.AddComponentParameter(39, "Header", L["Automation_ColumnObserved"].Value);
        columns.AddComponentParameter(40, "Width", "110px");
        columns.AddComponentParameter(41, "TextSelector", (Func<DeclarationRow, string>)(row => row.Observed));
        columns.CloseComponent();

        columns.OpenComponent<DataColumn<DeclarationRow>>(43);
        columns.AddComponentParameter(44, "Header", L["Automation_ColumnDefaultSignal"].Value);
        columns.AddComponentParameter(45, "Width", "*");
        columns.AddComponentParameter(46, "MinWidth", "200px");
        // This column uses a template rather than a TextSelector, so the text gets its CSS class
        // and tooltip through RenderSignal.
        columns.AddComponentParameter(47, "CellTemplate",
            (RenderFragment<DeclarationRow>)(row => cell => RenderSignal(cell, row.Signal, row.SignalClass)));
        columns.CloseComponent();
    }

    private void RenderUnitsHead(RenderTreeBuilder head)
    {
        head.OpenComponent<UnitsSectionHead>(57);
        // Opens the page's units dialog for this model.
        head.AddComponentParameter(58, "ManageUnits",
            EventCallback.Factory.Create(this, () => Page.OpenUnitsAsync(Model)));
        head.CloseComponent();
    }

    private void RenderUnits(RenderTreeBuilder bottom)
    {
        bottom.OpenComponent<DataGrid<Unit>>(60);
        bottom.AddComponentParameter(61, "Items", _units);
        bottom.AddComponentParameter(62, "Virtualized", false);
        bottom.AddComponentParameter(63, "Compact", true);
        bottom.AddComponentParameter(64, "EmptyText", L["Automation_UnitsEmpty"].Value);
        // IsPicked compares by Id, so a row stays highlighted even when the page returns a
        // different Unit instance for the same unit.
        bottom.AddComponentParameter(65, "IsRowSelected", (Func<Unit, bool>)IsPicked);
        bottom.AddComponentParameter(66, "OnRowSelected", EventCallback.Factory.Create<Unit>(this, PickUnit));
        bottom.AddComponentParameter(67, "Columns", (RenderFragment)RenderUnitColumns);
        bottom.CloseComponent();
    }

    private void RenderUnitColumns(RenderTreeBuilder columns)
    {
        columns.OpenComponent<DataColumn<Unit>>(68);
        columns.AddComponentParameter(69, "Header", L["Automation_ColumnUnit"].Value);
        columns.AddComponentParameter(70, "Width", "*");
        columns.AddComponentParameter(71, "MinWidth", "140px");
        columns.AddComponentParameter(72, "TextSelector", (Func<Unit, string>)(unit => unit.Name));
        columns.CloseComponent();

        columns.OpenComponent<DataColumn<Unit>>(74);
        columns.AddComponentParameter(75, "Header", L["Automation_ColumnInterlockSignal"].Value);
        columns.AddComponentParameter(76, "Width", "*");
        columns.AddComponentParameter(77, "MinWidth", "180px");
        columns.AddComponentParameter(78, "CellTemplate", (RenderFragment<Unit>)(unit => cell =>
        {
            // Worked out per cell at render time from Model.StopInterlockSourceFor, so each row
            // shows the model's current source for that unit.
            var (text, cssClass) = SignalOf(unit);
            RenderSignal(cell, text, cssClass);
        }));
        columns.CloseComponent();

        columns.OpenComponent<DataColumn<Unit>>(84);
        columns.AddComponentParameter(85, "Header", L["Automation_ColumnAutomation"].Value);
        columns.AddComponentParameter(86, "Width", "120px");
        columns.AddComponentParameter(87, "TextSelector", (Func<Unit, string>)AutomationLabel);
        columns.CloseComponent();
    }

    /// <summary>A signal cell: the text, styled by its class, with the text as its tooltip.</summary>
    private static void RenderSignal(RenderTreeBuilder cell, string text, string cssClass)
    {
        // The title repeats the text, so a cell narrowed by its column still shows the whole value
        // on hover.
        cell.OpenElement(0, "span");
        cell.AddAttribute(1, "class", cssClass);
        cell.AddAttribute(2, "title", text);
        cell.AddContent(3, text);
        cell.CloseElement();
    }

    /// <summary>The settings of the picked unit, or the plant's interlock card for a picked declaration.</summary>
    private void RenderSettings(RenderTreeBuilder settings)
    {
        // A unit pick takes precedence: when both picks are set, the unit cards render and the
        // declaration card does not.
        if (SettingsOnUnit && SelectedUnit is { } unit)
        {
            settings.OpenElement(89, "div");
            settings.AddAttribute(90, "class", "as-unit-cards");
            // Keying the wrapper by the unit's Id makes Blazor discard and recreate both child
            // panels when a different unit is picked, instead of reusing them with new parameters.
            settings.SetKey(unit.Id);

            settings.OpenComponent<UnitStopInterlockPanel>(91);
            settings.AddComponentParameter(92, "Model", Model);
            settings.AddComponentParameter(93, "Unit", unit);
            settings.AddComponentParameter(94, "Locked", Page.EngineeringLocked);
            settings.CloseComponent();

            settings.OpenComponent<UnitAutomationPanel>(96);
            settings.AddComponentParameter(97, "Model", Model);
            settings.AddComponentParameter(98, "Unit", unit);
            settings.AddComponentParameter(99, "Workspace", Workspace);
            settings.AddComponentParameter(100, "Locked", Page.EngineeringLocked);
            settings.CloseComponent();

            settings.CloseElement();
            return;
        }

        // With neither pick, nothing is rendered here and HasSelection is false, so StackedAreas
        // is given NoSelectionText to show.
        if (_selectedDeclaration is not null)
        {
            settings.OpenComponent<ModelStopInterlockCard>(101);
            settings.AddComponentParameter(102, "Model", Model);
            settings.CloseComponent();
        }
    }

    /// <summary>Picks a declaration; picking one supersedes the unit chosen by tree or row.</summary>
    private void SelectDeclaration(DeclarationRow row)
    {
        // The only row's name is the interlock title, so that title is the value stored here.
        _selectedDeclaration = row.Name;
        // Clearing the page's pick is needed; without it SettingsOnUnit stays true and
        // RenderSettings keeps showing the unit instead of the declaration card.
        Page.ClearPickedUnit();
    }

    /// <summary>A unit is picked — by the tree or by its row.</summary>
    private bool SettingsOnUnit => SelectedUnit is not null;

    private bool SettingsHasSelection => SettingsOnUnit || _selectedDeclaration is not null;

    /// <summary>
    /// Null when nothing is picked.
    /// </summary>
    private string? SettingsTitle => SettingsOnUnit ? SelectedUnit?.Name : _selectedDeclaration;

    /// <summary>
    /// The prefixes keep a unit key and a declaration key from ever being equal; for example, unit
    /// Id 7 gives "unit:7". The key is null when nothing is picked.
    /// </summary>
    private string? SettingsKey => SettingsOnUnit
        ? $"unit:{SelectedUnit!.Id}"
        : _selectedDeclaration is null ? null : $"declaration:{_selectedDeclaration}";

    /// <summary>The plant's single interlock has no declaring unit — it is the whole process's.</summary>
    private string? SettingsSource => SettingsOnUnit ? null : L["Automation_SettingsSource"].Value;

    private string SettingsNoSelectionText => L["Automation_NoSelection"];

    /// <summary>
    /// Read from the page on every access rather than cached, so a pick made in the tree shows on
    /// the next render.
    /// </summary>
    private Unit? SelectedUnit => Page.PickedUnit(Model);

    private bool IsPicked(Unit unit) => SelectedUnit is { } selected && selected.Id == unit.Id;

    /// <summary>Picks a unit by its row; picking one supersedes a picked declaration.</summary>
    private void PickUnit(Unit unit)
    {
        Page.PickUnit(unit);
        // Clearing the declaration here stops its row from staying highlighted alongside the unit
        // row.
        _selectedDeclaration = null;
    }

    /// <summary>A unit's interlock from the plant's sources — shared with the model card.</summary>
    private (string Text, string CssClass) SignalOf(Unit unit)
    {
        var source = Model.StopInterlockSourceFor(unit);
        // The same helper the model card uses builds the text and class, so the grid cell and the
        // card describe a unit's source alike.
        return ModelStopInterlockCard.SignalLine(Model.StopInterlockEnabled, source, NameOf(source), L);
    }

    /// <summary>The plant's default interlock signal — shared with the model card.</summary>
    private (string Text, string CssClass) ModelSignalLine()
    {
        var source = Model.DefaultStopInterlockSource;
        var (text, cls) = ModelStopInterlockCard.DefaultSignalLine(
            Model.StopInterlockEnabled, source, NameOf(source), L);
        // When the default source has none set, only the text is replaced with the no-signal
        // string; the CSS class from DefaultSignalLine is kept.
        return source.HasSource ? (text, cls) : (L["Interlock_NoSignalChosen"].Value, cls);
    }

    /// <summary>The catalog name of an interlock source, for the signal label.</summary>
    private string? NameOf(StopInterlockSource source)
    {
        // An empty key means there is no tag or variable, so null is returned without searching.
        // Otherwise the first catalog option with an equal key supplies the name, and the result
        // is null when no option matches.
        var key = StopInterlockSourceChoice.KeyFor(source.TagId, source.VariableId);
        return key.Length == 0
            ? null
            : Workspace.AvailableStopInterlockSources.FirstOrDefault(option => option.Key == key)?.Name;
    }

    /// <summary>
    /// A unit whose Automation is null counts as off, the same as one with Enabled false.
    /// </summary>
    private string AutomationLabel(Unit unit) =>
        L[unit.Automation is { Enabled: true } ? "Automation_StateEnabled" : "Automation_StateOff"];

    /// <summary>
    /// Both lists start empty and are filled by OnParametersSet, so the grid fragments never
    /// receive null.
    /// </summary>
    private IReadOnlyList<Unit> _units = Array.Empty<Unit>();
    private IReadOnlyList<DeclarationRow> _declarations = Array.Empty<DeclarationRow>();

    /// <summary>
    /// A row for the automation tab: <paramref name="Observed"/> is the interlock's state,
    /// <paramref name="Signal"/> its signal line and <paramref name="SignalClass"/> the line's style.
    /// </summary>
    private sealed record DeclarationRow(
        string Name,
        string Observed,
        string Signal,
        string SignalClass);
}
