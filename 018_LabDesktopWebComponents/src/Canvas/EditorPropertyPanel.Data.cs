/*
 * Builds the Y-axis, secondary Y-axis and evaluation-band parts of the Line Chart property panel
 * by writing elements and input components straight into a RenderTreeBuilder that the caller
 * supplies. Each of the three static helpers uses the panel for its captions, its value helpers
 * and as the receiver of change callbacks. It reads and writes the chart view model, whose
 * properties each input reads on render and writes back on change. Each helper closes every
 * element and component it opens, so the caller's builder is left at the depth it was handed over
 * at. The sequence numbers in the three helpers fall in separate ranges: 2118–2185, 2200–2259 and
 * 2355–2372.
 */
using Lab.Desktop.Application.Models.Charting;
using Microsoft.AspNetCore.Components;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

namespace Lab.Desktop.Web.Components.Canvas;

public partial class EditorPropertyPanel
{
    /// <summary>The Y-axis fields the Line Chart panel binds.</summary>
    private static void YAxisFields(
        Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3,
        EditorPropertyPanel panel,
        LineChartComponentViewModel chart)
    {
            // The first row holds the axis name, unit and ticks fields. The renderer diffs by
            // these constant sequence numbers, so a new field needs its own unused number rather
            // than a shifted one.
            __builder3.OpenElement(2118, "div");
            __builder3.AddAttribute(2119, "class", "edit-row");
            __builder3.OpenElement(2120, "label");
            __builder3.AddAttribute(2121, "class", "edit-field");
            __builder3.AddContent(2122, panel.L["Prop_Name"]);
            __builder3.OpenComponent<Shared.Inputs.TextField>(2123);
            // Value and ValueChanged together give the TextField two-way binding. The lambda
            // stores whatever text arrives directly into YAxisLabel, with no trimming or check in
            // this code.
            __builder3.AddComponentParameter(2124, "Value", (object)chart.YAxisLabel);
            // Because panel is passed as the callback receiver, a receiver that handles events the
            // way ComponentBase does re-renders after the setter runs, so the new value shows on
            // the next render.
            __builder3.AddComponentParameter(2125, "ValueChanged", (object)Microsoft.AspNetCore.Components.EventCallback.Factory.Create(panel, ((System.Action<string>)(t => chart.YAxisLabel = t))));
            __builder3.AddComponentParameter(2126, "AriaLabel", (object)(string)panel.L["Prop_YName"]);
            __builder3.CloseComponent();
            __builder3.CloseElement();
            __builder3.AddMarkupContent(2127, "\r\n                    ");
            __builder3.OpenElement(2128, "label");
            __builder3.AddAttribute(2129, "class", "edit-field");
            __builder3.AddContent(2130, panel.L["Prop_Unit"]);
            __builder3.OpenComponent<Shared.Inputs.TextField>(2131);
            __builder3.AddComponentParameter(2132, "Value", (object)chart.YAxisUnit);
            __builder3.AddComponentParameter(2133, "ValueChanged", (object)Microsoft.AspNetCore.Components.EventCallback.Factory.Create(panel, ((System.Action<string>)(t => chart.YAxisUnit = t))));
            __builder3.AddComponentParameter(2134, "AriaLabel", (object)(string)panel.L["Prop_YUnit"]);
            __builder3.CloseComponent();
            __builder3.CloseElement();
            __builder3.AddMarkupContent(2135, "\r\n                    ");
            __builder3.OpenElement(2136, "label");
            __builder3.AddAttribute(2137, "class", "edit-field");
            __builder3.AddContent(2138, panel.L["Prop_Ticks"]);
            __builder3.AddMarkupContent(2139, "\r\n                        ");
            // Ticks uses a plain input rather than TextField. Its text is stored as typed, without
            // the Shown/Taken pair that the minimum and maximum fields go through.
            __builder3.OpenElement(2140, "input");
            __builder3.AddAttribute(2141, "placeholder", (string)panel.L["Prop_Auto"]);
            __builder3.AddAttribute(2142, "aria-label", (string)panel.L["Prop_YTicks"]);
            __builder3.AddAttribute(2143, "value", (object)Microsoft.AspNetCore.Components.BindConverter.FormatValue(chart.YAxisTicksText));
            // CreateBinder receives the current YAxisTicksText as its existing value and, on each
            // change event, assigns the raw input string to the view model.
            __builder3.AddAttribute(2144, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(panel, ((System.Action<string>)(__value => chart.YAxisTicksText = __value)), chart.YAxisTicksText));
            // This marks the element's value attribute as one the browser itself changes through
            // onchange, so the renderer records the new value instead of treating its own stale
            // copy as current.
            __builder3.SetUpdatesAttributeName("value");
            __builder3.CloseElement();
            __builder3.CloseElement();
            __builder3.CloseElement();
            __builder3.AddMarkupContent(2145, "\r\n                ");
            __builder3.OpenElement(2146, "div");
            __builder3.AddAttribute(2147, "class", "edit-row");
            __builder3.OpenElement(2148, "label");
            __builder3.AddAttribute(2149, "class", "edit-field");
            __builder3.AddContent(2150, panel.L["Prop_Min"]);
            __builder3.AddMarkupContent(2151, "\r\n                        ");
            // inputmode="decimal" only asks for a numeric keyboard on devices that honour it. It
            // does not stop non-numeric text from reaching the setter.
            __builder3.OpenElement(2152, "input");
            __builder3.AddAttribute(2153, "inputmode", "decimal");
            __builder3.AddAttribute(2154, "placeholder", (string)panel.L["Prop_Auto"]);
            __builder3.AddAttribute(2155, "aria-label", (string)panel.L["Prop_YMinimum"]);
            // The displayed text is panel.Shown applied to YAxisMinText, not the stored text
            // itself, so what the user sees can differ from what the view model holds.
            __builder3.AddAttribute(2156, "value", (object)Microsoft.AspNetCore.Components.BindConverter.FormatValue((string?)panel.Shown(chart.YAxisMinText)));
            // On change, the typed text is passed through panel.Taken before it is stored. The
            // same Shown value serves as the binder's existing value, so display and comparison
            // use one form.
            __builder3.AddAttribute(2157, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(panel, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<string>(((System.Action<string>)(text => chart.YAxisMinText = panel.Taken(text))), panel.Shown(chart.YAxisMinText)), panel.Shown(chart.YAxisMinText)));
            __builder3.SetUpdatesAttributeName("value");
            __builder3.CloseElement();
            __builder3.CloseElement();
            __builder3.AddMarkupContent(2158, "\r\n                    ");
            __builder3.OpenElement(2159, "label");
            __builder3.AddAttribute(2160, "class", "edit-field");
            __builder3.AddContent(2161, panel.L["Prop_Max"]);
            __builder3.AddMarkupContent(2162, "\r\n                        ");
            __builder3.OpenElement(2163, "input");
            __builder3.AddAttribute(2164, "inputmode", "decimal");
            __builder3.AddAttribute(2165, "placeholder", (string)panel.L["Prop_Auto"]);
            __builder3.AddAttribute(2166, "aria-label", (string)panel.L["Prop_YMaximum"]);
            __builder3.AddAttribute(2167, "value", (object)Microsoft.AspNetCore.Components.BindConverter.FormatValue((string?)panel.Shown(chart.YAxisMaxText)));
            // The maximum field mirrors the minimum, routing through Shown for display and Taken
            // for storage. No check here keeps the maximum above the minimum.
            __builder3.AddAttribute(2168, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(panel, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<string>(((System.Action<string>)(text => chart.YAxisMaxText = panel.Taken(text))), panel.Shown(chart.YAxisMaxText)), panel.Shown(chart.YAxisMaxText)));
            __builder3.SetUpdatesAttributeName("value");
            __builder3.CloseElement();
            __builder3.CloseElement();
            __builder3.CloseElement();
            __builder3.AddMarkupContent(2169, "\r\n                ");
            __builder3.OpenElement(2170, "label");
            __builder3.AddAttribute(2171, "class", "edit-field");
            __builder3.AddContent(2172, panel.L["Prop_DrawnOnThe"]);
            __builder3.AddMarkupContent(2173, "\r\n                    ");
            // Item and value types are both ChartAxisSide, so the identity ValueSelector below
            // makes the selected value the enum member itself.
            __builder3.OpenComponent<Shared.Inputs.ComboBox<ChartAxisSide, ChartAxisSide>>(2174);
            // The options come from the static LineChartComponentViewModel.AxisSides, which is
            // shared by every chart and by the secondary-axis picker.
            __builder3.AddComponentParameter(2175, "Items", (object)LineChartComponentViewModel.AxisSides);
            __builder3.AddComponentParameter(2176, "DisplaySelector", (object)new System.Func<ChartAxisSide, string>(panel.AxisSideName));
            __builder3.AddComponentParameter(2177, "ValueSelector", (object)((System.Func<ChartAxisSide, ChartAxisSide>)(v => v)));
            __builder3.AddComponentParameter(2178, "Value", (object)chart.YAxisSide);
            __builder3.AddComponentParameter(2179, "ValueChanged", (object)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<ChartAxisSide>(panel, ((System.Action<ChartAxisSide>)(v => chart.YAxisSide = v))));
            __builder3.AddComponentParameter(2180, "AriaLabel", (object)(string)panel.L["Prop_DrawnOnThe"]);
            // OptionMark is supplied with AddAttribute rather than AddComponentParameter, as a
            // RenderFragment that runs once per option with that option's side.
            __builder3.AddAttribute(2181, "OptionMark", (Microsoft.AspNetCore.Components.RenderFragment<ChartAxisSide>)(v => __builder4 =>
            {
                __builder4.OpenElement(2182, "span");
                __builder4.AddAttribute(2183, "class", "chart-stroke");
                __builder4.AddAttribute(2184, "style", "--chart-swatch-color: currentColor");
                // Only Left gets the Left caption. Any other side value, not just Right, falls
                // through to the Right caption.
                __builder4.AddContent(2185, (object?)(v == ChartAxisSide.Left ? panel.L["Prop_Left"] : panel.L["Prop_Right"]));
                __builder4.CloseElement();
            }));
            __builder3.CloseComponent();
            __builder3.CloseElement();
    }

