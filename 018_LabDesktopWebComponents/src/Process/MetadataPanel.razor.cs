/*
 * Edits a process model's metadata fields, their sequential identifier composition and the model's
 * units, all in one hand-built render tree. The tree holds a header with counts, a stacked area
 * with a field grid over a unit grid, a settings area for the current selection, and a confirm
 * dialog. Every edit changes the bound Model in place and then saves it through the workspace;
 * when the save is refused, a matching rollback restores the earlier values so the screen agrees
 * with the store. The selected field's id is kept here and the picked unit is kept on the page,
 * and choosing one clears the other. Before each save, grid row positions are written into the
 * fields' Order values.
 */
namespace Lab.Desktop.Web.Components.Process;

using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Application.Shell;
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
/// <summary>
/// The model's metadata fields and units. The panel edits the loaded model in
/// place and saves it through the workspace.
/// </summary>
public class MetadataPanel : ComponentBase
{
    /// <summary>
    /// L reads this project's process strings. LayerText below reads a same-named resource type
    /// from the application layer and, together with Vocabulary, is used only to word sequence
    /// refusals.
    /// </summary>
    [Inject] private IStringLocalizer<ProcessStrings> L { get; set; } = default!;
    [Inject] private IStringLocalizer<global::Lab.Desktop.Application.Resources.SharedStrings> Vocabulary { get; set; } = default!;
    [Inject] private IStringLocalizer<global::Lab.Desktop.Application.Resources.ProcessStrings> LayerText { get; set; } = default!;
    /// <summary>
    /// SharedText is the web layer's shared strings and feeds the delete confirmation wording;
    /// Vocabulary above is the application layer's counterpart.
    /// </summary>
    [Inject] private IStringLocalizer<SharedStrings> SharedText { get; set; } = default!;
    /// <summary>
    /// Every save goes through Workspace.TrySaveModelAsync with StationMutations. Its boolean
    /// result decides whether an edit stays or is rolled back.
    /// </summary>
    [Inject] private ProcessWorkspaceState Workspace { get; set; } = default!;
    [Inject] private IStationMutationBoundary StationMutations { get; set; } = default!;
    /// <summary>
    /// Process is only read here. It supplies stored counter states for the settings rows, the
    /// previews and the scope-change confirmation.
    /// </summary>
    [Inject] private IProcessService Process { get; set; } = default!;

    /// <summary>
    /// Enum.GetValues returns an array, which already serves as the read-only list the scope combo
    /// boxes take. It is built once and shared by every render.
    /// </summary>
    private static readonly IReadOnlyList<MetadataCounterScope> CounterScopes =
        Enum.GetValues<MetadataCounterScope>();

    /// <summary>
    /// Counter is left out so that neither the add-part picker nor a part's kind combo offers it.
    /// RemovePartAsync and OnPartKindChangedAsync also refuse it, so no control in this panel can
    /// add, choose or remove a counter part.
    /// </summary>
    private static readonly IReadOnlyList<MetadataSequencePartKind> AddablePartKinds =
        Enum.GetValues<MetadataSequencePartKind>()
            .Where(kind => kind != MetadataSequencePartKind.Counter)
            .ToList();

    /// <summary>
    /// These are the only year widths offered. AddPartAsync starts every new part at 4.
    /// </summary>
    private static readonly IReadOnlyList<int> YearDigits = new[] { 2, 4 };
    /// <summary>
    /// The icon glyphs are built once from fixed code points and shared by the field grid's action
    /// buttons and the sequence part rows.
    /// </summary>
    private static readonly string AddGlyph = char.ConvertFromUtf32(0xE00D);
    private static readonly string RemoveGlyph = char.ConvertFromUtf32(0xE667);
    private static readonly string MoveUpGlyph = char.ConvertFromUtf32(0xE1A5);
    private static readonly string MoveDownGlyph = char.ConvertFromUtf32(0xE0D3);

    /// <summary>
    /// The process page — holder of the unit pick, the engineering lock, and the
    /// row that a freshly added field should reveal.
    /// </summary>
    [Parameter, EditorRequired] public Pages.Process Page { get; set; } = default!;
    /// <summary>
    /// The model is edited in place. The grids, the settings and the saves all read and write this
    /// one instance, and rollbacks restore its members directly.
    /// </summary>
    [Parameter, EditorRequired] public ProcessModel Model { get; set; } = default!;

    /// <summary>
    /// Field rows are sorted by Order and rebuilt on every parameter set. A row's index in this
    /// list is what ApplyOrder writes back as the field's Order before each save, so moving or
    /// removing rows here is what reorders fields.
    /// </summary>
    private List<MetadataFieldRow> _rows = [];
    /// <summary>
    /// The selection is kept by id rather than by row object, so it survives the row list being
    /// rebuilt. It is null while a unit is picked.
    /// </summary>
    private Guid? _selectedFieldId;
    /// <summary>
    /// This is the kind the add-part picker shows. It is never saved and is not reset after a part
    /// is added, so repeated adds reuse the last choice.
    /// </summary>
    private MetadataSequencePartKind _partKindToAdd;
    /// <summary>
    /// Filled by the reference capture at the end of BuildRenderTree, so it can only be used after
    /// the first render. RemoveFieldAsync reaches it from a button click, which can only happen
    /// after that render.
    /// </summary>
    private ConfirmDialog _confirm = default!;
    /// <summary>
    /// A sorted copy of Model.Units, taken in OnParametersSet. The unit grid and the unit pill read
    /// this copy.
    /// </summary>
    private IReadOnlyList<Unit> _units = Array.Empty<Unit>();

    /// <summary>
    /// Looks the id up in the model on every read, so a field that was removed from
    /// Model.MetadataFields reads as no selection.
    /// </summary>
    private MetadataField? SelectedField
        => _selectedFieldId is Guid id
            ? Model.MetadataFields.FirstOrDefault(metadata => metadata.Id == id)
            : null;

    /// <summary>
    /// Sequence numbers are literal constants so Blazor's diff can match frames across renders. The
    /// numbers run on across the builder methods, and loops reuse the same numbers while SetKey
    /// tells their items apart.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PanelHeader>(0);
        // The pills count _rows and _units, the panel's own lists. They follow the last rebuild
        // and any local removal, not the model directly.
        builder.AddComponentParameter(1, "Glyph", NodeGlyphs.Metadata);
        builder.AddComponentParameter(2, "Title", L["Metadata_Title"].Value);
        builder.AddComponentParameter(3, "Sub", L["Metadata_Sub"].Value);
        builder.AddAttribute(4, "Pills", (RenderFragment)(pills =>
        {
            pills.OpenElement(5, "span");
            pills.AddAttribute(6, "class", "as-pill");
            pills.AddContent(7, FieldPill);
            pills.CloseElement();
            pills.OpenElement(9, "span");
            pills.AddAttribute(10, "class", "as-pill");
            pills.AddContent(11, UnitPill);
            pills.CloseElement();
        }));
        builder.CloseComponent();

        // The field grid fills the top area and the unit grid the bottom. The settings fragment
        // renders whichever unit or field is selected, and HasSelection, the title, the key and
        // the source all come from the same selection rules.
        builder.OpenComponent<StackedAreas>(13);
        builder.AddComponentParameter(14, "HeightKey", "process-metadata-stack");
        builder.AddComponentParameter(15, "WidthKey", "process-metadata");
        builder.AddComponentParameter(16, "TopLabel", L["Metadata_TopLabel"].Value);
        builder.AddComponentParameter(17, "BottomLabel", L["Metadata_BottomLabel"].Value);
        builder.AddComponentParameter(18, "HasSelection", SettingsHasSelection);
        builder.AddComponentParameter(19, "SettingsTitle", SettingsTitle);
        builder.AddComponentParameter(20, "SelectionKey", SettingsKey);
        builder.AddComponentParameter(21, "SettingsSource", SettingsSource);
        builder.AddComponentParameter(22, "NoSelectionText", SettingsNoSelectionText);
        builder.AddAttribute(23, "TopHead", (RenderFragment)(head =>
        {
            head.OpenComponent<DefinitionSectionHead>(24);
            head.AddComponentParameter(25, "Title", L["Metadata_DefinitionTitle"].Value);
            head.AddComponentParameter(26, "Line", L["Metadata_DefinitionLine"].Value);
            head.AddComponentParameter(27, "AddLabel", L["Metadata_AddField"].Value);
            // Adding is disabled while the page reports engineering locked, and the page's reason
            // is shown alongside. The page creates the field itself; the next OnParametersSet
            // selects and reveals it through TakeCreatedRow.
            head.AddComponentParameter(28, "AddDisabled", Page.EngineeringLocked);
            head.AddComponentParameter(29, "AddBlockReason", Page.EngineeringSituationReason);
            head.AddComponentParameter(30, "Add", EventCallback.Factory.Create(this, () => Page.AddMetadataFieldAsync(Model)));
            head.CloseComponent();
        }));
        // Method groups cast to RenderFragment run only when StackedAreas renders those fragments.
        // At that point they read the panel's current rows, units and selection.
        builder.AddAttribute(31, "Top", (RenderFragment)BuildFieldGrid);
        // Sequence numbers jump here because BuildFieldGrid and BuildFieldColumns use the range in
        // between.
        builder.AddAttribute(122, "BottomHead", (RenderFragment)(head =>
        {
            head.OpenComponent<UnitsSectionHead>(123);
            // Managing units is left to the page, which is handed the model to work on.
            head.AddComponentParameter(124, "ManageUnits", EventCallback.Factory.Create(this, () => Page.OpenUnitsAsync(Model)));
            head.CloseComponent();
        }));
        builder.AddAttribute(125, "Bottom", (RenderFragment)BuildUnitGrid);
        builder.AddAttribute(152, "Settings", (RenderFragment)BuildSettings);
        builder.CloseComponent();

