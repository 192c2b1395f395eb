/*
 * Shows a checkbox for each chart tool in Offered, in ChartToolset.Ordered order, each checked
 * when ChartToolset.Has reports it in Value. A change passes the current Value, the clicked tool
 * and the new checked state to ChartToolset.With and raises ValueChanged with the result. The
 * component never assigns Value itself, so a change shows only after the parent binds the new set
 * back.
 */
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Canvas;

// ====================================================================================================
// 자료 표가 걸치는 표식을 고르는 칸이다. 내놓은 표식 가운데서만 고를 수 있다.
// ====================================================================================================
public class EditorChartToolbox : ComponentBase
{
    /// <summary>
    /// Only tools that ChartToolset.Has finds in Offered get a checkbox; the user cannot turn on a
    /// tool outside this set.
    /// </summary>
    [Parameter, EditorRequired]
    public ChartTool Offered { get; set; }

    /// <summary>
    /// Read-only here: it drives each checkbox's checked state and is the base that With builds the
    /// next value from.
    /// </summary>
    [Parameter]
    public ChartTool Value { get; set; }

    [Parameter]
    public EventCallback<ChartTool> ValueChanged { get; set; }

    [Inject]
    private IStringLocalizer<Lab.Desktop.Application.Resources.DashboardStrings> Words { get; set; } = null!;

    [Inject]
    private IStringLocalizer<Lab.Desktop.Web.Resources.DashboardStrings> L { get; set; } = null!;

    /// <summary>
    /// Filters the fixed Ordered sequence, so the checkbox order never depends on how Offered was
    /// put together.
    /// </summary>
    private IEnumerable<ChartTool> Offers => ChartToolset.Ordered.Where(tool => ChartToolset.Has(Offered, tool));

    /// <summary>
    /// carried is the checkbox's new state; With works out the new set from the current Value, so
    /// two quick clicks before the parent rebinds both start from the same old Value.
    /// </summary>
    private Task Toggle(ChartTool tool, bool carried) => ValueChanged.InvokeAsync(ChartToolset.With(Value, tool, carried));

    private string Name(ChartTool tool) => ChartToolNames.For(tool, Words);

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
#pragma warning disable ASP0018
        __builder.OpenComponent<EditorPropertySection>(0);
        __builder.AddComponentParameter(1, "Title", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)(L["Toolbox_Section"])));
        __builder.AddAttribute(2, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.OpenElement(3, "div");
            __builder2.AddAttribute(4, "class", "edit-hint");
            __builder2.AddContent(5, (string)(L["Toolbox_Hint"]));
            __builder2.CloseElement();
            foreach (ChartTool pick in Offers)
            {
                // The onchange lambda captures this per-item copy, so each checkbox toggles its
                // own tool.
                ChartTool pick1 = pick;
                __builder2.OpenElement(6, "label");
                __builder2.AddAttribute(7, "class", "edit-field edit-toggle");
                __builder2.OpenElement(8, "input");
                __builder2.AddAttribute(9, "type", "checkbox");
                __builder2.AddAttribute(10, "checked", ChartToolset.Has(Value, pick1));
                __builder2.AddAttribute(11, "aria-label", Name(pick1));
                // Any change event whose Value is not a boolean true counts as unchecked, so an
                // unexpected payload removes the tool rather than adding it.
                __builder2.AddAttribute(12, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (Microsoft.AspNetCore.Components.ChangeEventArgs e) => Toggle(pick1, e.Value is bool b && b)));
                __builder2.CloseElement();
                __builder2.AddMarkupContent(13, "\r\n            ");
                __builder2.OpenComponent<global::Lab.Desktop.Web.Components.Shared.DataDisplay.ChoiceMark>(14);
                __builder2.AddComponentParameter(15, "Option", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<object>((object)(pick1)));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(16, "\r\n            ");
                __builder2.OpenElement(17, "span");
                __builder2.AddContent(18, (string)(Name(pick1)));
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
        }));
        __builder.CloseComponent();
#pragma warning restore ASP0018
    }
}