    /// <summary>The secondary-Y-axis fields the Line Chart panel binds.</summary>
    private static void SecondaryYAxisFields(
        Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3,
        EditorPropertyPanel panel,
        LineChartComponentViewModel chart)
    {
            // The secondary axis repeats the main-axis layout without a ticks field: a name and
            // unit row, a minimum and maximum row, then a side picker.
            __builder3.OpenElement(2200, "div");
            __builder3.AddAttribute(2201, "class", "edit-row");
            __builder3.OpenElement(2202, "label");
            __builder3.AddAttribute(2203, "class", "edit-field");
            __builder3.AddContent(2204, panel.L["Prop_Name"]);
            __builder3.AddMarkupContent(2205, "\r\n                            ");
            __builder3.OpenComponent<Shared.Inputs.TextField>(2206);
            __builder3.AddComponentParameter(2207, "Value", (object)chart.SecondaryYAxisLabel);
            // AriaLabel is set before ValueChanged here, the reverse of the main axis. Component
            // parameters are matched by name, so this order does not change the binding.
            __builder3.AddComponentParameter(2208, "AriaLabel", (object)(string)panel.L["Prop_SecondYName"]);
            __builder3.AddComponentParameter(2209, "ValueChanged", (object)Microsoft.AspNetCore.Components.EventCallback.Factory.Create(panel, ((System.Action<string>)(t => chart.SecondaryYAxisLabel = t))));
            __builder3.CloseComponent();
            __builder3.CloseElement();
            __builder3.AddMarkupContent(2210, "\r\n                        ");
            __builder3.OpenElement(2211, "label");
            __builder3.AddAttribute(2212, "class", "edit-field");
            __builder3.AddContent(2213, panel.L["Prop_Unit"]);
            __builder3.AddMarkupContent(2214, "\r\n                            ");
            __builder3.OpenComponent<Shared.Inputs.TextField>(2215);
            __builder3.AddComponentParameter(2216, "Value", (object)chart.SecondaryYAxisUnit);
            __builder3.AddComponentParameter(2217, "AriaLabel", (object)(string)panel.L["Prop_SecondYUnit"]);
            __builder3.AddComponentParameter(2218, "ValueChanged", (object)Microsoft.AspNetCore.Components.EventCallback.Factory.Create(panel, ((System.Action<string>)(t => chart.SecondaryYAxisUnit = t))));
            __builder3.CloseComponent();
            __builder3.CloseElement();
            __builder3.CloseElement();
            __builder3.AddMarkupContent(2219, "\r\n                    ");
            __builder3.OpenElement(2220, "div");
            __builder3.AddAttribute(2221, "class", "edit-row");
            __builder3.OpenElement(2222, "label");
            __builder3.AddAttribute(2223, "class", "edit-field");
            __builder3.AddContent(2224, panel.L["Prop_Min"]);
            __builder3.AddMarkupContent(2225, "\r\n                            ");
            __builder3.OpenElement(2226, "input");
            __builder3.AddAttribute(2227, "inputmode", "decimal");
            __builder3.AddAttribute(2228, "placeholder", (string)panel.L["Prop_Auto"]);
            __builder3.AddAttribute(2229, "aria-label", (string)panel.L["Prop_SecondYMinimum"]);
            __builder3.AddAttribute(2230, "value", (object)Microsoft.AspNetCore.Components.BindConverter.FormatValue((string?)panel.Shown(chart.SecondaryYAxisMinText)));
            // The secondary minimum uses the same Shown-for-display, Taken-for-storage path as the
            // main axis, applied to SecondaryYAxisMinText.
            __builder3.AddAttribute(2231, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(panel, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<string>(((System.Action<string>)(text => chart.SecondaryYAxisMinText = panel.Taken(text))), panel.Shown(chart.SecondaryYAxisMinText)), panel.Shown(chart.SecondaryYAxisMinText)));
            __builder3.SetUpdatesAttributeName("value");
            __builder3.CloseElement();
            __builder3.CloseElement();
            __builder3.AddMarkupContent(2232, "\r\n                        ");
            __builder3.OpenElement(2233, "label");
            __builder3.AddAttribute(2234, "class", "edit-field");
            __builder3.AddContent(2235, panel.L["Prop_Max"]);
            __builder3.AddMarkupContent(2236, "\r\n                            ");
            __builder3.OpenElement(2237, "input");
            __builder3.AddAttribute(2238, "inputmode", "decimal");
            __builder3.AddAttribute(2239, "placeholder", (string)panel.L["Prop_Auto"]);
            __builder3.AddAttribute(2240, "aria-label", (string)panel.L["Prop_SecondYMaximum"]);
            __builder3.AddAttribute(2241, "value", (object)Microsoft.AspNetCore.Components.BindConverter.FormatValue((string?)panel.Shown(chart.SecondaryYAxisMaxText)));
            // The secondary maximum is likewise independent of the secondary minimum, and neither
            // is compared with the main axis limits in this code.
            __builder3.AddAttribute(2242, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(panel, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<string>(((System.Action<string>)(text => chart.SecondaryYAxisMaxText = panel.Taken(text))), panel.Shown(chart.SecondaryYAxisMaxText)), panel.Shown(chart.SecondaryYAxisMaxText)));
            __builder3.SetUpdatesAttributeName("value");
            __builder3.CloseElement();
            __builder3.CloseElement();
            __builder3.CloseElement();
            __builder3.AddMarkupContent(2243, "\r\n                    ");
            __builder3.OpenElement(2244, "label");
            __builder3.AddAttribute(2245, "class", "edit-field");
            __builder3.AddContent(2246, panel.L["Prop_DrawnOnThe"]);
            __builder3.AddMarkupContent(2247, "\r\n                        ");
            __builder3.OpenComponent<Shared.Inputs.ComboBox<ChartAxisSide, ChartAxisSide>>(2248);
            __builder3.AddComponentParameter(2249, "Items", (object)LineChartComponentViewModel.AxisSides);
            // The display text comes from the same AxisSideName as the main axis picker, and the
            // option marks below use the same Left/Right captions.
            __builder3.AddComponentParameter(2250, "DisplaySelector", (object)new System.Func<ChartAxisSide, string>(panel.AxisSideName));
            __builder3.AddComponentParameter(2251, "ValueSelector", (object)((System.Func<ChartAxisSide, ChartAxisSide>)(v => v)));
            __builder3.AddComponentParameter(2252, "Value", (object)chart.SecondaryYAxisSide);
            // The secondary side is stored on its own property. Nothing here stops both axes from
            // being set to the same side.
            __builder3.AddComponentParameter(2253, "ValueChanged", (object)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<ChartAxisSide>(panel, ((System.Action<ChartAxisSide>)(v => chart.SecondaryYAxisSide = v))));
            __builder3.AddComponentParameter(2254, "AriaLabel", (object)(string)panel.L["Prop_DrawnOnThe"]);
            // This mark fragment matches the main picker's. A value other than Left shows the
            // Right caption.
            __builder3.AddAttribute(2255, "OptionMark", (Microsoft.AspNetCore.Components.RenderFragment<ChartAxisSide>)(v => __builder4 =>
            {
                __builder4.OpenElement(2256, "span");
                __builder4.AddAttribute(2257, "class", "chart-stroke");
                __builder4.AddAttribute(2258, "style", "--chart-swatch-color: currentColor");
                __builder4.AddContent(2259, (object?)(v == ChartAxisSide.Left ? panel.L["Prop_Left"] : panel.L["Prop_Right"]));
                __builder4.CloseElement();
            }));
            __builder3.CloseComponent();
            __builder3.CloseElement();
    }