        // Rendered once, outside the stacked areas. The captured reference lets RemoveFieldAsync
        // await a yes or no before deleting anything.
        builder.OpenComponent<ConfirmDialog>(392);
        builder.AddComponentReferenceCapture(393, value => _confirm = (ConfirmDialog)value);
        builder.CloseComponent();
    }

    private void BuildFieldGrid(RenderTreeBuilder grid)
    {
        // Virtualisation is off, so every field row is rendered. Rows are keyed by field id and
        // the first column stays pinned.
        grid.OpenComponent<DataGrid<MetadataFieldRow>>(32);
        grid.AddComponentParameter(33, "Items", (IReadOnlyList<MetadataFieldRow>)_rows);
        grid.AddComponentParameter(34, "Virtualized", false);
        grid.AddComponentParameter(35, "Compact", true);
        grid.AddComponentParameter(36, "PinnedColumns", 1);
        grid.AddComponentParameter(37, "EmptyText", L["Metadata_FieldsEmpty"].Value);
        // Selection is read from _selectedFieldId rather than kept by the grid. The grid therefore
        // shows exactly what OnParametersSet and the edit handlers decided.
        grid.AddComponentParameter(38, "IsRowSelected", new Func<MetadataFieldRow, bool>(row => _selectedFieldId == row.Entity.Id));
        grid.AddComponentParameter(39, "OnRowSelected", EventCallback.Factory.Create<MetadataFieldRow>(this, row => SelectField(row.Entity)));
        // RevealFieldRow is non-null only for the render that follows a newly added field, because
        // OnAfterRender clears the id it reads.
        grid.AddComponentParameter(40, "RevealRow", RevealFieldRow);
        grid.AddComponentParameter(41, "RowKey", new Func<MetadataFieldRow, object>(row => row.Entity.Id));
        grid.AddAttribute(42, "Columns", (RenderFragment)BuildFieldColumns);
        grid.CloseComponent();
    }

    /// <summary>
    /// Builds six columns: name, kind, required, counter scope, next identifier and row actions.
    /// The counter scope and next identifier cells stay empty unless the row's kind is sequential.
    /// </summary>
    private void BuildFieldColumns(RenderTreeBuilder columns)
    {
        columns.OpenComponent<DataColumn<MetadataFieldRow>>(43);
        columns.AddComponentParameter(44, "Header", L["Metadata_ColumnName"].Value);
        columns.AddComponentParameter(45, "Width", "*");
        columns.AddComponentParameter(46, "MinWidth", "150px");
        columns.AddAttribute(47, "CellTemplate", (RenderFragment<MetadataFieldRow>)(context => cell =>
        {
            cell.OpenComponent<RenameField>(48);
            cell.AddComponentParameter(49, "Value", context.Name);
            // Renaming is left to the page, which previews a new name through a cancellable call
            // and then commits it. The field is disabled whenever the page says the process cannot
            // be renamed.
            cell.AddComponentParameter(50, "PreviewAsync", new Func<string, CancellationToken, Task<ConfigurationRenamePreview>>(
                (value, token) => Page.PreviewMetadataRenameAsync(context.Entity, value, token)));
            cell.AddComponentParameter(51, "CommitAsync", new Func<string, Task>(value => Page.CommitMetadataRenameAsync(context.Entity, value)));
            cell.AddComponentParameter(52, "Disabled", !Page.CanRenameProcess);
            // Keyed by field id so a rename field's in-progress text stays with its own row when
            // rows reorder.
            cell.SetKey(context.Entity.Id);
            cell.CloseComponent();
        }));
        columns.CloseComponent();

        columns.OpenComponent<DataColumn<MetadataFieldRow>>(54);
        columns.AddComponentParameter(55, "Header", L["Metadata_ColumnKind"].Value);
        columns.AddComponentParameter(56, "Width", "120px");
        columns.AddAttribute(57, "CellTemplate", (RenderFragment<MetadataFieldRow>)(context => cell =>
        {
            cell.OpenComponent<ComboBox<MetadataFieldKind, MetadataFieldKind>>(58);
            cell.AddComponentParameter(59, "Items", MetadataFieldRow.Kinds);
            // OptionTooltip shows each kind's consequence line in the drop-down. Choosing a kind
            // runs OnFieldKindChangedAsync, which also selects the row.
            cell.AddComponentParameter(60, "DisplaySelector", new Func<MetadataFieldKind, string>(MetadataKindLabel));
            cell.AddComponentParameter(61, "ValueSelector", new Func<MetadataFieldKind, MetadataFieldKind>(kind => kind));
            cell.AddComponentParameter(62, "OptionTooltip", new Func<MetadataFieldKind, string>(KindConsequence));
            cell.AddComponentParameter(63, "Value", context.Kind);
            cell.AddComponentParameter(64, "ValueChanged", EventCallback.Factory.Create<MetadataFieldKind>(this, value => OnFieldKindChangedAsync(context.Entity, value)));
            cell.CloseComponent();
        }));
        columns.CloseComponent();

        columns.OpenComponent<DataColumn<MetadataFieldRow>>(66);
        columns.AddComponentParameter(67, "Header", L["Metadata_ColumnRequired"].Value);
        columns.AddComponentParameter(68, "Width", "86px");
        columns.AddAttribute(69, "CellTemplate", (RenderFragment<MetadataFieldRow>)(context => cell =>
        {
            cell.OpenComponent<Checkbox>(70);
            // Toggling required here goes through the same handler as the settings checkbox, so it
            // also selects the row.
            cell.AddComponentParameter(71, "Value", context.Required);
            cell.AddComponentParameter(72, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => OnRequiredChangedAsync(context.Entity, value)));
            cell.AddComponentParameter(73, "Tooltip", L["Metadata_RequiredTooltip"].Value);
            cell.CloseComponent();
        }));
        columns.CloseComponent();

        columns.OpenComponent<DataColumn<MetadataFieldRow>>(75);
        columns.AddComponentParameter(76, "Header", L["Metadata_ColumnCounterScope"].Value);
        columns.AddComponentParameter(77, "Width", "164px");
        columns.AddAttribute(78, "CellTemplate", (RenderFragment<MetadataFieldRow>)(context => cell =>
        {
            // Returning before opening anything leaves the cell blank; only sequential fields
            // carry a counter scope.
            if (context.Kind != MetadataFieldKind.Sequential)
                return;
            cell.OpenComponent<ComboBox<MetadataCounterScope, MetadataCounterScope>>(79);
            cell.AddComponentParameter(80, "Items", CounterScopes);
            cell.AddComponentParameter(81, "DisplaySelector", new Func<MetadataCounterScope, string>(CounterScopeLabel));
            cell.AddComponentParameter(82, "ValueSelector", new Func<MetadataCounterScope, MetadataCounterScope>(scope => scope));
            // A change runs OnCounterScopeChangedAsync, which asks the page to confirm before
            // anything is saved.
            cell.AddComponentParameter(83, "Value", context.Entity.CounterScope);
            cell.AddComponentParameter(84, "ValueChanged", EventCallback.Factory.Create<MetadataCounterScope>(this, value => OnCounterScopeChangedAsync(context.Entity, value)));
            cell.CloseComponent();
        }));
        columns.CloseComponent();

        columns.OpenComponent<DataColumn<MetadataFieldRow>>(86);
        columns.AddComponentParameter(87, "Header", L["Metadata_ColumnNextIdentifier"].Value);
        columns.AddComponentParameter(88, "Width", "*");
        columns.AddComponentParameter(89, "MinWidth", "170px");
        columns.AddComponentParameter(90, "CellClass", "mono");
        columns.AddAttribute(91, "CellTemplate", (RenderFragment<MetadataFieldRow>)(context => cell =>
        {
            if (context.Kind != MetadataFieldKind.Sequential)
                return;
            cell.OpenElement(92, "span");
            cell.AddAttribute(93, "class", "ui-grid-readout");
            // The title tooltip says what the counter is shared across. The visible text is the
            // next identifier, or the unavailable wording when formatting fails.
            cell.AddAttribute(94, "title", PreviewMeaning(context.Entity));
            cell.AddContent(95, PreviewValue(context.Entity));
            cell.CloseElement();
        }));
        columns.CloseComponent();

        columns.OpenComponent<DataColumn<MetadataFieldRow>>(97);
        columns.AddComponentParameter(98, "Header", "");
        columns.AddComponentParameter(99, "Width", "112px");
        columns.AddAttribute(100, "CellTemplate", (RenderFragment<MetadataFieldRow>)(context => cell =>
        {
            cell.OpenElement(101, "div");
            cell.AddAttribute(102, "class", "ui-grid-actions");
            // Stopping click and focus-in propagation keeps these buttons from reaching handlers
            // on enclosing elements such as the grid row.
            cell.AddEventStopPropagationAttribute(103, "onclick", true);
            cell.AddEventStopPropagationAttribute(104, "onfocusin", true);

            cell.OpenComponent<IconButton>(105);
            cell.AddComponentParameter(106, "Glyph", MoveUpGlyph);
            cell.AddComponentParameter(107, "Tooltip", L["Metadata_MoveFieldUp"].Value);
            // CanMoveField looks the row up in _rows, so the first row cannot move up and the last
            // cannot move down. A row that is not found gives index -1, which disables both moves.
            cell.AddComponentParameter(108, "Disabled", !CanMoveField(context, -1));
            cell.AddComponentParameter(109, "OnClick", EventCallback.Factory.Create(this, () => MoveFieldAsync(context, -1)));
            cell.CloseComponent();

            cell.OpenComponent<IconButton>(111);
            cell.AddComponentParameter(112, "Glyph", MoveDownGlyph);
            cell.AddComponentParameter(113, "Tooltip", L["Metadata_MoveFieldDown"].Value);
            cell.AddComponentParameter(114, "Disabled", !CanMoveField(context, 1));
            cell.AddComponentParameter(115, "OnClick", EventCallback.Factory.Create(this, () => MoveFieldAsync(context, 1)));
            cell.CloseComponent();

            cell.OpenComponent<IconButton>(117);
            cell.AddComponentParameter(118, "Glyph", RemoveGlyph);
            cell.AddComponentParameter(119, "Tooltip", L["Metadata_Remove"].Value);
            cell.AddComponentParameter(120, "Danger", true);
            // The remove button always goes through RemoveFieldAsync, which asks for confirmation
            // before changing anything.
            cell.AddComponentParameter(121, "OnClick", EventCallback.Factory.Create(this, () => RemoveFieldAsync(context)));
            cell.CloseComponent();

            cell.CloseElement();
        }));
        columns.CloseComponent();
    }

    private void BuildUnitGrid(RenderTreeBuilder grid)
    {
        // The unit grid shows the sorted copy made in OnParametersSet. Its selection is read from,
        // and written to, the page's unit pick.
        grid.OpenComponent<DataGrid<Unit>>(126);
        grid.AddComponentParameter(127, "Items", _units);
        grid.AddComponentParameter(128, "Virtualized", false);
        grid.AddComponentParameter(129, "Compact", true);
        grid.AddComponentParameter(130, "EmptyText", L["Metadata_UnitsEmpty"].Value);
        grid.AddComponentParameter(131, "IsRowSelected", new Func<Unit, bool>(IsPickedUnit));
        grid.AddComponentParameter(132, "OnRowSelected", EventCallback.Factory.Create<Unit>(this, PickUnit));
        grid.AddAttribute(133, "Columns", (RenderFragment)(columns =>
        {
            columns.OpenComponent<DataColumn<Unit>>(134);
            columns.AddComponentParameter(135, "Header", L["Metadata_ColumnUnit"].Value);
            columns.AddComponentParameter(136, "Width", "*");
            columns.AddComponentParameter(137, "MinWidth", "140px");
            columns.AddComponentParameter(138, "TextSelector", new Func<Unit, string>(unit => unit.Name));
            columns.CloseComponent();

            columns.OpenComponent<DataColumn<Unit>>(140);
            columns.AddComponentParameter(141, "Header", L["Metadata_ColumnCode"].Value);
            columns.AddComponentParameter(142, "Width", "130px");
            columns.AddAttribute(143, "CellTemplate", (RenderFragment<Unit>)(context => cell =>
            {
                cell.OpenElement(144, "span");
                // CodeMissing flags a blank code only when some sequential field composes unit
                // codes. A null class leaves the span without the warning style, and CodeLabel
                // picks the matching wording.
                cell.AddAttribute(145, "class", CodeMissing(context) ? "as-units-missing" : null);
                cell.AddContent(146, CodeLabel(context.Code, CodeMissing(context), L));
                cell.CloseElement();
            }));
            columns.CloseComponent();

            columns.OpenComponent<DataColumn<Unit>>(148);
            columns.AddComponentParameter(149, "Header", L["Metadata_ColumnCounters"].Value);
            columns.AddComponentParameter(150, "Width", "120px");
            // CounterStateCount totals the counter states from the model's counter fields and
            // their applicable procedures. CounterSummary turns 0, 1 or more into the matching
            // phrase.
            columns.AddComponentParameter(151, "TextSelector", new Func<Unit, string>(unit => CounterSummary(CounterStateCount(), L)));
            columns.CloseComponent();
        }));
        grid.CloseComponent();
    }

    /// <summary>
    /// A picked unit wins over a selected field, matching SettingsOnUnit. With neither selected,
    /// this fragment renders nothing.
    /// </summary>
    private void BuildSettings(RenderTreeBuilder settings)
    {
        if (SettingsOnUnit && SelectedUnit is { } unit)
        {
            BuildUnitSettings(settings, unit);
            return;
        }
        if (SelectedField is { } field)
            BuildFieldSettings(settings, field);
    }

    private void BuildUnitSettings(RenderTreeBuilder settings, Unit unit)
    {
        // Keyed by unit id so that switching units discards the code field's uncommitted text
        // instead of carrying it over to the next unit.
        settings.OpenElement(153, "div");
        settings.SetKey(unit.Id);
        settings.OpenComponent<LabelledField>(154);
        settings.AddComponentParameter(155, "Label", L["Metadata_UnitCodeLabel"].Value);
        settings.AddComponentParameter(156, "Class", "ui-field-stack as-sequence-code-field");
        settings.AddAttribute(157, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(158, "div");
            content.AddAttribute(159, "class", "field-description");
            content.AddContent(160, L["Metadata_UnitCodeNote"].Value);
            content.CloseElement();
            content.OpenComponent<TextField>(162);
            // A null code shows as empty. The value commits on blur, and OnUnitCodeChangedAsync
            // then trims it or clears it to null.
            content.AddComponentParameter(163, "Value", unit.Code ?? string.Empty);
            content.AddComponentParameter(164, "ValueChanged", EventCallback.Factory.Create<string>(this, value => OnUnitCodeChangedAsync(unit, value)));
            content.AddComponentParameter(165, "CommitOnBlur", true);
            content.AddComponentParameter(166, "Placeholder", L["Metadata_UnitCodePlaceholder"].Value);
            content.AddComponentParameter(167, "Class", "w-200");
            content.CloseComponent();
        }));
        settings.CloseComponent();

        // UnitCounterFields runs a fresh query over the model on every read, so it is read once
        // here. It yields only unit-scoped and procedure-unit-scoped sequential fields.
        var counterFields = UnitCounterFields;
        if (counterFields.Count == 0)
        {
            settings.OpenElement(168, "div");
            settings.AddAttribute(169, "class", "field-description as-mt");
            settings.AddContent(170, L["Metadata_NoUnitCounters"].Value);
            settings.CloseElement();
        }
        else
        {
            settings.OpenElement(171, "div");
            settings.AddAttribute(172, "class", "as-counter-state-list");
            foreach (var counter in counterFields)
            {
                // A unit-scoped counter has one state per unit. Every other field reaching this
                // loop is procedure-unit scoped and has one state per applicable procedure, listed
                // by procedure name without regard to case.
                if (counter.CounterScope == MetadataCounterScope.Unit)
                {
                    settings.OpenComponent<MetadataCounterStateRow>(173);
                    settings.AddComponentParameter(174, "Label", counter.Name);
                    settings.AddComponentParameter(175, "Context", L["Metadata_CounterContextThisUnit"].Value);
                    // A unit-scoped state is looked up with the unit id and Guid.Empty in place of
                    // a procedure.
                    settings.AddComponentParameter(176, "State", FindUnitCounterState(counter, unit));
                    settings.AddComponentParameter(177, "MaximumValue", counter.MaximumCounterValue);
                    settings.AddComponentParameter(178, "Disabled", Page.EngineeringLocked);
                    // Unit states use a two-part key and procedure-unit states a three-part key,
                    // so the keys never collide. Each row component stays bound to its own
                    // counter.
                    settings.SetKey(UnitCounterStateKey(counter, unit));
                    settings.CloseComponent();
                }
                else
                {
                    // ApplicableProcedures returns every procedure when the field is required, and
                    // otherwise only the procedures whose metadata selection names this field.
                    foreach (var procedure in ApplicableProcedures(counter))
                    {
                        settings.OpenComponent<MetadataCounterStateRow>(179);
                        settings.AddComponentParameter(180, "Label", counter.Name);
                        settings.AddComponentParameter(181, "Context", procedure.Name);
                        settings.AddComponentParameter(182, "State", FindProcedureUnitCounterState(counter, procedure, unit));
                        settings.AddComponentParameter(183, "MaximumValue", counter.MaximumCounterValue);
                        settings.AddComponentParameter(184, "Disabled", Page.EngineeringLocked);
                        settings.SetKey(ProcedureUnitCounterStateKey(counter, procedure, unit));
                        settings.CloseComponent();
                    }
                }
            }
            settings.CloseElement();
            settings.OpenElement(186, "div");
            settings.AddAttribute(187, "class", "field-description as-counter-state-help");
            settings.AddContent(188, L["Metadata_CounterStateHelp"].Value);
            settings.CloseElement();
        }
        settings.CloseElement();
    }

    private void BuildFieldSettings(RenderTreeBuilder settings, MetadataField field)
    {
        // Keyed by field id so the rename and kind editors start fresh when another field is
        // selected.
        settings.OpenElement(189, "div");
        settings.AddAttribute(190, "class", "ui-inspector");
        settings.SetKey(field.Id);

        settings.OpenComponent<LabelledField>(191);
        settings.AddComponentParameter(192, "Label", L["Metadata_NameLabel"].Value);
        settings.AddComponentParameter(193, "Class", "ui-inspector-field");
        settings.AddAttribute(194, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<RenameField>(195);
            content.AddComponentParameter(196, "Value", field.Name);
            content.AddComponentParameter(197, "Legend", L["Metadata_NameLegend"].Value);
            content.AddComponentParameter(198, "PreviewAsync", new Func<string, CancellationToken, Task<ConfigurationRenamePreview>>(
                (value, token) => Page.PreviewMetadataRenameAsync(field, value, token)));
            content.AddComponentParameter(199, "CommitAsync", new Func<string, Task>(value => Page.CommitMetadataRenameAsync(field, value)));
            content.AddComponentParameter(200, "Disabled", !Page.CanRenameProcess);
            content.SetKey(field.Id);
            content.CloseComponent();
        }));
        settings.CloseComponent();

        settings.OpenComponent<LabelledField>(202);
        settings.AddComponentParameter(203, "Label", L["Metadata_KindLabel"].Value);
        settings.AddComponentParameter(204, "Class", "ui-inspector-field");
        settings.AddAttribute(205, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<ComboBox<MetadataFieldKind, MetadataFieldKind>>(206);
            content.AddComponentParameter(207, "Items", MetadataFieldRow.Kinds);
            content.AddComponentParameter(208, "DisplaySelector", new Func<MetadataFieldKind, string>(MetadataKindLabel));
            content.AddComponentParameter(209, "ValueSelector", new Func<MetadataFieldKind, MetadataFieldKind>(kind => kind));
            content.AddComponentParameter(210, "Class", "w-180");
            content.AddComponentParameter(211, "OptionTooltip", new Func<MetadataFieldKind, string>(KindConsequence));
            content.AddComponentParameter(212, "Value", field.Kind);
            content.AddComponentParameter(213, "ValueChanged", EventCallback.Factory.Create<MetadataFieldKind>(this, value => OnFieldKindChangedAsync(field, value)));
            content.CloseComponent();
            content.OpenComponent<FieldLegend>(215);
            content.AddComponentParameter(216, "Text", L["Metadata_KindLegend"].Value);
            // Effect shows the consequence of the kind currently stored on the field, so it
            // follows each saved change.
            content.AddComponentParameter(217, "Effect", KindConsequence(field.Kind));
            content.CloseComponent();
        }));
        settings.CloseComponent();

        settings.OpenElement(219, "div");
        settings.AddAttribute(220, "class", "ui-inspector-field");
        settings.OpenComponent<Checkbox>(221);
        settings.AddComponentParameter(222, "Value", field.Required);
        settings.AddComponentParameter(223, "Label", L["Metadata_RequiredLabel"].Value);
        settings.AddComponentParameter(224, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => OnRequiredChangedAsync(field, value)));
        settings.CloseComponent();
        settings.OpenComponent<FieldLegend>(226);
        settings.AddComponentParameter(227, "Text", L["Metadata_RequiredLegend"].Value);
        // The effect line follows the field's stored required flag and changes once a toggle has
        // been applied.
        settings.AddComponentParameter(228, "Effect", RequiredConsequence(field.Required));
        settings.CloseComponent();
        settings.CloseElement();
        // This closes the inspector container, so the sequence editor below is its sibling, not
        // its child.
        settings.CloseElement();

        // Only sequential fields get the composition editor. After a kind change to sequential, it
        // appears on the next render.
        if (field.Kind == MetadataFieldKind.Sequential)
            BuildSequenceEditor(settings, field);
    }

    private void BuildSequenceEditor(RenderTreeBuilder editor, MetadataField field)
    {
        // The sections come in this order: the next-identifier preview, any configuration refusal,
        // the counter settings, the composition header with the add-part picker, the part list,
        // and, for model-scoped counters, the shared counter state.
        editor.OpenElement(229, "div");
        editor.AddAttribute(230, "class", "as-sequence-editor");

        editor.OpenElement(231, "div");
        editor.AddAttribute(232, "class", "as-sequence-preview");
        editor.OpenElement(233, "span");
        editor.AddAttribute(234, "class", "eyebrow");
        editor.AddContent(235, L["Metadata_PreviewEyebrow"].Value);
        editor.CloseElement();
        editor.OpenElement(237, "output");
        editor.AddAttribute(238, "class", "as-sequence-preview-value");
        editor.AddContent(239, PreviewValue(field));
        editor.CloseElement();
        editor.OpenElement(241, "span");
        editor.AddAttribute(242, "class", "as-sequence-preview-note");
        editor.AddContent(243, L["Metadata_PreviewNote"].Value);
        editor.CloseElement();
        editor.CloseElement();

        // ValidateSequentialConfiguration returns a refusal, or null when the configuration is
        // acceptable. The refusal is worded with the application layer's strings.
        if (field.ValidateSequentialConfiguration() is { } refusal)
        {
            editor.OpenElement(244, "div");
            editor.AddAttribute(245, "class", "ui-note-caution");
            editor.AddContent(246, ProcedureRefusalText.For(refusal, LayerText, Vocabulary));
            editor.CloseElement();
        }

        editor.OpenElement(247, "div");
        editor.AddAttribute(248, "class", "as-sequence-config");

        editor.OpenComponent<LabelledField>(249);
        editor.AddComponentParameter(250, "Label", L["Metadata_CounterScopeLabel"].Value);
        editor.AddComponentParameter(251, "Class", "ui-field-stack");
        editor.AddAttribute(252, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<ComboBox<MetadataCounterScope, MetadataCounterScope>>(253);
            content.AddComponentParameter(254, "Items", CounterScopes);
            content.AddComponentParameter(255, "DisplaySelector", new Func<MetadataCounterScope, string>(CounterScopeLabel));
            content.AddComponentParameter(256, "ValueSelector", new Func<MetadataCounterScope, MetadataCounterScope>(scope => scope));
            content.AddComponentParameter(257, "Value", field.CounterScope);
            content.AddComponentParameter(258, "ValueChanged", EventCallback.Factory.Create<MetadataCounterScope>(this, value => OnCounterScopeChangedAsync(field, value)));
            content.AddComponentParameter(259, "Class", "w-200");
            content.CloseComponent();
        }));
        editor.CloseComponent();

        editor.OpenComponent<LabelledField>(261);
        editor.AddComponentParameter(262, "Label", L["Metadata_InitialValueLabel"].Value);
        editor.AddComponentParameter(263, "Class", "ui-field-stack");
        editor.AddAttribute(264, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<NumberField<long>>(265);
            content.AddComponentParameter(266, "Value", field.InitialCounterValue);
            // The initial value may not go below 0.
            content.AddComponentParameter(267, "Min", (double?)0d);
            content.AddComponentParameter(268, "ValueChanged", EventCallback.Factory.Create<long>(this, value => OnInitialValueChangedAsync(field, value)));
            content.AddComponentParameter(269, "Class", "w-130");
            content.CloseComponent();
        }));
        editor.CloseComponent();

        editor.OpenComponent<LabelledField>(271);
        editor.AddComponentParameter(272, "Label", L["Metadata_CounterDigitsLabel"].Value);
        editor.AddComponentParameter(273, "Class", "ui-field-stack");
        editor.AddAttribute(274, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<NumberField<int>>(275);
            content.AddComponentParameter(276, "Value", field.CounterDigits);
            // Digits range from 1 to 18. An 18-digit counter's largest value,
            // 999,999,999,999,999,999, still fits in the long that the initial value uses.
            content.AddComponentParameter(277, "Min", (double?)1);
            content.AddComponentParameter(278, "Max", (double?)18);
            content.AddComponentParameter(279, "ValueChanged", EventCallback.Factory.Create<int>(this, value => OnCounterDigitsChangedAsync(field, value)));
            content.AddComponentParameter(280, "Class", "w-110");
            content.CloseComponent();
        }));
        editor.CloseComponent();

        editor.OpenElement(282, "div");
        editor.AddAttribute(283, "class", "as-sequence-pad");
        editor.OpenComponent<Checkbox>(284);
        editor.AddComponentParameter(285, "Value", field.PadCounterWithZeros);
        editor.AddComponentParameter(286, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => OnPadCounterChangedAsync(field, value)));
        editor.AddComponentParameter(287, "Label", L["Metadata_PadCounterLabel"].Value);
        editor.CloseComponent();
        editor.CloseElement();
        editor.CloseElement();

        editor.OpenElement(289, "div");
        editor.AddAttribute(290, "class", "as-sequence-section-head");
        editor.OpenElement(291, "div");
        editor.OpenElement(292, "span");
        editor.AddAttribute(293, "class", "as-card-title");
        editor.AddContent(294, L["Metadata_CompositionTitle"].Value);
        editor.CloseElement();
        editor.CloseElement();
        editor.OpenElement(296, "div");
        editor.AddAttribute(297, "class", "as-sequence-add-part");
        editor.OpenComponent<ComboBox<MetadataSequencePartKind, MetadataSequencePartKind>>(298);
        editor.AddComponentParameter(299, "Items", AddablePartKinds);
        editor.AddComponentParameter(300, "DisplaySelector", new Func<MetadataSequencePartKind, string>(PartKindLabel));
        editor.AddComponentParameter(301, "ValueSelector", new Func<MetadataSequencePartKind, MetadataSequencePartKind>(kind => kind));
        editor.AddComponentParameter(302, "Value", _partKindToAdd);
        // Picking a kind only updates the panel's choice. Nothing is saved until the add button
        // runs AddPartAsync.
        editor.AddComponentParameter(303, "ValueChanged", EventCallback.Factory.Create<MetadataSequencePartKind>(this, value => _partKindToAdd = value));
        editor.AddComponentParameter(304, "Class", "w-150");
        editor.CloseComponent();
        editor.OpenComponent<ToolbarButton>(306);
        editor.AddComponentParameter(307, "Glyph", AddGlyph);
        editor.AddComponentParameter(308, "Label", L["Metadata_AddPart"].Value);
        // The new part takes the kind currently shown in the picker beside this button.
        editor.AddComponentParameter(309, "OnClick", EventCallback.Factory.Create(this, () => AddPartAsync(field)));
        editor.CloseComponent();
        editor.CloseElement();
        editor.CloseElement();

        editor.OpenElement(311, "div");
        editor.AddAttribute(312, "class", "as-sequence-parts");
        // Parts render in their stored order. index is the part's position in that order: it is
        // shown one-based and used to disable moves past either end. For example, with three parts
        // the second has index 1, shows 2, and can move both ways.
        foreach (var part in field.OrderedSequenceParts)
        {
            var ordered = field.OrderedSequenceParts;
            var index = ordered.ToList().IndexOf(part);
            var isCounter = part.Kind == MetadataSequencePartKind.Counter;

            editor.OpenElement(313, "div");
            // Counter parts get an extra class. For other parts the null concatenates as nothing,
            // leaving the base class with a trailing space.
            editor.AddAttribute(314, "class", "as-sequence-part " + (isCounter ? "counter" : null));
            // Keyed by part id so a moved part keeps its own editors' state.
            editor.SetKey(part.Id);
            editor.OpenElement(315, "span");
            editor.AddAttribute(316, "class", "as-sequence-part-index");
            editor.AddContent(317, index + 1);
            editor.CloseElement();

            editor.OpenElement(319, "div");
            editor.AddAttribute(320, "class", "as-sequence-part-kind");
            // The counter part shows a fixed label instead of a kind combo, so its kind cannot be
            // changed here.
            if (isCounter)
            {
                editor.OpenElement(321, "span");
                editor.AddAttribute(322, "class", "as-sequence-counter-label");
                editor.AddContent(323, L["Metadata_CounterPart"].Value);
                editor.CloseElement();
            }
            else
            {
                editor.OpenComponent<ComboBox<MetadataSequencePartKind, MetadataSequencePartKind>>(324);
                editor.AddComponentParameter(325, "Items", AddablePartKinds);
                editor.AddComponentParameter(326, "DisplaySelector", new Func<MetadataSequencePartKind, string>(PartKindLabel));
                editor.AddComponentParameter(327, "ValueSelector", new Func<MetadataSequencePartKind, MetadataSequencePartKind>(kind => kind));
                editor.AddComponentParameter(328, "Value", part.Kind);
                // A kind change goes through OnPartKindChangedAsync, which refuses Counter in case
                // the value arrives by another route.
                editor.AddComponentParameter(329, "ValueChanged", EventCallback.Factory.Create<MetadataSequencePartKind>(this, value => OnPartKindChangedAsync(field, part, value)));
                editor.CloseComponent();
            }
            editor.CloseElement();

            editor.OpenElement(331, "div");
            editor.AddAttribute(332, "class", "as-sequence-part-settings");
            // Fixed text gets a text box that commits on blur, and a year part gets a 2- or
            // 4-digit choice. Every other kind gets a description line from PartDescription.
            if (part.Kind == MetadataSequencePartKind.FixedText)
            {
                editor.OpenComponent<TextField>(333);
                editor.AddComponentParameter(334, "Value", part.Text ?? string.Empty);
                editor.AddComponentParameter(335, "CommitOnBlur", true);
                editor.AddComponentParameter(336, "Mono", true);
                editor.AddComponentParameter(337, "ValueChanged", EventCallback.Factory.Create<string>(this, value => OnPartTextChangedAsync(field, part, value)));
                editor.AddComponentParameter(338, "Placeholder", L["Metadata_FixedTextPlaceholder"].Value);
                editor.CloseComponent();
            }
            else if (part.Kind == MetadataSequencePartKind.Year)
            {
                editor.OpenComponent<ComboBox<int, int>>(339);
                editor.AddComponentParameter(340, "Items", YearDigits);
                editor.AddComponentParameter(341, "DisplaySelector", new Func<int, string>(YearDigitsLabel));
                editor.AddComponentParameter(342, "ValueSelector", new Func<int, int>(digits => digits));
                editor.AddComponentParameter(343, "Value", part.YearDigits);
                editor.AddComponentParameter(344, "ValueChanged", EventCallback.Factory.Create<int>(this, value => OnYearDigitsChangedAsync(field, part, value)));
                editor.AddComponentParameter(345, "Class", "w-110");
                editor.CloseComponent();
            }
            else
            {
                editor.OpenElement(346, "span");
                editor.AddAttribute(347, "class", "as-sequence-part-help");
                editor.AddContent(348, PartDescription(part.Kind));
                editor.CloseElement();
            }
            editor.CloseElement();

            editor.OpenElement(350, "div");
            editor.AddAttribute(351, "class", "as-sequence-part-actions");
            editor.OpenComponent<IconButton>(352);
            editor.AddComponentParameter(353, "Glyph", MoveUpGlyph);
            editor.AddComponentParameter(354, "Tooltip", L["Metadata_MovePartUp"].Value);
            editor.AddComponentParameter(355, "Disabled", index == 0);
            editor.AddComponentParameter(356, "OnClick", EventCallback.Factory.Create(this, () => MovePartAsync(field, part, -1)));
            editor.CloseComponent();
            editor.OpenComponent<IconButton>(358);
            editor.AddComponentParameter(359, "Glyph", MoveDownGlyph);
            editor.AddComponentParameter(360, "Tooltip", L["Metadata_MovePartDown"].Value);
            editor.AddComponentParameter(361, "Disabled", index == ordered.Count - 1);
            editor.AddComponentParameter(362, "OnClick", EventCallback.Factory.Create(this, () => MovePartAsync(field, part, 1)));
            editor.CloseComponent();
            editor.OpenComponent<IconButton>(364);
            editor.AddComponentParameter(365, "Glyph", RemoveGlyph);
            editor.AddComponentParameter(366, "Tooltip", L["Metadata_RemovePart"].Value);
            editor.AddComponentParameter(367, "Danger", true);
            // The counter part's remove button is disabled, and RemovePartAsync ignores a counter
            // part as well.
            editor.AddComponentParameter(368, "Disabled", isCounter);
            editor.AddComponentParameter(369, "OnClick", EventCallback.Factory.Create(this, () => RemovePartAsync(field, part)));
            editor.CloseComponent();
            editor.CloseElement();

            editor.CloseElement();
        }
        editor.CloseElement();

        // A model-scoped counter has one state for the whole model, shown as a single row here.
        // Unit and procedure-unit states appear under the unit settings instead.
        if (field.CounterScope == MetadataCounterScope.Model)
        {
            editor.OpenElement(370, "div");
            editor.AddAttribute(371, "class", "as-sequence-model-state");
            editor.OpenElement(372, "div");
            editor.AddAttribute(373, "class", "as-sequence-section-head");
            editor.OpenElement(374, "div");
            editor.OpenElement(375, "span");
            editor.AddAttribute(376, "class", "as-card-title");
            editor.AddContent(377, L["Metadata_SharedCounterTitle"].Value);
            editor.CloseElement();
            editor.OpenElement(379, "div");
            editor.AddAttribute(380, "class", "field-description");
            editor.AddContent(381, L["Metadata_SharedCounterNote"].Value);
            editor.CloseElement();
            editor.CloseElement();
            editor.CloseElement();
            editor.OpenElement(383, "div");
            editor.AddAttribute(384, "class", "as-counter-state-list");
            editor.OpenComponent<MetadataCounterStateRow>(385);
            editor.AddComponentParameter(386, "Label", field.Name);
            editor.AddComponentParameter(387, "Context", L["Metadata_SharedCounterContext"].Value);
            // ModelCounterState looks up the state with Guid.Empty for both the unit and the
            // procedure.
            editor.AddComponentParameter(388, "State", ModelCounterState(field));
            editor.AddComponentParameter(389, "MaximumValue", field.MaximumCounterValue);
            editor.AddComponentParameter(390, "Disabled", Page.EngineeringLocked);
            editor.CloseComponent();
            editor.CloseElement();
            editor.CloseElement();
        }

        editor.CloseElement();
    }

    /// <summary>
    /// Runs each time the page passes parameters. It rebuilds the rows from the model's Order,
    /// drops the field selection while a unit is picked or when the field no longer exists, adopts
    /// a newly created field, and copies the units.
    /// </summary>
    protected override void OnParametersSet()
    {
        _rows = Model.MetadataFields
            .OrderBy(static metadata => metadata.Order)
            .Select(static metadata => new MetadataFieldRow(metadata))
            .ToList();
        // SelectedField resolves against the model, not the rows, so a field that was deleted
        // elsewhere clears the selection here.
        _selectedFieldId = SelectedUnit is null
            ? SelectedField?.Id
            : null;
        // The field an add brought into being picks up the grid selection once
        // this fresh set reaches the page, and the grid reveals it.
        if (Page.TakeCreatedRow(id => _rows.Any(row => row.Entity.Id == id)) is Guid createdId)
        {
            // The test passed to TakeCreatedRow checks the id against the fresh rows. When an id
            // comes back, it becomes both the selection and the row to reveal on the next render.
            _selectedFieldId = createdId;
            _revealFieldId = createdId;
        }
        // Units are copied sorted by Order, so the grid does not follow the model list's own
        // sequence.
        _units = new List<Unit>(Model.Units.OrderBy(static unit => unit.Order));
    }

    /// <summary>
    /// The row a fresh add must reveal in the grid, handed to the grid for one
    /// render.
    /// </summary>
    private Guid? _revealFieldId;
    /// <summary>
    /// Resolves the reveal id against the current rows. An id with no row yields null, and nothing
    /// is revealed.
    /// </summary>
    private MetadataFieldRow? RevealFieldRow
        => _revealFieldId is Guid id
            ? _rows.FirstOrDefault(row => row.Entity.Id == id)
            : null;

    /// <summary>
    /// The grid therefore sees the reveal row for one render only. Clearing the id does not itself
    /// request another render.
    /// </summary>
    protected override void OnAfterRender(bool firstRender)
    {
        // Handed over: the reveal answers an add once.
        _revealFieldId = null;
    }

    /// <summary>
    /// Selecting a field clears the page's unit pick, because the settings area prefers a picked
    /// unit over a field.
    /// </summary>
    private void SelectField(MetadataField field)
    {
        _selectedFieldId = field.Id;
        Page.ClearPickedUnit();
    }

    // --- The settings surface carries the chosen thing's field context ------

    private bool SettingsOnUnit => SelectedUnit is not null;

    private bool SettingsHasSelection => SettingsOnUnit || SelectedField is not null;

    private string? SettingsTitle
        => SettingsOnUnit ? SelectedUnit?.Name : SelectedField?.Name;

    /// <summary>
    /// The prefixes keep a unit key and a field key apart. The null-forgiving operator relies on
    /// SettingsOnUnit having just tested SelectedUnit for null.
    /// </summary>
    private string? SettingsKey
        => SettingsOnUnit ? $"unit:{SelectedUnit!.Id}" : SelectedField is { } f ? $"field:{f.Id}" : null;

    /// <summary>
    /// Only field settings carry the source line; a unit shows none.
    /// </summary>
    private string? SettingsSource
        => SettingsOnUnit ? null : L["Metadata_SettingsSource"];

    private string SettingsNoSelectionText => L["Metadata_NoSelection"];

    /// <summary>
    /// Exactly one row uses the singular string. Zero and larger counts use the plural string with
    /// the count as its argument, so 3 rows give the plural string formatted with 3.
    /// </summary>
    private string FieldPill
        => _rows.Count == 1 ? L["Metadata_FieldPillOne"] : L["Metadata_FieldPillMany", _rows.Count];

    /// <summary>
    /// The unit pill reuses the model panel's strings through the same localizer, with the same
    /// singular and plural rule.
    /// </summary>
    private string UnitPill
        => _units.Count == 1 ? L["ModelPanel_UnitPillOne"].Value : L["ModelPanel_UnitPillMany", _units.Count].Value;

    // --- Units ----------------------------------------------------------------

    private Unit? SelectedUnit => Page.PickedUnit(Model);

    /// <summary>
    /// With no unit picked, the comparison is null against an id, so no unit row reads as selected.
    /// </summary>
    private bool IsPickedUnit(Unit unit) => SelectedUnit?.Id == unit.Id;

    private void PickUnit(Unit unit)
    {
        Page.PickUnit(unit);
        // Picking a unit clears the field selection, mirroring SelectField.
        _selectedFieldId = null;
    }

    /// <summary>Flags a unit's missing code where it would shape sequential names.</summary>
    private bool CodeMissing(Unit unit)
        => string.IsNullOrWhiteSpace(unit.Code) && ComposesUnitCode(Model);

    /// <summary>
    /// Whether the model lays a sequential field out around the unit code.
    /// </summary>
    internal static bool ComposesUnitCode(ProcessModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // True when any sequential field has a unit-code part. That is what makes a blank unit
        // code show as missing in the unit grid.
        return model.MetadataFields.Any(field => field.Kind == MetadataFieldKind.Sequential
            && field.SequenceParts.Any(part => part.Kind == MetadataSequencePartKind.UnitCode));
    }

    // --- Edits ----------------------------------------------------------------

    /// <summary>
    /// A unit's code commits on blur, like the panel's other text fields, and
    /// reverts the row when the store refuses.
    /// </summary>
    private async Task OnUnitCodeChangedAsync(Unit unit, string value)
    {
        var previous = unit.Code;
        // For example, "  AB1 " is stored as "AB1" and a blank entry is stored as null. The
        // previous value is kept so that a refused save can put it back and rerender.
        unit.Code = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
        {
            unit.Code = previous;
            StateHasChanged();
        }
    }

    /// <summary>
    /// A kind change may add sequence parts, so the handler records which part ids existed before
    /// the change.
    /// </summary>
    private async Task OnFieldKindChangedAsync(MetadataField field, MetadataFieldKind kind)
    {
        SelectField(field);
        var previous = field.Kind;
        // The snapshot is taken before the change. Rollback removes only parts whose ids are not
        // in it, which are the parts that appeared during the change.
        var existingPartIds = field.SequenceParts.Select(static part => part.Id).ToHashSet();
        await SaveChangeAsync(
            () =>
            {
                field.Kind = kind;
                field.EnsureSequentialComposition();
            },
            () =>
            {
                field.Kind = previous;
                // ToList copies the parts to remove first, so removing them from SequenceParts
                // does not disturb the enumeration.
                foreach (var part in field.SequenceParts.Where(part => !existingPartIds.Contains(part.Id)).ToList())
                    field.SequenceParts.Remove(part);
            });
    }

    private Task OnRequiredChangedAsync(MetadataField field, bool required)
    {
        // Like the kind change, toggling required selects the field, so the settings area follows
        // the edited row.
        SelectField(field);
        var previous = field.Required;
        return SaveChangeAsync(
            () => field.Required = required,
            () => field.Required = previous);
    }

    private async Task RemoveFieldAsync(MetadataFieldRow row)
    {
        // Nothing changes unless the user confirms. The message names the field being deleted.
        if (!await _confirm.ConfirmAsync(
            L["Metadata_ConfirmDeleteFieldTitle"],
            ConfirmDialog.DeleteMessage(row.Name, L["Metadata_ConfirmDeleteFieldBody"], SharedText)))
            return;
        // The index, the selection and the procedure selections that name this field are recorded
        // first. The purge below removes those selections, and a refused save must put them all
        // back.
        var index = _rows.IndexOf(row);
        var wasSelected = _selectedFieldId == row.Entity.Id;
        // ToList materialises the selections now; a deferred query would find nothing once the
        // purge has run.
        var selections = Model.Procedures
            .SelectMany(procedure => procedure.MetadataFields)
            .Where(selection => selection.MetadataFieldId == row.Entity.Id)
            .ToList();
        _rows.Remove(row);
        Model.MetadataFields.Remove(row.Entity);
        // A field deleted out from under work that named it must read as now
        // unset, not as a dangling id.
        ProcessWorkspaceState.PurgeMetadataFieldReferences(Model, row.Entity.Id);
        if (_selectedFieldId == row.Entity.Id)
            _selectedFieldId = null;
        // On success the removal stands. On refusal, the field returns to the model, its row
        // returns to its former index, and the selection is restored if it pointed at this field.
        if (await SaveModelAsync()) return;
        Model.MetadataFields.Add(row.Entity);
        // Clamp keeps the insert position in range. For example, after removing the last of three
        // rows from index 2, two rows remain and Clamp(2, 0, 2) puts the row back at the end.
        _rows.Insert(Math.Clamp(index, 0, _rows.Count), row);
        if (wasSelected)
            _selectedFieldId = row.Entity.Id;
        foreach (var selection in selections)
        {
            var procedure = Model.Procedures.FirstOrDefault(candidate => candidate.Id == selection.ProcedureId);
            // A selection is restored only to a procedure that still exists and does not already
            // name the field, so restoring never adds a duplicate.
            if (procedure is not null && procedure.MetadataFields.All(candidate => candidate.MetadataFieldId != row.Entity.Id))
                procedure.MetadataFields.Add(selection);
        }
    }

    private async Task OnCounterScopeChangedAsync(MetadataField field, MetadataCounterScope scope)
    {
        // Choosing the current scope does nothing: no confirmation runs and nothing is saved.
        if (field.CounterScope == scope) return;
        var previous = field.CounterScope;
        // The page confirms the change and is told whether any stored state for this field has
        // already emitted a value. A false answer leaves the scope unchanged and saves nothing.
        if (!await Page.ConfirmMetadataCounterScopeChangeAsync(
                field, scope, Process.GetMetadataCounterStates(field.Id).Any(state => state.LastEmitted.HasValue)))
            return;
        await SaveChangeAsync(
            () => field.CounterScope = scope,
            () => field.CounterScope = previous);
    }

    private Task OnInitialValueChangedAsync(MetadataField field, long value)
    {
        // The initial value, digits and padding edits follow one pattern: remember the old value,
        // then let SaveChangeAsync set the new one and restore the old one on refusal.
        var previous = field.InitialCounterValue;
        return SaveChangeAsync(
            () => field.InitialCounterValue = value,
            () => field.InitialCounterValue = previous);
    }

    private Task OnCounterDigitsChangedAsync(MetadataField field, int value)
    {
        var previous = field.CounterDigits;
        return SaveChangeAsync(
            () => field.CounterDigits = value,
            () => field.CounterDigits = previous);
    }

    private Task OnPadCounterChangedAsync(MetadataField field, bool value)
    {
        var previous = field.PadCounterWithZeros;
        return SaveChangeAsync(
            () => field.PadCounterWithZeros = value,
            () => field.PadCounterWithZeros = previous);
    }

    private async Task AddPartAsync(MetadataField field)
    {
        // Order is the current part count, which places the part after the existing ones; with
        // parts ordered 0, 1 and 2, the new part gets 3. Fixed text starts as "-", and YearDigits
        // is set to 4 whatever the kind.
        var part = new MetadataSequencePart
        {
            MetadataFieldId = field.Id,
            Kind = _partKindToAdd,
            Text = _partKindToAdd == MetadataSequencePartKind.FixedText ? "-" : null,
            YearDigits = 4,
            Order = field.SequenceParts.Count
        };
        // If the save is refused, the same instance is removed again.
        await SaveChangeAsync(
            () => field.SequenceParts.Add(part),
            () => field.SequenceParts.Remove(part));
    }

    private Task RemovePartAsync(MetadataField field, MetadataSequencePart part)
    {
        // Counter parts are never removed; the call completes without saving.
        if (part.Kind == MetadataSequencePartKind.Counter)
            return Task.CompletedTask;
        // Rollback re-adds the same instance. SaveChangeAsync then restores its recorded Order,
        // since the part existed when the orders were recorded.
        return SaveChangeAsync(
            () => field.SequenceParts.Remove(part),
            () => field.SequenceParts.Add(part));
    }

    private Task MovePartAsync(MetadataField field, MetadataSequencePart part, int offset)
    {
        // The move swaps Order values with the neighbour in stored order rather than moving list
        // items. For example, with A=0, B=1 and C=2, moving B by +1 gives B=2 and C=1. A part that
        // is not found, or a target past either end, changes nothing.
        var ordered = field.OrderedSequenceParts;
        var index = ordered.ToList().IndexOf(part);
        var target = index + offset;
        if (index < 0 || target < 0 || target >= ordered.Count)
            return Task.CompletedTask;
        var other = ordered[target];
        // Both orders are captured before the closures run, so the rollback restores the exact
        // values from before the move.
        var partOrder = part.Order;
        var otherOrder = other.Order;
        return SaveChangeAsync(
            () => (part.Order, other.Order) = (otherOrder, partOrder),
            () => (part.Order, other.Order) = (partOrder, otherOrder));
    }

    private Task OnPartKindChangedAsync(MetadataField field, MetadataSequencePart part, MetadataSequencePartKind kind)
    {
        // Counter positions are structural composition, not user choices; no part may become one.
        if (kind == MetadataSequencePartKind.Counter)
            return Task.CompletedTask;
        // Once Counter has been refused above, any other kind is saved with the old kind kept for
        // rollback.
        var previous = part.Kind;
        return SaveChangeAsync(
            () => part.Kind = kind,
            () => part.Kind = previous);
    }

    private Task OnPartTextChangedAsync(MetadataField field, MetadataSequencePart part, string? value)
    {
        // The text is stored as given, without trimming, and may be empty or null.
        var previous = part.Text;
        return SaveChangeAsync(
            () => part.Text = value,
            () => part.Text = previous);
    }

    private Task OnYearDigitsChangedAsync(MetadataField field, MetadataSequencePart part, int value)
    {
        // The value comes from the 2-or-4 combo, so only those widths arrive here.
        var previous = part.YearDigits;
        return SaveChangeAsync(
            () => part.YearDigits = value,
            () => part.YearDigits = previous);
    }

    /// <summary>
    /// The composition's saves share one rule: make the change, and where the
    /// store refuses, revert it so the panel keeps offering what the store
    /// honours.
    /// </summary>
    private async Task SaveChangeAsync(Action mutate, Action rollback)
    {
        // Every part's Order across all fields is recorded by id, because the renumbering below
        // rewrites orders that rolling back the single change would not restore. Part ids must be
        // unique across the model, or ToDictionary throws.
        var originalPartOrders = Model.MetadataFields
            .SelectMany(metadata => metadata.SequenceParts)
            .ToDictionary(part => part.Id, part => part.Order);
        mutate();
        // Parts are renumbered 0 to n-1 in stored order before saving. For example, removing the
        // middle of orders 0, 1 and 2 leaves 0 and 2, which are saved as 0 and 1.
        NormalizeSequencePartOrders();
        if (await SaveModelAsync()) return;
        // After rollback, each part that existed when the orders were recorded gets its old Order
        // back. A part that the change added and the rollback removed is not in the record and is
        // skipped.
        rollback();
        foreach (var part in Model.MetadataFields.SelectMany(metadata => metadata.SequenceParts))
            if (originalPartOrders.TryGetValue(part.Id, out var order))
                part.Order = order;
        // Rerender so that controls still showing the rejected value return to the stored one.
        StateHasChanged();
    }

    private async Task<bool> SaveModelAsync()
    {
        // Field orders are written from the grid before every save, so any save also stores the
        // current row order.
        ApplyRowOrder();
        return await Workspace.TrySaveModelAsync(Model, StationMutations);
    }

    /// <summary>
    /// Writes each row's index into its field so the grid's order survives the
    /// save.
    /// </summary>
    private void ApplyRowOrder()
        => ApplyOrder(_rows);

    /// <summary>
    /// Writes every row's index in the list into its field.
    /// </summary>
    internal static void ApplyOrder(IReadOnlyList<MetadataFieldRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // For example, rows [X, Y, Z] give X.Order 0, Y.Order 1 and Z.Order 2, whatever values
        // they held before.
        for (var index = 0; index < rows.Count; index++)
            rows[index].Entity.Order = index;
    }

    /// <summary>Whether a row may move by <paramref name="delta"/> in a list of <paramref name="count"/>.</summary>
    internal static bool CanMoveRow(int index, int delta, int count)
        => index >= 0 && index + delta >= 0 && index + delta < count;

    /// <summary>Moves a row by <paramref name="delta"/> and renumbers the list.</summary>
    internal static void MoveRow(List<MetadataFieldRow> rows, int index, int delta)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // An out-of-range move returns without touching the list or the orders.
        if (!CanMoveRow(index, delta, rows.Count)) return;
        var row = rows[index];
        // For example, with rows [A, B, C], index 0 and delta 1, removing A leaves [B, C],
        // inserting at 1 gives [B, A, C], and the orders become 0, 1 and 2.
        rows.RemoveAt(index);
        rows.Insert(index + delta, row);
        ApplyOrder(rows);
    }

    /// <summary>
    /// A row not in _rows gives IndexOf -1, which CanMoveRow rejects.
    /// </summary>
    private bool CanMoveField(MetadataFieldRow row, int delta)
        => CanMoveRow(_rows.IndexOf(row), delta, _rows.Count);

    private async Task MoveFieldAsync(MetadataFieldRow row, int delta)
    {
        var index = _rows.IndexOf(row);
        if (!CanMoveRow(index, delta, _rows.Count)) return;
        // MoveRow already renumbers the fields; SaveModelAsync renumbers again from the same list
        // before saving. If the save is refused, moving back from the new index by the opposite
        // delta restores both the list and the orders.
        MoveRow(_rows, index, delta);
        if (await SaveModelAsync()) return;
        // The store refused: undo the move locally so the grid offers only what
        // the store honours.
        MoveRow(_rows, index + delta, -delta);
    }

    /// <summary>
    /// Uses each field's OrderedSequenceParts, the same order the composer renders, and writes
    /// positions as Order values. This closes gaps left by removals and places appended parts last.
    /// </summary>
    private void NormalizeSequencePartOrders()
    {
        foreach (var field in Model.MetadataFields)
        {
            var parts = field.OrderedSequenceParts;
            for (var index = 0; index < parts.Count; index++)
                parts[index].Order = index;
        }
    }

    // --- Per-unit counters ------------------------------------------------------

    /// <summary>
    /// The number of counter states a unit holds: one for each per-unit
    /// counter, and one for every applicable procedure of each per-procedure-unit
    /// counter.
    /// </summary>
    private int CounterStateCount()
        => UnitCounterFields.Sum(field
            => field.CounterScope == MetadataCounterScope.Unit
                ? 1
                : ApplicableProcedures(field).Count);

    /// <summary>
    /// The sequential fields whose counters keep a state per unit: per-unit
    /// counters, and per-procedure-unit counters that a procedure uses.
    /// </summary>
    private IReadOnlyList<MetadataField> UnitCounterFields
        => Model.MetadataFields
            .Where(metadata => metadata.Kind == MetadataFieldKind.Sequential)
            .Where(metadata => metadata.CounterScope switch
            {
                // A counter what the model names, or what a procedure labels.
                MetadataCounterScope.Unit => metadata.Required || ApplicableProcedures(metadata).Count > 0,
                MetadataCounterScope.ProcedureUnit => ApplicableProcedures(metadata).Count > 0,
                _ => false
            })
            .OrderBy(static metadata => metadata.Order)
            .ToList();

    /// <summary>The procedures whose pick a per-procedure counter is labelled by.</summary>
    private IReadOnlyList<Procedure> ApplicableProcedures(MetadataField field)
        => Model.Procedures
            .Where(procedure => field.Required || procedure.MetadataFields
                .Any(selection => selection.MetadataFieldId == field.Id))
            .OrderBy(static procedure => procedure.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Unit-scoped states use the unit id, with Guid.Empty as the procedure part of the scope key.
    /// </summary>
    private MetadataCounterState? FindUnitCounterState(MetadataField field, Unit unit)
        => Process.FindMetadataCounterState(field.Id, field.CounterScopeKey(unit.Id, Guid.Empty));

    /// <summary>
    /// Procedure-unit states combine the unit id and the procedure id in the scope key.
    /// </summary>
    private MetadataCounterState? FindProcedureUnitCounterState(MetadataField field, Procedure procedure, Unit unit)
        => Process.FindMetadataCounterState(field.Id, field.CounterScopeKey(unit.Id, procedure.Id));

    /// <summary>
    /// The N format writes each id as 32 hex digits without hyphens, so the only separators in the
    /// key are the colons.
    /// </summary>
    private static string UnitCounterStateKey(MetadataField metadata, Unit unit)
        => $"{metadata.Id:N}:{unit.Id:N}";

    private static string ProcedureUnitCounterStateKey(MetadataField metadata, Procedure procedure, Unit unit)
        => $"{metadata.Id:N}:{unit.Id:N}:{procedure.Id:N}";

    // --- Presentation --------------------------------------------------------

    /// <summary>
    /// A unit's code, or what the panel says when there is none: a gap where
    /// sequential metadata composes the unit's code, plain otherwise.
    /// </summary>
    internal static string CodeLabel(string? code, bool codeMissing, IStringLocalizer text)
    {
        // A code is shown trimmed. A blank or null code falls back to a localized label, using the
        // not-yet wording when codeMissing says a sequential field needs it.
        if (!string.IsNullOrWhiteSpace(code))
            return code.Trim();
        return text[codeMissing ? "Metadata_NoCodeYet" : "Metadata_NoCode"];
    }

    /// <summary>The row's subtitle: how many counters a unit holds of its own.</summary>
    internal static string CounterSummary(int counters, IStringLocalizer text)
        => counters switch
        {
            0 => text["Metadata_NoCounters"],
            1 => text["Metadata_OneCounter"],
            _ => text["Metadata_ManyCounters", counters]
        };

    /// <summary>What the previewed identifier's counter is shared across.</summary>
    private string PreviewMeaning(MetadataField field) => L[field.CounterScope switch
    {
        MetadataCounterScope.Model => "Metadata_PreviewMeaningModel",
        MetadataCounterScope.Unit => "Metadata_PreviewMeaningUnit",
        _ => "Metadata_PreviewMeaningProcedure"
    }];

    /// <summary>
    /// The identifier the field would issue next, with sample codes where the
    /// model has none.
    /// </summary>
    private string PreviewValue(MetadataField field)
    {
        // Any exception while building the preview, from the state lookup or from the formatter,
        // yields the unavailable wording instead of breaking the render.
        try
        {
            // Only a model-scoped counter has a single stored next value to show. Without a stored
            // state, and for every other scope, the preview starts from the initial value.
            var counter = field.CounterScope == MetadataCounterScope.Model
                ? ModelCounterState(field)?.NextValue ?? field.InitialCounterValue
                : field.InitialCounterValue;
            // The first unit and the first procedure with a non-blank code supply the sample
            // codes. UNIT and PROC are used when none has one.
            var unitCode = Model.Units.Select(static unit => unit.Code).FirstOrDefault(code => !string.IsNullOrWhiteSpace(code)) ?? "UNIT";
            var procedureCode = Model.Procedures.Select(static procedure => procedure.Code).FirstOrDefault(code => !string.IsNullOrWhiteSpace(code)) ?? "PROC";
            // The date parts use the current local time, so the preview's year, month and day
            // follow the clock.
            return SequentialMetadataFormatter.Format(field, counter, DateTimeOffset.Now, unitCode, procedureCode);
        }
        catch
        {
            return L["Metadata_PreviewUnavailable"];
        }
    }

    /// <summary>
    /// The default arm labels Sequential, and any kind not listed, as sequential.
    /// </summary>
    private string MetadataKindLabel(MetadataFieldKind kind) => kind switch
    {
        MetadataFieldKind.Text => L["Metadata_KindText"],
        MetadataFieldKind.Numeric => L["Metadata_KindNumber"],
        _ => L["Metadata_KindSequential"]
    };

    /// <summary>The consequence line beneath a kind label.</summary>
    private string KindConsequence(MetadataFieldKind kind) => kind switch
    {
        MetadataFieldKind.Text => L["Metadata_KindTextConsequence"],
        MetadataFieldKind.Numeric => L["Metadata_KindNumberConsequence"],
        MetadataFieldKind.Sequential => L["Metadata_KindSequentialConsequence"],
        _ => string.Empty
    };

    /// <summary>
    /// Wording for the required flag's effect, chosen by whether the flag is on or off.
    /// </summary>
    private string RequiredConsequence(bool required) => L[required
        ? "Metadata_RequiredConsequenceOn"
        : "Metadata_RequiredConsequenceOff"];

    /// <summary>
    /// The default arm covers the procedure-unit scope.
    /// </summary>
    private string CounterScopeLabel(MetadataCounterScope scope) => scope switch
    {
        MetadataCounterScope.Model => L["Metadata_ScopeWholeModel"],
        MetadataCounterScope.Unit => L["Metadata_ScopePerUnit"],
        MetadataCounterScope.Procedure => L["Metadata_ScopePerProcedure"],
        _ => L["Metadata_ScopePerProcedureUnit"]
    };

    /// <summary>
    /// The default arm covers ProcedureCode.
    /// </summary>
    private string PartKindLabel(MetadataSequencePartKind kind) => kind switch
    {
        MetadataSequencePartKind.FixedText => L["Metadata_PartFixedText"],
        MetadataSequencePartKind.Year => L["Metadata_PartYear"],
        MetadataSequencePartKind.Month => L["Metadata_PartMonth"],
        MetadataSequencePartKind.Day => L["Metadata_PartDay"],
        MetadataSequencePartKind.Counter => L["Metadata_PartCounter"],
        MetadataSequencePartKind.UnitCode => L["Metadata_PartUnitCode"],
        _ => L["Metadata_PartProcedureCode"]
    };

    /// <summary>
    /// Fixed text and year parts return empty, since they get their own editors instead of a
    /// description.
    /// </summary>
    private string PartDescription(MetadataSequencePartKind kind) => kind switch
    {
        MetadataSequencePartKind.Month => L["Metadata_PartMonthNote"],
        MetadataSequencePartKind.Day => L["Metadata_PartDayNote"],
        MetadataSequencePartKind.Counter => L["Metadata_PartCounterNote"],
        MetadataSequencePartKind.UnitCode => L["Metadata_PartUnitCodeNote"],
        MetadataSequencePartKind.ProcedureCode => L["Metadata_PartProcedureCodeNote"],
        _ => string.Empty
    };

    /// <summary>
    /// The digit count is passed as the format argument, so the label carries the 2 or the 4.
    /// </summary>
    private string YearDigitsLabel(int digits) => L["Metadata_YearDigits", digits];

    /// <summary>
    /// A model-wide counter's state uses Guid.Empty for both the unit and the procedure, which is
    /// the one key shared by the whole model.
    /// </summary>
    private MetadataCounterState? ModelCounterState(MetadataField field) => Process.FindMetadataCounterState(field.Id, field.CounterScopeKey(Guid.Empty, Guid.Empty));
}
