/*
 * Edits one process node's own view: its name, its icon, and the order, visibility and height of
 * its cards, each card shown beside a live preview. Opening the view copies its name, icon and
 * ordered cards into local fields. Each edit changes those fields first, writes them into the view
 * that Target resolves, and saves the whole model through the workspace. A refused save puts the
 * local change back and clears _loadedViewId, so the next parameter pass re-seeds from the
 * reloaded tree. While the icon grid is open, a browser watcher registered after render calls
 * OnDismiss on a press outside it; closing the grid or disposing the panel unregisters it.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Web.Components.Dashboard;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>
///     A node that carries its own view — fixed floor area, toggleable cards, chosen
///     order. The cards below are the dashboard canvas's own components, handed a
///     <see cref="ProcessViewCardSample" /> for what a unit does that no live binding
///     can offer here.
/// </summary>
public class ModelViewPanel : ComponentBase, IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Both move-button glyphs are built once from fixed code points and shared by every card's
    /// move buttons.
    /// </summary>
    private static readonly string MoveUpGlyph = char.ConvertFromUtf32(0xE1A5);
    private static readonly string MoveDownGlyph = char.ConvertFromUtf32(0xE0D3);

    /// <summary>
    /// Guards both JS calls below; each call passes a label and a sentence describing what goes
    /// wrong if that wiring fails, and the register call's bool result becomes _iconPickerWatching.
    /// </summary>
    private readonly InteropGuard _interop = new(LogSource.Web, "Web process");
    /// <summary>
    /// Id of the view whose state was last copied in by Seed. OnParametersSet re-seeds only when
    /// View.Id differs from it, and PersistAsync sets it to Guid.Empty after a refused save to
    /// force that.
    /// </summary>
    private Guid _loadedViewId;

    private string _name = string.Empty;
    private string? _icon;
    private bool _iconPickerOpen;
    private string _iconSearch = string.Empty;
    /// <summary>
    /// Cached search result; null means stale. SearchIcons clears it and IconChoices refills it on
    /// the next render.
    /// </summary>
    private IReadOnlyList<FluentIconGlyph>? _iconChoices;
    /// <summary>
    /// Wraps both the trigger button and the grid, and is handed to the outside-press watcher as
    /// the region that does not count as outside.
    /// </summary>
    private ElementReference _iconPickerRoot;
    private bool _iconPickerWatching;
    /// <summary>
    /// Created on the first render and passed to the watcher so the browser can call OnDismiss;
    /// released in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<ModelViewPanel>? _iconPickerSelf;
    /// <summary>
    /// Unique per panel instance, so the watchers of two panels never share a key; the same token
    /// registers and closes the watcher.
    /// </summary>
    private readonly string _iconPickerWatchToken = "view-icon-" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Working copy of the card arrangement. Toggles, height edits and moves change these row
    /// objects or their order in place, and SaveArrangementAsync hands the whole list to the target
    /// view.
    /// </summary>
    private List<ProcessViewCard> _rows = new();
    private IReadOnlyList<DashboardDefinition> _screens = Array.Empty<DashboardDefinition>();
    private ProcessViewCardSample? _sample;
    /// <summary>
    /// Model reference that _sample was built for; compared by reference in OnParametersSet.
    /// </summary>
    private ProcessModel? _sampleFor;

    #region Properties

    [Inject] private ProcessWorkspaceState Workspace { get; set; } = null!;
    [Inject] private IStationMutationBoundary StationMutations { get; set; } = null!;
    [Inject] private ComponentCatalog Catalog { get; set; } = null!;
    [Inject] private ILocalizationService Localization { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IActionFeed Feed { get; set; } = null!;
    [Inject] private IStringLocalizer<SharedStrings> Vocabulary { get; set; } = null!;
    [Inject] private IStringLocalizer<ProcessStrings> LayerText { get; set; } = null!;
    [Inject] private IStringLocalizer<Resources.ProcessStrings> L { get; set; } = null!;

    [Parameter, EditorRequired] public ProcessNode Node { get; set; } = null!;
    private ProcessModel Model => Node.Model;
    private ProcessView View => Node.View;

    /// <summary>
    /// Recomputed on each access from the current screen list; Seed passes it to OrderedCards.
    /// </summary>
    private IReadOnlyList<Guid> ScreenIds => _screens.Select(screen => screen.Id).ToList();

    /// <summary>
    /// Runs the search once per search text; later renders reuse the cached list until SearchIcons
    /// clears it.
    /// </summary>
    private IReadOnlyList<FluentIconGlyph> IconChoices =>
        _iconChoices ??= FluentIconCatalog.Search(_iconSearch);

    /// <summary>
    /// An empty glyph makes the trigger fall back to the text label instead of drawing an Icon.
    /// </summary>
    private string IconGlyph => FluentIconCatalog.FindGlyph(_icon);

    private string IconLabel => string.IsNullOrEmpty(_icon)
        ? L["ModelView_IconLabel"]
        : _icon!;

    private string IconTitle => string.IsNullOrEmpty(_icon)
        ? L["ModelView_NoIcon"]
        : _icon!;

    #endregion

    #region Markup

    /// <summary>
    /// Sequence numbers are literals fixed to each code position, and Blazor's diff matches frames
    /// by them, so keep each one constant rather than computing it. The helper methods continue one
    /// numbering from 0 to 180.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PanelHeader>(0);
        builder.AddComponentParameter(1, "Glyph", Node.Glyph);
        builder.AddComponentParameter(2, "Title", _name);
        builder.AddComponentParameter(3, "Sub", L["ModelView_Sub"].Value);
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\r\n\r\n");

        builder.OpenComponent<Card>(5);
        // The card body is handed over as a RenderFragment delegate, so its frames are built
        // inside Card's own output.
        builder.AddAttribute(6, "ChildContent", new RenderFragment(RenderIdentityCard));
        builder.CloseComponent();
        builder.AddMarkupContent(70, "\r\n\r\n");

        builder.OpenComponent<Card>(71);
        builder.AddAttribute(72, "ChildContent", new RenderFragment(RenderArrangementCard));
        builder.CloseComponent();
    }

    private void RenderIdentityCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "as-card-title");
        builder.AddContent(9, L["ModelView_IdentityTitle"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(10, "\r\n    ");

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "as-wrap-fields");

        builder.OpenComponent<LabelledField>(13);
        builder.AddComponentParameter(14, "Label", L["ModelView_NameLabel"].Value);
        builder.AddComponentParameter(15, "Class", "ui-field-stack");
        builder.AddAttribute(16, "ChildContent", new RenderFragment(RenderNameField));
        builder.CloseComponent();
        builder.AddMarkupContent(22, "\r\n        ");

        builder.OpenElement(23, "div");
        // The captured element holds both the trigger and, when open, the grid, so presses inside
        // either are not treated as outside presses.
        builder.AddElementReferenceCapture(24, element => _iconPickerRoot = element);

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "ui-field-stack");
        builder.OpenElement(27, "span");
        builder.AddAttribute(28, "class", "input-label");
        builder.AddContent(29, L["ModelView_IconLabel"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(30, "\r\n                ");
        RenderIconTrigger(builder);
        builder.CloseElement();

        // The grid exists in the tree only while open; OnAfterRenderAsync keys the watcher on the
        // same flag.
        if (_iconPickerOpen)
        {
            RenderIconPicker(builder);
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderNameField(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TextField>(17);
        builder.AddComponentParameter(18, "Value", _name);
        builder.AddComponentParameter(19, "ValueChanged",
            EventCallback.Factory.Create<string>(this, OnNameChangedAsync));
        builder.AddComponentParameter(20, "CommitOnBlur", true);
        builder.AddComponentParameter(21, "Class", "w-200");
        builder.CloseComponent();
    }

    private void RenderIconTrigger(RenderTreeBuilder builder)
    {
        builder.OpenElement(31, "button");
        builder.AddAttribute(32, "type", "button");
        builder.AddAttribute(33, "class", "ui-btn ui-btn-default as-icon-trigger");
        builder.AddAttribute(34, "aria-label", L["ModelView_IconField"].Value);
        // Mirrors the open flag so assistive tools announce whether the grid is showing.
        builder.AddAttribute(35, "aria-expanded", _iconPickerOpen ? "true" : "false");
        builder.AddAttribute(36, "title", IconTitle);
        builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleIconPicker));

        // With no known glyph for the chosen name, or no name at all, the button shows IconLabel
        // text instead.
        if (IconGlyph.Length > 0)
        {
            builder.OpenComponent<Icon>(38);
            builder.AddComponentParameter(39, "Glyph", IconGlyph);
            builder.AddComponentParameter(40, "Size", 18);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(41, "span");
            builder.AddAttribute(42, "class", "as-icon-trigger-name");
            builder.AddContent(43, IconLabel);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderIconPicker(RenderTreeBuilder builder)
    {
        builder.OpenComponent<LabelledField>(44);
        builder.AddComponentParameter(45, "Label", L["ModelView_IconSearchLabel"].Value);
        builder.AddComponentParameter(46, "Class", "ui-field-stack as-icon-search");
        builder.AddAttribute(47, "ChildContent", new RenderFragment(RenderIconSearchField));
        builder.CloseComponent();
        builder.AddMarkupContent(53, "\r\n                ");

        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "as-icon-grid");

        builder.OpenElement(56, "button");
        builder.AddAttribute(57, "type", "button");
        // The leading cell clears the icon; it is marked selected when no icon is set. When a cell
        // is not selected, the appended null leaves just the base class.
        builder.AddAttribute(58, "class", "as-icon-cell " + (string.IsNullOrEmpty(_icon) ? "sel" : null));
        builder.AddAttribute(59, "title", L["ModelView_NoIcon"].Value);
        builder.AddAttribute(60, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => ChooseIconAsync(null)));
        builder.AddContent(61, "—");
        builder.CloseElement();

        // Each cell's click lambda captures its own mark, because a foreach variable is fresh on
        // every iteration.
        foreach (var mark in IconChoices)
        {
            builder.OpenElement(62, "button");
            builder.AddAttribute(63, "type", "button");
            // NamesMark compares names ignoring case, so a stored name differing only in case
            // still highlights its cell.
            builder.AddAttribute(64, "class", "as-icon-cell " + (NamesMark(mark) ? "sel" : null));
            builder.AddAttribute(65, "title", mark.Name);
            builder.AddAttribute(66, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => ChooseIconAsync(mark)));
            builder.OpenComponent<Icon>(67);
            builder.AddComponentParameter(68, "Glyph", mark.Glyph);
            builder.AddComponentParameter(69, "Size", 18);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderIconSearchField(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TextField>(48);
        builder.AddComponentParameter(49, "Value", _iconSearch);
        builder.AddComponentParameter(50, "ValueChanged",
            EventCallback.Factory.Create<string>(this, SearchIcons));
        builder.AddComponentParameter(51, "Placeholder", L["ModelView_IconSearchPlaceholder"].Value);
        builder.AddComponentParameter(52, "Class", "w-200");
        builder.CloseComponent();
    }

    private void RenderArrangementCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(73, "span");
        builder.AddAttribute(74, "class", "as-card-title");
        builder.AddContent(75, L["ModelView_PanelTitle"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(76, "\r\n    ");

        builder.OpenElement(77, "div");
        builder.AddAttribute(78, "class", "field-description");
        builder.AddContent(79, L["ModelView_PanelNote"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(80, "\r\n\r\n    ");

        builder.OpenElement(81, "div");
        builder.AddAttribute(82, "class", "as-view-page");

        // The interlock card sits outside _rows: it is drawn first whenever the model enables the
        // interlock, and has no toggle, height or move controls.
        if (Model.StopInterlockEnabled)
        {
            RenderInterlockCard(builder);
        }

        foreach (var row in _rows)
        {
            RenderViewCard(builder, row);
        }

        builder.CloseElement();

        // The warning appears only when at least one row exists and every row is off; an empty
        // list shows nothing.
        if (_rows.Count > 0 && _rows.All(row => !row.Enabled))
        {
            builder.OpenElement(178, "div");
            builder.AddAttribute(179, "class", "field-description as-mt");
            builder.AddContent(180, L["ModelView_EveryCardOff"].Value);
            builder.CloseElement();
        }
    }

    private void RenderInterlockCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(83, "div");
        builder.AddAttribute(84, "class", "as-view-card as-view-card-fixed");

        builder.OpenElement(85, "div");
        builder.AddAttribute(86, "class", "as-view-card-body");
        builder.OpenElement(87, "span");
        builder.AddAttribute(88, "class", "as-view-card-name");
        builder.AddContent(89, L["ModelView_InterlockCard"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(90, "\r\n                    ");
        builder.OpenElement(91, "div");
        builder.AddAttribute(92, "class", "as-view-card-what");
        builder.AddContent(93, L["ModelView_InterlockCardNote"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(94, "\r\n                ");

        builder.OpenElement(95, "span");
        builder.AddAttribute(96, "class", "as-view-always");
        builder.AddContent(97, L["ModelView_AlwaysDrawn"].Value);
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderViewCard(RenderTreeBuilder builder, ProcessViewCard row)
    {
        builder.OpenElement(98, "div");
        builder.AddAttribute(99, "class", "as-view-card " + (row.Enabled ? null : "off"));
        // Keying by the row object keeps each card's elements and child components with the same
        // row when moves reorder the list, so a moved card keeps its own checkbox and preview
        // state.
        builder.SetKey(row);

        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "as-view-card-body");

        builder.OpenComponent<Checkbox>(102);
        builder.AddComponentParameter(103, "Value", row.Enabled);
        builder.AddComponentParameter(104, "ValueChanged",
            EventCallback.Factory.Create<bool>(this, value => ToggleAsync(row, value)));
        builder.AddComponentParameter(105, "Label", CardLabel(row));
        builder.AddComponentParameter(106, "Bold", true);
        builder.CloseComponent();
        builder.AddMarkupContent(107, "\r\n                    ");

        builder.OpenElement(108, "div");
        builder.AddAttribute(109, "class", "as-view-card-what");
        builder.AddContent(110, CardDescription(row));
        builder.CloseElement();

        // Only screen rows carry a height; fixed card kinds use their own size.
        if (row.IsScreen)
        {
            builder.OpenComponent<LabelledField>(111);
            builder.AddComponentParameter(112, "Label", L["ModelView_HeightLabel"].Value);
            builder.AddComponentParameter(113, "Class", "as-view-card-option");
            builder.AddAttribute(114, "ChildContent", HeightField(row));
            builder.CloseComponent();
        }

        builder.OpenElement(123, "div");
        builder.AddAttribute(124, "class", "as-view-preview");
        // The preview is inert and hidden from assistive tools, so sample cards show what a unit
        // does but cannot be clicked or announced.
        builder.AddAttribute(125, "inert");
        builder.AddAttribute(126, "aria-hidden", "true");
        RenderPreview(builder, row);
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(164, "\r\n                ");

        builder.OpenElement(165, "div");
        builder.AddAttribute(166, "class", "ui-grid-actions");

        builder.OpenComponent<IconButton>(167);
        builder.AddComponentParameter(168, "Glyph", MoveUpGlyph);
        builder.AddComponentParameter(169, "Tooltip", L["ModelView_MoveCardUp"].Value);
        // Both Disabled flags come from the row's current index, so the first row cannot move up
        // and the last cannot move down.
        builder.AddComponentParameter(170, "Disabled", !CanMoveUp(row));
        builder.AddComponentParameter(171, "OnClick", EventCallback.Factory.Create(this, () => MoveAsync(row, -1)));
        builder.CloseComponent();
        builder.AddMarkupContent(172, "\r\n                    ");

        builder.OpenComponent<IconButton>(173);
        builder.AddComponentParameter(174, "Glyph", MoveDownGlyph);
        builder.AddComponentParameter(175, "Tooltip", L["ModelView_MoveCardDown"].Value);
        builder.AddComponentParameter(176, "Disabled", !CanMoveDown(row));
        builder.AddComponentParameter(177, "OnClick", EventCallback.Factory.Create(this, () => MoveAsync(row, 1)));
        builder.CloseComponent();

        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Returns a fragment closing over the row, used as the height field's ChildContent.
    /// </summary>
    private RenderFragment HeightField(ProcessViewCard row) => builder =>
    {
        builder.OpenComponent<NumberField<int>>(115);
        builder.AddComponentParameter(116, "Value", row.ResolvedHeightPx);
        builder.AddComponentParameter(117, "ValueChanged",
            EventCallback.Factory.Create<int>(this, height => HeightChangedAsync(row, height)));
        // These bounds match the clamp in HeightChangedAsync, so the field and the saved value
        // share the same 120 to 1200 pixel range.
        builder.AddComponentParameter(118, "Min", (double?)120);
        builder.AddComponentParameter(119, "Max", (double?)1200);
        // Height is locked while the card is off, but the stored height is kept.
        builder.AddComponentParameter(120, "Disabled", !row.Enabled);
        builder.AddComponentParameter(121, "Tooltip", L["ModelView_HeightPurpose"].Value);
        builder.AddComponentParameter(122, "Class", "w-90");
        builder.CloseComponent();
    };

    private void RenderPreview(RenderTreeBuilder builder, ProcessViewCard row)
    {
        if (row.IsScreen)
        {
            builder.OpenElement(127, "div");
            builder.AddAttribute(128, "class", "as-view-preview-screen");
            // The box takes the row's resolved height, so the preview grows with the chosen value.
            // A row whose screen is not in _screens gets an empty box of that height.
            builder.AddAttribute(129, "style", $"height:{row.ResolvedHeightPx}px");
            if (ScreenOf(row) is { } screen)
            {
                builder.OpenComponent<DashboardScreenThumbnail>(130);
                builder.AddComponentParameter(131, "Screen", screen);
                builder.CloseComponent();
            }

            builder.CloseElement();
            return;
        }

        // Non-screen rows take Card's value without a null check. Comments and Occurrences draw
        // nothing when the sample has no data for them, and any kind not listed draws nothing.
        switch (row.Card!.Value)
        {
            case ProcessViewCardKind.RunCommands:
                builder.OpenComponent<ViewCardRun>(132);
                builder.AddComponentParameter(133, "Options", Sample.StagingOptions);
                builder.AddComponentParameter(134, "StagedProcedureId", Sample.StagedProcedureId);
                // Reuses UnitViewPanel's command list for the sample's staged mode, so the preview
                // offers the same commands a unit in that mode would.
                builder.AddComponentParameter(135, "Commands", UnitViewPanel.LifecycleCommandsFor(Sample.StagedMode));
                builder.AddComponentParameter(136, "UnitBusy", Sample.UnitBusy);
                builder.AddComponentParameter(137, "RunState", Sample.RunState);
                builder.CloseComponent();
                break;

            case ProcessViewCardKind.Staging:
                builder.OpenComponent<ViewCardStaging>(138);
                builder.AddComponentParameter(139, "Staged", Sample.StagedProcedure);
                builder.AddComponentParameter(140, "StagedValue", new Func<MetadataField, string>(Sample.FieldValue));
                builder.AddComponentParameter(141, "SequentialPreview", new Func<MetadataField, string>(Sample.SequentialPreview));
                builder.CloseComponent();
                break;

            case ProcessViewCardKind.RunState:
                builder.OpenComponent<ViewCardRunState>(142);
                builder.AddComponentParameter(143, "State", SampleState);
                builder.AddComponentParameter(144, "Cycle", SampleCycle);
                builder.AddComponentParameter(145, "Verdict", HistoriesPanel.VerdictLabel(Sample.Verdict, L));
                builder.CloseComponent();
                break;

            case ProcessViewCardKind.Comments:
                if (Sample.Comments is { } comments)
                {
                    builder.OpenComponent<ViewCardComments>(146);
                    builder.AddComponentParameter(147, "Vm", comments);
                    builder.CloseComponent();
                }

                break;

            case ProcessViewCardKind.Occurrences:
                if (Sample.Occurrences is { } occurrences)
                {
                    builder.OpenComponent<ViewCardOccurrences>(148);
                    builder.AddComponentParameter(149, "Vm", occurrences);
                    builder.CloseComponent();
                }

                break;

            case ProcessViewCardKind.ChannelChart:
                builder.OpenComponent<ViewCardChannels>(150);
                builder.AddComponentParameter(151, "Source", Sample);
                builder.CloseComponent();
                break;

            case ProcessViewCardKind.Productivity:
                builder.OpenComponent<UnitProductivityPanel>(152);
                builder.AddComponentParameter(153, "Model", Model);
                builder.AddComponentParameter(154, "Unit", Sample.Unit);
                builder.AddComponentParameter(155, "Snapshot", Sample.Productivity);
                builder.CloseComponent();
                break;

            case ProcessViewCardKind.QuickActions:
                builder.OpenComponent<ViewCardQuickActions>(156);
                builder.AddComponentParameter(157, "Datalogs", Sample.Datalogs);
                builder.AddComponentParameter(158, "Evaluations", Sample.Evaluations);
                builder.AddComponentParameter(159, "Recipes", Sample.InstantRecipes);
                builder.AddComponentParameter(160, "SnapshotDatalogId", Sample.DatalogId);
                // Both datalog parameters get the same sample datalog id.
                builder.AddComponentParameter(161, "EvaluateDatalogId", Sample.DatalogId);
                builder.AddComponentParameter(162, "EvaluationId", Sample.EvaluationId);
                builder.AddComponentParameter(163, "RecipeId", Sample.RecipeId);
                builder.CloseComponent();
                break;
        }
    }

    #endregion

    #region Sample

    protected override void OnParametersSet()
    {
        // Screens are reread on every parameter pass, even without a re-seed, so labels and
        // previews follow workspace changes.
        _screens = Workspace.ScreensOf(Model);

        // Compared by reference, so a reloaded model object gets a fresh sample even when its
        // content looks the same; the old sample is disposed first.
        if (!ReferenceEquals(_sampleFor, Model))
        {
            _sampleFor = Model;
            _sample?.Dispose();
            _sample = new ProcessViewCardSample(Model, Catalog, LayerText, Vocabulary, Localization);
        }

        // Same view as last seeded: local fields are kept, so parent re-renders do not wipe an
        // edit in progress.
        if (View.Id == _loadedViewId)
        {
            return;
        }

        Seed();
    }

    /// <summary>
    /// Builds a sample lazily if one is needed before OnParametersSet has made one, or after
    /// Dispose has cleared it.
    /// </summary>
    private ProcessViewCardSample Sample =>
        _sample ??= new ProcessViewCardSample(Model, Catalog, LayerText, Vocabulary, Localization);

    /// <summary>
    /// Cycle text appears only for staged modes that UnitViewPanel says show a cycle; otherwise the
    /// card gets null.
    /// </summary>
    private string? SampleCycle => UnitViewPanel.ShowsCycle(Sample.StagedMode)
        ? Sample.CycleText
        : null;

    /// <summary>
    /// No run state in the sample gives an empty state text.
    /// </summary>
    private string SampleState => Sample.RunState is { } state
        ? HistoriesPanel.StateText(state, L)
        : string.Empty;

    /// <summary>
    /// Releases only the sample; DisposeAsync also tears down the browser watcher before calling
    /// this.
    /// </summary>
    public void Dispose()
    {
        _sample?.Dispose();
        _sample = null;
    }

    public async ValueTask DisposeAsync()
    {
        // The watcher is closed before the reference it holds is released.
        await StopIconPickerWatchAsync();
        _iconPickerSelf?.Dispose();
        _iconPickerSelf = null;
        Dispose();
    }

    #endregion

    #region Identity and layout

    /// <summary>
    /// Copies the view into the editable fields and closes the icon grid. Rows come from
    /// OrderedCards given the current screen ids.
    /// </summary>
    private void Seed()
    {
        _loadedViewId = View.Id;
        _name = View.Name;
        _icon = View.Icon;
        _iconPickerOpen = false;
        _rows = View.OrderedCards(ScreenIds).ToList();
    }

    /// <summary>
    /// Example: "  Line A " is trimmed to "Line A" and saved; "   " trims to empty, so the previous
    /// name is kept and an error goes to the feed without any save.
    /// </summary>
    private async Task OnNameChangedAsync(string value)
    {
        var previous = _name;
        var trimmed = value.Trim();

        if (trimmed.Length == 0)
        {
            _name = previous;
            Feed.Report(L["View_NameRequired"], true);
            return;
        }

        _name = trimmed;
        // On a refused save the name reverts, so the header and field show the stored name again.
        if (!await SaveIdentityAsync())
        {
            _name = previous;
        }
    }

    /// <summary>
    /// Only flips the flag; the next OnAfterRenderAsync starts or stops the watcher to match.
    /// </summary>
    private void ToggleIconPicker() => _iconPickerOpen = !_iconPickerOpen;

    /// <summary>
    /// Clearing the cache makes the next render run the search for the new text.
    /// </summary>
    private void SearchIcons(string value)
    {
        _iconSearch = value;
        _iconChoices = null;
    }

    private bool NamesMark(FluentIconGlyph mark) =>
        string.Equals(_icon, mark.Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The grid closes before the save, so it stays closed even if the save is refused and the old
    /// icon comes back. A null mark clears the icon.
    /// </summary>
    private async Task ChooseIconAsync(FluentIconGlyph? mark)
    {
        var previous = _icon;
        _icon = mark?.Name;
        _iconPickerOpen = false;
        if (!await SaveIdentityAsync())
        {
            _icon = previous;
        }
    }

    /// <summary>
    ///     The click that reaches here started outside the grid, so the grid closes
    ///     before that press does anything of its own; a press anywhere else lands on
    ///     the grid itself and never reaches it.
    /// </summary>
    [JSInvokable]
    public void OnDismiss()
    {
        // A late call after the grid has already closed changes nothing and triggers no render.
        if (!_iconPickerOpen)
        {
            return;
        }

        _iconPickerOpen = false;
        // The re-render is queued through the component's dispatcher and its task discarded,
        // because the call comes from the browser rather than from a Blazor event.
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The reference is made on the first render, so it exists before any watcher can be
    /// registered.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            _iconPickerSelf = DotNetObjectReference.Create(this);
        }

        // A closed grid stops the watcher on every render; StopIconPickerWatchAsync does nothing
        // when none is active.
        if (!_iconPickerOpen)
        {
            await StopIconPickerWatchAsync();
            return;
        }

        // Skips when a watcher is already registered, so repeated renders while open register it
        // only once.
        if (_iconPickerWatching || _iconPickerSelf is null)
        {
            return;
        }

        // A false result leaves the flag clear, so each later render while the grid is open tries
        // to register again.
        _iconPickerWatching = await _interop.WiringAsync(
            "fentatiaPopupDismiss.watchOutside",
            "the icon grid stays open after a press outside it",
            () => JS.InvokeVoidAsync("fentatiaPopupDismiss.watchOutside",
                _iconPickerWatchToken, _iconPickerRoot, _iconPickerSelf).AsTask());
    }

    private async ValueTask StopIconPickerWatchAsync()
    {
        if (!_iconPickerWatching)
        {
            return;
        }

        // The flag is cleared before the call, so even if closing fails, later renders do not try
        // to close again.
        _iconPickerWatching = false;
        await _interop.WiringAsync(
            "fentatiaPopupDismiss.close",
            "the closed icon grid leaves its dismiss watcher behind in the browser",
            () => JS.InvokeVoidAsync("fentatiaPopupDismiss.close",
                _iconPickerWatchToken).AsTask());
    }

    /// <summary>
    /// Changes the row object shared with _rows, so the saved arrangement already includes the new
    /// state.
    /// </summary>
    private async Task ToggleAsync(ProcessViewCard row, bool enabled)
    {
        var previous = row.Enabled;
        row.Enabled = enabled;
        if (!await SaveArrangementAsync())
        {
            // The toggle Blazor rendered was the click, not what the station
            // holds; put it back rather than leave the two disagreeing.
            row.Enabled = previous;
        }
    }

    private async Task HeightChangedAsync(ProcessViewCard row, int height)
    {
        var previous = row.HeightPx;
        // Example: a typed 90 is stored as 120 and 1500 as 1200. On a refused save the raw
        // HeightPx is restored, not the resolved value shown in the field.
        row.HeightPx = Math.Clamp(height, 120, 1200);
        if (!await SaveArrangementAsync())
        {
            row.HeightPx = previous;
        }
    }

    /// <summary>
    /// IndexOf returns -1 for a row no longer in the list, which fails both checks and disables
    /// both move buttons.
    /// </summary>
    private bool CanMoveUp(ProcessViewCard row) => _rows.IndexOf(row) > 0;

    private bool CanMoveDown(ProcessViewCard row)
    {
        var index = _rows.IndexOf(row);
        return index >= 0 && index < _rows.Count - 1;
    }

    private async Task MoveAsync(ProcessViewCard row, int offset)
    {
        // The list and each row's Order are both captured before moving, so a refused save can put
        // back the sequence and every Order value.
        var restore = _rows.ToList();
        var orders = restore.ToDictionary(entry => entry, entry => entry.Order);

        // A move past either end returns false and leaves the list untouched, so nothing is saved.
        if (!TryMoveRow(_rows, row, offset))
        {
            return;
        }

        if (await SaveArrangementAsync())
        {
            return;
        }

        // The saved copy replaces the list, since TryMoveRow reordered _rows in place.
        _rows = restore;
        foreach (var entry in _rows)
        {
            entry.Order = orders[entry];
        }
    }

    /// <summary>
    ///     Moves one row in place and nowhere else; the saved arrangement is
    ///     what the station is actually running, and a refused write has to
    ///     put every entry's <see cref="ProcessViewCard.Order" /> back.
    /// </summary>
    internal static bool TryMoveRow(IList<ProcessViewCard> rows, ProcessViewCard row, int offset)
    {
        // Example: rows [A, B, C], moving C by -1 gives position 2 and target 1; removing index 2
        // leaves [A, B], inserting at 1 gives [A, C, B]. Moving A by -1 gives target -1, so it
        // returns false.
        var position = rows.IndexOf(row);
        var target = position + offset;
        if (position < 0 || target < 0 || target >= rows.Count)
        {
            return false;
        }

        rows.RemoveAt(position);
        rows.Insert(target, row);
        return true;
    }

    /// <summary>
    /// Materializes the model's views under the tree gate, then finds the view by the seeded id,
    /// falling back to Node.View when no match is found.
    /// </summary>
    private ProcessView Target()
    {
        // The using block leaves the gate's scope even if MaterializeViews throws.
        using (Workspace.TreeGate.EnterScope())
        {
            ProcessWorkspaceState.MaterializeViews(Model);
        }

        return Model.FindView(_loadedViewId) ?? View;
    }

    private Task<bool> SaveIdentityAsync()
    {
        var target = Target();
        // Name and icon are written together, so saving either one also writes the current value
        // of the other.
        target.Name = _name;
        target.Icon = _icon;
        return PersistAsync();
    }

    private Task<bool> SaveArrangementAsync()
    {
        // The whole local list, with its enabled flags, heights and order, goes to the target
        // view, not just the row that changed.
        Target().Adopt(_rows);
        return PersistAsync();
    }

    private async Task<bool> PersistAsync()
    {
        // A successful save keeps the local edit as it is; no re-seed follows.
        if (await Workspace.TrySaveModelAsync(Model, StationMutations))
        {
            return true;
        }

        // The station's refusal is already on the feed; the tree is reread
        // against whatever it now holds, and the next render re-seeds everything
        // still on this view from it. The view's Guid outlives that reload, so
        // the reloaded graph holds an identical view — without this, OnParametersSet
        // would judge it already seeded and leave the refused edit on screen.
        _loadedViewId = Guid.Empty;
        return false;
    }

    #endregion

    #region Labels for the arrangement

    /// <summary>
    /// A screen row whose screen is not found shows a generic screen label.
    /// </summary>
    private string CardLabel(ProcessViewCard row) => row.IsScreen
        ? ScreenOf(row)?.Name ?? L["ModelView_ScreenCard"]
        : ProcessViewCardNames.For(row.Card!.Value, LayerText);

    /// <summary>
    /// A screen with a missing or empty description falls back to a generic note.
    /// </summary>
    private string CardDescription(ProcessViewCard row) => row.IsScreen
        ? ScreenOf(row)?.Description is { Length: > 0 } note ? note : L["ModelView_ScreenCardNote"]
        : ProcessViewCardNames.DescriptionFor(row.Card!.Value, LayerText);

    /// <summary>
    /// Linear search over the current screens; null when the row's screen id is not among them.
    /// </summary>
    private DashboardDefinition? ScreenOf(ProcessViewCard row) => _screens
        .FirstOrDefault(screen => screen.Id == row.ScreenId);

    #endregion
}
