using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Web.Components.Canvas;
using Lab.Desktop.Web.Components.Runtime;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using System.ComponentModel;

namespace Lab.Desktop.Web.Components.Dashboard;

/// <summary>
/// Drawn miniature of ONE screen for the navigation rail — NOT a live surface: performers are
/// rendered <see cref="ComponentChrome.Inert"/> and fed a stand-in sample rather than a device.
/// Shares the real renderers, scaled to the screen's grid proportions.
/// </summary>
public class DashboardScreenThumbnail : ComponentBase, IDisposable
{
    /// <summary>Posed atlas kinds; everything else falls through to the shared resolver.</summary>
    private static readonly HashSet<string> Posed = new(StringComparer.Ordinal)
    {
        "LineChart", "BarChart", "PieChart", "Gauge", "Kpi",
    };

    private IReadOnlyList<ComponentViewModel> _components = Array.Empty<ComponentViewModel>();

    private PropertyChangedEventHandler? _artworkResolved;

    [Inject] private ComponentCatalog Catalog { get; set; } = default!;
    [Inject] private ILocalizationService Localization { get; set; } = default!;
    [Inject] private IStringLocalizer<DashboardStrings> L { get; set; } = default!;

    /// <summary>The screen being summarised.</summary>
    [Parameter, EditorRequired] public DashboardDefinition Screen { get; set; } = default!;

    /// <summary>The rail's running stand-in sample; static screens and a bare run show the filler.</summary>
    [Parameter] public ILogicAddressSpace? Sample { get; set; }

    /// <summary>
    /// A missing sample falls back to the shared empty address space, so UpdateLive always receives
    /// a non-null source.
    /// </summary>
    private ILogicAddressSpace Readings => Sample ?? EmptyAddressSpace.Instance;