    /// <summary>The evaluation-band toggle the Line Chart panel carries.</summary>
    private static void PlotSourcesSection(
        Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2,
        EditorPropertyPanel panel,
        LineChartComponentViewModel chart)
    {
            // The checkbox sits inside its label, so under HTML label rules clicking the caption
            // text also toggles it.
            __builder2.OpenElement(2355, "label");
            __builder2.AddAttribute(2356, "class", "edit-field edit-toggle");
            __builder2.OpenElement(2357, "input");
            __builder2.AddAttribute(2358, "type", "checkbox");
            // TypeCheck<bool> makes the checked value's type a compile-time check against bool. It
            // has no runtime effect on the value.
            __builder2.AddAttribute(2359, "checked", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(chart.ShowEvaluationBands));
            __builder2.AddAttribute(2360, "aria-label", (string)panel.L["Prop_DrawTheApprovedRangeOfTheRunUnderWay"]);
            // Any event value other than boolean true, including null, is stored as false.
            // Unchecking therefore always turns the bands off.
            __builder2.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(2361, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>((object)panel, (System.Action<Microsoft.AspNetCore.Components.ChangeEventArgs>)(e => chart.ShowEvaluationBands = e.Value is true)));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(2362, "\r\n                ");
            __builder2.OpenElement(2363, "span");
            __builder2.AddContent(2364, panel.L["Prop_DrawTheApprovedRangeOfTheRunUnderWay"]);
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(2365, "\r\n            ");
            __builder2.OpenElement(2366, "div");
            __builder2.AddAttribute(2367, "class", "edit-hint");
            // This hint is written whether or not the bands are turned on.
            __builder2.AddContent(2368, panel.L["Prop_TheLimitsComeFromTheEvaluationOfWhicheverPro"]);
            __builder2.CloseElement();
            // The notice appears only when the bands are on and the view model reports a notice.
            // For example, if ShowEvaluationBands is true and HasEvaluationBandsNotice is true,
            // the div is written. If the user then unchecks the box, the next render leaves
            // sequences 2369–2372 out of the tree and the notice disappears.
            if (chart.ShowEvaluationBands && chart.HasEvaluationBandsNotice)
            {
                __builder2.OpenElement(2369, "div");
                __builder2.AddAttribute(2370, "class", "edit-hint");
                // role="status" marks the notice as a polite live region, so assistive technology
                // announces its text when it appears or changes.
                __builder2.AddAttribute(2371, "role", "status");
                __builder2.AddContent(2372, chart.EvaluationBandsNotice);
                __builder2.CloseElement();
            }
    }
}
