/*
 * Renders any component view model it is given as a visible box with its name in bold and a
 * localized explanation, so the component still occupies its place on the dashboard.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Runtime;

/// <summary>
/// A component this viewer cannot project renders visibly, so an unsupported
/// component is never invisible or blank.
/// </summary>
public class UnsupportedView : ComponentViewBase<ComponentViewModel>
{
    [Inject]
    IStringLocalizer<DashboardStrings> L { get; set; } = null!;

    /// <summary>
    /// An unknown component view model shows its Kind; any other view model shows its DisplayName.
    /// </summary>
    string Name => Vm is UnknownComponentViewModel u ? u.Kind : Vm.DisplayName;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "cmp-unsupported");
        __builder.OpenElement(2, "strong");
        __builder.AddContent(3, Name);
        __builder.CloseElement();
        __builder.AddMarkupContent(4, "\r\n    ");
        __builder.OpenElement(5, "span");
        // The explanation is looked up by key in the injected DashboardStrings localizer.
        __builder.AddContent(6, L["Unsupported_Explanation"]);
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