    // Bind once per screen: the view models are rebuilt only when a different screen arrives.
    private DashboardDefinition? _builtFrom;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Computed once per render and passed to every cell, so each tile shifts up by the same
        // number of collapsed rows.
        var collapsedLeadingRows = DashboardCanvas.LeadingCollapsedRows(_components);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dnav-thumb-shape");
        builder.AddAttribute(2, "style", ShapeStyle);
        builder.AddAttribute(3, "aria-hidden", "true");
        if (_components.Count == 0)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "dnav-thumb-bare");
            // Shown when the screen has no components, so the rail tile is not left blank.
            builder.AddContent(6, L["Thumbnail_Empty"].Value);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "dnav-thumb-stage");
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "dash-grid");
            builder.AddAttribute(11, "style", GridStyle);
            foreach (var vm in _components)
            {
                // An interlock status that takes no layout space gets no cell.
                if (vm is InterlockStatusComponentViewModel interlock && !interlock.OccupiesLayout)
                {
                    continue;
                }

                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "dash-cell");
                builder.AddAttribute(14, "style", CellStyle(vm, collapsedLeadingRows));
                // Keyed by component id so a re-render keeps each tile's chrome instance paired
                // with its own view model.
                builder.SetKey(vm.Component.Id);
                builder.OpenComponent<ComponentChrome>(15);
                builder.AddComponentParameter(16, "Vm", vm);
                builder.AddComponentParameter(17, "Inert", true);
                // The fragment captures this loop's vm; foreach gives each iteration its own
                // variable, so each cell renders its own component.
                builder.AddAttribute(18, "ChildContent", (RenderFragment)(child =>
                {
                    child.OpenComponent<DynamicComponent>(19);
                    child.AddComponentParameter(20, "Type", ViewType(vm));
                    child.AddComponentParameter(21, "Parameters", ViewParameters(vm));
                    child.CloseComponent();
                }));
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Rebuild only when a different screen instance arrives; a re-render with the same
        // reference keeps the bound view models, so a changed Sample alone does not re-pose the
        // tiles.
        if (ReferenceEquals(_builtFrom, Screen))
        {
            return;
        }

        _builtFrom = Screen;
        // Unhook and dispose the previous screen's view models before replacing them, otherwise
        // their symbol handlers would keep re-rendering this component.
        Release();
        _components = Build(Screen);
    }

    private IReadOnlyList<ComponentViewModel> Build(DashboardDefinition screen)
    {
        var now = DateTimeOffset.Now;
        var built = new List<ComponentViewModel>(screen.Components.Count);
        foreach (var definition in screen.Components)
        {
            var vm = Posed.Contains(definition.Kind)
                ? PosedComponentViewModel.For(Catalog, definition)
                : Catalog.CreateResolvedOrPlaceholderViewModel(definition);
            vm.Localization = Localization;
            try
            {
                // All tiles share one timestamp, so the whole summary reflects a single instant.
                vm.UpdateLive(Readings, now);
            }
            catch (Exception)
            {
                // One broken device mapping must not blank the whole summary.
            }
            built.Add(vm);

            // Artwork may resolve after the first pose: re-render whenever a symbol reports a change,
            // since the once-bound view models would not refresh the tile on their own.
            if (vm is SymbolComponentViewModel symbol)
            {
                // One shared handler for every symbol, so Release can detach it with the same
                // delegate instance.
                _artworkResolved ??= (_, _) =>
                {
                    // PropertyChanged may be raised off the renderer's synchronization context;
                    // InvokeAsync marshals the re-render back onto it.
                    _ = InvokeAsync(StateHasChanged);
                };
                symbol.PropertyChanged += _artworkResolved;
            }
        }
        // Back-to-front via a copy.
        var drawn = new List<ComponentViewModel>();
        // OrderBy is a stable sort, so tiles with equal Z keep their definition order; later
        // entries paint over earlier ones.
        drawn.AddRange(built.OrderBy(vm => vm.Z));
        return drawn.AsReadOnly();
    }

    /// <summary>
    /// The miniature's proportions: the canvas aspect (columns : the runtime row extent, see
    /// <see cref="DashboardCanvas"/>), like the screen it represents.
    /// </summary>
    private string ShapeStyle => FormattableString.Invariant($"aspect-ratio:{Columns}/{Rows}");

    /// <summary>
    /// Unlike the other styles this interpolation is not invariant-formatted; it only contains
    /// integers.
    /// </summary>
    private string GridStyle => $"grid-template-columns:repeat({Columns},1fr);grid-template-rows:repeat({Rows},1fr)";

    /// <summary>
    /// At least one column and one row, so an empty or degenerate screen never yields "repeat(0,…)"
    /// or a zero aspect ratio.
    /// </summary>
    private int Columns => Math.Max(1, Screen.Columns);
    /// <summary>
    /// Row count comes from the runtime extent rather than the definition, so collapsed leading
    /// rows do not leave blank bands.
    /// </summary>
    private int Rows => Math.Max(1, DashboardCanvas.RuntimeRows(Screen, _components));

    private static string CellStyle(ComponentViewModel vm, int collapsedLeadingRows)
    {
        // The page band stripped the reserved rows, so the cell shifts up to match the collapsed grid.
        var runtimeY = DashboardCanvas.RuntimeY(vm, collapsedLeadingRows);
        // CSS grid lines are 1-based, so a tile at X = 0 with W = 3 becomes "grid-column:1 / span
        // 3".
        return FormattableString.Invariant($"grid-column:{vm.Bounds.X + 1} / span {vm.Bounds.W};")
            + FormattableString.Invariant($"grid-row:{runtimeY + 1} / span {vm.Bounds.H};")
            + FormattableString.Invariant($"z-index:{Math.Clamp(vm.Z, -1000000000, 1000000000)};");
    }

    /// <summary>
    /// Atlas kinds bind to their thumbnail figure; the rest reuse the runtime resolver.
    /// </summary>
    private static Type? ViewType(ComponentViewModel vm)
        => vm is PosedComponentViewModel
            ? typeof(DashboardThumbnailFigure)
            : WebComponentRegistry.ViewType(vm);

    /// <summary>
    /// A fresh parameter dictionary per dynamic render (never cached).
    /// </summary>
    private static IDictionary<string, object?> ViewParameters(ComponentViewModel vm)
        => new Dictionary<string, object?> { ["Vm"] = vm };

    private void Release()
    {
        if (_artworkResolved is not null)
        {
            foreach (var symbol in _components.OfType<SymbolComponentViewModel>())
            {
                symbol.PropertyChanged -= _artworkResolved;
            }
        }
        ComponentViewModel.DisposeAll(_components);
        // Reset after disposal so a later Release or Dispose does not act on the same view models
        // again.
        _components = Array.Empty<ComponentViewModel>();
    }

    public void Dispose() => Release();
}
