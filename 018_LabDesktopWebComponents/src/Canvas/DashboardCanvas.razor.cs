/*
 * Renders a dashboard as one CSS grid: each view model gets a keyed cell with a chrome wrapper
 * around a view type chosen at runtime, and a connection layer comes after the cells. A top
 * interlock status that takes no layout space can hide its rows. LeadingCollapsedRows finds that
 * height, RuntimeRows shrinks the grid by it, RuntimeY moves cells up by it, and the connection
 * layer gets the same offset so wires match the moved cells.
 */
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Web.Components.Runtime;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Canvas;

public class DashboardCanvas : ComponentBase
{
    /// <summary>
    /// Unique per component instance so the connection layer, which gets it as GridId, targets this
    /// grid; the "N" format drops hyphens.
    /// </summary>
    private readonly string _gridId = "runtime-" + Guid.NewGuid().ToString("N");

    [Parameter, EditorRequired] public DashboardDefinition Dashboard { get; set; } = null!;
    [Parameter, EditorRequired] public IReadOnlyList<ComponentViewModel> Components { get; set; } = [];
    [Parameter, EditorRequired] public ILogicAddressSpace AddressSpace { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var collapsedLeadingRows = LeadingCollapsedRows(Components);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", _gridId);
        builder.AddAttribute(2, "class", "dash-grid dash-runtime-grid");
        builder.AddAttribute(3, "data-columns", Dashboard.Columns);
        builder.AddAttribute(4, "data-rows", RuntimeRows(Dashboard, Components));
        builder.AddAttribute(5, "style",
            $"grid-template-columns:repeat({Dashboard.Columns},1fr);grid-template-rows:repeat({RuntimeRows(Dashboard, Components)},1fr);");
        foreach (var vm in Components)
        {
            // Only an interlock status with OccupiesLayout false is skipped; an interlock that
            // occupies layout gets a cell like any other view model.
            if (vm is not InterlockStatusComponentViewModel { OccupiesLayout: false })
            {
                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "dash-cell");
                builder.AddAttribute(8, "style", CellStyle(vm, collapsedLeadingRows));
                // Keying by component id lets Blazor match each cell to its component across
                // renders rather than by position.
                builder.SetKey(vm.Component.Id);
                builder.OpenComponent<ComponentChrome>(9);
                builder.AddComponentParameter(10, "Vm", vm);
                builder.AddAttribute(11, "ChildContent", (RenderFragment)(child =>
                {
                    child.OpenComponent<DynamicComponent>(12);
                    child.AddComponentParameter(13, "Type", WebComponentRegistry.ViewType(vm));
                    child.AddComponentParameter(14, "Parameters", ViewParameters(vm));
                    child.CloseComponent();
                }));
                builder.CloseComponent();
                builder.CloseElement();
            }
        }
        // Sibling layer after Symbol cells: a right-edge anchor is pointer-events:none
        // but is not a child of the Symbol, so it must not occlude the wire.
        builder.OpenComponent<DashboardConnectionLayer>(15);
        builder.AddComponentParameter(16, "Dashboard", Dashboard);
        builder.AddComponentParameter(17, "GridId", _gridId);
        builder.AddComponentParameter(18, "Components", Components);
        builder.AddComponentParameter(19, "GridRowOffset", collapsedLeadingRows);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Bounds are zero-based while CSS grid lines start at 1, hence the +1; Z is clamped to plus or
    /// minus one billion.
    /// </summary>
    private string CellStyle(ComponentViewModel vm, int collapsedLeadingRows) =>
        $"grid-column:{vm.Bounds.X + 1} / span {vm.Bounds.W};" +
        $"grid-row:{RuntimeY(vm, collapsedLeadingRows) + 1} / span {vm.Bounds.H};" +
        $"z-index:{Math.Clamp(vm.Z, -1000000000, 1000000000)};";

    private static IDictionary<string, object?> ViewParameters(ComponentViewModel vm) => new Dictionary<string, object?> { ["Vm"] = vm };

    /// <summary>
    /// Hides the top rows only when a non-layout interlock sits at Y 0 and no other component
    /// starts within its height. Example: with interlock H 2 and others at Y 2 and 5, the result is
    /// 2; one more component at Y 1 makes it 0.
    /// </summary>
    internal static int LeadingCollapsedRows(IReadOnlyList<ComponentViewModel> components)
    {
        var interlock = components.OfType<InterlockStatusComponentViewModel>().FirstOrDefault(vm => vm.Bounds.Y == 0 && !vm.OccupiesLayout);
        return interlock is null || components.Any(vm => !ReferenceEquals(vm, interlock) && vm.Bounds.Y < interlock.Bounds.H)
            ? 0
            : interlock.Bounds.H;
    }

    /// <summary>
    /// Never below 1: Rows 10 with 2 collapsed gives 8, and Rows 2 with 2 collapsed gives 1.
    /// </summary>
    internal static int RuntimeRows(DashboardDefinition dashboard, IReadOnlyList<ComponentViewModel> components) =>
        Math.Max(1, dashboard.Rows - LeadingCollapsedRows(components));

    /// <summary>
    /// With offset 2, Y 5 becomes 4 and then grid row 5. Only the hidden interlock can have Y below
    /// a nonzero offset, so that case keeps Y unchanged.
    /// </summary>
    internal static int RuntimeY(ComponentViewModel component, int collapsedLeadingRows) =>
        component.Bounds.Y < collapsedLeadingRows ? component.Bounds.Y : component.Bounds.Y - collapsedLeadingRows;
}
